using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DevComponents.WPF.Controls
{
    public static class UIElementExtensions
    {
        /// <summary>   Determines if the context menu is open within. </summary>
        /// <param name="element">  The element. </param>
        /// <returns>   true if it succeeds, false if it fails. </returns>
        public static bool IsContextMenuOpenWithin(this FrameworkElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            ContextMenu menu = element.ContextMenu;
            if (menu != null && menu.IsOpen) return true;

            // The element's own menu is checked first, then every visual descendant is searched
            // breadth-first; the search stops at the first open menu found.
            return element.GetVisuals<FrameworkElement>(f => { var mu = f.ContextMenu; return mu != null && mu.IsOpen; }).HasItems();
        }

        public static T GetTransform<T>(this UIElement element, bool createIfNotPresent) where T : Transform
        {
            if (element == null)
                throw new ArgumentNullException("element");

            // Returns the existing transform of type T, directly or inside a TransformGroup; with
            // createIfNotPresent false it may return null.
            T result = element.RenderTransform as T;
            if (result == null)
            {
                var currentTransform = element.RenderTransform;

                // A non-identity transform is kept by wrapping it in a new group, so adding T
                // never discards what was already applied.
                if (currentTransform != null && currentTransform != Transform.Identity)
                {
                    TransformGroup group = element.RenderTransform as TransformGroup;
                    if (group == null)
                    {
                        // The group replaces the old transform even when no T is created, so a
                        // call with createIfNotPresent false can still change RenderTransform.
                        element.RenderTransform = group = new TransformGroup();
                        group.Children.Add(currentTransform);
                    }
                    else result = group.Children.OfType<T>().FirstOrDefault();

                    if (result == null && createIfNotPresent)
                    {
                        // The new T is appended after existing children, so it applies last in the
                        // group's composition order.
                        result = Activator.CreateInstance<T>();
                        group.Children.Add(result);
                    }
                }
                else if (createIfNotPresent)
                    element.RenderTransform = result = Activator.CreateInstance<T>();
            }
            return result;
        }

        /// <summary>   Determines if the given point is within an elements bounds. </summary>
        /// <param name="element">  The element. </param>
        /// <param name="pos">  The position. </param>
        /// <param name="margin">   (optional)  The margin. </param>
        /// <returns>   true if the point is within the element, false if it is not. </returns>
        public static bool IsPointWithin(this UIElement element, Point pos, Thickness? margin = null)
        {
            // Bounds are inclusive: a point exactly on the edge, such as X equal to
            // RenderSize.Width, counts as within.
            if (margin == null)
            {
                if (pos.X < 0 || pos.Y < 0 || pos.X > element.RenderSize.Width || pos.Y > element.RenderSize.Height) return false;
            }
            else
            {
                var m = (Thickness)margin;
                // The margin widens the bounds on each side; with Left 5 and width 100, X may
                // range from -5 to 105.
                if (pos.X < -m.Left || pos.Y < -m.Top || pos.X > element.RenderSize.Width + m.Right || pos.Y > element.RenderSize.Height + m.Bottom) return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to give keyboard focus to the element or one of its descendants
        /// </summary>
        /// <param name="element">the element on which it is attempting to give keyboard focus</param>
        /// <returns>the element which has been given the focus if successful</returns>
        public static UIElement FocusOn(this UIElement element)
        {
            // A disabled element never receives focus, and its descendants are not tried either.
            if (!element.IsEnabled) return null;
            // When focus is already inside, the element itself is returned, not the descendant
            // that holds focus.
            if (element.IsKeyboardFocusWithin) return element;

            UIElement target;
            if (element.Focusable) target = element;
            else target = element.GetFirstDescendent<UIElement>(e => e.Focusable && e.IsEnabled);

            // Focus() can still fail, for example when the target is not visible, so its result
            // decides the return value.
            if (target != null && target.Focus())
                return target;

            return null;
        }


        /// <summary>
        /// Converts an element into its exact image representation without setting up vector re-renderings
        /// </summary>
        /// <param name="element">the element to convert</param>
        /// <returns>an image of the element, or null if the element could not be rendered due to an empty size</returns>
        public static Image ToImage(this UIElement element)
        {
            var width = element.RenderSize.Width;
            var height = element.RenderSize.Height;
            // RenderTargetBitmap cannot be created with a zero dimension, so empty elements yield
            // null.
            if (width == 0 || height == 0) return null;

            // Sizes are rounded to whole pixels at 96 DPI; a width of 99.6 gives a 100 pixel
            // bitmap.
            var image = new RenderTargetBitmap((int)Math.Round(width), (int)Math.Round(height), 96, 96, PixelFormats.Default);
            var visual = new DrawingVisual();

            using (var context = visual.RenderOpen())
                context.DrawRectangle(new VisualBrush(element) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(0, 0, width, height));

            image.Render(visual);
            var result = new Image { Source = image, Width = width, Height = height };
            // Nearest-neighbour scaling keeps the snapshot crisp instead of blurring it when it is
            // shown at a slightly different size.
            RenderOptions.SetBitmapScalingMode(result, BitmapScalingMode.NearestNeighbor);

            return result;
        }
    }
}
