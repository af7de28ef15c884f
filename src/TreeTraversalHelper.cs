using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Finds the nodes of an <see cref="AdvTree"/> by walking its nodes level by level.
    /// </summary>
    public static class TreeTraversalHelper
    {
        /// <summary>
        /// Finds the node for an item.
        /// </summary>
        /// <param name="tree">The tree to search.</param>
        /// <param name="item">The item to find.</param>
        /// <param name="createIfUnrealized">When true, the nodes on the way are created if they do not exist yet;
        /// otherwise only existing nodes are searched.</param>
        /// <returns>The node for the item, or null if none is found.</returns>
        public static AdvTreeNode FindNodeForItem(AdvTree tree, object item, bool createIfUnrealized)
        {
            return FindNodeForItem<object>(tree, o => Equals(o, item), createIfUnrealized);
        }

        /// <summary>
        /// Finds the first node, depth first, whose item matches the predicate, or the node itself
        /// when it is of type T and matches.
        /// </summary>
        /// <typeparam name="T">The type the items are tested as.</typeparam>
        /// <param name="tree">The tree to search.</param>
        /// <param name="itemMatch">The test performed on the items.</param>
        /// <param name="createIfUnrealized">When true, the nodes on the way are created if they do not exist yet;
        /// otherwise only existing nodes are searched.</param>
        /// <returns>The matching node, or null if none is found.</returns>
        public static AdvTreeNode FindNodeForItem<T>(AdvTree tree, Predicate<T> itemMatch, bool createIfUnrealized)
        {
            if (tree == null) throw new ArgumentNullException("tree");
            if (itemMatch == null) throw new ArgumentNullException("itemMatch");

            return FindNode(tree.ItemContainerManager, itemMatch, createIfUnrealized);
        }

        private static AdvTreeNode FindNode<T>(ItemContainerManager manager, Predicate<T> itemMatch, bool create)
        {
            if (manager == null) return null;

            for (int i = 0; i < manager.ItemCount; i++)
            {
                AdvTreeNode node = manager.ContainerFromIndex(i, create) as AdvTreeNode;
                object item = manager.ItemFromIndex(i);

                if (IsMatch(item, itemMatch) || (node != null && node != item && IsMatch(node, itemMatch)))
                    return node;

                if (node != null && node.HasItems)
                {
                    AdvTreeNode found = FindNode(node.ItemContainerManager, itemMatch, create);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        private static bool IsMatch<T>(object value, Predicate<T> itemMatch)
        {
            return value is T && itemMatch((T)value);
        }
    }
}
