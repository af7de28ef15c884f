/*
 * Exposes a CollectionViewGroup together with the column it was grouped by. Name and ChildCount
 * read through to Group, which must be set, and the header is null when no column is set.
 */
using System.ComponentModel;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    [Browsable(false)]
    public class CollectionViewGroupWrapper
    {
        public ColumnDefinition GroupedColumn { get; internal set; }

        public CollectionViewGroup Group { get; internal set; }

        public object Name { get { return Group.Name; } }

        public int ChildCount { get { return Group.ItemCount; } }

        public object GroupedColumnHeader
        {
            get { return GroupedColumn == null ? null : GroupedColumn.Header; }
        }
    }
}
