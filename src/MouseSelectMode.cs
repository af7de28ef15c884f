namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies which mouse button selects items.
    /// </summary>
    public enum MouseSelectMode
    {
        /// <summary>
        /// Either mouse button selects.
        /// </summary>
        Both,
        /// <summary>
        /// Only the left mouse button selects.
        /// </summary>
        Left,
        /// <summary>
        /// Only the right mouse button selects.
        /// </summary>
        Right
    }
}
