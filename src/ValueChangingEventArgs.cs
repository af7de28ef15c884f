using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides event arguments for the <see cref="IChangeValue.ValueChanging"/> event.
    /// </summary>
    public class ValueChangingEventArgs : RoutedEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="ValueChangingEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent">Routed event</param>
        /// <param name="oldValue">Old value of the edited element.</param>
        /// <param name="newValue">New value of the edited element.</param>
        /// <param name="source">Source of the event.</param>
        public ValueChangingEventArgs(RoutedEvent routedEvent, object oldValue, object newValue, object source)
            : base(routedEvent, source)
        {
            // Both values are fixed at construction and cannot be changed by handlers.
            OldValue = oldValue;
            NewValue = newValue;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the old value of the value being edited.
        /// </summary>
        public object OldValue { get; private set; }

        /// <summary>
        /// Gets the new value of the edited element.
        /// </summary>
        public object NewValue { get; private set; }
        #endregion
    }
}
