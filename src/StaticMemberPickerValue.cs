using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Selection state is the only property that raises change notification; Value, DisplayName and
    /// Name are plain properties, so bindings to them do not see later changes.
    /// </summary>
    public class StaticMemberPickerValue : INotifyPropertyChanged
    {
        private bool _IsSelected;

        /// <summary>
        /// Gets or sets the static member value displayed in the control.
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// Gets or sets the display name for the value displayed in UI.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Gets or sets the name of the member.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets whether value is selected.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                // Setting the same value again raises nothing, so listeners only hear of real
                // changes.
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the handler is null and nothing is raised.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
