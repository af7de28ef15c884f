/*
 * Defines three attached properties for controls. TemplatedParent and CornerRadius only store
 * values for templates or styles to read, while SetFocusOnLoad moves keyboard focus to an element
 * after it loads. Focus goes through the dispatcher twice at ContextIdle priority, so work queued
 * at higher priorities, such as layout and rendering, runs first. The first hop comes from the
 * Loaded handler, or directly when the flag is set on an already loaded element; the second comes
 * from SetFocusOnLoadedElement. If the element itself cannot take focus, its first focusable
 * descendant receives it instead.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides attached properties that can be attached to to alter default behavior of controls.
    /// </summary>
    public static class ControlBehavior
    {

        /// <summary>
        /// Identifies the TemplatedParent attached property.
        /// </summary>
        public static readonly DependencyProperty TemplatedParentProperty =
            DependencyProperty.RegisterAttached("TemplatedParent", typeof(FrameworkElement), typeof(ControlBehavior), new PropertyMetadata(null));

        /// <summary>
        /// Returns the TemplatedParent for the object that has this property set.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static FrameworkElement GetTemplatedParent(DependencyObject obj)
        {
            // This property has no change callback; the value is only stored, and null comes back
            // when nothing was set.
            return (FrameworkElement)obj.GetValue(TemplatedParentProperty);
        }

        /// <summary>
        /// Sets TemplatedParent.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetTemplatedParent(DependencyObject obj, FrameworkElement value)
        {
            obj.SetValue(TemplatedParentProperty, value);
        }



        /// <summary>
        /// Identifies CornerRadius attached property.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius",
                                                                                                              typeof(CornerRadius),
                                                                                                              typeof(ControlBehavior),
                                                                                                              new PropertyMetadata(new CornerRadius()));

        /// <summary>
        /// Gets the corner radius for the element.
        /// </summary>
        public static CornerRadius GetCornerRadius(DependencyObject obj)
        {
            // Returns a zero CornerRadius when the property has not been set on obj.
            return (CornerRadius)obj.GetValue(CornerRadiusProperty);
        }

        /// <summary>
        /// Sets the specified corner radius for the element.
        /// </summary>
        public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        {
            obj.SetValue(CornerRadiusProperty, value);
        }

        /// <summary>
        /// Identifies SetFocusOnLoad attached property.
        /// </summary>
        public static readonly DependencyProperty SetFocusOnLoadProperty =
            DependencyProperty.RegisterAttached("SetFocusOnLoad", typeof(Boolean), typeof(ControlBehavior),
                                                new UIPropertyMetadata(false, (s, e) =>
                                                                              {

                                                                                  // Owners that are not FrameworkElements are ignored,
                                                                                  // because Loaded, Focusable and IsLoaded are read
                                                                                  // from FrameworkElement.
                                                                                  var fe = s as FrameworkElement;
                                                                                  if (fe == null)
                                                                                      return;
                                                                                  // The callback runs only when the value changes, so
                                                                                  // setting true twice does not subscribe Loaded
                                                                                  // twice. Setting false removes the single
                                                                                  // subscription.
                                                                                  if ((Boolean)e.NewValue)
                                                                                  {
                                                                                      // Loaded can be raised again each time the element
                                                                                      // re-enters a loaded tree, so focus is requested
                                                                                      // again on every such load while the flag stays
                                                                                      // true.
                                                                                      fe.Loaded += HandleLoadedToSetFocus;
                                                                                      // An element that is already loaded will not raise
                                                                                      // Loaded for this new subscription right now, so
                                                                                      // focus is queued directly.
                                                                                      if (fe.IsLoaded)
                                                                                      {
                                                                                          Dispatcher.CurrentDispatcher.BeginInvoke(new Action<FrameworkElement>(SetFocusOnLoadedElement), DispatcherPriority.ContextIdle, fe);
                                                                                      }
                                                                                  }
                                                                                  else
                                                                                  {
                                                                                      fe.Loaded -= HandleLoadedToSetFocus;
                                                                                  }


                                                                              }));

        /// <summary>
        /// Gets whether the element receives focus when it is loaded.
        /// </summary>
        public static bool GetSetFocusOnLoad(DependencyObject obj)
        {
            return (bool)obj.GetValue(SetFocusOnLoadProperty);
        }

        /// <summary>
        /// Sets whether the element receives focus when it is loaded.
        /// </summary>
        public static void SetSetFocusOnLoad(DependencyObject obj, bool value)
        {
            obj.SetValue(SetFocusOnLoadProperty, value);
        }

        private static void HandleLoadedToSetFocus(Object sender, EventArgs e)
        {
            // The sender is the FrameworkElement that subscribed in the property callback; it is
            // passed through as the queued call's argument.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action<FrameworkElement>(SetFocusOnLoadedElement), DispatcherPriority.ContextIdle, sender);
        }

        private static void SetFocusOnLoadedElement(FrameworkElement element)
        {
            // A null element is possible only through a direct call and is ignored.
            if (element == null)
                return;
            FrameworkElement fe = element;
            // When the element cannot take focus, the first descendant found whose Focusable is
            // true is used instead, for example a TextBox inside a Panel.
            if (!fe.Focusable)
                fe = element.GetFirstDescendent<FrameworkElement>(f => f.Focusable);

            // Nothing is focused when no focusable element was found or the chosen one is not
            // loaded yet.
            if (fe == null || !fe.IsLoaded)
                return;
            // Keyboard.Focus targets fe, which may be a descendant rather than the element that
            // carries the flag.
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => Keyboard.Focus(fe)), DispatcherPriority.ContextIdle);
        }
    }
}
