/*
 * Adds IsMoveToPointEnabled to Slider. When it is on, a left press anywhere except the thumb sets
 * Value from the pointer position, then captures the mouse so moves keep updating Value until the
 * left button is released. The press handler subscribes the move and release handlers, and the
 * release handler removes them again.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Holds behaviors that can be attached to Slider control.
    /// </summary>
    public static class SliderBehavior
    {
        #region IsMoveToPointEnabled

        /// <summary>
        /// Identifies the IsMoveToPointEnabled dependency property.
        /// </summary>
        public static readonly DependencyProperty IsMoveToPointEnabledProperty =
            DependencyProperty.RegisterAttached("IsMoveToPointEnabled",
            typeof(bool), typeof(SliderBehavior),
            new UIPropertyMetadata(false, (s, e) =>
            {
                Slider slider = (Slider)s;
                if ((bool)e.NewValue)
                {
                    slider.PreviewMouseDown += new MouseButtonEventHandler(Slider_PreviewMouseDown);
                }
                else
                {
                    slider.PreviewMouseDown -= new MouseButtonEventHandler(Slider_PreviewMouseDown);
                }
            }));

        /// <summary>
        /// Gets the value of the IsMoveToPointEnabled attached dependency property from the specified object.
        /// </summary>
        public static bool GetIsMoveToPointEnabled(Slider obj)
        {
            return (bool)obj.GetValue(IsMoveToPointEnabledProperty);
        }

        /// <summary>
        /// Sets the value of the IsMoveToPointEnabled attached dependency property from the specified object.
        /// </summary>
        public static void SetIsMoveToPointEnabled(Slider obj, bool value)
        {
            obj.SetValue(IsMoveToPointEnabledProperty, value);
        }

        static void Slider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button jumps the slider. HandleSliderMouseUp listens for
            // MouseLeftButtonUp, so this restriction keeps the press and the release paired.
            if (e.ChangedButton != MouseButton.Left)
                return;
            UIElement originalSource = (UIElement)e.OriginalSource;
            // A press that the visual-parent lookup ties to a Thumb returns early, so the thumb's
            // own drag handles it unchanged.
            bool isOnThumb = (null != originalSource.GetVisualParent<Thumb>(null, true));
            if(isOnThumb)
                return;

            Slider slider = (Slider)sender;
            Point point = e.GetPosition(slider);

            SetSliderValueFromMousePosition(slider, point);

            // The move and release handlers are attached only when capture succeeds. Capture keeps
            // moves and the release arriving even when the pointer leaves the slider.
            if (slider.CaptureMouse())
            {
                slider.MouseMove += new MouseEventHandler(HandleSliderMouseMove);
                slider.MouseLeftButtonUp += new MouseButtonEventHandler(HandleSliderMouseUp);
            }
        }
        static void HandleSliderMouseMove(object sender, MouseEventArgs e)
        {
            Slider slider = (Slider)sender;
            SetSliderValueFromMousePosition(slider, e.GetPosition(slider));
        }
        static void HandleSliderMouseUp(object sender, MouseButtonEventArgs e)
        {
            Slider slider = (Slider)sender;

            // Releasing capture and detaching both handlers ends the drag, and the next press
            // starts it afresh.
            slider.ReleaseMouseCapture();
            slider.MouseMove -= new MouseEventHandler(HandleSliderMouseMove);
            slider.MouseLeftButtonUp -= new MouseButtonEventHandler(HandleSliderMouseUp);
        }

        /// <summary>
        /// Maps the pointer to a value in proportion to the slider's size minus its borders.
        /// Horizontal example: Minimum 0, Maximum 100, ActualWidth 210 and borders 5+5 give 200;
        /// X=50 gives 25, which becomes 25 normally or 75 when reversed. RangeBase coerces the
        /// result into the Minimum..Maximum range.
        /// </summary>
        static void SetSliderValueFromMousePosition(Slider slider, Point pos)
        {
            if (slider.Orientation == Orientation.Horizontal)
            {
                double value = (slider.Maximum - slider.Minimum) * pos.X / (slider.ActualWidth - slider.BorderThickness.Left - slider.BorderThickness.Right);
                if (slider.IsDirectionReversed)
                    value = slider.Maximum - value;
                else
                    value = slider.Minimum + value;
                slider.Value = value;
            }
            else
            {
                // Y grows downward, so without reversal the top maps to Maximum. For example, Y=50
                // over 200 gives 25, and 100-25 gives 75.
                double value = (slider.Maximum - slider.Minimum) * pos.Y / (slider.ActualHeight - slider.BorderThickness.Top - slider.BorderThickness.Bottom);
                if (!slider.IsDirectionReversed)
                    value = slider.Maximum - value;
                else
                    value = slider.Minimum + value;
                slider.Value = value;
            }
        }

        #endregion
    }
}
