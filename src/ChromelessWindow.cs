using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents chromeless window that allows its edges to be resized by specifying custom ResizeBorderThickness property.
    /// </summary>
    public class ChromelessWindow : Window
    {
        static ChromelessWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ChromelessWindow), new FrameworkPropertyMetadata(typeof(ChromelessWindow)));
        }

        /// <summary>
        /// Initializes new instance of the ChromelessWindow class.
        /// </summary>
        public ChromelessWindow()
        {
            // The attached behavior supplies the custom resize edges and the chromeless look. It
            // is switched on for every instance, so subclasses need not set it.
            ChromelessWindowBehavior.SetIsChromeless(this, true);
        }

        /// <summary>
        /// Occurs when border is clicked. Event is raised on MouseDown event.
        /// </summary>
        public event RoutedEventHandler ResizeBorderClick
        {
            // The routed event is shared with ChromelessWindowBehavior, so handlers here receive
            // clicks the behavior raises on this window.
            add { AddHandler(ChromelessWindow.ResizeBorderClickEvent, value); }
            remove { RemoveHandler(ChromelessWindow.ResizeBorderClickEvent, value); }
        }

        /// <summary>
        /// Identifies the ResizeBorderClick routed event.
        /// </summary>
        public static readonly RoutedEvent ResizeBorderClickEvent = ChromelessWindowBehavior.ResizeBorderClickEvent.AddOwner(typeof(ChromelessWindow));

        /// <summary>
        /// Gets or sets whether window has drop shadow around it when no chrome is present.
        /// </summary>
        public bool HasDropShadow
        {
            get { return (bool)GetValue(HasDropShadowProperty); }
            // SetCurrentValue changes the value without removing a binding or style setter on the
            // property.
            set { SetCurrentValue(HasDropShadowProperty, value); }
        }
        /// <summary>
        /// Identifies the HasDropShadow dependency property.
        /// </summary>
        public static readonly DependencyProperty HasDropShadowProperty = ChromelessWindowBehavior.HasDropShadowProperty.AddOwner(typeof(ChromelessWindow));

        /// <summary>
        /// Gets or sets the custom border thickness used for resizing behavior.
        /// </summary>
        public Thickness ResizeBorderThickness
        {
            get { return (Thickness)GetValue(ResizeBorderThicknessProperty); }
            set { SetCurrentValue(ResizeBorderThicknessProperty, value); }
        }
        /// <summary>
        /// Identifies the ResizeBorderThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty ResizeBorderThicknessProperty = ChromelessWindowBehavior.ResizeBorderThicknessProperty.AddOwner(typeof(ChromelessWindow));

        /// <summary>
        /// Gets or sets whether window should hide the taskbar when it is maximized.
        /// </summary>
        public bool HidesTaskbarWhenMaximized
        {
            get { return (bool) GetValue(HidesTaskbarWhenMaximizedProperty); }
            set { SetCurrentValue(HidesTaskbarWhenMaximizedProperty, value); }
        }

        /// <summary>
        /// Identifies the HidesTaskbarWhenMaximized dependency property.
        /// </summary>
        public static readonly DependencyProperty HidesTaskbarWhenMaximizedProperty = ChromelessWindowBehavior.HidesTaskbarWhenMaximizedProperty.AddOwner(typeof(ChromelessWindow));
    }
}
