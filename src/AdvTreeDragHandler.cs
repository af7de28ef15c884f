using System.Linq;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides drag handling capabilities for AdvTree.
    /// </summary>
    public class AdvTreeDragHandler : DragHandler
    {
        private object _Data;

        /// <summary>
        /// Gets the dragged data: the selected items when more than one is selected, otherwise the
        /// item of the node under the pointer. It is computed once per drag.
        /// </summary>
        public override object Data
        {
            get
            {
                if (_Data == null)
                    _Data = GetData();

                return _Data;
            }
        }

        /// <summary>
        /// Gets the node the drag started from.
        /// </summary>
        public AdvTreeNode SourceNode { get; private set; }

        protected override void OnDragComplete()
        {
            _Data = null;
            base.OnDragComplete();
        }

        protected internal override void RemoveDataFromSource()
        {
            if (SourceNode == null || SourceNode.ParentTree == null)
                return;

            AdvTree tree = SourceNode.ParentTree;
            if (!ReferenceEquals(Data, SourceNode.Item) && Data.GetType().IsEnumerable())
            {
                foreach (object item in ((System.Collections.IEnumerable)Data).Cast<object>().ToList())
                    tree.Remove(item);
            }
            else
                tree.Remove(Data);
        }

        private object GetData()
        {
            SourceNode = OriginalDragSource.GetVisualParent<AdvTreeNode>();

            if (SourceNode != null && SourceNode.ParentTree != null)
            {
                if (SourceNode.ParentTree.SelectedItems.Count > 1)
                    return SourceNode.ParentTree.SelectedItems.ToList();
                return SourceNode.Item;
            }

            return null;
        }
    }
}
