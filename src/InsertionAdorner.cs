/*
 * Draws an insertion marker over an element. The marker is either a thin line with triangle caps
 * at its ends, showing where an item will go, or, in InsertInto mode, a translucent bordered
 * rectangle covering the target. A Grid holds the rectangle as child 0 and up to two cap Paths
 * after it. Each SetPosition call rebuilds the rectangle's size, fill and margins and the caps
 * from orientation, Mode, LineCapPosition and the sizes, then moves the adorner. Changes to those
 * properties therefore show only at the next SetPosition. Brushes are looked up from resources on
 * first use and fall back to black.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    [DesignTimeVisible(false)]
    public class InsertionAdorner : DragDropAdorner
    {
        public InsertionAdorner(UIElement adornedElement, Orientation orientation) : base(adornedElement)
        {
            this.LineCapPosition = InsertionAdornerLineCapPosition.Both;
            InsertionLineWidth = 2;
            _Orientation = orientation;
            _Grid = new Grid();
            _Rect = new Rectangle { SnapsToDevicePixels = true };
            _Grid.Children.Add(_Rect);
        }

        public Brush InsertionBrush
        {
            get
            {
                if (_InsertionBrush == null)
                {
                    // The brush is looked up once from resources reachable from the adorned
                    // element, which the cast requires to be a FrameworkElement. The result is
                    // cached, and setting null makes the next get look it up again.
                    _InsertionBrush = ((FrameworkElement)AdornedElement).TryFindResource(InsertionBrushKey) as Brush;
                    if (_InsertionBrush == null)
                        _InsertionBrush = Brushes.Black;
                }
                return _InsertionBrush;
            }
            set { _InsertionBrush = value; }
        }

        public Brush HighlightBrush
        {
            get
            {
                if (_HighlightBrush == null)
                {
                    _HighlightBrush = ((FrameworkElement)AdornedElement).TryFindResource(HighlightBrushKey) as Brush;
                    if (_HighlightBrush == null)
                        _HighlightBrush = System.Windows.Media.Brushes.Black;
                }
                return _HighlightBrush;
            }
            set { _HighlightBrush = value; }
        }

        public Brush HighlightBorder
        {
            get
            {
                if (_HighlightBorder == null)
                {
                    _HighlightBorder = ((FrameworkElement)AdornedElement).TryFindResource(HighlightBorderBrushKey) as Brush;
                    if (_HighlightBorder == null)
                        _HighlightBorder = System.Windows.Media.Brushes.Black;
                }
                return _HighlightBorder;
            }
            set { _HighlightBorder = value; }
        }

        public static readonly ComponentResourceKey InsertionBrushKey = new ComponentResourceKey(typeof(InsertionAdorner), "InsertionBrushKey");
        public static readonly ComponentResourceKey HighlightBrushKey = new ComponentResourceKey(typeof(InsertionAdorner), "HighlightBrushKey");
        public static readonly ComponentResourceKey HighlightBorderBrushKey = new ComponentResourceKey(typeof(InsertionAdorner), "HighlightBorderBrushKey");

        /// <summary>
        /// When set, its rendered size replaces the adorned element's as the fallback size of the
        /// marker.
        /// </summary>
        public UIElement ReferenceElement { get; set; }

        public double InsertionLineWidth { get; set; }

        /// <summary>
        /// Read only inside SetPosition; InsertInto switches the marker from a line to a highlight.
        /// </summary>
        public InsertionAdornerMode Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                _Mode = value;
            }
        }

        /// <summary>
        /// Defaults to a single frozen triangle shared by all instances.
        /// </summary>
        public System.Windows.Media.PathGeometry LineCap
        {
            get
            {
                if (_LineCap == null)
                    _LineCap = CreateTriangleLineCap();
                return _LineCap;
            }
            set { _LineCap = value; }
        }

        public InsertionAdornerLineCapPosition LineCapPosition
        {
            get { return _LineCapPosition; }
            set { _LineCapPosition = value; }
        }

        public override void SetPosition(Point position)
        {
            // UpdateMode runs first so the rectangle is sized before the caps are laid out; the
            // base call then moves the adorner.
            UpdateMode();
            UpdateLineCap();
            base.SetPosition(position);
        }

        protected override UIElement VisualChild
        {
            get { return _Grid; }
        }

        private void UpdateLineCap()
        {
            // Child 0 is the rectangle. Removing index 1 twice clears up to two caps left by an
            // earlier call, so caps never pile up.
            if (_Grid.Children.Count > 1)
                _Grid.Children.RemoveAt(1);
            if (_Grid.Children.Count > 1)
                _Grid.Children.RemoveAt(1);

            if (Mode != InsertionAdornerMode.InsertInto && (_LineCapPosition == InsertionAdornerLineCapPosition.Both || _LineCapPosition == InsertionAdornerLineCapPosition.Start))
            {
                var startCap = new Path { Fill = InsertionBrush, Data = LineCap, SnapsToDevicePixels = true, Margin = new Thickness(0) };
                // On a horizontal line the start cap sits at the left, pointing right. Otherwise
                // it sits at the top, turned 90 degrees to point down.
                if (_Orientation == Orientation.Vertical)
                    startCap.HorizontalAlignment = HorizontalAlignment.Left;
                else
                {
                    startCap.VerticalAlignment = VerticalAlignment.Top;
                    startCap.RenderTransform = new RotateTransform(90);
                }
                _Grid.Children.Add(startCap);
            }

            if (Mode != InsertionAdornerMode.InsertInto && (_LineCapPosition == InsertionAdornerLineCapPosition.Both || _LineCapPosition == InsertionAdornerLineCapPosition.End))
            {
                var endCap = new Path { Fill = InsertionBrush, Data = LineCap, SnapsToDevicePixels = true };
                // The end cap is turned 180 degrees to point left at the right end, or -90 degrees
                // around its center to point up at the bottom.
                if (_Orientation == Orientation.Vertical)
                {
                    endCap.HorizontalAlignment = HorizontalAlignment.Right;
                    endCap.RenderTransformOrigin = new Point(.5, 0);
                    endCap.RenderTransform = new RotateTransform(180);
                }
                else
                {
                    endCap.VerticalAlignment = VerticalAlignment.Bottom;
                    endCap.RenderTransformOrigin = new Point(.5, .5);
                    endCap.RenderTransform = new RotateTransform(-90);

                }
                _Grid.Children.Add(endCap);
            }

            // In InsertInto mode no caps are added, and the rectangle's side margins are reset to
            // 0.
            if (Mode == InsertionAdornerMode.InsertInto)
                _Rect.Margin = new Thickness(0, _Rect.Margin.Top, 0, _Rect.Margin.Bottom);
        }

        private void UpdateMode()
        {
            _Rect.VerticalAlignment = VerticalAlignment.Top;
            _Rect.HorizontalAlignment = HorizontalAlignment.Left;
            if (_Orientation == Orientation.Vertical)
            {
                _Rect.Width = this.Width;
                // A Width of 0 or NaN means no explicit size, so the
                // reference or adorned element's rendered size is used instead.
                if (!(_Rect.Width > 0))
                    _Rect.Width = ReferenceElement != null ? ReferenceElement.RenderSize.Width : AdornedElement.RenderSize.Width;
            }
            else
            {
                _Rect.Height = this.Height;
                if (!(_Rect.Height > 0))
                    _Rect.Height = ReferenceElement != null ? ReferenceElement.RenderSize.Height : AdornedElement.RenderSize.Height;
            }

            if (Mode != InsertionAdornerMode.InsertInto)
            {
                _Rect.Fill = InsertionBrush;
                _Rect.StrokeThickness = 0;
                _Grid.Opacity = 1;
                if (_Orientation == Orientation.Vertical)
                {
                    // This centres the line on the position: with an InsertionLineWidth of 2, the
                    // line is 2 high and shifted up by 1.
                    _Rect.Height = this.InsertionLineWidth;
                    _Rect.Margin = new Thickness(_Rect.Margin.Left, -this.InsertionLineWidth / 2, _Rect.Margin.Right, _Rect.Margin.Bottom);
                }
                else
                {
                    // The same applies to the vertical line: it is 2 wide and shifted left by 1.
                    _Rect.Width = this.InsertionLineWidth;
                    _Rect.Margin = new Thickness(-this.InsertionLineWidth / 2, _Rect.Margin.Top, _Rect.Margin.Right, _Rect.Margin.Bottom);
                }
            }
            else
            {
                // The highlight covers the full reference area in both directions, at 30 percent
                // opacity with a 1-unit border.
                _Rect.Fill = HighlightBrush;
                _Rect.Stroke = HighlightBorder;
                _Rect.StrokeThickness = 1;
                _Grid.Opacity = .3;

                if (_Orientation == Orientation.Vertical)
                {
                    _Rect.Height = this.Height;
                    if (!(_Rect.Height > 0))
                        _Rect.Height = ReferenceElement != null ? ReferenceElement.RenderSize.Height : AdornedElement.RenderSize.Height;
                }
                else
                {
                    _Rect.Width = this.Width;
                    if (!(_Rect.Width > 0))
                        _Rect.Width = ReferenceElement != null ? ReferenceElement.RenderSize.Width : AdornedElement.RenderSize.Width;
                }

            }
        }

        private static PathGeometry CreateTriangleLineCap()
        {
            if (_Triangle == null)
            {
                // The figure runs from (5, 0) to (0, -5) to (0, 5) with unstroked segments. The
                // fill therefore gives a triangle 5 wide and 10 tall, pointing right along +X.
                var seg1 = new LineSegment(new Point(0, -5), false);
                seg1.Freeze();
                var seg2 = new LineSegment(new Point(0, 5), false);
                seg2.Freeze();
                var fig = new PathFigure { StartPoint = new Point(5, 0) };
                fig.Segments.Add(seg1);
                fig.Segments.Add(seg2);
                fig.Freeze();
                _Triangle = new PathGeometry();
                _Triangle.Figures.Add(fig);
                _Triangle.Freeze();
            }
            return _Triangle;
        }

        private Grid _Grid;
        private Rectangle _Rect;
        private Orientation _Orientation;
        private InsertionAdornerMode _Mode;
        private PathGeometry _LineCap;
        private InsertionAdornerLineCapPosition _LineCapPosition;
        private Brush _InsertionBrush;
        private Brush _HighlightBrush;
        private Brush _HighlightBorder;
        /// <summary>
        /// Cache for CreateTriangleLineCap, built on the first call and frozen.
        /// </summary>
        private static PathGeometry _Triangle;


    }
}
