/*
 * Lays out the rows of a tabular control in three vertical bands and acts as its own IScrollInfo.
 * Top-pinned rows stack down from the top, bottom-pinned rows stack up from the bounding height,
 * and unpinned rows scroll between them, clipped where they pass under either band. Vertical
 * scroll data is pushed in through UpdateLayout, in item units or a continuous unit. Horizontal
 * data is computed here from column pixel widths, with starred columns possibly resized first.
 * Offset setters clamp values, notify ScrollOwner and re-run measure or arrange, and horizontal
 * changes also refresh per-column virtualization flags.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides virtualizing panel for tabular control.
    /// </summary>
    [DesignTimeVisible(false)]
    public abstract class AdvTabularControlPanel : ItemsControlPanel, IScrollInfo
    {
        #region Internal Properties

        /// <summary>
        /// Added to the Y position of the first unpinned row in ArrangeOverride, after the
        /// top-pinned band; UpdateLayout sets it.
        /// </summary>
        protected double LayoutVerticalOffset { get; set; }
        /// <summary>
        /// Chooses how offsets are read: with ItemLayout, line scrolling moves by whole items;
        /// otherwise it moves by 1/25 of the scrollable range.
        /// </summary>
        internal LayoutUnit VerticalScrollDataUnit { get; set; }

        /// <summary>
        /// Null when the host is not an AdvTabularControl. MeasureOverride then takes horizontal
        /// data from the widest row, and UpdateHorizontalScrollData does nothing.
        /// </summary>
        protected ColumnDefinitionCollection ColumnDefinitions
        {
            get
            {
                var tc = Host as AdvTabularControl;
                if (tc != null)
                    return tc.ColumnDefinitions;
                return null;
            }
        }

        /// <summary>
        /// Falls back to Normal when the host is not an AdvTabularControl, so the scroll code can
        /// read it without a null check.
        /// </summary>
        internal ScrollMode ScrollMode
        {
            get
            {
                var tc = Host as AdvTabularControl;
                if (tc == null) return ScrollMode.Normal;
                return tc.ScrollMode;
            }
        }

        /// <summary>
        /// The flag is passed on as resetColumnStarredWidths.
        /// </summary>
        internal void InvalidateHorizontalScrollData(bool reset)
        {
            UpdateHorizontalScrollData(reset);
        }

        /// <summary>
        /// The last measure constraint, kept only when it is not NaN. It may be infinite, which is
        /// why GetBoundingBoxHeight uses the height only when it is positive and finite.
        /// </summary>
        internal double AvailableHeight { get; set; }
        internal double AvailableWidth { get; set; }
        /// <summary>
        /// Width that UpdateHorizontalScrollData distributes among columns. The base version
        /// returns AvailableWidth unchanged, and the margins are added by the caller.
        /// </summary>
        internal virtual double AdjustedAvailableWidth
        {
            get
            {
                return AvailableWidth;
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The lambda moves the RenderDataInvalidated handler from the old column collection to the
        /// new one, so only the current collection drives horizontal updates.
        /// </summary>
        protected override void OnInitialized(EventArgs args)
        {
            base.OnInitialized(args);

            // With no host, nothing is subscribed and HandleLoaded is never attached.
            if (Host == null) return;

            var tc = Host as AdvTabularControl;
            if (tc != null)
            {
                tc.ColumnDefinitionsChanged += (s, e) =>
                    {
                        if (e.OldValue != null)
                            ((ColumnDefinitionCollection)e.OldValue).RenderDataInvalidated -= HandleColumnRenderDataInvalidated;
                        if (e.NewValue != null)
                            ((ColumnDefinitionCollection)e.NewValue).RenderDataInvalidated += HandleColumnRenderDataInvalidated;
                    };
                
                if (tc.ColumnDefinitions != null)
                {
                    tc.ColumnDefinitions.RenderDataInvalidated += HandleColumnRenderDataInvalidated;
                    // The first horizontal update, with starred widths reset, is queued at Loaded
                    // priority instead of running during initialization.
                    Dispatcher.BeginInvoke(new Action<bool>(UpdateHorizontalScrollData), DispatcherPriority.Loaded, true);
                }
            }

            // HandleLoaded detaches itself, so it runs on the first load only.
            Loaded += HandleLoaded;
        }

        /// <summary>
        /// Each pinned row, separator and unpinned row is measured with infinite space. Widths
        /// combine as a maximum and heights as a sum, and separators add height only. Example:
        /// pinned rows 20 and 25 high and 300 and 280 wide, plus a 2-high separator, give a desired
        /// size of 300 by 47.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (!Double.IsNaN(availableSize.Width))
                AvailableWidth = availableSize.Width;
            if (!Double.IsNaN(availableSize.Height))
                AvailableHeight = availableSize.Height;
            var icm = (TabularControlItemContainerManager)Host.ItemContainerManager;
            Size size = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
            double maxW = 0, maxH = 0;
            foreach (var element in icm.TopPinnedContainers)
            {
                element.Measure(size);
                maxW = Math.Max(maxW, element.DesiredSize.Width);
                maxH += element.DesiredSize.Height;
            }
            foreach (var element in icm.BottomPinnedContainers)
            {
                element.Measure(size);
                maxW = Math.Max(maxW, element.DesiredSize.Width);
                maxH += element.DesiredSize.Height;
            }

            if (icm.TopPinnedRowsSeparator != null)
            {
                icm.TopPinnedRowsSeparator.Measure(size);
                maxH += icm.TopPinnedRowsSeparator.DesiredSize.Height;
            }

            if (icm.BottomPinnedRowsSeparator != null)
            {
                icm.BottomPinnedRowsSeparator.Measure(size);
                maxH += icm.BottomPinnedRowsSeparator.DesiredSize.Height;
            }

            foreach (var element in icm.UnpinnedContainers)
            {
                element.Measure(size);
                maxW = Math.Max(maxW, element.DesiredSize.Width);
                maxH += element.DesiredSize.Height;
            }

            // Without column definitions, the widest row becomes the horizontal extent and the
            // measured width becomes the viewport.
            if (ColumnDefinitions == null)
                UpdateViewportAndExtentWidth(AvailableWidth, maxW);

            return new Size(maxW, maxH);
        }

        /// <summary>
        /// True while a mask is on the pin separators, so that a later pass with no mask clears it
        /// once and then skips the work.
        /// </summary>
        private bool _PinnedColumnsSeparatorHasMask = false;

        /// <summary>
        /// The order is fixed: bottom-pinned rows upward from the bounding height, then top-pinned
        /// rows down from zero, then unpinned rows below the top band shifted by
        /// LayoutVerticalOffset, then hidden containers at zero size. The band edges found first
        /// drive the clipping of unpinned rows.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            double boundingHeight = 0;
            var tc = (AdvTabularControl)Host;
            var icm = (TabularControlItemContainerManager)tc.ItemContainerManager;
            // With left-pinned columns, rows are arranged at x 0 because
            // ShouldArrangeUsingHorizontalOffset returns false. Otherwise they are shifted left by
            // HorizontalOffset.
            double xOffset = ShouldArrangeUsingHorizontalOffset() ? -HorizontalOffset : 0;
            // When virtualizing, the width grows by the offset so the right edge stays put.
            // Example: final width 500 and HorizontalOffset 120 give a rectangle at x -120 that is
            // 620 wide.
            var arrangeRect = new Rect(xOffset, 0, finalSize.Width, 0);
            //for virtualized rows we need to use available width instead of the one from root (available width of columns presenter could be different that TableView for example when scaling in effect)
            if (IsVirtualizing)
                arrangeRect.Width -= xOffset;

            foreach (var element in icm.BottomPinnedContainers)
            {
                // Y being 0 marks the first bottom row. The bounding height is fetched only when
                // bottom-pinned rows exist, so boundingHeight stays 0 when there are none.
                if (arrangeRect.Y == 0)
                {
                    boundingHeight = GetBoundingBoxHeight();
                    arrangeRect.Y = boundingHeight;
                }

                Size childDesired = element.DesiredSize;
                // Pinned row heights are rounded before stacking, while separator heights are used
                // as measured.
                arrangeRect.Height = Math.Round(childDesired.Height);
                arrangeRect.Y -= arrangeRect.Height;
                element.Arrange(arrangeRect);
            }

            // The bottom separator sits directly above the bottom-pinned rows, continuing upward
            // from the last row's top.
            if (icm.BottomPinnedRowsSeparator != null)
            {
                Size childDesired = icm.BottomPinnedRowsSeparator.DesiredSize;
                arrangeRect.Height = childDesired.Height;
                arrangeRect.Y -= arrangeRect.Height;
                icm.BottomPinnedRowsSeparator.Arrange(arrangeRect);
            }

            // Top edge of the bottom band. With no bottom rows and no separator it stays 0 and
            // equals boundingHeight, so the bottom clip below never applies.
            double boundingBoxBottomPinned = arrangeRect.Y;

            arrangeRect.Y = 0;

            foreach (var element in icm.TopPinnedContainers)
            {
                Size childDesired = element.DesiredSize;
                arrangeRect.Height = Math.Round(childDesired.Height);
                element.Arrange(arrangeRect);
                arrangeRect.Y += arrangeRect.Height;
            }

            if (icm.TopPinnedRowsSeparator != null)
            {
                Size childDesired = icm.TopPinnedRowsSeparator.DesiredSize;
                arrangeRect.Height = childDesired.Height;
                icm.TopPinnedRowsSeparator.Arrange(arrangeRect);
                arrangeRect.Y += arrangeRect.Height;
            }

            // Bottom edge of the top band, which is the line above which unpinned rows are
            // clipped.
            double boundingBoxTopPinned = arrangeRect.Y;
            arrangeRect.Y += LayoutVerticalOffset;

            var columns = tc.ColumnDefinitions;
            bool hasPinnedColumns = columns != null && columns.HasPinnedColumns;
            LinearGradientBrush separatorPinnedColumnsMask = null;

            foreach (var element in icm.UnpinnedContainers)
            {
                arrangeRect.Height = element.DesiredSize.Height;

                // Rows overlapping a pinned band are clipped to the part outside it. Example: top
                // band ends at 40 and a row at 30 is 25 high, so the clip starts at 10 and is 15
                // high. Bottom band starts at 400 and a row at 390 is 25 high, so the clip is 10
                // high. Math.Max covers rows entirely below the band.
                if (boundingBoxTopPinned > 0 && arrangeRect.Y < boundingBoxTopPinned)
                    element.Clip = new RectangleGeometry(new Rect(0, boundingBoxTopPinned - arrangeRect.Y, arrangeRect.Width, arrangeRect.Height - (boundingBoxTopPinned - arrangeRect.Y)));
                else if (boundingBoxBottomPinned < boundingHeight && arrangeRect.Y + arrangeRect.Height > boundingBoxBottomPinned)
                    element.Clip = new RectangleGeometry(new Rect(0, 0, arrangeRect.Width, Math.Max(0, boundingBoxBottomPinned - arrangeRect.Y)));
                else
                    element.ClearValue(UIElement.ClipProperty);

                element.Arrange(arrangeRect);

                // Only rows at or below the top with no cells add a gap to the separator mask, and
                // only when pinned columns exist.
                if (hasPinnedColumns && arrangeRect.Y >= 0)
                {
                    // The row is passed on so the mask can be sized from its table's header height
                    // and the row's stacking height.
                    var row = element as AdvRowControl;
                    if (row != null && !row.HasCells)
                    {
                        // Attach opacity mask to hide separators in unpinned columns
                        CreateSeparatorOpacityMask(ref arrangeRect, ref separatorPinnedColumnsMask, row, finalSize.Height);
                    }
                }
                arrangeRect.Y += arrangeRect.Height;
            }

            // Without a bottom band the bound is the bottom of the last unpinned row; with one it
            // is AvailableHeight, never negative.
            if (columns != null && tc.ColumnsPresenter != null)
            {
                tc.ColumnsPresenter.MaxViewportHeight = Math.Max(0, boundingBoxBottomPinned == 0 ? arrangeRect.Y : AvailableHeight);
            }

            // Called even when no mask was built, so a mask left from an earlier pass is removed.
            ApplyPinnedColumnsSeparatorOpacityMask(separatorPinnedColumnsMask);

            // For auto container hiding feature
            arrangeRect.Width = arrangeRect.Height = 0;
            // Hidden containers are still arranged, at zero width and height, so they take up no
            // space.
            foreach (var element in icm.HiddenContainers)
            {
                element.Arrange(arrangeRect);
            }

            return finalSize;
        }

        /// <summary>
        /// Builds a gradient in absolute coordinates from the header height down by totalHeight.
        /// Each row adds a transparent span from its top to its top plus StackingHeight, with 1e-6
        /// steps for hard edges; everywhere else stays black. Example: total 400, row at 100 with
        /// stacking height 20 leaves the separator hidden between 0.25 and 0.3.
        /// </summary>
        private static void CreateSeparatorOpacityMask(ref Rect arrangeRect, ref LinearGradientBrush mask, AdvRowControl row, double totalHeight)
        {
            if (mask == null)
            {
                // The brush is created lazily on the first qualifying row and shared through ref
                // by every later row in the same arrange pass.
                double headerOffset = row.ParentTable.ColumnsPresenter.HeaderHeight;
                mask = new LinearGradientBrush()
                {
                    StartPoint = new Point(0, headerOffset),
                    EndPoint = new Point(0, totalHeight + headerOffset),
                    MappingMode = BrushMappingMode.Absolute
                };
            }

            var offset = arrangeRect.Y / totalHeight;
            mask.GradientStops.Add(new GradientStop(Colors.Black, offset));
            mask.GradientStops.Add(new GradientStop(Colors.Transparent, offset + 0.000001));

            var yOffset = row.StackingHeight / totalHeight;

            // account for row spacing
            mask.GradientStops.Add(new GradientStop(Colors.Transparent, offset + yOffset - 0.000001));
            mask.GradientStops.Add(new GradientStop(Colors.Black, offset + yOffset));
        }
        /// <summary>
        /// Puts the same brush, or null to clear, on both pin separators of the columns panel.
        /// </summary>
        private void ApplyPinnedColumnsSeparatorOpacityMask(Brush mask)
        {
            // Returns early when there is nothing to apply and nothing left to clear.
            if (mask == null && !_PinnedColumnsSeparatorHasMask)
                return;

            var tc = Host as AdvTabularControl;
            if (tc == null || tc.ColumnsPresenter == null || tc.ColumnsPresenter.ItemsHost == null)
                return;

            // The flag changes only once the separators are reachable, so a clear that could not
            // be applied is retried on the next pass.
            _PinnedColumnsSeparatorHasMask = mask != null;
            if (tc.ColumnsPresenter.ItemsHost.LeftPinSeparator != null)
                tc.ColumnsPresenter.ItemsHost.LeftPinSeparator.OpacityMask = mask;
            if (tc.ColumnsPresenter.ItemsHost.RightPinSeparator != null)
                tc.ColumnsPresenter.ItemsHost.RightPinSeparator.OpacityMask = mask;
        }

        #endregion

        #region Internal implementation

        /// <summary>
        /// Updates vertical scroll data and layout offset.
        /// </summary>
        /// <param name="viewportHeight"></param>
        /// <param name="extentHeight"></param>
        /// <param name="layoutVerticalOffset"></param>
        /// <param name="adjustedVerticalOffset"></param>
        /// <param name="unit"></param>
        protected internal virtual void UpdateLayout(double viewportHeight, double extentHeight, double layoutVerticalOffset, double? adjustedVerticalOffset, LayoutUnit unit)
        {
            // The unit is stored first, and viewport and extent are updated before the offset.
            // SetVerticalOffset then clamps against the new values, and each Update call also
            // re-clamps the current offset. Measure is always invalidated at the end.
            VerticalScrollDataUnit = unit;
            UpdateViewportHeight(viewportHeight);
            UpdateExtentHeight(extentHeight);
            LayoutVerticalOffset = layoutVerticalOffset;
            if (adjustedVerticalOffset != null)
                SetVerticalOffset((double)adjustedVerticalOffset);

            this.InvalidateMeasure();
        }

        /// <summary>
        /// True when there are no columns or no left-pinned column. Only then are rows shifted by
        /// HorizontalOffset.
        /// </summary>
        protected internal virtual bool ShouldArrangeUsingHorizontalOffset()
        {
            var columns = ColumnDefinitions;
            return columns == null || !columns.InternalColumns.Where(c => c.Pin == ColumnPin.Left).HasItems();
        }

        protected internal virtual double BringIntoView(AdvRowControl row)
        {
            return BringIntoView(row, false);
        }
        protected virtual double BringIntoView(AdvRowControl row, bool validated)
        {
            // Returns the vertical distance scrolled, in the units of VerticalScrollDataUnit. The
            // return is 0 when there is no host or no move is needed.
            if (Host == null) return 0;

            if (ScrollOwner != null)
            {
                // When this panel drives scrolling without virtualization in Normal mode, it
                // measures pixel positions. Otherwise it maps the row to its item index and throws
                // if the row is not one of the host's containers.
                if (!IsVirtualizing && ((AdvTabularControl)Host).ScrollMode == ScrollMode.Normal)
                    return BringIntoViewNonVirtualizing(row, validated);

                int index = Host.ItemContainerManager.IndexFromContainer(row);
                if (index < 0) throw new InvalidOperationException("Cannot find row.");

                return BringIntoView(index);
            }

            // Without a ScrollOwner, the row's own BringIntoView does the work. The result is how
            // far the host ScrollViewer's vertical offset moved.
            var sv = ((AdvTabularControl)Host).ScrollViewer;
            if (sv == null) return 0;
            double oldVct = sv.VerticalOffset;
            row.BringIntoView();
            return sv.VerticalOffset - oldVct;
        }
        protected internal virtual double BringIntoView(int index)
        {
            return BringIntoView(index, false);
        }
        /// <summary>
        /// Treats VerticalOffset as the index of the first visible item and ViewportHeight as the
        /// visible count. Example: offset 10 and viewport 5 show 10 to 14, so index 17 gives delta
        /// 3 and index 4 gives delta -6. The offset never goes below 0.
        /// </summary>
        protected double BringIntoView(int index, bool validated)
        {
            if (ScrollOwner == null)
            {
                if (Host == null) return 0;
                // Without a ScrollOwner, the container is fetched (passing true to
                // ContainerFromIndex) and the row overload handles it.
                return BringIntoView(((AdvTabularControl)Host).ContainerFromIndex(index, true), false);
            }

            if (!IsVirtualizing && ((AdvTabularControl)Host).ScrollMode == ScrollMode.Normal)
                return BringIntoViewNonVirtualizing(((AdvTabularControl)Host).ContainerFromIndex(index, true), false);

            double delta = 0;
            if (index < VerticalOffset)
            {
                delta = (index - VerticalOffset);
                if (VerticalOffset + delta < 0)
                    delta = -VerticalOffset;
            }
            else if (index > VerticalOffset + ViewportHeight - 1)
            {
                delta = index - (VerticalOffset + ViewportHeight - 1);
            }
            if (delta == 0) return 0;
            // SetVerticalOffset may clamp further, but the requested delta is what is returned.
            SetVerticalOffset(VerticalOffset + delta);
            // we need to validate bring in to view since viewport/heights of rows can be different and that can lead to wrong computations
            if (!validated)
                Dispatcher.BeginInvoke(new Action<double, int>(ValidateBringInToView), ViewportHeight, index);

            return delta;
        }

        /// <summary>
        /// Repeats the scroll only if the viewport height changed after the first attempt, since
        /// the visible item count was then different.
        /// </summary>
        private void ValidateBringInToView(double viewportWhenCalled, int targetIndex)
        {
            if (ViewportHeight != viewportWhenCalled) BringIntoView(targetIndex, true);
        }

        private void ValidateBringInToView(double viewportWhenCalled, AdvRowControl row)
        {
            if (ViewportHeight != viewportWhenCalled) BringIntoView(row, true);
        }

        /// <summary>
        /// Measures the row's top in ScrollOwner coordinates. Rows above the top give a negative
        /// delta, and rows past the usable height give a positive delta equal to the overflow.
        /// </summary>
        private double BringIntoViewNonVirtualizing(AdvRowControl row, bool validated)
        {
            double delta = 0;

            Point p = row.TranslatePoint(new Point(0, 0), ScrollOwner);

            if (p.Y < 0)
            {
                delta = p.Y;
            }
            else
            {
                var actualHeight = ScrollOwner.UsableActualHeight();
                if (p.Y + row.StackingHeight > actualHeight)
                {
                    delta = p.Y + row.StackingHeight - actualHeight;
                }
            }
            if (delta == 0) return 0;

            // Converts pixels to item units. Example: 30 px overflow, 10 items in the viewport and
            // 300 px usable height give a delta of 1.
            if (VerticalScrollDataUnit == LayoutUnit.ItemLayout)
                delta = (delta * ViewportHeight) / ScrollOwner.UsableActualHeight();

            // The viewport height before scrolling is captured so the queued recheck can tell
            // whether it changed.
            double oldViewportHeight = ViewportHeight;
            SetVerticalOffset(VerticalOffset + delta);
            // we need to validate bring in to view since viewport/heights of rows can be different and that can lead to wrong computations
            if (!validated)
                Dispatcher.BeginInvoke(new Action<double, AdvRowControl>(ValidateBringInToView), oldViewportHeight, row);

            return delta;
        }

        /// <summary>
        /// Pinned columns do not scroll horizontally, so they return 0. The host ScrollViewer is
        /// preferred over ScrollOwner.
        /// </summary>
        protected internal virtual double BringIntoView(ColumnDefinition column)
        {
            if (column.Pin != ColumnPin.None)
                return 0;

            var scrollViewer = ((AdvTabularControl)Host).ScrollViewer ?? ScrollOwner;
            if (scrollViewer == null) return 0;

            return BringIntoView(column, 0, scrollViewer);
        }

        /// <summary>
        /// Finds the column's left edge by summing the widths of the unpinned columns before it,
        /// minus presenterOffset, then scrolls the least amount that shows the whole column.
        /// Example: widths 100 and 150 before an 80-wide column, offset 0 and viewport 300 give an
        /// edge at 250 and a delta of 30.
        /// </summary>
        internal double BringIntoView(ColumnDefinition column, double presenterOffset, ScrollViewer scrollViewer)
        {
            double delta = 0;

            double columnOffset = -presenterOffset;
            foreach (var col in column.ParentCollection)
            {
                if (col.Pin != ColumnPin.None)
                    continue;
                if (col == column)
                    break;
                columnOffset += col.PixelWidth;
            }

            double hOffset = scrollViewer.HorizontalOffset;
            double viewportW = scrollViewer.ViewportWidth;

            if (columnOffset < hOffset)
            {
                delta = (columnOffset - hOffset);
                if (hOffset + delta < 0)
                    delta = -hOffset;
            }
            else if (columnOffset + column.PixelWidth > hOffset + viewportW)
            {
                double extentW = scrollViewer.ExtentWidth;
                delta = columnOffset + column.PixelWidth - hOffset - viewportW;
                // Keeps offset plus viewport from passing the extent width.
                if (delta + hOffset + viewportW > extentW)
                    delta = extentW - hOffset - viewportW;
            }

            if (delta != 0)
                scrollViewer.ScrollToHorizontalOffset(hOffset + delta);

            return delta;
        }

        #endregion

        #region Private Implementation

        /// <summary>
        /// Size tracking can only be attached once the panel is loaded, which is why setup happens
        /// here.
        /// </summary>
        private void HandleLoaded(object sender, EventArgs e)
        {
            Loaded -= HandleLoaded;

            SetupSizeChangedEventHandler();

            //NOTE: first time panel is loaded measure/arrange override does not gets triggered if size of columns total width
            //      is not changing so we need to manually ensure horizontal scroll data is up to date.
            if (ActualWidth > 0)
                UpdateHorizontalScrollData(true);
        }

        /// <summary>
        /// Listens to the ScrollContentPresenter inside ScrollOwner when one exists, otherwise to
        /// the host. When that presenter unloads, setup runs again at ContextIdle, and the IsLoaded
        /// check at the top stops it if the panel is gone.
        /// </summary>
        private void SetupSizeChangedEventHandler()
        {
            if (!IsLoaded) return;

            bool isSet = false;

            if (ScrollOwner != null)
            {
                var scrollContent = ScrollOwner.GetFirstDescendent<ScrollContentPresenter>();
                if (scrollContent != null)
                {
                    isSet = true;
                    scrollContent.SizeChanged += HandleSizeChanged;

                    RoutedEventHandler unloadHandler = null;
                    unloadHandler = (a, b) =>
                        {
                            // In some scenarios stuff may lock up here.. so we are forcing panel to be unloaded before trying to obtain ScrollContentPresenter again.
                            scrollContent.Unloaded -= unloadHandler;
                            Dispatcher.BeginInvoke(new Action(SetupSizeChangedEventHandler), DispatcherPriority.ContextIdle);
                        };

                    scrollContent.Unloaded += unloadHandler;
                }
            }

            if (!isSet)
                ((AdvTabularControl)Host).SizeChanged += HandleSizeChanged;
        }

        /// <summary>
        /// A width change recomputes horizontal data without resetting starred widths. A height
        /// increase that leaves space past the extent pulls the offset back. Example: extent 100,
        /// viewport 20 and offset 85 become offset 80.
        /// </summary>
        private void HandleSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                UpdateHorizontalScrollData();
            }
            else if (e.HeightChanged)
            {
                var newSize = e.NewSize;
                if (newSize.Height > e.PreviousSize.Height && VerticalOffset + ViewportHeight > ExtentHeight)
                {
                    SetVerticalOffset(ExtentHeight - ViewportHeight);
                }
            }
        }

        /// <summary>
        /// Extent width computed from the columns. ExtentWidth itself can be held wider to keep the
        /// current offset valid. It starts infinite so comparisons against it do not fire before
        /// the first computation.
        /// </summary>
        private double _ExtentWidthInternal = Double.PositiveInfinity;

        /// <summary>
        /// Ignored until loaded. A collection change recomputes at once with starred widths reset,
        /// a virtualization-flag change is ignored, and any other reason schedules a recompute
        /// without reset.
        /// </summary>
        private void HandleColumnRenderDataInvalidated(object sender, ColumnRenderDataInvidatedEventArgs e)
        {
            if (!IsLoaded) return;

            if (e.Reason == ColumnRenderDataInvlidatedReason.CollectionChanged)
            {
                UpdateHorizontalScrollData(true);
                return;
            }

            if (e.Reason == ColumnRenderDataInvlidatedReason.ColumnIsVirtualizedChanged)
                return;

            this.Dispatcher.ScheduleInvoke(new Action<bool>(UpdateHorizontalScrollData), false);
        }

        /// <summary>
        /// Computes widths, then asks the column collection to resize starred columns only when the
        /// viewport change calls for it, and recomputes if the collection reports changes. The
        /// recompute passes firstTime = false because availableWidth has already lost the separator
        /// widths through ref.
        /// </summary>
        internal void UpdateHorizontalScrollData(bool resetColumnStarredWidths = false)
        {
            if (ColumnDefinitions == null) return;

            var m = this.Margin;
            double availableWidth = AdjustedAvailableWidth + m.Left + m.Right;

            double newExtentWidth, newViewportWidth;
            bool hasStarredColumns;

            GetExtentAndViewportWidths(ref availableWidth, out newExtentWidth, out newViewportWidth, out hasStarredColumns, true);

            // Viewport changes under 0.01 count as none.
            double viewportDelta = newViewportWidth - ViewportWidth;

            // Ignore negligible changes to avoid flickering
            if (Math.Abs(viewportDelta) < .01)
                viewportDelta = 0;

            // True when the current offset would show empty space past the new extent. Example:
            // extent 1000, viewport 400 and offset 600, with columns shrinking to 900 and the
            // viewport unchanged, give 1000 > 900.
            bool isScrollingDown = newViewportWidth + HorizontalOffset > newExtentWidth && HorizontalOffset > 0 && (viewportDelta == 0 || _ExtentWidthInternal < ExtentWidth);
            // Starred widths change only when starred columns exist. A reset forces it; otherwise
            // the viewport must grow past the extent or shrink below it, or grow at all when
            // isScrollingDown.
            bool hasChange = hasStarredColumns;
            if (hasChange)
            {
                // Might not need change if restored from available space but need to do it regardless
                hasChange = resetColumnStarredWidths;
                if (!isScrollingDown)
                    hasChange |= viewportDelta > 0 && newViewportWidth - newExtentWidth > 0.01 || viewportDelta < 0 && newExtentWidth - newViewportWidth > .01;
                else
                    hasChange |= viewportDelta > 0;
            }
            if (hasChange)
            {
                // The part of the viewport change not already absorbed by a change in extent,
                // passed on so the collection can adjust starred widths.
                var delta = viewportDelta - (newExtentWidth - ExtentWidth);
                bool dataChanged = ColumnDefinitions.UpdateStarredColumnWidths(availableWidth, delta, newViewportWidth, viewportDelta, newExtentWidth, resetColumnStarredWidths);
                if (dataChanged) // Variable column width data changed in collection, we need to re-calculate extent/viewport sizes
                    GetExtentAndViewportWidths(ref availableWidth, out newExtentWidth, out newViewportWidth, out hasStarredColumns, false);
            }

            _ExtentWidthInternal = newExtentWidth;
            
            // Holds ExtentWidth at viewport plus offset so the current offset stays valid. In the
            // example it stays 1000 while the internal extent is 900, and SetHorizontalOffset
            // shrinks it as the user scrolls left.
            if (isScrollingDown)
                newExtentWidth = newViewportWidth + HorizontalOffset;

            UpdateViewportAndExtentWidth(newViewportWidth, newExtentWidth);
        }

        /// <summary>
        /// Uses visible columns only. Unpinned widths add to the extent, and any pinned column is
        /// subtracted from the viewport. Example: available 600, a 100-wide pinned column and
        /// unpinned widths 200, 300 and 250 give a viewport of 500 and an extent of 750.
        /// </summary>
        private void GetExtentAndViewportWidths(ref double availableWidth, out double extentWidth, out double viewportWidth, out bool hasStarredColumns, bool firstTime)
        {
            hasStarredColumns = false;
            bool hasLeftPinned = false;

            extentWidth = 0;
            viewportWidth = availableWidth;

            foreach (var column in ColumnDefinitions.InternalColumns.Where(c => c.Visibility == Visibility.Visible))
            {
                hasStarredColumns |= column.Width.IsStar;
                if (column.Pin == ColumnPin.None)
                {
                    extentWidth += column.PixelWidth;
                }
                else
                {
                    hasLeftPinned = true;
                    viewportWidth -= column.PixelWidth;
                }
            }

            // On the first pass, both pin separator widths come off the viewport and, through ref,
            // off availableWidth, but only when separators are shown.
            if (hasLeftPinned && firstTime) // Also need to take off the separator width as Layout will do
            {
                var tc = (AdvTabularControl)Host;
                if (tc.ShowPinnedColumnOrRowSeparator)
                {
                    var columnsPanel = tc.ColumnsPresenter != null ? tc.ColumnsPresenter.ItemsHost : null;
                    if (columnsPanel != null)
                    {
                        var sepWidth = columnsPanel.RightPinSeparatorWidth + columnsPanel.LeftPinSeparatorWidth;
                        viewportWidth -= sepWidth;
                        availableWidth -= sepWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Uses AvailableHeight when it is positive and finite. Otherwise it falls back to the
        /// usable height of ScrollOwner or the host ScrollViewer, and finally to ActualHeight.
        /// </summary>
        private double GetBoundingBoxHeight()
        {
            if (AvailableHeight > 0 && !Double.IsInfinity(AvailableHeight))
                return AvailableHeight;

            ScrollViewer sv = ScrollOwner;
            if(sv == null)
            {
               var tc = Host as AdvTabularControl;
                if(tc!=null)
                    sv = tc.ScrollViewer;
            }

            if(sv!=null)
            {
                return sv.UsableActualHeight();
            }

            return ActualHeight;
        }

        /// <summary>
        /// Walks the unpinned columns from -HorizontalOffset. A column left of the viewport is
        /// virtualized if its right edge is at least 20 px out; one to the right is virtualized if
        /// it starts more than 20 px past the viewport. Example: offset 300 and widths 100, 150 and
        /// 100 mark the first two as virtualized but not the third.
        /// </summary>
        private void SetColumnVirtualizingData()
        {
            var tc = Host as AdvTabularControl;
            if (tc == null || tc.ColumnDefinitions == null) return;

            double offset = -HorizontalOffset;
            
            foreach (var column in tc.ColumnDefinitions.InternalColumns)
            {
                // Pinned columns, and every column when not virtualizing, stay realized.
                if (!IsVirtualizing || column.Pin != ColumnPin.None)
                {
                    column.IsColumnVirtualized = false;
                    continue;
                }

                double width = column.PixelWidth;
                if (offset < 0)
                {
                    offset += width;
                    column.IsColumnVirtualized = offset <= -20;
                }
                else
                {
                    column.IsColumnVirtualized = offset > ViewportWidth + 20;
                    offset += width;
                }
            }
        }

        #endregion

        #region IScrollInfo

        /// <summary>
        /// Extent height has been updated.
        /// </summary>
        /// <param name="height"></param>
        protected internal bool UpdateExtentHeight(double height)
        {
            // Negative heights become 0, and changes of 0.001 or less are ignored and return
            // false. Otherwise the offset is re-clamped and ScrollOwner is told. The three setters
            // after this follow the same pattern.
            if (height < 0) height = 0;
            if (SignificantDifference(ExtentHeight, height, 0.001))
            {
                ExtentHeight = height;
                EnsureValidVerticalOffset();

                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();

                return true;
            }

            return false;
        }

        protected internal bool UpdateViewportHeight(double height)
        {
            if (height < 0) height = 0;
            if (SignificantDifference(ViewportHeight, height, 0.001))
            {
                ViewportHeight = height;
                EnsureValidVerticalOffset();

                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();

                return true;
            }
            return false;
        }

        protected internal bool UpdateExtentWidth(double width)
        {
            if (width < 0) width = 0;
            if (SignificantDifference(ExtentWidth, width, 0.001))
            {
                ExtentWidth = width;
                EnsureValidHorizontalOffset();

                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();

                return true;
            }

            return false;
        }

        protected internal bool UpdateViewportWidth(double width)
        {
            if (width < 0) width = 0;
            if (SignificantDifference(ViewportWidth, width, 0.001))
            {
                ViewportWidth = width;
                EnsureValidHorizontalOffset();

                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();

                return true;
            }
            return false;
        }

        /// <summary>
        /// A viewport within 0.001 of the extent is snapped to it. A change in either value stores
        /// both directly, pulls the offset back by the amount the viewport grew if it would now run
        /// past the internal extent, and refreshes column virtualization. Example: offset 200,
        /// viewport going from 400 to 450 and internal extent 620 give an offset of 150.
        /// </summary>
        private void UpdateViewportAndExtentWidth(double viewportWidth, double extentWidth)
        {
            if (viewportWidth < 0) viewportWidth = 0;
            if (extentWidth < 0) extentWidth = 0;

            // Update the width range.
            bool hasChange = false;
            if (!SignificantDifference(viewportWidth, extentWidth, 0.001))
            {
                viewportWidth = extentWidth;
                // After the snap, this counts as a change only if the stored extent and viewport
                // still differ.
                hasChange = ExtentWidth != ViewportWidth;
            }

            if (!hasChange)
            {
                // Either one could have changed.
                if (SignificantDifference(viewportWidth, ViewportWidth, 0.001))
                {
                    hasChange = true;
                }
                else if (SignificantDifference(extentWidth, ExtentWidth, 0.001))
                {
                    hasChange = true;
                }
            }

            if (hasChange)
            {
                var delta = viewportWidth - ViewportWidth;
                ExtentWidth = extentWidth;
                ViewportWidth = viewportWidth;
                
                if (delta > 0 && HorizontalOffset + viewportWidth > _ExtentWidthInternal)
                    SetHorizontalOffset(HorizontalOffset - delta);

                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();

                SetColumnVirtualizingData();
            }
        }

        /// <summary>
        /// VerticalOffset has a public setter that skips the clamping in SetVerticalOffset, while
        /// the other extents and offsets change only through this class.
        /// </summary>
        public ScrollViewer ScrollOwner { get; set; }
        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; }
        public double HorizontalOffset { get; private set; }
        public double VerticalOffset { get; set; }
        public double ExtentHeight { get; private set; }
        public double ExtentWidth { get; private set; }
        public double ViewportHeight { get; private set; }
        public double ViewportWidth { get; private set; }

        /// <summary>
        /// In item units this steps back to the previous whole item: 3.4 becomes 3 and 3 becomes 2.
        /// Otherwise it moves by 1/25 of the scrollable range.
        /// </summary>
        public void LineUp()
        {
            double offset;
            if (VerticalScrollDataUnit == LayoutUnit.ItemLayout)
                offset = Math.Ceiling(VerticalOffset - 1);
            else
                offset = VerticalOffset - (ExtentHeight - ViewportHeight) / 25;

            SetVerticalOffset(offset);
        }

        /// <summary>
        /// In item units this moves forward one item, floored outside Normal mode so 3.4 becomes 4.
        /// Otherwise it moves by 1/25 of the scrollable range.
        /// </summary>
        public void LineDown()
        {
            double offset;
            if (VerticalScrollDataUnit == LayoutUnit.ItemLayout)
            {

                offset = VerticalOffset + 1;
                if (ScrollMode != ScrollMode.Normal)
                    offset = Math.Floor(offset);
            }
            else
                offset = VerticalOffset + (ExtentHeight - ViewportHeight) / 25;

            SetVerticalOffset(offset);
        }

        /// <summary>
        /// Moves back one viewport, rounded up to a whole item in item units.
        /// </summary>
        public void PageUp()
        {
            double offset;
            if (VerticalScrollDataUnit == LayoutUnit.ItemLayout)
                offset = Math.Ceiling(VerticalOffset - ViewportHeight);
            else
                offset = VerticalOffset - ViewportHeight;

            SetVerticalOffset(offset);
        }

        /// <summary>
        /// Moves forward one viewport, rounded up to a whole item in item units.
        /// </summary>
        public void PageDown()
        {
            double offset;
            if (VerticalScrollDataUnit == LayoutUnit.ItemLayout)
                offset = Math.Ceiling(VerticalOffset + ViewportHeight);
            else
                offset = VerticalOffset + ViewportHeight;
            SetVerticalOffset(offset);
        }

        public void MouseWheelUp()
        {
            LineUp();
        }

        public void MouseWheelDown()
        {
            LineDown();
        }

        /// <summary>
        /// Outside Normal mode, this moves to the nearest column edge. Otherwise it moves the
        /// lesser of 10 px or 5% of the scrollable width: extent 1000 and viewport 900 give 5.
        /// Nothing happens when the distance is not positive.
        /// </summary>
        public void LineLeft()
        {
            var tc = Host as AdvTabularControl;
            double pixels;
            if (ScrollMode != ScrollMode.Normal && tc != null)
                pixels = GetColumnItemScrollDistance(tc.ColumnsPresenter, true);
            else
                pixels = Math.Min(10, (ExtentWidth - ViewportWidth) * .05);
            if(pixels>0)
                SetHorizontalOffset(HorizontalOffset - pixels);
        }

        /// <summary>
        /// Mirrors LineLeft, moving right to the next column edge or by the same pixel step.
        /// </summary>
        public void LineRight()
        {
            var tc = Host as AdvTabularControl;
            double pixels;
            if (ScrollMode != ScrollMode.Normal && tc != null)
                pixels = GetColumnItemScrollDistance(tc.ColumnsPresenter, false);
            else
                pixels = Math.Min(10, (ExtentWidth - ViewportWidth) * .05);
            if (pixels > 0)
                SetHorizontalOffset(HorizontalOffset + pixels);
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            return new Rect();
        }

        /// <summary>
        /// Wheel scrolling always uses the pixel step, whatever the ScrollMode.
        /// </summary>
        public void MouseWheelLeft()
        {
            double pixels = Math.Min(10, (ExtentWidth - ViewportWidth) * .05);
            if (pixels > 0)
                SetHorizontalOffset(HorizontalOffset - pixels);
        }

        public void MouseWheelRight()
        {
            double pixels = Math.Min(10, (ExtentWidth - ViewportWidth) * .05);
            if (pixels > 0)
                SetHorizontalOffset(HorizontalOffset + pixels);
        }

        /// <summary>
        /// Page steps are the lesser of 50 px or 20% of the scrollable width.
        /// </summary>
        public void PageLeft()
        {
            double pixels = Math.Min(50, (ExtentWidth - ViewportWidth) * .2);
            if (pixels > 0)
                SetHorizontalOffset(HorizontalOffset - pixels);
        }

        public void PageRight()
        {
            double pixels = Math.Min(50, (ExtentWidth - ViewportWidth) * .2);
            if (pixels > 0)
                SetHorizontalOffset(HorizontalOffset + pixels);
        }

        /// <summary>
        /// Clamps to [0, extent - viewport]. Inside the area beyond the internal extent, held open
        /// by UpdateHorizontalScrollData, moving left shrinks ExtentWidth by the move. Example:
        /// extent 1000, internal 900 and viewport 400, going from 600 to 550, leave ExtentWidth at
        /// 950. An offset of 0 restores the internal extent.
        /// </summary>
        public void SetHorizontalOffset(double offset)
        {
            if (offset < 0 || ViewportWidth >= ExtentWidth)
            {
                offset = 0;
            }
            else
            {
                if (offset + ViewportWidth > ExtentWidth)
                    offset = ExtentWidth - ViewportWidth;
                else if (offset + ViewportWidth > _ExtentWidthInternal)
                {
                    if (offset == 0)
                        ExtentWidth = _ExtentWidthInternal;
                    else
                    {
                        double off = offset - HorizontalOffset;
                        if (off < 0)
                            ExtentWidth = ExtentWidth + off;
                    }
                }
            }

            if (SignificantDifference(HorizontalOffset, offset, 0.001))
            {
                // Values within 0.001 of zero are stored as exactly 0.
                if(!SignificantDifference(offset, 0, 0.001))
                    offset = 0;
                HorizontalOffset = offset;
                SetColumnVirtualizingData();
                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();

                // Invalidate to that column headers offset gets readjusted.
                this.InvalidateArrange();
            }
        }

        public void SetVerticalOffset(double offset)
        {
            SetVerticalOffset(offset, ScrollMode);
        }
        /// <summary>
        /// Outside Normal mode the offset is rounded up to a whole item. ByItem allows up to the
        /// ceiling of extent minus viewport, so extent 50 and viewport 7.5 allow 43. Other modes
        /// stop at extent minus viewport. A real change re-measures, since the offset affects which
        /// rows are laid out.
        /// </summary>
        private void SetVerticalOffset(double offset, ScrollMode scrollMode)
        {
            if (offset < 0 || ViewportHeight >= ExtentHeight)
            {
                offset = 0;
            }
            else
            {
                if (scrollMode != ScrollMode.Normal)
                    offset = Math.Ceiling(offset);

                if (scrollMode == ScrollMode.ByItem)
                {
                    if (offset > Math.Ceiling(ExtentHeight - ViewportHeight))
                        offset = Math.Ceiling(ExtentHeight - ViewportHeight);
                }
                else if (offset + ViewportHeight > ExtentHeight)
                    offset = ExtentHeight - ViewportHeight;
            }

            if (SignificantDifference(VerticalOffset, offset, 0.001))
            {
                VerticalOffset = offset;

                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();

                this.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Passing the current value back through the setter re-clamps it against a new extent or
        /// viewport.
        /// </summary>
        private void EnsureValidHorizontalOffset()
        {
            SetHorizontalOffset(HorizontalOffset);
        }

        private void EnsureValidVerticalOffset()
        {
            SetVerticalOffset(VerticalOffset);
        }

        /// <summary>
        /// Strictly greater than the tolerance, so a difference of exactly err counts as no change.
        /// </summary>
        private bool SignificantDifference(double value1, double value2, double err = .001)
        {
            return Math.Abs(value1 - value2) > err;
        }

        // Used for horizontal line scrolling when scroll mode is not set to 'Normal'.
        private static double GetColumnItemScrollDistance(ColumnsPresenter columnsPresenter, bool scrollingLeft)
        {
            // Walks the visible column presenters by their x position in the presenter. Going
            // left, it returns the distance to the start of a column hidden by more than 3 px, or
            // else to the previous column's start. Going right, it returns the first positive
            // start, or the end of a straddling column with more than 3 px showing. It returns 0
            // when nothing applies.
            double previousOffset = Double.MaxValue;
            foreach (var cp in columnsPresenter.ColumnPresenters)
            {
                if (cp.Visibility == Visibility.Collapsed)
                    continue;

                double xOffset = cp.TranslatePoint(new Point(0, 0), columnsPresenter).X;
                if (scrollingLeft)
                {
                    // If in the middle of the column being hidden on the left, scroll up to its start.
                    if (xOffset < -3 && (xOffset + cp.ActualWidth) > 0)
                        return -xOffset;
                    // If this visible column starts after the viewport.
                    if (xOffset >= 0 && previousOffset < Double.MaxValue)
                        return -previousOffset;
                }
                else
                {
                    // Scrolling right.
                    if (xOffset > 0)
                        return xOffset;
                    if (xOffset < 0 && (xOffset + cp.ActualWidth) > 3)
                        return xOffset + cp.ActualWidth;
                }
                // Need to set after doing everything else since using for calculations above.
                previousOffset = xOffset;
            }
            return 0;
        }
        #endregion
    }
}
