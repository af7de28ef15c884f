using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Adorner that draws the line joining a row's details toggle button to its open details
    /// section: down from the button, then across to the details.
    /// </summary>
    /// <remarks>
    /// It is not derived from <see cref="RootLineAdorner"/>, whose only constructor takes an
    /// <see cref="AdvTreeNode"/>; it implements the same <see cref="IRootLineAdorner"/> contract.
    /// </remarks>
    [DesignTimeVisible(false)]
    public class RowDetailsRootLineAdorner : Adorner, IRootLineAdorner
    {
        #region Private Variables

        private readonly AdvGridRow _Row;
        private AdornerLayer _AdornerLayer;
        private Pen _Pen;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates the adorner for the row and attaches it once input has been processed.
        /// </summary>
        /// <param name="adornedRow">The row whose details are open.</param>
        public RowDetailsRootLineAdorner(AdvGridRow adornedRow)
            : base(adornedRow)
        {
            // The line is decoration only; it must not take clicks from the row.
            IsHitTestVisible = false;
            _Row = adornedRow;
            Dispatcher.BeginInvoke(new Action(Attach), DispatcherPriority.Input, null);
        }
        #endregion

        #region IRootLineAdorner

        public virtual void Attach()
        {
            if (_AdornerLayer == null)
            {
                _AdornerLayer = AdornerLayer.GetAdornerLayer(_Row);
                if (_AdornerLayer == null)
                    return;
                _AdornerLayer.Add(this);
                // The cell moves within the row on horizontal scrolling, and the details section
                // moves when the row is resized.
                _Row.SizeChanged += HandleRowChanged;
                if (_Row.ParentTable != null && _Row.ParentTable.ScrollViewer != null)
                    _Row.ParentTable.ScrollViewer.ScrollChanged += HandleRowChanged;
            }

            _Pen = _Row.TryFindResource(AdvGridRow.DetailsRootLinePenKey) as Pen ?? new Pen(Brushes.Black, 1);
            if (_Pen.CanFreeze)
                _Pen.Freeze();
            InvalidateVisual();
        }

        public virtual void Detatch()
        {
            if (_AdornerLayer != null)
            {
                _Row.SizeChanged -= HandleRowChanged;
                if (_Row.ParentTable != null && _Row.ParentTable.ScrollViewer != null)
                    _Row.ParentTable.ScrollViewer.ScrollChanged -= HandleRowChanged;
                _AdornerLayer.Remove(this);
                _AdornerLayer = null;
            }
        }

        public virtual void Refresh()
        {
            InvalidateVisual();
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Draws from the bottom centre of the toggle button's cell down to the middle of the
        /// details section, then right to the details' left edge.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var details = _Row.DetailsPresenter;
            if (_Pen == null || details == null || !_Row.IsVisible || !details.IsVisible || _Row.ParentGrid == null)
                return;

            var columns = _Row.ParentGrid.ColumnDefinitions;
            var expanderColumn = columns != null && columns.HasFixedColumns
                ? columns.FixedColumns.FirstOrDefault(c => c.Id == AdvGrid.RowDetailsExpanderColumnId)
                : null;
            var cell = _Row.GetCell(expanderColumn);
            if (cell == null || !cell.IsVisible)
                return;

            var start = cell.TranslatePoint(new Point(cell.ActualWidth / 2, cell.ActualHeight), _Row);
            var detailsMiddle = details.TranslatePoint(new Point(0, details.ActualHeight / 2), _Row);
            if (detailsMiddle.Y <= start.Y)
                return;

            var corner = new Point(start.X, detailsMiddle.Y);
            var halfPen = _Pen.Thickness / 2;
            var guidelines = new GuidelineSet(new[] { start.X + halfPen }, new[] { corner.Y + halfPen });
            drawingContext.PushGuidelineSet(guidelines);
            drawingContext.DrawLine(_Pen, start, corner);
            if (detailsMiddle.X > corner.X)
                drawingContext.DrawLine(_Pen, corner, detailsMiddle);
            drawingContext.Pop();
        }
        #endregion

        #region Event Handlers

        private void HandleRowChanged(object sender, RoutedEventArgs e)
        {
            // Queued so the redraw follows the layout pass that moved the cell or details.
            Dispatcher.BeginInvoke(new Action(InvalidateVisual), DispatcherPriority.Render, null);
        }
        #endregion
    }
}
