/*
 * Reads one side of a Thickness as a double, chosen by a side name passed as the parameter; the
 * value must be a boxed Thickness.
 */
using System;
using System.Globalization;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class ThicknessToDoubleConverter : ValueConverterBase<ThicknessToDoubleConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Thickness th = (Thickness)value;
            string strParam = parameter as string;

            if (strParam != null)
            {
                switch (strParam)
                {
                    case "Left":
                        return th.Left;

                    case "Top":
                        return th.Top;

                    case "Right":
                        return th.Right;

                    case "Bottom":
                        return th.Bottom;
                }
            }

            // A missing or unrecognized parameter, such as "top" in lower case, falls back to the
            // left side.
            return th.Left;
        }
    }
}
