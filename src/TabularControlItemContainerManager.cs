namespace DevComponents.WPF.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    
    /// <summary>
    ///     Responsible for managing generated rows
    ///     and pinned row separators.
    /// </summary>
    public abstract class TabularControlItemContainerManager : ItemContainerManager
    {
        private int _ScrollBarVisibilityChanges;
        private bool _DispatchPendingForUpdateLayout;
        private bool _UpdatingLayout;


        /// <summary>
        ///     Returns the height available for rows and
        ///     indicates how many newly available rows may be added.
        /// </summary>
        /// <param name="availableHeightChange">
        ///     An indication of whether rows are being added or removed:
        ///     a positive value indicates rows are being added, a zero
        ///     value indicates neither, and a negative value indicates
        ///     that rows are removed.
        /// </param>
        public abstract void UpdateLayout(double availableHeightChange = 0);


        /// <summary>
        ///     Initializes the <see cref="TabularControlItemContainerManager"/>.
        /// </summary>
        /// <param name="table">
        ///     The table for which to manage item containers.
        /// </param>
        protected TabularControlItemContainerManager(AdvTabularControl table)
            : base(table)
        {
            // Rows are first generated once the table is loaded and has a size.
            table.Loaded += (a, b) => UpdateLayout();
        }


        /// <summary>
        ///     Prepares the container for pinned rows separators and
        ///     for pinned rows behaviors.
        /// </summary>
        protected virtual void HandleRowPinChanged(object sender, RoutedEventArgs e)
        {
            // The work is deferred to Loaded priority so the pin change can take effect on the
            // realized rows first. Separator heights are then current when the layout update runs,
            // which is queued at Send.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                this.SetupPinnedRowsSeparators((AdvTabularControlPanel)this.Panel);
                this.ScheduleUpdateLayout(DispatcherPriority.Send);
            }), DispatcherPriority.Loaded);
        }


        /// <summary>
        ///     Performs a layout update when the user has set
        ///     a row height after a remeasure has been performed.
        /// </summary>
        protected virtual void HandleUserSetRowHeight(object sender, RoutedEventArgs e)
        {
            this.UpdateLayout();
        }


        /// <summary>
        ///     Recalculates the height of the panel when the scroll viewer's
        ///     size changes significantly.
        /// </summary>
        protected virtual void HandleSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width-only changes cannot change how many rows fit, so they are ignored.
            if (!e.HeightChanged)
                return;

            // The count suppresses feedback loops: when the horizontal scroll bar appearing or
            // disappearing changes the height, the change can bring another height change. The
            // first change in a burst records 1 if the bar is visible and 2 otherwise. Later
            // changes add one when the bar's state matches the parity (collapsed on even, visible
            // on odd). Once the count passes 3, layout updates stop until the dispatcher goes idle
            // and the count resets.
            if (this._ScrollBarVisibilityChanges == 0)
            {
                // Starting at 2 when the bar is hidden leaves one fewer step before updates stop
                // than starting at 1 when it is visible. For example, 2 becomes 3 on a collapsed
                // change and then 4 on a visible one.
                this._ScrollBarVisibilityChanges = this.ScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible ? 1 : 2;

                // The reset runs at ApplicationIdle, so the whole burst of resize events is
                // counted against the same value.
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    this._ScrollBarVisibilityChanges = 0;
                }), DispatcherPriority.ApplicationIdle);
            }
            else if (this._ScrollBarVisibilityChanges % 2 == 0)
            {
                if (this.ScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Collapsed)
                    ++this._ScrollBarVisibilityChanges;
            }
            else if (this.ScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            {
                ++this._ScrollBarVisibilityChanges;
            }

            // Only the first few changes of a burst update layout. For example, a height going
            // from 300 to 360 passes +60, which signals that rows may be added.
            if (this._ScrollBarVisibilityChanges <= 3)
            {
                // A negative delta means rows may be removed.
                this.UpdateLayout(e.NewSize.Height - e.PreviousSize.Height);
            }
        }


        /// <summary>
        ///     Called when the scrolled content changes scroll positions
        ///     by a number of pixels (ideally 1 pixel or more).  Also called
        ///     when the vertical offsets for a physically scrolling generator change.
        /// </summary>
        protected virtual void HandleScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
            {
                this.UpdateLayout();
            }
        }


        /// <summary>
        ///     Gets or sets a value indicating that generators should wait
        ///     before serving any previously requested layout updates.
        /// </summary>
        public bool UpdatingLayout
        {
            get { return this._UpdatingLayout; }

            set
            {
                if (value != this._UpdatingLayout)
                {
                    this._UpdatingLayout = value;

                    if (this._UpdatingLayout)
                    {
                        // Setting this flag at once keeps panel height changes made during the
                        // layout pass from scheduling another update.
                        this._DispatchPendingForUpdateLayout = true;
                    }
                    else
                    {
                        // The flag is cleared by a later dispatcher operation, not immediately.
                        // Size changes raised by the layout just applied are still ignored until
                        // that operation runs.
                        Dispatcher.CurrentDispatcher.BeginInvoke(
                            new Action(() => this._DispatchPendingForUpdateLayout = false));
                    }
                }
            }
        }



        /// <summary>
        ///     Gets or sets a value indicating that a layout update is
        ///     pending.
        /// </summary>
        protected bool UpdateLayoutPending { get; private set; }


        /// <summary>
        ///     Gets all containers that are not pinned.
        /// </summary>
        public IEnumerable<FrameworkElement> UnpinnedContainers
        {
            // Containers that are not rows, such as group items, count as unpinned.
            get { return this.VisibleContainers.Where(c => !(c is AdvRowControl) || ((AdvRowControl)c).Pin == RowPin.NotPinned); }
        }


        /// <summary>
        ///     Gets all containers that are pinned to the top.
        /// </summary>
        public IEnumerable<AdvRowControl> TopPinnedContainers
        {
            get { return this.RealizedContainers.OfType<AdvRowControl>().Where(r => r.Pin == RowPin.Top); }
        }


        /// <summary>
        ///     Gets all containers that are pinned to the bottom.
        /// </summary>
        public IEnumerable<AdvRowControl> BottomPinnedContainers
        {
            // The result is in reverse realized order, so FirstOrDefault below picks the
            // bottom-pinned row that comes last among the realized containers.
            get { return this.RealizedContainers.OfType<AdvRowControl>().Where(r => r.Pin == RowPin.Bottom).Reverse(); }
        }


        /// <summary>
        ///     Gets an <see cref="IEnumerable{T}">enumerable collection</see> of rows for all items,
        ///     that will dispose itself when iteration is complete or when
        ///     enumeration is stopped.
        /// </summary>
        public IEnumerable<AdvRowControl> AllContainersTemporary
        {
            get
            {
                var table = this.HostContainer as AdvTabularControl;

                // If the host is not an AdvTabularControl, the sequence is empty.
                if (table != null)
                {
                    // The temporary connection sequence is disposed when iteration finishes or
                    // when the enumerator is disposed early. Callers should therefore fully
                    // enumerate the result or dispose the enumerator.
                    using (AdvRowControl.BeginTemporaryConnectionSequence())
                    {
                        for (int i = 0; i < this.ItemCount; ++i)
                        {
                            var row = this.ContainerFromIndex(i, false) as AdvRowControl;

                            // Items without a realized row get a container that is connected only
                            // temporarily for this enumeration.
                            if (row == null)
                            {
                                object item = this.ItemFromIndex(i);

                                row = this.HostContainer.GetContainerForItem(item) as AdvRowControl;
                                if (row != null)
                                    row.TemporaryConnect(table, item, true);
                            }

                            if (row != null)
                                yield return row;
                        }
                    }
                }
            }
        }


        /// <summary>
        ///     Gets the top pinned rows separator.
        /// </summary>
        public PinnedRowsSeparator TopPinnedRowsSeparator { get; private set; }


        /// <summary>
        ///     Gets the bottom pinned rows separator.
        /// </summary>
        public PinnedRowsSeparator BottomPinnedRowsSeparator { get; private set; }


        /// <summary>
        ///     Gets the scroll viewer of the table.
        /// </summary>
        protected ScrollViewer ScrollViewer { get; private set; }

        
        /// <summary>
        ///     Gets a value indicating whether scrolling should occur
        ///     in terms of items rather than pixels.
        /// </summary>
        protected bool ScrollByItem
        {
            // True only when the host is an AdvTabularControl whose ScrollMode is not Normal.
            get { return this.HostContainer as AdvTabularControl is AdvTabularControl && ((AdvTabularControl)this.HostContainer).ScrollMode != ScrollMode.Normal; }
        }


        /// <summary>
        ///     Gets the item associated with the specified container.
        /// </summary>
        /// <param name="container">
        ///     The container that is associated with a data item, whose
        ///     associated data item should be returned.
        /// </param>
        /// <returns>
        ///     The data item that corresponds to the given container.
        /// </returns>
        public override object ItemFromContainer(FrameworkElement container)
        {
            var row = container as AdvRowControl;
            if (row is AdvRowControl)
                return row.Item;

            var group = container as AdvGroupItem;
            // For group containers, the nested Group of the group item's Group is returned.
            if (group is AdvGroupItem)
                return group.Group.Group;

            return base.ItemFromContainer(container);
        }


        /// <summary>
        ///     Gets all containers that are not pinned and are not visible.
        /// </summary>
        public override IEnumerable<FrameworkElement> HiddenContainers
        {
            // Pinned rows are excluded because they stay visible whatever the scroll offset.
            get { return base.HiddenContainers.Where(c => !(c is AdvRowControl) || ((AdvRowControl)c).Pin == RowPin.NotPinned); }
        }

        /// <summary>
        ///     Allows rows to remain realized when vertical viewport
        ///     is offset.
        /// </summary>
        /// <param name="e">
        ///     The event containing details.
        /// </param>
        protected override void OnContainerVirtualizing(ItemContainerEventArgs e)
        {
            AdvRowControl row = e.Container as AdvRowControl;

            // Pinned rows must stay realized to stay on screen. Rows holding keyboard focus are
            // kept so that scrolling does not take focus away from them.
            if (row != null && (row.Pin != RowPin.NotPinned || row.IsKeyboardFocusWithin))
                e.Handled = true;

            if (!e.Handled)
                base.OnContainerVirtualizing(e);
        }


        /// <summary>
        ///     Clears the container manager of existing containers and
        ///     regenerates rows from scratch.
        /// </summary>
        public void Reload()
        {
            // All existing containers are dropped, and rows are regenerated on the next scheduled
            // layout.
            this.Clear(false, true);
            this.ScheduleUpdateLayout();
        }


        /// <summary>
        ///     Gets the height of the viewport in which rows are displayed,
        ///     minus the height occupied by any pinned rows.
        /// </summary>
        /// <returns>
        ///     The available height of the viewport.
        /// </returns>
        public double GetAvailableHeight()
        {
            int logicalExtent;
            return this.GetAvailableHeight(out logicalExtent);
        }


        /// <summary>
        ///     Gets a sequence of containers to use for virtualizing as well
        ///     as non-virtualizing containers.
        /// </summary>
        /// <param name="startIndex">
        ///     The index of the first item for which to get a container.
        /// </param>
        /// <param name="lastIndex">
        ///     The last index of the last item for which to get a container,
        ///     inclusive.
        /// </param>
        protected internal virtual IEnumerable<AdvRowControl> GetContainerSequence(int startIndex, int lastIndex)
        {
            // The same temporary-connection rule applies here. lastIndex is inclusive, and items
            // whose container is not an AdvRowControl are skipped.
            using (AdvRowControl.BeginTemporaryConnectionSequence())
            {
                for (int index = startIndex; index <= lastIndex; ++index)
                {
                    AdvRowControl row = (AdvRowControl)this.ContainerFromIndex(index, false);
                    if (row == null)
                    {
                        object item = this.ItemFromIndex(index);

                        row = this.HostContainer.GetContainerForItem(item) as AdvRowControl;
                        if (row != null)
                            row.TemporaryConnect(this.HostContainer as AdvTabularControl, item, true);
                    }
                    if (row != null)
                    {
                        yield return row;
                    }
                }
            }
        }

        /// <summary>
        ///     Sets up the generator for layout updates.
        /// </summary>
        protected virtual void OnLayoutUpdated(double viewportHeight, double extentHeight, double layoutVerticalOffset, double? adjustedVerticalOffset, LayoutUnit unit)
        {
            // The layout being applied ends the UpdatingLayout phase. The pending flag is still
            // cleared asynchronously by the setter.
            this.UpdatingLayout = false;

            var panel = this.Panel as AdvTabularControlPanel;
            if (panel is AdvTabularControlPanel)
                panel.UpdateLayout(viewportHeight, extentHeight, layoutVerticalOffset, adjustedVerticalOffset, unit);
        }


        /// <summary>
        ///     Gets the height of the viewport in which rows are displayed,
        ///     as well as the logical extent.
        /// </summary>
        /// <param name="logicalExtent">
        ///     The maximum scroll offset.
        /// </param>
        /// <returns>
        ///     The available height for rows.
        /// </returns>
        protected double GetAvailableHeight(out int logicalExtent)
        {
            logicalExtent = this.ItemCount;

            double availableHeight = ((AdvTabularControlPanel)this.Panel).AvailableHeight;

            // In design mode the panel can report infinite height. A fixed 200 is returned
            // instead, and logicalExtent stays equal to ItemCount.
            if (double.IsInfinity(availableHeight) &&
                    DesignerProperties.GetIsInDesignMode(this.Panel))
            {
                return 200;
            }

            // Each realized pinned row takes height away from ordinary rows and is removed from
            // the scrollable count. For example, a height of 500 with two pinned rows of 25 each,
            // out of 100 items, leaves 450 and an extent of 98.
            foreach (var pinnedContainer in this.RealizedContainers.OfType<AdvRowControl>().Where(r => r.Pin != RowPin.NotPinned))
            {
                availableHeight -= pinnedContainer.ActualHeight;
                --logicalExtent;
            }

            // Separator margins count as well. A 4-pixel separator with 1-pixel top and bottom
            // margins takes 6 more, so 450 becomes 444.
            if (this.TopPinnedRowsSeparator != null)
                availableHeight -= this.TopPinnedRowsSeparator.ActualHeight + this.TopPinnedRowsSeparator.Margin.Top + this.TopPinnedRowsSeparator.Margin.Bottom;

            if (this.BottomPinnedRowsSeparator != null)
                availableHeight -= this.BottomPinnedRowsSeparator.ActualHeight + this.BottomPinnedRowsSeparator.Margin.Top + this.BottomPinnedRowsSeparator.Margin.Bottom;

            return availableHeight;
        }


        /// <summary>
        ///     Schedules an update for the layout after the
        ///     specified dispatcher priority is finished.
        /// </summary>
        /// <param name="dispatcherPriority">
        ///     The dispatcher priority after which to update layout.
        /// </param>
        protected internal void ScheduleUpdateLayout(DispatcherPriority dispatcherPriority = DispatcherPriority.Send)
        {
            // Requests are merged, so at most one update is queued at a time. Without a panel
            // there is nothing to lay out.
            if (this.UpdateLayoutPending || this.Panel == null)
                return;

            this.UpdateLayoutPending = true;
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(this.PerformPendingLayout), dispatcherPriority);
        }


        /// <summary>
        ///     Initializes the <see cref="TabularControlItemContainerManager"/>.
        /// </summary>
        /// <param name="table">
        ///     The table that serves as the container host for
        ///     this instance.
        /// </param>
        internal void Initialize(AdvTabularControl table)
        {
            table.ColumnDefinitionsChanged += (a, b) => this.Reload();
            table.AddHandler(
                AdvRowControl.PinChangedEvent,
                new RoutedEventHandler(this.HandleRowPinChanged));

            table.AddHandler(
                AdvRowControl.UserSetHeightEvent,
                new RoutedEventHandler(this.HandleUserSetRowHeight));

            // The handler is unhooked from the previous scroll viewer before the field is
            // replaced, so an old viewer no longer raises layout updates.
            this.SetupScrollViewerEventHandlers(this.ScrollViewer, table.ScrollViewer);
            this.ScrollViewer = table.ScrollViewer;

            // This returns early when no panel exists yet. Panel size handling and separators are
            // then not set up by this call.
            this.SetupPanelDependentItems();
        }


        private void PerformPendingLayout()
        {
            // The flag is cleared before the update runs, so an update requested while laying out
            // gets queued rather than dropped.
            this.UpdateLayoutPending = false;
            UpdateLayout();
        }


        private void SetupPanelDependentItems()
        {
            var panel = (AdvTabularControlPanel)this.Panel;
            if (panel == null)
                return;

            panel.SizeChanged += (s, e) =>
            {
                // Panel height changes are ignored while an UpdatingLayout phase is still pending.
                // This keeps the layout pass from rescheduling itself.
                if (e.HeightChanged && !this._DispatchPendingForUpdateLayout)
                    this.ScheduleUpdateLayout(DispatcherPriority.Background);
            };

            this.SetupPinnedRowsSeparators(panel);
        }


        private void SetupPinnedRowsSeparators(AdvTabularControlPanel panel)
        {
            bool showPinnedRowSeparators = ((AdvTabularControl)this.HostContainer).ShowPinnedColumnOrRowSeparator;

            if (showPinnedRowSeparators)
            {
                // A separator is created only once per side and reused. It is removed when its
                // side has no pinned rows or when separators are turned off.
                if (this.TopPinnedContainers.HasItems())
                {
                    if (this.TopPinnedRowsSeparator == null)
                    {
                        this.TopPinnedRowsSeparator = new PinnedRowsSeparator
                        {
                            Pin = RowPin.Top,
                        };

                        panel.Children.Add(this.TopPinnedRowsSeparator);
                    }

                    // The separator tracks the last top-pinned row in realized order, which is the
                    // row it borders.
                    this.TopPinnedRowsSeparator.AdjacentPinnedRow = this.TopPinnedContainers.LastOrDefault();
                }
                else if (this.TopPinnedRowsSeparator != null)
                {
                    panel.Children.Remove(this.TopPinnedRowsSeparator);
                    this.TopPinnedRowsSeparator = null;
                }

                if (this.BottomPinnedContainers.HasItems())
                {
                    if (this.BottomPinnedRowsSeparator == null)
                    {
                        this.BottomPinnedRowsSeparator = new PinnedRowsSeparator
                        {
                            Pin = RowPin.Bottom,
                        };

                        panel.Children.Add(this.BottomPinnedRowsSeparator);
                    }

                    this.BottomPinnedRowsSeparator.AdjacentPinnedRow = this.BottomPinnedContainers.FirstOrDefault();
                }
                else if (this.BottomPinnedRowsSeparator != null)
                {
                    panel.Children.Remove(this.BottomPinnedRowsSeparator);
                    this.BottomPinnedRowsSeparator = null;
                }
            }
            else
            {
                if (this.BottomPinnedRowsSeparator != null)
                {
                    panel.Children.Remove(this.BottomPinnedRowsSeparator);
                    this.BottomPinnedRowsSeparator = null;
                }

                if (this.TopPinnedRowsSeparator != null)
                {
                    panel.Children.Remove(this.TopPinnedRowsSeparator);
                    this.TopPinnedRowsSeparator = null;
                }
            }
        }


        private void SetupScrollViewerEventHandlers(ScrollViewer oldScrollViewer, ScrollViewer newScrollViewer)
        {
            if (oldScrollViewer != null)
            {
                oldScrollViewer.ScrollChanged -= this.HandleScrollChanged;
            }

            if (newScrollViewer == null)
                return;

            // Scroll offsets only drive row generation when the viewer scrolls its content
            // logically.
            if (newScrollViewer.CanContentScroll)
            {
                newScrollViewer.ScrollChanged += this.HandleScrollChanged;
            }

            // The ScrollContentPresenter may not exist until the template is applied, so the
            // lookup is retried at Loaded priority.
            if (!this.SetupSizeChangedEventHandler(newScrollViewer, false))
            {
                newScrollViewer.Dispatcher.BeginInvoke(new Func<ScrollViewer, bool, bool>(this.SetupSizeChangedEventHandler),
                    DispatcherPriority.Loaded, newScrollViewer, true);
            }
        }


        private bool SetupSizeChangedEventHandler(ScrollViewer scrollViewer, bool dispatched)
        {
            var contentPresenter = scrollViewer.GetFirstDescendent<ScrollContentPresenter>();

            if (contentPresenter != null)
            {
                contentPresenter.SizeChanged += this.HandleSizeChanged;
                return true;
            }
            else if (dispatched)
            {
                ((AdvTabularControl)this.HostContainer).SizeChanged += this.HandleSizeChanged;
                return true;
            }

            return false;
        }
    }
}
