using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Drag handler that drags a column of a ColumnsPresenter by its header, for reordering.
    /// </summary>
    internal class ColumnsPresenterDragHandler : DragHandler
    {
        private object _Data;

        /// <summary>
        /// Gets the dragged ColumnDefinition. It is null, which cancels the drag, when reordering
        /// is off, the column is locked or the drag starts on the column's resize thumb.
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

        protected override void OnDragComplete()
        {
            _Data = null;
            base.OnDragComplete();
        }

        private object GetData()
        {
            ColumnsPresenter columnsPresenter = DragSource as ColumnsPresenter;
            if (columnsPresenter == null || !columnsPresenter.AllowColumnReorder || OriginalDragSource == null)
                return null;

            ColumnPresenter presenter = OriginalDragSource as ColumnPresenter ?? OriginalDragSource.GetVisualParent<ColumnPresenter>();
            if (presenter == null || presenter.ColumnDefinition == null || presenter.ColumnDefinition.IsLocked)
                return null;

            // A drag that starts on a thumb inside the column resizes it instead.
            Thumb thumb = OriginalDragSource as Thumb ?? OriginalDragSource.GetVisualParent<Thumb>();
            if (thumb != null && presenter.IsAncestorOf(thumb))
                return null;

            return presenter.ColumnDefinition;
        }
    }
}
