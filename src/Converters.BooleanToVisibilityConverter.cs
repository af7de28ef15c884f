/*
 * Maps a bool to Visible or Collapsed and back, and the parameter "Inverse" flips the mapping in
 * both directions.
 */
using System;
using System.Globalization;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class BooleanToVisibilityConverter : ValueConverterBase<BooleanToVisibilityConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strParam = parameter as string;

            if (strParam == "Inverse")
            {
                // Under Inverse, true collapses the element and false shows it.
                return (bool)value ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                return (bool)value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strParam = parameter as string;

            if (strParam == "Inverse")
            {
                // Any state other than Visible, including Hidden, reads back as true under Inverse
                // and as false otherwise.
                return (Visibility)value != Visibility.Visible;
            }
            else
            {
                return (Visibility)value == Visibility.Visible;
            }
        }
    }
}
