namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies where a row is pinned.
    /// </summary>
    public enum RowPin
    {
        /// <summary>
        /// The row is not pinned.
        /// </summary>
        NotPinned,
        /// <summary>
        /// The row is pinned to the top.
        /// </summary>
        Top,
        /// <summary>
        /// The row is pinned to the bottom.
        /// </summary>
        Bottom
    }
}
