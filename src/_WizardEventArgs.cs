using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides event arguments for the routed <see cref="Wizard"/> events.
    /// </summary>
    public class WizardEventArgs : RoutedEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="WizardEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent">Associated routed event.</param>
        /// <param name="source">Source of the event.</param>
        /// <param name="currentPage">Currently selected page.</param>
        public WizardEventArgs(RoutedEvent routedEvent, object source, object currentPage)
            : base(routedEvent, source)
        {
            // Holds the page shown when the event was raised; it has no setter for handlers.
            CurrentPage = currentPage;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the currently displayed wizard page.
        /// </summary>
        public object CurrentPage { get; private set; }
        #endregion
    }

    /// <summary>
    /// Provides event arguments for the routed <see cref="Wizard.NavigationRequest"/> event.
    /// </summary>
    public class WizardNavigationRequestEventArgs : WizardEventArgs
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="WizardNavigationRequestEventArgs"/> class.
        /// </summary>
        /// <param name="routedEvent">Associated routed event.</param>
        /// <param name="source">Source of the event.</param>
        /// <param name="currentPage">Currently selected page.</param>
        /// <param name="destination">Navigation destination page.</param>
        public WizardNavigationRequestEventArgs(RoutedEvent routedEvent, object source, object currentPage, object destination)
            : base(routedEvent, source, currentPage)
        {
            // Destination has a public setter, so handlers can redirect the navigation; it is null
            // when the request came from the user interface.
            Destination = destination;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the destination page of the navigation request.  Value will be null when request was triggered by user interface.
        /// </summary>
        public object Destination { get; set; }
        #endregion
    }
}
