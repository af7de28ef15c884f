using System;
using System.Globalization;
using DevComponents.WPF.Controls;

namespace DevComponents.WPF.Controls
{
    public static class ObjectExtensions
    {
        public static double ToDouble(this object obj)
        {
            var str = obj as string;

            if (str != null)
            {
                double number;

                if (double.TryParse(str, NumberStyles.Float, CultureInfo.CurrentUICulture, out number))
                    return number;

                // Reached only when the UI culture rejects the text; a string that en-US cannot
                // parse either throws FormatException here.
                return double.Parse(str, Global.InvariantEnglishUS);
            }

            if (obj == null)
                throw new InvalidOperationException("Cannot convert null to double.");

            return (double)Convert.ChangeType(obj, typeof(double));
        }

        public static string ToString(this object obj, string format)
        {
            if (obj == null)
                return null;

            var bracketStart = format.IndexOf('{');

            if (bracketStart >= 0)
            {
                var zero = format.IndexOf('0', bracketStart);

                // Composite mode is chosen only when a '0' lies between the first '{' and the
                // first '}'. So "Total: {0:N2}" goes to string.Format, while "N2" or "{1}" does
                // not.
                if (bracketStart < zero && zero < format.IndexOf('}'))
                {
                    try
                    {
                        return string.Format(CultureInfo.CurrentUICulture, format, obj);
                    }
                    catch (Exception)
                    {
                        return obj.ToString();
                    }
                }
            }

            //dynamic calls ToString and not IFormattable.ToString
            dynamic d = obj;
            try
            {
                return d.ToString(format, CultureInfo.CurrentUICulture);
            }
            catch (Exception)
            {
                return obj.ToString();
            }
        }
    }

}
