/*
 * Base for drop targets during a drag. GetDropHandlerFor binds a handler to the target and the
 * active drag handler, and Prepare hooks the target's drag events. While the pointer moves,
 * UpdateVisualCue scrolls, asks the subclass CanDrop, and shows or removes the drop adorner. On
 * preview drop it raises Dropping, lets the subclass DoDrop, may ask the drag handler to remove
 * data from its source, raises Dropped and tears down. Abort and leaving the target's bounds run
 * the same teardown in OnDragComplete.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    public abstract class DropHandler
    {
        public virtual UIElement DropTarget { get; protected set; }

        /// <summary>
        /// Gets the drag handler of the active drag object. Only one dragging can be active at the time.
        /// </summary>

        protected internal DragHandler ActiveDragHandler { get; set; }


        /// <summary>
        /// Reads through to the drag handler's payload, so it is null until GetDropHandlerFor sets
        /// ActiveDragHandler.
        /// </summary>
        protected object Data
        {
            get
            {
                if (ActiveDragHandler == null)
                    return null;

                return ActiveDragHandler.Data;
            }
        }

        /// <summary>
        /// Gets or sets the adorner that shows where the dragging element is going to be inserted.
        /// </summary>
        protected IDragDropAdorner DropAdorner { get; private set; }

        protected internal abstract bool CanDrop(Point mousePosition);
        protected abstract void DoDrop(Point mousePosition);
        protected abstract void UpdateAdorner(Point mousePosition);

        /// <summary>
        /// A handler attached to the target is used first. Otherwise the type checks run in this
        /// order and the first match wins, with ItemsControl last. When nothing matches it returns
        /// null and the target gets no drop handling.
        /// </summary>
        internal static DropHandler GetDropHandlerFor(UIElement dropTarget, DragHandler dragHandler)
        {
            DropHandler dropHandler = DragDrop.GetDropHandler(dropTarget);

            if (dropHandler == null)
            {
                if (dropTarget is AdvTree)
                    dropHandler = new AdvTreeDropHandler();
                else if (dropTarget is AdvGrid)
                    dropHandler = new AdvGridDropHandler();
                else if (dropTarget is ColumnsPresenter)
                    dropHandler = new ColumnsPresenterDropHandler();
                else if (dropTarget is ItemsControl)
                    dropHandler = new ItemsControlDropHandler();
            }

            if (dropHandler != null)
            {
                dropHandler.DropTarget = dropTarget;
                dropHandler.ActiveDragHandler = dragHandler;
                // Prepare runs last because it subscribes to DropTarget's events, so DropTarget
                // must already be set.
                dropHandler.Prepare();
            }

            return dropHandler;
        }

        public void Abort()
        {
            OnDragComplete();
        }

        /// <summary>
        /// For example, when CanDrop is false the adorner is detached and None is returned, so the
        /// cursor shows no drop; otherwise All is returned.
        /// </summary>
        public virtual DragDropEffects UpdateVisualCue(Point mousePosition)
        {
            DoScroll(mousePosition);
            bool canDrop = CanDrop(mousePosition);

            if (canDrop)
            {
                ShowAdorner(mousePosition);
            }
            else
            {
                RemoveAdorner();
            }

            if (!canDrop)
                return DragDropEffects.None;

            return DragDropEffects.All;
        }

        protected virtual void Prepare()
        {
            if (DropAdorner != null)
                RemoveAdorner();

            SetupEventHandlers();
        }

        protected virtual IDragDropAdorner CreateAdorner()
        {
            var dropAdornerTemplate = DragDrop.GetDropAdornerTemplate(DropTarget);
            if (dropAdornerTemplate != null)
            {
                return new TemplatedDragDropAdorner(DropTarget, dropAdornerTemplate, Data);
            }

            return null;
        }

        protected void ShowAdorner(Point position)
        {
            // Created on the first droppable position and then reused; UpdateAdorner is skipped
            // when no template yields an adorner.
            if (DropAdorner == null)
                DropAdorner = CreateAdorner();

            if (DropAdorner != null)
                UpdateAdorner(position);
        }

        /// <summary>
        /// Removes the drop adorner.
        /// </summary>
        protected internal void RemoveAdorner()
        {
            if (DropAdorner != null)
            {
                DropAdorner.Detach();
                DropAdorner = null;
            }
        }

        /// <summary>
        /// This method is supposed to scroll the drop target. By default it doesn't do anything.
        /// </summary>
        protected virtual bool DoScroll(Point mousePosition)
        {
            return false;
        }

        /// <summary>
        /// Teardown clears DropTarget, so later calls return at once; an Abort from the drag
        /// handler's cleanup after a completed drop changes nothing. The drag handler's reference
        /// is cleared only if it still points to this handler.
        /// </summary>
        protected virtual void OnDragComplete()
        {
            if (DropTarget == null)
                return;

            RemoveAdorner();
            CleanUpEventHandlers();
            DropTarget = null;

            if (ActiveDragHandler.ActiveDropHandler == this)
                ActiveDragHandler.ActiveDropHandler = null;
        }

        protected virtual void OnDropping(DragDropRoutedEventArgs args)
        {
            DropTarget.RaiseEvent(args);
        }

        protected virtual void OnDropped(DragDropRoutedEventArgs args)
        {
            DropTarget.RaiseEvent(args);
        }

        private void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            Point dropPoint = e.GetPosition(DropTarget);

            var dropping = new DragDropRoutedEventArgs(DragDrop.DroppingEvent, Data, DropTarget, dropPoint);
            OnDropping(dropping);

            // A Dropping handler that sets Handled cancels the drop, and this method returns
            // before DoDrop and teardown.
            if (dropping.Handled)
                return;

            DoDrop(dropPoint);

            var dragHandler = ActiveDragHandler;

            // Data leaves the source only when dropped on a different element and neither the
            // source's drop action nor the target's receive action is Copy; a drop onto its own
            // source never removes anything.
            if (DropTarget != dragHandler.DragSource)
            {
                var action = DragDrop.GetDropAction(dragHandler.DragSource);
                if (DragDrop.GetDropAction(dragHandler.DragSource) != DropAction.Copy && DragDrop.GetRecieveAction(DropTarget) != DropAction.Copy)
                    dragHandler.RemoveDataFromSource();
            }

            OnDropped(new DragDropRoutedEventArgs(DragDrop.DroppedEvent, Data, DropTarget, dropPoint));
            OnDragComplete();
        }

        private void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            Point p = MousePositionExtension.TrueCursorPosition(DropTarget);
            e.Effects = UpdateVisualCue(p);

            e.Handled = true;
        }

        private void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
            Point p = MousePositionExtension.TrueCursorPosition(DropTarget);

            // When drag leave occurs inside the drop target, it indicates that the drop target
            // is shared by multiple UI elements. One UI element is leaving, but others might still be active.
            if (p.X < 0 || p.Y < 0 || p.X > DropTarget.RenderSize.Width || p.Y > DropTarget.RenderSize.Height)
            {
                // A point outside the render bounds, such as an X of -3 or a Y past
                // RenderSize.Height, ends this handler through Abort.
                Abort();
            }
            else
            {
                e.Effects = UpdateVisualCue(p);
            }
        }

        private void DropTarget_Drag(object sender, DragEventArgs e)
        {
            e.Handled = true;
            e.Effects = DragDropEffects.Move;
        }

        /// <summary>
        /// Mirrors SetupEventHandlers so no subscription to this handler stays on the target.
        /// </summary>
        private void CleanUpEventHandlers()
        {
            DropTarget.DragOver -= DropTarget_Drag;
            DropTarget.DragEnter -= DropTarget_Drag;

            DropTarget.PreviewDragOver -= DropTarget_PreviewDragOver;
            DropTarget.PreviewDrop -= DropTarget_PreviewDrop;
            DropTarget.PreviewDragLeave -= DropTarget_PreviewDragLeave;
        }

        private void SetupEventHandlers()
        {
            DropTarget.DragOver += DropTarget_Drag;
            DropTarget.DragEnter += DropTarget_Drag;

            DropTarget.PreviewDragOver += DropTarget_PreviewDragOver;
            DropTarget.PreviewDrop += DropTarget_PreviewDrop;
            DropTarget.PreviewDragLeave += DropTarget_PreviewDragLeave;
        }
    }
}
