/*
 * Supplies the payload for dragging grid rows. On the first read of Data it finds the row that
 * contains the original drag source. It returns a list copy of the selection when more than one
 * item is selected, or else that row's item, and caches the result until the drag completes.
 * RemoveDataFromSource then removes that payload from the row's parent table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class AdvGridDragHandler : DragHandler
    {
        private object _Data;

        public override object Data
        {
            get
            {
                if (_Data == null)
                    _Data = GetData();

                return _Data;
            }
        }

        protected override void OnDragComplete()
        {
            _Data = null;
            base.OnDragComplete();
        }

        public AdvGridRow SourceRow { get; private set; }

        protected internal override void RemoveDataFromSource()
        {
            if (SourceRow != null)
            {
                // The reference check stops a single row item that is itself enumerable from being
                // removed element by element.
                if (!ReferenceEquals(Data, SourceRow.Item) && Data.GetType().IsEnumerable())
                {
                    var enumerator = (Data as System.Collections.IEnumerable);
                    foreach (dynamic item in enumerator)
                    {
                        SourceRow.ParentTable.Remove(item);
                    }
                }
                else
                    SourceRow.ParentTable.Remove(Data);
            }
        }

        private object GetData()
        {
            SourceRow = OriginalDragSource.GetVisualParent<AdvGridRow>();

            if (SourceRow != null)
            {
                if (SourceRow.ParentTable.SelectedItems.Count > 1)
                    return SourceRow.ParentTable.SelectedItems.ToList();
                return SourceRow.Item;
            }

            return null;
        }
    }
}
