/*
 * Manages the row and group-item containers of an AdvGrid and computes the offset, extent and
 * layout shift that UpdateLayout reports through OnLayoutUpdated. In the virtualizing path,
 * containers are realized only from the item at the floor of the logical offset until the height
 * is filled, and rows that left the range are virtualized. In the non-virtualizing path, every
 * item is walked and expanded group items are recursed into, while extent and pixel heights are
 * accumulated. That walk can stop early and schedule another ContextIdle pass once the viewport is
 * full and more than two containers were newly created. Height and details-open values stored when
 * a container is virtualized are restored when it is generated or recycled. GroupsChanging fills a
 * temporary item-to-container cache that GetContainer reuses during the next non-virtualizing
 * pass, after which the cache is dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    [Browsable(false)]
    [DesignTimeVisible(false)]
    public class AdvGridItemContainerManager: TabularControlItemContainerManager
    {
        /// <summary>
        /// Item-to-container map filled by HandleParentGridGroupsChanged and read by GetContainer;
        /// it is null except between a GroupsChanging event and the end of the next
        /// non-virtualizing layout pass.
        /// </summary>
        private Dictionary<Object, FrameworkElement> _GroupedRowsTemporaryCache;

        /// <summary>
        /// Holds per-item property values saved when a container is virtualized, so that a
        /// different container later used for the same item gets them back.
        /// </summary>
        readonly StoredContainerValues _StoredContainerValues = new StoredContainerValues();

        /// <summary>
        /// Creates a new instance of the AdvGridItemContainerManager
        /// </summary>
        /// <param name="grid">Grid that hosts the containers.</param>
        public AdvGridItemContainerManager(AdvGrid grid)
            : base(grid)
        {
            // Details sections opening or closing and group items expanding both change row
            // heights, so each schedules a new layout.
            grid.AddHandler(AdvGridRow.IsDetailsSectionOpenChangedEvent, new RoutedEventHandler(HandleRowDetailsIsOpenedChanged));
            grid.AddHandler(AdvGroupItem.IsExpandedChangedEvent, new RoutedEventHandler(HandleGroupItemIsExpandedChanged));
            // Existing containers must be captured before the groups are rebuilt, which is why
            // this handler listens to GroupsChanging.
            grid.Items.GroupsChanging += HandleParentGridGroupsChanged;
            // Enabled by default; when true, UpdateLayout_NonVirtualizing may stop a long pass
            // early and finish it at ContextIdle priority.
            BackgroundLoadNonVirtualizingRows = true;
        }

        /// <summary>
        /// Gets or sets whether background loading of nonvirtualizing rows is enabled.
        /// </summary>
        public bool BackgroundLoadNonVirtualizingRows { get; set; }

        /// <summary>
        /// Called when a container is removed from virtualization pool to manage its state.
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnContainerVirtualizing(ItemContainerEventArgs e)
        {
            base.OnContainerVirtualizing(e);
            // Values are saved only when the base class left the event unhandled; Height and
            // IsDetailsSectionOpen are kept per item.
            if (!e.Handled)
            {
                _StoredContainerValues.StoreValues(e.Item, e.Container, new[] { FrameworkElement.HeightProperty, AdvGridRow.IsDetailsSectionOpenProperty });
            }
        }
        /// <summary>
        /// Called before container is brought out of the pool to be used.
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnContainerGenerated(ItemContainerEventArgs e)
        {
            // The values saved for this item are restored before the base class processes the
            // newly generated container.
            _StoredContainerValues.RestoreValues(e.Item, e.Container);
            base.OnContainerGenerated(e);
        }
        protected override void OnContainerRecycled(ItemContainerEventArgs e)
        {
            // Recycled containers get the same restore, so a container that previously held
            // another item takes on this item's stored height and details state.
            _StoredContainerValues.RestoreValues(e.Item, e.Container);
            base.OnContainerRecycled(e);
        }

        /// <summary>
        /// Recalculates the layout of the item container manager.
        /// </summary>
        /// <param name="availableHeightChange">Specifies the amount of available height that was added or removed since the last layout.</param>
        public override void UpdateLayout(double availableHeightChange = 0)
        {
            // UpdatingLayout guards against re-entry while containers are being measured; it is
            // reset at the end of the method.
            if (Panel == null || UpdatingLayout)
                return;

            UpdatingLayout = true;

            var scrollViewer = ScrollViewer;
            // Offsets and extents are computed only when the ScrollViewer scrolls its content
            // logically; otherwise the else branch realizes every container.
            if (scrollViewer != null && scrollViewer.CanContentScroll)
            {
                int totalItemCount;
                double availableHeight = GetAvailableHeight(out totalItemCount);
                double remainingHeight = availableHeight;

                double logicalExtent;
                double? fixVerticalOffset = null;
                LayoutUnit offsetUnit = LayoutUnit.Logical;
                double layoutVerticalOffset;

                double logicalVerticalOffset;


                if (IsVirtualizing)
                {
                    // Clamps the offset so that the last page stays full. For example, with 100
                    // items, a viewport of 20 and an offset of 90, the result is 80; if there are
                    // fewer items than the viewport holds, the value goes negative and is then set
                    // to 0.
                    logicalVerticalOffset = Math.Min(scrollViewer.VerticalOffset, totalItemCount - scrollViewer.ViewportHeight);
                    if (logicalVerticalOffset < 0)
                        logicalVerticalOffset = 0;
                    logicalVerticalOffset = UpdateLayout_Virtualizing(logicalVerticalOffset, ref remainingHeight, availableHeightChange, out layoutVerticalOffset);
                    logicalExtent = totalItemCount;
                }
                else
                {
                    int alternationCount = ((AdvGrid)HostContainer).AlternationCount;
                    int alternationIndex = 0;
                    double sumContainerHeights = 0;
                 
                    totalItemCount = 0;
                    layoutVerticalOffset = 0;
                    bool scrollByItem = ScrollByItem;
                    int newlyCreated = 0;

                    // The recursive walk returns the count of items on screen, or -1 when it
                    // deferred the rest of the work to a later pass.
                    logicalVerticalOffset = UpdateLayout_NonVirtualizing(this,
                        scrollViewer.VerticalOffset,
                        ref remainingHeight,
                        ref layoutVerticalOffset, ref totalItemCount,
                        ref sumContainerHeights, ref alternationIndex, alternationCount, scrollByItem, ref newlyCreated);

                    // The cache is only needed for the first pass after the groups changed, so it
                    // is released here.
                    if(_GroupedRowsTemporaryCache != null)
                    {
                        _GroupedRowsTemporaryCache.Clear();
                        _GroupedRowsTemporaryCache = null;
                    }
                    if(!scrollByItem)
                    {
                        // In pixel mode, a deferred pass extrapolates the extent from the rows
                        // measured so far. For example, 300 px over 10 laid-out entries with
                        // ItemCount 50 gives 1500. The value passed as the offset becomes the
                        // available height.
                        if(logicalVerticalOffset == -1)
                            logicalExtent = sumContainerHeights*ItemCount/totalItemCount;
                        else
                            logicalExtent = sumContainerHeights;
                        offsetUnit = LayoutUnit.Pixel;
                        logicalVerticalOffset = availableHeight;
                    }
                    else
                    {
                        // In item mode, a negative result (deferred) is replaced by the number of
                        // entries counted before the walk stopped.
                        if (logicalVerticalOffset < 0)
                            logicalVerticalOffset = totalItemCount;
                        logicalExtent = totalItemCount;
                    }
                }

                // When content ends before the viewport is full, the leftover height is turned
                // into extra offset. After a resize, logical mode adds the items above that would
                // fill the gap, and pixel mode scales the value by
                // remainingHeight/availableHeight. Without a resize, logical mode instead pulls
                // the scroll offset back through fixVerticalOffset.
                if (remainingHeight > 0 && !double.IsInfinity(remainingHeight))
                {
                    if (availableHeightChange != 0)
                    {
                        if (offsetUnit == LayoutUnit.Logical)
                            logicalVerticalOffset += DetermineOffsetToFillRemainingHeight(remainingHeight, scrollViewer.VerticalOffset);
                        else
                            logicalVerticalOffset += logicalVerticalOffset * remainingHeight / availableHeight;
                    }
                    else if (offsetUnit == LayoutUnit.Logical)
                    {
                        double offsetChange = DetermineOffsetToFillRemainingHeight(remainingHeight, scrollViewer.VerticalOffset);
                        if (!double.IsInfinity(offsetChange))
                            fixVerticalOffset = scrollViewer.VerticalOffset - offsetChange;
                    }
                }

                OnLayoutUpdated(logicalVerticalOffset, logicalExtent, layoutVerticalOffset, fixVerticalOffset, offsetUnit);
            }
            else
            {
                // Without logical scrolling, every container is created and all items are marked
                // visible.
                for (int i = 0; i < ItemCount; i++)
                    ContainerFromIndex(i, true);

                SetVisibleRange(0, ItemCount - 1, false);
            }

            UpdatingLayout = false;
        }

        protected override void HandleItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.HandleItemsChanged(sender, e);
            // Item changes trigger a relayout at ContextIdle, so it runs after higher-priority
            // dispatcher work.
            ScheduleUpdateLayout(DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Converts leftover pixel height into logical items by walking backward from the item at
        /// the floor of the offset. First the visible part of that item is used, then whole rows
        /// above it. For example, with offset 10.5, remaining 30 and rows of height 20: item 10
        /// contributes 0.5 (10 px), item 9 then gives 20/20 = 1, so the result is 1.5. Returns 0
        /// when the index is out of range or no container exists.
        /// </summary>
        private double DetermineOffsetToFillRemainingHeight(double remainingHeight, double logicalVerticalOffset)
        {
            double logicalExtentChange = 0;

            int itemIndex = (int)Math.Floor(logicalVerticalOffset);
            if (itemIndex < 0 || itemIndex >= ItemCount)
                return 0;

            double itemVerticalOffset = logicalVerticalOffset - itemIndex;
            var itemContainer = (AdvGridRow)ContainerFromIndex(itemIndex, true);
            if (itemContainer == null)
                return 0;

            double itemHeight = itemContainer.StackingHeight;
            double lastItemExtent = itemVerticalOffset * itemHeight;
            while (remainingHeight - lastItemExtent > 0)
            {
                // Stops at the first item; the leftover height is still divided by the height of
                // the last row reached.
                if (--itemIndex < 0)
                    break;

                logicalExtentChange += itemVerticalOffset;
                remainingHeight -= lastItemExtent;
                itemContainer = (AdvGridRow)ContainerFromIndex(itemIndex, true);
                if (itemContainer == null)
                    break;

                lastItemExtent = itemHeight = itemContainer.StackingHeight;
                itemVerticalOffset = 1;
            }

            // The final partial row adds its fraction, measured in that row's own height.
            logicalExtentChange += remainingHeight / itemHeight;

            return logicalExtentChange;
        }

        void HandleGroupItemIsExpandedChanged(object sender, RoutedEventArgs e)
        {
            // Expanding a group is laid out at Send priority, unlike the ContextIdle priority used
            // for details and item changes.
            ScheduleUpdateLayout(DispatcherPriority.Send);
        }

        void HandleParentGridGroupsChanged(object sender, EventArgs e)
        {
            // Virtualizing layout does not use the cache, so nothing is captured.
            if (IsVirtualizing)
                return;

            _GroupedRowsTemporaryCache = new Dictionary<Object, FrameworkElement>();

            foreach (var item in HostContainer.Items)
            {
                // Only items that already have a container are cached; the others are created
                // normally later.
                var row = ContainerFromItem(item, false);
                if (row != null)
                    _GroupedRowsTemporaryCache[item] = row;
            }
        }

        void HandleRowDetailsIsOpenedChanged(object sender, RoutedEventArgs e)
        {
            ScheduleUpdateLayout(DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Updates layout for non-virtualizing layout manager.
        /// </summary>
        /// <param name="manager">Item container manager whose items are laid out.</param>
        /// <param name="verticalOffset">Specifies the vertical scroll offset.</param>
        /// <param name="availableHeight">Contains the available height that should be used. On return it holds the remaining height that could not be used by the layout.</param>
        /// <param name="layoutVerticalOffset">Contains the layout offset that should be applied.</param>
        /// <param name="logicalExtent">Returns the total number of items</param>
        /// <param name="sumContainerHeights">Returns the sum of container heights for the items that are laid out</param>
        /// <param name="alternationIndex">Current alternation index.</param>
        /// <param name="alternationCount">Number of alternations.</param>
        /// <param name="scrollByItem">Whether scrolling is by item rather than by pixel.</param>
        /// <param name="newlyCreatedCount">Number of newly created containers.</param>
        /// <returns>Number of items on screen, or -1 when layout was deferred.</returns>
        double UpdateLayout_NonVirtualizing(ItemContainerManager manager, double verticalOffset, ref double availableHeight, ref double layoutVerticalOffset, ref int logicalExtent,
            ref double sumContainerHeights, ref int alternationIndex, int alternationCount, bool scrollByItem,
            ref int newlyCreatedCount)
        {
            // itemIndex starts at -1, so when the loop ends it is the last processed index, and -1
            // for an empty manager. logicalExtent, sumContainerHeights, availableHeight and
            // layoutVerticalOffset are shared by reference across recursive calls, so they total
            // over the whole group tree.
            double fullItemsOnScreen = 0;
            int itemIndex = -1;
            while (itemIndex < manager.ActualItemCount - 1)
            {
                itemIndex++;

                bool newlyCreated;
                double containerHeight;
                FrameworkElement container = GetContainer(manager, itemIndex, out containerHeight, out newlyCreated);
                // Collapsed containers take no alternation slot, no extent and no height, and
                // collapsed groups are not recursed into.
                if(container.Visibility == Visibility.Collapsed)
                    continue;

                AdvGroupItem groupContainer=null;
                var row = container as AdvGridRow;
                if (row != null)
                {
                    if (newlyCreated)
                        newlyCreatedCount++;
                    // Pinned rows are skipped after being counted as newly created, so they use no
                    // extent, height or alternation slot here.
                    if (row.Pin != RowPin.NotPinned)
                        continue;
                    // The index cycles through the count; with a count of 3 the rows get 0, 1, 2,
                    // 0, and so on.
                    if(alternationCount > 1)
                    {
                        row.AlternationIndex = alternationIndex++;
                        if (alternationIndex >= alternationCount)
                            alternationIndex = 0;
                    }
                }
                else if((groupContainer = container as AdvGroupItem) != null && alternationCount > 1)
                {
                    groupContainer.AlternationIndex = alternationIndex++;
                    if(alternationIndex>=alternationCount)
                        alternationIndex=0;
                }

                logicalExtent++;
                sumContainerHeights += containerHeight;

                // In item mode, entries whose running count is at or below the offset lie above
                // the viewport and shift the layout up by their full height. For example, with
                // offset 2.4 the third entry gets heightThisItem 0.6, and the layout shifts up a
                // further 0.4 of its height.
                if (scrollByItem)
                {
                    if (logicalExtent <= verticalOffset)
                    {
                        layoutVerticalOffset -= containerHeight;
                    }
                    else if (availableHeight > 0)
                    {
                        double heightThisItem = Math.Min(1, logicalExtent - verticalOffset);
                        availableHeight -= heightThisItem * containerHeight;
                        layoutVerticalOffset -= containerHeight * (1 - heightThisItem);
                        fullItemsOnScreen += heightThisItem;
                        // When an item overflows the bottom, the hidden fraction is taken back off
                        // the on-screen count.
                        if (availableHeight < 0)
                            fullItemsOnScreen -= -availableHeight / containerHeight;
                    }
                }
                else
                {
                    // Pixel mode works the same way in pixels. With offset 50 and rows of 40, the
                    // first row (sum 40) shifts the layout by -40. The second (sum 80) shows 30
                    // px, shifts the layout by another 10 px and uses 30 px of the available
                    // height.
                    if (sumContainerHeights < verticalOffset)
                    {
                        layoutVerticalOffset -= containerHeight;
                    }
                    else if (availableHeight > 0)
                    {
                        double heightThisItem = Math.Min(containerHeight, sumContainerHeights - verticalOffset);
                        layoutVerticalOffset -= containerHeight - heightThisItem;
                        availableHeight -= heightThisItem;
                    }
                }

                // Once the viewport is full, if more than two containers were created and at least
                // three items remain after this one, the counter is reset, another pass is
                // scheduled and -1 is returned. Items after this point stay outside the visible
                // range.
                if(availableHeight < 0 && BackgroundLoadNonVirtualizingRows)
                {
                    if(newlyCreatedCount > 2 && itemIndex < manager.ActualItemCount - 3)
                    {
                        newlyCreatedCount=0;
                        ScheduleUpdateLayout(DispatcherPriority.ContextIdle);
                        fullItemsOnScreen = -1;
                        break;
                    }
                }

                var groupItem = groupContainer;
                if (groupItem != null && groupItem.HasItems && groupItem.IsExpanded)
                {
                    // A group with its own AlternationCount starts a fresh cycle at 0; otherwise
                    // its children continue the parent's cycle.
                    if (!DependencyExtensions.IsUnsetValue(AdvGroupItem.AlternationCountProperty, groupItem, true))
                    {
                        int groupAlternationIndex = 0;
                        fullItemsOnScreen += UpdateLayout_NonVirtualizing(groupItem.ItemContainerManager, verticalOffset,
                                                                          ref availableHeight, ref layoutVerticalOffset,
                                                                          ref logicalExtent, ref sumContainerHeights,
                                                                          ref groupAlternationIndex,
                                                                          groupItem.AlternationCount, scrollByItem, ref newlyCreatedCount);
                    }
                    else
                    {
                        fullItemsOnScreen += UpdateLayout_NonVirtualizing(groupItem.ItemContainerManager, verticalOffset,
                                                                      ref availableHeight, ref layoutVerticalOffset,
                                                                      ref logicalExtent, ref sumContainerHeights,
                                                                      ref alternationIndex,
                                                                      alternationCount, scrollByItem, ref newlyCreatedCount);
                    }
                }
            }
            // Marks all processed entries of this manager as visible, from index 0 to the last
            // processed index.
            manager.SetVisibleRange(0, itemIndex, false);

            return fullItemsOnScreen;
        }

        double UpdateLayout_Virtualizing(double logicalVerticalOffset, ref double availableHeight, double availableHeightChange, out double layoutVerticalOffset)
        {
            // Layout starts at the item that contains the offset. When the height is unchanged,
            // the rows that scrolled out are virtualized first.
            int firstItemIndex = (int)Math.Floor(logicalVerticalOffset);
            int lastItemIndex;

            if (availableHeightChange == 0)
            {
                if (firstItemIndex < FirstVisibleIndex)
                {
                    // Scrolling up by k items virtualizes the last k visible rows. For example,
                    // with rows 10..29 visible and a new first index of 7, this virtualizes rows
                    // 29, 28 and 27.
                    for (lastItemIndex = LastVisibleIndex; lastItemIndex >= LastVisibleIndex - (FirstVisibleIndex - firstItemIndex - 1) && lastItemIndex >= FirstVisibleIndex; lastItemIndex--)
                        VirtualizeContainer(lastItemIndex, true);
                }
                else if (firstItemIndex > FirstVisibleIndex)
                {
                    // Scrolling down virtualizes visible rows before the new first index; moving
                    // from first 10 to 13 virtualizes rows 10, 11 and 12.
                    for (lastItemIndex = FirstVisibleIndex; lastItemIndex < firstItemIndex && lastItemIndex <= LastVisibleIndex; lastItemIndex++)
                        VirtualizeContainer(lastItemIndex, true);
                }
            }

            layoutVerticalOffset = 0;
            // Starts at minus the hidden fraction of the first item; an offset of 7.25 gives
            // -0.25.
            double fullItemsOnScreen = firstItemIndex - logicalVerticalOffset;

            lastItemIndex = firstItemIndex - 1;
            int alternationCount = ((AdvGrid)HostContainer).AlternationCount;
            int alternationIndex = 0;
            // The alternation index is derived from the absolute index, so colors stay the same
            // while scrolling; first index 7 with a count of 2 gives 1.
            if (alternationCount > 1)
                alternationIndex = firstItemIndex % alternationCount;

            while (availableHeight > 0 && lastItemIndex < ItemCount - 1)
            {
                lastItemIndex++;

                bool newlyCreated;
                double containerHeight;
                var elem = GetContainer(this, lastItemIndex, out containerHeight, out newlyCreated);
                var row = elem as AdvGridRow;

                if(row != null)
                {
                    // Pinned rows are skipped without using any height or incrementing the
                    // on-screen count.
                    if(row.Pin != RowPin.NotPinned)
                        continue;
                    if(elem.Visibility!=Visibility.Collapsed)
                    {
                        row.AlternationIndex = alternationIndex++;
                        if(alternationIndex>=alternationCount)
                            alternationIndex=0;
                    }
                }

                fullItemsOnScreen++;
                if (lastItemIndex == firstItemIndex)
                {
                    // The first item is shifted up by its hidden part. At offset 7.25 with height
                    // 20, the shift is -5, so 15 px of the available height are used.
                    layoutVerticalOffset = containerHeight * (firstItemIndex - logicalVerticalOffset);
                    availableHeight -= (containerHeight + layoutVerticalOffset);
                }
                else
                    availableHeight -= containerHeight;
                if (availableHeight < 0)
                    fullItemsOnScreen -= -availableHeight / containerHeight;
            }

            // The visible range covers the items from the first index through the last index
            // reached before the height ran out.
            SetVisibleRange(firstItemIndex, lastItemIndex, false);
            FreeVirtualizedContainers(2);

            return fullItemsOnScreen;
        }

        /// <summary>
        /// Looks up a container in this order: the temporary group cache (re-registered with the
        /// manager through SetContainerForIndex), then an existing container (created directly only
        /// when not virtualizing), then the virtualized pool, and finally a new container. It also
        /// returns the height used for stacking.
        /// </summary>
        FrameworkElement GetContainer(ItemContainerManager manager, int itemIndex, out double height, out bool newlyCreated)
        {
            FrameworkElement container = null;
            newlyCreated = false;

            // Reuse a container cached before the groups changed
            if(_GroupedRowsTemporaryCache!=null)
            {
                if(_GroupedRowsTemporaryCache.ContainsKey(manager.ItemFromActualIndex(itemIndex)))
                {
                    var item = manager.ItemFromActualIndex(itemIndex);
                    if(_GroupedRowsTemporaryCache.ContainsKey(item))
                    {
                        container = _GroupedRowsTemporaryCache[item];
                        manager.SetContainerForIndex(itemIndex, container);
                    }
                }
            }

            if(container==null)
                container = manager.ContainerFromActualIndex(itemIndex, !manager.IsVirtualizing, out newlyCreated);

            if (manager.IsVirtualizing && container == null)
                container = manager.RecycleVirtualizedContainer(itemIndex);

            if (container == null)
                container = manager.ContainerFromActualIndex(itemIndex, true, out newlyCreated);

            var groupContainer = container as AdvGroupItem;
            if (groupContainer != null)
            {
                // Group items report only their header height, because their children are measured
                // through the recursive layout walk.
                if (!container.IsMeasureValid)
                    container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                height = groupContainer.HeaderHeight;
            }
            else
            {
                // An unmeasured container is measured at infinite size and reports DesiredSize. A
                // measured one reports RenderSize when that is positive, because DesiredSize may
                // predate its arrange.
                if(!container.IsMeasureValid)
                {
                    container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    height = container.DesiredSize.Height;
                }
                else
                {
                    var renderSize = container.RenderSize;
                    if(renderSize.Height>0)
                        height = container.RenderSize.Height;
                    else
                        height = container.DesiredSize.Height;
                }
            }

            return container;
        }
    }
}
