using System.Collections.ObjectModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The proposed values of a row's changed cells, with the row's item. A row validation rule
    /// receives it as the value to validate; columns without a proposed value are read from the item.
    /// </summary>
    public class ProposedCellValueCollection : Collection<ProposedCellValue>
    {
        /// <summary>
        /// Creates an empty collection for the item.
        /// </summary>
        /// <param name="item">The row's data item.</param>
        public ProposedCellValueCollection(object item)
        {
            Item = item;
        }

        /// <summary>
        /// Gets the row's data item.
        /// </summary>
        public object Item { get; private set; }
    }
}
