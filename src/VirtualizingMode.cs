namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies how item containers are virtualized.
    /// </summary>
    public enum VirtualizingMode
    {
        /// <summary>
        /// Containers are not virtualized.
        /// </summary>
        None,
        /// <summary>
        /// Containers of items out of view are discarded.
        /// </summary>
        Standard,
        /// <summary>
        /// Containers of items out of view are reused for other items.
        /// </summary>
        Recycling
    }
}
