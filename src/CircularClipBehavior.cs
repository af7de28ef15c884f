/*
 * Clips an element to a ring: an outer ellipse inset from the element's edges, with a centred
 * circular hole cut from it. Setting either attached property recomputes the clip at once. The
 * first time either one leaves its negative default, the element's Loaded and SizeChanged events
 * are hooked so the clip follows later layout changes. Both change callbacks and the event handler
 * funnel into SetInnerAndOuterClip, which reads both current values and rebuilds the two ellipses
 * from the element's size.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Enables clipping element to circular shape.
    /// </summary>
    public static class CircularClipBehavior
    {
        /// <summary>
        /// Identifies the OuterClipThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty OuterClipThicknessProperty =
            DependencyProperty.RegisterAttached("OuterClipThickness", typeof(double), typeof(CircularClipBehavior), new PropertyMetadata(-1.0, (s, e) =>
            {
                FrameworkElement clipElement = (FrameworkElement)s;
                double innerClipDiameter = GetInnerClipDiameter(s);
                // Subscribes only while both properties still hold their negative default, so the
                // two callbacks between them attach the handlers once. Example: setting
                // OuterClipThickness to 5 first subscribes (old -1, inner -1); setting
                // InnerClipDiameter to 10 afterwards sees outer 5 and skips.
                if ((double)e.OldValue < 0 && innerClipDiameter < 0)
                {
                    clipElement.Loaded += ClipElement_SizeChanged;
                    clipElement.SizeChanged += ClipElement_SizeChanged;
                }

                SetInnerAndOuterClip(clipElement, GetInnerClipDiameter(s), (double)e.NewValue);
            }));

        /// <summary>
        /// Gets the circular clip outer thickness property. This dependency property indicates the outer circular clipping thickness.
        /// </summary>
        public static double GetOuterClipThickness(DependencyObject obj)
        {
            return (double)obj.GetValue(OuterClipThicknessProperty);
        }

        /// <summary>
        /// Sets the circular clip outer thickness property. This dependency property indicates the outer circular clipping thickness.
        /// </summary>
        public static void SetOuterClipThickness(DependencyObject obj, double value)
        {
            obj.SetValue(OuterClipThicknessProperty, value);
        }

        /// <summary>
        /// Identifies the InnerClipDiameter dependency property.
        /// </summary>
        public static readonly DependencyProperty InnerClipDiameterProperty =
            DependencyProperty.RegisterAttached("InnerClipDiameter", typeof(double), typeof(CircularClipBehavior), new PropertyMetadata(-1.0, (s, e) =>
            {
                FrameworkElement clipElement = (FrameworkElement)s;
                double outerClickThickness = GetOuterClipThickness(s);
                if ((double)e.OldValue < 0 && outerClickThickness < 0)
                {
                    clipElement.Loaded += ClipElement_SizeChanged;
                    clipElement.SizeChanged += ClipElement_SizeChanged;
                }

                SetInnerAndOuterClip(clipElement, (double)e.NewValue, outerClickThickness);
            }));

        /// <summary>
        /// Gets the circular clip inner diameter property. This dependency property indicates the inner circular clipping diameter.
        /// </summary>
        public static double GetInnerClipDiameter(DependencyObject obj)
        {
            return (double)obj.GetValue(InnerClipDiameterProperty);
        }

        /// <summary>
        /// Sets the circular clip inner diameter property. This dependency property indicates the inner circular clipping diameter.
        /// </summary>
        public static void SetInnerClipDiameter(DependencyObject obj, double value)
        {
            obj.SetValue(InnerClipDiameterProperty, value);
        }

        /// <summary>
        /// Takes EventArgs so the same method converts to both the Loaded RoutedEventHandler and
        /// the SizeChangedEventHandler through parameter contravariance.
        /// </summary>
        private static void ClipElement_SizeChanged(object sender, EventArgs sizeChangedEventArgs)
        {
            FrameworkElement clipElement = (FrameworkElement)sender;
            SetInnerAndOuterClip(clipElement, GetInnerClipDiameter(clipElement), GetOuterClipThickness(clipElement));
        }

        /// <summary>
        /// Example: a 100x80 element with thickness 5 and diameter 20 gets outer radii 45 and 35
        /// centred at (50,40), and an inner radius of 10 at the same centre. Non-square elements
        /// therefore get an elliptical outer edge.
        /// </summary>
        private static void SetInnerAndOuterClip(FrameworkElement element, double innerClipDiameter, double outerClipThickness)
        {
            double width, height;
            // Falls back to the declared Width before layout, when RenderSize is still zero. An
            // unset Width is NaN, so the method returns early and the Loaded or SizeChanged
            // handler applies the clip later.
            width = element.RenderSize.Width > 0 ? element.RenderSize.Width : element.Width;
            if (width <= 1 || double.IsNaN(width)) return;
            height = element.RenderSize.Height > 0 ? element.RenderSize.Height : element.Height;
            if (height <= 1 || double.IsNaN(height)) return;

            // Reuses a GeometryGroup already in Clip and replaces any other kind of clip geometry.
            var geometryGroup = element.Clip as GeometryGroup;
            if (geometryGroup == null) element.Clip = geometryGroup = new GeometryGroup();
            if (geometryGroup.Children.Count != 2 || !(geometryGroup.Children[0] is EllipseGeometry) || !(geometryGroup.Children[1] is EllipseGeometry))
            {
                // A GeometryGroup uses the EvenOdd fill rule by default, so the area inside the
                // second ellipse is excluded and the clip becomes a ring.
                geometryGroup.Children.Clear();
                geometryGroup.Children.Add(new EllipseGeometry());
                geometryGroup.Children.Add(new EllipseGeometry());
            }
            EllipseGeometry outerEllipse = (EllipseGeometry)geometryGroup.Children[0];
            EllipseGeometry innerEllipse = (EllipseGeometry)geometryGroup.Children[1];
            // The -1 default means "not set" and is treated as zero inset.
            if (outerClipThickness < 0)
                outerClipThickness = 0;
            outerEllipse.RadiusX = width / 2 - outerClipThickness;
            outerEllipse.RadiusY = height / 2 - outerClipThickness;
            outerEllipse.Center = new Point(width / 2, height / 2);

            // A zero diameter gives an empty inner ellipse, leaving a solid elliptical clip with
            // no hole.
            if (innerClipDiameter < 0)
                innerClipDiameter = 0;
            innerEllipse.RadiusX = innerClipDiameter / 2;
            innerEllipse.RadiusY = innerClipDiameter / 2;
            innerEllipse.Center = outerEllipse.Center;
        }
    }
}
