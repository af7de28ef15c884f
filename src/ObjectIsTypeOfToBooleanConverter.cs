namespace DevComponents.WPF.Controls
{
    #region Using directives
    using System;
    #endregion

    /// <summary>
    /// Converts a value to a boolean indicating if the value is a match for the parameter's type.
    /// </summary>
    public class ObjectIsTypeOfToBooleanConverter : ValueConverterBase<ObjectIsTypeOfToBooleanConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return false;
            // A Type parameter is used as is; any other object supplies its own runtime type. The
            // match is exact, so subclasses give false.
            Type type = parameter as Type;
            if (type == null && parameter != null)
                type = parameter.GetType();
            if (type == null)
                return false;
            return value.GetType() == type;
        }
    }
}
