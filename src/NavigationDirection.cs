namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies the direction of keyboard navigation between rows and cells.
    /// </summary>
    public enum NavigationDirection
    {
        /// <summary>
        /// Navigates to the left.
        /// </summary>
        Left,
        /// <summary>
        /// Navigates to the right.
        /// </summary>
        Right,
        /// <summary>
        /// Navigates up.
        /// </summary>
        Up,
        /// <summary>
        /// Navigates down.
        /// </summary>
        Down
    }
}
