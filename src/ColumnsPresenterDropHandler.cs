/*
 * Handles drops on a column header strip, so a column can be reordered by dragging its header
 * within the same presenter. CanDrop accepts only a ColumnDefinition already in this presenter's
 * collection, and only when it is dropped inside the header band. DoDrop then turns the insertion
 * point into a new ColumnIndex. Insertion indexes from the base class include the fixed columns,
 * so both methods subtract FixedColumns.Count. When the drag began on another element, no adorner
 * is created and DoDrop changes nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    internal class ColumnsPresenterDropHandler : ItemsControlDropHandler
    {
        protected internal override bool CanDrop(Point mousePosition)
        {
            ColumnDefinition columnDefinition = Data as ColumnDefinition;
            if (columnDefinition == null)
                return false;

            if (!this.ColumnsPresenter.ColumnDefinitions.Contains(columnDefinition))
                return false;

            Point point;
            UIElement element;
            Dock dock;

            // The index is counted after the fixed columns: for example, an insertion index of 5
            // with 2 fixed columns gives 3.
            int newIndex = GetInsertionIndex(mousePosition, out point, out element, out dock) - this.ColumnsPresenter.ColumnDefinitions.FixedColumns.Count;
            // The locked-column check applies only to a leftward move; a rightward move is not
            // checked.
            if (newIndex < columnDefinition.ColumnIndex)
            {
                ColumnPresenter presenter = element as ColumnPresenter;
                if (presenter != null && presenter.ColumnDefinition.IsLocked)
                    return false;
            }

            // Both bounds are strict, so a Y of exactly 0 or exactly HeaderHeight is refused.
            bool isOk = (mousePosition.Y < this.ColumnsPresenter.HeaderHeight && mousePosition.Y > 0);
            return isOk;
        }

        protected override void DoDrop(Point mousePosition)
        {
            if (!SourceIsGroupPanel)
            {
                int newIndex = GetInsertionIndex(mousePosition) - this.ColumnsPresenter.ColumnDefinitions.FixedColumns.Count;
                ColumnDefinition col = (ColumnDefinition)ActiveDragHandler.Data;
                col.ColumnIndex = newIndex;
            }
        }

        protected override IDragDropAdorner CreateAdorner()
        {
            // A drag that started on another element gets no adorner (null); otherwise the marker
            // is given the header height.
            if (!SourceIsGroupPanel)
            {
                IDragDropAdorner adorner = base.CreateAdorner();
                adorner.Height = this.ColumnsPresenter.HeaderHeight;
                return adorner;
            }
            return null;
        }

        protected override void UpdateAdorner(Point mousePosition)
        {
            UIElement element;
            Point point;
            Dock dock;

            int newIndex = GetInsertionIndex(mousePosition, out point, out element, out dock);
            ColumnPresenter presenter = (ColumnPresenter)element;
            if (presenter.ColumnDefinition.IsLocked)
                return;

            if (point.X >= 0 && point.X <= this.ColumnsPresenter.ActualWidth && newIndex >= 0 && !presenter.ColumnDefinition.IsLocked)
                DropAdorner.SetPosition(point);
            else RemoveAdorner();
        }



        protected override bool DoScroll(Point mousePosition)
        {
            ScrollViewer scrollViewer = this.ColumnsPresenter.ColumnsOwner.ScrollViewer;
            if (scrollViewer == null)
                return false;

            bool scrolled = false;
            // Example: on a target 300 wide, an X of 280 is past 275, so the offset grows by 10,
            // and an X of 20 shrinks it by 10. Each call scrolls at most once.
            if (mousePosition.X > DropTarget.RenderSize.Width - 25)
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + 10);
                scrolled = true;
            }
            else if (mousePosition.X < 25)
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - 10);
                scrolled = true;
            }
            if (scrolled)
                DispatcherHelper.WaitForPriority(DispatcherPriority.Render);

            return scrolled;
        }


        private ColumnsPresenter ColumnsPresenter
        {
            get
            {
                return (ColumnsPresenter)DropTarget;
            }
        }

        private bool SourceIsGroupPanel
        {
            get
            {
                // True whenever the drag source is any element other than this drop target.
                return DropTarget != ActiveDragHandler.DragSource;
            }
        }
    }
}
