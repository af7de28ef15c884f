using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Base of the library's value converters. Each converter type has one shared instance,
    /// <see cref="Default"/>, which code passes to bindings and which XAML gets when the converter
    /// is used as a markup extension.
    /// </summary>
    /// <typeparam name="T">The derived converter type.</typeparam>
    public abstract class ValueConverterBase<T> : MarkupExtension, IValueConverter where T : class, new()
    {
        private static readonly T _Default = new T();

        /// <summary>
        /// The shared instance of the converter.
        /// </summary>
        public static T Default
        {
            get { return _Default; }
        }

        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        /// <summary>
        /// One-way converters don't override this; it then leaves the binding source unchanged.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Default;
        }
    }
}
