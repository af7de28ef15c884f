/*
 * Hosts the cell controls of one row and keeps them in step with the row's visible column
 * definitions, then measures and arranges them. Connect subscribes to the definitions'
 * invalidation events and to the table's scroll viewer, and calls UpdateCells, which creates,
 * reconnects, recycles or disconnects cells and removes disconnected children. Measuring sums the
 * cells' widths. Arranging places right-pinned cells leftward from a right boundary, left-pinned
 * cells from zero, then unpinned cells after the left separator, clipped against both pinned
 * edges. ParentRow is resolved in OnInitialized, before Connect and layout use it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a Panel that hosts, measures and arranges the cells of a row.
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvCellPanel : Panel
    {
        #region Private Fields

        /// <summary>
        /// Set when a column's virtualized state changes, so the next MeasureOverride rebuilds the
        /// cells; UpdateCells clears it.
        /// </summary>
        private bool _CellsNeedUpdating;
        /// <summary>
        /// True while a dispatcher-queued UpdateCells is waiting, so repeated invalidations queue
        /// only one.
        /// </summary>
        private bool _IsUpdateCellsPending;

        #endregion

        #region Properties

        /// <summary>
        /// Most members dereference this without a null check, so the panel must sit under an
        /// AdvRowControl that has a ParentTable.
        /// </summary>
        internal AdvRowControl ParentRow { get; private set; }

        /// <summary>
        /// Gates both the disconnecting of cells in virtualized columns in UpdateCells and their
        /// zero arrange width.
        /// </summary>
        protected bool IsVirtualizing
        {
            get
            {
                return ParentRow != null && ParentRow.ParentTable != null &&
                       ParentRow.ParentTable.VirtualizingMode != VirtualizingMode.None &&
                       !ParentRow.ParentTable.SuppressCellVirtualization;
            }
        }

        #endregion

        #region Protected Methods

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            ParentRow = VisualTreeExtensions.GetVisualParent<AdvRowControl>(this, null, true);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (InternalChildren.Count == 0)
                return base.MeasureOverride(availableSize);

            double width = 0;
            double height = 0;
            int visibleIndex = 0;

            if (_CellsNeedUpdating || InternalChildren.Count == 0)
                UpdateCells();

            // Only connected cells count, in IndexInRow order; visibleIndex is each cell's
            // position in that order.
            IEnumerable<AdvCellControl> cells = InternalChildren.OfType<AdvCellControl>()
                .Where(c => c.IsConnected)
                .OrderBy(c => c.IndexInRow);

            foreach (AdvCellControl cell in cells)
            {
                Size size = MeasureCell(cell, availableSize.Height, visibleIndex++);
                width += size.Width;
                height = Math.Max(height, size.Height);
            }

            // Both pin separator widths are added even when no cell is pinned: cells of 100 and 50
            // with separators of 2 and 2 give 154.
            width += ParentRow.CellsColumnsPresenter.RightPinSeparatorWidth + ParentRow.CellsColumnsPresenter.LeftPinSeparatorWidth;

            // An infinite available width keeps the full sum; a finite one caps it, so 154 against
            // 120 gives 120.
            if (!double.IsInfinity(availableSize.Width) && width > availableSize.Width)
                width = availableSize.Width;

            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (InternalChildren.Count == 0)
                return base.ArrangeOverride(finalSize);

            // Materialized, because it is filtered three times, once per pin kind.
            List<AdvCellControl> cells = InternalChildren.OfType<AdvCellControl>()
                .Where(c => c.IsConnected)
                .OrderBy(c => c.IndexInRow)
                .ToList();

            Rect rect = new Rect(0, 0, 0, finalSize.Height);
            int visibleIndex = 0;
            double leftPinnedEdge = 0;
            // Stays infinite when there are no right-pinned cells, so no unpinned cell is clipped
            // on the right.
            double rightPinnedEdge = double.PositiveInfinity;
            double rightBoundary = 0;
            bool rightBoundaryRead = false;
            bool subtractHorizontalOffset = false;

            // In one mode the panel scrolls the unpinned cells itself by subtracting the offset;
            // in the other, the offset is added to the start of the right-pinned cells instead.
            AdvTabularControlPanel panel = ParentRow.ParentTable.ItemsHost as AdvTabularControlPanel;
            if (panel != null)
                subtractHorizontalOffset = !panel.ShouldArrangeUsingHorizontalOffset();

            double horizontalOffset = ParentRow.ParentTable.ScrollViewer != null ? ParentRow.ParentTable.ScrollViewer.HorizontalOffset : 0;

            // Reversed, so the last right-pinned cell ends at the boundary: with a boundary of 500
            // and widths 40 (last) and 60, the spans are 460–500 and 400–460.
            foreach (AdvCellControl cell in cells.Where(c => c.CellDefinition.Pin == ColumnPin.Right).Reverse())
            {
                cell.ClearValue(ClipProperty);

                // The boundary is read only once, when the first right-pinned cell is placed.
                if (!rightBoundaryRead)
                {
                    rightBoundaryRead = true;
                    rightBoundary = GetRightBoundary();
                    rect.X = rightBoundary;
                    if (!subtractHorizontalOffset)
                        rect.X += horizontalOffset;
                }

                // int.MaxValue is passed, so right-pinned cells take no visibleIndex number.
                rect.Width = GetArrangeWidth(cell, int.MaxValue);
                rect.X -= rect.Width;
                cell.Arrange(rect);
            }

            // The unpinned area ends at the leftmost right-pinned cell minus its separator: 400 -
            // 2 gives 398.
            if (rightBoundaryRead)
                rightPinnedEdge = rect.X - ParentRow.CellsColumnsPresenter.RightPinSeparatorWidth;

            rect.X = 0;

            AdvCellControl[] leftCells = cells.Where(c => c.CellDefinition.Pin == ColumnPin.Left).ToArray();

            for (int i = 0; i < leftCells.Length; i++)
            {
                AdvCellControl cell = leftCells[i];
                cell.ClearValue(ClipProperty);

                rect.Width = GetArrangeWidth(cell, visibleIndex++);
                // The last left-pinned cell is arranged wider by its grid line, and the cursor is
                // then pulled back by the same amount. A width of 80 with a 1 px line is arranged
                // over 0–81, and the next content starts at 80.
                if (i == leftCells.Length - 1)
                    rect.Width += cell.CellDefinition.GridLineWidth;

                cell.Arrange(rect);
                rect.X += rect.Width;

                if (i == leftCells.Length - 1)
                    rect.X -= cell.CellDefinition.GridLineWidth;

                leftPinnedEdge = rect.X;
            }

            if (leftCells.Length > 0)
            {
                // Unpinned content may show only from here, after the separator.
                rect.X += ParentRow.CellsColumnsPresenter.LeftPinSeparatorWidth;
                leftPinnedEdge = rect.X;
            }

            // Skips the widths of leading virtualized columns, whose cells arrange at zero width.
            rect.X += GetStartingPositionAdjustmentForNonPinnedCells();
            if (subtractHorizontalOffset)
                rect.X -= horizontalOffset;

            foreach (AdvCellControl cell in cells.Where(c => c.CellDefinition.Pin == ColumnPin.NotPinned))
            {
                if (!cell.IsConnected)
                {
                    cell.Arrange(Rect.Empty);
                    continue;
                }

                double width = GetArrangeWidth(cell, visibleIndex++);
                rect.Width = width;

                // A zero-width cell is placed at the cursor without a clip and does not move the
                // cursor.
                if (width == 0)
                {
                    cell.Arrange(rect);
                    continue;
                }

                // The clip is in the cell's own coordinates and starts as the full cell.
                Rect clip = new Rect(0, 0, width, rect.Height);

                // A cell that runs past the right-pinned edge keeps only its part left of the
                // edge: X 380, width 40 and edge 398 give a clip width of 18.
                if (rect.X + width > rightPinnedEdge)
                    clip.Width = Math.Max(0, rightPinnedEdge - rect.X);

                // A cell scrolled under the left pins loses its covered part: edge 82, X 60 and
                // width 40 give a clip at X 22 with width 18.
                if (leftPinnedEdge > 0 && rect.X < leftPinnedEdge)
                {
                    clip.Width = Math.Max(0, clip.Width - (leftPinnedEdge - rect.Left));
                    clip.X = leftPinnedEdge - rect.Left;
                }

                // Clearing when nothing is cut removes a clip left over from an earlier pass.
                if (clip.X > 0 || clip.Width < rect.Width)
                    cell.Clip = new RectangleGeometry(clip);
                else
                    cell.ClearValue(ClipProperty);

                cell.Arrange(rect);
                rect.X += rect.Width;
            }

            // Disconnected children get an empty slot, so they take no space.
            foreach (AdvCellControl cell in InternalChildren.OfType<AdvCellControl>().Where(c => !c.IsConnected))
                cell.Arrange(new Rect(0, 0, 0, 0));

            return finalSize;
        }

        /// <summary>
        /// Collapsed, disconnected, and virtualized cells (while virtualizing) get 0. Otherwise a
        /// fixed PixelWidth wins over the measured desired width. The base ignores visibleIndex.
        /// </summary>
        protected virtual double GetArrangeWidth(AdvCellControl cell, int visibleIndex)
        {
            if (cell.Visibility == Visibility.Collapsed || !cell.IsConnected)
                return 0;

            if (cell.CellDefinition.IsColumnVirtualized && IsVirtualizing)
                return 0;

            if (!double.IsNaN(cell.CellDefinition.PixelWidth))
                return cell.CellDefinition.PixelWidth;

            return cell.DesiredSize.Width;
        }

        /// <summary>
        /// Forwards with a cell offset of 0, so in the base visibleIndex does not affect the size;
        /// overrides can prepare a cell before calling it.
        /// </summary>
        protected virtual Size MeasureCell(AdvCellControl cell, double measureHeight, int visibleIndex)
        {
            return MeasureCell(cell, measureHeight, 0d);
        }

        /// <summary>
        /// Walks the pin-ordered visible columns, skipping left-pinned ones, and sums the
        /// PixelWidth of virtualized columns up to the first one that is not. Virtualized 100 and
        /// 120 followed by a realized 80 give 220.
        /// </summary>
        protected virtual double GetStartingPositionAdjustmentForNonPinnedCells()
        {
            if (!IsVirtualizing || ParentRow.CellDefinitions == null)
                return 0;

            double adjustment = 0;

            foreach (ColumnDefinition cd in ParentRow.CellDefinitions.PinOrderedVisibleColumns)
            {
                if (cd.Pin == ColumnPin.Left)
                    continue;

                if (!cd.IsColumnVirtualized)
                    break;

                adjustment += cd.PixelWidth;
            }

            return adjustment;
        }

        /// <summary>
        /// A focused, selected, or dirty cell stays connected even when its column is virtualized.
        /// </summary>
        protected virtual bool ShouldVirtualize(AdvCellControl cell)
        {
            return IsVirtualizing && !cell.IsFocused && !cell.IsSelected && !cell.IsDirty;
        }

        protected virtual void HandleScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // A scroll that is only vertical does not re-measure.
            if (e.HorizontalChange != 0 || e.ViewportWidthChange != 0)
                InvalidateMeasure();
        }

        /// <summary>
        /// Virtualization changes wait for the next measure, collection changes rebuild at once,
        /// and pixel-width changes re-measure at Send priority. Any other reason queues one rebuild
        /// at Loaded priority.
        /// </summary>
        protected virtual void HandleColumnRenderDataInvalidated(object sender, ColumnRenderDataInvidatedEventArgs e)
        {
            if (e.Reason == ColumnRenderDataInvlidatedReason.ColumnIsVirtualizedChanged)
            {
                _CellsNeedUpdating = true;
                return;
            }

            if (e.Reason == ColumnRenderDataInvlidatedReason.CollectionChanged)
            {
                UpdateCells();
                return;
            }

            if (e.Reason == ColumnRenderDataInvlidatedReason.ColumnPixelWidthChanged)
            {
                Dispatcher.BeginInvoke(new Action(InvalidateMeasure), DispatcherPriority.Send);
                return;
            }

            SchedualUpdateCells();
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Autosizing columns, or a NaN PixelWidth, measure with infinite width. Otherwise the
        /// width is PixelWidth less cellOffset, floored at 0: PixelWidth 100 and offset 16 measure
        /// and report 84. An autosizing column registers the desired width + 2 + offset.
        /// </summary>
        internal Size MeasureCell(AdvCellControl cell, double measureHeight, double cellOffset)
        {
            ColumnDefinition cd = cell.CellDefinition;
            double pixelWidth = cd.PixelWidth;
            bool isAutoSizing = cd.IsAutoSizing;
            double measureWidth;

            if (isAutoSizing || double.IsNaN(pixelWidth))
                measureWidth = double.PositiveInfinity;
            else
                measureWidth = Math.Max(0, pixelWidth - cellOffset);

            cell.Measure(new Size(measureWidth, measureHeight));

            if (isAutoSizing)
                cd.RegisterWidthForAutoSize(cell.DesiredSize.Width + 2 + cellOffset, true);

            Size size = cell.DesiredSize;
            // PixelWidth is read again here, after any autosize registration, not taken from the
            // local read earlier.
            if (!double.IsNaN(cd.PixelWidth))
                size.Width = Math.Max(0, cd.PixelWidth - cellOffset);

            return size;
        }

        /// <summary>
        /// The base places right-pinned cells against the panel's own ActualWidth.
        /// </summary>
        internal virtual double GetRightBoundary()
        {
            return ActualWidth;
        }

        /// <summary>
        /// Removes the children without disconnecting them.
        /// </summary>
        internal void Clear()
        {
            InternalChildren.Clear();
        }

        /// <summary>
        /// Undoes Connect; the cells stay children, only disconnected, and can be reused by
        /// GetCell.
        /// </summary>
        internal void Disconnect(ColumnDefinitionCollection cellDefinitions)
        {
            cellDefinitions.RenderDataInvalidated -= HandleColumnRenderDataInvalidated;

            foreach (AdvCellControl cell in InternalChildren.OfType<AdvCellControl>())
                cell.Disconnect();

            ScrollViewer scrollViewer = ParentRow.ParentTable.ScrollViewer;
            if (scrollViewer != null)
                scrollViewer.ScrollChanged -= HandleScrollChanged;
        }

        /// <summary>
        /// ParentRow.ParentTable must be set by now. The cells are built at once, before scroll
        /// handling is attached.
        /// </summary>
        internal virtual void Connect(ColumnDefinitionCollection cellDefinitions)
        {
            cellDefinitions.RenderDataInvalidated += HandleColumnRenderDataInvalidated;
            UpdateCells();

            ScrollViewer scrollViewer = ParentRow.ParentTable.ScrollViewer;
            if (scrollViewer != null)
                scrollViewer.ScrollChanged += HandleScrollChanged;
        }

        /// <summary>
        /// SingleOrDefault throws if two children share a definition. With create false, the found
        /// cell is returned as is, even if it is null or disconnected. With create true, a found
        /// cell is reconnected; otherwise any disconnected child is rebound, and only then is a new
        /// cell made.
        /// </summary>
        internal AdvCellControl GetCell(ColumnDefinition cellDef, bool create)
        {
            AdvCellControl[] cells = InternalChildren.OfType<AdvCellControl>().ToArray();
            AdvCellControl cell = cells.SingleOrDefault(c => c.CellDefinition == cellDef);

            if (!create)
                return cell;

            if (cell != null)
            {
                if (!cell.IsConnected)
                    cell.Connect(ParentRow, cellDef);
                return cell;
            }

            // Editor settings and binding are prepared only when no child is bound to this
            // definition yet.
            cellDef.EnsureEditorSettingsAndBinding(ParentRow.ItemOwner.Items.ItemType, ParentRow.DataContext);

            cell = cells.FirstOrDefault(c => !c.IsConnected);
            if (cell != null)
                cell.Connect(ParentRow, cellDef);
            else
                cell = CreateCell(cellDef);

            return cell;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The flag is cleared before UpdateCells runs, so an invalidation raised during it can
        /// queue a new pass.
        /// </summary>
        private void SchedualUpdateCells()
        {
            if (_IsUpdateCellsPending)
                return;

            _IsUpdateCellsPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _IsUpdateCellsPending = false;
                UpdateCells();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// With no definitions every child is removed. Otherwise each non-collapsed column gets a
        /// realized cell, unless it is virtualized. A virtualized column only looks up its existing
        /// cell, and that cell is disconnected when ShouldVirtualize allows. A cell disconnected
        /// early in the loop can be recycled by GetCell for a later column.
        /// </summary>
        private void UpdateCells()
        {
            _CellsNeedUpdating = false;

            ColumnDefinitionCollection cellDefinitions = ParentRow.CellDefinitions;
            if (cellDefinitions == null || cellDefinitions.Count == 0)
            {
                if (InternalChildren.Count > 0)
                    InternalChildren.Clear();
                return;
            }

            int cellCount = 0;
            ColumnDefinition[] visibleColumns = cellDefinitions.InternalColumns
                .Where(c => c.Visibility != Visibility.Collapsed)
                .ToArray();

            foreach (ColumnDefinition cellDef in visibleColumns)
            {
                bool virtualize = IsVirtualizing && cellDef.IsColumnVirtualized;
                AdvCellControl cell = GetCell(cellDef, !virtualize);

                if (cell != null)
                {
                    cellCount++;
                    if (virtualize && ShouldVirtualize(cell))
                        cell.Disconnect();
                }
            }

            // Each visible column matches at most one child, so children beyond cellCount belong
            // to columns outside the visible set.
            if (InternalChildren.Count > cellCount)
            {
                foreach (AdvCellControl cell in InternalChildren.OfType<AdvCellControl>().Where(c => !visibleColumns.Contains(c.CellDefinition)))
                    cell.Disconnect();
            }

            // Runs after all reconnecting, so only cells left unused are removed.
            CleanUp();
            InvalidateMeasure();
        }

        private AdvCellControl CreateCell(ColumnDefinition cellDef)
        {
            // Added as a child before Connect binds it to the row and definition.
            AdvCellControl cell = ParentRow.CreateCell(cellDef);
            InternalChildren.Add(cell);
            cell.Connect(ParentRow, cellDef);
            return cell;
        }

        private void CleanUp()
        {
            foreach (AdvCellControl cell in InternalChildren.OfType<AdvCellControl>().Where(c => !c.IsConnected).ToArray())
                InternalChildren.Remove(cell);
        }

        #endregion
    }
}
