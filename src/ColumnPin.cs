namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies the side a column is pinned to.
    /// </summary>
    public enum ColumnPin
    {
        /// <summary>
        /// The column is not pinned.
        /// </summary>
        NotPinned = 0,
        /// <summary>
        /// The column is not pinned; same value as NotPinned.
        /// </summary>
        None = NotPinned,
        /// <summary>
        /// The column is pinned to the left side.
        /// </summary>
        Left,
        /// <summary>
        /// The column is pinned to the right side.
        /// </summary>
        Right
    }
}
