namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies how the tree finds the node of an item.
    /// </summary>
    public enum AdvTreeNodeSearchMethod
    {
        /// <summary>
        /// The nodes are walked level by level, realizing them as needed.
        /// </summary>
        NodeTraversal,

        /// <summary>
        /// The tree's container manager searches its items and its record of expanded items.
        /// </summary>
        Binding
    }
}
