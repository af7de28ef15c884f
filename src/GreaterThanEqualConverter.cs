namespace DevComponents.WPF.Controls
{
    #region Using directives
    using System;
    using System.Globalization;
    #endregion

    /// <summary>
    /// Converts the value into true/false if the value is greater than or 
    /// equal to the parameter value.
    /// </summary>
    public class GreaterThanEqualConverter : ValueConverterBase<GreaterThanEqualConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double v = value.ToDouble();
            double p = parameter.ToDouble();
            return v >= p;
        }
    }
}
