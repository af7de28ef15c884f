/*
 * Makes an element inside a ComboBox template behave as part of a ToggleButton. Setting the
 * internal attached property wires events so the toggle's visual state follows keyboard focus and,
 * for a non-editable ComboBox, mouse hover. In that case clicks on the element also flip the
 * toggle's IsChecked. All wiring happens once, in the property-changed callback. The setter uses
 * SetCurrentValue, so a template or binding value on the property is kept while the callback still
 * runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    public static class ComboBoxBehavior
    {
        /// <summary>
        /// The callback casts the owner to FrameworkElement, so attaching the property to any other
        /// DependencyObject throws InvalidCastException. It runs only when the value actually
        /// changes.
        /// </summary>
        internal static readonly DependencyProperty ToggleIsCheckedOnClickButtonProperty =
            DependencyProperty.RegisterAttached("ToggleIsCheckedOnClickButton", typeof(ToggleButton), typeof(ComboBoxBehavior),
                                                new PropertyMetadata(null,
                                                                     (s, e) =>
                                                                     {
                                                                         var fe = (FrameworkElement)s;
                                                                         // The ComboBox is looked up only at the moment the
                                                                         // value is set. If the element has no ComboBox
                                                                         // ancestor yet, nothing is wired and only a later
                                                                         // value change tries again.
                                                                         var combo = fe.GetVisualParent<ComboBox>();
                                                                         if (combo == null)
                                                                             return;
                                                                         // A null new value, as when the property is cleared,
                                                                         // wires nothing.
                                                                         var toggle = (ToggleButton)e.NewValue;

                                                                         if (toggle != null)
                                                                         {
                                                                             // While keyboard focus is anywhere inside the
                                                                             // element the toggle shows MouseOver, and Normal
                                                                             // otherwise. This applies to editable and
                                                                             // non-editable ComboBoxes alike.
                                                                             fe.IsKeyboardFocusWithinChanged +=
                                                                                 (a, b) =>
                                                                                 VisualStateManager.GoToState(toggle, fe.IsKeyboardFocusWithin ? "MouseOver" : "Normal", true);
                                                                             // Instance handlers run after the ToggleButton's own
                                                                             // mouse-leave handling, so this re-applies MouseOver
                                                                             // when the element still holds keyboard focus; focus
                                                                             // wins over the pointer leaving.
                                                                             toggle.MouseLeave += (a, b) => 
                                                                                 {
                                                                                     if (fe.IsKeyboardFocusWithin)
                                                                                         VisualStateManager.GoToState(toggle, "MouseOver", true);
                                                                                 };
                                                                             

                                                                             // Hover and click forwarding are wired only for a
                                                                             // non-editable ComboBox; an editable one gets just
                                                                             // the focus-driven states above.
                                                                             if (!combo.IsEditable)
                                                                             {
                                                                                 fe.MouseEnter +=
                                                                                     (a, b) => VisualStateManager.GoToState(toggle, "MouseOver", true);
                                                                                 // MouseMove re-asserts MouseOver on every move,
                                                                                 // which restores it if another handler reset the
                                                                                 // state while the pointer is still over the element.
                                                                                 fe.MouseMove +=
                                                                                     (a, b) => VisualStateManager.GoToState(toggle, "MouseOver", true);
                                                                                 // Leaving with the mouse falls back to Normal only
                                                                                 // when focus is elsewhere, mirroring the toggle's
                                                                                 // MouseLeave rule.
                                                                                 fe.MouseLeave +=
                                                                                     (a, b) =>
                                                                                     {
                                                                                         if (!fe.IsKeyboardFocusWithin)
                                                                                             VisualStateManager.GoToState(toggle, "Normal", true);
                                                                                     };
                                                                                 // The click is forwarded with the same
                                                                                 // press-or-release timing as the toggle's ClickMode.
                                                                                 // With ClickMode.Hover neither branch matches, and
                                                                                 // clicks on the element never change IsChecked.
                                                                                 if (toggle.ClickMode == ClickMode.Press)
                                                                                     fe.MouseLeftButtonDown += (a, b) =>
                                                                                     {
                                                                                         // IsChecked is bool?, so the lifted negation swaps
                                                                                         // true and false but leaves null as null.
                                                                                         toggle.IsChecked = !toggle.IsChecked;
                                                                                         VisualStateManager.GoToState(toggle, "MouseOver", true);
                                                                                     };

                                                                                 else if (toggle.ClickMode == ClickMode.Release)
                                                                                     fe.MouseLeftButtonUp += (a, b) =>
                                                                                     {
                                                                                         // This is the same flip as the Press branch, raised
                                                                                         // on button release instead.
                                                                                         toggle.IsChecked = !toggle.IsChecked;
                                                                                         VisualStateManager.GoToState(toggle, "MouseOver", true);
                                                                                     };

                                                                             }
                                                                         }

                                                                     }));

        /// <summary>
        /// Returns the toggle wired to this element, or null when none was set.
        /// </summary>
        internal static ToggleButton GetToggleIsCheckedOnClickButton(FrameworkElement obj)
        {
            return (ToggleButton)obj.GetValue(ToggleIsCheckedOnClickButtonProperty);
        }

        internal static void SetToggleIsCheckedOnClickButton(FrameworkElement obj, ToggleButton value)
        {
            // SetCurrentValue changes the effective value without replacing its source, so a
            // binding or style that supplied the value stays in effect.
            obj.SetCurrentValue(ToggleIsCheckedOnClickButtonProperty, value);
        }
    }
}
