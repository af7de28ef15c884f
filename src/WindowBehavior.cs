namespace DevComponents.WPF.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Gives a window a larger minimum size only until it loads, then restores the previous
    /// MinWidth and MinHeight.
    /// </summary>
    internal static class WindowBehavior
    {
        public static Size GetInitialMinSize(DependencyObject obj)
        {
            return (Size)obj.GetValue(InitialMinSizeProperty);
        }

        public static void SetInitialMinSize(DependencyObject obj, Size value)
        {
            obj.SetValue(InitialMinSizeProperty, value);
        }

        public static readonly DependencyProperty InitialMinSizeProperty = 
            DependencyProperty.RegisterAttached(
                "InitialMinSize",
                typeof(Size),
                typeof(WindowBehavior),
                new PropertyMetadata(Size.Empty, (s, e) =>
                {
                    Size value = (Size)e.NewValue;
                    // Size.Empty has negative dimensions, and zero also disables the behaviour, so
                    // both sides must be positive.
                    if (value.Height <= 0 || value.Width <= 0)
                        return;
                    EnsureInitialMinWidthAndHeight((Window)s, value.Height, value.Width);
                }));

        private static void EnsureInitialMinWidthAndHeight(
            Window window, double initialMinHeight, double initialMinWidth)
        {
            // Once loaded, the Loaded handler below would never run and the temporary minimum
            // would stay for good, so nothing is set.
            if (window.IsLoaded)
                return;

            double minHeight              = double.NaN;
            double minWidth               = double.NaN;

            // Only applies when Width or Height is unset; an explicit size already determines the
            // initial layout. NaN for the saved values means that axis was not changed.
            if (FrameworkElement.HeightProperty.IsUnsetValue(window, true) && window.MinHeight < initialMinHeight)
            {
                minHeight = window.MinHeight;
                window.SetCurrentValue(FrameworkElement.MinHeightProperty, initialMinHeight);
            }
            if (FrameworkElement.WidthProperty.IsUnsetValue(window, true) && window.MinWidth < initialMinWidth)
            {
                minWidth = window.MinWidth;
                window.SetCurrentValue(FrameworkElement.MinWidthProperty, initialMinWidth);
            }

            if (double.IsNaN(minHeight) && double.IsNaN(minWidth))
                return;

            window.Loaded += (a, b) =>
            {
                // ContextIdle defers the reset until after the first layout and render, so the
                // window has already measured at the enlarged minimum.
                window.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        SizeToContent stc = window.SizeToContent;
                        // After load, reset min height and min width. Also, if we
                        // need to set the actual size of what is rendered based
                        // on our min width and min height, we will need to modify
                        // the SizeToContent mode
                        if (!double.IsNaN(minHeight))
                        {
                            // Once MinHeight is restored, auto height would shrink the window
                            // back, so height is fixed: Height becomes Manual; from WidthAndHeight it becomes Width.
                            if (stc == SizeToContent.Height)
                                stc = SizeToContent.Manual;
                            else if (stc == SizeToContent.WidthAndHeight)
                                stc = SizeToContent.Width;
                            window.SetCurrentValue(FrameworkElement.MinHeightProperty, minHeight);
                        } 

                        if (!double.IsNaN(minWidth))
                        {
                            // If the width minimum is also reset, both axes must be fixed, so
                            // Width becomes Manual; from WidthAndHeight it becomes Height.
                            if (stc == SizeToContent.Width)
                                stc = SizeToContent.Manual;
                            else if (stc == SizeToContent.WidthAndHeight)
                                stc = SizeToContent.Height;

                            window.SetCurrentValue(FrameworkElement.MinWidthProperty, minWidth);
                        }

                        if (stc != window.SizeToContent)
                            window.SetCurrentValue(Window.SizeToContentProperty, stc);
                    }), DispatcherPriority.ContextIdle);
            };
        }
    }
}
