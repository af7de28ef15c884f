/*
 * Measures how much of a ScrollViewer's area its content can really use. When a scroll bar is not
 * collapsed, it reads the size of the first ScrollContentPresenter found under the viewer, because
 * that presenter excludes the bar's width or height. Each method falls back to the viewer's own
 * ActualWidth or ActualHeight when no bar takes space or no presenter is found.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    public static class ScrollViewerExtensions
    {
        /// <summary>
        /// Gets ActualWidth minus space reserved for vertical scrollbar (if shown)
        /// </summary>
        public static double UsableActualWidth(this ScrollViewer scrollViewer)
        {
            double width = 0;
            // Hidden counts as shown here, because only Collapsed frees the bar's space.
            if (scrollViewer.ComputedVerticalScrollBarVisibility != Visibility.Collapsed)
            {
                var scr = scrollViewer.GetFirstDescendent<ScrollContentPresenter>();
                if (scr != null)
                    width = scr.ActualWidth;
            }

            // A zero presenter width, as before the first layout pass, also falls back to the
            // viewer's own size.
            if (width == 0)
                width = scrollViewer.ActualWidth;

            return width;
        }

        /// <summary>
        /// Gets ActualHeight minus space reserved for horizontal scrollbar (if shown)
        /// </summary>
        public static double UsableActualHeight(this ScrollViewer scrollViewer)
        {
            double height = 0;
            if (scrollViewer.ComputedHorizontalScrollBarVisibility != Visibility.Collapsed)
            {
                var scr = scrollViewer.GetFirstDescendent<ScrollContentPresenter>();
                if (scr != null)
                    height = scr.ActualHeight;
            }

            if (height == 0)
                height = scrollViewer.ActualHeight;

            return height;
        }

        public static void GetUsableActualHeightAndWidth(this ScrollViewer scrollViewer, out double width, out double height)
        {
            // A single presenter lookup serves both sizes when either bar takes space. Unlike the
            // single-axis methods, a presenter that reports zero is returned as is.
            if (scrollViewer.ComputedVerticalScrollBarVisibility != Visibility.Collapsed || scrollViewer.ComputedHorizontalScrollBarVisibility != Visibility.Collapsed)
            {
                var scr = scrollViewer.GetFirstDescendent<ScrollContentPresenter>();
                if (scr != null)
                {
                    width = scr.ActualWidth;
                    height = scr.ActualHeight;
                    return;
                }
            }

            width = scrollViewer.ActualWidth;
            height = scrollViewer.ActualHeight;
        }
    }
}
