using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Describes how the property grid edits a property: the editor style used for the PropertyGridEditor,
    /// the conversion between the value and the text shown, and when edits are committed.
    /// </summary>
    public class EditorDescriptor
    {
        private IValueConverter _ToStringValueConverter;

        /// <summary>
        /// Initializes a new instance of the <see cref="EditorDescriptor"/> class which uses the default editor style.
        /// </summary>
        public EditorDescriptor()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EditorDescriptor"/> class.
        /// </summary>
        /// <param name="editorStyleKey">The resource key of the Style applied to the PropertyGridEditor.</param>
        public EditorDescriptor(object editorStyleKey)
        {
            EditorStyleKey = editorStyleKey;
        }

        /// <summary>
        /// Gets or sets the resource key of the Style applied to the PropertyGridEditor, for example
        /// PropertyGridEditor.DefaultEnumEditorStyleKey. Null means the editor's default style.
        /// </summary>
        public object EditorStyleKey { get; set; }

        /// <summary>
        /// Gets or sets whether the value is committed into the property as soon as the editor's value changes.
        /// </summary>
        public bool CommitOnValueChanged { get; set; }

        /// <summary>
        /// Gets or sets the text shown when the value is null.
        /// </summary>
        public string NullValueDisplayString { get; set; }

        /// <summary>
        /// Gets or sets the converter between the value and the text shown in the editor. The converter
        /// parameter is the PropertyGridProperty being edited. By default the property's TypeConverter is used.
        /// </summary>
        public IValueConverter ToStringValueConverter
        {
            get { return _ToStringValueConverter ?? (_ToStringValueConverter = new TypeConverterStringConverter(this)); }
            set { _ToStringValueConverter = value; }
        }

        /// <summary>
        /// Converts with the TypeConverter of the property passed as converter parameter.
        /// </summary>
        private class TypeConverterStringConverter : IValueConverter
        {
            private readonly EditorDescriptor _Descriptor;

            public TypeConverterStringConverter(EditorDescriptor descriptor)
            {
                _Descriptor = descriptor;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null)
                    return _Descriptor.NullValueDisplayString;
                if (value is string)
                    return value;
                TypeConverter converter = GetConverter(parameter as PropertyGridProperty, value.GetType());
                if (converter != null && converter.CanConvertTo(typeof(string)))
                    return converter.ConvertToString(null, culture, value);
                return value.ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var property = parameter as PropertyGridProperty;
                Type type = property != null && property.PropertyType != null ? property.PropertyType : targetType;
                var text = value as string;
                bool canBeNull = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
                if (text == null || (text == _Descriptor.NullValueDisplayString && canBeNull))
                    return null;
                if (type.IsAssignableFrom(typeof(string)))
                    return text;
                if (text.Length == 0 && canBeNull)
                    return null;
                TypeConverter converter = GetConverter(property, type);
                if (converter == null || !converter.CanConvertFrom(typeof(string)))
                    throw new NotSupportedException(string.Format("{0} cannot be converted from text.", type.Name));
                return converter.ConvertFromString(null, culture, text);
            }

            private static TypeConverter GetConverter(PropertyGridProperty property, Type type)
            {
                if (property != null && property.Property != null)
                    return property.Property.Converter;
                return TypeDescriptor.GetConverter(type);
            }
        }
    }
}
