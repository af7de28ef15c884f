using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides item management services for the child nodes of an <see cref="AdvTreeNode"/>.
    /// </summary>
    [Browsable(false)]
    public class AdvTreeNodeItemContainerManager : ItemContainerManager
    {
        private readonly AdvTreeNode _Node;

        /// <summary>
        /// Initializes a new instance of the AdvTreeNodeItemContainerManager class.
        /// </summary>
        /// <param name="node">The node that hosts the child containers.</param>
        public AdvTreeNodeItemContainerManager(AdvTreeNode node)
            : base(node)
        {
            _Node = node;
        }

        /// <summary>
        /// Gets the child nodes for all items. Items without a realized node get a node that is
        /// connected only temporarily for the enumeration, which ends when the enumeration completes
        /// or its enumerator is disposed.
        /// </summary>
        public IEnumerable<AdvTreeNode> AllContainersTemporary
        {
            get
            {
                AdvTree tree = _Node.ParentTree;
                if (tree == null)
                    yield break;

                using (AdvRowControl.BeginTemporaryConnectionSequence())
                {
                    for (int i = 0; i < ItemCount; i++)
                    {
                        AdvTreeNode node = (AdvTreeNode)ContainerFromIndex(i, false);
                        if (node == null)
                        {
                            object item = ItemFromIndex(i);
                            node = (AdvTreeNode)HostContainer.GetContainerForItem(item);
                            node.TemporaryConnect(tree, _Node, item, true);
                        }
                        yield return node;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the item of the node, so nodes that are their own items map to themselves.
        /// </summary>
        /// <param name="container">The node to retrieve the underlying item for.</param>
        /// <returns>The node's item.</returns>
        public override object ItemFromContainer(FrameworkElement container)
        {
            return ((AdvTreeNode)container).Item;
        }

        /// <summary>
        /// Occurs when a child node is virtualized; the tree's manager then clears the node's
        /// children, caches it and stores its check state.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnContainerVirtualizing(ItemContainerEventArgs e)
        {
            base.OnContainerVirtualizing(e);

            AdvTreeItemContainerManager treeManager = _Node.ParentTree != null ? _Node.ParentTree.ItemContainerManager as AdvTreeItemContainerManager : null;
            if (e.Handled == false && treeManager != null)
                treeManager.NotifyContainerVirtualizing(e);
        }
    }
}
