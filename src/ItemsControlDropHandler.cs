using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Drop handler for a plain ItemsControl: inserts the dropped data at the position under the
    /// pointer, or moves it there when it is dragged within the same control.
    /// </summary>
    public class ItemsControlDropHandler : DropHandler
    {
        private AutoScrollHelper _AutoScrollHelper;
        private ScrollViewer _ScrollHost;

        #region Protected Properties

        /// <summary>
        /// Gets the ItemsControl the data is dropped on.
        /// </summary>
        protected ItemsControl ItemsControl
        {
            get { return (ItemsControl)DropTarget; }
        }

        #endregion

        #region Drop Handler Overrides

        /// <summary>
        /// Stops the auto-scrolling started by the drag.
        /// </summary>
        protected override void OnDragComplete()
        {
            if (_AutoScrollHelper != null && _AutoScrollHelper.IsScrolling)
                _AutoScrollHelper.Stop();
            base.OnDragComplete();
        }

        /// <summary>
        /// Scrolls the control's ScrollViewer while the pointer is within one item of its edges.
        /// </summary>
        protected override bool DoScroll(Point mousePosition)
        {
            if (_AutoScrollHelper == null)
            {
                _ScrollHost = ItemsControl.GetFirstDescendent<ScrollViewer>();
                if (_ScrollHost == null)
                    return false;
                _AutoScrollHelper = new AutoScrollHelper(_ScrollHost, ItemsOrientation);
            }

            FrameworkElement container = GetContainerAt(mousePosition) ?? GetNearestContainer(mousePosition);
            double size = container == null ? 0d : (ItemsOrientation == Orientation.Horizontal ? container.ActualWidth : container.ActualHeight);
            return _AutoScrollHelper.DoScroll(DropTarget.TranslatePoint(mousePosition, _ScrollHost), size);
        }

        /// <summary>
        /// The data can be dropped when the items can be changed and, for a typed source list,
        /// every dropped item fits its element type.
        /// </summary>
        protected internal override bool CanDrop(Point mousePosition)
        {
            if (Data == null)
                return false;

            IList list = TargetList;
            if (list == null || list.IsReadOnly || list.IsFixedSize)
                return false;

            if (ItemsControl.ItemsSource != null)
            {
                System.Type memberType = list.GetType().GetCollectionMemberType();
                foreach (object item in DataItems)
                {
                    if (item != null && !memberType.IsInstanceOfType(item))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the dragged items to the insertion position when they come from this control and
        /// the drop action is not Copy; otherwise inserts them there.
        /// </summary>
        protected override void DoDrop(Point mousePosition)
        {
            IList list = TargetList;
            if (list == null)
                return;

            int index = GetInsertionIndex(mousePosition);
            List<object> items = DataItems;

            if (IsMoveWithinTarget)
            {
                // GetInsertionIndex already gives the position the items take once they are
                // removed from their old places.
                foreach (object item in items)
                    list.Remove(item);
            }

            if (index < 0)
                index = 0;
            foreach (object item in items)
            {
                if (index > list.Count)
                    index = list.Count;
                list.Insert(index++, item);
            }
        }

        /// <summary>
        /// Creates the drop adorner from the DropAdornerTemplate, or an insertion line when no
        /// template is set.
        /// </summary>
        protected override IDragDropAdorner CreateAdorner()
        {
            IDragDropAdorner adorner = base.CreateAdorner();
            if (adorner == null)
                adorner = new InsertionAdorner(DropTarget, ItemsOrientation);
            return adorner;
        }

        /// <summary>
        /// Places the adorner at the edge of the item next to the insertion position.
        /// </summary>
        protected override void UpdateAdorner(Point mousePosition)
        {
            Point point;
            UIElement element;
            Dock dock;
            GetInsertionIndex(mousePosition, out point, out element, out dock);

            InsertionAdorner insertionAdorner = DropAdorner as InsertionAdorner;
            if (insertionAdorner != null)
                insertionAdorner.ReferenceElement = element;

            DropAdorner.SetPosition(point);
        }

        #endregion

        #region Insertion Index

        /// <summary>
        /// Gets the index the dropped item takes in the items of the control.
        /// </summary>
        protected int GetInsertionIndex(Point mousePosition)
        {
            Point point;
            UIElement element;
            Dock dock;
            return GetInsertionIndex(mousePosition, out point, out element, out dock);
        }

        /// <summary>
        /// Gets the index the dropped item takes in the items of the control, with the item
        /// container next to the insertion position, the side of it the item goes to and the
        /// point, relative to the drop target, of that side. When the dragged items are moved
        /// within the control, the index is the one they get after being removed from their old
        /// places.
        /// </summary>
        protected int GetInsertionIndex(Point mousePosition, out Point point, out UIElement element, out Dock dock)
        {
            ItemsControl itemsControl = ItemsControl;
            bool horizontal = ItemsOrientation == Orientation.Horizontal;
            point = new Point();
            dock = horizontal ? Dock.Left : Dock.Top;

            FrameworkElement container = GetContainerAt(mousePosition);
            if (container == null)
                container = GetNearestContainer(mousePosition);
            element = container;

            if (container == null)
                return IsMoveWithinTarget ? itemsControl.Items.Count - DataItems.Count : itemsControl.Items.Count;

            int index = itemsControl.ItemContainerGenerator.IndexFromContainer(container);
            Rect bounds = GetBounds(container);
            double position = horizontal ? mousePosition.X : mousePosition.Y;
            double middle = horizontal ? bounds.Left + bounds.Width / 2 : bounds.Top + bounds.Height / 2;

            if (position < middle)
            {
                point = bounds.TopLeft;
            }
            else
            {
                index++;
                dock = horizontal ? Dock.Right : Dock.Bottom;
                point = horizontal ? bounds.TopRight : bounds.BottomLeft;
            }

            // Items moved from in front of the insertion position leave their places, which moves
            // the position back by one for each of them.
            if (IsMoveWithinTarget)
            {
                int rawIndex = index;
                foreach (object item in DataItems)
                {
                    int itemIndex = itemsControl.Items.IndexOf(item);
                    if (itemIndex >= 0 && itemIndex < rawIndex)
                        index--;
                }
            }
            return index;
        }

        #endregion

        #region Private Properties and Methods

        /// <summary>
        /// Gets the dragged items: the items of a dragged list, or the dragged object itself.
        /// </summary>
        private List<object> DataItems
        {
            get
            {
                object data = Data;
                if (data == null)
                    return new List<object>();
                if (data.GetType().IsEnumerable())
                    return ((IEnumerable)data).Cast<object>().ToList();
                return new List<object> { data };
            }
        }

        /// <summary>
        /// Gets whether the drop moves items within this control, as DropHandler does: the drag
        /// started here, neither the drop nor the receive action is Copy, and the items are in
        /// the control.
        /// </summary>
        private bool IsMoveWithinTarget
        {
            get
            {
                DragHandler dragHandler = ActiveDragHandler;
                if (dragHandler == null || DropTarget != dragHandler.DragSource)
                    return false;
                if (DragDrop.GetDropAction(dragHandler.DragSource) == DropAction.Copy || DragDrop.GetRecieveAction(DropTarget) == DropAction.Copy)
                    return false;
                List<object> items = DataItems;
                return items.Count > 0 && items.All(i => ItemsControl.Items.Contains(i));
            }
        }

        /// <summary>
        /// Gets the list the items are inserted into: the ItemsSource when it is a list, or the
        /// Items when no ItemsSource is set.
        /// </summary>
        private IList TargetList
        {
            get
            {
                ItemsControl itemsControl = ItemsControl;
                if (itemsControl.ItemsSource != null)
                    return itemsControl.ItemsSource as IList;
                return itemsControl.Items;
            }
        }

        /// <summary>
        /// Gets the direction the items are laid out in, from the items panel; a ColumnsPresenter
        /// lays its columns side by side.
        /// </summary>
        private Orientation ItemsOrientation
        {
            get
            {
                if (DropTarget is ColumnsPresenter)
                    return Orientation.Horizontal;

                Panel panel = ItemsControlExtensions.GetItemsHost(ItemsControl);
                if (panel is StackPanel)
                    return ((StackPanel)panel).Orientation;
                if (panel is VirtualizingStackPanel)
                    return ((VirtualizingStackPanel)panel).Orientation;
                if (panel is WrapPanel)
                    return ((WrapPanel)panel).Orientation;
                return Orientation.Vertical;
            }
        }

        /// <summary>
        /// Gets the visible item container under the point, if any.
        /// </summary>
        private FrameworkElement GetContainerAt(Point mousePosition)
        {
            HitTestResult result = VisualTreeHelper.HitTest(DropTarget, mousePosition);
            if (result == null || result.VisualHit == null)
                return null;

            FrameworkElement container = ItemsControl.ContainerFromElement(ItemsControl, result.VisualHit) as FrameworkElement;
            return container != null && container.IsVisible ? container : null;
        }

        /// <summary>
        /// Gets the visible item container nearest to the point along the layout direction.
        /// </summary>
        private FrameworkElement GetNearestContainer(Point mousePosition)
        {
            ItemsControl itemsControl = ItemsControl;
            bool horizontal = ItemsOrientation == Orientation.Horizontal;
            double position = horizontal ? mousePosition.X : mousePosition.Y;
            FrameworkElement nearest = null;
            double nearestDistance = double.MaxValue;

            for (int i = 0; i < itemsControl.Items.Count; i++)
            {
                FrameworkElement container = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container == null || !container.IsVisible)
                    continue;

                Rect bounds = GetBounds(container);
                double start = horizontal ? bounds.Left : bounds.Top;
                double end = horizontal ? bounds.Right : bounds.Bottom;
                double distance = position < start ? start - position : (position > end ? position - end : 0);
                if (distance < nearestDistance)
                {
                    nearest = container;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Gets the bounds of a container relative to the drop target.
        /// </summary>
        private Rect GetBounds(FrameworkElement container)
        {
            Point topLeft = container.TranslatePoint(new Point(), DropTarget);
            return new Rect(topLeft, new Size(container.ActualWidth, container.ActualHeight));
        }

        #endregion
    }
}
