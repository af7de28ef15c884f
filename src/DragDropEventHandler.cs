/*
 * Declares the handler signature for drag-and-drop routed events.
 */
namespace DevComponents.WPF.Controls
{
    public delegate void DragDropEventHandler(object sender, DragDropRoutedEventArgs e);
}
