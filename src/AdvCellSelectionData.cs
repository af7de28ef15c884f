namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Identifies a selected cell by its row item and its column definition, so the selection
    /// survives the virtualization of the cell's container.
    /// </summary>
    public class AdvCellSelectionData
    {
        /// <summary>
        /// Initializes a new instance of the AdvCellSelectionData class.
        /// </summary>
        /// <param name="rowItem">The item of the row the cell belongs to.</param>
        /// <param name="definition">The column definition of the cell.</param>
        public AdvCellSelectionData(object rowItem, ColumnDefinition definition)
        {
            RowItem = rowItem;
            Definition = definition;
        }

        /// <summary>
        /// Initializes a new instance of the AdvCellSelectionData class from a cell.
        /// </summary>
        /// <param name="cell">The cell to identify.</param>
        public AdvCellSelectionData(AdvCellControl cell)
            : this(cell.ParentRow.Item, cell.CellDefinition)
        {
        }

        /// <summary>
        /// Gets the item of the row the cell belongs to.
        /// </summary>
        public object RowItem { get; private set; }

        /// <summary>
        /// Gets the column definition of the cell.
        /// </summary>
        public ColumnDefinition Definition { get; private set; }

        /// <summary>
        /// Two instances are equal when they have the same row item and column definition.
        /// </summary>
        public override bool Equals(object obj)
        {
            AdvCellSelectionData other = obj as AdvCellSelectionData;
            return other != null && Equals(other.RowItem, RowItem) && other.Definition == Definition;
        }

        /// <summary>
        /// Returns a hash code made from the row item and the column definition.
        /// </summary>
        public override int GetHashCode()
        {
            return (RowItem == null ? 0 : RowItem.GetHashCode()) ^ (Definition == null ? 0 : Definition.GetHashCode());
        }
    }
}
