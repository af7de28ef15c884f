/*
 * Builds a Thickness from a number, placing it on all sides or on one named side, negating it, or
 * scaling a pattern given by the converter parameter.
 */
using System;
using System.Globalization;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class DoubleToThicknessConverter : ValueConverterBase<DoubleToThicknessConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are neither double nor int leave the amount at 0, so every side of the
            // result comes out zero.
            double doubleValue = 0;

            if (value is double)
            {
                doubleValue = (double)value;
            }
            else if (value is int)
            {
                doubleValue = (int)value;
            }

            if (parameter == null)
            {
                // With no parameter the amount goes on all four sides, e.g. 4 gives 4,4,4,4.
                return new Thickness(doubleValue);
            }

            string strParam = parameter as string;
            if (strParam != null)
            {
                switch (strParam)
                {
                    case "Top":
                        return new Thickness(0, doubleValue, 0, 0);

                    case "Left":
                        return new Thickness(doubleValue, 0, 0, 0);

                    case "Right":
                        return new Thickness(0, 0, doubleValue, 0);

                    case "Bottom":
                        return new Thickness(0, 0, 0, doubleValue);

                    // A minus prefix puts the negated amount on that side, e.g. 5 with "-Top"
                    // gives 0,-5,0,0.
                    case "-Top":
                        return new Thickness(0, -doubleValue, 0, 0);

                    case "-Left":
                        return new Thickness(-doubleValue, 0, 0, 0);

                    case "-Right":
                        return new Thickness(0, 0, -doubleValue, 0);

                    case "-Bottom":
                        return new Thickness(0, 0, 0, -doubleValue);

                    case "-":
                        return new Thickness(-doubleValue);

                    default:
                        // Any other string must parse as a thickness; each side is multiplied by
                        // the amount, e.g. "1,0,2,0" with 3 gives 3,0,6,0.
                        Thickness th = (Thickness)new ThicknessConverter().ConvertFromString(strParam);
                        return new Thickness(th.Left * doubleValue, th.Top * doubleValue, th.Right * doubleValue, th.Bottom * doubleValue);
                }
            }
            else if (parameter is Thickness)
            {
                // A Thickness parameter is scaled the same way without parsing.
                Thickness th = (Thickness)parameter;
                return new Thickness(th.Left * doubleValue, th.Top * doubleValue, th.Right * doubleValue, th.Bottom * doubleValue);
            }

            // Parameters of any other type give an all-zero Thickness.
            return new Thickness();
        }
    }
}
