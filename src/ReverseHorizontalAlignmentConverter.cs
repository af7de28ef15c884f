/*
 * Mirrors a HorizontalAlignment by swapping Left and Right, and with a parameter also swaps Center
 * and Stretch.
 */
namespace DevComponents.WPF.Controls
{
#region Using Directives
using System;
using System.Windows;
using System.Globalization;
#endregion

    public class ReverseHorizontalAlignmentConverter : ValueConverterBase<ReverseHorizontalAlignmentConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed HorizontalAlignment, or the unboxing cast throws.
            var al = (HorizontalAlignment) value;

            if (al == HorizontalAlignment.Left)
                return HorizontalAlignment.Right;
            if (al == HorizontalAlignment.Right)
                return HorizontalAlignment.Left;

            // With no parameter, Center and Stretch pass through unchanged.
            if (parameter == null)
                return al;

            return al == HorizontalAlignment.Center ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        }

        /// <summary>
        /// The mapping is its own inverse, so converting again restores the source: Left to Right
        /// back to Left, and Center to Stretch back to Center.
        /// </summary>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
