/*
 * Builds a new Thickness from sides of the bound Thickness named in the parameter, each token
 * written into the shared result by ProcessToken.
 */
namespace DevComponents.WPF.Controls
{
#region Using Directives
using System;
using System.Windows;
using System.Globalization;
#endregion

    /// <summary>
    /// Converts a thickness into a new thickness whose sides are taken from
    /// the input sides named in the parameter.
    /// </summary>
    public class ThicknessToThicknessConverter : ValueConverterBase<ThicknessToThicknessConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast runs first, so the value must be a Thickness even when the parameter is not
            // a string.
            Thickness input = (Thickness)value;
            Thickness result = new Thickness();

            string filter = parameter as string;
            if (filter == null)
                return value;

            // Repeated separators yield empty tokens, which do nothing; sides that no token names
            // stay 0, and a later token for a side overwrites an earlier one.
            string[] tokens = filter.Split(new[] { ',', '|', ' ' });
            foreach (string f in tokens)
                ProcessToken(f.Trim(), ref input, ref result);

            return result;
        }

        private static void ProcessToken(string token, ref Thickness input, ref Thickness output)
        {
            // The prefix picks the source side and the suffix the target: "-LeftRight" with Left 4
            // sets Right to -4, while "Top" copies Top.
            int mult = 1;
            if (token.StartsWith("-"))
            {
                mult = -1;
                token = token.Substring(1);
            }

            double value = 0;
            if (token.StartsWith("Left"))
                value = input.Left;
            else if (token.StartsWith("Right"))
                value = input.Right;
            else if (token.StartsWith("Top"))
                value = input.Top;
            else if (token.StartsWith("Bottom"))
                value = input.Bottom;
            // A zero source side or an unknown prefix writes nothing and leaves the target side as
            // it was.
            if (value == 0)
                return;
            value *= mult;

            if (token.EndsWith("Left"))
                output.Left = value;
            else if (token.EndsWith("Right"))
                output.Right = value;
            else if (token.EndsWith("Top"))
                output.Top = value;
            else if (token.EndsWith("Bottom"))
                output.Bottom = value;
        }
    }
}
