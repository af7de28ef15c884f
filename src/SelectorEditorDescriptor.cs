using System.Collections;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Describes an editor which lets the user pick the value from a list of possible values.
    /// </summary>
    public class SelectorEditorDescriptor : EditorDescriptor, INotifyPropertyChanged
    {
        private IList _PossibleValues;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectorEditorDescriptor"/> class.
        /// </summary>
        public SelectorEditorDescriptor()
            : base(PropertyGridEditor.DefaultSelectorEditorStyleKey)
        {
            CommitOnValueChanged = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the values offered to the user.
        /// </summary>
        public IList PossibleValues
        {
            get { return _PossibleValues; }
            set
            {
                if (_PossibleValues == value)
                    return;
                _PossibleValues = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PossibleValues"));
            }
        }
    }
}
