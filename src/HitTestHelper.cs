using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Finds the first visual descendant of type T under a point or crossed by a geometry.
    /// </summary>
    public class HitTestHelper<T> where T : UIElement
    {
        /// <summary>
        /// The first descendant of relativeTo (breadth-first) whose bounds contain position, given in
        /// relativeTo's coordinates.
        /// </summary>
        public T FindOne(UIElement relativeTo, Point position, Predicate<T> condition = null)
        {
            return relativeTo.HitTestForOne(position, condition);
        }

        /// <summary>
        /// The first descendant of relativeTo (breadth-first) whose bounds meet geometry, given in
        /// relativeTo's coordinates. A geometry without area, such as a line, counts by its outline.
        /// </summary>
        public T FindOne(UIElement relativeTo, Geometry geometry, Predicate<T> condition = null)
        {
            Geometry area = Geometry.Combine(geometry, geometry.GetWidenedPathGeometry(new Pen(Brushes.Black, 1)), GeometryCombineMode.Union, null);
            return relativeTo.GetVisuals(condition).FirstOrDefault(hit =>
            {
                Rect bounds = hit.TransformToAncestor(relativeTo).TransformBounds(new Rect(hit.RenderSize));
                return new RectangleGeometry(bounds).FillContainsWithDetail(area) != IntersectionDetail.Empty;
            });
        }
    }
}
