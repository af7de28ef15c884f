/*
 * Keeps the row containers of a hierarchical tree in step with scrolling by treating every visible
 * row (each node plus the rows of its expanded descendants) as one flat index. The nested
 * HierarchicalExtentMap records, per data item, how many child rows it contributes and which
 * children are expanded, so a scroll offset can be turned into a path of per-level managers and
 * item indexes without realizing every node. Routed expand, collapse, connect and items-changed
 * events update that map and schedule a layout pass. UpdateLayout then either places only the rows
 * that fit the available height, recycling containers through a small cache, or realizes every
 * node. Lookups by item or predicate walk the levels and may create temporarily connected
 * containers, which EnsureNodeHierarchyIsConnected turns into a real chain. SuspendLayout and
 * ResumeLayout are meant to be used in pairs around container creation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{

    /// <summary>
    /// Provides item management services for an advanced tree control.
    /// </summary>
    [Browsable(false)]
    public class AdvTreeItemContainerManager : TabularControlItemContainerManager
    {
        #region Public Static Properties

        /// <summary>
        /// Gets or sets the size of the nodes that are loaded
        /// per-layout pass when asynchronous node loading is enabled.
        /// </summary>
        /// <value>15</value>
        public static int AsynchronousLoadingBatchSize = 15;

        #endregion

        #region Internal Constructors

        /// <summary>
        /// Initializes a new instance of the AdvTreeItemContainerManager class.
        /// </summary>
        /// <param name="tree">The target tree that will hold the
        /// item containers created by this class.</param>
        public AdvTreeItemContainerManager(AdvTree tree)
            : base(tree)
        {
            // CleanUpPostLayout trims _VirtualizedNodeCache down to this many entries after every
            // virtualizing layout pass, so by default at most two recently virtualized nodes stay
            // available to GetRecycledContainer.
            VirtualizedNodeCacheSize = 2;
            _Tree = tree;

            // The expanded, collapsed and items-changed handlers are registered with
            // handledEventsToo set to true, so the extent map is still updated when an element
            // below has already marked the event handled; the connecting handler only sees
            // unhandled events.
            _Tree.AddHandler(AdvTreeNode.ExpandedEvent, new RoutedEventHandler(HandleTreeNodeExpanded), true);
            _Tree.AddHandler(AdvTreeNode.CollapsedEvent, new RoutedEventHandler(HandleTreeNodeCollapsed), true);
            _Tree.AddHandler(AdvRowControl.ConnectingEvent, new RoutedEventHandler(HandleTreeNodeConnecting));
            _Tree.AddHandler(AdvTabularControl.ItemsChangedEvent, new ItemsChangedRoutedEventHandler(HandleTreeItemsChanged), true);

            // Created after the base constructor has run, because the map seeds its root record
            // from this manager's ItemCount.
            _ExtentMap = new HierarchicalExtentMap(this);

            // With FirstVisibleTreeIndex left at 0 and this at -1, the VisibleTreeNodes loop runs
            // zero times until a layout pass has set real bounds.
            LastVisibleTreeIndex = -1;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the index of the first visible flattened tree index.
        /// </summary>
        public int FirstVisibleTreeIndex { get; private set; }

        /// <summary>
        /// Gets the index of the last visible flattened tree index.
        /// </summary>
        public int LastVisibleTreeIndex { get; private set; }

        /// <summary>
        /// Gets an enumeration of the nodes that are currently
        /// visible in the tree UI. This does not include ancestor nodes
        /// of nodes that are currently visible.
        /// </summary>
        public IEnumerable<AdvTreeNode> VisibleTreeNodes
        {
            get
            {
                // Reads the rows placed during the last layout pass, whose flat indexes are the
                // map keys; no container is created or looked up elsewhere here.
                for (int i = FirstVisibleTreeIndex; i <= LastVisibleTreeIndex; i++)
                {
                    yield return _VisibleContainerToIndexMap[i];
                }
            }
        }

        /// <summary>
        /// Gets an enumeration of nodes that have actually been
        /// created. This differs from the VisibleTreeNodes in that
        /// no new containers will be generated.
        /// </summary>
        public IEnumerable<AdvTreeNode> ExistingTreeNodes
        {
            get { return EnumerateExistingTreeNodes(null); }
        }

        /// <summary>
        /// Gets or sets the number of recently virtualized nodes to
        /// cache in memory for fast recycling.
        /// </summary>
        public int VirtualizedNodeCacheSize { get; set; }

        /// <summary>
        /// Depth-first walk over realized containers only: each node is yielded before its
        /// descendants, and descent depends on HasItems, not IsExpanded, so realized children of
        /// collapsed nodes are included. A null parent starts at this root manager.
        /// </summary>
        private IEnumerable<AdvTreeNode> EnumerateExistingTreeNodes(AdvTreeNode parentNode)
        {
            ItemContainerManager manager = parentNode != null ? parentNode.ItemContainerManager : this;

            foreach (var node in manager.RealizedContainers.OfType<AdvTreeNode>())
            {
                yield return node;
                if (node.HasItems)
                {
                    foreach (var childNode in EnumerateExistingTreeNodes(node))
                    {
                        yield return childNode;
                    }
                }
            }
        }

        #endregion

        #region Public Methods


        /// <summary>
        /// Updates the current layout of items managed by this container manager.
        /// </summary>
        /// <param name="availableHeightChange">The amount of height by which the
        /// available height has changed since the last layout cycle.</param>
        public override void UpdateLayout(double availableHeightChange = 0)
        {
            // A scroll viewer that scrolls by content measures its offset in rows, which drives
            // the flat-index layout; with pixel scrolling or no scroll viewer every node is
            // realized instead.
            ScrollViewer scrollViewer = ScrollViewer;
            if (scrollViewer != null && scrollViewer.CanContentScroll)
            {
                UpdateLayout(scrollViewer.VerticalOffset, GetAvailableHeight(), availableHeightChange);
            }
            else
            {
                EnsureAllNodes();
            }
        }

        /// <summary>
        /// Gets the container for the specified item, optionally creating the container if
        /// it hasn't been realized yet.
        /// </summary>
        /// <param name="item">The item to retrieve the container for.</param>
        /// <param name="create">When true the container will be created if it isn't already realized.</param>
        /// <returns>When successful, the UIElement container for the specified item; otherwise null.</returns>
        public override FrameworkElement ContainerFromItem(object item, bool create)
        {
            // Passes ensureConnected true and searchCollapsed null, so expanded branches are
            // searched before collapsed ones and a found node is returned as a connected
            // container.
            return ContainerFromItem(item, create, true, null);
        }

        /// <summary>
        /// Returns the underlying item for specified container item.
        /// </summary>
        /// <param name="container">The panel to retrieve the underlying item for.</param>
        /// <returns>When successful the underlying item; otherwise, null.</returns>
        public override object ItemFromContainer(FrameworkElement container)
        {
            // Every container handled by this manager is an AdvTreeNode; any other element type
            // throws InvalidCastException here.
            return ((AdvTreeNode)container).Item;
        }

        /// <summary>
        /// Occurs when a container is virtualized.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnContainerVirtualizing(ItemContainerEventArgs e)
        {
            base.OnContainerVirtualizing(e);

            // The tree-specific work (clearing the node's children, caching it and storing its
            // check state) only runs when the base handler left the event unhandled.
            if (e.Handled == false)
            {
                NotifyContainerVirtualizing(e);
            }
        }

        /// <summary>
        /// Retrieves a sequence of flattened containers
        /// starting at the start-index or containers that will host
        /// the items at that range.
        /// </summary>
        /// <returns>Sequence of flattened containers.</returns>
        protected internal override IEnumerable<AdvRowControl> GetContainerSequence(int startIndex, int lastIndex)
        {
            // Yields one container per flat index from startIndex to lastIndex inclusive. Only the
            // first is resolved from the root by GetNodeAtFlattenedIndex; later rows are reached
            // by stepping a cursor through the hierarchy, which avoids recomputing each row from
            // the top. An empty range yields nothing.
            if (lastIndex < startIndex) yield break;
            AdvTreeNode node = GetNodeAtFlattenedIndex(startIndex, true);
            yield return node;
            if (startIndex == lastIndex) yield break;

            // The cursor is the pair (manager, nextInManagerIndex): the manager hosting the
            // current node and the position of the next sibling inside it.
            ItemContainerManager manager = node.ParentNode != null ? node.ParentNode.ItemContainerManager : this;
            int nextInManagerIndex = manager.IndexFromContainer(node) + 1;

            startIndex++;
            // Containers made below for unrealized items are only temporarily connected, and all
            // of them are created inside this one connection sequence scope.
            using(AdvRowControl.BeginTemporaryConnectionSequence())
            {
                while (startIndex <= lastIndex)
                {
                    // Stepping rule: an expanded node with items moves the cursor to its first
                    // child; otherwise it moves to the next sibling, and while that index runs
                    // past the current manager's items the cursor climbs to the parent's manager
                    // just after the parent. Example: after the last child of the third root item,
                    // the cursor climbs to the root manager at index 3.
                    if (node.HasItems && node.IsExpanded)
                    {
                        manager = node.ItemContainerManager;
                        nextInManagerIndex = 0;
                    }
                    else
                    {
                        while (nextInManagerIndex >= manager.ItemCount)
                        {
                            AdvTreeNode parentNode = manager.HostContainer as AdvTreeNode;
                            if (parentNode == null)
                            {
                                // The root manager's host is the tree, not an AdvTreeNode, so
                                // climbing stops there even when the index is past its last item.
                                break;
                            }                            

                            manager = parentNode.ParentNode != null ? parentNode.ParentNode.ItemContainerManager : this;
                            nextInManagerIndex = manager.IndexFromContainer(parentNode) + 1;
                        }
                    }

                    // A realized container is reused as it is; otherwise the host supplies a fresh
                    // container that is temporarily connected to the item and its parent node, so
                    // every row gets a node without being placed in the panel.
                    node = (AdvTreeNode)manager.ContainerFromIndex(nextInManagerIndex, false);
                    if (node == null)
                    {
                        object item = manager.ItemFromIndex(nextInManagerIndex);
                        node = (AdvTreeNode)manager.HostContainer.GetContainerForItem(item);
                        node.TemporaryConnect(_Tree, manager.HostContainer as AdvTreeNode, item, true);
                    }
                    yield return node;

                    startIndex++;
                    nextInManagerIndex++;
                }                
            }
        }

        #endregion

        #region Internal Properties / Methods

        /// <summary>
        /// Search order: root items through IndexFromItem, then rows placed by the last layout,
        /// then a hierarchy search that creates nothing, and only when that fails and create is
        /// true a second search that creates temporary nodes. searchCollapsed true searches
        /// collapsed branches in a single pass, false searches only expanded ones, and null
        /// searches expanded branches first and collapsed ones afterwards.
        /// </summary>
        internal AdvTreeNode ContainerFromItem(object item, bool create, bool ensureConnected, bool? searchCollapsed)
        {
            int index = IndexFromItem(item);
            // A root-level item is handed to the base implementation, which creates its container
            // when create is true.
            if (index >= 0)
                return base.ContainerFromItem(item, create) as AdvTreeNode;

            foreach (AdvTreeNode node in _VisibleContainerToIndexMap.Values)
            {
                if (node.Item == item) return node;
            }

            // otherwise, lazy create the container and fill in all
            // the logical data.
            // Search hierarchy.            
            AdvTreeNode container = FindContainerForItemInternal(item, false, ensureConnected, searchCollapsed);            
            if (container != null || !create)
                return container;

            // The second search may connect containers temporarily, so it runs inside a connection
            // sequence scope.
            using (AdvRowControl.BeginTemporaryConnectionSequence())
            {
                return FindContainerForItemInternal(item, true, ensureConnected, searchCollapsed);
            }
        }

        /// <summary>
        /// Suspends layout updates.
        /// </summary>
        /// <remarks>
        /// Suspend layout should only be used in limited
        /// circumstances. You must call ResumeLayout() once done.
        /// </remarks>
        internal void SuspendLayout()
        {
            // While this flag is set, the private UpdateLayout returns immediately. It is a plain
            // flag, not a counter, so in nested suspend and resume pairs the first resume ends the
            // suspension.
            _SuspendLayout = true;
        }

        /// <summary>
        /// Resumes layout upates.
        /// </summary>
        internal void ResumeLayout(bool updateLayoutNow)
        {
            _SuspendLayout = false;
            // A layout pass only runs now if one was requested and none is already scheduled; a
            // scheduled pass picks up the same changes.
            if (updateLayoutNow && UpdateLayoutPending == false)
            {
                UpdateLayout();
            }
        }

        /// <summary>
        /// Returns the full extent across all levels.
        /// </summary>
        /// <returns>Mapped layout extent.</returns>
        internal int GetLogicalExtent()
        {
            // Full extent of the root record: its ChildCount plus the extents of all expanded
            // descendants that are neither collapsed-flagged nor filtered out, which is the number
            // of rows the tree spans.
            return _ExtentMap.GetFullExtent(null);
        }

        /// <summary>
        /// Retrieves the list of expanded nodes.
        /// </summary>
        internal IList<AdvTreeNode> GetExpandedNodes(AdvTreeNode parent = null, bool create = true)
        {
            ItemContainerManager manager = parent != null ? parent.ItemContainerManager : this;
            // The map stores expanded children as indexes within the parent, so each index is
            // turned back into a container of the parent's manager. With create false an
            // unrealized expanded node yields whatever ContainerFromIndex returns for it, which
            // can be null.
            return _ExtentMap.GetExpandedNodeIndexes(parent).Select(expandedIndex => (AdvTreeNode) manager.ContainerFromIndex(expandedIndex, create)).ToList();
        }

        /// <summary>
        /// Finds the container ui element that matches the test predicate.
        /// </summary>
        /// <param name="match">The test that is performed on the container items.</param>
        /// <param name="create">When true, containers will be generated if they don't already exist.</param>
        /// <param name="ensureConnected">When true all containers are fully connected.
        /// Only applicable if create is also true.</param>
        /// <typeparam name="T">The test type to perform the match against.</typeparam>
        /// <returns>When successful, the container item; otherwise, null.</returns>
        /// <remarks>
        /// The logical tree is searched depth-first; however, all
        /// items are only casted to the desired type during the test.
        /// This allows easy mixed-type environments.
        /// </remarks>
        internal AdvTreeNode FindContainerForItem<T>(Predicate<T> match, bool create, bool ensureConnected)
        {
            // With create true the depth-first search may build temporary nodes, so it runs inside
            // a connection sequence scope; ensureConnected only has an effect together with
            // create.
            AdvTreeNode result;
            if (create)
            {
                using (AdvRowControl.BeginTemporaryConnectionSequence())
                {
                    result = FindContainerForItem_DepthFirst(match, null, true);
                }
            }
            else
                result = FindContainerForItem_DepthFirst(match, null, false);
            if (result != null)
            {
                if (create)
                {
                    if (ensureConnected)
                        result = EnsureNodeHierarchyIsConnected(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the flattened layout index of the specified node.
        /// </summary>
        /// <param name="node">The node to find the index of.</param>
        /// <returns>The index of the specified node a flattened list of all 
        /// contianer nodes currently in the layout; or -1 if the node is not
        /// in the layout.</returns>
        internal int GetFlattenedIndexOf(AdvTreeNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Fast path: when virtualizing and the node was placed by the last layout pass, its
            // flat index is simply its key in the visible map.
            if (IsVirtualizing && _VisibleContainerToIndexMap.ContainsValue(node))
            {
                return _VisibleContainerToIndexMap.KeyFromValue(node);
            }

            // Otherwise the path from the root to the node is pushed on a stack, deepest first;
            // any collapsed ancestor means the node has no row, so -1 is returned.
            int returnIndex = -1;
            Stack<AdvTreeNode> nodeStack = new Stack<AdvTreeNode>();
            nodeStack.Push(node);
            AdvTreeNode parentNode;
            for (parentNode = node.ParentNode; parentNode != null; parentNode = parentNode.ParentNode)
            {
                if (parentNode.IsExpanded == false)
                    return -1;
                nodeStack.Push(parentNode);
            }

            AdvTreeNode position = null;

            // Walking the path from the top, each level adds the node's index among its siblings
            // plus the extents of expanded siblings before it, plus one for the row of the level
            // above. Example: roots A (expanded, 2 children) and B (expanded); for B's second
            // child, level one gives 1+2, so -1+4=3, and level two gives 1, so 3+2=5, matching
            // rows A, A1, A2, B, B1, B2.
            ItemContainerManager manager = this;
            while (nodeStack.Count > 0)
            {
                var currentNode = nodeStack.Pop();
                // position is null at the top level, which the extent map resolves to its root
                // record.
                int offset = _ExtentMap.GetFullExtentToChild(position, manager.IndexFromContainer(currentNode));                
                returnIndex += offset + 1;
                manager = currentNode.ItemContainerManager;
                position = currentNode;
            }

            return returnIndex;
        }

        /// <summary>
        /// Retrieves the node at the specified index within the flatten containment
        /// of all expanded items in the tree.
        /// </summary>
        /// <param name="index">The flattened index of this node.</param>
        /// <param name="create">When true, new containers will be created to fulfill the request.</param>
        /// <returns>The node at the specified index; otherwise, null if the node cannot be found.</returns>
        internal AdvTreeNode GetNodeAtFlattenedIndex(int index, bool create)
        {
            // An empty tree yields null, and rows placed by the last layout pass are answered
            // straight from the visible map.
            if (ItemCount == 0) return null;
            if (_VisibleContainerToIndexMap.ContainsKey(index))
            {
                return _VisibleContainerToIndexMap[index];
            }

            // Int32.MaxValue is taken as a request for the last row, whose index is the full
            // extent minus one.
            if(index == Int32.MaxValue)
            {
                index = _ExtentMap.GetFullExtent(null) - 1;
            }

            int currentIndex = -1;
            // Containers may be created during the walk, so layout is suspended and later resumed
            // without an immediate pass.
            SuspendLayout();
            AdvTreeNode returnValue = null;
            ItemContainerManager manager = this;

            // currentIndex counts the rows passed so far. At each level an item is either the
            // target, or holds the target inside its expanded subtree (currentIndex plus its
            // extent reaches index), in which case the walk descends into its manager, or is
            // skipped together with its subtree. Example: A expanded with 2 children, then B;
            // index 2 descends into A at i=0, skips A1 and returns A2.
            while (currentIndex < index && returnValue == null && manager != null && manager.ItemCount > 0)
            {
                int itemCount = manager.ItemCount;
                for (int i = 0; i < itemCount; i++)
                {
                    currentIndex++;
                    if (currentIndex == index)
                    {
                        returnValue = (AdvTreeNode)manager.ContainerFromIndex(i, create);
                        break;
                    }
                    object item = manager.ItemFromIndex(i);
                    int extent = currentIndex + _ExtentMap.GetFullExtent(item);
                    if (extent >= index)
                    {
                        AdvTreeNode container = (AdvTreeNode) manager.ContainerFromIndex(i, create);
                        // When the container cannot be produced (create false and the item
                        // unrealized), manager becomes null and the walk ends returning null.
                        manager = container != null ? container.ItemContainerManager : null;
                        break;
                    }
                    currentIndex = extent;
                }

                // A full pass over the root items without descending leaves manager unchanged, so
                // an index beyond the last row ends the loop with null.
                if (manager == this)
                    break;
            }

            ResumeLayout(false);
                
            return returnValue;
        }

        /// <summary>
        /// Gets a range of items that are represented by the flattened start and end indexes.
        /// </summary>
        /// <returns>Items count will be at most endIndex - startIndex + 1</returns>
        internal List<object> GetItemsInFlattenedRange(int startIndex, int endIndex)
        {
            List<object> itemsList = new List<object>();
            var node = GetNodeAtFlattenedIndex(startIndex, true);
            // The first entry is the item at startIndex; count is the number of further items
            // wanted, so the list holds at most endIndex - startIndex + 1 items.
            itemsList.Add(node.Item);

            int count = endIndex - startIndex;
            if (count == 0)
                return itemsList;

            // Further items are taken only from the flattened descendants of that first node, in
            // row order, until count reaches zero.
            if (node.IsExpanded)
            {
                GetFlattenedRangeOfContainedItems(node.ItemContainerManager, 0, ref count, itemsList);
                if (count == 0)
                    return itemsList;
            }

            return itemsList;
        }

        private void GetFlattenedRangeOfContainedItems(ItemContainerManager manager, int startIndex, ref int remainingCount, List<object> itemsList)
        {
            // Each item is added and then, if it has a non-zero extent, its own children are added
            // recursively. remainingCount is shared by reference through the recursion, so the
            // whole walk stops as soon as it reaches zero. Containers are created for expanded
            // items only to reach their child managers.
            for (int i = startIndex; i < manager.ItemCount; i++)
            {
                object item = manager.ItemFromIndex(i);
                itemsList.Add(item);
                remainingCount--;
                if (remainingCount == 0)
                    return;
                int extent = _ExtentMap.GetFullExtent(item);
                if (extent > 0)
                {
                    AdvTreeNode node = (AdvTreeNode) manager.ContainerFromItem(item, true);
                    GetFlattenedRangeOfContainedItems(node.ItemContainerManager, 0, ref remainingCount, itemsList);
                    if (remainingCount == 0)
                        return;
                }
            }
        }

        /// <summary>
        /// Returns the full logical extent of the current tree structure.
        /// </summary>
        /// <returns>The count of all logical children across all levels.</returns>
        internal int GetFullExtent(AdvTreeNode node = null)
        {
            // A null node gives the root extent; a node without a record in the map gives 0.
            return _ExtentMap.GetFullExtent(node);
        }

        /// <summary>
        /// Occurs when the container is being virtualized.
        /// </summary>
        /// <param name="e">The event arguments containing the attempted container and its items.</param>
        /// <remarks>
        /// This method will automatically recycle the container back to its parent manager,
        /// this virtualization will cascade across all levels of the tree structrure.
        /// </remarks>
        internal void NotifyContainerVirtualizing(ItemContainerEventArgs e)
        {
            if (e.Handled) return;

            AdvTreeNode node = (AdvTreeNode)e.Container;

            // Clear reporting failure on the node's own child containers marks the event handled
            // and stops here; otherwise the node goes into the recycling cache.
            e.Handled = node.ItemContainerManager.Clear(false, false) == false;
            if (e.Handled)
                return;

            // A node that is its own item can host no other item, so it is not cached for reuse.
            if (node.Item != node)
                CacheVirtualizedContainer(node);

            // While the item is still valid its IsChecked value is stored under the item, to be
            // restored when any container connects to it again; an invalid item has its record
            // dropped instead.
            if (e.IsItemInvalid == false)
            {
                _StoredValues.StoreValues(e.Item, node, AdvTreeNode.IsCheckedProperty);
            }
            else
            {
                _StoredValues.RemoveRecord(e.Item);
            }
        }

        #endregion

        #region Private Methods

        private void HandleTreeNodeConnecting(object sender, RoutedEventArgs e)
        {
            AdvTreeNode node = (AdvTreeNode)e.OriginalSource;

            // When virtualizing, a connecting container may be a recycled one, so it leaves the
            // cache, gets the item's stored values back, and its expansion state is reconciled
            // with the extent map.
            if (IsVirtualizing)
            {
                if (_VirtualizedNodeCache.Contains(node))
                {
                    _VirtualizedNodeCache.Remove(node);
                }

                _StoredValues.RestoreValues(node.Item, node);

                // If IsExpanded is neither bound nor set on the node, the map's memory for the
                // item decides; an expanded node is registered; a collapsed node whose item the
                // map still treats as expanded has that record collapsed.
                if (node.GetBindingExpression(AdvTreeNode.IsExpandedProperty) == null && AdvTreeNode.IsExpandedProperty.IsUnsetValue(node))
                {
                    node.IsExpanded = _ExtentMap.IsExpanded(node.Item);
                }
                else if (node.IsExpanded)
                {
                    _ExtentMap.RegisterExpanded(node);
                }
                else if (_ExtentMap.IsExpanded(node.Item))
                {
                    _ExtentMap.RegisterCollapsed(node, false);
                }
            }
            else
            {
                // Without virtualization only expanded nodes are registered; collapsed nodes leave
                // the map untouched.
                if (node.IsExpanded)
                    _ExtentMap.RegisterExpanded(node);
            }
        }

        private void HandleTreeNodeExpanded(object sender, RoutedEventArgs e)
        {
            // Expansion changes raised while a layout pass runs are ignored, so the pass's own
            // container setup does not feed back into the map.
            if (UpdatingLayout) return;

            AdvTreeNode node = (AdvTreeNode)e.OriginalSource;
            _ExtentMap.RegisterExpanded(node);
            if (!IsVirtualizing)
            {
                // Without virtualization the extents below the newly expanded node are measured at
                // once, with minCount 1999 and minHierarchyLevel 3 and no panel notification; the
                // scheduled pass then lays out with the new extent.
                EnsureAccurateExtent(node, false, 1999, 3);
            }
            ScheduleUpdateLayout(DispatcherPriority.Send);
        }

        private void HandleTreeNodeCollapsed(object sender, RoutedEventArgs e)
        {
            if (UpdatingLayout) return;

            AdvTreeNode node = (AdvTreeNode)e.OriginalSource;

            // deep is false, so records of expanded descendants survive with the collapsed flag
            // and their state returns on re-expansion; when virtualizing, the node's child
            // containers are also cleared.
            _ExtentMap.RegisterCollapsed(node, false);
            if (IsVirtualizing)
            {
                ClearContainerChildren(node);
            }

            ScheduleUpdateLayout(DispatcherPriority.Send);
        }

        private void HandleTreeItemsChanged(object sender, ItemsChangedRoutedEventArgs e)
        {
            // A null source means the change came from the tree's own items, which map to the root
            // record; changes from disconnected nodes are ignored.
            AdvTreeNode node = e.OriginalSource as AdvTreeNode;
            if (node != null && node.IsConnected == false)
                return;

            switch (e.OriginalArgs.Action)
            {
                // Each action only refreshes the record of the changed parent; Remove also drops
                // stored check values of the removed items. Actions not listed change no record,
                // but a layout pass is scheduled in every case.
                case NotifyCollectionChangedAction.Reset:
                    _ExtentMap.RegisterItemsReset(node);
                    break;
                case NotifyCollectionChangedAction.Add:
                    _ExtentMap.RegisterItemAdded(node);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    _ExtentMap.RegisterItemRemoved(node);
                    foreach (var item in e.OriginalArgs.OldItems)
                    {
                        _StoredValues.RemoveRecord(item);
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    _ExtentMap.RegisterItemMoved(node);
                    break;
            }

            ScheduleUpdateLayout(DispatcherPriority.Send);
        }

        /// <summary>
        /// searchCollapsed true is one pass that includes collapsed branches, false is one pass
        /// over expanded branches, and null runs the expanded pass first and then a second full
        /// pass including collapsed branches.
        /// </summary>
        private AdvTreeNode FindContainerForItemInternal(
            object item, bool create, bool ensureConnected, bool? searchCollapsed)
        {
            // Search expanded items first.
            AdvTreeNode container = FindContainerForItem_BreathFirst(item, create, searchCollapsed == true);
            // search collapsed items last
            if (container == null && searchCollapsed == null)
                container = FindContainerForItem_BreathFirst(item, create, true);

            if (container != null)
            {
                if (create)
                {
                    if (ensureConnected)
                        container = EnsureNodeHierarchyIsConnected(container);
                }
            }
            return container;
        }

        private AdvTreeNode EnsureNodeHierarchyIsConnected(AdvTreeNode node)
        {
            // The node and all its ancestors are collected; if every one is connected the node is
            // returned unchanged.
            bool allConnected = node.IsConnected;

            Stack<AdvTreeNode> tempNodeStack = new Stack<AdvTreeNode>();
            tempNodeStack.Push(node);

            AdvTreeNode parentNode;
            for (parentNode = node.ParentNode; parentNode != null; parentNode = parentNode.ParentNode)
            {
                if(parentNode.IsConnected == false)
                {
                    allConnected = false;
                }
                tempNodeStack.Push(parentNode);
            }

            if (allConnected)
                return node;

            // Otherwise the path is walked from the top: the connected prefix is kept, and from
            // the first disconnected level on, each level's real container is obtained from the
            // container produced one level above. Once generation has started every deeper level
            // is regenerated, even if connected, so the result is a realized node for the same
            // item.
            AdvTreeNode returnValue = null;
            bool generate = false;
            while (tempNodeStack.Count > 0)
            {
                AdvTreeNode tempNode = tempNodeStack.Pop();
                if (generate == false && tempNode.IsConnected)
                {
                    returnValue = tempNode;
                    continue;
                }

                generate = true;
                ItemContainerManager manager = returnValue == null ? this : returnValue.ItemContainerManager;
                returnValue = (AdvTreeNode)manager.ContainerFromItem(tempNode.Item, true);
            }

            return returnValue;
        }

        /// <summary>
        /// Breadth-first: all items of one manager are compared with Object.Equals before any child
        /// level is scanned, and child nodes worth searching are queued. parentNode is the node
        /// whose manager is being scanned, used when temporarily connecting new containers.
        /// </summary>
        private AdvTreeNode FindContainerForItem_BreathFirst(object itemToFind, bool createTempNodes, bool searchCollapsed)
        {
            ItemContainerManager manager = this;
            Queue<AdvTreeNode> nodesToSearch = new Queue<AdvTreeNode>();
            AdvTreeNode parentNode = null;

            while (manager != null)
            {
                int count = manager.ItemCount;
                for (int i = 0; i < count; i++)
                {
                    object item = manager.ItemFromIndex(i);
                    AdvTreeNode node = (AdvTreeNode)manager.ContainerFromIndex(i, false);                    
                    // Without createTempNodes an unrealized item keeps a null node, so its
                    // children cannot be queued.
                    if (node == null)
                    {
                        if (createTempNodes)
                        {
                            node = (AdvTreeNode)manager.HostContainer.GetContainerForItem(item);
                            node.TemporaryConnect(_Tree, parentNode, item, true);
                        }
                    }

                    if (Object.Equals(itemToFind, item))
                    {
                        return node;
                    }

                    if (node != null && node.HasItems)
                    {
                        // Collapsed children are queued only when searchCollapsed is true; nodes
                        // without items are never queued.
                        if (searchCollapsed || node.IsExpanded)
                            nodesToSearch.Enqueue(node);
                    }
                }

                if (nodesToSearch.Count > 0)
                {
                    parentNode = nodesToSearch.Dequeue();
                    manager = parentNode.ItemContainerManager;
                    continue;
                }

                manager = null;                
            }

            return null;
        }

        /// <summary>
        /// Each level is searched in two passes: first every item of this level is tested against
        /// match, then each item's children are searched recursively. A match on this level
        /// therefore wins over a deeper match under an earlier sibling.
        /// </summary>
        private AdvTreeNode FindContainerForItem_DepthFirst<T>(Predicate<T> match, AdvTreeNode parentNode, bool createTempNodes)
        {
            ItemContainerManager manager = parentNode != null
                                               ? parentNode.ItemContainerManager
                                               : this;
            AdvTreeNode temp = null;

            int count = manager.ItemCount;
            for (int i = 0; i < count; i++)
            {
                object item = manager.ItemFromIndex(i);
                // Only items of type T are tested, so mixed item types in one collection are
                // skipped rather than causing a cast failure.
                if (item is T && match((T)item))
                {
                    var returnValue = GetExistingOrTempNode(i, item, parentNode, manager, createTempNodes, ref temp);
                    return returnValue;
                }
            }

            count = manager.ItemCount;
            for (int i = 0; i < count; i++)
            {
                object item = manager.ItemFromIndex(i);

                // temp is shared across this level's loop, so a temporary node is reconnected to
                // each next item in turn; the recursion gets its own temp because temp is a local
                // of each call.
                var tempNode = GetExistingOrTempNode(i, item, parentNode, manager, createTempNodes, ref temp);
                if (tempNode != null && tempNode.HasItems == true)
                {
                    AdvTreeNode container = FindContainerForItem_DepthFirst(match, tempNode, createTempNodes);
                    if (container != null)
                        return container;
                }
            }
            return null;
        }

        private AdvTreeNode GetExistingOrTempNode(int index, object item, AdvTreeNode parentNode,
                                                  ItemContainerManager manager, bool createTemp,
                                                  ref AdvTreeNode temp)
        {
            // A realized container is always preferred. Otherwise one temporary container per
            // level is created lazily and reconnected to the current item on every call, so a
            // temporary node returned earlier no longer refers to its item once the level moves
            // on.
            AdvTreeNode returnValue = (AdvTreeNode)manager.ContainerFromIndex(index, false);
            if (returnValue != null || createTemp == false)
                return returnValue;

            if (temp == null)
                temp = (AdvTreeNode)manager.HostContainer.GetContainerForItem(item);

            temp.TemporaryConnect(_Tree, parentNode, item, true);

            return temp;
        }

        /// <summary>
        /// Ensures all nodes that are connected to a real node.
        /// </summary>
        private int EnsureAllNodes(AdvTreeNode parentNode = null)
        {
            // Recursively realizes the containers of every expanded level and counts one row per
            // container plus the rows of expanded descendants. Each manager's whole range is
            // marked visible without virtualization, and at the root the panel's extent height is
            // set from the total count.
            int count = 0;
            ItemContainerManager manager = parentNode == null ? this : parentNode.ItemContainerManager;
            
            foreach (var node in manager.AllContainers.OfType<AdvTreeNode>())
            {
                count++;
                if (node.IsExpanded)
                    count += EnsureAllNodes(node);
            }
            manager.SetVisibleRange(0, manager.ItemCount - 1, false);

            if (parentNode == null)
            {
                AdvTabularControlPanel panel = Panel as AdvTabularControlPanel;
                if (panel != null)
                    panel.UpdateExtentHeight(count);
            }

            return count;
        }

        internal void EnsureAccurateExtent(string itemsSourcePropertyPath, string isExpandedPropertyPath, bool sendChangeNotification = true)
        {
            // Measures extents straight from the data items by reading the two property paths,
            // without creating any container, and then sets the panel's extent height from the new
            // full extent.
            EnsureAccurateExtent(null, _Tree.Items, itemsSourcePropertyPath, isExpandedPropertyPath);
            AdvTabularControlPanel panel = Panel as AdvTabularControlPanel;
            if (panel != null)
                panel.UpdateExtentHeight(_ExtentMap.GetFullExtent(null));
        }

        private void EnsureAccurateExtent(object parentItem, ICollection items, string itemsSourcePropertyPath, string isExpandedPropertyPath)
        {
            if (items == null || items.Count == 0)
                return;

            int index = -1;
            foreach (var item in items)
            {
                index++;

                object result = item.GetPropertyValue(isExpandedPropertyPath);
                // Items whose expanded property is null or false are skipped along with their
                // whole subtree.
                if (result == null || (bool) result == false)
                {
                    continue;
                }
                result = item.GetPropertyValue(itemsSourcePropertyPath);
                ICollection childItems = result as ICollection;
                if (childItems != null && childItems.Count > 0)
                {
                    // Only items with a non-empty child collection are registered, with their
                    // child count and position; an existing record keeps its values because this
                    // overload only fills new records.
                    _ExtentMap.RegisterExpanded(item, parentItem, childItems.Count, index);
                    EnsureAccurateExtent(item, childItems, itemsSourcePropertyPath, isExpandedPropertyPath);
                }
            }
        }

        internal void EnsureAccurateExtent(AdvTreeNode parentNode, bool sendChangeNotification = true, int minCount = 1999, int minHierarchyLevel = 3)
        {
            // The flag is set and cleared directly, so it is false afterwards regardless of any
            // earlier SuspendLayout.
            _SuspendLayout = true;
            int count = 0;
            EnsureAccurateExtent(parentNode, minHierarchyLevel, minCount, ref count);
            _SuspendLayout = false;

            if (!sendChangeNotification)
                return;

            AdvTabularControlPanel panel = Panel as AdvTabularControlPanel;
            if (panel != null)
                panel.UpdateExtentHeight(_ExtentMap.GetFullExtent(null));
        }

        /// <summary>
        /// count is shared by reference through the whole recursion and counts every item visited.
        /// An expanded subtree is entered when its node's level is at most minHierarchyLevel or
        /// fewer than minCount items have been counted, so shallow levels are always measured while
        /// deeper ones stop once the budget is spent. Example: with the defaults, after 1999 items
        /// only nodes at level 3 or above are still descended into.
        /// </summary>
        private void EnsureAccurateExtent(AdvTreeNode parentNode, int minHierarchyLevel, int minCount, ref int count)
        {
            AdvTreeNode tempNode = null;

            ItemContainerManager manager = parentNode == null ? this : parentNode.ItemContainerManager;
            
            int indx;
            object item;
            AdvTreeNode node;
            using(AdvRowControl.BeginTemporaryConnectionSequence())
            {
                for (indx = 0; indx < manager.ItemCount; indx++)
                {
                	count++;
                	item = manager.ItemFromIndex(indx);
                	// An item that is a node is used directly; otherwise its realized container is
                	// used, or one temporary container reused for every unrealized item of this
                	// level and reconnected each time.
                	node = item as AdvTreeNode;
                	if(node == null)
                	{
                		node = (AdvTreeNode)manager.ContainerFromItem( item, false);
                		if(node == null)
                		{
                			if(tempNode == null)
                				tempNode = (AdvTreeNode)manager.HostContainer.GetContainerForItem( item);
                			tempNode.TemporaryConnect( _Tree, parentNode, item, true);
                			node = tempNode;
                		}
                	}
                	
                	if(node.IsExpanded && node.Items.HasItems)
                	{
                		if(node.HierarchyLevel <= minHierarchyLevel || count < minCount)
                		{
                			_ExtentMap.RegisterExpanded(node);
                			EnsureAccurateExtent(node, minHierarchyLevel, minCount, ref count);
                		}
                	}
                }
            }
        }

        private void UpdateLayout(double logicalVerticalOffset, double availableHeight, double availableHeightChange, bool isRecursive = false)
        {
            // Returns at once while suspended or while a pass is already running, unless this is
            // the recursive retry below.
            if (_SuspendLayout || (UpdatingLayout && !isRecursive))
                return;

            UpdatingLayout = true;

            int alternationIndex = 0;
            int alternationCount = _Tree.AlternationCount;

            double sumExtents = 0;            // Logical extent of all items
            double sumHeights = 0;            // Sum of all container heights
            double tvo = 0;                   // Transform vertical offset
            double visibleItemCount;
            double? vscrollChange = null;            

            // Force the offset to an integer
            int lastVisibleFlattennedIndex = (int)Math.Floor(logicalVerticalOffset);

            if (IsVirtualizing)
            {
                // On the first pass the panel has no children; with CalculateFullExtentOnLoad set,
                // extents are measured before any row is placed so the scroll range is right from
                // the start.
                if (Panel.Children.Count == 0 && _Tree.CalculateFullExtentOnLoad)
                {
                    EnsureAccurateExtent(null, false, 1999, 3);
                }
                // Scrolling up with an unchanged height virtualizes the rows that fall off the
                // bottom, using the previous pass's map before it is cleared.
                if (IsVirtualizing && lastVisibleFlattennedIndex < FirstVisibleTreeIndex && availableHeightChange == 0)
                {
                    VirtualizeTrailingContainers(lastVisibleFlattennedIndex);
                }
                _VisibleContainerToIndexMap.Clear();
                double remainingHeight = availableHeight;
                // The alternation index starts from the first visible row modulo the count, so it
                // follows the flat index rather than the scroll position: offset 7 with
                // AlternationCount 2 starts at 1.
                if (alternationCount > 1) // Value > 1 to alternate
                {
                    alternationIndex = lastVisibleFlattennedIndex % alternationCount;
                }
                visibleItemCount = UpdateLayoutRecure_Virtualizing(null, logicalVerticalOffset, ref remainingHeight, availableHeightChange, ref tvo, ref lastVisibleFlattennedIndex, alternationCount, ref alternationIndex);
                // When nothing was placed although scrolled and items exist, the pass is retried
                // once from offset 0; isRecursive both lets the retry past the running-pass guard
                // and prevents a second retry.
                if(visibleItemCount == 0 && logicalVerticalOffset > 0 && ItemCount > 0 && !isRecursive)
                {
                    UpdateLayout(0, availableHeight, availableHeightChange, true);
                    return;
                }
                sumExtents = _ExtentMap.GetFullExtent(null);

                // More than one pixel left unfilled means the rows ran out.
                // DetermineOffsetToFillRemainingHeight gives how many rows above would fill the
                // gap: if the height grew they count into the visible row count; otherwise, when
                // scrolled down, the difference becomes a scroll change.
                if (remainingHeight > 1)
                {
                    double logicalOffset = DetermineOffsetToFillRemainingHeight(remainingHeight, logicalVerticalOffset);
                    if (availableHeightChange > 0)
                        visibleItemCount += logicalOffset;
                    else if (logicalVerticalOffset > 0 && !Double.IsInfinity(logicalOffset))
                    {
                        vscrollChange = logicalVerticalOffset - logicalOffset;
                    }
                }

                CleanUpPostLayout();
            }
            else
            {
                // Every container is realized and placed; sumExtents and sumHeights accumulate the
                // row count and the pixel height of all rows.
                _VisibleContainerToIndexMap.Clear();
                int newItemCount = 0;
                double remainingHeight = availableHeight;
                double currentOffset = logicalVerticalOffset;
                visibleItemCount = UpdateLayoutRecure_NonVirtualizing(null, ref remainingHeight, ref currentOffset, ref tvo, ref sumExtents, ref lastVisibleFlattennedIndex, ref sumHeights, alternationCount, ref alternationIndex, ref newItemCount);
                // Without item scrolling the average row height converts pixels to rows. Example:
                // 100 rows totalling 2000 px give 20 px per row, so 400 px of height shows 20 rows
                // and an offset of 10 shifts the content by -200 px.
                if(!ScrollByItem)
                {
                    double itemPixelHeight = sumHeights/sumExtents;
                    visibleItemCount = availableHeight/itemPixelHeight;
                    if(logicalVerticalOffset > 0)
                        tvo = -logicalVerticalOffset*itemPixelHeight;
                }

            }

            // First visible row is the whole part of the offset; the last is one before the next
            // unused flat index.
            FirstVisibleTreeIndex = (int)Math.Floor(logicalVerticalOffset);
            LastVisibleTreeIndex = lastVisibleFlattennedIndex - 1;

            OnLayoutUpdated(visibleItemCount, sumExtents, tvo, vscrollChange, LayoutUnit.Logical);

            UpdatingLayout = false;
        }

        /// <summary>
        /// Starts at the first visible row, whose hidden fraction is counted first, then walks
        /// upward adding whole rows while they fit the remaining height, and finally adds the
        /// fraction of one more row. Example: offset 5.5, all rows 20 px, 50 px left: 0.5 row takes
        /// 10 px, one whole row takes 20 px, and 20/20 adds 1, giving 2.5, so the scroll change is
        /// 5.5 - 2.5 = 3.
        /// </summary>
        private double DetermineOffsetToFillRemainingHeight(double remainingHeight, double logicalVerticalOffset)
        {
            double scollOffset = 0;
            int flatIndex = FirstVisibleTreeIndex;

            double firstVisibleItemOffset = logicalVerticalOffset - Math.Floor(logicalVerticalOffset);
            AdvTreeNode containerFromIndex = GetNodeAtFlattenedIndex(flatIndex, true);
            if (containerFromIndex == null)
                return 0;
            double stackingHeight = containerFromIndex.StackingHeight;
            double lastItemHeight = firstVisibleItemOffset*stackingHeight;

            while (remainingHeight - lastItemHeight > 0 && (flatIndex = flatIndex - 1) >= 0)
            {
                scollOffset += firstVisibleItemOffset;
                remainingHeight -= lastItemHeight;
                containerFromIndex = GetNodeAtFlattenedIndex(flatIndex, true);
                if (containerFromIndex == null)
                    break;
                stackingHeight = lastItemHeight = containerFromIndex.StackingHeight;
                firstVisibleItemOffset = 1;
            }

            scollOffset += (remainingHeight/stackingHeight);
            return scollOffset;
        }

        /// <summary>
        /// Places the rows of one level and recurses into expanded children, returning the number
        /// of rows (fractional at the edges) it occupied. availableHeight, layoutVerticalOffset,
        /// the flat index and the alternation index are shared by reference with the calling level.
        /// </summary>
        private double UpdateLayoutRecure_Virtualizing(AdvTreeNode parentNode, double logicalVerticalOffset, ref double availableHeight, double availableHeightChange, ref double layoutVerticalOffset, ref int lastVisibleFlattennedIndex, int alternationCount, ref int alternationIndex, double stackingHeight = -1)
        {
            ItemContainerManager manager = parentNode == null ? this : parentNode.ItemContainerManager;

            int firstVisible = 0;

            // Force vertical offset to an integer, cache fraction 
            int floatingOffset = (int)Math.Floor(logicalVerticalOffset);
            double firstVisibleItemFraction = logicalVerticalOffset - floatingOffset;

            if (floatingOffset > 0)
            {
                // Skips whole items whose rows end above the offset. A leftover offset means the
                // top row lies inside the subtree of firstVisible, whose own row is then entirely
                // hidden, so one more row is added to the hidden fraction. Example: item A
                // spanning 4 rows and offset 2.25 leaves firstVisible 0, offset 2 and fraction
                // 1.25; A's row is consumed and its children get offset 1.25, so the top row is
                // A's second child, a quarter hidden.
                firstVisible = DetermineFirstVisibleIndex(parentNode, ref floatingOffset);

                if (floatingOffset > 0)
                    firstVisibleItemFraction += 1;
            }

            // Only when the height is unchanged: scrolling down virtualizes items now above
            // firstVisible; scrolling up virtualizes as many items from the bottom of the old
            // range, when that range spans at least availableHeight / stackingHeight items. At the
            // root stackingHeight is -1, so that ratio is negative and the second condition holds
            // for any non-empty range.
            if (availableHeightChange == 0)
            {
                if (firstVisible > manager.FirstVisibleIndex)
                {
                    VirtualizeRange(manager, manager.FirstVisibleIndex, firstVisible - 1, true);
                }
                else if (firstVisible < manager.FirstVisibleIndex && (manager.LastVisibleIndex - manager.FirstVisibleIndex) >= availableHeight / stackingHeight)
                {
                    VirtualizeRange(
                        manager,
                        manager.LastVisibleIndex - (manager.FirstVisibleIndex - firstVisible - 1),
                        manager.LastVisibleIndex, true);
                }
            }

            double sumContainerHeights = 0d;
            int index = firstVisible - 1;

            // Items keep being placed until the height is used up or the level has no more items;
            // items with collapsed Visibility are skipped and use no height.
            while (availableHeight > 0 && index < manager.ItemCount - 1)
            {
                index++;
                bool isNewlyRealized;
                AdvTreeNode child = GetContainer(manager, index, availableHeight, out isNewlyRealized);

                // Don't count child if it's visibiliy is collapsed
                if (child.Visibility == Visibility.Collapsed) continue;

                // A row inside the scrolled-off part (offset still positive) gets no flat index
                // and no alternation index.
                if (floatingOffset <= 0)
                {
                    _VisibleContainerToIndexMap[lastVisibleFlattennedIndex++] = child;
                    if (alternationCount > 1)
                    {
                        child.AlternationIndex = alternationIndex++;
                        if (alternationIndex >= alternationCount)
                            alternationIndex = 0;
                    }
                    else if (child.AlternationIndex > 0)
                        child.ClearValue(AdvRowControl.AlternationIndexProperty);
                }

                // Heights below one pixel count as one, so the divisions by stackingHeight below
                // never divide by zero.
                stackingHeight = Math.Max(child.StackingHeight, 1);

                // The hidden part of the top row shifts the content up by that share of its
                // height, gives that height back and removes it from the row count. A fraction
                // above 1 is consumed one row per step, the remainder passing to the next row or
                // to the children.
                if (firstVisibleItemFraction > 0)
                {
                    double fraction = Math.Min(1, firstVisibleItemFraction);
                    layoutVerticalOffset -= stackingHeight * fraction;
                    availableHeight += stackingHeight * fraction;
                    sumContainerHeights -= fraction;
                    firstVisibleItemFraction -= fraction;
                }

                sumContainerHeights++;
                availableHeight -= stackingHeight;
                // A row hanging past the bottom counts only its visible share: 10 px left and a 20
                // px row leave -10, so the row adds 1 - 0.5 = 0.5.
                if (availableHeight < 0)
                {
                    sumContainerHeights += availableHeight/stackingHeight;
                }

                // Children are only visited while height remains. Their offset is the residual
                // offset minus the parent's own row, plus any fraction not yet consumed.
                if (child.IsExpanded && child.CanHaveItems && availableHeight > 0)
                {
                    double childOffset = Math.Max(0, floatingOffset - 1) + firstVisibleItemFraction;
                    firstVisibleItemFraction = 0;

                    // Children continue the parent's alternation sequence unless the child sets
                    // its own AlternationCount, in which case its rows restart at index 0.
                    if (AdvTreeNode.AlternationCountProperty.IsUnsetValue(child))
                    {
                        sumContainerHeights += UpdateLayoutRecure_Virtualizing(child, childOffset, ref availableHeight,
                            availableHeightChange, ref layoutVerticalOffset, ref lastVisibleFlattennedIndex, alternationCount, ref alternationIndex, stackingHeight);
                    }
                    else
                    {
                        int childAlternationIndex = 0;
                        sumContainerHeights += UpdateLayoutRecure_Virtualizing(child, childOffset, ref availableHeight,
                            availableHeightChange, ref layoutVerticalOffset, ref lastVisibleFlattennedIndex,
                            child.AlternationCount, ref childAlternationIndex, stackingHeight);
                    }

                    // Only the first expanded item can begin partway through; after it, every
                    // later sibling starts at its top.
                    floatingOffset = 0;
                }
            }

            // The realized range of this level becomes the placed items; a level that placed
            // nothing has all its containers cleared.
            if (sumContainerHeights > 0)
            {
                manager.SetVisibleRange(firstVisible, index, true);
            }
            else
            {
                manager.Clear(false, false);
            }

            return sumContainerHeights;
        }

        /// <summary>
        /// Visits every item of every expanded level, realizing containers without virtualization.
        /// logicalVerticalOffset drops by one per row, so rows while it is 1 or more only move the
        /// content up, and the row holding the fractional part contributes only its visible share.
        /// </summary>
        private double UpdateLayoutRecure_NonVirtualizing(AdvTreeNode parentNode, ref double availableHeight,
                                                          ref double logicalVerticalOffset,
                                                          ref double layoutVerticalOffset, ref double extent,
                                                          ref int lastVisibleFlattennedIndex,
                                                          ref double sumContainerHeights, int alternationCount, ref int alternationIndex, ref int newItemCount)
        {
            ItemContainerManager manager = parentNode == null ? this : parentNode.ItemContainerManager;
            double visibleCount = 0;
            
            int index = -1;
            while (index < manager.ItemCount - 1)
            {                
                index++;
                bool newly;
                AdvTreeNode child = GetContainer(manager, index, 0, out newly);

                // Don't count child if it's visibiliy is collapsed
                if (child.Visibility == Visibility.Collapsed) continue;

                if (newly)
                    newItemCount++;

                // Only rows from the first visible one onward, while height remains, get a flat
                // index in the visible map.
                if(availableHeight > 0 && logicalVerticalOffset < 1d)
                    _VisibleContainerToIndexMap[lastVisibleFlattennedIndex++] = child;

                bool expanded = child.HasItems && child.IsExpanded;

                double childHeight = child.StackingHeight;
                extent += 1;
                sumContainerHeights += childHeight;

                if (logicalVerticalOffset > 0)
                {
                    if (logicalVerticalOffset >= 1)
                    {
                        layoutVerticalOffset -= childHeight;
                    }
                    else
                    {
                        // Example: offset 0.25 on a 20 px row moves the content up 5 px, counts
                        // 0.75 of a row and uses 15 px of height.
                        double itemFraction = 1.0d - logicalVerticalOffset;
                        layoutVerticalOffset -= logicalVerticalOffset*childHeight;
                        visibleCount += itemFraction;
                        availableHeight -= childHeight*itemFraction;
                    }
                }
                else if (availableHeight > 0)
                {
                    if (availableHeight > childHeight)
                    {
                        visibleCount += 1;
                    }
                    else
                    {
                        visibleCount += availableHeight/childHeight;
                    }
                    availableHeight -= childHeight;
                }
                logicalVerticalOffset -= 1;

                if (alternationCount > 1)
                {
                    child.AlternationIndex = alternationIndex++;
                    if (alternationIndex >= alternationCount)
                        alternationIndex = 0;
                }

                // After more than AsynchronousLoadingBatchSize new containers, this level's loop
                // stops and another pass is scheduled at Loaded priority, so realization spreads
                // over several dispatcher cycles; a size of 0 or less turns this off.
                if (newItemCount > AsynchronousLoadingBatchSize && AsynchronousLoadingBatchSize > 0)
                {
                    newItemCount = 0;
                    ScheduleUpdateLayout(DispatcherPriority.Loaded);
                    break;
                }

                if (expanded)
                {
                    // Expanded children are registered during the pass, which keeps the extent map
                    // current without a separate measurement.
                    _ExtentMap.RegisterExpanded(child);
                    if (AdvTreeNode.AlternationCountProperty.IsUnsetValue(child))
                    {
                        visibleCount += UpdateLayoutRecure_NonVirtualizing(child, ref availableHeight,
                            ref logicalVerticalOffset, ref layoutVerticalOffset, ref extent,
                            ref lastVisibleFlattennedIndex, ref sumContainerHeights, alternationCount, ref alternationIndex, ref newItemCount);
                    }
                    else
                    {
                        int childAlternationIndex = 0;
                        visibleCount += UpdateLayoutRecure_NonVirtualizing(child, ref availableHeight,
                            ref logicalVerticalOffset, ref layoutVerticalOffset, ref extent,
                            ref lastVisibleFlattennedIndex, ref sumContainerHeights, child.AlternationCount, ref childAlternationIndex, ref newItemCount);
                    }
                }
            }
            // Marks items 0 through the last visited index as this level's realized range, without
            // virtualization.
            manager.SetVisibleRange(0, index, false);

            return visibleCount;
        }

        /// <summary>
        /// Adds up each item's rows (one plus its full extent) until reaching the item whose span
        /// contains the offset, then reduces offset to the position within that span, 0 being the
        /// item's own row. Example: extents 2 and 0 with offset 3 return 1 and offset 0. When the
        /// offset lies past every item, the item count is returned and offset stays unchanged.
        /// </summary>
        private int DetermineFirstVisibleIndex(AdvTreeNode parentNode, ref int offset)
        {
            int itemIndex = 0;
            ItemContainerManager manager = parentNode == null ? this : parentNode.ItemContainerManager;

            int floatingOffset = 0;
            int count = manager.ItemCount;
            for (int index = 0; index < count; index++)
            {
                object item = manager.ItemFromIndex(index);

                int fullExtentOfItem = _ExtentMap.GetFullExtent(item) + 1;
                if (floatingOffset + fullExtentOfItem > offset)
                {
                    offset -= floatingOffset;
                    break;
                }

                itemIndex++;
                floatingOffset += fullExtentOfItem;
            }

            return itemIndex;
        }

        private AdvTreeNode GetContainer(ItemContainerManager containerManager, int itemIndex, double availableHeight, out bool newlyGenerated)
        {
            // Order of sources: a realized container (created here only when not virtualizing),
            // then the manager's own virtualized container for this index, then one from the
            // shared cache, and finally a new container.
            AdvTreeNode child = (AdvTreeNode)containerManager.ContainerFromIndex(itemIndex, !IsVirtualizing, out newlyGenerated);
            if (child != null) return child;

            // A node that is its own item is realized as itself, never recycled for another item:
            // it leaves the place where it was parked first.
            AdvTreeNode ownItem = containerManager.ItemFromIndex(itemIndex) as AdvTreeNode;
            if (ownItem != null)
                containerManager.FreeVirtualizedContainer(ownItem);
            else
            {
                child = (AdvTreeNode)containerManager.RecycleVirtualizedContainer(itemIndex);
                if (child == null)
                    child = GetRecycledContainer(containerManager, itemIndex, availableHeight);
            }
            if (child == null)
                child = (AdvTreeNode)containerManager.ContainerFromIndex(itemIndex, true);

            // Whatever container is used leaves the shared cache, so it cannot be handed out a
            // second time.
            if (child != null && _VirtualizedNodeCache.Contains(child))
            {
                _VirtualizedNodeCache.Remove(child);
            }

            return child;
        }

        /// <summary>
        /// Picks the cached node whose child manager already holds a container count close to what
        /// the item may need, so fewer child containers must be created or dropped. numNeeded is
        /// the item's extent capped at availableHeight divided by 18.
        /// </summary>
        private AdvTreeNode GetRecycledContainer(ItemContainerManager containerManager, int itemIndex, double availableHeight)
        {
            AdvTreeNode match = null;
            object item = containerManager.ItemFromIndex(itemIndex);
            int itemExtent = _ExtentMap.GetFullExtent(item);

            AdvTreeNode[] virtualizedNodes = _VirtualizedNodeCache.ToArray();
            foreach (AdvTreeNode node in virtualizedNodes)
            {
                int numNeeded = (int)Math.Min(itemExtent, availableHeight / 18);
                // The first cached node seeds the choice; later ones replace it if they have
                // enough containers and fewer than the current choice, or if the current choice
                // has too few, or if they have too few but are closer to numNeeded. An exact count
                // ends the search.
                if (match == null)
                {
                    match = node;
                }
                else if (node.ItemContainerManager.NumContainersInPanel >= numNeeded)
                {
                    if (node.ItemContainerManager.NumContainersInPanel < match.ItemContainerManager.NumContainersInPanel ||
                        match.ItemContainerManager.NumContainersInPanel < numNeeded)
                    {
                        match = node;
                    }
                }
                else if ((numNeeded - node.ItemContainerManager.NumContainersInPanel) < Math.Abs(numNeeded - match.ItemContainerManager.NumContainersInPanel))
                {
                    match = node;
                }

                if (match.ItemContainerManager.NumContainersInPanel == numNeeded)
                    break;
            }

            if (match == null) return null;

            // The chosen node leaves the cache; if it is still connected under another manager,
            // that manager frees it before this manager recycles it into itemIndex.
            _VirtualizedNodeCache.Remove(match);
            if(match.IsConnected)
            {
                var matchManager = GetHostingContainerManager(match);
                if (matchManager != containerManager)
                {
                    matchManager.FreeVirtualizedContainer(match);
                }
            }            
            containerManager.RecycleContainer(match, itemIndex);

            return match;
        }

        private static void ClearContainerChildren(AdvTreeNode container)
        {
            container.ItemContainerManager.Clear(false, false);
        }

        /// <summary>
        /// Walks the previous pass's flat indexes from the bottom and stops at the old last index
        /// minus the scroll distance plus one; every row below that is virtualized. Example: old
        /// rows 10 to 30 and a new first row of 7 give 28, so rows 29 and 30 go. Consecutive rows
        /// with the same host are gathered into one index range and virtualized together;
        /// disconnected rows are only dropped from the map.
        /// </summary>
        private void VirtualizeTrailingContainers(int newFirstVisibleIndex)
        {
            IItemsHost hostContainer = null;
            int start = 0, end = 0;

            foreach (int flatIndex in _VisibleContainerToIndexMap.Keys.OrderByDescending(i => i).ToList())
            {
                if (flatIndex <= LastVisibleTreeIndex - (FirstVisibleTreeIndex - newFirstVisibleIndex) + 1)
                    break;

                var node = _VisibleContainerToIndexMap[flatIndex];
                if (node.IsConnected)
                {
                    IItemsHost parent = node.ParentNode;
                    if (parent == null)
                    {
                        parent = node.ParentTree;
                    }

                    if (parent != hostContainer)
                    {
                        if (hostContainer != null)
                        {
                        	VirtualizeRange(hostContainer.ItemContainerManager, start, end, true);
                        }
                        hostContainer = parent;
                        start = end = hostContainer.ItemContainerManager.IndexFromContainer(node);
                        continue;
                    }

                    // Iteration runs from the bottom, so each further row of the same host lowers
                    // start while end stays at the first row met.
                    start = hostContainer.ItemContainerManager.IndexFromContainer(node);
                }
                else
                {
                    _VisibleContainerToIndexMap.Remove(flatIndex);
                }
            }

            if (hostContainer != null)
            {
                VirtualizeRange(hostContainer.ItemContainerManager, start, end, true);
            }
        }

        private static void VirtualizeRange(ItemContainerManager parentManager, int start, int end, bool keepAlive)
        {
            // Indexes are clamped to the last item; an empty manager makes start negative and
            // nothing is virtualized. Only realized containers are passed on.
            if (start > parentManager.ItemCount - 1)
                start = parentManager.ItemCount - 1;
            if (end > parentManager.ItemCount - 1)
                end = parentManager.ItemCount - 1;
            if (start < 0) return;

            for (int index = start; index <= end; index++)
            {
                AdvTreeNode child = parentManager.ContainerFromIndex(index, false) as AdvTreeNode;
                if(child != null)
                    VirtualizeContainer(parentManager, child, keepAlive, index);
            }
        }

        private static void VirtualizeContainer(ItemContainerManager containerManager, AdvTreeNode container, bool keepAlive, int index = -1)
        {
            containerManager.VirtualizeContainer(container, index, keepAlive);
        }

        /// <summary>
        /// Caches removed or virtualized child nodes.
        /// </summary>
        private void CacheVirtualizedContainer(AdvTreeNode container)
        {
            // Duplicates are never added, and new entries go to the end of the list.
            if (_VirtualizedNodeCache.Contains(container) == false)
                _VirtualizedNodeCache.Add(container);
        }

        private void CleanUpPostLayout()
        {
            // Entries beyond VirtualizedNodeCacheSize are removed from the front, so the most
            // recently cached nodes are the ones kept. A removed node still in a panel is freed by its
            // hosting manager, or removed from the panel directly when it has no manager or the
            // manager declines.
            while (_VirtualizedNodeCache.Count > 0 && _VirtualizedNodeCache.Count > VirtualizedNodeCacheSize)
            {
                AdvTreeNode child = _VirtualizedNodeCache[0];
                if (child.Parent != null)
                {
                    ItemContainerManager manager = GetHostingContainerManager(child);
                    if (manager == null || manager.FreeVirtualizedContainer(child) == false)
                        ((System.Windows.Controls.Panel)child.Parent).Children.Remove(child);
                }
                _VirtualizedNodeCache.RemoveAt(0);
            }
        }

        private ItemContainerManager GetHostingContainerManager(AdvTreeNode container)
        {
            // Disconnected containers have no hosting manager; root-level nodes are hosted by this
            // manager.
            if (container.IsConnected == false)
                return null;
            return container.ParentNode == null ? this : container.ParentNode.ItemContainerManager;
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Represents a hierarchical and flattened map of
        /// all expanded nodes in a hierarchical tree structure.
        /// </summary>
        private class HierarchicalExtentMap
        {
            #region Internal Constructors

            /// <summary>
            /// The root record is not keyed by any item; its child count starts from the root
            /// manager's current item count.
            /// </summary>
            public HierarchicalExtentMap(AdvTreeItemContainerManager rootContainerManager)
            {
                _RootContainerManager = rootContainerManager;
                _ExpandedNodes.GetRootRecord().ChildCount = _RootContainerManager.ItemCount;
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Returns whether the specified item is expanded or has ever been expanded.
            /// </summary>
            public bool IsExpanded(object item)
            {
                // A record kept only because a collapsed node still has expanded children counts
                // as not expanded.
                ExpandedNodeRecord childInfo = _ExpandedNodes.GetRecordIfExists(item);
                return childInfo != null && childInfo.IsCollapsedWithExpandedChildren == false;
            }

            public IEnumerable<int> GetExpandedNodeIndexes(AdvTreeNode parent = null)
            {
                // Indexes come from the children's IndexInParent, which is -1 for a child that is
                // filtered out.
                ExpandedNodeRecord record = parent != null ? _ExpandedNodes.GetRecordIfExists(parent.Item) : _ExpandedNodes.GetRootRecord();
                if (record == null || record.HasExpandedChildNodes == false)
                    return Enumerable.Empty<int>();
                return record.ExpandedChildNodes.Select(e => e.IndexInParent);
            }

            /// <summary>
            /// Registers a mapped expanded node by a non-virtualizing layout.
            /// </summary>
            public void RegisterExpanded(object item, object parentItem, int childCount, int indexInParent)
            {
                // Used by the data-driven measurement; an existing record is left untouched, so
                // the first registration's counts and index stay. A parent item without a record
                // leaves the new record without a parent.
                bool newlyCreated;
                ExpandedNodeRecord childInfo = _ExpandedNodes.GetOrCreateRecord(item, out newlyCreated);
                if (newlyCreated == false)
                    return;

                childInfo.ChildCount = childCount;
                childInfo.IndexInParent = indexInParent;
                childInfo.Parent = parentItem != null ? _ExpandedNodes.GetRecordIfExists(parentItem) : _ExpandedNodes.GetRootRecord();
            }

            public void RegisterExpanded(AdvTreeNode node)
            {
                bool newlyCreated;
                // Creates the record if needed and always refreshes it from the live node.
                ExpandedNodeRecord childInfo = _ExpandedNodes.GetOrCreateRecord(node.Item, out newlyCreated);
                EnsureValidRecord(childInfo, node);
            }

            /// <summary>
            /// Registers a mapped collapsed node by a virtualizing layout.
            /// </summary>
            public void RegisterCollapsed(AdvTreeNode node, bool deep)
            {
                ExpandedNodeRecord record = _ExpandedNodes.GetRecordIfExists(node.Item);
                if (record == null)
                    return;
                // With deep false, a record that still has expanded children is only flagged, so
                // those children come back on re-expansion.
                RegisterNodeCollapsed(record, deep);
            }

            /// <summary>
            /// Occurs when a collection item is removed.
            /// </summary>
            public void RegisterItemRemoved(AdvTreeNode parentNode)
            {
                ItemContainerManager manager;
                ExpandedNodeRecord parentRecord;
                if (GetRecordIfExists(parentNode, out parentRecord, out manager) == false)
                    return;
                // A parent that has no record contributes no extent, so nothing needs updating;
                // otherwise the record is refreshed, which also drops records of children no
                // longer among its items.
                EnsureValidRecord(parentRecord, parentNode);
            }

            /// <summary>
            /// Occurs when a new collection item is added.
            /// </summary>
            public void RegisterItemAdded(AdvTreeNode parentNode)
            {
                ItemContainerManager manager;
                ExpandedNodeRecord parentRecord;
                if (GetRecordIfExists(parentNode, out parentRecord, out manager) == false)
                    return;
                // Adding an item changes how many child rows the parent contributes and may shift
                // the positions of expanded children.
                RegisterItemsReset(parentNode);
            }

            public void RegisterItemMoved(AdvTreeNode parentNode)
            {
                ItemContainerManager manager;
                ExpandedNodeRecord parentRecord;
                if (GetRecordIfExists(parentNode, out parentRecord, out manager) == false)
                    return;
                // Without expanded children a move changes no row count, so there is nothing to
                // refresh.
                if (parentRecord.HasExpandedChildNodes == false)
                    return;
                EnsureValidRecord(parentRecord, parentNode);
            }

            public void RegisterItemsReset(AdvTreeNode node)
            {
                ItemContainerManager manager;
                ExpandedNodeRecord record;
                if (GetRecordIfExists(node, out record, out manager) == false)
                    return;

                // The child count is refreshed first. Each expanded child's index is then looked
                // up again: present in the view sets its index; present only in the underlying
                // collection marks it filtered out with index -1 and extent 0; gone removes the
                // record and its descendants. The loop runs backwards because removal shrinks the
                // list.
                record.ChildCount = manager.ItemCount;
                if (record.HasExpandedChildNodes == false)
                    return;

                // If we've added/removed an item we need to
                // update all of our expanded child indexes.
                for (int i = record.ExpandedChildNodes.Count - 1; i >= 0; i--)
                {
                    var child = record.ExpandedChildNodes[i];
                    int hashCode;
                    object childItem = _ExpandedNodes.KeyFromValue(child, out hashCode);
                    if (childItem != null)
                    {
                        int index = manager.IndexFromItem(childItem);
                        if (index >= 0)
                        {
                            child.IndexInParent = index;
                            child.IsFilteredOut = false;
                        }
                        else if (manager.UnderlyingCollectionContains(childItem))
                        {
                            child.IndexInParent = -1;
                            child.IsFilteredOut = true;
                        }
                        else
                            RemoveRecord(child);
                    }
                }
            }

            /// <summary>
            /// Calculates the extent of the specified node.
            /// </summary>
            public int GetFullExtent(AdvTreeNode node = null)
            {
                // A null node means the root record; a node without a record contributes 0.
                var nodeInfo = GetRecordIfExists(node);
                if (nodeInfo == null) return 0;
                return nodeInfo.CalculateFullExtent();
            }

            public int GetFullExtent(object item)
            {
                ExpandedNodeRecord childInfo = item == null ? _ExpandedNodes.GetRootRecord() : _ExpandedNodes.GetRecordIfExists(item);
                if (childInfo == null) return 0;
                return childInfo.CalculateFullExtent();
            }

            public int GetFullExtentToChild(AdvTreeNode parentNode, int childIndex)
            {
                // Rows before the child at childIndex: one for each earlier sibling plus the full
                // extents of expanded earlier siblings. Example: childIndex 3 with the sibling at
                // index 1 spanning 4 rows gives 7.
                int offset = childIndex;
                ExpandedNodeRecord record = GetRecordIfExists(parentNode);
                if(record != null && record.HasExpandedChildNodes)
                {
                    offset += record.ExpandedChildNodes.Where(r => r.IndexInParent < childIndex).Sum(r => r.CalculateFullExtent());
                }

                return offset;
            }

            #endregion

            #region Private Methods

            private ExpandedNodeRecord GetRecordIfExists(AdvTreeNode node)
            {
                if (node != null) return _ExpandedNodes.GetRecordIfExists(node.Item);
                return _ExpandedNodes.GetRootRecord();
            }

            private bool GetRecordIfExists(AdvTreeNode node, out ExpandedNodeRecord record, out ItemContainerManager manager)
            {
                // A null node stands for the root, which always has a record and is served by the
                // root manager.
                if(node == null)
                {
                    manager = _RootContainerManager;
                    record = _ExpandedNodes.GetRootRecord();
                    return true;
                }

                manager = node.ItemContainerManager;
                return (record = _ExpandedNodes.GetRecordIfExists(node.Item)) != null;
            }

            /// <summary>
            /// Descendants are removed first, then the record is unlinked from its parent and from
            /// the dictionary; the root record is never removed, so Parent is non-null here.
            /// </summary>
            private void RemoveRecord(ExpandedNodeRecord record)
            {
                if (record.HasExpandedChildNodes)
                {
                    for (int i = record.ExpandedChildNodes.Count - 1; i >= 0; i--)
                    {
                        RemoveRecord(record.ExpandedChildNodes[i]);
                    }
                    record.ExpandedChildNodes.Clear();
                }
                record.Parent.ExpandedChildNodes.Remove(record);
                record.Parent = null;
                _ExpandedNodes.Remove(record);
            }

            /// <summary>
            /// Refreshes one record from its node: child count, collapsed flag, index and filter
            /// state in the parent's manager, parent link (creating and validating missing ancestor
            /// records), membership in the parent's list, and records of expanded children that are
            /// no longer among the node's items.
            /// </summary>
            private void EnsureValidRecord(ExpandedNodeRecord record, AdvTreeNode node)
            {
                if (node == null)
                {
                    RegisterItemsReset(null);
                    return;
                }

                if(node.ItemContainerManager != null)
                    record.ChildCount = node.ItemContainerManager.ItemCount;
                // A collapsed node that still has expanded children is flagged
                // so that its children are not counted in the extent.
                record.IsCollapsedWithExpandedChildren = node.IsExpanded == false && record.HasExpandedChildNodes;

                ItemContainerManager manager = node.ParentNode != null
                                                   ? node.ParentNode.ItemContainerManager
                                                   : _RootContainerManager;
                if (manager == null) return;

                record.IndexInParent = manager.IndexFromItem(node.Item);
                // A negative index means either filtered out of the view, when the underlying
                // collection still has the item, or no longer present.
                record.IsFilteredOut = record.IndexInParent < 0 && manager.UnderlyingCollectionContains(node.Item);                
                
                bool newlyCreated;
                if(record.Parent == null)
                {
                    if(node.ParentNode != null)
                    {
                        record.Parent = _ExpandedNodes.GetOrCreateRecord(node.ParentNode.Item, out newlyCreated);
                        if(newlyCreated)
                            EnsureValidRecord(record.Parent, node.ParentNode);
                    }
                    else
                        record.Parent = _ExpandedNodes.GetRootRecord();
                }
                
                if(record.Parent.ExpandedChildNodes.Contains(record) == false)
                    record.Parent.ExpandedChildNodes.Add(record);

                if (record.HasExpandedChildNodes == false) return;

                foreach (ExpandedNodeRecord childRecord in record.ExpandedChildNodes.ToArray())
                {
                    int hashCode;
                    // When KeyFromValue yields no item, the child is looked up among the node's
                    // items by the hash code it reported.
                    object child = _ExpandedNodes.KeyFromValue(childRecord, out hashCode) ??
                                      node.Items.Cast<object>().FirstOrDefault(o => o.GetHashCode() == hashCode);

                    // The assignment in the condition updates the child's IndexInParent as a side
                    // effect before the test.
                    if (child != null && (childRecord.IndexInParent = node.Items.IndexOf(child)) >= 0) continue;

                    // The item is no longer a child of its parent, remove it.
                    RemoveRecord(childRecord);
                }
            }

            private void RegisterNodeCollapsed(ExpandedNodeRecord expandedNodeRecord, bool deep)
            {
                // A deep collapse, or a record with no expanded children, removes it; otherwise it
                // is only flagged so its children are kept.
                if(deep || expandedNodeRecord.HasExpandedChildNodes == false)
                {
                    RemoveRecord(expandedNodeRecord);
                }
                else
                {
                    expandedNodeRecord.IsCollapsedWithExpandedChildren = true;
                }
            }
            #endregion

            #region Private Fields
    
            private readonly AdvTreeItemContainerManager _RootContainerManager;
            private readonly ExpandedNodeRecordCollection _ExpandedNodes = new ExpandedNodeRecordCollection();

            #endregion

            /// <summary>
            /// Records are keyed by data item; the root record is held separately and is not part
            /// of the dictionary.
            /// </summary>
            private class ExpandedNodeRecordCollection : WeakKeyDictionary<object, ExpandedNodeRecord>
            {
                #region Constructors

                public ExpandedNodeRecordCollection()
                    : base(true)
                {
                }

                #endregion

                #region Properties

                public ExpandedNodeRecord GetRootRecord()
                {
                    return _RootRecord;
                }

                #endregion

                #region Public Methods

                public ExpandedNodeRecord GetRecordIfExists(object item)
                {
                    ExpandedNodeRecord record;
                    if (TryGetValue(item, out record) == false)
                        return null;
                    return record;
                }

                public ExpandedNodeRecord GetOrCreateRecord(object item, out bool newlyCreated)
                {
                    ExpandedNodeRecord record;
                    newlyCreated = TryGetValue(item, out record) == false;
                    if (newlyCreated == false)
                        return record;
                    // The new record is stored under the item and returned in one step.
                    return this[item] = new ExpandedNodeRecord();
                }

                #endregion

                #region Private Fields

                private readonly ExpandedNodeRecord _RootRecord = new ExpandedNodeRecord();

                #endregion
            }

            private class ExpandedNodeRecord
            {
                #region Properties

                public ExpandedNodeRecord Parent
                {
                    get { return _Parent; }
                    // Setting a parent also adds this record to the parent's list; clearing it
                    // does not remove the entry, which RemoveRecord does first.
                    set
                    {
                        _Parent = value;
                        if (_Parent == null)
                            return;
                        if (_Parent.ExpandedChildNodes.Contains(this) == false)
                            _Parent.ExpandedChildNodes.Add(this);
                    }
                }

                public bool HasExpandedChildNodes
                {
                    // Checks the backing field, so asking does not allocate the list.
                    get { return _ExpandedChildNodes != null && _ExpandedChildNodes.Count > 0; }
                }

                public List<ExpandedNodeRecord> ExpandedChildNodes
                {
                    // Created on first access.
                    get { return _ExpandedChildNodes ?? (_ExpandedChildNodes = new List<ExpandedNodeRecord>()); }
                }

                #endregion

                #region Public Members

                /// <summary>
                /// Rows below this record: ChildCount plus the recursive extents of expanded
                /// children, or 0 when collapsed-flagged or filtered out. Example: 5 children, one
                /// expanded with 3 rows and one collapsed-flagged, give 8.
                /// </summary>
                public int CalculateFullExtent()
                {
                    if (IsCollapsedWithExpandedChildren || IsFilteredOut)
                        return 0;

                    int extent = ChildCount;

                    if (HasExpandedChildNodes == false)
                        return extent;

                    foreach (ExpandedNodeRecord childRecord in ExpandedChildNodes)
                    {
                        extent += childRecord.CalculateFullExtent();
                    }

                    return extent;
                }

                #endregion

                #region Members

                /// <summary>
                /// ChildCount is the number of items in the node's child manager; IndexInParent
                /// stays -1 until set or when filtered out.
                /// </summary>
                public int ChildCount;
                public int IndexInParent = -1;
                public bool IsCollapsedWithExpandedChildren;
                public bool IsFilteredOut;

                #endregion

                #region Private Fields
                private ExpandedNodeRecord _Parent;
                private List<ExpandedNodeRecord> _ExpandedChildNodes;

                #endregion
            }
        }
        #endregion

        /// <summary>
        /// Per-item values such as IsChecked, kept while containers are recycled between items.
        /// </summary>
        private readonly StoredContainerValues _StoredValues = new StoredContainerValues();
        /// <summary>
        /// Recently virtualized nodes available for reuse, in the order they were added.
        /// </summary>
        private readonly List<AdvTreeNode> _VirtualizedNodeCache = new List<AdvTreeNode>();
        /// <summary>
        /// Flat row index to node for the rows placed by the last layout pass; cleared at the start
        /// of each pass.
        /// </summary>
        private readonly Dictionary<int, AdvTreeNode> _VisibleContainerToIndexMap = new Dictionary<int, AdvTreeNode>();
        private readonly AdvTree _Tree;
        private readonly HierarchicalExtentMap _ExtentMap;
        /// <summary>
        /// Checked by the private UpdateLayout; set by SuspendLayout and the extent measurement.
        /// </summary>
        private bool _SuspendLayout;
    }
}
