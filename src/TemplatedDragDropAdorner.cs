/*
 * Shows a data item beneath the pointer while dragging by presenting it through a DataTemplate in
 * a ContentPresenter. That presenter is the adorner's single visual child.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    [DesignTimeVisible(false)]
    public class TemplatedDragDropAdorner : DragDropAdorner
    {
        public TemplatedDragDropAdorner(UIElement adornedElement, DataTemplate template, object data) : base(adornedElement)
        {
            _ContentPresenter = new ContentPresenter
                                    {
                                        Content = data,
                                        ContentTemplate = template
                                    };
            // This places the presenter in the adorner's logical tree as well as its visual tree.
            AddLogicalChild(_ContentPresenter);
        }

        protected override UIElement VisualChild
        {
            get { return _ContentPresenter; }
        }

        private ContentPresenter _ContentPresenter;
    }
}
