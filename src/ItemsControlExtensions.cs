using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    public static class ItemsControlExtensions
    {
        /// <summary>
        /// The panel that holds the item containers of itemsControl (the IsItemsHost panel of its
        /// template or ItemsPresenter), or null before the template is applied.
        /// </summary>
        public static Panel GetItemsHost(this ItemsControl itemsControl)
        {
            return itemsControl.GetFirstDescendent<Panel>(panel => panel.IsItemsHost && ItemsControl.GetItemsOwner(panel) == itemsControl);
        }
    }
}
