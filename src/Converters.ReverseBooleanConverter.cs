/*
 * Negates a bool in both directions, so a binding can use the opposite of a flag; the value must
 * be a boxed bool each way.
 */
using System;
using System.Globalization;

namespace DevComponents.WPF.Controls
{
    public class ReverseBooleanConverter : ValueConverterBase<ReverseBooleanConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
