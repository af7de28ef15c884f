using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Extended <see cref="AdvCellPanel"/> used for <see cref="AdvTreeNode"/> objects.
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvTreeCellPanel : AdvCellPanel
    {
        #region Private Variables

        /// <summary>
        /// NaN marks the offset as not yet calculated. EnsureFirstCellOffset recalculates it on
        /// demand, and ResetFirstCellOffset puts it back to NaN so the next measure rebuilds it.
        /// </summary>
        private double _FirstCellOffset = Double.NaN;

        #endregion

        #region Internal Properties

        /// <summary>
        /// This holds the height from the last MeasureOverride that ran past the connection check.
        /// An early zero-size return leaves the previous value in place.
        /// </summary>
        internal double MeasuredHeight { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a <see cref="AdvTreeCellPanel"/>.
        /// </summary>
        public AdvTreeCellPanel()
        {
            // The handler goes through a weak event handler, so the static VisualStyleManager
            // event does not keep every recycled row panel alive.
            VisualStyleManager.VisualStyleChanged.AddHandler(new WeakEventHandler<EventArgs>(HandleVisualStyleChanged));
        }

        #endregion

        #region Protected

        /// <summary>
        /// Measures the layout required for child elements and determines a size.
        /// </summary>
        /// <param name="availableSize">The available size that parent elements can give to child elements.</param>
        /// <returns>The size that this element determines it needs during layout, based on its calculations of child element sizes.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // A row that is disconnected or has no column definitions measures as empty. This also
            // avoids reading PinOrderedVisibleColumns from a null collection.
            if (!ParentRow.IsConnected || ParentRow.CellDefinitions == null)
                return new Size(0, 0);

            // The offset must exist before base measuring, because base calls MeasureCell and
            // GetStartingPositionAdjustmentForNonPinnedCells, and both depend on it.
            EnsureFirstCellOffset();
            var size = base.MeasureOverride(availableSize);

            MeasuredHeight = size.Height;
            return size;
        }

        /// <summary>
        /// Gets any starting position adjustment required for non-pinned / scrolled cells. This occurs when the first column
        /// needs the offset for the indent on the <see cref="AdvTreeNode"/>.
        /// </summary>
        protected override double GetStartingPositionAdjustmentForNonPinnedCells()
        {
            double diff = base.GetStartingPositionAdjustmentForNonPinnedCells();

            if (ParentRow.CellDefinitions != null)
            {
                // When the first visible column is virtualized, scrolled cells start this far
                // further left, which keeps the indent from also shifting the following columns.
                var first = ParentRow.CellDefinitions.PinOrderedVisibleColumns.FirstOrDefault();
                if (first != null && first.IsColumnVirtualized && IsVirtualizing)
                    return diff - EnsureFirstCellOffset();
            }

            return diff;
        }

        /// <summary>
        /// Adds the indention offset for the first column of the tree.
        /// </summary>
        /// <param name="cell">Cell to measure</param>
        /// <param name="measureHeight">Measured height.</param>
        /// <param name="visibleIndex">Index of cell.</param>
        protected override Size MeasureCell(AdvCellControl cell, double measureHeight, int visibleIndex)
        {
            var margin = EnsureFirstCellOffset();
            // Only the first visible column at visible index 0 is measured with the indent margin.
            // With a zero margin, for example at the root level, the normal measure is used.
            if (visibleIndex > 0 || margin <= 0 || !IsFirstVisibleColumn(cell.CellDefinition))
                return base.MeasureCell(cell, measureHeight, visibleIndex);

            // This calls the overload that takes a double margin, not the one that takes an int
            // index.
            return MeasureCell(cell, measureHeight, margin);
        }

        /// <summary>
        /// The first cell is arranged narrower by the indent so that the cell plus the indent still
        /// fits the column width. For example, a 120 width with a 30 margin gives 90. The result is
        /// clamped at 0 when the indent is wider than the column.
        /// </summary>
        protected override double GetArrangeWidth(AdvCellControl cell, int visibleIndex)
        {
            var w = base.GetArrangeWidth(cell, visibleIndex);

            var margin = EnsureFirstCellOffset();
            if (margin <= 0 || visibleIndex > 0 || !IsFirstVisibleColumn(cell.CellDefinition))
                return w;

            return Math.Max(0, w - margin);
        }

        /// <summary>
        /// Resets the margin for the first column if the size of the first column is changed.
        /// </summary>
        protected override void HandleColumnRenderDataInvalidated(object sender, ColumnRenderDataInvidatedEventArgs e)
        {
            if (!ParentRow.IsConnected || ParentRow.CellDefinitions == null) return;

            base.HandleColumnRenderDataInvalidated(sender, e);

            // Only a pixel width change can alter the clamp in CalculateFirstCellOffset, so other
            // reasons keep the cached offset.
            if (e.Reason == ColumnRenderDataInvlidatedReason.ColumnPixelWidthChanged)
            {
                // A null column means all widths may have changed. The first visible column resets
                // the offset whether or not it is virtualized, since both paths use the clamp.
                if (e.Column == null || IsFirstVisibleColumn(e.Column))
                    ResetFirstCellOffset();
            }
        }

        /// <summary>
        /// Resets the indent margin offset for the first column before connecting catching PixelWidth changes for all columns.
        /// </summary>
        /// <param name="cellDefinitions"><see cref="ColumnDefinitionCollection"/> to connect.</param>
        internal override void Connect(ColumnDefinitionCollection cellDefinitions)
        {
            // The offset belongs to the previous column set, so it is cleared before base connects
            // and starts measuring against the new definitions.
            ResetFirstCellOffset();
            base.Connect(cellDefinitions);
        }

        internal override double GetRightBoundary()
        {
            // The visible right edge is moved left by the indent that shifts the cells. If the
            // offset is still NaN, the result is NaN.
            if (ParentRow.ParentTable.ItemsHost is AdvTabularControlPanel pnl)
                return pnl.AvailableWidth + pnl.Margin.Left - _FirstCellOffset;

            return base.GetRightBoundary();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Ensures the indent / margin for a tree node is calculated. This will trigger a remeasure when it is.
        /// </summary>
        private double EnsureFirstCellOffset()
        {
            // The offset stays NaN when CalculateFirstCellOffset returns early, for example when
            // there is no parent Grid or no visible column. Callers then compare NaN, which fails
            // every <= 0 test, so they must tolerate it.
            if (Double.IsNaN(_FirstCellOffset))
                CalculateFirstCellOffset();

            return _FirstCellOffset;
        }

        /// <summary>
        /// Resets the _FirstCellOffset to NaN and invalidates the measure.
        /// </summary>
        private void ResetFirstCellOffset()
        {
            _FirstCellOffset = Double.NaN;
            InvalidateMeasure();
        }

        /// <summary>
        /// Calculates the starting margin offset for the first column.
        /// </summary>
        private void CalculateFirstCellOffset()
        {
            // Gt the parent grid
            var grid = Parent as System.Windows.Controls.Grid;

            // No grid, skip this
            if (grid == null || ParentRow == null || !ParentRow.IsConnected || ParentRow.CellDefinitions == null) return;

            // Get the first visible columns
            var firstCol = ParentRow.CellDefinitions.PinOrderedVisibleColumns.FirstOrDefault();

            // No first vis. column, return
            if (firstCol == null) return;

            // Get the column's virtualization state and pixel width
            var isVirt = firstCol.IsColumnVirtualized;
            // A NaN pixel width is treated as unbounded, so the Math.Min that follows is decided
            // by the indent width alone.
            var colPixelWidth = firstCol.PixelWidth;

            if (Double.IsNaN(colPixelWidth)) colPixelWidth = Double.PositiveInfinity;

            // Get the row and column that this control is in
            var row = System.Windows.Controls.Grid.GetRow(this);
            // Only siblings in earlier grid columns of the same row count toward the indent. The
            // array is sized by this column index, so childCol always fits inside it.
            var col = System.Windows.Controls.Grid.GetColumn(this);

            // Get the indent of the tree
            var indent = ((AdvTreeNode)ParentRow).TreeIndent;

            // Array to hold widths of all columns in the indent row
            var widths = new double[col];

            // Iterate over the items in the panel
            foreach (FrameworkElement child in grid.Children)
            {
                // Skip this control
                if (child == this) continue;

                // Skip collapsed
                if (child.Visibility == Visibility.Collapsed) continue;

                // Skip elements not in the same row as the parent
                if (System.Windows.Controls.Grid.GetRow(child) != row) continue;

                // Skip ones with a row span > 1
                if (System.Windows.Controls.Grid.GetRowSpan(child) > 1) continue;

                // Get this child's column index
                var childCol = System.Windows.Controls.Grid.GetColumn(child);

                // Skip cells with a child col index > our cell's col index
                if (childCol >= col) continue;

                // Skip cells with a col span > 1
                if (System.Windows.Controls.Grid.GetColumnSpan(child) > 1) continue;

                // An absolute width is read directly. Other widths come from the child's desired
                // size and force a measure only when the current one is invalid.
                var c = grid.ColumnDefinitions[childCol];
                double width = 0;

                // If the column def has an absolute width, just use it
                if (c.Width.IsAbsolute)
                    width = grid.ColumnDefinitions[childCol].Width.Value;
                else
                {
                    // Measure it if not yet measured. Columns are this way
                    // for performance, as once the first column meassurement is 
                    // removed, this cell is the only one to recalculate / remeasure
                    if (!child.IsMeasureValid)
                        child.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                    // Get the measured width
                    width = child.DesiredSize.Width;
                }

                // Skip this column if zero width.
                if (width == 0) continue;

                // Get this child's X offset from the row
                double offset = child.TranslatePoint(new Point(0, 0), ParentRow.ParentTable).X;

                // If the column is not virtualized we need to calculate
                // the remaining clip width for the cell
                if (!isVirt)
                {
                    // This is the part of the first column still left after this child's X
                    // position. Children that run past it are clipped so that indent glyphs never
                    // draw into the next column.
                    double maxWidth = Math.Max(0, colPixelWidth - offset - firstCol.Padding.Right);

                    // assign the clip
                    if (maxWidth > width)
                        child.ClearValue(ClipProperty);
                    else
                        child.Clip = new RectangleGeometry() { Rect = new Rect(0, 0, maxWidth, ParentRow.ActualHeight) };
                }

                // Add the width to the columns array
                widths[childCol] = Math.Max(widths[childCol], width);
            }

            // Get the sum of the widths, which is the width of the indent column
            double indentWidth = indent + widths.Sum();

            // Get the grid line width to pad by, if grid lines are shown
            double indentPad = firstCol.ParentCollection.ShowGridLines ? firstCol.GridLineWidth : 0;

            // The indent is capped at the column width minus one grid line. For example, an indent
            // of 40 in a 30 column with 1 px lines gives an offset of 29.
            _FirstCellOffset = Math.Min(indentWidth, colPixelWidth - indentPad);

            // A column narrower than the grid line width gives a negative value, and infinity
            // minus infinity gives NaN. Both fall back to 0, so a calculated offset is never
            // negative or NaN.
            if (_FirstCellOffset < 0 || Double.IsNaN(_FirstCellOffset))
                _FirstCellOffset = 0;

            // Assign the translation to the indent offset if it changes
            if (_FirstCellOffset < indentWidth)
                this.GetTransform<TranslateTransform>(true).X = _FirstCellOffset - indentWidth;
            else
            {
                // Clear the translation
                var t = this.GetTransform<TranslateTransform>(false);
                // The transform is only looked up here, not created, so a panel that never needed
                // a shift gets no transform.
                t?.ClearValue(TranslateTransform.XProperty);
            }
        }

        /// <summary>
        /// Handles the VisualStyleManager VisualStyleChanges event.
        /// </summary>
        private void HandleVisualStyleChanged(object sender, EventArgs e)
        {
            // A style change can alter the indent elements' sizes, so the offset must be
            // recalculated. Disconnected rows are skipped and recalculate when they reconnect.
            if (!ParentRow.IsConnected) return;
            ResetFirstCellOffset();
        }

        /// <summary>
        /// Determines if the column is the first visible column in the presenter.
        /// </summary>
        private bool IsFirstVisibleColumn(ColumnDefinition column)
        {
            // The first visible column is taken in pin order, so a left-pinned column counts as
            // first even if it was declared later. An empty collection gives null, which never
            // matches.
            return column == column.ParentCollection.PinOrderedVisibleColumns.FirstOrDefault();
        }

        #endregion
    }
}
