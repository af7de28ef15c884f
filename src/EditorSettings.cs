using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Describes how a value is edited in an <see cref="EditingContentControl"/>: its type, its
    /// text format and conversion, its validation and the editor style. Can be placed on a
    /// property, from which <see cref="AdvGrid"/> reads it when it generates columns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class EditorSettings : Attribute
    {
        #region Private Fields

        private static readonly EditorSettings _Default = new EditorSettings();
        private IValueConverter _ToStringValueConverter;
        private Collection<ValidationRule> _ValidationRules;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates settings with in-cell editing enabled and buttons highlighted on mouse over.
        /// </summary>
        public EditorSettings()
        {
            IsInCellEditingEnabled = true;
            IsButtonHighlightedOnMouseOver = true;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the settings used when none are given.
        /// </summary>
        public static EditorSettings Default
        {
            get { return _Default; }
        }

        /// <summary>
        /// Gets or sets whether the editor shows its text box even when it is not editing.
        /// </summary>
        public bool AlwaysShowTextBox { get; set; }

        /// <summary>
        /// Gets or sets whether every change of the edited content is committed at once.
        /// </summary>
        public bool CommitOnContentChanged { get; set; }

        /// <summary>
        /// Gets or sets whether the editor's buttons are highlighted while the mouse is over them.
        /// </summary>
        public bool IsButtonHighlightedOnMouseOver { get; set; }

        /// <summary>
        /// Gets or sets whether the value can be typed in the cell, as opposed to only through a
        /// drop-down or a dialog.
        /// </summary>
        public bool IsInCellEditingEnabled { get; set; }

        /// <summary>
        /// Gets or sets the mask, in <see cref="MaskedTextProvider"/> syntax, that typed text must complete.
        /// </summary>
        public string Mask { get; set; }

        /// <summary>
        /// Gets or sets the value given to the new-item row's cell.
        /// </summary>
        public object NewItemPlaceholderValue { get; set; }

        /// <summary>
        /// Gets or sets the type of the edited value.
        /// </summary>
        public Type PropertyType { get; set; }

        /// <summary>
        /// Gets or sets the format string used to show the value.
        /// </summary>
        public string StringFormat { get; set; }

        /// <summary>
        /// Gets or sets the converter between the value and the text that is shown and typed. The
        /// default one formats with <see cref="StringFormat"/> and parses back to <see cref="PropertyType"/>.
        /// </summary>
        public IValueConverter ToStringValueConverter
        {
            get { return _ToStringValueConverter ?? (_ToStringValueConverter = new DefaultToStringValueConverter(this)); }
            set { _ToStringValueConverter = value; }
        }

        /// <summary>
        /// Gets the rules that the edited value must pass.
        /// </summary>
        public Collection<ValidationRule> ValidationRules
        {
            get { return _ValidationRules ?? (_ValidationRules = new Collection<ValidationRule>()); }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the editor style for the value type, looked up from the element. Strings and
        /// unknown types return null, which leaves the default text editor.
        /// </summary>
        /// <param name="element">The element from which the style resource is looked up.</param>
        public virtual Style GetEditorStyle(FrameworkElement element)
        {
            if (element == null)
                return null;
            var key = GetEditorStyleKey();
            return key != null ? element.TryFindResource(key) as Style : null;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Picks the <see cref="EditingContentControl"/> editor style key for <see cref="PropertyType"/>.
        /// </summary>
        protected virtual object GetEditorStyleKey()
        {
            var type = PropertyType;
            if (type == null)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type.IsEnum)
                return EditingContentControl.DefaultEnumEditorStyleKey;
            if (type == typeof(bool))
                return EditingContentControl.DefaultBooleanEditorStyleKey;
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
                return EditingContentControl.DefaultDateEditorStyleKey;
            if (type == typeof(TimeSpan))
                return EditingContentControl.DefaultTimeOfDayEditorStyleKey;
            if (type.IsNumeric())
                return EditingContentControl.DefaultNumericEditorStyleKey;
            if (type == typeof(string) || type.IsPrimitive || type.IsValueType)
                return null;

            if (typeof(IEnumerable).IsAssignableFrom(type))
            {
                var itemType = type.GetCollectionMemberType();
                itemType = Nullable.GetUnderlyingType(itemType) ?? itemType;
                if ((itemType.IsPrimitive || itemType.IsEnum || itemType == typeof(string) || itemType == typeof(decimal) || itemType == typeof(DateTime)))
                    return EditingContentControl.DefaultPrimitiveTypeCollectionEditorStyleKey;
                return EditingContentControl.DefaultCollectionEditorStyleKey;
            }

            return EditingContentControl.DefaultDataFormEditorStyleKey;
        }
        #endregion

        #region DefaultToStringValueConverter

        /// <summary>
        /// Formats the value with the settings' StringFormat and parses text back to the settings'
        /// PropertyType: enums by name, other types through their TypeConverter. Empty text gives
        /// null for types that accept null.
        /// </summary>
        private sealed class DefaultToStringValueConverter : IValueConverter
        {
            private readonly EditorSettings _Settings;

            public DefaultToStringValueConverter(EditorSettings settings)
            {
                _Settings = settings;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null)
                    return null;

                var format = _Settings.StringFormat;
                if (!string.IsNullOrEmpty(format))
                {
                    // Both "{0:N2}" and plain "N2" forms are accepted.
                    if (format.Contains("{"))
                        return string.Format(culture, format, value);
                    var formattable = value as IFormattable;
                    if (formattable != null)
                        return formattable.ToString(format, culture);
                }

                var converter = TypeDescriptor.GetConverter(value.GetType());
                if (converter != null && converter.CanConvertTo(typeof(string)))
                    return converter.ConvertToString(null, culture, value);
                return value.ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var type = _Settings.PropertyType ?? targetType;
                if (type == null || type == typeof(object))
                    return value;

                var text = value as string;
                if (text == null)
                    return value;

                var underlyingType = Nullable.GetUnderlyingType(type);
                if (string.IsNullOrEmpty(text))
                {
                    if (underlyingType != null || !type.IsValueType)
                        return type == typeof(string) ? text : null;
                    throw new FormatException("A value is required.");
                }

                type = underlyingType ?? type;
                if (type == typeof(string))
                    return text;
                if (type.IsEnum)
                    return Enum.Parse(type, text.Trim(), true);

                var converter = TypeDescriptor.GetConverter(type);
                if (converter != null && converter.CanConvertFrom(typeof(string)))
                    return converter.ConvertFromString(null, culture, text);

                return System.Convert.ChangeType(text, type, culture);
            }
        }
        #endregion
    }
}
