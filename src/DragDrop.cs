using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Performs drag and drop operations.
    /// </summary>
    public static class DragDrop
    {
        /// <summary>
        /// Drag state is kept in static fields, so only one drag can be pending or active at a time
        /// across the whole application.
        /// </summary>
        private static DragHandler _ActiveDragHandler;
        /// <summary>
        /// Set from mouse-down until the drag threshold is passed or the gesture is cancelled;
        /// while it is non-null a drag is pending but has not started.
        /// </summary>
        private static DependencyObject _OriginalDragSource;
        private static Point _DragStartPosition;

        /// <summary>
        /// Private clipboard format that identifies data carried by this drag-and-drop system.
        /// </summary>
        internal static DataFormat DataFormat = DataFormats.GetDataFormat("DevComponentsDragDropDataFormat12252010");

        /// <summary>
        /// Identifies the Dropping attached event.
        /// </summary>
        public static readonly RoutedEvent DroppingEvent = EventManager.RegisterRoutedEvent("Dropping", RoutingStrategy.Bubble, typeof(DragDropEventHandler), typeof(DragDrop));

        /// <summary>
        /// Identifies the Dropped attached event.
        /// </summary>
        public static readonly RoutedEvent DroppedEvent = EventManager.RegisterRoutedEvent("Dropped", RoutingStrategy.Bubble, typeof(DragDropEventHandler), typeof(DragDrop));

        /// <summary>
        /// Gets whether a drag operation is in progress.
        /// </summary>
        public static bool IsDragging { get { return _ActiveDragHandler != null && _OriginalDragSource == null; } }

        /// <summary>
        /// Identifies the RemoveItemWhenDroppedOutsideDragSource attached property.
        /// </summary>
        public static readonly DependencyProperty RemoveItemWhenDroppedOutsideDragSourceProperty =
            DependencyProperty.RegisterAttached("RemoveItemWhenDroppedOutsideDragSource", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false));
        /// <summary>
        /// Gets the value of RemoveItemWhenDroppedOutsideDragSource for an item in an ItemsControl.
        /// </summary>
        /// <param name="obj">
        /// The item to check.
        /// </param>
        /// <returns>
        /// True if the item will be removed if dropped outside the drag source.
        /// </returns>
        public static bool GetRemoveItemWhenDroppedOutsideDragSource(DependencyObject obj)
        {
            return (bool)obj.GetValue(RemoveItemWhenDroppedOutsideDragSourceProperty);
        }

        /// <summary>
        /// Sets the value of RemoveItemWhenDroppedOutsideDragSource for an item in an ItemsControl.
        /// </summary>
        /// <param name="obj">
        /// The item.
        /// </param>
        /// <param name="value">
        /// True if the item will be removed if dropped outside the drag source.
        /// </param>
        public static void SetRemoveItemWhenDroppedOutsideDragSource(DependencyObject obj, bool value)
        {
            obj.SetValue(RemoveItemWhenDroppedOutsideDragSourceProperty, value);
        }

        /// <summary>
        /// Identifies the CapturesMouseOk attached property.
        /// </summary>
        public static readonly DependencyProperty CapturesMouseOkProperty =
            DependencyProperty.RegisterAttached("CapturesMouseOk", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false));
        /// <summary>
        /// Gets whether a drag source may capture the mouse.
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <returns>
        /// True if the drag source allows mouse capture.
        /// </returns>
        public static bool GetCapturesMouseOk(DependencyObject obj)
        {
            return (bool)obj.GetValue(CapturesMouseOkProperty);
        }

        /// <summary>
        /// Sets whether a drag source may capture the mouse.
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <param name="value">
        /// True if the drag source allows mouse capture.
        /// </param>
        public static void SetCapturesMouseOk(DependencyObject obj, bool value)
        {
            obj.SetValue(CapturesMouseOkProperty, value);
        }

        /// <summary>
        /// Identifies the DropAction attached property.
        /// </summary>
        public static readonly DependencyProperty DropActionProperty =
            DependencyProperty.RegisterAttached("DropAction", typeof(DropAction), typeof(DragDrop), new PropertyMetadata(DropAction.Move));
        /// <summary>
        /// Gets the DropAction to invoke when an element is dragged from a collection.
        /// </summary>
        /// <param name="obj">
        /// The collection.
        /// </param>
        /// <returns>
        /// The action that is invoked when an element is dragged from a collection.
        /// </returns>
        public static DropAction GetDropAction(DependencyObject obj)
        {
            return (DropAction)obj.GetValue(DropActionProperty);
        }

        /// <summary>
        /// Sets the DropAction to invoke when an element is dragged from a collection.
        /// </summary>
        /// <param name="obj">
        /// The collection.
        /// </param>
        /// <param name="value">
        /// The action that is invoked when an element is dragged from a collection.
        /// </param>
        public static void SetDropAction(DependencyObject obj, DropAction value)
        {
            obj.SetValue(DropActionProperty, value);
        }

        /// <summary>
        /// Identifies the IsDragSource attached property.
        /// </summary>
        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, (s, e) =>
                                                                                                                                    {
                                                                                                                                        UIElement element = (UIElement)s;
                                                                                                                                        bool isDragSource = (bool)e.NewValue;
                                                                                                                                        // Registered with handledEventsToo = true so the
                                                                                                                                        // drag can still start when the control itself marks
                                                                                                                                        // mouse-down as handled, as list items do when
                                                                                                                                        // selecting.
                                                                                                                                        if (isDragSource)
                                                                                                                                            element.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(DragSource_MouseLeftButtonDown), true);
                                                                                                                                        else
                                                                                                                                            element.RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(DragSource_MouseLeftButtonDown));
                                                                                                                                    }));
        /// <summary>
        /// Gets whether an element is a drag source.
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <returns>
        /// True if the element is a drag source.
        /// </returns>
        public static bool GetIsDragSource(UIElement obj)
        {
            return (bool)obj.GetValue(IsDragSourceProperty);
        }

        /// <summary>
        /// Sets whether an element is a drag source.
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <param name="value">
        /// True if the element is a drag source.
        /// </param>
        public static void SetIsDragSource(UIElement obj, bool value)
        {
            obj.SetValue(IsDragSourceProperty, value);
        }

        /// <summary>
        /// Identifies the IsDropTarget attached property.
        /// </summary>
        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, (s, e) =>
                                                                                                                                {
                                                                                                                                    UIElement element = (UIElement)s;
                                                                                                                                    if ((bool)e.NewValue)
                                                                                                                                    {
                                                                                                                                        // SetCurrentValue turns on AllowDrop without
                                                                                                                                        // replacing a local value or binding; setting the
                                                                                                                                        // property back to false drops that value again, back
                                                                                                                                        // to the application's own value or binding.
                                                                                                                                        element.SetCurrentValue(UIElement.AllowDropProperty, true);
                                                                                                                                        // Preview (tunnelling) DragEnter is used so that an
                                                                                                                                        // outer drop target receives the event before any
                                                                                                                                        // inner one.
                                                                                                                                        element.PreviewDragEnter += DropTarget_DragEnter;
                                                                                                                                    }
                                                                                                                                    else
                                                                                                                                    {
                                                                                                                                        element.InvalidateProperty(UIElement.AllowDropProperty);
                                                                                                                                        element.PreviewDragEnter -= DropTarget_DragEnter;
                                                                                                                                    }
                                                                                                                                }));
        /// <summary>
        /// Gets whether an element is a drop target.
        /// </summary>
        /// <param name="obj">
        /// The drop target.
        /// </param>
        /// <returns>
        /// True if the element is a drop target.
        /// </returns>
        public static bool GetIsDropTarget(UIElement obj)
        {
            return (bool)obj.GetValue(IsDropTargetProperty);
        }

        /// <summary>
        /// Sets whether an element is a drop target.
        /// </summary>
        /// <param name="obj">
        /// The drop target.
        /// </param>
        /// <param name="value">
        /// True if the element is a drop target.
        /// </param>
        public static void SetIsDropTarget(UIElement obj, bool value)
        {
            obj.SetValue(IsDropTargetProperty, value);
        }

        /// <summary>
        /// Identifies the DragAdornerTemplate attached property.
        /// </summary>
        public static readonly DependencyProperty DragAdornerTemplateProperty =
            DependencyProperty.RegisterAttached("DragAdornerTemplate", typeof(DataTemplate), typeof(DragDrop));
        /// <summary>
        /// Gets the DataTemplate to display beneath the mouse pointer while dragging,
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <returns>
        /// The drag adorner template.
        /// </returns>
        public static DataTemplate GetDragAdornerTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(DragAdornerTemplateProperty);
        }

        /// <summary>
        /// Sets the DataTemplate to display beneath the mouse pointer while dragging,
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <param name="value">
        /// The drag adorner template.
        /// </param>
        public static void SetDragAdornerTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(DragAdornerTemplateProperty, value);
        }

        /// <summary>
        /// Identifies the DropAdornerTemplate attached property.
        /// </summary>
        public static readonly DependencyProperty DropAdornerTemplateProperty =
            DependencyProperty.RegisterAttached("DropAdornerTemplate", typeof(DataTemplate), typeof(DragDrop));
        /// <summary>
        /// Gets the DataTemplate to display in a ListBox before or after where the source item will be inserted.
        /// </summary>
        /// <param name="obj">.
        /// The drop target.
        /// </param>
        /// <returns>
        /// The drop adorner template.
        /// </returns>
        public static DataTemplate GetDropAdornerTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(DropAdornerTemplateProperty);
        }

        /// <summary>
        /// Sets the DataTemplate to display in a ListBox before or after where the source item will be inserted.
        /// </summary>
        /// <param name="obj">
        /// The drop target.
        /// </param>
        /// <param name="value">
        /// The drop adorner template.
        /// </param>
        public static void SetDropAdornerTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(DropAdornerTemplateProperty, value);
        }

        /// <summary>
        /// Identifies the DragHandler attached property.
        /// </summary>
        public static readonly DependencyProperty DragHandlerProperty =
            DependencyProperty.RegisterAttached("DragHandler", typeof(DragHandler), typeof(DragDrop));
        /// <summary>
        /// Gets the DragHandler associated with a drag source.
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <returns>
        /// The drag handler associated with the specified drag source.
        /// </returns>
        public static DragHandler GetDragHandler(DependencyObject obj)
        {
            return (DragHandler)obj.GetValue(DragHandlerProperty);
        }

        /// <summary>
        /// Sets the DragHandler for a drag source.
        /// </summary>
        /// <param name="obj">
        /// The drag source.
        /// </param>
        /// <param name="value">
        /// The drag handler.
        /// </param>
        public static void SetDragHandler(DependencyObject obj, DragHandler value)
        {
            obj.SetValue(DragHandlerProperty, value);
        }

        /// <summary>
        /// Identifies the DropHandler attached property.
        /// </summary>
        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(DropHandler), typeof(DragDrop));
        /// <summary>
        /// Gets the DropHandler associated with a drop target.
        /// </summary>
        /// <param name="obj">
        /// The drop target.
        /// </param>
        /// <returns>
        /// The drop handler associated with the specified drop target.
        /// </returns>
        public static DropHandler GetDropHandler(DependencyObject obj)
        {
            return (DropHandler)obj.GetValue(DropHandlerProperty);
        }

        /// <summary>
        /// Sets the DropHandler for a drop target.
        /// </summary>
        /// <param name="obj">
        /// The drop target.
        /// </param>
        /// <param name="value">
        /// The drop handler.
        /// </param>
        public static void SetDropHandler(DependencyObject obj, DropHandler value)
        {
            obj.SetValue(DropHandlerProperty, value);
        }

        /// <summary>
        /// Identifies the MultiWindowSupportOption attached property which allows for drag drop between MDIWindows.
        /// </summary>
        public static readonly DependencyProperty MultiWindowSupportOptionProperty =
            DependencyProperty.RegisterAttached("MultiWindowSupportOption", typeof(MultiWindowSupportOption), typeof(DragDrop), new UIPropertyMetadata(MultiWindowSupportOption.Default));

        /// <summary>
        /// Gets the MultiWindowSupportOption of an object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static MultiWindowSupportOption GetMultiWindowSupportOption(DependencyObject obj)
        {
            return (MultiWindowSupportOption)obj.GetValue(MultiWindowSupportOptionProperty);
        }

        /// <summary>
        /// Sets the MultiWindowSupportOption of an object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetMultiWindowSupportOption(DependencyObject obj, MultiWindowSupportOption value)
        {
            obj.SetValue(MultiWindowSupportOptionProperty, value);
        }

        /// <summary>
        /// Identifies the RecieveAction attached property used to setup restrictions on types of objects that can be dropped.
        /// </summary>
        public static readonly DependencyProperty RecieveActionProperty =
            DependencyProperty.RegisterAttached("RecieveAction", typeof(DropAction), typeof(DragDrop), new FrameworkPropertyMetadata(DropAction.Move));

        /// <summary>
        /// Gets the RecieveAction of an object.
        /// </summary>
        /// <param name="obj">Object to get action for.</param>
        public static DropAction GetRecieveAction(DependencyObject obj)
        {
            return (DropAction)obj.GetValue(RecieveActionProperty);
        }

        /// <summary>
        /// Sets the RecieveAction of an object.
        /// </summary>
        /// <param name="obj">Object to set action for.</param>
        /// <param name="value">Value to set.</param>
        public static void SetRecieveAction(DependencyObject obj, DropAction value)
        {
            obj.SetValue(RecieveActionProperty, value);
        }

        /// <summary>
        /// Picks the drop handler for the element being entered, replacing the active one only when
        /// the new handler can accept a drop at the current cursor position.
        /// </summary>
        private static void DropTarget_DragEnter(object sender, DragEventArgs e)
        {
            // Drags that did not start through this class, such as those from other applications,
            // are ignored.
            if (_ActiveDragHandler == null)
                return;

            // Entering an ancestor of the drag source, other than the source itself, is skipped so
            // that a container does not take the drop away from the source it contains.
            if (_ActiveDragHandler.DragSource != e.Source && _ActiveDragHandler.DragSource.IsDescendantOf((DependencyObject)e.Source))
                return;

            // Marking the tunnelling event handled keeps nested drop targets from competing for
            // the same enter.
            e.Handled = true;
            UIElement dropTarget = (UIElement)sender;
            if (_ActiveDragHandler.ActiveDropHandler != null)
            {
                // Entering the current target again leaves its handler and visual cue as they are.
                if (_ActiveDragHandler.ActiveDropHandler.DropTarget == dropTarget)
                    return;

                DropHandler dropHandler = DropHandler.GetDropHandlerFor(dropTarget, _ActiveDragHandler);
                if (dropHandler != null && dropHandler != _ActiveDragHandler.ActiveDropHandler && dropHandler.CanDrop(dropHandler.DropTarget.TrueCursorPosition()))
                {
                    // The previous handler is aborted before the switch so that its adorners are
                    // removed and no stale marker stays on screen.
                    _ActiveDragHandler.ActiveDropHandler.Abort();
                    _ActiveDragHandler.ActiveDropHandler = dropHandler;
                }
                // A handler that is not adopted is aborted, so its event handlers leave the target.
                else if (dropHandler != null && dropHandler != _ActiveDragHandler.ActiveDropHandler)
                    dropHandler.Abort();
            }
            else
            {
                _ActiveDragHandler.ActiveDropHandler = DropHandler.GetDropHandlerFor(dropTarget, _ActiveDragHandler);
                if (_ActiveDragHandler.ActiveDropHandler == null)
                {
                    // No handler exists for this target, so the cursor shows that a drop is not
                    // allowed.
                    e.Effects = DragDropEffects.None;
                    return;
                }

                e.Effects = _ActiveDragHandler.ActiveDropHandler.UpdateVisualCue(e.GetPosition(dropTarget));
            }
        }

        /// <summary>
        /// Only records the start point; the drag itself begins in the mouse-move handler once the
        /// pointer has moved far enough.
        /// </summary>
        private static void DragSource_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A second mouse-down while a drag is pending or active is ignored, so nested drag
            // sources do not start overlapping gestures.
            if (_ActiveDragHandler != null || _OriginalDragSource != null)
                return;

            // Another element that holds the mouse capture blocks the drag unless it has opted in
            // with CapturesMouseOk.
            if (Mouse.Captured != null && Mouse.Captured != sender && !GetCapturesMouseOk((DependencyObject)Mouse.Captured))
                return;

            _OriginalDragSource = (DependencyObject)e.OriginalSource;
            // Recorded relative to the window (GetPosition(null)) so that the threshold test is
            // not affected by the source element moving or scrolling.
            _DragStartPosition = e.GetPosition(null);
            AddDragSourceEventHandlers((UIElement)sender);
        }

        private static void DragSource_MouseMove(object sender, MouseEventArgs e)
        {
            // A missing button press means the release was missed, for example when it happened
            // over another element, so the pending drag is dropped.
            if (e.LeftButton != MouseButtonState.Pressed || _OriginalDragSource == null)
            {
                CancelDrag((UIElement)sender);
                return;
            }
            e.Handled = true;

            Point pos = e.GetPosition(null);
            // Either axis reaching the system drag distance starts the drag; for example with a
            // 4-pixel minimum a move of (4, 0) is enough.
            bool dragBeyondThreshhold = Math.Abs(pos.X - _DragStartPosition.X) >= SystemParameters.MinimumHorizontalDragDistance || Math.Abs(pos.Y - _DragStartPosition.Y) >= SystemParameters.MinimumVerticalDragDistance;

            if (dragBeyondThreshhold)
            {
                UIElement dragSource = (UIElement)sender;
                // Handlers are removed before DoDrag because DoDrag runs the blocking drag loop
                // and mouse events from it must not restart this logic.
                RemoveDragSourceEventHandlers(dragSource);

                _ActiveDragHandler = DragHandler.GetDragHandlerFor(dragSource, _OriginalDragSource);
                // Clearing this makes IsDragging true during DoDrag; IsDragging needs an active
                // handler and no pending source.
                _OriginalDragSource = null;

                if (_ActiveDragHandler != null)
                {
                    _ActiveDragHandler.DoDrag();
                    // DoDrag returns only after the drop or cancel, so the handler is released
                    // here and the next mouse-down can start a new drag.
                    _ActiveDragHandler = null;
                }
            }
        }

        private static void DragSource_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CancelDrag((UIElement)sender);
        }

        private static void DragSource_MouseLeave(object sender, MouseEventArgs e)
        {
            CancelDrag((UIElement)sender);
        }

        /// <summary>
        /// Ends a drag that never passed the threshold; once a drag has started it finishes inside
        /// DoDrag instead.
        /// </summary>
        private static void CancelDrag(UIElement dragSource)
        {
            RemoveDragSourceEventHandlers(dragSource);
            _OriginalDragSource = null;
        }

        private static void AddDragSourceEventHandlers(UIElement source)
        {
            source.MouseLeftButtonUp += DragSource_MouseLeftButtonUp;
            source.MouseLeave += DragSource_MouseLeave;
            // PreviewMouseMove is used so that the movement is seen before child elements can
            // handle it.
            source.PreviewMouseMove += DragSource_MouseMove;
        }

        private static void RemoveDragSourceEventHandlers(UIElement source)
        {
            source.MouseLeftButtonUp -= DragSource_MouseLeftButtonUp;
            source.MouseLeave -= DragSource_MouseLeave;
            source.PreviewMouseMove -= DragSource_MouseMove;
        }
    }

    /// <summary>
    /// Contains event data for Dropping and Dropped events.
    /// </summary>
    public class DragDropRoutedEventArgs : RoutedEventArgs
    {
        public DragDropRoutedEventArgs(RoutedEvent routedEvent, object data, UIElement target, Point position) : base(routedEvent)
        {
            Data = data;
            Target = target;
            Position = position;
        }

        /// <summary>
        /// Gets the data associated with the drag and drop operation.
        /// </summary>
        public object Data { get; private set; }

        /// <summary>
        /// Gets the drop target on which the event occurred.
        /// </summary>
        public UIElement Target { get; private set; }

        /// <summary>
        /// Gets the position of the cursor relative to the target.
        /// </summary>
        public Point Position { get; private set; }
    }
}
