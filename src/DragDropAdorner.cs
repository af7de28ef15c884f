/*
 * Serves as the base for adorners shown during drag and drop. At construction it attaches itself
 * to the adorned element's adorner layer and hosts one child element taken from VisualChild. It
 * places that child with a translation of Position plus PositionOffset. SetPosition stores the
 * point and asks the layer to update, and the layer then calls GetDesiredTransform again.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    public abstract class DragDropAdorner : Adorner, IDragDropAdorner
    {
        protected DragDropAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // The adorner is not hit-testable, so the marker under the pointer does not take mouse
            // or drag hits from the elements beneath it.
            this.IsHitTestVisible = false;

            // If no layer is found yet, the lookup is retried through a synchronous
            // Dispatcher.Invoke. If it still fails, AdornerLayer stays null, and SetPosition and
            // Detach skip the layer.
            if (!SetAdornerLayer(adornedElement))
                this.Dispatcher.Invoke(new System.Func<UIElement, bool>(SetAdornerLayer), adornedElement);
        }

        /// <summary>
        /// Gets the position in the output used fo the adorner.
        /// </summary>
        protected Point Position { get; set; }

        /// <summary>
        /// Gets the adorner layer.
        /// </summary>
        protected AdornerLayer AdornerLayer { get; private set; }

        /// <summary>
        /// Gets or sets a value representing the offset from the output.
        /// </summary>
        public Point PositionOffset { get; set; }

        /// <summary>
        /// Detaches the adorner from the layer.
        /// </summary>
        public void Detach()
        {
            if (AdornerLayer != null)
                AdornerLayer.Remove(this);
        }

        public virtual void SetPosition(Point position)
        {
            this.Position = position;
            if (this.AdornerLayer != null)
                this.AdornerLayer.Update(AdornedElement);
        }

        protected abstract UIElement VisualChild { get; }

        /// <summary>
        /// The index is not checked, because VisualChildrenCount is fixed at 1.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return VisualChild;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            if (VisualChild != null)
            {
                VisualChild.Measure(constraint);
                return VisualChild.DesiredSize;
            }
            // With no child, the adorner asks for a zero size.
            return default(Size);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (VisualChild != null)
                VisualChild.Arrange(new Rect(finalSize));
            return finalSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            // Example: a Position of (40, 10) and a PositionOffset of (-5, 0) add a translation of
            // (35, 10) after the layer's own transform.
            return new GeneralTransformGroup()
                                                {
                                                    Children =
                                                        {
                                                            base.GetDesiredTransform(transform),
                                                            new TranslateTransform(Position.X + PositionOffset.X , Position.Y + PositionOffset.Y)
                                                        }
                                                };
        }

        private bool SetAdornerLayer(UIElement adornedElement)
        {
            AdornerLayer = AdornerLayer.GetAdornerLayer(adornedElement);
            if (AdornerLayer != null)
            {
                AdornerLayer.Add(this);
                return true;
            }
            return false;
        }

        UIElement IDragDropAdorner.AdornedElement
        {
            get { return AdornedElement; }
        }
    }
}
