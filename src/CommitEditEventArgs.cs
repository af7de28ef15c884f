using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides event arguments for the <see cref="AdvGrid.CommittingEdit"/> routed event.
    /// </summary>
    public class CommitEditEventArgs : RoutedEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="CommitEditEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        /// <param name="source"></param>
        public CommitEditEventArgs(RoutedEvent routedEvent, object oldValue, object newValue, object source)
            : base(routedEvent, source)
        {
            // Both values are fixed when the event is raised; the commit arguments give handlers
            // no way to change the value being committed.
            OldValue = oldValue;
            NewValue = newValue;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the old value of the edited element.
        /// </summary>
        public object OldValue { get; private set; }

        /// <summary>
        /// Gets the new value of the edited element.
        /// </summary>
        public object NewValue { get; private set; }
        #endregion
    }
}
