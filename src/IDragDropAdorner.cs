using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// An adorner shown while dragging or over a drop target.
    /// </summary>
    public interface IDragDropAdorner
    {
        UIElement AdornedElement { get; }

        double Height { get; set; }

        void SetPosition(Point position);

        void Detach();
    }
}
