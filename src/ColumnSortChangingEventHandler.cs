namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the method that handles a column sort that is about to change.
    /// </summary>
    public delegate void ColumnSortChangingEventHandler(object sender, ColumnSortChangingEventArgs e);
}
