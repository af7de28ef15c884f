namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the method that handles a request to sort by a column.
    /// </summary>
    public delegate void SortByColumnRequestedEventHandler(object sender, SortByColumnRequestedEventArgs e);
}
