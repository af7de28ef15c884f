/*
 * Wraps one enum value with a display name and a selection flag for binding. Only IsSelected
 * raises PropertyChanged, and only when its value changes; Value and DisplayName raise nothing.
 * The converter declared below adds no behavior and defers every check to the base TypeConverter.
 */
using System;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    public class EnumPickerValue : INotifyPropertyChanged
    {

        public Enum Value { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Converts the boxed enum through IConvertible, so a member whose underlying value is 3
        /// yields 3 and a null Value yields null; an underlying value outside the int range makes
        /// ChangeType throw.
        /// </summary>
        public int? IntegerValue { get { return (Value == null) ? null : (int)Convert.ChangeType(Value, typeof(int)); } }

        private bool _IsSelected;

        public bool IsSelected {
            get { return _IsSelected; }
            set
            {
                // The equality check keeps repeated assignments of the same value from notifying
                // listeners.
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    #region Enum TypeConverter

    class EnumTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return base.CanConvertTo(context, destinationType);
        }
    }
    #endregion
}
