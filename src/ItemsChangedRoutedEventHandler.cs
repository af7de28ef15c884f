namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the method that handles the ItemsChanged routed event.
    /// </summary>
    public delegate void ItemsChangedRoutedEventHandler(object sender, ItemsChangedRoutedEventArgs e);
}
