using System;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides the virtualizing items host of an <see cref="AdvTree"/>. Rows are addressed by
    /// their index in the flattened tree, so nested nodes are brought into view by that index.
    /// </summary>
    [DesignTimeVisible(false)]
    public class VirtualizingTreePanel : AdvTabularControlPanel
    {
        /// <summary>
        /// Brings the node into view by its flattened index when the tree scrolls by rows; the
        /// pixel-scrolling path is left to the base class.
        /// </summary>
        /// <param name="row">The node to bring into view.</param>
        /// <param name="validated">Indicates whether the call validates an earlier one.</param>
        /// <returns>The change of the vertical offset.</returns>
        protected override double BringIntoView(AdvRowControl row, bool validated)
        {
            AdvTree tree = Host as AdvTree;
            AdvTreeNode node = row as AdvTreeNode;
            if (tree == null || node == null || ScrollOwner == null || (!IsVirtualizing && ScrollMode == ScrollMode.Normal))
                return base.BringIntoView(row, validated);

            int index = tree.IndexOf(node);
            if (index < 0) throw new InvalidOperationException("Cannot find row.");

            return BringIntoView(index, validated);
        }
    }
}
