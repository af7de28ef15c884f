using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides drop handling capabilities for AdvTree. Data is dropped before or after a node in
    /// its parent's items, or into a node's own items.
    /// </summary>
    public class AdvTreeDropHandler : DropHandler
    {
        #region Private Variables

        /// <summary>
        /// Cached result of the last hit test, keyed by mouse position.
        /// </summary>
        private DropData _CurrentDropData;
        private AutoScrollHelper _AutoScrollHelper;

        #endregion

        #region Internal Properties

        /// <summary>
        /// The tree on which the drop parameters are based.
        /// </summary>
        protected AdvTree Tree { get { return (AdvTree)DropTarget; } }

        #endregion

        #region Drop Handler Overrides

        /// <summary>
        /// Stops auto scrolling after the drag operation has completed.
        /// </summary>
        protected override void OnDragComplete()
        {
            if (_AutoScrollHelper != null && _AutoScrollHelper.IsScrolling)
                _AutoScrollHelper.Stop();
            base.OnDragComplete();
        }

        /// <summary>
        /// Indicates if the drop data can be dropped at the mouse position.
        /// </summary>
        protected internal override bool CanDrop(Point mousePosition)
        {
            if (Data == null)
                return false;

            var host = Tree.ItemsHost;
            if (host != null)
            {
                var pt = Tree.TranslatePoint(mousePosition, host);
                if (pt.Y < 0 || pt.Y > host.ActualHeight)
                    return false;
            }

            var dropData = GetDropData(mousePosition);
            bool dragMove = DropTarget == ActiveDragHandler.DragSource;

            foreach (object item in GetDataList())
            {
                if (item == null)
                    continue;
                if (!CanDestinationAcceptData(dropData.TargetItems, item))
                    return false;
                // A node cannot be dropped into itself or into one of its descendants.
                if (dragMove && IsInTargetPath(dropData, item))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Handles the actual drop.
        /// </summary>
        protected override void DoDrop(Point mousePosition)
        {
            IList<object> list = GetDataList();
            if (list.Count == 0)
                return;

            var dropData = GetDropData(mousePosition);
            var items = dropData.TargetItems;
            int insertAt = dropData.InsertIndex;

            if (DropTarget == ActiveDragHandler.DragSource)
            {
                foreach (object o in list)
                {
                    int previousIndex = items.IndexOf(o);
                    if (previousIndex >= 0)
                    {
                        // Removing the item first shifts the items after it back by one.
                        if (previousIndex < insertAt)
                            --insertAt;
                        items.Move(o, insertAt);
                    }
                    else
                    {
                        // The item moves from another parent, so it leaves that parent's items
                        // first; the tree's Remove would move the active node and the selection.
                        var node = Tree.ContainerFromItem(o, false) as AdvTreeNode;
                        var oldItems = node == null ? null : node.ParentNode != null ? node.ParentNode.Items : Tree.Items;
                        if (oldItems != null && oldItems.CanRemove)
                            oldItems.Remove(o);
                        Detach(o);
                        items.Insert(insertAt, o);
                    }
                    ++insertAt;
                }
            }
            else
            {
                foreach (object o in list)
                {
                    Detach(o);
                    items.Insert(insertAt++, o);
                }
            }

            if (dropData.InsertMode == InsertionAdornerMode.InsertInto && dropData.ReferenceNode != null)
                dropData.ReferenceNode.IsExpanded = true;
        }

        /// <summary>
        /// Handles scrolling of the tree while dragging near its edges.
        /// </summary>
        protected override bool DoScroll(Point mousePosition)
        {
            var scrollHost = Tree.ScrollViewer;

            if (scrollHost == null)
                return false;

            if (_AutoScrollHelper == null)
                _AutoScrollHelper = new AutoScrollHelper(scrollHost, Orientation.Vertical);

            var dropData = GetDropData(mousePosition);
            double height = dropData.ReferenceNode != null ? dropData.ReferenceNode.StackingHeight : 0d;
            var pt = Tree.TranslatePoint(mousePosition, scrollHost);
            return _AutoScrollHelper.DoScroll(pt, height);
        }

        /// <summary>
        /// Creates the drop adorner; an insertion line or box unless a custom adorner template is set.
        /// </summary>
        protected override IDragDropAdorner CreateAdorner()
        {
            var adorner = base.CreateAdorner();

            if (adorner == null)
                adorner = new InsertionAdorner(DropTarget, Orientation.Vertical);

            return adorner;
        }

        /// <summary>
        /// Updates the drawing position of the drop adorner.
        /// </summary>
        protected override void UpdateAdorner(Point mousePosition)
        {
            var dropData = GetDropData(mousePosition);

            if (dropData.ReferenceNode == null || Tree.ItemsHost == null)
            {
                RemoveAdorner();
                return;
            }

            // The marker is hidden when its position is outside the items host.
            var pt = Tree.TranslatePoint(dropData.AdornerPosition, Tree.ItemsHost);
            if (pt.Y < 0 || pt.Y > Tree.ItemsHost.ActualHeight)
            {
                RemoveAdorner();
                return;
            }

            var adorner = DropAdorner as InsertionAdorner;
            if (adorner == null)
            {
                if (DropAdorner != null)
                    DropAdorner.SetPosition(dropData.AdornerPosition);
                return;
            }

            AdvTreeNode node = dropData.ReferenceNode;
            if (dropData.InsertMode == InsertionAdornerMode.InsertInto)
            {
                adorner.Mode = InsertionAdornerMode.InsertInto;
                adorner.Width = node.ActualWidth;
                adorner.Height = node.StackingHeight;
            }
            else
            {
                // Before and after are both drawn as a line; the position tells them apart.
                adorner.Mode = InsertionAdornerMode.InsertBefore;
                adorner.LineCapPosition = InsertionAdornerLineCapPosition.Both;
                adorner.Width = node.ActualWidth;
            }
            adorner.SetPosition(dropData.AdornerPosition);
        }

        #endregion

        #region DropData Retrieval

        /// <summary>
        /// Gets the drop data for the mouse position, calculating it only once per position.
        /// </summary>
        protected DropData GetDropData(Point mousePosition)
        {
            if (_CurrentDropData != null && _CurrentDropData.MousePosition == mousePosition && (_AutoScrollHelper == null || !_AutoScrollHelper.IsScrolling))
                return _CurrentDropData;

            _CurrentDropData = CalculateDropData(mousePosition);
            return _CurrentDropData;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Takes a node that is its own item out of the panel that still holds it (the source tree
        /// realized it, or parked it when its old parent's items dropped it), so that the items it
        /// is inserted into can make it their logical child.
        /// </summary>
        private static void Detach(object item)
        {
            var node = item as AdvTreeNode;
            var panel = node != null ? node.Parent as Panel : null;
            if (panel != null)
                panel.Children.Remove(node);
        }

        private IList<object> GetDataList()
        {
            object data = Data;
            if (data == null)
                return new List<object>();
            if (data.GetType().IsEnumerable())
                return ((IEnumerable)data).Cast<object>().ToList();
            return new List<object> { data };
        }

        /// <summary>
        /// Determines if a destination collection can accept the type of the data.
        /// </summary>
        private static bool CanDestinationAcceptData(ItemsCollection destinationCollection, object data)
        {
            if (destinationCollection == null || destinationCollection.SourceCollection == null)
                return false;

            var destinationType = destinationCollection.SourceCollection.GetType();
            if (!destinationType.IsList())
                return false;

            return destinationType.GetCollectionMemberType().IsInstanceOfType(data);
        }

        /// <summary>
        /// Tells whether the item is the node dropped into, or one of the nodes above the drop position.
        /// </summary>
        private static bool IsInTargetPath(DropData dropData, object item)
        {
            AdvTreeNode node = dropData.ReferenceNode;
            if (node != null && dropData.InsertMode != InsertionAdornerMode.InsertInto)
                node = node.ParentNode;
            for (; node != null; node = node.ParentNode)
            {
                if (Equals(node.Item, item))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Calculates the drop data for the given mouse position: the upper quarter of a node's row
        /// inserts before it, the lower quarter after it, and the middle into its items.
        /// </summary>
        private DropData CalculateDropData(Point mousePosition)
        {
            var tree = Tree;
            var dropData = new DropData { MousePosition = mousePosition };

            dropData.ReferenceNode = new HitTestHelper<AdvTreeNode>().FindOne(tree, mousePosition);

            if (dropData.ReferenceNode == null)
            {
                // Below the last node the data goes to the end of the tree's items, after the
                // last root node.
                var manager = tree.ItemContainerManager;
                if (manager.ItemCount > 0)
                    dropData.ReferenceNode = manager.ContainerFromIndex(manager.ItemCount - 1, false) as AdvTreeNode;
                dropData.InsertMode = InsertionAdornerMode.InsertAfter;
                dropData.TargetItems = tree.Items;
                dropData.InsertIndex = tree.Items.Count;
                if (dropData.ReferenceNode != null)
                    dropData.AdornerPosition = GetNodePosition(dropData.ReferenceNode, true);
                return dropData;
            }

            AdvTreeNode node = dropData.ReferenceNode;
            double rowHeight = node.StackingHeight;
            Point pt = tree.TranslatePoint(mousePosition, node);
            ItemsCollection parentItems = node.ParentNode != null ? node.ParentNode.Items : tree.Items;

            if (pt.Y < rowHeight / 4)
            {
                dropData.InsertMode = InsertionAdornerMode.InsertBefore;
                dropData.TargetItems = parentItems;
                dropData.InsertIndex = parentItems.IndexOf(node.Item);
                dropData.AdornerPosition = GetNodePosition(node, false);
            }
            else if (pt.Y > rowHeight * 3 / 4)
            {
                dropData.InsertMode = InsertionAdornerMode.InsertAfter;
                dropData.TargetItems = parentItems;
                dropData.InsertIndex = parentItems.IndexOf(node.Item) + 1;
                dropData.AdornerPosition = GetNodePosition(node, true);
            }
            else
            {
                dropData.InsertMode = InsertionAdornerMode.InsertInto;
                dropData.TargetItems = node.Items;
                dropData.InsertIndex = node.Items.Count;
                dropData.AdornerPosition = GetNodePosition(node, false);
            }

            return dropData;
        }

        /// <summary>
        /// Gets the top-left point of the node, or the point below the node and its child nodes,
        /// relative to the tree.
        /// </summary>
        private Point GetNodePosition(AdvTreeNode node, bool below)
        {
            Point pt = node.TranslatePoint(new Point(), Tree);
            if (below)
                pt.Y += node.ActualHeight;
            return pt;
        }

        #endregion

        #region Nested Classes

        /// <summary>
        /// Drop-related information from a specific mouse location.
        /// </summary>
        protected class DropData
        {
            public Point MousePosition;
            public Point AdornerPosition;
            public InsertionAdornerMode InsertMode;
            public AdvTreeNode ReferenceNode;
            public ItemsCollection TargetItems;
            public int InsertIndex;
        }

        #endregion
    }
}
