/*
 * Mirrors a VerticalAlignment by swapping Top and Bottom, and with a parameter also swaps Center
 * and Stretch.
 */
namespace DevComponents.WPF.Controls
{
#region Using Directives
using System;
using System.Windows;
using System.Globalization;
#endregion

    public class ReverseVerticalAlignmentConverter : ValueConverterBase<ReverseVerticalAlignmentConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed VerticalAlignment, or the unboxing cast throws.
            var al = (VerticalAlignment) value;

            if (al == VerticalAlignment.Top)
                return VerticalAlignment.Bottom;
            if (al == VerticalAlignment.Bottom)
                return VerticalAlignment.Top;

            // With no parameter, Center and Stretch pass through unchanged.
            if (parameter == null)
                return al;

            return al == VerticalAlignment.Center ? VerticalAlignment.Stretch : VerticalAlignment.Center;
        }

        /// <summary>
        /// The mapping is its own inverse, so Convert also undoes a conversion: Top to Bottom back
        /// to Top.
        /// </summary>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
