/*
 * Converts a bool to text and back, using "True" and "False" by default, or "Yes" and "No" when
 * the converter parameter asks for them.
 */
using System;
using System.Globalization;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class BooleanToStringConverter : ValueConverterBase<BooleanToStringConverter>
    {

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // When a parameter is set it must be a string; any string containing the letter Y in
            // either case, such as "yes" or "Y", selects the Yes/No wording.
            bool isYesNo = parameter != null && ((string)parameter).IndexOf("Y", StringComparison.OrdinalIgnoreCase) >= 0;

            if ((bool)value)
            {
                if (isYesNo) return "Yes";

                return bool.TrueString;
            }
            else
            {
                if (isYesNo) return "No";

                return bool.FalseString;
            }
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strValue = (string)value;
            // The match is case-sensitive and ignores the parameter, so "True" or "Yes" gives true
            // and anything else, including "No", "true" or null, gives false.
            if (strValue == bool.TrueString || strValue == "Yes")
            {
                return true;
            }

            return false;
        }
    }
}
