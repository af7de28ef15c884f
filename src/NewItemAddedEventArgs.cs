using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Event arguments for the <see cref="AdvGridRow.NewItemAdded"/> routed event.
    /// </summary>
    public class NewItemAddedEventArgs : RoutedEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="NewItemAddedEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent">Associated routed event.</param>
        /// <param name="newItem">New row data item.</param>
        /// <param name="source">Source of the event.</param>
        public NewItemAddedEventArgs(RoutedEvent routedEvent, object newItem, object source)
            : base(routedEvent, source)
        {
            // Read-only, because by this point the item has already been added.
            NewItem = newItem;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the new item being added to the grid.
        /// </summary>
        public object NewItem { get; private set; }
        #endregion
    }
}
