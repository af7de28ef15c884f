namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies where the in-row content of a property editor is shown.
    /// </summary>
    public enum InRowContentRelativePosition
    {
        /// <summary>
        /// The content is shown right below the property's row.
        /// </summary>
        BelowProperty,
        /// <summary>
        /// The content is shown below the last row of the property's category, when categories are shown.
        /// </summary>
        CategoryEnd
    }
}
