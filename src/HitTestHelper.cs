using System;
using System.Windows;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Finds the element of type T under a point or crossed by a geometry, using WPF hit testing,
    /// so hidden elements are skipped and rows answer through their own HitTestCore.
    /// </summary>
    public class HitTestHelper<T> where T : UIElement
    {
        /// <summary>
        /// The nearest T at or above the topmost visual under position, given in relativeTo's
        /// coordinates.
        /// </summary>
        public T FindOne(UIElement relativeTo, Point position, Predicate<T> condition = null)
        {
            return FindOne(relativeTo, new PointHitTestParameters(position), condition);
        }

        /// <summary>
        /// The nearest T at or above the topmost visual that meets geometry, given in relativeTo's
        /// coordinates. A geometry without area, such as a line, counts by its outline.
        /// </summary>
        public T FindOne(UIElement relativeTo, Geometry geometry, Predicate<T> condition = null)
        {
            Geometry area = Geometry.Combine(geometry, geometry.GetWidenedPathGeometry(new Pen(Brushes.Black, 1)), GeometryCombineMode.Union, null);
            return FindOne(relativeTo, new GeometryHitTestParameters(area), condition);
        }

        private static T FindOne(UIElement relativeTo, HitTestParameters parameters, Predicate<T> condition)
        {
            T found = null;
            VisualTreeHelper.HitTest(relativeTo, null, result =>
            {
                // Walks up from the hit to relativeTo; the first T that passes the condition wins.
                for (DependencyObject d = result.VisualHit; d != null && d != relativeTo; d = VisualTreeHelper.GetParent(d))
                {
                    T match = d as T;
                    if (match != null && (condition == null || condition(match)))
                    {
                        found = match;
                        return HitTestResultBehavior.Stop;
                    }
                }
                return HitTestResultBehavior.Continue;
            }, parameters);
            return found;
        }
    }
}
