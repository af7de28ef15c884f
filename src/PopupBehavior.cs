/*
 * Adds attached properties to a Popup that close it on Enter, Escape or a click inside it, and
 * that bind it to a ToggleButton. Each property change finds or creates one
 * PopupToggleButtonHelper per popup, tracked through weak references in a static list. The helper
 * listens to the popup's Opened and Closed events and to the button's Checked and Unchecked
 * events, so either side opening or closing updates the other. While the popup is open it listens
 * on the popup's child for mouse-up and key-down. It also switches StaysOpen on and off around the
 * click or key that would otherwise make the popup close itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Extends Popup behavior.
    /// </summary>
    public static class PopupBehavior
    {
        /// <summary>
        /// Weak references keep this list from holding helpers alive. A helper stays reachable
        /// while the popup's Opened and Closed events reference its handlers, and becomes
        /// collectable once FreeIfNotNeeded unsubscribes them.
        /// </summary>
        private static readonly List<WeakReference> _Helpers = new List<WeakReference>();

        /// <summary>
        /// Identifies the CloseOnInternalClick dependency property.
        /// </summary>
        public static readonly DependencyProperty CloseOnInternalClickProperty =
            DependencyProperty.RegisterAttached("CloseOnInternalClick", typeof(bool), typeof(PopupBehavior), new UIPropertyMetadata(false, (s, e) =>
            {
                bool value = (bool)e.NewValue;
                // The new value doubles as the create flag, so setting false on a popup that has
                // no helper creates nothing.
                var helper = GetHelperFor((Popup)s, value);
                if (helper != null) helper.CloseOnClick = value;
            }));

        /// <summary>
        /// Gets whether popup closes on internal click property. This dependency property indicates whether popup closes when clicked internally.
        /// </summary>
        public static bool GetCloseOnInternalClick(DependencyObject obj)
        {
            return (bool)obj.GetValue(CloseOnInternalClickProperty);
        }

        /// <summary>
        /// Sets whether popup closes on internal click property. This dependency property indicates whether popup closes when clicked internally.
        /// </summary>
        public static void SetCloseOnInternalClick(DependencyObject obj, bool value)
        {
            obj.SetValue(CloseOnInternalClickProperty, value);
        }

        /// <summary>
        /// Identifies the CloseOnEscapeKey dependency property.
        /// </summary>
        public static readonly DependencyProperty CloseOnEscapeKeyProperty =
            DependencyProperty.RegisterAttached("CloseOnEscapeKey", typeof(bool), typeof(PopupBehavior), new UIPropertyMetadata(false, (s, e) =>
            {
                bool value = (bool)e.NewValue;
                var helper = GetHelperFor((Popup)s, value);
                if (helper != null) helper.CloseOnEscapeKey = value;
            }));

        /// <summary>
        /// Gets whether popup closes when Escape key is pressed property. This dependency property indicates whether popup closes when Escape key is pressed.
        /// </summary>
        public static bool GetCloseOnEscapeKey(DependencyObject obj)
        {
            return (bool)obj.GetValue(CloseOnEscapeKeyProperty);
        }

        /// <summary>
        /// Sets whether popup closes when Escape key is pressed property. This dependency property indicates whether popup closes when Escape key is pressed.
        /// </summary>
        public static void SetCloseOnEscapeKey(DependencyObject obj, bool value)
        {
            obj.SetValue(CloseOnEscapeKeyProperty, value);
        }

        /// <summary>
        /// Identifies the CloseOnEnterKey dependency property.
        /// </summary>
        public static readonly DependencyProperty CloseOnEnterKeyProperty =
            DependencyProperty.RegisterAttached("CloseOnEnterKey", typeof(bool), typeof(PopupBehavior), new UIPropertyMetadata(false, (s, e) =>
            {
                bool value = (bool)e.NewValue;
                var helper = GetHelperFor((Popup)s, value);
                if (helper != null) helper.CloseOnEnterKey = value;
            }));

        /// <summary>
        /// Gets whether popup closes when Enter key is pressed property. This dependency property indicates whether popup closes when Enter key is pressed.
        /// </summary>
        public static bool GetCloseOnEnterKey(DependencyObject obj)
        {
            return (bool)obj.GetValue(CloseOnEnterKeyProperty);
        }

        /// <summary>
        /// Sets whether popup closes when Enter key is pressed property. This dependency property indicates whether popup closes when Enter key is pressed.
        /// </summary>
        public static void SetCloseOnEnterKey(DependencyObject obj, bool value)
        {
            obj.SetValue(CloseOnEnterKeyProperty, value);
        }

        /// <summary>
        /// Identifies the ToggleButton dependency property.
        /// </summary>
        public static readonly DependencyProperty ToggleButtonProperty =
            DependencyProperty.RegisterAttached("ToggleButton", typeof(ToggleButton), typeof(PopupBehavior), new UIPropertyMetadata(null, (s, e) =>
            {
                ToggleButton button = e.NewValue as ToggleButton;
                // A helper is only created when a button is actually supplied. Clearing the button
                // on a popup without a helper is a no-op.
                var helper = GetHelperFor((Popup)s, button != null);
                if (helper != null) helper.ToggleButton = button;
            }));

        /// <summary>
        /// Gets or sets popup toggle button property value. This dependency property indicates ToggleButton that is used to expand popup.
        /// </summary>
        public static ToggleButton GetToggleButton(DependencyObject obj)
        {
            return (ToggleButton)obj.GetValue(ToggleButtonProperty);
        }

        /// <summary>
        /// Gets or sets popup toggle button property value. This dependency property indicates ToggleButton that is used to expand popup.
        /// </summary>
        public static void SetToggleButton(DependencyObject obj, ToggleButton value)
        {
            obj.SetValue(ToggleButtonProperty, value);
        }

        /// <summary>
        /// Walks the list backwards so removing dead entries does not shift indexes still to be
        /// visited. Returns the helper whose Popup matches, or creates and registers one when none
        /// matches and create is true. Otherwise it returns null.
        /// </summary>
        private static PopupToggleButtonHelper GetHelperFor(Popup popup, bool create)
        {
            PopupToggleButtonHelper helper = null;
            for (int i = _Helpers.Count - 1; i >= 0; i--)
            {
                WeakReference r = _Helpers[i];
                PopupToggleButtonHelper instance = (PopupToggleButtonHelper)r.Target;
                if (instance != null)
                {
                    if (instance.Popup == popup) helper = instance;
                }
                else _Helpers.Remove(r);
            }

            if (helper == null)
            {
                if (create)
                {
                    helper = new PopupToggleButtonHelper(popup);
                    _Helpers.Add(new WeakReference(helper));
                }
            }
            return helper;
        }

        /// <summary>
        /// Owns every event subscription linking one popup, its child content and an optional
        /// toggle button. The three flags and the button decide which behaviours are active.
        /// </summary>
        private class PopupToggleButtonHelper
        {
            ToggleButton _ToggleButton;
            bool _CloseOnEnterKey;
            bool _CloseOnEscapeKey;
            bool _CloseOnClick;

            /// <summary>
            /// Subscribes to the popup immediately. These subscriptions are what keep the helper
            /// alive despite the weak list entry.
            /// </summary>
            public PopupToggleButtonHelper(Popup popup)
            {
                Popup = popup;
                Popup.Closed += new EventHandler(Popup_Closed);
                Popup.Opened += new EventHandler(Popup_Opened);
            }

            public Popup Popup { get; private set; }

            public ToggleButton ToggleButton
            {
                get { return _ToggleButton; }
                set
                {
                    // Skipping an unchanged value prevents attaching the Checked and Unchecked
                    // handlers twice to the same button.
                    if (value == _ToggleButton) return;
                    if (_ToggleButton != null)
                    {
                        _ToggleButton.Checked -= new RoutedEventHandler(ToggleButton_Checked);
                        _ToggleButton.Unchecked -= new RoutedEventHandler(ToggleButton_Unchecked);
                    }
                    _ToggleButton = value;
                    if (_ToggleButton != null)
                    {
                        _ToggleButton.Checked += new RoutedEventHandler(ToggleButton_Checked);
                        _ToggleButton.Unchecked += new RoutedEventHandler(ToggleButton_Unchecked);
                        // A button that is already checked raises no Checked event, so the popup
                        // is opened here to match its state.
                        if (_ToggleButton.IsChecked == true) OpenPopup();
                    }
                }
            }

            public bool CloseOnEnterKey
            {
                get { return _CloseOnEnterKey; }
                set
                {
                    if (value != _CloseOnEnterKey)
                    {
                        _CloseOnEnterKey = value;
                        if (!_CloseOnEnterKey) FreeIfNotNeeded();
                    }
                }
            }

            public bool CloseOnEscapeKey
            {
                get { return _CloseOnEscapeKey; }
                set
                {
                    if (value != _CloseOnEscapeKey)
                    {
                        _CloseOnEscapeKey = value;
                        if (!_CloseOnEscapeKey) FreeIfNotNeeded();
                    }
                }
            }

            public bool CloseOnClick
            {
                get { return _CloseOnClick; }
                set
                {
                    if (value != _CloseOnClick)
                    {
                        _CloseOnClick = value;
                        if (!_CloseOnClick) FreeIfNotNeeded();
                    }
                }
            }

            /// <summary>
            /// Detaches only when no behaviour remains. Clearing Popup also stops GetHelperFor from
            /// matching this instance, so a later property change creates a fresh helper.
            /// </summary>
            private void FreeIfNotNeeded()
            {
                if (ToggleButton == null && !CloseOnClick && !CloseOnEnterKey && !CloseOnEscapeKey)
                {
                    RemoveEventHandlers();
                    Popup = null;
                }
            }

            private void RemoveEventHandlers()
            {
                if (Popup != null)
                {
                    Popup.Closed -= new EventHandler(Popup_Closed);
                    Popup.Opened -= new EventHandler(Popup_Opened);
                    FrameworkElement child = Popup.Child as FrameworkElement;
                    if (child != null)
                    {
                        child.RemoveHandler(FrameworkElement.MouseLeftButtonUpEvent, new RoutedEventHandler(PopupChild_MouseLeftButtonUp));
                        child.RemoveHandler(FrameworkElement.KeyDownEvent, new KeyEventHandler(PopupChild_KeyDown));
                    }
                }
                if (_ToggleButton != null)
                {
                    _ToggleButton.Checked -= new RoutedEventHandler(ToggleButton_Checked);
                    _ToggleButton.Unchecked -= new RoutedEventHandler(ToggleButton_Unchecked);
                }
            }

            /// <summary>
            /// Unchecking the button raises Unchecked, which runs ClosePopup again on an already
            /// closed popup. In Release mode the window-level mouse-down handler is also dropped
            /// here.
            /// </summary>
            private void Popup_Closed(object sender, EventArgs e)
            {
                if (_ToggleButton != null)
                {
                    _ToggleButton.IsChecked = false;

                    if (_ToggleButton.ClickMode == ClickMode.Release)
                    {
                        Popup.StaysOpen = false;
                        var win = Window.GetWindow(_ToggleButton);
                        if (win != null)
                        {
                            win.RemoveHandler(Window.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(HandleMouseDownWhenCheckedAndClickModeIsRelease));
                        }
                    }

                    // Focus is deferred through the dispatcher so it runs after the popup has
                    // finished closing. If the button cannot take focus, focus moves to the
                    // previous element instead.
                    _ToggleButton.Dispatcher.BeginInvoke(() =>
                        {
                            if (!_ToggleButton.Focus()) _ToggleButton.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                        });
                }

                FrameworkElement child = Popup.Child as FrameworkElement;
                if (child == null) return;

                // Removes the handlers that Popup_Opened added, whatever CloseOnClick is now.
                child.RemoveHandler(FrameworkElement.MouseLeftButtonUpEvent, new RoutedEventHandler(PopupChild_MouseLeftButtonUp));
                child.RemoveHandler(FrameworkElement.KeyDownEvent, new KeyEventHandler(PopupChild_KeyDown));
            }

            private void Popup_Opened(object sender, EventArgs e)
            {
                if (_ToggleButton != null)
                {
                    // Keeps the button in step when the popup is opened by some other route.
                    // Checking it raises Checked, which calls OpenPopup on an already open popup.
                    if (_ToggleButton.IsChecked != true) _ToggleButton.IsChecked = true;
                }

                FrameworkElement child = Popup.Child as FrameworkElement;
                if (child == null) return;

                // The final true argument registers for handled events too. That is why the child
                // handlers inspect e.Handled themselves instead of never seeing those events.
                if (CloseOnClick) child.AddHandler(FrameworkElement.MouseLeftButtonUpEvent, new RoutedEventHandler(PopupChild_MouseLeftButtonUp), true);
                child.AddHandler(FrameworkElement.KeyDownEvent, new KeyEventHandler(PopupChild_KeyDown), true);
            }

            private void ToggleButton_Checked(object sender, RoutedEventArgs e)
            {
                OpenPopup();
            }

            private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
            {
                ClosePopup();
            }

            /// <summary>
            /// Runs after a Press-mode click opened the popup while holding capture. It releases
            /// capture, unhooks itself, and clears StaysOpen so later clicks outside close the
            /// popup.
            /// </summary>
            private void ToggleButton_MouseLeftButtonUp(object sender, MouseEventArgs e)
            {
                _ToggleButton.ReleaseMouseCapture();
                _ToggleButton.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(ToggleButton_MouseLeftButtonUp);
                Popup.StaysOpen = false;
            }

            /// <summary>
            /// Runs as a window-level preview handler, also for handled events, while a
            /// Release-mode button is checked.
            /// </summary>
            private void HandleMouseDownWhenCheckedAndClickModeIsRelease(object sender, MouseButtonEventArgs e)
            {
                if (Popup.IsOpen) // If it is open
                {
                    Point p = _ToggleButton.TrueCursorPosition();
                    if (_ToggleButton.IsPointWithin(p)) // and the point is within then THIS is the actual Open popup event
                    {
                        // we don't want to close this popup so we hack it to stay opened
                        Popup.StaysOpen = true;
                        // we want to get notified when a JUST this cycle occuring mouse up happens
                        ((FrameworkElement)sender).AddHandler(FrameworkElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(HandleMouseUpWhenOpenAndClickModeIsRelease), true);
                    }
                }
            }

            private void HandleMouseUpWhenOpenAndClickModeIsRelease(object sender, MouseButtonEventArgs e)
            {
                ((FrameworkElement)sender).RemoveHandler(FrameworkElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(HandleMouseUpWhenOpenAndClickModeIsRelease));
                // Ends the StaysOpen window opened by the mouse-down handler once this single
                // mouse-up has passed, and unhooks itself so it fires only once.
                Popup.StaysOpen = false;
            }

            /// <summary>
            /// Decides closing from whether an inner control already handled the click. Unhandled
            /// clicks close only when GetVisualParent finds a MenuItem or ListBoxItem. Handled
            /// clicks close unless they came from a TextBox, a Thumb, a ComboBox part outside any
            /// ComboBoxItem, a ScrollBar, or a Calendar part other than a CalendarDayButton.
            /// </summary>
            private void PopupChild_MouseLeftButtonUp(object sender, RoutedEventArgs e)
            {
                UIElement element = (UIElement)e.OriginalSource;
                bool doClose = e.Handled;

                if (!doClose)
                {
                    if (element.GetVisualParent<MenuItem>() != null)
                        doClose = true;
                    else if (element.GetVisualParent<ListBoxItem>() != null)
                        doClose = true;
                }
                else
                {
                    if (element is TextBox)
                        doClose = false;
                    else if (element is Thumb)
                        doClose = false;
                    else if (element.GetVisualParent<ComboBox>() != null && element.GetVisualParent<ComboBoxItem>() == null)
                        doClose = false;
                    else if (element.GetVisualParent<Calendar>() != null)
                    {
                        // Example: a click on a CalendarDayButton is handled and lies inside a
                        // Calendar, but this check finds the day button, so doClose stays true and
                        // the popup closes on picking a date.
                        if (element.GetVisualParent<CalendarDayButton>() == null)
                            doClose = false;
                    }
                    else if (element.GetVisualParent<ScrollBar>() != null)
                        doClose = false;
                }

                // StaysOpen is cleared on every click, ending any StaysOpen period set earlier by
                // OpenPopup or by a key press.
                Popup.StaysOpen = false;
                if (doClose) Popup.SetCurrentValue(Popup.IsOpenProperty, false);
            }

            private void PopupChild_KeyDown(object sender, KeyEventArgs e)
            {
                // Enter and Escape each count only when their own flag is on.
                bool doClose = (CloseOnEnterKey && (e.Key == Key.Return || e.Key == Key.Return)) || (CloseOnEscapeKey && e.Key == Key.Escape);
                // A key already handled by a TextBox still closes the popup unless that TextBox
                // accepts returns. The AcceptsReturn test is made whichever key matched.
                if (doClose && e.Handled)
                {
                    TextBox tb = e.OriginalSource as TextBox;
                    if (tb != null)
                    {
                        doClose = !tb.AcceptsReturn;
                    }
                }

                if (doClose)
                {
                    e.Handled = true;
                    // Closing is deferred so the key event finishes routing before the popup and
                    // its child go away.
                    Popup.Dispatcher.BeginInvoke(() =>
                       {
                           Popup.SetCurrentValue(Popup.IsOpenProperty, false);
                       });
                }
                else
                {
                    // A handled key that does not close the popup sets StaysOpen until the
                    // matching KeyUp. PopupChild_KeyUp then unhooks itself and clears StaysOpen
                    // again.
                    if (e.Handled && !Popup.StaysOpen)
                    {
                        Popup.StaysOpen = true;
                        ((FrameworkElement)sender).AddHandler(FrameworkElement.KeyUpEvent, new KeyEventHandler(PopupChild_KeyUp), true);
                    }
                }
            }

            private void PopupChild_KeyUp(object sender, KeyEventArgs e)
            {
                ((FrameworkElement)sender).RemoveHandler(FrameworkElement.KeyUpEvent, new KeyEventHandler(PopupChild_KeyUp));
                Popup.StaysOpen = false;
            }

            /// <summary>
            /// Callers reach this only with a button set, from the ToggleButton setter or the
            /// Checked handler. In Press mode with the left button still down, the button captures
            /// the mouse and StaysOpen is set so the coming release is not taken as a click
            /// outside. In Release mode, a window-level preview handler is added to catch presses
            /// on the button while open.
            /// </summary>
            private void OpenPopup()
            {
                if (_ToggleButton.ClickMode == ClickMode.Press && Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    if (_ToggleButton.CaptureMouse())
                    {
                        _ToggleButton.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(ToggleButton_MouseLeftButtonUp);
                        Popup.StaysOpen = true;
                    }
                }
                else if (_ToggleButton.ClickMode == ClickMode.Release)
                {
                    var win = Window.GetWindow(_ToggleButton);
                    if (win != null)
                    {
                        win.AddHandler(Window.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(HandleMouseDownWhenCheckedAndClickModeIsRelease), true);
                    }
                }
                Popup.IsOpen = true;
            }

            private void ClosePopup()
            {
                // Setting IsOpen false raises Closed, so Popup_Closed also runs. It unchecks the
                // already unchecked button and removes the same window handler, which was already
                // removed here.
                Popup.IsOpen = false;

                if (_ToggleButton.ClickMode == ClickMode.Release)
                {
                    var win = Window.GetWindow(_ToggleButton);
                    if (win != null)
                    {
                        win.RemoveHandler(Window.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(HandleMouseDownWhenCheckedAndClickModeIsRelease));
                    }
                }
            }
        }
    }
}
