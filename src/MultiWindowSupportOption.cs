namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// How a drag operation shows its adorner when it may leave the source window.
    /// </summary>
    public enum MultiWindowSupportOption
    {
        Default,
        SingleWindowWithPopup,
        MultipleWindows
    }
}
