using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Holds behaviors that can be attached to ToggleButton control.
    /// </summary>
    public static class ToggleButtonBehavior
    {
        #region InterceptClick

        /// <summary>
        /// Identifies the InterceptClick dependency property.
        /// </summary>
        public static readonly DependencyProperty InterceptClickProperty =
            DependencyProperty.RegisterAttached("InterceptClick", typeof(bool), typeof(ToggleButtonBehavior),
            new UIPropertyMetadata(false, (s, e) =>
            {
                ToggleButton tb = (ToggleButton)s;
                if ((bool)e.NewValue)
                    tb.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(ToggleButton_PreviewMouseLeftButtonDown);
                else
                    tb.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(ToggleButton_PreviewMouseLeftButtonDown);
            }));

        /// <summary>
        /// Gets the value of the InterceptClick attached dependency property from the specified object.
        /// </summary>
        public static bool GetInterceptClick(ToggleButton obj)
        {
            return (bool)obj.GetValue(InterceptClickProperty);
        }

        /// <summary>
        /// Sets the value of the InterceptClick attached dependency property from the specified object.
        /// </summary>
        public static void SetInterceptClick(ToggleButton obj, bool value)
        {
            obj.SetValue(InterceptClickProperty, value);
        }

        /// <summary>
        /// Toggles on press and marks the event handled, so the button's own click logic never runs
        /// and the state changes only once.
        /// </summary>
        private static void ToggleButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ToggleButton tb = (ToggleButton)sender;
            // A null IsChecked stays null because negating a nullable bool keeps null.
            tb.IsChecked = (!tb.IsChecked);
            // Ensure that our new click is only handling the button.
            e.Handled = true;
        }
        #endregion
    }
}
