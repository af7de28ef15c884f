namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Where an InsertionAdorner marks the drop: before, after or into the adorned element.
    /// </summary>
    public enum InsertionAdornerMode
    {
        Default,
        InsertBefore,
        InsertAfter,
        InsertInto
    }
}
