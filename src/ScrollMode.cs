namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies how the content scrolls.
    /// </summary>
    public enum ScrollMode
    {
        /// <summary>
        /// Content scrolls smoothly by pixels.
        /// </summary>
        Normal,
        /// <summary>
        /// Content scrolls by whole items.
        /// </summary>
        ByItem
    }
}
