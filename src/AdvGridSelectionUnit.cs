namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines what the user can select in an <see cref="AdvGrid"/>.
    /// </summary>
    public enum AdvGridSelectionUnit
    {
        /// <summary>
        /// No unit is given; neither cells nor rows are selectable on their own.
        /// </summary>
        Unspecified,
        /// <summary>
        /// Only cells are selectable.
        /// </summary>
        Cell,
        /// <summary>
        /// Cells are selectable, and whole rows through their row headers.
        /// </summary>
        CellOrRowHeader,
        /// <summary>
        /// Only whole rows are selectable.
        /// </summary>
        Row
    }
}
