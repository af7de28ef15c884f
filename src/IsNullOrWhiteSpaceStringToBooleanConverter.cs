/*
 * Turns a bound value into a boolean that is true for null or a string that is empty or only
 * whitespace; any non-null parameter inverts it.
 */
namespace DevComponents.WPF.Controls
{
    #region Using Directives
    using System;
    using System.Globalization;
    #endregion

    /// <summary>
    /// Converts a null or whitespace string value to a boolean value.
    /// </summary>
    public class IsNullOrWhiteSpaceStringToBooleanConverter : ValueConverterBase<IsNullOrWhiteSpaceStringToBooleanConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool result = value == null;
            if (!result)
            {
                // Values of other types are neither null nor strings, so they stay false.
                string sValue = value as string;
                if (sValue != null)
                    result = string.IsNullOrWhiteSpace(sValue);
            }
            // Inverse Condition
            if (parameter == null)
                return result;

            // With a parameter, "   " now gives false.
            return !result;
        }
    }
}
