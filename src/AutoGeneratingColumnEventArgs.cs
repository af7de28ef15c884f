using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides event arguments for the <see cref="AdvGrid.AutoGeneratingColumn"/> event.
    /// </summary>
    public class AutoGeneratingColumnEventArgs: RoutedEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="AutoGeneratingColumnEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent">Associated routed event.</param>
        /// <param name="columnDefinition">Column definition to be used.</param>
        /// <param name="data">Associated data object instance.</param>
        /// <param name="sender">Event object that raised the event.</param>
        public AutoGeneratingColumnEventArgs(RoutedEvent routedEvent, ColumnDefinition columnDefinition, object data, object sender)
            : base(routedEvent, sender)
        {
            // ColumnDefinition has a public setter, so a handler can swap the definition used for
            // the column being generated.
            ColumnDefinition = columnDefinition;
            // Data is set only here; handlers can read it but cannot replace it.
            Data = data;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the column definition used during editing operations over the edited <see cref="AdvGridRow"/>.
        /// </summary>
        public ColumnDefinition ColumnDefinition { get; set; }

        /// <summary>
        /// Gets the associated data object instance.
        /// </summary>
        public object Data { get; private set; }
        #endregion
    }
}
