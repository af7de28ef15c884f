/*
 * Converts widths and similar values between double and text, with "Auto" standing for double.NaN.
 * ConvertFrom takes a string or a boxed double, float, int or decimal, while ConvertTo writes a
 * double as text or as itself, so NaN written out as "Auto" reads back as NaN. Anything else goes
 * to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Converts a double to and from a string, where "Auto" stands for double.NaN, as for the Width of an element.
    /// </summary>
    public class DoubleWithAutoTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(double) || sourceType == typeof(float) ||
                   sourceType == typeof(int) || sourceType == typeof(decimal) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || destinationType == typeof(double) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            if (text != null)
            {
                text = text.Trim();
                // Matched after trimming and ignoring case, so " auto " also yields NaN.
                if (string.Equals(text, "Auto", StringComparison.OrdinalIgnoreCase))
                    return double.NaN;
                // Without a culture the invariant one is used, so "1,234.5" parses to 1234.5.
                return double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture ?? CultureInfo.InvariantCulture);
            }
            // Boxed numbers widen to double, so an int 12 gives 12.0.
            if (value is double || value is float || value is int || value is decimal)
                return Convert.ToDouble(value, culture ?? CultureInfo.InvariantCulture);
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is double)
            {
                var number = (double)value;
                if (destinationType == typeof(string))
                    return double.IsNaN(number) ? "Auto" : number.ToString(culture ?? CultureInfo.InvariantCulture);
                if (destinationType == typeof(double))
                    return number;
            }
            // Values that are not doubles, and other target types, go to the base converter.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
