using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Animation provider that transitions view into new view by using sliding effect.
    /// </summary>
    public class SlidingAnimator : TransitionAnimationProvider
    {
        /// <summary>
        /// Gets or sets the easing function to use for animation of entering view.
        /// </summary>
        /// <value>The easing function instance or null to use none.</value>
        public IEasingFunction EnteringEasingFunction { get; set; }

        /// <summary>
        /// Gets or sets the easing function to use for animation of leaving view.
        /// </summary>
        /// <value>The easing function instance or null to use none.</value>
        public IEasingFunction ExitingEasingFunction { get; set; }

        /// <summary>
        /// Creates a sliding animation for entering contents.
        /// </summary>
        /// <param name="target">Target element.</param>
        /// <param name="flags">Animation flags.</param>
        /// <returns>Animation instance.</returns>
        protected override Storyboard PrepareEnteringViewStoryboard(UIElement target, TransitionAnimationFlags flags = TransitionAnimationFlags.None)
        {
            // Duration comes from the base provider, and the slide distance depends on the
            // container's render size, so there is nothing to measure without a Container.
            if (Container == null)
                throw new InvalidOperationException("Must have a value for Container.");
            return GetEnteringViewStoryboard(target, Duration, Container.RenderSize);
        }

        /// <summary>
        /// Creates a sliding animation for leaving contents.
        /// </summary>
        /// <param name="target">Target element.</param>
        /// <param name="flags">Animation flags.</param>
        /// <returns>Animation instance.</returns>
        protected override Storyboard PrepareLeavingViewStoryboard(UIElement target, TransitionAnimationFlags flags = TransitionAnimationFlags.None)
        {
            // As with entering, the slide distance is taken from the container's render size, so a
            // Container is required.
            if (Container == null)
                throw new InvalidOperationException("Must have a value for Container.");
            return GetLeavingViewStoryboard(target, Duration, Container.RenderSize);
        }

        /// <summary>
        /// The leaving view always starts at its resting offset (0,0) and moves off-screen toward
        /// the point chosen for its side.
        /// </summary>
        private Storyboard GetLeavingViewStoryboard(UIElement target, Duration duration, Size viewportSize)
        {
            // setup start and end points to move on x-axis and y-axis to make transition feel right.
            Point point = GetTranslateTransformSidePoint(viewportSize, true, OneWay);

            DoubleAnimation animateX = new DoubleAnimation
            {
                BeginTime = TimeSpan.FromSeconds(0),
                From = 0,
                To = point.X,
                Duration = duration
            };
            DoubleAnimation animateY = new DoubleAnimation
            {
                BeginTime = TimeSpan.FromSeconds(0),
                From = 0,
                To = point.Y,
                Duration = duration
            };

            PrepareForStoryboard(target, animateX, animateY, true);
            return new Storyboard { Children = { animateX, animateY } };
        }

        /// <summary>
        /// The entering view starts fully off-screen at the side point and slides to its resting
        /// offset (0,0).
        /// </summary>
        private Storyboard GetEnteringViewStoryboard(UIElement target, Duration duration, Size viewportSize)
        {
            // setup start and end points to move on x-axis and y-axis to make transition feel right.
            Point point = GetTranslateTransformSidePoint(viewportSize, false, OneWay);

            DoubleAnimation animateX = new DoubleAnimation
            {
                BeginTime = TimeSpan.FromSeconds(0),
                From = point.X,
                To = 0,
                Duration = duration
            };
            DoubleAnimation animateY = new DoubleAnimation
            {
                BeginTime = TimeSpan.FromSeconds(0),
                From = point.Y,
                To = 0,
                Duration = duration
            };

            PrepareForStoryboard(target, animateX, animateY, false);
            return new Storyboard { Children = { animateX, animateY } };
        }

        /// <summary>
        /// Both axes share one easing function, so the motion stays on a straight line. With no
        /// function set, the animation runs linearly.
        /// </summary>
        private void PrepareForStoryboard(UIElement target, DoubleAnimation animateX, DoubleAnimation animateY, bool outgoing)
        {
            // The property paths below go through a TranslateTransform, so one must be present
            // before the storyboard runs.
            EnsureTranslateTransform(target);
            var function = outgoing ? ExitingEasingFunction : EnteringEasingFunction;
            if (function != null)
                animateY.EasingFunction = animateX.EasingFunction = function;
            Storyboard.SetTarget(animateX, target);
            Storyboard.SetTarget(animateY, target);
            Storyboard.SetTargetProperty(animateX, new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.X)"));
            Storyboard.SetTargetProperty(animateY, new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.Y)"));
        }

        /// <summary>
        /// This replaces any other kind of RenderTransform already on the element, such as a scale
        /// or a group.
        /// </summary>
        private static void EnsureTranslateTransform(UIElement target)
        {
            if ((target.RenderTransform as TranslateTransform) == null)
                target.RenderTransform = new TranslateTransform();
        }

        /// <summary>
        /// The offset is one unit past the viewport edge so the view is fully out of sight. For
        /// example, a 400-wide container with Side Left gives x = -401, y = 0.
        /// </summary>
        private Point GetTranslateTransformSidePoint(Size viewPortSize, bool outgoing, bool oneWay)
        {
            double x = 0;
            double y = 0;

            Dock side = Side;
            if (side == Dock.Left)
                x = ((-viewPortSize.Width) - 1);
            else if (side == Dock.Right)
                x = (viewPortSize.Width + 1);
            else if (side == Dock.Top)
                y = ((-viewPortSize.Height) - 1);
            else if (side == Dock.Bottom)
                y = (viewPortSize.Height + 1);

            // In one-way mode the leaving view exits on the opposite side. With Side Left, the
            // entering view slides from -401 to 0 and the leaving view from 0 to +401, so both
            // move the same way. Otherwise the leaving view goes back out the side the entering
            // view came from.
            if (oneWay)
            {
                if (outgoing)
                {
                    x = -x;
                    y = -y;
                }
            }

            return new Point(x, y);
        }
    }
}
