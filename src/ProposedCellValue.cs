namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The not yet committed value of a changed cell, as given to row validation rules.
    /// </summary>
    public class ProposedCellValue
    {
        /// <summary>
        /// Creates a proposed cell value.
        /// </summary>
        /// <param name="value">The proposed value.</param>
        /// <param name="column">The column of the cell.</param>
        public ProposedCellValue(object value, ColumnDefinition column)
        {
            Value = value;
            Column = column;
        }

        /// <summary>
        /// Gets the proposed value.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// Gets the column of the cell.
        /// </summary>
        public ColumnDefinition Column { get; private set; }
    }
}
