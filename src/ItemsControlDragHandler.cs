using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides drag handling capabilities for a plain ItemsControl such as a ListBox.
    /// </summary>
    public class ItemsControlDragHandler : DragHandler
    {
        private object _Data;

        /// <summary>
        /// Gets the dragged data: the selected items when more than one is selected, otherwise the
        /// item under the pointer. It is computed once per drag and is null when the drag did not
        /// start over an item.
        /// </summary>
        public override object Data
        {
            get
            {
                if (_Data == null)
                    _Data = GetData();

                return _Data;
            }
        }

        /// <summary>
        /// Gets the ItemsControl the drag started from.
        /// </summary>
        protected ItemsControl ItemsControl { get { return DragSource as ItemsControl; } }

        protected override void OnDragComplete()
        {
            _Data = null;
            base.OnDragComplete();
        }

        /// <summary>
        /// Removes the dragged item(s) from the source: from ItemsSource when it is set (it must
        /// then be a modifiable IList), otherwise from Items.
        /// </summary>
        protected internal override void RemoveDataFromSource()
        {
            ItemsControl itemsControl = ItemsControl;
            object data = Data;
            if (itemsControl == null || data == null)
                return;

            if (data.GetType().IsEnumerable() && !itemsControl.Items.Contains(data))
            {
                foreach (object item in ((IEnumerable)data).Cast<object>().ToList())
                    Remove(itemsControl, item);
            }
            else
                Remove(itemsControl, data);
        }

        private static void Remove(ItemsControl itemsControl, object item)
        {
            if (itemsControl.ItemsSource != null)
            {
                IList list = itemsControl.ItemsSource as IList;
                if (list != null && !list.IsReadOnly && !list.IsFixedSize)
                    list.Remove(item);
            }
            else
                itemsControl.Items.Remove(item);
        }

        private object GetData()
        {
            ItemsControl itemsControl = ItemsControl;
            if (itemsControl == null || OriginalDragSource == null)
                return null;

            DependencyObject container = itemsControl.ContainerFromElement(OriginalDragSource);
            if (container == null)
                return null;

            object item = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            if (item == DependencyProperty.UnsetValue)
                return null;

            // As in the grid, only a selection of more than one item is dragged as a whole.
            IList selectedItems = null;
            if (itemsControl is ListBox)
                selectedItems = ((ListBox)itemsControl).SelectedItems;
            else if (itemsControl is MultiSelector)
                selectedItems = ((MultiSelector)itemsControl).SelectedItems;

            if (selectedItems != null && selectedItems.Count > 1 && selectedItems.Contains(item))
                return selectedItems.Cast<object>().ToList();

            return item;
        }
    }
}
