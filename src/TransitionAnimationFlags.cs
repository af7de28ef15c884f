using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Options passed to a transition animation provider when it prepares a storyboard.
    /// </summary>
    [Flags]
    public enum TransitionAnimationFlags
    {
        None = 0
    }
}
