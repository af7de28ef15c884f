namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// What happens to dragged items when they are dropped: moved out of the source, or copied.
    /// </summary>
    public enum DropAction
    {
        Move,
        Copy
    }
}
