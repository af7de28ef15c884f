namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies when a node without its own column definitions uses the columns of its ancestors or the tree.
    /// </summary>
    public enum AdvTreeNodeInheritsColumnsMode
    {
        /// <summary>
        /// The node never inherits columns.
        /// </summary>
        Never,

        /// <summary>
        /// The node inherits columns only when its data has a value for at least one of them.
        /// </summary>
        IfColumnDataPresent,

        /// <summary>
        /// The node always inherits columns.
        /// </summary>
        Always
    }
}
