using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies which nodes can be selected together when the tree's SelectionMode is Multiple or Extended.
    /// The values can be combined.
    /// </summary>
    [Flags]
    public enum AdvTreeMultiSelectRule
    {
        /// <summary>
        /// Any node can be selected together with any other node.
        /// </summary>
        AnyNode = 0,

        /// <summary>
        /// Only cells of the same column can be selected together.
        /// </summary>
        SameColumn = 1,

        /// <summary>
        /// Only nodes at the same level of the tree can be selected together.
        /// </summary>
        SameLevel = 2,

        /// <summary>
        /// Only nodes that share a parent can be selected together.
        /// </summary>
        SameParent = 4,

        /// <summary>
        /// Only nodes whose items are of the same type can be selected together.
        /// </summary>
        SameType = 8
    }
}
