namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines what happens when the header corner of an <see cref="AdvGrid"/> is clicked.
    /// </summary>
    public enum AdvGridHeaderCornerClickBehavior
    {
        /// <summary>
        /// The corner selects all, and is clickable only while a column header click selects the column.
        /// </summary>
        Auto,
        /// <summary>
        /// The corner is clickable but does no built-in action; handle <see cref="AdvGrid.HeaderCornerClick"/> instead.
        /// </summary>
        Custom,
        /// <summary>
        /// The corner cannot be clicked.
        /// </summary>
        NotClickable
    }
}
