using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Event arguments for the <see cref="AdvGridRow.InitializingNewItem"/> routed event.
    /// </summary>
    public class InitializingNewItemEventArgs : RoutedEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="InitializingNewItemEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent">Associated routed event.</param>
        /// <param name="newItem">New row data item.</param>
        /// <param name="source">Source of the event.</param>
        public InitializingNewItemEventArgs(RoutedEvent routedEvent, object newItem, object source)
            : base(routedEvent, source)
        {
            // NewItem has a public setter, unlike NewItemAddedEventArgs, so a handler can supply a
            // different item during initialization.
            NewItem = newItem;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the new item being added to the grid.
        /// </summary>
        public object NewItem { get; set; }
        #endregion
    }
}
