/*
 * Tracks which item container each item index has in a host's items panel, creating containers on
 * demand, taking those outside a visible index range out of use, and remapping indices when the
 * host's item collection changes. Containers in use sit in a dictionary keyed by actual index,
 * which is a top-level group index when the items are grouped; containers virtualized with
 * keepAlive stay in the panel and wait in a list for reuse. Lookups by index or item end in
 * ContainerFromIndexInternal, which creates, prepares and records a container and raises
 * ContainerGenerated. Grouped items are found by walking group containers and asking each group's
 * own manager, and the subclass maps group and row containers back to their items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// One instance serves one IItemsHost, and the constructor casts the host's Items to
    /// INotifyCollectionChanged, so a collection without it throws InvalidCastException there.
    /// </summary>
    public class ItemContainerManager
    {
        public ItemContainerManager(IItemsHost hostContainer)
        {
            if (hostContainer == null)
            {
                throw new ArgumentNullException("hostContainer");
            }

            // With FirstVisibleIndex still 0, the range 0..-1 is empty; IsValidState treats
            // LastVisibleIndex -1 as "range not set".
            LastVisibleIndex = -1;
            // Once subscribed, every change to the host's items runs InvalidateContainers through
            // HandleItemsChanged.
            HostContainer = hostContainer;
            ((INotifyCollectionChanged)HostContainer.Items).CollectionChanged += HandleItemsChanged;
        }

        public IItemsHost HostContainer { get; private set; }

        /// <summary>
        /// Read through the host on each access, so it stays null until the host's template
        /// supplies an items panel; AttemnptEnsurePanel applies the template to try to get one.
        /// </summary>
        protected Panel Panel
        {
            get
            {
                return HostContainer.ItemsHost;
            }
        }

        public int FirstVisibleIndex { get; protected set; }

        public int LastVisibleIndex { get; protected set; }


        /// <summary>
        /// Yields only realized containers whose keys lie in the visible range, sorted by index; an
        /// index in range with no realized container is simply skipped. The query runs again on
        /// each enumeration.
        /// </summary>
        public virtual IEnumerable<FrameworkElement> VisibleContainers
        {
            get
            {
                return from r in
                           _RealizedContainers
                               .Where(r => r.Key >= FirstVisibleIndex && r.Key <= LastVisibleIndex)
                               .OrderBy(r => r.Key)
                       select r.Value;
            }
        }

        /// <summary>
        /// Calls ContainerFromIndex with create set to true for every index from 0 to ItemCount -
        /// 1, so enumerating this realizes a container for each item.
        /// </summary>
        public IEnumerable<FrameworkElement> AllContainers
        {
            get
            {
                for (int index = 0; index < ItemCount; index++)
                {
                    yield return ContainerFromIndex(index, true);
                }
            }
        }


        /// <summary>
        /// Yields the realized containers outside the visible range first, then the kept-alive
        /// virtualized containers in list order.
        /// </summary>
        public virtual IEnumerable<FrameworkElement> HiddenContainers
        {
            get
            {
                foreach (int key in _RealizedContainers.Keys.Where(key => key < FirstVisibleIndex || key > LastVisibleIndex))
                {
                    yield return _RealizedContainers[key];
                }

                foreach (FrameworkElement container in _VirtualizedContainers)
                {
                    yield return container;
                }
            }
        }

        /// <summary>
        /// Follows the dictionary's enumeration order, not index order.
        /// </summary>
        internal IEnumerable<FrameworkElement> RealizedContainers
        {
            get
            {
                return from key in _RealizedContainers.Keys
                       select _RealizedContainers[key];
            }
        }

        internal IEnumerable<FrameworkElement> VirtualizedContainers
        {
            get
            {
                return _VirtualizedContainers;
            }
        }

        #region events

        /// <summary>
        /// Raised on the container itself and bubbles up through its ancestors; if a handler marks
        /// it handled, VirtualizeContainer keeps the container unless called with force.
        /// </summary>
        public static readonly RoutedEvent ContainerVirtualizingEvent = EventManager.RegisterRoutedEvent("ContainerVirtualizing", RoutingStrategy.Bubble, typeof(ItemContainerEventHandler), typeof(ItemContainerManager));

        /// <summary>
        /// Raised by SetVisibleRange only when the range really changes.
        /// </summary>
        public event EventHandler VisibleContainersChanged;

        /// <summary>
        /// Objects that are not UIElements are ignored without error, and the same holds for each
        /// add and remove helper below.
        /// </summary>
        public static void AddContainerVirtualizingHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement uie = d as UIElement;
            if (uie != null)
            {
                uie.AddHandler(ContainerVirtualizingEvent, handler);
            }
        }

        public static void RemoveContainerVirtualizingHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement uie = d as UIElement;
            if (uie != null)
            {
                uie.RemoveHandler(ContainerVirtualizingEvent, handler);
            }
        }


        /// <summary>
        /// Raised by RecycleContainer after the container has been moved to its new index and
        /// prepared for the new item.
        /// </summary>
        public static readonly RoutedEvent ContainerRecycledEvent = EventManager.RegisterRoutedEvent("ContainerRecycled", RoutingStrategy.Bubble, typeof(ItemContainerEventHandler), typeof(ItemContainerManager));

        public static void AddContainerRecycledHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement uie = d as UIElement;
            if (uie != null)
            {
                uie.AddHandler(ContainerRecycledEvent, handler);
            }
        }

        public static void RemoveContainerRecycledHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement uie = d as UIElement;
            if (uie != null)
            {
                uie.RemoveHandler(ContainerRecycledEvent, handler);
            }
        }


        /// <summary>
        /// Raised after a new container has been added to the panel, prepared and recorded under
        /// its index.
        /// </summary>
        public static readonly RoutedEvent ContainerGeneratedEvent = EventManager.RegisterRoutedEvent("ContainerGenerated", RoutingStrategy.Bubble, typeof(ItemContainerEventHandler), typeof(ItemContainerManager));

        public static void AddContainerGeneratedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement uie = d as UIElement;
            if (uie != null)
            {
                uie.AddHandler(ContainerGeneratedEvent, handler);
            }
        }

        public static void RemoveContainerGeneratedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement uie = d as UIElement;
            if (uie != null)
            {
                uie.RemoveHandler(ContainerGeneratedEvent, handler);
            }
        }

        #endregion

        public virtual bool Contains(object item)
        {
            return HostContainer.Items.Contains(item);
        }

        public virtual bool UnderlyingCollectionContains(object item)
        {
            return HostContainer.Items.UnderlyingCollectionContains(item);
        }

        /// <summary>
        /// A null DataContext makes the container count as its own item; GroupItemContainerManager
        /// overrides this for group and row containers.
        /// </summary>
        public virtual object ItemFromContainer(FrameworkElement container)
        {
            return container.DataContext ?? container;
        }

        public virtual int IndexFromItem(object item)
        {
            return HostContainer.Items.IndexOf(item);
        }

        /// <summary>
        /// Any index out of range, negative ones included, gives null instead of throwing.
        /// </summary>
        public virtual object ItemFromIndex(int index)
        {
            if (index < HostContainer.Items.Count && index >= 0)
            {
                return HostContainer.Items[index];
            }
            return null;
        }

        public virtual int ItemCount
        {
            get { return HostContainer.Items.Count; }
        }

        /// <summary>
        /// Goes through the container's item, so the result is -1 once that item has left the
        /// collection.
        /// </summary>
        public virtual int IndexFromContainer(FrameworkElement container)
        {
            object item = ItemFromContainer(container);
            return IndexFromItem(item);
        }

        public virtual FrameworkElement ContainerFromItem(object item, bool create)
        {
            bool newlyCreated;
            return ContainerFromItem(item, create, out newlyCreated);
        }

        /// <summary>
        /// Under grouping the item may be a top-level group or an item nested in groups, so the
        /// search goes to FindContainerForGroupedItem; otherwise an item not in Items gives null
        /// with newlyCreated false.
        /// </summary>
        public virtual FrameworkElement ContainerFromItem(object item, bool create, out bool newlyCreated)
        {
            if (HostContainer.Items.IsGrouping)
            {
                return FindContainerForGroupedItem(item, create, out newlyCreated);
            }

            int index = IndexFromItem(item);
            if (index >= 0)
            {
                return ContainerFromIndexInternal(index, item, create, out newlyCreated);
            }
            newlyCreated = false;
            return null;
        }

        public virtual FrameworkElement ContainerFromIndex(int index, bool create)
        {
            bool newlyCreated;
            return ContainerFromIndex(index, create, out newlyCreated);
        }

        /// <summary>
        /// Under grouping the index still counts flat items: it is turned into an item with
        /// ItemFromIndex and then searched in the groups, unlike ContainerFromActualIndex, which
        /// takes a group index.
        /// </summary>
        public virtual FrameworkElement ContainerFromIndex(int index, bool create, out bool newlyCreated)
        {
            if (HostContainer.Items.IsGrouping)
            {
                return FindContainerForGroupedItem(ItemFromIndex(index), create, out newlyCreated);
            }

            return ContainerFromIndexInternal(index, null, create, out newlyCreated);
        }

        protected virtual void OnVisibleContainersChanged()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            EventHandler handler = VisibleContainersChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected virtual void OnContainerVirtualizing(ItemContainerEventArgs e)
        {
            // Raising on the container lets handlers on the container or any ancestor see the
            // event.
            e.Container.RaiseEvent(e);
        }

        protected virtual void OnContainerGenerated(ItemContainerEventArgs e)
        {
            e.Container.RaiseEvent(e);
        }

        protected virtual void OnContainerRecycled(ItemContainerEventArgs e)
        {
            e.Container.RaiseEvent(e);
        }

        protected virtual void HandleItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every kind of change, Reset included, is handled by the same full remapping.
            InvalidateContainers();
        }

        /// <summary>
        /// Takes containers from the front of the kept-alive list, dropping any that are no longer
        /// in the panel, until one is still there, then moves that one to itemIndex. Example: with
        /// list [A, B] and A gone from the panel, A is dropped, B is recycled, and the list ends
        /// empty. Gives null when no usable container remains.
        /// </summary>
        internal FrameworkElement RecycleVirtualizedContainer(int itemIndex)
        {
            if (_VirtualizedContainers.Count == 0)
            {
                return null;
            }

            FrameworkElement recycler = null;
            while (recycler == null && _VirtualizedContainers.Count > 0)
            {
                recycler = _VirtualizedContainers[0];
                _VirtualizedContainers.RemoveAt(0);
                if (!Panel.Children.Contains(recycler))
                {
                    recycler = null;
                }
            }
            if (recycler != null)
            {
                RecycleContainer(recycler, itemIndex);
            }
            return recycler;
        }

        /// <summary>
        /// Frees from the end down to cacheSize, so the first cacheSize containers stay kept alive:
        /// with 5 in the list and cacheSize 2, entries 4, 3 and 2 are freed. Going backward keeps
        /// the remaining positions valid while entries are removed.
        /// </summary>
        internal void FreeVirtualizedContainers(int cacheSize = 0)
        {
            for (int i = _VirtualizedContainers.Count - 1; i >= cacheSize; i--)
            {
                FrameworkElement container = _VirtualizedContainers[i];
                FreeVirtualizedContainer(container);
            }
        }

        /// <summary>
        /// Removed from the list either way, but ClearContainer runs only for a container still in
        /// the panel, and the result tells whether it was.
        /// </summary>
        internal bool FreeVirtualizedContainer(FrameworkElement container)
        {
            _VirtualizedContainers.Remove(container);
            bool isVisible = Panel != null && Panel.Children.Contains(container);
            if (isVisible)
            {
                Panel.Children.Remove(container);
                HostContainer.ClearContainer(container);
            }
            return isVisible;
        }

        /// <summary>
        /// When virtualizing, each realized container goes through VirtualizeContainer, and the
        /// result is false if any handler canceled without force, leaving that container realized.
        /// When not virtualizing, the maps and panel are emptied directly, with no ClearContainer
        /// calls or events. The range is reset in both cases.
        /// </summary>
        internal bool Clear(bool keepAlive, bool force)
        {
            if (Panel == null)
            {
                return true;
            }

            bool ret = true;
            if (IsVirtualizing)
            {
                // A snapshot of the keys is needed because VirtualizeContainer removes entries
                // from the dictionary during the loop.
                foreach (int key in _RealizedContainers.Keys.ToList())
                {
                    FrameworkElement container = _RealizedContainers[key];
                    if (!VirtualizeContainer(container, key, keepAlive, force))
                    {
                        ret = false;
                    }
                }

                if (!keepAlive)
                {
                    FreeVirtualizedContainers(0);
                }
            }
            else
            {
                _RealizedContainers.Clear();
                _VirtualizedContainers.Clear();
                Panel.Children.Clear();
            }

            ResetVisibleRange();

            return ret;
        }

        /// <summary>
        /// Realized containers outside the visible range are virtualized without keepAlive, then
        /// the whole kept-alive list is freed; containers whose virtualizing was canceled stay
        /// realized.
        /// </summary>
        internal void Trim()
        {
            foreach (int itemIndex in _RealizedContainers.Keys.ToArray())
            {
                if (itemIndex < FirstVisibleIndex || itemIndex > LastVisibleIndex)
                {
                    VirtualizeContainer(itemIndex, false);
                }
            }

            FreeVirtualizedContainers(0);
        }

        internal bool ContainsContainer(FrameworkElement container)
        {
            bool isVisible = Panel.Children.Contains(container);
            return isVisible;
        }

        /// <summary>
        /// Returns early when the range is unchanged, so no event is raised. Otherwise the panel is
        /// used without a null check, so it must exist. Realized containers outside the new range
        /// are virtualized, with keepAlive chosen by the caller, and a canceled one stays realized;
        /// then the panel's measure is invalidated when virtualizing, or only its arrange
        /// otherwise.
        /// </summary>
        internal void SetVisibleRange(int firstVisibleIndex, int lastVisibleIndex, bool keepVirtualizedAlive = false)
        {
            bool change = firstVisibleIndex != FirstVisibleIndex || lastVisibleIndex != LastVisibleIndex;
            if (!change)
            {
                return;
            }

            FirstVisibleIndex = firstVisibleIndex;
            LastVisibleIndex = lastVisibleIndex;

            if (IsVirtualizing)
            {
                // virtualize containers outside the visible range
                foreach (int itemIndex in _RealizedContainers.Keys.Where(k => k < firstVisibleIndex || k > lastVisibleIndex).ToArray())
                {
                    VirtualizeContainer(_RealizedContainers[itemIndex], itemIndex, keepVirtualizedAlive);
                }
            }

            if (IsVirtualizing)
            {
                Panel.InvalidateMeasure();
            }
            else
            {
                Panel.InvalidateArrange();
            }
            OnVisibleContainersChanged();
        }

        /// <summary>
        /// A container held by another Panel is detached before being added here. Its old index
        /// entry is removed and it is prepared with ItemFromIndex, a flat index, then stored at
        /// itemIndex, replacing any entry already at that index.
        /// </summary>
        internal void RecycleContainer(FrameworkElement container, int itemIndex)
        {
            if (!Panel.Children.Contains(container))
            {
                Panel parent = container.Parent as Panel;
                if (parent != null)
                {
                    parent.Children.Remove(container);
                }

                Panel.Children.Add(container);
            }

            if (_RealizedContainers.ContainsValue(container))
            {
                _RealizedContainers.Remove(_RealizedContainers.KeyFromValue(container));
            }

            object item = ItemFromIndex(itemIndex);
            HostContainer.PrepareContainer(container, item);
            _RealizedContainers[itemIndex] = container;

            OnContainerRecycled(new ItemContainerEventArgs(ContainerRecycledEvent, container, item, this));
        }

        /// <summary>
        /// Looks up the realized container at the actual index without creating one, and does not
        /// force past a canceled event.
        /// </summary>
        internal bool VirtualizeContainer(int itemIndex, bool keepAlive)
        {
            bool newlyCreated;
            return VirtualizeContainer(ContainerFromActualIndex(itemIndex, false, out newlyCreated), itemIndex, keepAlive, false);
        }

        /// <summary>
        /// ContainerVirtualizing is raised first and, if handled, stops everything unless force is
        /// set. A negative itemIndex is worked out again from the container's item. The entry is
        /// removed by index when that key exists, otherwise by value. With keepAlive the container
        /// stays in the panel and goes into the reuse list; without it, it is cleared and removed
        /// from the panel. isItemInValid only travels in the event args.
        /// </summary>
        internal bool VirtualizeContainer(FrameworkElement container, int itemIndex, bool keepAlive, bool force = false, bool isItemInValid = false)
        {
            bool canceled = RaiseContainerVirtualizing((UIElement)HostContainer, container, ItemFromContainer(container), isItemInValid);

            if (canceled && !force)
            {
                return false;
            }

            if (itemIndex < 0)
            {
                itemIndex = IndexFromContainer(container);
            }

            if (itemIndex >= 0 && _RealizedContainers.ContainsKey(itemIndex))
            {
                _RealizedContainers.Remove(itemIndex);
            }
            else if (_RealizedContainers.ContainsValue(container))
            {
                _RealizedContainers.Remove(_RealizedContainers.KeyFromValue(container));
            }

            if (keepAlive)
            {
                _VirtualizedContainers.Add(container);
            }
            else
            {
                HostContainer.ClearContainer(container);
                Panel.Children.Remove(container);
            }

            return true;
        }

        /// <summary>
        /// The index is recorded first; if the panel is missing or already holds the container, it
        /// returns without preparing. Otherwise the container is detached from any other Panel,
        /// prepared with the item at the actual index and added.
        /// </summary>
        internal void SetContainerForIndex(int index, FrameworkElement container)
        {
            _RealizedContainers[index] = container;
            if (Panel == null || Panel.Children.Contains(container))
            {
                return;
            }

            Panel parent = container.Parent as Panel;
            if (parent != null)
            {
                parent.Children.Remove(container);
            }

            HostContainer.PrepareContainer(container, ItemFromActualIndex(index));
            Panel.Children.Add(container);
        }

        #region Grouping related methods

        /// <summary>
        /// Under grouping the panel holds one container per top-level group, so the group count
        /// stands in for the item count.
        /// </summary>
        internal int ActualItemCount
        {
            get
            {
                if (HostContainer.Items.IsGrouping)
                {
                    return HostContainer.Items.Groups.Count;
                }
                return ItemCount;
            }
        }

        internal object ItemFromActualIndex(int index)
        {
            if (!HostContainer.Items.IsGrouping)
            {
                return ItemFromIndex(index);
            }

            // Under grouping only the upper bound is checked here, and an index past the last
            // group gives null.
            if (HostContainer.Items.Groups.Count <= index)
            {
                return null;
            }

            return HostContainer.Items.Groups[index];
        }

        internal FrameworkElement ContainerFromActualIndex(int index, bool create, out bool newlyCreated)
        {
            // Passing a null item makes ContainerFromIndexInternal look it up through
            // ItemFromActualIndex, which gives a group when grouping.
            return ContainerFromIndexInternal(index, null, create, out newlyCreated);
        }

        /// <summary>
        /// Gives -1 for a container with no item and, under grouping, for an item that is not a
        /// top-level group; InvalidateContainers drops containers that map to -1.
        /// </summary>
        internal int ActualIndexFromContainer(FrameworkElement container)
        {
            object item = ItemFromContainer(container);
            if (item == null)
            {
                return -1;
            }

            if (!HostContainer.Items.IsGrouping)
            {
                return IndexFromItem(item);
            }

            return HostContainer.Items.Groups.IndexOf(item);
        }


        /// <summary>
        /// The bounds check uses ItemCount even when index is a group index. An already realized
        /// container is returned whatever create is; otherwise nothing is made unless create is
        /// set. A new container is the item itself when the host says so, or one the host makes; it
        /// is then added to the panel, prepared, recorded and announced, in that order.
        /// </summary>
        private FrameworkElement ContainerFromIndexInternal(int index, object item, bool create, out bool newlyCreated)
        {
            if (index < 0 || index >= ItemCount)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            newlyCreated = false;
            FrameworkElement container;
            if (_RealizedContainers.ContainsKey(index))
            {
                container = _RealizedContainers[index];
                return container;
            }

            if (!create)
            {
                return null;
            }

            Panel parent = AttemnptEnsurePanel();

            if (item == null)
            {
                item = ItemFromActualIndex(index);
            }

            newlyCreated = true;
            if (!HostContainer.IsItemItsOwnContainer(item))
            {
                container = HostContainer.GetContainerForItem(item);
            }
            else
            {
                container = (FrameworkElement)item;
            }

            parent.Children.Add(container);
            HostContainer.PrepareContainer(container, item);
            _RealizedContainers[index] = container;
            OnContainerGenerated(new ItemContainerEventArgs(ContainerGeneratedEvent, container, item, this));
            // The validity result is not used here.
            IsValidState();
            return container;
        }

        /// <summary>
        /// A top-level group gets its own container at its group index. Any other item is searched
        /// group by group: each group's container is fetched or, with create, realized, and then
        /// searched inside. newlyCreated comes back true if either the group container or the
        /// item's container was made in the matching step, and false when nothing is found.
        /// </summary>
        private FrameworkElement FindContainerForGroupedItem(object item, bool create, out bool newlyCreated)
        {
            ReadOnlyObservableCollection<object> groups = HostContainer.Items.Groups;
            if (groups != null && groups.Count > 0)
            {
                if (groups.Contains(item))
                {
                    return ContainerFromIndexInternal(groups.IndexOf(item), item, create, out newlyCreated);
                }

                for (int i = 0; i < groups.Count; i++)
                {
                    object group = ItemFromActualIndex(i);
                    AdvGroupItem groupItem = ContainerFromIndexInternal(i, group, create, out newlyCreated) as AdvGroupItem;

                    if (groupItem != null)
                    {
                        FrameworkElement foundItemContainer = FindContainerForItemInGroup(groupItem, item, create, ref newlyCreated);
                        if (foundItemContainer != null)
                        {
                            return foundItemContainer;
                        }
                    }
                }
            }
            newlyCreated = false;
            return null;
        }

        /// <summary>
        /// Groups with subgroups ask their own manager for each subgroup's container and recurse in
        /// order; a leaf group that holds the item asks its manager for the item's container.
        /// newlyCreated is only ever set to true here, never back to false, so a true value from
        /// the caller survives.
        /// </summary>
        private static FrameworkElement FindContainerForItemInGroup(AdvGroupItem groupItem, object item, bool create, ref bool newlyCreated)
        {
            if (groupItem.HasSubGroups)
            {
                foreach (object group in groupItem.Items)
                {
                    AdvGroupItem subGroupContainer = groupItem.ItemContainerManager.ContainerFromItem(group, create) as AdvGroupItem;
                    if (subGroupContainer != null)
                    {
                        FrameworkElement subResult = FindContainerForItemInGroup(subGroupContainer, item, create, ref newlyCreated);
                        if (subResult != null)
                        {
                            return subResult;
                        }
                    }
                }
            }
            else
            {
                if (groupItem.Items.Contains(item))
                {
                    bool subNewlyCreated;
                    FrameworkElement container = groupItem.ItemContainerManager.ContainerFromItem(item, create, out subNewlyCreated);
                    if (subNewlyCreated)
                    {
                        newlyCreated = true;
                    }
                    return container;
                }
            }

            return null;
        }

        #endregion
        /// <summary>
        /// The host is cast to FrameworkElement to apply its template, so it must be one; Panel can
        /// still be null afterwards.
        /// </summary>
        private Panel AttemnptEnsurePanel()
        {
            if (Panel == null)
            {
                ((FrameworkElement)HostContainer).ApplyTemplate();
            }
            return Panel;
        }

        /// <summary>
        /// Does nothing without a panel or realized containers. An emptied host clears everything
        /// with force and no keepAlive. Otherwise a new index map is built from each container's
        /// current actual index, and the visible range is clamped to the new keys. Example: keys 3
        /// to 5 with range 3..5, then one item is inserted at 0: the keys become 4 to 6 and the
        /// range becomes max(3,4)..min(5,6), so 4..5.
        /// </summary>
        private void InvalidateContainers()
        {
            if (Panel == null || _RealizedContainers.Count == 0)
            {
                return;
            }


            if (!HostContainer.HasItems)
            {
                Clear(false, true);
                return;
            }

            Dictionary<int, FrameworkElement> updatedIndecies = new Dictionary<int, FrameworkElement>();
            foreach (int key in _RealizedContainers.Keys.ToArray())
            {
                FrameworkElement container = _RealizedContainers[key];
                // Containers that are also in the kept-alive list are skipped, so they are left
                // out of the new map.
                if (IsVirtualizing && _VirtualizedContainers.Contains(container))
                {
                    continue;
                }

                int actualIndex = ActualIndexFromContainer(container);
                if (actualIndex >= 0)
                {
                    updatedIndecies[actualIndex] = container;
                }
                else if (IsVirtualizing)
                {
                    // A container whose item is gone is virtualized with keepAlive and force, and
                    // flagged invalid in the event args, so handlers cannot keep it realized.
                    VirtualizeContainer(container, key, true, true, true);
                }
                else
                {
                    Panel.Children.Remove(container);
                    HostContainer.ClearContainer(container);
                }
            }
            // Replaces the map wholesale, which is why the field is not readonly.
            _RealizedContainers = updatedIndecies;

            if (_RealizedContainers.Count > 0)
            {
                FirstVisibleIndex = Math.Max(FirstVisibleIndex, _RealizedContainers.Keys.Min());
                LastVisibleIndex = Math.Min(LastVisibleIndex, _RealizedContainers.Keys.Max());
                if (!IsValidState())
                {
                    ResetVisibleRange();
                }
            }
            else
            {
                ResetVisibleRange();
            }

            Panel.InvalidateMeasure();
        }

        /// <summary>
        /// Valid when the range is unset. Otherwise it is invalid if first is after last, if last
        /// is at or past ActualItemCount, if any index in the range has no realized container, or
        /// if any kept-alive container is still realized. Example: range 2..4 with keys {2, 4}
        /// fails because 3 is missing.
        /// </summary>
        private bool IsValidState()
        {
            if (LastVisibleIndex == -1) // range not set
            {
                return true;
            }

            if (FirstVisibleIndex > LastVisibleIndex || LastVisibleIndex >= ActualItemCount)
            {
                return false;
            }

            for (int i = FirstVisibleIndex; i <= LastVisibleIndex; i++)
            {
                if (!_RealizedContainers.ContainsKey(i))
                {
                    return false;
                }
            }

            foreach (FrameworkElement fre in _VirtualizedContainers)
            {
                if (_RealizedContainers.ContainsValue(fre))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// No key can satisfy 0 &lt;= k &lt;= -1, so when virtualizing, every realized container is
        /// virtualized here without keepAlive, and the change event is raised if the range
        /// differed.
        /// </summary>
        internal void ResetVisibleRange()
        {
            SetVisibleRange(0, -1);
        }

        private bool RaiseContainerVirtualizing(UIElement parent, FrameworkElement container, object item, bool isItemInValid)
        {
            ItemContainerEventArgs args = new ItemContainerEventArgs(ContainerVirtualizingEvent, container, item, isItemInValid, parent);
            OnContainerVirtualizing(args);
            // Handled set by any handler is read as a request to cancel.
            return args.Handled;
        }

        /// <summary>
        /// Order matters: RecycleVirtualizedContainer takes from the front, and
        /// FreeVirtualizedContainers trims from the back.
        /// </summary>
        private readonly List<FrameworkElement> _VirtualizedContainers = new List<FrameworkElement>();
        /// <summary>
        /// Maps actual index to container; IsValidState expects each index in the visible range to
        /// have an entry here.
        /// </summary>
        private Dictionary<int, FrameworkElement> _RealizedContainers = new Dictionary<int, FrameworkElement>();

        #region internal properties

        internal int NumContainersInPanel
        {
            get
            {
                // Zero when there is no panel yet.
                return Panel != null ? Panel.Children.Count : 0;
            }
        }


        #endregion

        public bool IsVirtualizing
        {
            // Read from the host on each access, so the mode can change between calls.
            get { return HostContainer.IsVirtualizing; }
        }
    }

    /// <summary>
    /// Manages the containers inside one AdvGroupItem, which is also the host, so the group item
    /// must implement IItemsHost and be a FrameworkElement for template application.
    /// </summary>
    [Browsable(false)]
    internal class GroupItemContainerManager : ItemContainerManager
    {
        public GroupItemContainerManager(AdvGroupItem groupItem)
            : base(groupItem)
        {

        }

        /// <summary>
        /// A nested group container maps to the Group of its Group, so ActualIndexFromContainer and
        /// IndexFromItem can find it among the items.
        /// </summary>
        public override object ItemFromContainer(FrameworkElement container)
        {
            AdvGroupItem groupContainer = container as AdvGroupItem;

            if (groupContainer != null)
            {
                return groupContainer.Group.Group;
            }

            // A row stands for its Item, as in TabularControlItemContainerManager; a row that is
            // its own item has an inherited DataContext, so that cannot be used.
            AdvRowControl row = container as AdvRowControl;
            if (row != null)
                return row.Item;

            return base.ItemFromContainer(container);
        }
    }
}
