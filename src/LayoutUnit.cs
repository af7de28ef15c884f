namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies the unit of the scroll extent, viewport and offset.
    /// </summary>
    public enum LayoutUnit
    {
        /// <summary>
        /// Values are in device independent pixels.
        /// </summary>
        Pixel,
        /// <summary>
        /// Values are in items, one unit per item.
        /// </summary>
        Logical,
        /// <summary>
        /// Values are in items; same value as Logical.
        /// </summary>
        ItemLayout = Logical
    }
}
