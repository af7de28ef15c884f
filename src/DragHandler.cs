using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Base for objects that start a drag from one control. Only one handler is current at a time,
    /// held by AdornerHelper from DoDrag until the drag ends.
    /// </summary>
    public abstract class DragHandler
    {
        #region Events

        public event EventHandler DragComplete;

        #endregion

        #region Public properties

        public abstract object Data { get; }

        public bool DragInProcess { get; private set; }

        #endregion

        #region Internal and private properties

        protected IDragDropAdorner DragAdorner { get; set; }

        /// <summary>
        /// An attached handler set through DragDrop.GetDragHandler wins over the built-in ones. The
        /// type checks run from most to least specific, because AdvTree, AdvGrid and
        /// ColumnsPresenter may themselves be ItemsControls and would otherwise get the generic
        /// handler. It returns null for any other element.
        /// </summary>
        internal static DragHandler GetDragHandlerFor(UIElement dragSource, DependencyObject originalSource)
        {
            DragHandler dragHandler = DragDrop.GetDragHandler(dragSource);

            if (dragHandler == null)
            {
                if (dragSource is AdvTree)
                    dragHandler = new AdvTreeDragHandler();
                else if (dragSource is AdvGrid)
                    dragHandler = new AdvGridDragHandler();
                else if (dragSource is ColumnsPresenter)
                    dragHandler = new ColumnsPresenterDragHandler();
                else if (dragSource is ItemsControl)
                    dragHandler = new ItemsControlDragHandler();
            }

            if (dragHandler != null)
            {
                // These are assigned every time, so an attached handler that is reused takes the
                // sources of the newest drag.
                dragHandler.OriginalDragSource = originalSource;
                dragHandler.DragSource = dragSource;
            }

            return dragHandler;
        }

        #endregion


        #region AdornerHelper class



        /// <summary>
        /// Tracks the window or popup under the pointer during the current drag. It turns AllowDrop
        /// on for it and restores the old value when the pointer leaves or the drag ends. It can
        /// also host the preview in a separate topmost adorner window.
        /// </summary>
        static class AdornerHelper
        {
            static DragHandler _CurrentDragHandler;
            static bool _ActiveWindowAllowsDrop;
            static bool _MainWindowAllowsDrop;
            static FrameworkElement _ActiveWindowOrPopup;

            /// <summary>
            /// If this option is set to on, a dragging item will only leave the active 
            /// popup when the mouse is not over the active popup.
            /// </summary>
            static bool _LeavingActiveWindowOrPopup;

            /// <summary>
            /// Timer that is used to update the adorner position when multi window is suported.
            /// </summary>
            static DispatcherTimer _AdornerUpdateTimer;

            internal static Window _AdornerWindow;

            static AdornerHelper()
            {
                // A class handler sees PreviewDragEnter on every window and popup, including ones
                // not known when the drag started.
                EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.PreviewDragEnterEvent, new DragEventHandler(ClassHandlePreviewDragEnter));
            }

            public static void SetCurrentDragHandler(DragHandler dragHandler)
            {
                // Setting the same handler twice is ignored, so the saved AllowDrop value is not
                // overwritten with the forced true.
                if (_CurrentDragHandler == dragHandler)
                    return;

                if (_CurrentDragHandler != null)
                    ClearCurrentDragHandler();

                _CurrentDragHandler = dragHandler;

                Window window = Window.GetWindow(dragHandler.DragSource);

                if (window != null)
                {
                    // The window is forced to accept drops so drag events reach it even over areas
                    // that would not take a drop. The old value is saved first and restored in
                    // ClearCurrentDragHandler.
                    _MainWindowAllowsDrop = window.AllowDrop;
                    window.AllowDrop = true;
                }

                MultiWindowSupportOption multiWindowSupportOption = DragDrop.GetMultiWindowSupportOption(dragHandler.DragSource);

                if (multiWindowSupportOption == MultiWindowSupportOption.SingleWindowWithPopup)
                    CreateAdornerWindow(false);
                else if (multiWindowSupportOption == MultiWindowSupportOption.MultipleWindows)
                    CreateAdornerWindow(true);

            }

            /// <summary>
            /// This runs from DoDrag's finally block. The timer stops first so no tick fires after
            /// the handler is cleared. The active window's handlers are removed while
            /// _CurrentDragHandler is still set, because the removal reads it.
            /// </summary>
            public static void ClearCurrentDragHandler()
            {
                if (_AdornerUpdateTimer != null)
                {
                    _AdornerUpdateTimer.Stop();
                    _AdornerUpdateTimer.Tick -= AdornerUpdateTimer_Tick;

                    _AdornerUpdateTimer = null;
                }

                if (_ActiveWindowOrPopup != null)
                {
                    RemoveActiveWindowOrPopupEventHandlers(_ActiveWindowOrPopup);
                    _ActiveWindowOrPopup.AllowDrop = _ActiveWindowAllowsDrop;
                    _ActiveWindowOrPopup = null;
                }

                if (_CurrentDragHandler != null)
                {

                    var window = Window.GetWindow(_CurrentDragHandler.DragSource);

                    if (window != null)
                        window.AllowDrop = _MainWindowAllowsDrop;

                    _CurrentDragHandler.RemoveAdorner();
                    _CurrentDragHandler = null;
                }

                if (_AdornerWindow != null)
                {
                    _AdornerWindow.Close();
                    _AdornerWindow = null;
                }
            }

            static void ClassHandlePreviewDragEnter(object sender, DragEventArgs e)
            {
                if (_CurrentDragHandler == null)
                    return;

                // Entering a child of the active window or popup raises this again for the same
                // sender. Clearing the flag cancels the pending leave queued by DragLeave.
                if (_ActiveWindowOrPopup == sender)
                {
                    _LeavingActiveWindowOrPopup = false;
                    return;
                }

                FrameworkElement windowOrPopup = sender as Window;

                if (windowOrPopup == null)
                    windowOrPopup = sender as Popup;

                if (windowOrPopup == null)
                    return;

                // remove the event handlers from the old window or popup
                if (_ActiveWindowOrPopup != null)
                {
                    _ActiveWindowOrPopup.AllowDrop = _ActiveWindowAllowsDrop;
                    RemoveActiveWindowOrPopupEventHandlers(_ActiveWindowOrPopup);
                }

                _ActiveWindowOrPopup = windowOrPopup;

                // attach event handlers to the new window or popup
                AddActiveWindowOrPopupEventHandlers(_ActiveWindowOrPopup);

                _ActiveWindowAllowsDrop = _ActiveWindowOrPopup.AllowDrop;
                _ActiveWindowOrPopup.AllowDrop = true;

                // if multiwindows is not supported create an adorner window for the active window (or popup)
                // the adorner window is created after the mouse is over another window or popup and
                // we are supporting only one window
                if (_AdornerWindow == null)
                {
                    // When the drag returns to the window that holds the source, the preview is
                    // drawn in place. Any other window or popup switches to a separate adorner
                    // window so the preview can cross over it.
                    if (IsWindowOpPopupAncestorOfDragSource(windowOrPopup))
                        _CurrentDragHandler.ShowAdorner(e);
                    else
                        CreateAdornerWindow(false);
                }
            }

            static bool IsWindowOpPopupAncestorOfDragSource(FrameworkElement windowOrPopup)
            {
                if (windowOrPopup is Window)
                    return windowOrPopup.IsAncestorOf(_CurrentDragHandler.DragSource);

                // The child of the popup doesn't have to be set at the time when the 
                // window enters. Use this assumption for the multiwindow detection.

                UIElement popupContent = ((Popup)windowOrPopup).Child;

                if (popupContent != null)
                    return popupContent.IsAncestorOf(_CurrentDragHandler.DragSource);

                return false;
            }

            static void ActiveWindowOrPopup_PreviewDragOver(object sender, DragEventArgs e)
            {
                _LeavingActiveWindowOrPopup = false;

                if (_AdornerWindow == null)
                    _CurrentDragHandler.ShowAdorner(e);
            }

            static void ActiveWindowOrPopup_DragLeave(object sender, DragEventArgs e)
            {
                _LeavingActiveWindowOrPopup = true;

                // DragLeave also fires when the pointer moves between child elements. The cleanup
                // is delayed to ContextIdle so that a following PreviewDragEnter or
                // PreviewDragOver can clear the flag first and keep the window active.
                _ActiveWindowOrPopup.Dispatcher.BeginInvoke(() =>
                {
                    if (_LeavingActiveWindowOrPopup && _CurrentDragHandler != null)
                    {
                        _LeavingActiveWindowOrPopup = false;

                        if (_AdornerWindow == null)
                            _CurrentDragHandler.RemoveAdorner();

                        RemoveActiveWindowOrPopupEventHandlers(_ActiveWindowOrPopup);
                        _ActiveWindowOrPopup.AllowDrop = _ActiveWindowAllowsDrop;
                        _ActiveWindowOrPopup = null;
                    }
                }, DispatcherPriority.ContextIdle);


            }

            /// <summary>
            /// When dropping outside the source is not allowed, the drop effect is set to None and
            /// any drop highlight is removed. This runs after drop targets inside, so their own
            /// handling has already happened.
            /// </summary>
            static void ActiveWindowOrPopup_DragEnterOrOver(object sender, DragEventArgs e)
            {
                e.Handled = true;

                if (DragDrop.GetRemoveItemWhenDroppedOutsideDragSource(_CurrentDragHandler.DragSource) == false)
                {
                    e.Effects = DragDropEffects.None;

                    if (_CurrentDragHandler.ActiveDropHandler != null)
                        _CurrentDragHandler.ActiveDropHandler.RemoveAdorner();
                }
            }

            /// <summary>
            /// Only a bubbling Drop that no drop target handled reaches here, so in Move mode an
            /// item dropped outside every target is removed from the source.
            /// </summary>
            static void ActiveWindowOrPopup_Drop(object sender, DragEventArgs e)
            {
                DropAction dropAction = DragDrop.GetDropAction(_CurrentDragHandler.DragSource);
                if (dropAction == DropAction.Move)
                {
                    _CurrentDragHandler.RemoveDataFromSource();
                }
            }

            static void AddActiveWindowOrPopupEventHandlers(FrameworkElement activeWindowOrPopup)
            {
                // when in single window mode the items must be removed from the current container and
                // be shown in adorner window

                if (_AdornerWindow == null)
                {
                    activeWindowOrPopup.PreviewDragEnter += ActiveWindowOrPopup_PreviewDragOver;
                    activeWindowOrPopup.PreviewDragOver += ActiveWindowOrPopup_PreviewDragOver;
                    activeWindowOrPopup.DragLeave += ActiveWindowOrPopup_DragLeave;
                }

                activeWindowOrPopup.DragEnter += ActiveWindowOrPopup_DragEnterOrOver;
                activeWindowOrPopup.DragOver += ActiveWindowOrPopup_DragEnterOrOver;

                if (DragDrop.GetRemoveItemWhenDroppedOutsideDragSource(_CurrentDragHandler.DragSource))
                    activeWindowOrPopup.Drop += ActiveWindowOrPopup_Drop;
            }

            static void RemoveActiveWindowOrPopupEventHandlers(FrameworkElement activeWindowOrPopup)
            {
                activeWindowOrPopup.PreviewDragEnter -= ActiveWindowOrPopup_PreviewDragOver;
                activeWindowOrPopup.PreviewDragOver -= ActiveWindowOrPopup_PreviewDragOver;
                activeWindowOrPopup.DragLeave -= ActiveWindowOrPopup_DragLeave;
                activeWindowOrPopup.DragEnter -= ActiveWindowOrPopup_DragEnterOrOver;
                activeWindowOrPopup.DragOver -= ActiveWindowOrPopup_DragEnterOrOver;

                // This reads the same option as Add, so it fails if the option changes while the
                // drag is in progress.
                if (DragDrop.GetRemoveItemWhenDroppedOutsideDragSource(_CurrentDragHandler.DragSource))
                    activeWindowOrPopup.Drop -= ActiveWindowOrPopup_Drop;
            }

            static void CreateAdornerWindow(bool enableMultiWindowSupport)
            {
                // The window is not activated and stays on top so it never takes focus from the
                // drag source while covering the pointer.
                _AdornerWindow = new TransparentWindow
                                     {
                                         ShowInTaskbar = false,
                                         Topmost = true,
                                         Content = new Grid(),
                                         ShowActivated = false
                                     };

                if (enableMultiWindowSupport)
                {
                    // It spans all monitors, so the preview can follow the pointer across every
                    // screen.
                    _AdornerWindow.Width = SystemParameters.VirtualScreenWidth;
                    _AdornerWindow.Height = SystemParameters.VirtualScreenHeight;
                    _AdornerWindow.Top = SystemParameters.VirtualScreenTop;
                    _AdornerWindow.Left = SystemParameters.VirtualScreenLeft;
                }
                else
                {

                    Window dragSourceWindow = Window.GetWindow(_CurrentDragHandler.DragSource);

                    if (dragSourceWindow != null)
                    {
                        WINDOWINFO rect = NativeMethods.GetWindowInfo(
                                new WindowInteropHelper(dragSourceWindow).Handle);

                        // The client rectangle comes from Win32 in device pixels and is converted
                        // to WPF units.
                        PresentationSource source = PresentationSource.FromVisual(dragSourceWindow);
                        System.Windows.Media.Matrix fromDevice = source != null && source.CompositionTarget != null
                            ? source.CompositionTarget.TransformFromDevice : System.Windows.Media.Matrix.Identity;
                        Point topLeft = fromDevice.Transform(new Point(rect.rcClient.Left, rect.rcClient.Top));
                        Point bottomRight = fromDevice.Transform(new Point(rect.rcClient.Right, rect.rcClient.Bottom));
                        _AdornerWindow.Left = topLeft.X;
                        _AdornerWindow.Top = topLeft.Y;
                        _AdornerWindow.Width = bottomRight.X - topLeft.X;
                        _AdornerWindow.Height = bottomRight.Y - topLeft.Y;
                    }
                    else
                    {
                        // With no source window, no adorner window is shown and no timer starts,
                        // so _AdornerWindow is closed and cleared and the preview is drawn in place.
                        _AdornerWindow.Close();
                        _AdornerWindow = null;
                        return;
                    }
                }

                // must recreate earlier created adorner
                if (_CurrentDragHandler.DragAdorner != null)
                    _CurrentDragHandler.RemoveAdorner();

                // remove adorner event handlers from the window
                if (_ActiveWindowOrPopup != null)
                    RemoveActiveWindowOrPopupEventHandlers(_ActiveWindowOrPopup);

                _AdornerWindow.Show();

                // Start the adorner positioning timer.
                // This is used when mouse is outside the drop target.

                _AdornerUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
                _AdornerUpdateTimer.Tick += AdornerUpdateTimer_Tick;
                _AdornerUpdateTimer.Start();
            }

            private static void AdornerUpdateTimer_Tick(object sender, EventArgs e)
            {
                if (_CurrentDragHandler.DragAdorner == null)
                {
                    _CurrentDragHandler.DragAdorner = _CurrentDragHandler.CreateAdorner(_AdornerWindow.Content as FrameworkElement);

                    if (_CurrentDragHandler.DragAdorner == null)
                    {
                        // If no template produces an adorner, the timer stops for good instead of
                        // retrying every tick.
                        _AdornerUpdateTimer.Stop();
                        return;
                    }
                }

                _CurrentDragHandler.DragAdorner.SetPosition(MousePositionExtension.TrueCursorPosition(_AdornerWindow));
            }
        }
        #endregion
               
        /// <summary>
        /// Runs a blocking OLE drag. The finally block always restores the cursor, the AllowDrop
        /// values and the adorners, then raises DragComplete, even if DoDragDrop throws.
        /// </summary>
        internal void DoDrag()
        {
            if (DragSource == null || Data == null)
                return;

            DragSource.GiveFeedback += DragSource_GiveFeedback;

            // Mouse capture is released first because a held capture would keep mouse events away
            // from the drag loop.
            if (Mouse.Captured != null)
                Mouse.Capture(null, CaptureMode.None);

            // prepare the element for dropping (create a drag handler)
            DragInProcess = true;
            AdornerHelper.SetCurrentDragHandler(this);

            // The payload is stored under the library's own format, so other applications do not
            // recognise it.
            DataObject dataObject = new DataObject(DragDrop.DataFormat.Name, Data);

            try
            {
                System.Windows.DragDrop.DoDragDrop(DragSource, dataObject, DragDropEffects.Copy | DragDropEffects.Move);
            }
            catch
            {
            }
            finally
            {
                // reset the global cursor
                Mouse.OverrideCursor = null;
                DragInProcess = false;

                // remove event handlers
                DragSource.GiveFeedback -= DragSource_GiveFeedback;

                // detach the event handlers and free the handler
                AdornerHelper.ClearCurrentDragHandler();

                if (ActiveDropHandler != null)
                {
                    ActiveDropHandler.Abort();
                    ActiveDropHandler = null;
                }

                DragSource = null;
                OnDragComplete();
            }
        }

        private void DragSource_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // The default cursors are replaced only while a preview is shown over one of this
            // application's windows or popups. Elsewhere the system cursors are kept.
            if (DragAdorner != null && e.Effects != DragDropEffects.None 
                && WindowExtensions.GetWindowOrPopupAtMousePosition() != null)
            {
                // We need to cancel the default cursor because it cleans 
                // up slightly after our adorner.

                e.UseDefaultCursors = false;

                // This makes the cursor just stop shaking. You do lose the cursor approriate for the 
                // dropable object, but I found this to look more fluid then having the "?" symbol for 
                // sure. Example is copying an Excel cell onto the Desktop.  Normally you would get
                // a "?" symbol at first dragging, then the quick change to a small box as you go onto the desktop.

                Mouse.OverrideCursor = Cursors.Arrow;
                e.Handled = true;
            }
        }

        protected virtual void OnDragComplete()
        {
            if (DragComplete != null)
                DragComplete(this, EventArgs.Empty);
        }

        protected virtual void ShowAdorner(DragEventArgs e)
        {
            // in single window mode the drag handler is active all the time
            // and it creates the adorner when it is required
            if (DragAdorner == null)
                DragAdorner = CreateAdorner();

            if (DragAdorner != null)
            {
                // The position is taken relative to the adorned element, so the preview lines up
                // with the pointer in that element's coordinates.
                Point adornerPosition = e.GetPosition(DragAdorner.AdornedElement);
                DragAdorner.SetPosition(adornerPosition);
            }
        }

        /// <summary>
        /// Creates the drag adorner. This method is called only one time during
        /// the drag operation.
        /// </summary>
        [Obsolete("Recommendation is to use CreateAdorner override which takes one UIElement as parameter.")]
        protected virtual IDragDropAdorner CreateAdorner()
        {
            return CreateAdorner(DragSource);
        }

        protected virtual IDragDropAdorner CreateAdorner(UIElement adornedElement)
        {
            if (DragSource == null)
                return null;

            var dragAdornerTemplate = DragDrop.GetDragAdornerTemplate(DragSource);
            if (dragAdornerTemplate != null)
            {
                // The preview sits at an offset of 2,15 from the pointer so that it does not cover
                // the cursor's hot spot.
                return new TemplatedDragDropAdorner(adornedElement, dragAdornerTemplate, Data)
                {
                    PositionOffset = new Point(2, 15)
                };
            }

            return null;
        }

        protected void RemoveAdorner()
        {
            if (DragAdorner != null)
            {
                DragAdorner.Detach();
                DragAdorner = null;
            }
        }


        public DependencyObject OriginalDragSource { get; private set; }

        /// <summary>
        /// Gets or sets the currently active drop target.
        /// </summary>
        public virtual DropHandler ActiveDropHandler { get; set; }

        public virtual UIElement DragSource { get; private set; }

        protected internal virtual void RemoveDataFromSource()
        {
            
        }
    }
}
