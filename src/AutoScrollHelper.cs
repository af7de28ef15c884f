using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides base functionality for auto-scrolling on drag drop operations.
    /// </summary>
    internal class AutoScrollHelper
    {
        #region Private Variables

        private readonly Orientation _Orientation;
        private readonly ScrollViewer _ScrollViewer;
        private DispatcherTimer _ScrollTimer;
        private int _Scroll;
        /// <summary>
        /// Milliseconds; recalculated by every DoScroll call that scrolls.
        /// </summary>
        private int _ScrollTimerInterval = 100;

        #endregion
        #region Constructors
        /// <summary>
        /// Creates a new instance of AutoScrollHelper.
        /// </summary>
        /// <param name="scrollViewer"></param>
        /// <param name="orientation"></param>
        public AutoScrollHelper(ScrollViewer scrollViewer, Orientation orientation)
        {
            _ScrollViewer = scrollViewer;
            _Orientation = orientation;
        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Retrieve the interval we will need to wait before our next scroll operation.  
        /// This interval is a function of the DistanceFromEdge and ScrollBuffer.  As the 
        /// Slider gets closer to the edge, the scroll interval will also shorten, 
        /// producing a "speeding up" effect.
        /// </summary>
        /// <param name="distanceFromEdge">Distance between the mouse and the scroll boundary.</param>
        /// <param name="bufferSize">Buffer size.</param>
        /// <returns>Timer interval.</returns>
        protected virtual int GetScrollTimerInterval(double distanceFromEdge, double bufferSize)
        {
            // Example with buffer 30: distance 30 gives 300 ms and distance 10 gives 100 ms. This
            // reduces to 300 * distance / buffer, so a zero buffer gives NaN or infinity before
            // the clamp.
            var val = 300d * (1d - ((double)(bufferSize - distanceFromEdge) / (double)bufferSize));
            // The 25 ms floor keeps the timer from firing with no delay when the mouse is on the
            // edge.
            return (int)Math.Max(val, 25d);
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets a bool indicating whether scrolling is currently being performed.
        /// </summary>
        public bool IsScrolling { get { return _ScrollTimer != null && _ScrollTimer.IsEnabled; } }
        #endregion
        #region Public Methods

        /// <summary>
        /// Performs the scrolling.
        /// </summary>
        /// <param name="mousePosition">Mouse position relative the AutoScrollHost element.</param>
        /// <param name="bufferSize">Size of auto scroll buffer, in pixels.</param>
        public bool DoScroll(Point mousePosition, double bufferSize)
        {
            // Reset on every call, so the direction always follows the latest mouse position.
            _Scroll = 0;
            var distanceFromEdge = 0d;

            // Retrieve the coordinate of the mouse relative to the scroll viewer's client area.
            var client = _ScrollViewer.GetFirstDescendent<ScrollContentPresenter>() ?? _ScrollViewer.Content as FrameworkElement;

            if (client == null)
                return false;

            var pt = _ScrollViewer.TranslatePoint(mousePosition, client);

            // If the scroll operation is vertically oriented, we must take drag--scroll action on the 
            // y axis.
            if (_Orientation == Orientation.Vertical)
            {
                // Top vertical scrolling area.
                if (pt.Y >= 0 && pt.Y <= bufferSize && _ScrollViewer.VerticalOffset > 0)
                {
                    distanceFromEdge = pt.Y;
                    _Scroll = -1;
                }
                // Bottom vertical scrolling area.
                else if (pt.Y > client.RenderSize.Height - bufferSize)
                {
                    // Outside the bottom zone or when already at the end, _Scroll stays 0 and the
                    // timer stops.
                    if (pt.Y <= client.RenderSize.Height && _ScrollViewer.VerticalOffset < _ScrollViewer.ExtentHeight - _ScrollViewer.ViewportHeight)
                    {
                        distanceFromEdge = client.RenderSize.Height - pt.Y;
                        _Scroll = 1;
                    }
                }
            }
            // Else: Horizontal scrolling operation

            // Left horizontal scrolling area.
            else if (pt.X < bufferSize && _ScrollViewer.HorizontalOffset > 0)
            {
                distanceFromEdge = pt.X;
                _Scroll = -1;
            }
            // Right horizontal scrolling area.
            else if (pt.X > client.RenderSize.Width - bufferSize && _ScrollViewer.HorizontalOffset < _ScrollViewer.ExtentWidth - _ScrollViewer.ViewportWidth)
            {
                distanceFromEdge = client.RenderSize.Width - pt.X;
                _Scroll = 1;
            }

            // If we need to scroll, we can do so now...
            if (_Scroll != 0)
            {
                // The new interval reaches a running timer on its next tick, as StartScrollTimer
                // does nothing once a timer exists.
                _ScrollTimerInterval = GetScrollTimerInterval(distanceFromEdge, bufferSize);
                StartScrollTimer();
            }
            // Otherwise, stop our scrolling operation.
            else
            {
                StopScrollTimer();
            }

            return _Scroll != 0;
        }

        /// <summary>
        /// Stops scrolling of the element.
        /// </summary>
        public void Stop()
        {
            StopScrollTimer();
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Starts scroll timer.
        /// </summary>
        private void StartScrollTimer()
        {
            if (_ScrollTimer != null)
                return;

            // Each start creates a new timer because StopScrollTimer discards the old one.
            _ScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_ScrollTimerInterval) };
            _ScrollTimer.Tick += HandleScrollTimerTick;
            _ScrollTimer.Start();
        }
        /// <summary>
        /// Stops scroll timer.
        /// </summary>
        private void StopScrollTimer()
        {
            if (_ScrollTimer == null)
                return;

            // The handler is detached before the reference is dropped so the stopped timer keeps
            // no link to this helper.
            _ScrollTimer.Tick -= HandleScrollTimerTick;
            _ScrollTimer.Stop();
            _ScrollTimer = null;
        }
        /// <summary>
        /// Called as the timer scroll ticks.
        /// </summary>
        private void HandleScrollTimerTick(object sender, EventArgs e)
        {
            // The direction is read on each tick, so a DoScroll call between ticks can reverse it.
            var isScrolling = _Orientation == Orientation.Vertical ? ScrollVertically(_Scroll) : ScrollHorizontally(_Scroll);

            // If we can't scroll any further, stop the scroll timer.
            if (!isScrolling)
                StopScrollTimer();

            // StopScrollTimer above may have cleared the timer, hence the null check.
            if (_ScrollTimer != null)
                _ScrollTimer.Interval = TimeSpan.FromMilliseconds(_ScrollTimerInterval);
        }

        /// <summary>
        /// Scrolls the scroll viewer in a vertical direction.
        /// </summary>
        /// <param name="scroll">Scroll value.</param>
        private bool ScrollVertically(int scroll)
        {
            // Scroll up...
            if (scroll < 0)
            {
                // Return false because can no longer scroll.
                _ScrollViewer.LineUp();
                // Returns false once the top is reached, which stops the timer.
                return _ScrollViewer.VerticalOffset > 0;
            }
            // Scroll down...

            _ScrollViewer.LineDown();
            // Offset plus viewport reaching the extent means the bottom has been reached.
            return _ScrollViewer.VerticalOffset < _ScrollViewer.ExtentHeight - _ScrollViewer.ViewportHeight;

        }

        /// <summary>
        /// Scrolls viewer in horizontal direction
        /// </summary>
        /// <param name="scroll">Scroll value.</param>
        private bool ScrollHorizontally(int scroll)
        {
            // Scroll to the left...
            if (scroll < 0)
            {
                _ScrollViewer.LineLeft();
                // Returns false once the left edge is reached, ending timer scrolling.
                return _ScrollViewer.HorizontalOffset > 0;
            }

            // Scroll right...
            _ScrollViewer.LineRight();
            // Returns false once the right edge is reached.
            return _ScrollViewer.HorizontalOffset < _ScrollViewer.ExtentWidth - _ScrollViewer.ViewportWidth;
        }
        #endregion
    }
}
