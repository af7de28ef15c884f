namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies where the expander buttons of properties with sub properties are placed.
    /// </summary>
    public enum PropertyGridExpanderAlignment
    {
        /// <summary>
        /// All expander buttons sit in a single column in the left margin of the grid.
        /// </summary>
        LeftMargin,
        /// <summary>
        /// Each expander button is indented according to its property's level in the hierarchy.
        /// </summary>
        Indented
    }
}
