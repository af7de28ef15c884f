namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies the look of a node's expander button.
    /// </summary>
    public enum AdvTreeNodeExpanderButtonType
    {
        /// <summary>
        /// A triangle glyph.
        /// </summary>
        Triangle,

        /// <summary>
        /// A plus/minus glyph.
        /// </summary>
        PlusMinus
    }
}
