namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the method that handles the invalidation of column rendering data.
    /// </summary>
    public delegate void ColumnRenderDataInvidatedEventHandler(object sender, ColumnRenderDataInvidatedEventArgs e);
}
