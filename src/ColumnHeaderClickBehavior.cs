namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies what a click on a column header does.
    /// </summary>
    public enum ColumnHeaderClickBehavior
    {
        /// <summary>
        /// A click does nothing.
        /// </summary>
        Nothing,
        /// <summary>
        /// A click selects the column.
        /// </summary>
        SelectColumn,
        /// <summary>
        /// A click toggles the column sort between ascending and descending.
        /// </summary>
        SortByColumn,
        /// <summary>
        /// A click cycles the column sort through ascending, descending and no sort.
        /// </summary>
        SortByColumnWithClear
    }
}
