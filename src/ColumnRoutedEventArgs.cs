/*
 * Routed event arguments that also carry the column the event concerns; the column is set once, in
 * the constructor.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class ColumnRoutedEventArgs : RoutedEventArgs
    {
        public ColumnRoutedEventArgs(RoutedEvent routedEvent, ColumnDefinition column, object source)
            : base(routedEvent, source)
        {
            this.Column = column;
        }

        public ColumnDefinition Column { get; private set; }
    }
}
