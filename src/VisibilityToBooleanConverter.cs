/*
 * Turns a Visibility into a bool and back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    public class VisibilityToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Collapsed gives false; Hidden counts as true, and true converts back to
            // Visible, so Hidden returns as Visible.
            return (Visibility)value != Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
