using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Contains information about item changed events.
    /// </summary>
    public class ItemsChangedRoutedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Initializes an instance of ItemsChangedRoutedEventArgs.
        /// </summary>
        public ItemsChangedRoutedEventArgs(RoutedEvent routedEvent, NotifyCollectionChangedEventArgs originalArgs, object source) : base(routedEvent, source)
        {
            // Keeps the collection's original change arguments so handlers can read the action,
            // items and indexes.
            OriginalArgs = originalArgs;
        }

        /// <summary>
        /// Gets the original event arguments from the collection.
        /// </summary>
        public NotifyCollectionChangedEventArgs OriginalArgs { get; private set; }
    }
}
