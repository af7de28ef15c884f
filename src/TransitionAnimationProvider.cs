using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Base for objects that build the storyboards which move one view out of and another view
    /// into a container.
    /// </summary>
    public abstract class TransitionAnimationProvider
    {
        /// <summary>
        /// Gets or sets the element that hosts the views. Its size decides how far views move.
        /// </summary>
        public FrameworkElement Container { get; set; }

        /// <summary>
        /// Gets or sets the duration of the transition. The default is 0.3 seconds.
        /// </summary>
        public Duration Duration { get; set; } = new Duration(TimeSpan.FromSeconds(0.3));

        /// <summary>
        /// Gets or sets whether the leaving view moves on in the direction of the entering view
        /// rather than back out of the side the entering view came from.
        /// </summary>
        public bool OneWay { get; set; }

        /// <summary>
        /// Gets or sets the side from which the entering view comes. The default is Left.
        /// </summary>
        public Dock Side { get; set; }

        /// <summary>
        /// Gets the storyboard that brings the target view into the container.
        /// </summary>
        /// <param name="target">Target element.</param>
        /// <param name="flags">Animation flags.</param>
        /// <returns>The storyboard.</returns>
        public Storyboard GetEnteringViewStoryboard(UIElement target, TransitionAnimationFlags flags = TransitionAnimationFlags.None)
        {
            return PrepareEnteringViewStoryboard(target, flags);
        }

        /// <summary>
        /// Gets the storyboard that takes the target view out of the container.
        /// </summary>
        /// <param name="target">Target element.</param>
        /// <param name="flags">Animation flags.</param>
        /// <returns>The storyboard.</returns>
        public Storyboard GetLeavingViewStoryboard(UIElement target, TransitionAnimationFlags flags = TransitionAnimationFlags.None)
        {
            return PrepareLeavingViewStoryboard(target, flags);
        }

        /// <summary>
        /// Creates the storyboard that brings the target view into the container.
        /// </summary>
        /// <param name="target">Target element.</param>
        /// <param name="flags">Animation flags.</param>
        /// <returns>The storyboard.</returns>
        protected abstract Storyboard PrepareEnteringViewStoryboard(UIElement target, TransitionAnimationFlags flags = TransitionAnimationFlags.None);

        /// <summary>
        /// Creates the storyboard that takes the target view out of the container.
        /// </summary>
        /// <param name="target">Target element.</param>
        /// <param name="flags">Animation flags.</param>
        /// <returns>The storyboard.</returns>
        protected abstract Storyboard PrepareLeavingViewStoryboard(UIElement target, TransitionAnimationFlags flags = TransitionAnimationFlags.None);
    }
}
