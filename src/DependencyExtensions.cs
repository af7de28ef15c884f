using System;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public static class DependencyExtensions
    {
        /// <summary>
        /// True when the property has no value of its own on obj: its value is the metadata
        /// default or inherited from an ancestor. A local value, a binding, a style or template
        /// value, or a value given with SetCurrentValue counts as set. With ignoreDefaultStyle the
        /// values of the default (theme) style count as unset too.
        /// </summary>
        public static bool IsUnsetValue(this DependencyProperty property, DependencyObject obj, bool ignoreDefaultStyle = false)
        {
            if (ignoreDefaultStyle)
                return IsUnsetValue(property, obj, BaseValueSource.Unknown, BaseValueSource.Default, BaseValueSource.Inherited,
                                    BaseValueSource.DefaultStyle, BaseValueSource.DefaultStyleTrigger);

            return IsUnsetValue(property, obj, BaseValueSource.Unknown, BaseValueSource.Default, BaseValueSource.Inherited);
        }

        /// <summary>
        /// True when the property's value on obj comes from one of unsetSources. A value given with
        /// SetCurrentValue counts as set whatever its base source.
        /// </summary>
        public static bool IsUnsetValue(this DependencyProperty property, DependencyObject obj, params BaseValueSource[] unsetSources)
        {
            ValueSource source = DependencyPropertyHelper.GetValueSource(obj, property);
            return !source.IsCurrent && Array.IndexOf(unsetSources, source.BaseValueSource) >= 0;
        }
    }
}
