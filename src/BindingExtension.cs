using System.Windows;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Short forms for binding a dependency property to a property of a given source object.
    /// The binding's Source is the source object itself.
    /// </summary>
    public static class BindingExtension
    {
        /// <summary>
        /// Binds targetProperty on target to the property path on source.
        /// </summary>
        public static void Bind(this DependencyObject target, DependencyProperty targetProperty, object source, string path,
                                BindingMode mode = BindingMode.OneWay, IValueConverter converter = null, object converterParameter = null,
                                UpdateSourceTrigger updateSourceTrigger = UpdateSourceTrigger.Default,
                                bool validatesOnDataErrors = false, bool validatesOnExceptions = false, bool notifyOnValidationError = false,
                                string stringFormat = null)
        {
            Binding binding = new Binding(path)
            {
                Source = source,
                Mode = mode,
                Converter = converter,
                ConverterParameter = converterParameter,
                UpdateSourceTrigger = updateSourceTrigger,
                ValidatesOnDataErrors = validatesOnDataErrors,
                ValidatesOnExceptions = validatesOnExceptions,
                NotifyOnValidationError = notifyOnValidationError,
                StringFormat = stringFormat
            };
            BindingOperations.SetBinding(target, targetProperty, binding);
        }

        /// <summary>
        /// Binds targetProperty on target to sourceProperty on source (attached properties work too).
        /// </summary>
        public static void Bind(this DependencyObject target, DependencyProperty targetProperty, object source, DependencyProperty sourceProperty,
                                BindingMode mode = BindingMode.OneWay, IValueConverter converter = null, object converterParameter = null)
        {
            Binding binding = new Binding
            {
                Path = new PropertyPath(sourceProperty),
                Source = source,
                Mode = mode,
                Converter = converter,
                ConverterParameter = converterParameter
            };
            BindingOperations.SetBinding(target, targetProperty, binding);
        }
    }
}
