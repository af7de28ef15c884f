/*
 * Attached properties that let any element choose a visual style and where its resources are
 * merged: into the element's own Resources or into the application's. Setting VisualStyle calls
 * LoadVisualStyle, which finds or creates one VisualStylesDictionary in the chosen
 * MergedDictionaries and updates its style. For Default it removes that dictionary instead, and in
 * every case it then raises VisualStyleChanged. Changing LoadOption removes a merged dictionary
 * and reloads the current style under the new option. GetEffectiveVisualStyle walks up the tree to
 * the nearest element with a style set and reports that style and its dictionary.
 */
namespace DevComponents.WPF.Controls
{
    using System;
    using System.Linq;
    using System.Windows;

    public static class VisualStyleManager
    {
        /// <summary>
        /// Created on first read of VisualStyleChanged, so callers never get null from the
        /// property.
        /// </summary>
        private static WeakEvent<EventArgs> _VisualStyleChanged;
        public static WeakEvent<EventArgs> VisualStyleChanged
        {
            get
            {
                if (_VisualStyleChanged == null)
                    _VisualStyleChanged = new WeakEvent<EventArgs>();
                return _VisualStyleChanged;
            }
        }

        /// <summary>
        /// Defaults to ElementLevel. The callback runs on every change and takes the style to
        /// reload from the element's own VisualStyle value.
        /// </summary>
        public static readonly DependencyProperty LoadOptionProperty = DependencyProperty.RegisterAttached(
                "LoadOption",
                typeof(VisualStyleLoadOption),
                typeof(VisualStyleManager),
                new UIPropertyMetadata(VisualStyleLoadOption.ElementLevel, (s, e) =>
                {
                    ResourceDictionary resources = null;
                    if ((VisualStyleLoadOption)e.NewValue == VisualStyleLoadOption.ApplicationLevel)
                    {
                        FrameworkElement element = s as FrameworkElement;
                        if (element != null)
                            resources = element.Resources;
                    }
                    else
                    {
                        if (Application.Current != null)
                            resources = Application.Current.Resources;
                    }

                    if (resources != null)
                    {
                        // SingleOrDefault throws InvalidOperationException if more than one
                        // VisualStylesDictionary is merged into the same set.
                        VisualStylesDictionary visualStylesDictionary = resources.MergedDictionaries.OfType<VisualStylesDictionary>().SingleOrDefault();
                        if (visualStylesDictionary != null)
                            resources.MergedDictionaries.Remove(visualStylesDictionary);
                    }
                    // Reloads only a non-Default style. LoadVisualStyle reads the new LoadOption,
                    // so the dictionary is placed according to the new setting.
                    VisualStyle _visualStyle = GetVisualStyle(s);
                    if (_visualStyle != VisualStyle.Default)
                        LoadVisualStyle(s, _visualStyle);
                }));

        public static VisualStyleLoadOption GetLoadOption(DependencyObject obj)
        {
            return (VisualStyleLoadOption)obj.GetValue(LoadOptionProperty);
        }

        public static void SetLoadOption(DependencyObject obj, VisualStyleLoadOption value)
        {
            obj.SetValue(LoadOptionProperty, value);
        }

        /// <summary>
        /// Defaults to Default. Every change, including a change back to Default, goes to
        /// LoadVisualStyle.
        /// </summary>
        public static readonly DependencyProperty VisualStyleProperty = DependencyProperty.RegisterAttached(
                "VisualStyle",
                typeof(VisualStyle),
                typeof(VisualStyleManager),
            new FrameworkPropertyMetadata(VisualStyle.Default, (s, e) =>
            {
                LoadVisualStyle(s, (VisualStyle)e.NewValue);
            }));

        public static VisualStyle GetVisualStyle(DependencyObject obj)
        {
            return (VisualStyle)obj.GetValue(VisualStyleProperty);
        }

        /// <summary>
        /// SetCurrentValue changes the effective value without replacing its source, so a binding
        /// or style setter on the property stays in place.
        /// </summary>
        public static void SetVisualStyle(DependencyObject obj, VisualStyle value)
        {
            obj.SetCurrentValue(VisualStyleProperty, value);
        }

        public static VisualStyle GetEffectiveVisualStyle(this FrameworkElement element)
        {
            VisualStylesDictionary visualStylesDictionary;
            return GetEffectiveVisualStyle(element, out visualStylesDictionary);
        }
        /// <summary>
        /// Walks upward from element, taking the visual parent or, when there is none, the logical
        /// parent. It stops when the IsUnsetValue check on VisualStyle reports a set value or when
        /// it passes the top.
        /// </summary>
        internal static VisualStyle GetEffectiveVisualStyle(this FrameworkElement element, out VisualStylesDictionary visualStylesDictionary)
        {
            DependencyObject parent = element;
            while (parent != null && VisualStyleProperty.IsUnsetValue(parent, true))
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent) ?? System.Windows.LogicalTreeHelper.GetParent(parent);
            }
            if (parent != null)
            {
                FrameworkElement e = parent as FrameworkElement;
                // Searches where LoadVisualStyle would have merged for that ancestor: its own
                // Resources for ElementLevel on a FrameworkElement, otherwise the application's
                // resources.
                if (GetLoadOption(parent) == VisualStyleLoadOption.ElementLevel && e != null)
                    visualStylesDictionary = e.Resources.MergedDictionaries.OfType<VisualStylesDictionary>().SingleOrDefault();
                else if (Application.Current != null)
                    visualStylesDictionary = Application.Current.Resources.MergedDictionaries.OfType<VisualStylesDictionary>().SingleOrDefault();
                else
                    visualStylesDictionary = null;

                // Returns the ancestor's style even when no dictionary was found, in which case
                // visualStylesDictionary is null.
                return GetVisualStyle(parent);
            }
            // No ancestor had a style set, so this reports Default with no dictionary.
            visualStylesDictionary = null;
            return VisualStyle.Default;
        }

        /// <summary>
        /// Maps the three Office2010 styles to their skin colour. Every other style, Default
        /// included, gives None.
        /// </summary>
        internal static Office2010SkinColor GetOffice2010SkinColor(VisualStyle visualStyle)
        {
            if (visualStyle == VisualStyle.Office2010Blue)
                return Office2010SkinColor.Blue;
            if (visualStyle == VisualStyle.Office2010Silver)
                return Office2010SkinColor.Silver;
            if (visualStyle == VisualStyle.Office2010Black)
                return Office2010SkinColor.Black;

            return Office2010SkinColor.None;
        }

        

        private static void LoadVisualStyle(DependencyObject source, VisualStyle visualStyle)
        {
            ResourceDictionary resources = null;
            FrameworkElement element = source as FrameworkElement;
            // ElementLevel uses the element's own Resources, so a source that is not a
            // FrameworkElement leaves resources null and nothing is merged. Other options use the
            // application's resources when an application exists.
            if (GetLoadOption(source) == VisualStyleLoadOption.ElementLevel)
            {
                if (element != null)
                    resources = element.Resources;
            }
            else
            {
                if (Application.Current != null)
                    resources = Application.Current.Resources;
            }

            if (resources != null)
            {
                // Reuses the first merged VisualStylesDictionary, so switching styles updates one
                // dictionary in place rather than adding another. For example, changing
                // Office2010Blue to Office2010Black on one element just sets VisualStyle on its
                // existing dictionary.
                VisualStylesDictionary visualStylesDictionary = resources.MergedDictionaries.OfType<VisualStylesDictionary>().FirstOrDefault();
                if (visualStyle != VisualStyle.Default)
                {
                    if (visualStylesDictionary == null)
                    {
                        visualStylesDictionary = new VisualStylesDictionary() { VisualStyle = visualStyle };
                        resources.MergedDictionaries.Add(visualStylesDictionary);
                    }
                    visualStylesDictionary.VisualStyle = visualStyle;
                }
                else
                {
                    // Default removes the dictionary entirely instead of keeping one with a
                    // Default style.
                    if (visualStylesDictionary != null)
                        resources.MergedDictionaries.Remove(visualStylesDictionary);
                }
            }

            // Fires with source as sender, even when no resource set was found or nothing changed.
            var handler = VisualStyleChanged;
            if (handler != null)
                handler.FireEvent(source, EventArgs.Empty);
        }
    }
}
