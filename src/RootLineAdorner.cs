/*
 * Draws tree connection lines over an expanded AdvTreeNode as an adorner that ignores hit testing.
 * It draws one vertical line dropping from below the node's expander and one horizontal line to
 * each visible child container. The constructor defers Attach through the dispatcher. Attach adds
 * the adorner to the node's adorner layer, hooks the parent table's ScrollViewer so scrolling
 * causes a redraw, and builds frozen pens from the node's resources. Detatch undoes the layer
 * membership and the scroll subscription. Horizontal lines are clipped at the right edge of the
 * first cell column when the node has cells.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Super simple adorner that draws a node's connection lines.
	/// </summary>
	[DesignTimeVisible(false)]
	public class RootLineAdorner : Adorner, IRootLineAdorner
	{
	    #region Private Variables

	    /// <summary>
	    /// This is the adorned element, so its coordinate space is the one every point is
	    /// translated into before drawing.
	    /// </summary>
	    private readonly AdvTreeNode _Node;
        /// <summary>
        /// This field is non-null only while the adorner is in a layer; Attach and Detatch use it
        /// as the attached flag.
        /// </summary>
        private AdornerLayer _AdornerLayer;
	    #endregion
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="adornedNode"></param>
        public RootLineAdorner(AdvTreeNode adornedNode)
            : base(adornedNode)
        {
            // Hit testing is off so the lines never take mouse input away from the tree beneath
            // them.
            IsHitTestVisible = false;
            _Node = adornedNode;
            // attach to ad layer and subscribe events
            Dispatcher.BeginInvoke(new Action(Attach), DispatcherPriority.Input, null);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the Pen user to render vertical lines
        /// </summary>
        public Pen VerticalPen { get; set; }

        /// <summary>
        /// Gets the Pen used to render horizontal lines
        /// </summary>
        public Pen HorizontalPen { get; set; }
        #endregion

        #region Protected Virtual Methods
        /// <summary>
        /// Creates the pens used to render root lines.
        /// </summary>
        protected virtual void CreatePens()
        {
            // Pens come from the node's resources when found; otherwise each falls back to a
            // 1-pixel black pen. Every call replaces both pens.
            VerticalPen = _Node.TryFindResource(AdvTreeNode.VerticalRootLinePenKey) as Pen ?? new Pen(Brushes.Black, 1);
            HorizontalPen = _Node.TryFindResource(AdvTreeNode.HorizontalRootLinePenKey) as Pen ?? new Pen(Brushes.Black, 1);
            // Freeze pens for performance
            VerticalPen.Freeze();
            HorizontalPen.Freeze();

        }

		/// <summary>
		/// The adorner is added to the layer only once. If no adorner layer is found yet,
		/// _AdornerLayer stays null and a later call tries again. Pens are rebuilt and a redraw is
		/// requested on every call, whether or not the adorner is attached.
		/// </summary>
		public virtual void Attach()
        {
            if (_AdornerLayer == null)
            {
                _AdornerLayer = AdornerLayer.GetAdornerLayer(_Node);
                if (_AdornerLayer != null)
                {
                    _AdornerLayer.Add(this);
                    // Subscribe to changes that require render update
                    _Node.ParentTable.ScrollViewer.ScrollChanged += HandleParentScrollViewerScrollChanged;
                }
            }
            CreatePens();
            InvalidateVisual();
        }

        /// <summary>
        /// This does nothing when not attached, so a second call neither removes nor unsubscribes
        /// again. The pens are kept.
        /// </summary>
        public virtual void Detatch()
        {
            if (_AdornerLayer != null)
            {
                _AdornerLayer.Remove(this);
                // Unsubscribe events
                _Node.ParentTable.ScrollViewer.ScrollChanged -= HandleParentScrollViewerScrollChanged;
                _AdornerLayer = null;
            }
        }

        /// <summary>
        /// Requests a redraw without touching the pens or the layer membership; only Attach reloads
        /// the pen resources.
        /// </summary>
        public virtual void Refresh()
        {
            InvalidateVisual();
        }
        
        /// <summary>
        /// Renders the root lines.
        /// </summary>
        /// <param name="drawingContext">Drawing context.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Nothing is drawn for a hidden node, for one without an expander, or for one that is
            // collapsed or has no children.
            if (!_Node.IsVisible || _Node.Expander == null)
                return;
            if (!_Node.IsExpanded || !_Node.HasItems)
                return;
            // The vertical line starts at the expander's horizontal center, 2 pixels below its
            // bottom, in node coordinates. For example, a 16 by 16 expander at (10, 4) gives (18,
            // 22).
            Point verticalStartPoint;
            if (_Node.Expander != null)
                verticalStartPoint = _Node.Expander.TranslatePoint(new Point(_Node.Expander.ActualWidth / 2, _Node.Expander.ActualHeight + 2), _Node);
            else
                verticalStartPoint = new Point(0, _Node.ActualHeight);
            // This starts at the node's bottom. The loop overwrites it for each drawn child, so
            // afterwards it holds the last drawn child's line point.
            Point nodeRenderingPoint = new Point(0, _Node.ActualHeight);
            // Infinity means no clipping; when the node has cells, this becomes the right limit
            // for horizontal lines.
            double cellsXPoint = double.PositiveInfinity;

            #region Cell Column

            if (_Node.HasCells)
            {
                var firstColumnWidth = _Node.CellsColumnsPresenter.ColumnDefinitions[0].PixelWidth;
                var columnOffsetX = _Node.TranslatePoint(new Point(0, 0), _Node.CellsColumnsPresenter).X;
                // The limit is the first cell definition's width, minus the node origin's x in the
                // cells presenter's coordinates (or the parent table's when there is no
                // presenter), minus the grid line width. For example, 200 - 40 - 1 gives 159.
                cellsXPoint = _Node.CellDefinitions[0].PixelWidth - 
                    _Node.TranslatePoint(new Point(0, 0), (UIElement)_Node.CellsColumnsPresenter ?? _Node.ParentTable).X -
                    _Node.CellDefinitions.GridLineWidth;
                // If that limit lies left of the vertical line, no lines are drawn at all.
                if (cellsXPoint < verticalStartPoint.X) return;
            }
            #endregion
            
            AdvTreeNode lastVisibleChild = null;
            // One GuidelineSet is shared by every line, so each push also carries the guidelines
            // of all lines drawn before it.
            GuidelineSet guidelineSet = new GuidelineSet();

            #region Draw Horizontal lines 

            // Only containers the item container manager reports as visible are drawn; other
            // children get no horizontal line.
            foreach (AdvTreeNode n in _Node.ItemContainerManager.VisibleContainers)
            {
                // Zero-width containers are skipped and do not become the last visible child.
                if (n.ActualWidth == 0)
                    continue;
                // When container has children we perform calculation based on expander otherwise
                // we calculate position based on Height of element
                if (n.HasItems && n.Expander != null)
                    nodeRenderingPoint = n.Expander.TranslatePoint(new Point(0, n.Expander.ActualHeight / 2), _Node);
                else
                    nodeRenderingPoint = n.TranslatePoint(new Point(0, n.StackingHeight / 2), _Node);

                // A child with its own children ends its line at its expander's left edge. A leaf
                // extends by its Indent; for example, x 30 with Indent 12 ends at 42, which is
                // then clipped to cellsXPoint.
                Point horizontalEndPoint = new Point(n.HasItems ? nodeRenderingPoint.X : nodeRenderingPoint.X + n.Indent, nodeRenderingPoint.Y);
                Point horizontalStartPoint = new Point(verticalStartPoint.X, nodeRenderingPoint.Y);
                if (horizontalEndPoint.X > cellsXPoint) horizontalEndPoint.X = cellsXPoint;

                // Draw horizontal line
                guidelineSet.GuidelinesY.Add(horizontalStartPoint.Y + HorizontalPen.Thickness / 2);
                // The Y guideline at the line's center plus half the pen thickness snaps the
                // horizontal line to device pixels.
                drawingContext.PushGuidelineSet(guidelineSet);
                drawingContext.DrawLine(HorizontalPen, horizontalStartPoint, horizontalEndPoint);
                drawingContext.Pop();
                lastVisibleChild = n;
            }
            #endregion

            #region Draw Vertical line
            // When the last drawn child is not the last item and its line lies above the node's
            // bottom, the vertical line runs to the node's bottom to show that more children
            // follow. Otherwise it stops at the last drawn child's horizontal line, or at the
            // node's bottom when no child was drawn.
            if (lastVisibleChild != null && nodeRenderingPoint.Y < _Node.ActualHeight && _Node.ItemContainerManager.IndexFromContainer(lastVisibleChild) < _Node.ItemContainerManager.ItemCount - 1)
                nodeRenderingPoint = new Point(verticalStartPoint.X, _Node.ActualHeight);
            Point verticalEndPoint = new Point(verticalStartPoint.X, nodeRenderingPoint.Y);
            // This applies the same pixel snapping as the horizontal lines, on the x axis.
            guidelineSet.GuidelinesX.Add(verticalStartPoint.X + VerticalPen.Thickness / 2);
            drawingContext.PushGuidelineSet(guidelineSet);
            drawingContext.DrawLine(VerticalPen, verticalStartPoint, verticalEndPoint);
            drawingContext.Pop();
            #endregion
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Scrolling changes which child containers are visible and where they are, so a redraw is
        /// queued at Render priority instead of running inside the scroll event.
        /// </summary>
        void HandleParentScrollViewerScrollChanged(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(InvalidateVisual), DispatcherPriority.Render, null);
        }
	    #endregion
    }
}
