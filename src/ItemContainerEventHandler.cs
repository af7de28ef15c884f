namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the method that handles item container events.
    /// </summary>
    public delegate void ItemContainerEventHandler(object sender, ItemContainerEventArgs e);
}
