/*
 * Adds attached properties to ScrollViewer. HorizontalOffset and VerticalOffset push each new
 * value into ScrollToHorizontalOffset or ScrollToVerticalOffset, so a binding or animation can
 * drive the scroll position. FadeOutPeriod creates one FadeOutHelper per viewer and keeps it in a
 * static weak list; the helper hides the scroll bars, fades them in when the mouse moves, and
 * fades them out after a full period without movement. HorizontalScrollWheel turns the mouse wheel
 * into horizontal scrolling. IsVerticalScrollChainingEnabled hands wheel events to the parent once
 * the viewer cannot scroll further in that direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides additional behavior for ScrollViewer control.
    /// </summary>
    public static class ScrollViewerBehavior
    {
        #region Horizontal extension Dependency Property

        /// <summary>
        /// Identifies the HorizontalOffset dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached("HorizontalOffset", typeof(double), typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(0.0, (s, e) => {
                // The direct cast means attaching this property to anything other than a
                // ScrollViewer throws InvalidCastException when the value changes.
                ScrollViewer scrollViewer = (ScrollViewer)s;
                // The property only pushes values into the viewer and is never updated when the
                // user scrolls. Setting the same value again raises no change, so it will not
                // scroll back to that position.
                scrollViewer.ScrollToHorizontalOffset((double)e.NewValue);
            }));

        /// <summary>
        /// Gets the value of the HorizontalOffset attached dependency property from the specified object.
        /// </summary>
        public static double GetHorizontalOffset(ScrollViewer obj)
        {
            return (double)obj.GetValue(HorizontalOffsetProperty);
        }

        /// <summary>
        /// Sets the value of the HorizontalOffset attached dependency property from the specified object.
        /// </summary>
        public static void SetHorizontalOffset(ScrollViewer obj, double value)
        {
            obj.SetValue(HorizontalOffsetProperty, value);
        }

        #endregion

        #region Vertical extension Dependency Property

        /// <summary>
        /// Identifies the VerticalOffset dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.RegisterAttached("VerticalOffset", typeof(double), typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(0.0, (s, e) => {
                ScrollViewer scrollViewer = (ScrollViewer)s;
                // Although the accessors take any DependencyObject, this callback still casts to
                // ScrollViewer, so only a ScrollViewer may carry a non-default value.
                scrollViewer.ScrollToVerticalOffset((double)e.NewValue);
            }));

        /// <summary>
        /// Gets the value of the VerticalOffset attached dependency property from the specified object.
        /// </summary>
        public static double GetVerticalOffset(DependencyObject obj)
        {
            return (double)obj.GetValue(VerticalOffsetProperty);
        }

        /// <summary>
        /// Sets the value of the VerticalOffset attached dependency property from the specified object.
        /// </summary>
        public static void SetVerticalOffset(DependencyObject obj, double value)
        {
            obj.SetValue(VerticalOffsetProperty, value);
        }

        #endregion

        #region FadeOutPeriod Attached Property
        /// <summary>
        /// Identifies the FadeOutPeriod attached property.
        /// </summary>
        public static readonly DependencyProperty FadeOutPeriodProperty =
            DependencyProperty.RegisterAttached("FadeOutPeriod", typeof(Duration), typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(new Duration(), new PropertyChangedCallback((s, e) =>
            {
                Duration duration = (Duration)e.NewValue;
                ScrollViewer scrollViewer = (ScrollViewer)s;
                // A helper is created only for a positive TimeSpan. Zero, the default Automatic
                // and Forever pass create=false, so an existing helper is found and turned off
                // through its Duration setter, and a viewer that never had a helper gets none.
                FadeOutHelper helper = GetFadeOutHelper(scrollViewer, duration.HasTimeSpan && duration.TimeSpan.TotalSeconds > 0);
                if (helper != null)
                    helper.Duration = duration;
            })));

        /// <summary>
        /// Gets the value of the FadeOutPeriod attached dependency property from the specified object.
        /// </summary>
        public static Duration GetFadeOutPeriod(ScrollViewer obj)
        {
            return (Duration)obj.GetValue(FadeOutPeriodProperty);
        }

        /// <summary>
        /// Sets the value of the FadeOutPeriod attached dependency property from the specified object.
        /// </summary>
        public static void SetFadeOutPeriod(ScrollViewer obj, Duration value)
        {
            obj.SetValue(FadeOutPeriodProperty, value);
        }

        /// <summary>
        /// Created lazily and shared by every viewer. Entries are weak, so this list alone does not
        /// keep a helper alive.
        /// </summary>
        private static WeakElementHelperList<ScrollViewer> _FadeOutHelpers;

        private static FadeOutHelper GetFadeOutHelper(ScrollViewer scrollViewer, bool create)
        {
            if (_FadeOutHelpers == null)
                _FadeOutHelpers = new WeakElementHelperList<ScrollViewer>();

            // FindHelper also removes entries whose helper has been collected.
            FadeOutHelper helper = (FadeOutHelper)_FadeOutHelpers.FindHelper(scrollViewer);
            if (helper == null && create)
            {
                helper = new FadeOutHelper(scrollViewer);
                _FadeOutHelpers.AddHelper(helper);
            }
            return helper;
        }

        /// <summary>
        /// Holds the fade state for one ScrollViewer. The static Duration handler feeds it a
        /// period, and Setup or TearDown wires or unwires the mouse handlers and the timer.
        /// </summary>
        private class FadeOutHelper : IWeakElementHelper<ScrollViewer>
        {
            /// <summary>
            /// Filled by Setup. CreateStoryboard builds one animation for each bar in this list.
            /// </summary>
            private List<ScrollBar> _ScrollBars = new List<ScrollBar>();
            public FadeOutHelper(ScrollViewer scrollViewer)
            {
                _ScrollViewer = scrollViewer;
            }
            private Storyboard _FadeOutStoryboard;
            private Storyboard _FadeInStoryboard;
            /// <summary>
            /// Set when a fade-in starts and cleared by fade-out and TearDown, so a stream of mouse
            /// moves starts the fade-in storyboard only once per hidden period.
            /// </summary>
            private bool _IsScrollBarVisible;
            private ScrollViewer _ScrollViewer;
            private DispatcherTimer _Timer;
            private Duration _Duration;

            public ScrollViewer Element
            {
                get { return _ScrollViewer; }
            }

            public Duration Duration
            {
                get { return _Duration; }
                set
                {
                    _Duration = value;
                    // Uses the same positivity test as the FadeOutPeriod callback, so a
                    // non-positive period turns the behavior off.
                    if (_Duration.HasTimeSpan && _Duration.TimeSpan.TotalSeconds > 0)
                        Setup();
                    else
                        TearDown();
                }
            }

            private void Setup()
            {
                // Before load the bars may not be reachable yet, so Setup returns.
                // HandleScrollViewerLoaded then unsubscribes and calls Setup again.
                if (!_ScrollViewer.IsLoaded)
                {
                    _ScrollViewer.Loaded += new RoutedEventHandler(HandleScrollViewerLoaded);
                    return;
                }

                // PreviewMouseMove tunnels from the viewer downward, so moves over any content
                // reach this handler even when a child handles them.
                _ScrollViewer.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(HandleScrollViewerMouseMove);
                if (_Timer == null)
                {
                    // The interval is taken when the timer is created; TearDown drops the timer, so
                    // a later Setup takes the new Duration.
                    _Timer = new DispatcherTimer(DispatcherPriority.ContextIdle, _ScrollViewer.Dispatcher);
                    _Timer.Interval = Duration.TimeSpan;
                    _Timer.Tick += new EventHandler(HandleTimerTick);
                }

                // SetCurrentValue hides each bar without replacing a binding or style setter on
                // Opacity.
                foreach (ScrollBar bar in _ScrollViewer.GetVisuals<ScrollBar>(null))
                {
                    bar.MouseEnter += new System.Windows.Input.MouseEventHandler(HandleScrollBarMouseEntered);
                    bar.MouseLeave += new System.Windows.Input.MouseEventHandler(HandleScrollBarMouseLeave);
                    bar.MouseMove += new System.Windows.Input.MouseEventHandler(HandleScrollBarMouseMove);
                    bar.SetCurrentValue(UIElement.OpacityProperty, 0.0);
                    _ScrollBars.Add(bar);
                }
            }
            private void TearDown()
            {
                // The timer is dropped so a later Setup creates a subscribed one with the new period.
                if (_Timer != null)
                {
                    _Timer.Stop();
                    _Timer.Tick -= new EventHandler(HandleTimerTick);
                    _Timer = null;
                }
                // Cleared so the next mouse move after a later Setup runs a fade-in again.
                _IsScrollBarVisible = false;
                _ScrollViewer.Loaded -= new RoutedEventHandler(HandleScrollViewerLoaded);

                _ScrollViewer.PreviewMouseMove -= new System.Windows.Input.MouseEventHandler(HandleScrollViewerMouseMove);

                foreach (ScrollBar bar in _ScrollBars)
                {
                    bar.MouseEnter -= new System.Windows.Input.MouseEventHandler(HandleScrollBarMouseEntered);
                    bar.MouseLeave -= new System.Windows.Input.MouseEventHandler(HandleScrollBarMouseLeave);
                    bar.MouseMove -= new System.Windows.Input.MouseEventHandler(HandleScrollBarMouseMove);
                    bar.Opacity = 1;
                }
                // Stop with the viewer works because both storyboards were begun controllable
                // against _ScrollViewer. Stopping removes their animated opacity, so the local
                // value of 1 set above shows.
                if (_FadeInStoryboard != null)
                    _FadeInStoryboard.Stop(_ScrollViewer);

                if (_FadeOutStoryboard != null)
                    _FadeOutStoryboard.Stop(_ScrollViewer);
            }

            private void HandleScrollViewerLoaded(object sender, RoutedEventArgs e)
            {
                // Removed before calling Setup, so a later Loaded does not run Setup a second
                // time.
                _ScrollViewer.Loaded -= new RoutedEventHandler(HandleScrollViewerLoaded);
                Setup();
            }

            private void HandleScrollViewerMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
            {
                // Each move restarts the countdown, so the bars fade out only after a full period
                // with no movement. Start alone does not restart a running timer.
                _Timer.Stop();
                _Timer.Start();
                DoFadeInAnimation();
            }
            /// <summary>
            /// The viewer's tunnelling PreviewMouseMove restarts the timer first, then this
            /// bubbling MouseMove stops it. The net effect is that the countdown stays stopped
            /// while the pointer moves over a bar.
            /// </summary>
            private void HandleScrollBarMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
            {
                _Timer.Stop();
            }
            /// <summary>
            /// Entering a bar cancels any running fade and pins every bar at full opacity.
            /// _IsScrollBarVisible is left as it is.
            /// </summary>
            private void HandleScrollBarMouseEntered(object sender, System.Windows.Input.MouseEventArgs e)
            {
                _Timer.Stop();
                if (_FadeInStoryboard != null)
                    _FadeInStoryboard.Stop(_ScrollViewer);

                if (_FadeOutStoryboard != null)
                    _FadeOutStoryboard.Stop(_ScrollViewer);

                foreach (ScrollBar bar in _ScrollBars)
                {
                    bar.SetCurrentValue(UIElement.OpacityProperty, 1.0);
                }
            }
            private void HandleScrollBarMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
            {
                // Starts a full countdown once the pointer leaves a bar, so the bars fade out only
                // if no further viewer move restarts it.
                _Timer.Start();
            }

            private void HandleTimerTick(object sender, EventArgs e)
            {
                // Stopped on the first tick, so the timer acts as a one-shot delay.
                _Timer.Stop();
                DoFadeOutAnimation();
            }
            private void DoFadeInAnimation()
            {
                if (_IsScrollBarVisible) return;

                _IsScrollBarVisible = true;

                if (_FadeInStoryboard == null)
                    _FadeInStoryboard = this.CreateStoryboard(1.0);
                // Begin with isControllable true lets TearDown and HandleScrollBarMouseEntered
                // stop it against _ScrollViewer. The default SnapshotAndReplace handoff replaces a
                // running fade-out from its current opacity.
                _FadeInStoryboard.Begin(_ScrollViewer, true);
            }
            private void DoFadeOutAnimation()
            {
                // Unlike the fade-in, this runs on every tick even if the bars are already hidden.
                if (_FadeOutStoryboard == null)
                    _FadeOutStoryboard = this.CreateStoryboard(0.0);

                _IsScrollBarVisible = false;
                _FadeOutStoryboard.Begin(_ScrollViewer, true);
            }

            /// <summary>
            /// Built once per direction and cached by the caller, from the bars collected at that
            /// moment. Each animation sets only To, so it starts from the bar's current opacity and
            /// takes 0.5 seconds.
            /// </summary>
            private Storyboard CreateStoryboard(double toOpacity)
            {
                Storyboard sb = new Storyboard();
                foreach (ScrollBar bar in _ScrollBars)
                {
                    DoubleAnimation animation = new DoubleAnimation
                    {
                        To = toOpacity,
                        Duration = new Duration(TimeSpan.FromSeconds(0.5))
                    };

                    Storyboard.SetTarget(animation, bar);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(ScrollBar.OpacityProperty));

                    sb.Children.Add(animation);
                }

                return sb;
            }
        }

        #endregion

        #region HorizontalScrollWheel

        /// <summary>
        /// Identifies the HorizontalScrollWheel dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollWheelProperty =
            DependencyProperty.RegisterAttached("HorizontalScrollWheel", typeof(bool), typeof(ScrollViewerBehavior),
            new FrameworkPropertyMetadata(false, (s, e) =>
                {
                    // True subscribes the static wheel handler and false removes it. Removing a
                    // static handler that was never added has no effect.
                    ScrollViewer sv = (ScrollViewer)s;
                    if ((bool)e.NewValue)
                        sv.PreviewMouseWheel += ScrollViewer_HorizontalMouseWheel;
                    else
                        sv.PreviewMouseWheel -= ScrollViewer_HorizontalMouseWheel;
                }));

        private static void ScrollViewer_HorizontalMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            // Marking the event handled stops the viewer's own vertical wheel scrolling.
            e.Handled = true;
            // Wheel forward gives a positive Delta, which moves left. For example, offset 300 and
            // Delta 120 give 180, and the viewer limits the result to its scrollable range.
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
        }

        /// <summary>
        /// Gets the value of the HorizontalScrollWheel attached dependency property from the specified object.
        /// </summary>
        public static bool GetHorizontalScrollWheel(DependencyObject obj)
        {
            return (bool)obj.GetValue(HorizontalScrollWheelProperty);
        }

        /// <summary>
        /// Sets the value of the HorizontalScrollWheel attached dependency property from the specified object.
        /// </summary>
        public static void SetHorizontalScrollWheel(DependencyObject obj, bool value)
        {
            obj.SetValue(HorizontalScrollWheelProperty, value);
        }

        #endregion

        #region IsVerticalScrollChainingEnabled

        /// <summary>
        /// Identifies the IsVerticalScrollChainingEnabled dependency property.
        /// </summary>
        public static readonly DependencyProperty IsVerticalScrollChainingEnabledProperty =
            DependencyProperty.RegisterAttached("IsVerticalScrollChainingEnabled", typeof(bool), typeof(ScrollViewerBehavior),
            new PropertyMetadata(false, (s, e) =>
            {
                // The as-cast lets the property sit on other element types, where it does nothing.
                ScrollViewer sv = s as ScrollViewer;
                if (sv == null) return;

                // handledEventsToo is true because the viewer marks wheel events handled itself.
                // Without it this handler would never see them.
                if ((bool)e.NewValue)
                    sv.AddHandler(ScrollViewer.MouseWheelEvent, new MouseWheelEventHandler(ScrollViewer_MouseWheel), true);
                else
                    sv.RemoveHandler(ScrollViewer.MouseWheelEvent, new MouseWheelEventHandler(ScrollViewer_MouseWheel));
            }));

        private static void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // An event nobody handled already bubbles to the parent, so there is nothing to
            // release.
            if (!e.Handled)
                return;
            ScrollViewer sv = (ScrollViewer)sender;
            // Without a visible vertical bar every wheel event is released to the parent.
            if (sv.ComputedVerticalScrollBarVisibility != Visibility.Visible)
            {
                e.Handled = false;
                return;
            }
            // Scrolling down (negative Delta) at the bottom is released. For example, offset 400,
            // viewport 100 and extent 500 give 500 >= 500, so Handled becomes false and an outer
            // viewer can scroll.
            if (e.Delta < 0 && (sv.VerticalOffset + sv.ViewportHeight) >= sv.ExtentHeight)
            {
                e.Handled = false;
            }
            else if (e.Delta >= 0 && sv.VerticalOffset == 0)
                e.Handled = false;
        }

        /// <summary>
        /// Gets the value of the IsVerticalScrollChainingEnabled attached dependency property from the specified object.
        /// </summary>
        public static bool GetIsVerticalScrollChainingEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsVerticalScrollChainingEnabledProperty);
        }

        /// <summary>
        /// Sets the value of the IsVerticalScrollChainingEnabled attached dependency property from the specified object.
        /// </summary>
        public static void SetIsVerticalScrollChainingEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsVerticalScrollChainingEnabledProperty, value);
        }

        #endregion
    }
}
