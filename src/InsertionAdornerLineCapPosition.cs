namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Which ends of an InsertionAdorner's line get a cap.
    /// </summary>
    public enum InsertionAdornerLineCapPosition
    {
        Start,
        End,
        Both
    }
}
