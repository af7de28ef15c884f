/*
 * Routed event arguments for a request to sort by a column. They carry the property path, the sort
 * direction and a ClearExistingSorting flag, and all three are set once in the constructor.
 */
using System.ComponentModel;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class SortByColumnRequestedEventArgs : ColumnRoutedEventArgs
    {
        public SortByColumnRequestedEventArgs(RoutedEvent routedEvent, ColumnDefinition column, string path, ListSortDirection direction, bool clearExistingSorting, object source)
            : base(routedEvent, column, source)
        {
            this.Path = path;
            this.Direction = direction;
            this.ClearExistingSorting = clearExistingSorting;
        }

        public string Path { get; private set; }
        public ListSortDirection Direction { get; private set; }
        public bool ClearExistingSorting { get; private set; }
    }
}
