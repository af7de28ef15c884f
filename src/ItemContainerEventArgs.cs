/*
 * Routed event arguments that hand handlers an item container, its data item and an invalid-item
 * flag, each set only at construction.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class ItemContainerEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Leaves IsItemInvalid at its default of false.
        /// </summary>
        public ItemContainerEventArgs(RoutedEvent routedEvent, FrameworkElement container, object item, object source) : base(routedEvent, source)
        {
            this.Item = item;
            this.Container = container;
        }

        public ItemContainerEventArgs(RoutedEvent routedEvent, FrameworkElement container, object item, bool isItemInvalid, object source) : base(routedEvent, source)
        {
            this.Item = item;
            this.Container = container;
            this.IsItemInvalid = isItemInvalid;
        }


        /// <summary>
        /// Can be null, since neither constructor checks the item it is given.
        /// </summary>
        public object Item { get; private set; }


        public FrameworkElement Container { get; private set; }

        public bool IsItemInvalid { get; private set; } 
    }
}
