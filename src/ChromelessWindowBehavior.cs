/*
 * Turns a WPF Window into a borderless window that keeps native move, resize, snap and maximize
 * behaviour. It does this by hooking the window's Win32 message procedure and answering the
 * non-client messages itself. Setting the IsChromeless attached property creates one instance per
 * window, stored in a private attached property; later changes call Attach or Detatch on that
 * instance. Attach binds the WindowCommands routed commands to handlers that post WM_SYSCOMMAND,
 * and installs the message hook once an HWND exists. WinProc reads the attached properties on each
 * message: ResizeBorderThickness for hit testing, HidesTaskbarWhenMaximized for maximize bounds,
 * and HasDropShadow for the DWM frame.
 */
namespace DevComponents.WPF.Controls
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Automation.Provider;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Interop;

    public class ChromelessWindowBehavior
    {
        /// <summary>
        /// The window this instance controls, fixed at construction; every handler reads its state
        /// and every hook targets its HWND.
        /// </summary>
        private readonly Window _Window;

        /// <summary>
        /// Native handle captured by SetupInterop. It stays zero until the window has a source and
        /// is reset to zero by Detatch.
        /// </summary>
        private IntPtr _Hwnd;

        /// <summary>
        /// Source whose hook runs WinProc; it is non-null only while the hook is installed, so
        /// Detatch can tell whether RemoveHook is needed.
        /// </summary>
        private HwndSource _HwndSource;

        /// <summary>
        /// First ResizeGrip found in the window's visuals, or null. When null, hit testing falls
        /// back to the resize border alone.
        /// </summary>
        private FrameworkElement _ResizeGrip;

        /// <summary>
        /// Used with SetWindowPos to make Windows recalculate the frame, and so resend
        /// WM_NCCALCSIZE, without moving, sizing, activating or reordering the window.
        /// </summary>
        private const SWP _SwpFlags = SWP.DRAWFRAME | SWP.NOACTIVATE | SWP.NOMOVE | SWP.NOOWNERZORDER | SWP.NOSIZE | SWP.NOZORDER;

        /// <summary>
        /// Holds the behaviour instance created for a window, so toggling IsChromeless reuses that
        /// instance instead of creating another.
        /// </summary>
        private static readonly DependencyProperty _ChromelessBehaviorProperty = DependencyProperty.RegisterAttached(
           "_ChromelessBehavior", typeof(ChromelessWindowBehavior), typeof(ChromelessWindowBehavior), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Static field initializers run before this body, so _ChromelessBehaviorProperty is
        /// already registered when the IsChromeless callback first reads it.
        /// </summary>
        static ChromelessWindowBehavior()
        {
            IsChromelessProperty = DependencyProperty.RegisterAttached(
                "IsChromeless",
                typeof(bool),
                typeof(ChromelessWindowBehavior),
                new FrameworkPropertyMetadata(false, (s, e) =>
                {
                    // The callback runs only when the value actually changes, so Attach and
                    // Detatch alternate for a given window.
                    var instance = (ChromelessWindowBehavior)s.GetValue(_ChromelessBehaviorProperty);
                    if ((bool)e.NewValue)
                    {
                        if (instance == null)
                        {
                            // The constructor attaches immediately, so the first true value needs
                            // no separate Attach call.
                            instance = new ChromelessWindowBehavior((Window)s, true);
                            s.SetValue(_ChromelessBehaviorProperty, instance);
                        }
                        else
                            instance.Attach();
                    }
                    else
                    {
                        if (instance != null)
                            instance.Detatch();
                    }
                }));

            // Runs once per application domain and changes the shared CloseCommand, so Ctrl+F4
            // closes any window that has this binding.
            WindowCommands.CloseCommand.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Control));
        }

        /// <summary>
        /// With attach false, the caller must call Attach itself before commands or hooks take
        /// effect.
        /// </summary>
        public ChromelessWindowBehavior(Window window, bool attach = true)
        {
            _Window = window;
            if (attach)
                Attach();
        }

        public static bool GetIsChromeless(Window obj)
        {
            return (bool)obj.GetValue(IsChromelessProperty);
        }

        public static void SetIsChromeless(Window obj, bool value)
        {
            obj.SetValue(IsChromelessProperty, value);
        }

        public static readonly DependencyProperty IsChromelessProperty;

        #region Implementation

        /// <summary>
        /// Each call adds another set of command bindings and event handlers, so a call must follow
        /// construction without attach or a Detatch call.
        /// </summary>
        public void Attach()
        {
            _Window.CommandBindings.Add(new CommandBinding(WindowCommands.MinimizeCommand, MinimizeCommandExecuted, MinimizeCommandCanExecute));
            _Window.CommandBindings.Add(new CommandBinding(WindowCommands.MaximizeCommand, MaximizeCommandExecuted, MaximizeCommandCanExecute));
            _Window.CommandBindings.Add(new CommandBinding(WindowCommands.RestoreCommand, RestoreCommandExecuted, RestoreCommandCanExecute));
            _Window.CommandBindings.Add(new CommandBinding(WindowCommands.MoveCommand, MoveCommandExecuted, MoveCommandCanExecute));
            _Window.CommandBindings.Add(new CommandBinding(WindowCommands.SizeCommand, SizeCommandExecuted, SizeCommandCanExecute));
            _Window.CommandBindings.Add(new CommandBinding(WindowCommands.CloseCommand, CloseCommandExecuted));

            // According to MSDN the HwndSource does not become valid until after the
            // SourceInitialized event has been fired. If this call fails because of
            // that then we will handle it initially on SourceInitialized, and if
            // it succeeds then all good.
            if (!SetupInterop())
                _Window.SourceInitialized += HandleWindowSourceInitialized;

            // If no grip is found and the window is already loaded, _ResizeGrip stays null and
            // only the border hit test is used.
            _ResizeGrip = _Window.GetVisuals<ResizeGrip>().FirstOrDefault();

            // Since the first visual tree pass has already happened
            // we should wait until the Window is loaded to do the search
            if (_ResizeGrip == null && !_Window.IsLoaded)
                _Window.Loaded += HandleWindowLoaded;

            // Closing runs Detatch, so the message hook and bindings do not outlive the window.
            _Window.Closed += HandleWindowClosed;
            // Window state drives every CanExecute result below, so command availability is
            // requeried on each state change.
            _Window.StateChanged += HandleWindowStateChanged;
        }

        /// <summary>
        /// Unhooks the window without destroying it, and removes the window command bindings
        /// that Attach added.
        /// </summary>
        public void Detatch()
        {
            // The hook exists only if SetupInterop succeeded, so a Detatch before source
            // initialization skips RemoveHook.
            if (_HwndSource != null)
            {
                _HwndSource.RemoveHook(WinProc);
                _HwndSource = null;
            }

            _Hwnd = IntPtr.Zero;
            // Removes a pending deferred setup, so a later SourceInitialized event cannot install
            // the hook after detaching.
            _Window.SourceInitialized -= HandleWindowSourceInitialized;

            _Window.ClearValue(Window.WindowStyleProperty);

            // Matches any binding whose routed command is owned by WindowCommands, including ones
            // not added by Attach. ToList takes a copy first, because the collection is changed
            // inside the loop.
            foreach (CommandBinding binding in _Window.CommandBindings.OfType<CommandBinding>().Where(b => b.Command is RoutedCommand command && command.OwnerType == typeof(WindowCommands)).ToList())
                _Window.CommandBindings.Remove(binding);

            _Window.Closed -= HandleWindowClosed;
            _Window.StateChanged -= HandleWindowStateChanged;
        }

        /// <summary>
        /// The handlers are stored on the window as a bubbling routed event. WinProc raises it on
        /// every non-client left-button press.
        /// </summary>
        public event RoutedEventHandler ResizeBorderClick
        {
            add { _Window.AddHandler(ResizeBorderClickEvent, value); }
            remove { _Window.RemoveHandler(ResizeBorderClickEvent, value); }
        }

        public static bool GetHasDropShadow(Window obj)
        {
            return (bool)obj.GetValue(HasDropShadowProperty);
        }

        public static void SetHasDropShadow(Window obj, bool value)
        {
            obj.SetValue(HasDropShadowProperty, value);
        }

        /// <summary>
        /// The setter uses SetCurrentValue so bindings or styles on the window stay in place. The
        /// value is read only in DwmExtendGlassFrame, so a change takes effect at the next setup or
        /// composition change.
        /// </summary>
        public bool HasDropShadow
        {
            get { return (bool)_Window.GetValue(HasDropShadowProperty); }
            set { _Window.SetCurrentValue(HasDropShadowProperty, value); }
        }

        public static readonly RoutedEvent ResizeBorderClickEvent = EventManager.RegisterRoutedEvent(
           "ResizeBorderClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ChromelessWindowBehavior));

        public static readonly DependencyProperty HasDropShadowProperty = DependencyProperty.RegisterAttached(
          "HasDropShadow", typeof(bool), typeof(ChromelessWindowBehavior), new FrameworkPropertyMetadata(true));


        /// <summary>
        /// Read by the WM_GETMINMAXINFO handler. When true, the maximized window covers the whole
        /// monitor instead of just its work area.
        /// </summary>
        public static bool GetHidesTaskbarWhenMaximized(DependencyObject obj)
        {
            return (bool)obj.GetValue(HidesTaskbarWhenMaximizedProperty);
        }

        public static void SetHidesTaskbarWhenMaximized(DependencyObject obj, bool value)
        {
            obj.SetValue(HidesTaskbarWhenMaximizedProperty, value);
        }

        public static readonly DependencyProperty HidesTaskbarWhenMaximizedProperty = DependencyProperty.RegisterAttached(
          "HidesTaskbarWhenMaximized", typeof(bool), typeof(ChromelessWindowBehavior), new PropertyMetadata(false));


        public static Thickness GetResizeBorderThickness(Window obj)
        {
            return (Thickness)obj.GetValue(ResizeBorderThicknessProperty);
        }

        public static void SetResizeBorderThickness(Window obj, Thickness value)
        {
            obj.SetValue(ResizeBorderThicknessProperty, value);
        }

        /// <summary>
        /// Read on every WM_NCHITTEST, so a change applies to the next mouse move. The setter keeps
        /// bindings by using SetCurrentValue.
        /// </summary>
        public Thickness ResizeBorderThickness
        {
            get { return (Thickness)_Window.GetValue(ResizeBorderThicknessProperty); }
            set { _Window.SetCurrentValue(ResizeBorderThicknessProperty, value); }
        }

        /// <summary>
        /// The default gives a 5-unit resize band on each side, measured in window coordinates.
        /// </summary>
        public static readonly DependencyProperty ResizeBorderThicknessProperty = DependencyProperty.RegisterAttached(
          "ResizeBorderThickness",
          typeof(Thickness),
          typeof(ChromelessWindowBehavior),
          new FrameworkPropertyMetadata(new Thickness(5d)));

        /// <summary>
        /// Keyboard sizing is offered only for a normal window whose ResizeMode allows resizing.
        /// </summary>
        private void SizeCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _Window.WindowState == WindowState.Normal
                && (_Window.ResizeMode == ResizeMode.CanResize || _Window.ResizeMode == ResizeMode.CanResizeWithGrip);
        }

        private void SizeCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Posting SC_SIZE asks Windows to start its own keyboard sizing loop. The call returns
            // before any state change, and StateChanged then refreshes CanExecute.
            NativeMethods.PostMessage(_Hwnd, WM.SYSCOMMAND, (IntPtr)SC.SIZE, IntPtr.Zero);
        }

        private void MoveCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _Window.WindowState == WindowState.Normal;
        }

        private void MoveCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NativeMethods.PostMessage(_Hwnd, WM.SYSCOMMAND, (IntPtr)SC.MOVE, IntPtr.Zero);
        }

        private void RestoreCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled while the window is minimized or maximized. For example, after a maximize,
            // StateChanged requeries and Restore becomes available.
            e.CanExecute = _Window.WindowState != WindowState.Normal;
        }

        private void RestoreCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NativeMethods.PostMessage(_Hwnd, WM.SYSCOMMAND, (IntPtr)SC.RESTORE, IntPtr.Zero);
        }

        /// <summary>
        /// Close is routed through SC_CLOSE rather than Window.Close, so it follows the same native
        /// path as the system menu. This binding has no CanExecute handler.
        /// </summary>
        private void CloseCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NativeMethods.PostMessage(_Hwnd, WM.SYSCOMMAND, (IntPtr)SC.CLOSE, IntPtr.Zero);
        }

        private void MinimizeCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NativeMethods.PostMessage(_Hwnd, WM.SYSCOMMAND, (IntPtr)SC.MINIMIZE, IntPtr.Zero);
        }

        private void MinimizeCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Minimize is refused only for NoResize and when the window is already minimized.
            e.CanExecute = _Window.ResizeMode != ResizeMode.NoResize
                && _Window.WindowState != WindowState.Minimized;
        }

        private void MaximizeCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NativeMethods.PostMessage(_Hwnd, WM.SYSCOMMAND, (IntPtr)SC.MAXIMIZE, IntPtr.Zero);
        }

        private void MaximizeCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Compared with Minimize, this also excludes CanMinimize, so a CanMinimize window can
            // minimize but not maximize.
            e.CanExecute = _Window.ResizeMode != ResizeMode.NoResize
                && _Window.ResizeMode != ResizeMode.CanMinimize
                && _Window.WindowState != WindowState.Maximized;
        }

        private void HandleWindowSourceInitialized(object sender, EventArgs e)
        {
            // The handler removes itself first, so the deferred setup runs at most once per
            // Attach.
            _Window.SourceInitialized -= HandleWindowSourceInitialized;
            SetupInterop();
        }

        private void HandleWindowClosed(object sender, EventArgs e)
        {
            _Window.Closed -= HandleWindowClosed;
            Detatch();
        }

        private void HandleWindowLoaded(object sender, EventArgs e)
        {
            _Window.Loaded -= HandleWindowLoaded;
            _ResizeGrip = _Window.GetVisuals<ResizeGrip>().FirstOrDefault();
        }

        private void HandleWindowStateChanged(object sender, EventArgs e)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private bool SetupInterop()
        {
            // WindowInteropHelper returns zero before the HWND exists; Attach then defers setup to
            // SourceInitialized.
            _Hwnd = new WindowInteropHelper(_Window).Handle;
            if (_Hwnd == IntPtr.Zero)
                return false;

            _HwndSource = HwndSource.FromHwnd(_Hwnd);
            if (_HwndSource == null)
                return false;

            // From here on, WinProc sees this window's messages before WPF's default handling.
            _HwndSource.AddHook(WinProc);

            // Removes the overlapped-window style bits and then adds back only the thick frame, so
            // the native sizing frame style is kept.
            ModifyStyle(WS.TILEDWINDOW, WS.THICKFRAME);

            _HwndSource.SizeToContent = SizeToContent.Manual;

            // The style change above takes effect only after this frame refresh, which resends
            // WM_NCCALCSIZE so the hook can remove the non-client area.
            NativeMethods.SetWindowPos(_Hwnd, IntPtr.Zero, 0, 0, 0, 0, _SwpFlags);

            if (NativeMethods.DwmIsCompositionEnabled())
                DwmExtendGlassFrame();

            return true;
        }

        /// <summary>
        /// The caller's variable is cleared before deletion, so a second call with the same
        /// reference finds zero and deletes nothing.
        /// </summary>
        public static void SafeDeleteObject(ref IntPtr gdiObject)
        {
            IntPtr ptr = gdiObject;
            gdiObject = IntPtr.Zero;
            if (IntPtr.Zero != ptr)
                NativeMethods.DeleteObject(ptr);
        }

        /// <summary>
        /// For each listed message, the handler sets handled and the return value. All other
        /// messages go on to default processing with a zero result.
        /// </summary>
        private IntPtr WinProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            WM uMsg = (WM)msg;
            switch (uMsg)
            {
                case WM.NCLBUTTONDOWN:
                    // Raises ResizeBorderClick and still leaves handled false, so Windows goes on
                    // with its drag or resize.
                    return HandleWM_NCLButtonDown(out handled);

                case WM.NCCALCSIZE:
                    return HandleWM_NCCalcSize(out handled);

                case WM.NCHITTEST:
                    return HandleWM_NCHitTest(lParam, out handled);

                case WM.NCACTIVATE:
                    return HandleWM_NCActivate(wParam, out handled);

                case WM.DWMCOMPOSITIONCHANGED:
                    return HandleWM_DwmCompositionChanged(out handled);

                case WM.SETICON:
                case WM.SETTEXT:
                    return HandleWM_SetTextOrIcon(uMsg, wParam, lParam, out handled);

                case WM.GETMINMAXINFO:
                    return HandleWM_GetMinMaxInfo(lParam, out handled);

                default:
                    handled = false;
                    return IntPtr.Zero;
            }
        }

        private IntPtr HandleWM_NCLButtonDown(out bool handled)
        {
            // The behaviour instance is the event source, so handlers receive this object rather
            // than the window.
            var routedEvent = new RoutedEventArgs(ResizeBorderClickEvent, this);
            _Window.RaiseEvent(routedEvent);

            handled = false;
            return IntPtr.Zero;
        }

        private IntPtr HandleWM_GetMinMaxInfo(IntPtr lParam, out bool handled)
        {
            // Every field is written back at the end. If no monitor is found, the structure
            // returns unchanged but still counts as handled.
            MINMAXINFO Minmax = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            IntPtr appMontor = NativeMethods.MonitorFromWindow(_Hwnd, (uint)MONITOR.MONITOR_DEFAULTTONEAREST);
            if (appMontor != IntPtr.Zero)
            {
                var borderThickness = _Window.BorderThickness;
                var monitorInfo = NativeMethods.GetMonitorInfo(appMontor);

                RECT workingArea = monitorInfo.rcWork;
                RECT monitorArea = monitorInfo.rcMonitor;

                // Max position is relative to the monitor. With a 1920x1080 monitor and a
                // 1920x1040 work area, the position is (0,0) and the size is 1920x1080 here, or
                // 1920x1040 in the else branch.
                if (GetHidesTaskbarWhenMaximized(_Window))
                {
                    Minmax.ptMaxPosition.x = 0;
                    Minmax.ptMaxPosition.y = 0;
                    Minmax.ptMaxSize.x = Math.Abs(monitorArea.Right - monitorArea.Left);
                    Minmax.ptMaxSize.y = Math.Abs(monitorArea.Bottom - monitorArea.Top);
                }
                else
                {
                    Minmax.ptMaxPosition.x = Math.Abs(workingArea.Left - monitorArea.Left);
                    Minmax.ptMaxPosition.y = Math.Abs(workingArea.Top - monitorArea.Top);
                    Minmax.ptMaxSize.x = Math.Abs(workingArea.Right - workingArea.Left);
                    Minmax.ptMaxSize.y = Math.Abs(workingArea.Bottom - workingArea.Top);
                }

                // The window border is pushed outside the visible area. With BorderThickness 1 on
                // every side, the position becomes (-1,-1) and the work-area size becomes
                // 1922x1042; Ceiling turns a 0.5 border into 1.
                Minmax.ptMaxPosition.x -= (int)Math.Ceiling(borderThickness.Left);
                Minmax.ptMaxPosition.y -= (int)Math.Ceiling(borderThickness.Top);

                Minmax.ptMaxSize.x += (int)Math.Ceiling(borderThickness.Right + borderThickness.Left);
                Minmax.ptMaxSize.y += (int)Math.Ceiling(borderThickness.Top + borderThickness.Bottom);

                // MinWidth and MinHeight are copied as pixel values with rounding, for example
                // 150.4 becomes 150.
                Minmax.ptMinTrackSize.x = (int)Math.Round(_Window.MinWidth);
                Minmax.ptMinTrackSize.y = (int)Math.Round(_Window.MinHeight);

                // Applied last, so the auto-hide reduction is made from the border-adjusted size.
                Minmax = AdjustMinMaxInfoForAutoHide(_Hwnd, appMontor, Minmax);
            }

            Marshal.StructureToPtr(Minmax, lParam, true);

            handled = true;
            return IntPtr.Zero;
        }

        private IntPtr HandleWM_SetTextOrIcon(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled)
        {
            // Disable redrawing.
            bool wasVisible = ModifyStyle(WS.VISIBLE, WS.OVERLAPPED);

            // Call default window procedure code to change the text or icon.
            NativeMethods.DefWindowProc(_Hwnd, uMsg, wParam, lParam);

            // Re-enable redrawing if it was previously visible.
            if (wasVisible)
                ModifyStyle(WS.OVERLAPPED, WS.VISIBLE);

            // DefWindowProc has already applied the text or icon, so WPF's own processing is
            // skipped.
            handled = true; return IntPtr.Zero;
        }

        private IntPtr HandleWM_NCActivate(IntPtr wParam, out bool handled)
        {
            // Default activation processing runs with a fixed lParam in place of the message's
            // own, and its result is returned as handled.
            handled = true;
            return NativeMethods.DefWindowProc(
                _Hwnd,
                WM.NCACTIVATE,
                wParam,
                new IntPtr(-1));
        }

        private IntPtr HandleWM_NCCalcSize(out bool handled)
        {
            // Handle this message to eliminate the standard nonclient area.
            handled = true; return new IntPtr(0x300);
        }

        private IntPtr HandleWM_DwmCompositionChanged(out bool handled)
        {
            // Composition can be switched on again while the window is open, so the glass frame is
            // reapplied. Leaving handled false lets WPF see the change too.
            if (NativeMethods.DwmIsCompositionEnabled())
                DwmExtendGlassFrame();

            handled = false;
            return IntPtr.Zero;
        }

        private IntPtr HandleWM_NCHitTest(IntPtr lParam, out bool handled)
        {
            handled = true;
            // Windows that cannot be resized report client everywhere, so no edge or corner shows
            // a sizing cursor.
            if (_Window.ResizeMode == ResizeMode.NoResize || _Window.ResizeMode == ResizeMode.CanMinimize)
                return new IntPtr((int)HT.CLIENT);

            // Screen coordinates arrive packed in lParam. They are converted to window units
            // before being compared with the border thickness and the actual size.
            Point ptMouseScreen = new Point(LOWORD((int)(long)lParam), HIWORD((int)(long)lParam));
            Point ptMouseWindow = _Window.PointFromScreen(ptMouseScreen);

            HT ht = HT.CLIENT;
            if (_ResizeGrip != null)
            {
                // transform the point to be relative to the ResizeGrip
                Point ptGripToMouse = _Window.TranslatePoint(ptMouseWindow, _ResizeGrip);

                // The grip decides the result only when the pointer lies inside its bounds. A grip
                // with centered alignment returns CLIENT, so the border test below still runs.
                if (ptGripToMouse.X >= 0 && ptGripToMouse.Y >= 0
                    && ptGripToMouse.X <= _ResizeGrip.ActualWidth && ptGripToMouse.Y <= _ResizeGrip.ActualHeight)
                    ht = GetNCHitTestResult(_ResizeGrip);
            }

            if (ht == HT.CLIENT)
            {
                bool top = false;
                bool bottom = false;
                bool left = false;
                bool right = false;

                var resizeBorderThickness = ResizeBorderThickness;

                // Top is tested before bottom, and left before right. In an 800x600 window with a
                // 5-unit border, the point (3,598) is bottom and left, giving BOTTOMLEFT.
                if (ptMouseWindow.Y < resizeBorderThickness.Top)
                {
                    top = true;
                }
                else if (ptMouseWindow.Y >= (_Window.ActualHeight - resizeBorderThickness.Bottom))
                {
                    bottom = true;
                }

                if (ptMouseWindow.X < resizeBorderThickness.Left)
                {
                    left = true;
                }
                else if (ptMouseWindow.X >= (_Window.ActualWidth - resizeBorderThickness.Right))
                {
                    right = true;
                }

                ht = GetNCHitTestResult(left, top, right, bottom);
            }

            return new IntPtr((int)ht);
        }

        /// <summary>
        /// Maps the grip's alignment to a sizing edge. In right-to-left layout, Left alignment
        /// places the grip on the right, so the horizontal checks are mirrored: a Left, Bottom grip
        /// in RightToLeft gives BOTTOMRIGHT.
        /// </summary>
        private HT GetNCHitTestResult(FrameworkElement grip)
        {
            HT ht;
            FlowDirection fd = _Window.FlowDirection;
            if ((fd == FlowDirection.LeftToRight && grip.HorizontalAlignment == HorizontalAlignment.Right)
                || (fd == FlowDirection.RightToLeft && grip.HorizontalAlignment == HorizontalAlignment.Left))
            {
                if (grip.VerticalAlignment == VerticalAlignment.Bottom)
                    ht = HT.BOTTOMRIGHT;
                else if (grip.VerticalAlignment == VerticalAlignment.Top)
                    ht = HT.TOPRIGHT;
                else
                    ht = HT.RIGHT;
            }
            else if ((fd == FlowDirection.LeftToRight && grip.HorizontalAlignment == HorizontalAlignment.Left)
                || (fd == FlowDirection.RightToLeft && grip.HorizontalAlignment == HorizontalAlignment.Right))
            {
                if (grip.VerticalAlignment == VerticalAlignment.Bottom)
                    ht = HT.BOTTOMLEFT;
                else if (grip.VerticalAlignment == VerticalAlignment.Top)
                    ht = HT.TOPLEFT;
                else
                    ht = HT.LEFT;
            }
            else if (grip.VerticalAlignment == VerticalAlignment.Top)
            {
                ht = HT.TOP;
            }
            else if (grip.VerticalAlignment == VerticalAlignment.Bottom)
            {
                ht = HT.BOTTOM;
            }
            else
            {
                ht = HT.CLIENT;
            }

            return ht;
        }

        /// <summary>
        /// Corners take precedence over single edges, and with no flag set the result is CLIENT.
        /// </summary>
        private HT GetNCHitTestResult(bool left, bool top, bool right, bool bottom)
        {
            if (top)
            {
                if (left)
                    return HT.TOPLEFT;
                else if (right)
                    return HT.TOPRIGHT;
                else
                    return HT.TOP;
            }
            else if (bottom)
            {
                if (left)
                    return HT.BOTTOMLEFT;
                else if (right)
                    return HT.BOTTOMRIGHT;
                else
                    return HT.BOTTOM;
            }
            else if (left)
            {
                return HT.LEFT;
            }
            else if (right)
            {
                return HT.RIGHT;
            }
            else
            {
                return HT.CLIENT;
            }
        }

        /// <summary>
        /// Returns whether the style actually changed. SetTextOrIcon relies on this so it restores
        /// VISIBLE only when it was the one that cleared it.
        /// </summary>
        private bool ModifyStyle(WS removeStyle, WS addStyle)
        {
            // Only the low 32 bits of the style are used, which is where all WS flags lie.
            WS dwStyle = (WS)NativeMethods.GetWindowLongPtr(_Hwnd, GWL.STYLE).ToInt32();
            WS dwNewStyle = (dwStyle & ~removeStyle) | addStyle;
            if (dwStyle == dwNewStyle)
                return false;

            NativeMethods.SetWindowLongPtr(_Hwnd, GWL.STYLE, new IntPtr((int)dwNewStyle));

            return true;
        }

        private void DwmExtendGlassFrame()
        {
            // Only extend the Glass frame if dropshadow is specified
            if (!HasDropShadow || !NativeMethods.DwmIsCompositionEnabled())
                return;

            // Extends the DWM frame one pixel into the bottom of the client area, which is enough
            // for DWM to draw its frame shadow around the borderless window.
            MARGINS margins = new MARGINS { Left = 0, Top = 0, Right = 0, Bottom = 1 };
            NativeMethods.DwmExtendFrameIntoClientArea(_Hwnd, ref margins);
        }

        /// <summary>
        /// When an auto-hide taskbar sits on the window's monitor, a 2-pixel strip is left
        /// uncovered on that edge. For example, a left taskbar moves the maximized window 2 pixels
        /// right and makes it 2 pixels narrower.
        /// </summary>
        private static MINMAXINFO AdjustMinMaxInfoForAutoHide(IntPtr hwnd, IntPtr monitorContainingApplication, MINMAXINFO mmi)
        {
            IntPtr monitoWithAutoHide = NativeMethods.MonitorFromWindow(hwnd, (uint)MONITOR.MONITOR_DEFAULTTONEAREST);
            if (!monitorContainingApplication.Equals(monitoWithAutoHide))
                return mmi;

            APPBARDATA appbarData = new APPBARDATA();
            appbarData.cbSize = Marshal.SizeOf(appbarData);
            appbarData.hWnd = hwnd;
            // Fills appbarData.rc with the taskbar rectangle that GetTaskBarEdge reads.
            NativeMethods.SHAppBarMessage((int)ABM.GETTASKBARPOS, ref appbarData);

            // ABM_GETSTATE returns a bit field. Only the auto-hide bit (ABS_AUTOHIDE, 1) counts;
            // always-on-top (2) does not.
            bool autoHideEnabled = (NativeMethods.SHAppBarMessage((int)ABM.GETSTATE, ref appbarData) & 1) != 0;
            if (!autoHideEnabled)
                return mmi;

            int autoHideEdge = GetTaskBarEdge(appbarData.rc);

            switch ((ABE)autoHideEdge)
            {
                // Left and top edges move the position as well as shrinking the size. Right and
                // bottom edges only shrink it, because the far edge already moves in.
                case ABE.ABE_LEFT:
                    mmi.ptMaxPosition.x += 2;
                    mmi.ptMaxTrackSize.x -= 2;
                    mmi.ptMaxSize.x -= 2;
                    break;

                case ABE.ABE_RIGHT:
                    mmi.ptMaxSize.x -= 2;
                    mmi.ptMaxTrackSize.x -= 2;
                    break;

                case ABE.ABE_TOP:
                    mmi.ptMaxPosition.y += 2;
                    mmi.ptMaxTrackSize.y -= 2;
                    mmi.ptMaxSize.y -= 2;
                    break;

                case ABE.ABE_BOTTOM:
                    mmi.ptMaxSize.y -= 2;
                    mmi.ptMaxTrackSize.y -= 2;
                    break;

                default:
                    return mmi;
            }

            return mmi;
        }

        /// <summary>
        /// Infers the edge from the taskbar rectangle. (0,0,40,1080) gives left, (0,0,1920,40)
        /// gives top, (0,1040,1920,1080) gives bottom because Top exceeds Left, and
        /// (1880,0,1920,1080) falls through to right.
        /// </summary>
        private static int GetTaskBarEdge(RECT rc)
        {
            int autoHideEdge;
            if ((rc.Top == rc.Left) && (rc.Bottom > rc.Right))
                autoHideEdge = (int)ABE.ABE_LEFT;
            else if ((rc.Top == rc.Left) && (rc.Bottom < rc.Right))
                autoHideEdge = (int)ABE.ABE_TOP;
            else if (rc.Top > rc.Left)
                autoHideEdge = (int)ABE.ABE_BOTTOM;
            else
                autoHideEdge = (int)ABE.ABE_RIGHT;

            return autoHideEdge;
        }

        /// <summary>
        /// The cast to short keeps the sign, so coordinates on monitors left of or above the
        /// primary stay negative: 0xFFF60064 gives x 100 and y -10.
        /// </summary>
        private static int HIWORD(int i)
        {
            return (short)(i >> 16);
        }

        private static int LOWORD(int i)
        {
            return (short)(i & 0xFFFF);
        }

        #endregion Implementation
    }
}
