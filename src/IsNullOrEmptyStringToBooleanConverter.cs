/*
 * Turns a bound value into a boolean that is true for null or an empty string, and a converter
 * parameter inverts it.
 */
namespace DevComponents.WPF.Controls
{
#region Using directives

using System;
using System.Globalization;

#endregion
    /// <summary>
    /// Converts a null or empty string value to a boolean value.
    /// </summary>
    public class IsNullOrEmptyStringToBooleanConverter:ValueConverterBase<IsNullOrEmptyStringToBooleanConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool result = value == null;
            if (!result)
            {
                // A non-null value that is not a string keeps the result false, so a boxed integer
                // 0 yields false.
                string sValue = value as string;
                if (sValue != null)
                    result = string.IsNullOrEmpty(sValue);
            }
            // Any non-null parameter inverts the result, whatever its content: "" with parameter
            // "x" gives false.
            if (parameter == null)
                return result;

            return !result;
        }
    }
}
