namespace DevComponents.WPF.Controls
{
    #region Using directives
    using System;
    using System.Globalization;
    #endregion

    /// <summary>
    /// Converts the value into true/false if the value is greater than the parameter value.
    /// </summary>
    public class GreaterThanConverter : ValueConverterBase<GreaterThanConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double v = value.ToDouble();
            double p = parameter.ToDouble();
            return v > p;
        }
    }
}
