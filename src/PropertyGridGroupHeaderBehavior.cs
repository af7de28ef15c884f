/*
 * Turns a control into a group header driven by a ToggleButton. Setting the Expander attached
 * property to a ToggleButton makes its change callback build a GroupHeaderManager, which hooks the
 * mouse and key events, and then store that manager back in the same property in place of the
 * button. When the property later changes, the stored manager is disposed and its handlers are
 * unhooked before any new manager is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DevComponents.WPF.Controls {
    public static class PropertyGridGroupHeaderBehavior {
        public static void SetExpander(Control obj, ToggleButton value)
        {
            obj.SetValue(ExpanderProperty, value);
        }

        /// <summary>
        /// Gets the expander, or the manager that replaced it once attached; XAML needs this accessor.
        /// </summary>
        public static object GetExpander(Control obj)
        {
            return obj.GetValue(ExpanderProperty);
        }

        /// <summary>
        /// Typed as object so it can hold either the ToggleButton set by callers or the manager
        /// that replaces it.
        /// </summary>
        public static readonly DependencyProperty ExpanderProperty =
            DependencyProperty.RegisterAttached("Expander",
                                                typeof(object),
                                                typeof(PropertyGridGroupHeaderBehavior),
                                                new PropertyMetadata(null,
                                                new PropertyChangedCallback((s, e) =>
                                                {
                                                    // Storing the manager re-enters this callback with
                                                    // the button as the old value; returning here stops
                                                    // that second pass from disposing or rebuilding
                                                    // anything.
                                                    if (e.NewValue is GroupHeaderManager)
                                                        return;

                                                    // The old value is a manager only after an earlier
                                                    // attach. Disposing it detaches its handlers, so
                                                    // setting null simply detaches.
                                                    var oldBehavior = e.OldValue as GroupHeaderManager;
                                                    if (oldBehavior != null)
                                                        oldBehavior.Dispose();

                                                    var owner = (Control)s;
                                                    var expander = e.NewValue as ToggleButton;
                                                    if (expander != null)
                                                    {
                                                        var behavior = new GroupHeaderManager(owner, expander);
                                                        // Keeping the manager in the property lets a later
                                                        // change find and dispose it.
                                                        owner.SetValue(PropertyGridGroupHeaderBehavior.ExpanderProperty, behavior);
                                                    }
                                                })));

        /// <summary>
        /// Clicking the header focuses the expander and double-clicking toggles it, while arrow
        /// keys on the expander open or close it.
        /// </summary>
        private class GroupHeaderManager : IDisposable
        {
            public GroupHeaderManager(Control owner, ToggleButton expander)
            {
                _Owner = owner;
                _Expander = expander;

                _Owner.MouseLeftButtonDown += HandleOwnerMouseDown;

                _Owner.MouseDoubleClick += HandleOwnerDoubleClick;

                _Expander.KeyDown += HandleToggleButtonKeyDown;
            }

            public void Dispose()
            {
                _Owner.MouseLeftButtonDown -= HandleOwnerMouseDown;

                _Owner.MouseDoubleClick -= HandleOwnerDoubleClick;

                _Expander.KeyDown -= HandleToggleButtonKeyDown;
            }

            void HandleOwnerDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // IsChecked is bool?, so the lifted negation swaps true and false and leaves null
                // as null.
                _Expander.IsChecked = !_Expander.IsChecked;
            }

            void HandleOwnerMouseDown(object sender, MouseButtonEventArgs e)
            {
                _Expander.Focus();
            }

            void HandleToggleButtonKeyDown(object sender, KeyEventArgs e)
            {
                // Right always checks and Left always unchecks rather than toggling; setting
                // Handled stops other handlers from acting on the key.
                if (e.Key == Key.Right)
                {
                    _Expander.IsChecked = true;
                    e.Handled = true;
                }
                else if (e.Key == Key.Left)
                {
                    _Expander.IsChecked = false;
                    e.Handled = true;
                }
            }

            private System.Windows.Controls.Control _Owner;
            private System.Windows.Controls.Primitives.ToggleButton _Expander;
        }
    }
}
