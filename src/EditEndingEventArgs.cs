using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides event arguments for the <see cref="AdvGrid.EditEnding"/> event.
    /// </summary>
    public class EditEndingEventArgs : RoutedEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="EditEndingEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent">Routed event.</param>
        /// <param name="action">Pending action.</param>
        /// <param name="source">Source of event.</param>
        public EditEndingEventArgs(RoutedEvent routedEvent, EditEndingAction action, object source)
            : base(routedEvent, source)
        {
            // Handlers can read the pending action but cannot change it through these arguments.
            PendingAction = action;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the pending action that will be performed on the edited cell.
        /// </summary>
        public EditEndingAction PendingAction { get; private set; }
        #endregion
    }
}
