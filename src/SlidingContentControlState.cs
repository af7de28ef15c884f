namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Whether a SlidingContentControl shows normally or is docked to one side.
    /// </summary>
    public enum SlidingContentControlState
    {
        Normal,
        DockedLeft,
        DockedTop,
        DockedRight,
        DockedBottom
    }
}
