/*
 * Shows or hides an element depending on whether the bound value is null, with "Inverse" showing
 * it only for null; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    public class NullableToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strParam = parameter as string;

            if (strParam == "Inverse")
            {
                return value == null ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Any non-null value, even false or an empty string, counts as visible here.
                return value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
