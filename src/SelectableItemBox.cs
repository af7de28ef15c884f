using System;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a collection of selectable items.
    /// </summary>
    [System.ComponentModel.DesignTimeVisible(false)]
    public class SelectableItemBox:ListBox
    {
        #region Static Constructor
        /// <summary>
        /// Points the default style lookup at this type so the theme supplies its own template
        /// instead of the ListBox one.
        /// </summary>
        static SelectableItemBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SelectableItemBox),
                new FrameworkPropertyMetadata(typeof(SelectableItemBox)));
        }
        #endregion
        #region Overrides

        /// <summary>
        /// Creates the element used to display a given item.
        /// </summary>
        /// <returns>
        /// A <see cref="SelectableItem"/> object.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new SelectableItem();
        }

        /// <summary>
        /// Invoked whenever an unhandled System.Windows.Input.Keyboard.GotKeyboardFocus 
        /// attached event is routed through this element.
        /// </summary>
        /// <param name="e">
        /// Event arguments for the event raised.
        /// </param>
        protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Only when the box itself takes focus, not one of its items, is focus passed on to an
            // item. This is deferred to ContextIdle so the item containers have been generated
            // first.
            if (e.NewFocus == this)
                Dispatcher.BeginInvoke(new Action(EnsureFocused), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        #endregion

        /// <summary>
        /// Focuses the selected item's container, or the first item's when nothing is selected. An
        /// empty box, or an item with no realized container yet, leaves focus where it is.
        /// </summary>
        private void EnsureFocused()
        {
            object item = SelectedItem;
            if (item == null && Items.Count > 0)
                item = Items[0];
            if (item != null)
            {
                FrameworkElement element = ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                if (element != null)
                    element.Focus();
            }
        }
    }
}
