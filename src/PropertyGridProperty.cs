using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// One row of the property grid: a property of the selected object, of all the selected objects, or of
    /// the value of a parent property (a sub property). Reading and writing Value goes to those objects.
    /// Derive from it, with a parameterless constructor, for custom rows (see PropertyDefinition.PropertyGridPropertyType).
    /// </summary>
    public class PropertyGridProperty : INotifyPropertyChanged, IDataErrorInfo
    {
        #region Private Fields
        private object _Value;
        private bool? _IsReadOnly;
        private bool _IsMultipleValuesPlaceholder;
        private bool _IsSelected;
        private bool _IsEditorInErrorState;
        private bool _Show = true;
        private bool _HasSubProperties;
        private string _SortString;
        private PropertyDefinition _PropertyDefinition;
        private EditorDescriptor _EditorDescriptor;
        private PropertyGridPropertyCollection _SubProperties;
        private ICommand _ResetCommand;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of a custom row which is not tied to a property descriptor.
        /// </summary>
        public PropertyGridProperty()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyGridProperty"/> class.
        /// </summary>
        /// <param name="property">The property descriptor of the property shown.</param>
        /// <param name="definition">The definition that applies to the property, or null.</param>
        public PropertyGridProperty(PropertyDescriptor property, PropertyDefinition definition)
        {
            Property = property;
            _PropertyDefinition = definition;
            if (definition != null && definition.ShowPropertyOverride.HasValue)
                _Show = definition.ShowPropertyOverride.Value;
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when the value of the property has changed.
        /// </summary>
        public event EventHandler ValueChanged;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the property descriptor of the property shown; null for a custom row.
        /// </summary>
        public PropertyDescriptor Property { get; private set; }

        /// <summary>
        /// Gets or sets the collection that holds this row.
        /// </summary>
        public PropertyGridPropertyCollection ParentCollection { get; set; }

        public virtual string Name
        {
            get { return Property != null ? Property.Name : null; }
        }

        public virtual string DisplayName
        {
            get { return Property != null ? Property.DisplayName : Name; }
        }

        public virtual string Category
        {
            get { return Property != null ? Property.Category : null; }
        }

        /// <summary>
        /// Gets the key by which the categories are ordered.
        /// </summary>
        public string CategorySortString
        {
            get { return Category; }
        }

        public virtual string Description
        {
            get { return Property != null ? Property.Description : null; }
        }

        public virtual Type PropertyType
        {
            get { return Property != null ? Property.PropertyType : null; }
        }

        /// <summary>
        /// Gets or sets the key by which the rows are ordered; the display name by default.
        /// </summary>
        public string SortString
        {
            get { return _SortString ?? DisplayName; }
            set
            {
                if (_SortString == value)
                    return;
                _SortString = value;
                OnPropertyChanged("SortString");
                if (ParentCollection != null)
                    ParentCollection.MoveToOrderedPosition(this);
            }
        }

        /// <summary>
        /// Gets or sets the definition that applies to the property.
        /// </summary>
        public PropertyDefinition PropertyDefinition
        {
            get { return _PropertyDefinition; }
            set
            {
                if (_PropertyDefinition == value)
                    return;
                _PropertyDefinition = value;
                OnPropertyChanged("PropertyDefinition");
                OnPropertyChanged("IsReadOnly");
                if (value != null && value.ShowPropertyOverride.HasValue)
                    Show = value.ShowPropertyOverride.Value;
            }
        }

        /// <summary>
        /// Gets or sets the value of the property. Setting it writes the value into every selected object.
        /// </summary>
        public virtual object Value
        {
            get { return _Value; }
            set
            {
                PropertyGrid grid = Grid;
                if (grid != null && grid.PropertyValidator != null)
                {
                    ValidationResult result = grid.PropertyValidator.Validate(this, value);
                    if (result != null && !result.IsValid)
                        throw new ArgumentException(Convert.ToString(result.ErrorContent));
                }

                if (Property == null)
                {
                    // A custom row holds its own value.
                    if (Equals(_Value, value))
                        return;
                    _Value = value;
                    OnPropertyChanged("Value");
                    OnValueChanged();
                }
                else
                {
                    foreach (object target in GetTargets())
                        Property.SetValue(target, value);
                    PushValueToParentProperty();
                    SetValueFromPropertySource(true);
                }
                if (ParentCollection != null)
                    ParentCollection.FirePropertyValueChanged(Name);
            }
        }

        /// <summary>
        /// Gets or sets whether the property can be edited. By default this follows the definition's
        /// IsReadOnlyOverride, else the property descriptor.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                if (_IsReadOnly.HasValue)
                    return _IsReadOnly.Value;
                if (_PropertyDefinition != null && _PropertyDefinition.IsReadOnlyOverride.HasValue)
                    return _PropertyDefinition.IsReadOnlyOverride.Value;
                if (Property == null)
                    return false;
                if (Property.IsReadOnly)
                    return true;
                // A sub property of a value-type value is written back through its parent.
                PropertyGridProperty parent = ParentCollection != null ? ParentCollection.ParentProperty : null;
                return parent != null && parent.PropertyType != null && parent.PropertyType.IsValueType && parent.IsReadOnly;
            }
            set
            {
                if (_IsReadOnly == value)
                    return;
                _IsReadOnly = value;
                OnPropertyChanged("IsReadOnly");
            }
        }

        public bool IsEditorInErrorState
        {
            get { return _IsEditorInErrorState; }
            set
            {
                if (_IsEditorInErrorState == value)
                    return;
                _IsEditorInErrorState = value;
                OnPropertyChanged("IsEditorInErrorState");
            }
        }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (_IsSelected == value)
                    return;
                _IsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Gets or sets whether the row is shown. A hidden row stays in its collection's hidden list.
        /// </summary>
        public bool Show
        {
            get { return _Show; }
            set
            {
                if (_Show == value)
                    return;
                _Show = value;
                OnPropertyChanged("Show");
                if (ParentCollection != null)
                {
                    if (value)
                        ParentCollection.AddOrRestore(this);
                    else
                        ParentCollection.Hide(this);
                }
            }
        }

        /// <summary>
        /// Gets whether this row is a property of the value of another row.
        /// </summary>
        public bool IsSubProperty
        {
            get { return ParentCollection != null && ParentCollection.IsSubPropertyCollection; }
        }

        /// <summary>
        /// Gets the depth of the row: 0 for a property of the selected object, 1 for its sub properties, and so on.
        /// </summary>
        public int Level
        {
            get { return IsSubProperty ? ParentCollection.ParentProperty.Level + 1 : 0; }
        }

        /// <summary>
        /// Gets whether the value has sub properties to show.
        /// </summary>
        public bool HasSubProperties
        {
            get { return _HasSubProperties; }
        }

        /// <summary>
        /// Gets the rows of the value's properties, or null when none are shown. They are loaded on first use.
        /// </summary>
        public PropertyGridPropertyCollection SubProperties
        {
            get
            {
                if (_SubProperties == null && _HasSubProperties)
                    _SubProperties = new PropertyGridPropertyCollection(this, Grid);
                return _SubProperties;
            }
        }

        /// <summary>
        /// Gets the editor descriptor of the row: the grid's DefaultEditorDescriptors entry for the property
        /// type, else a plain text editor.
        /// </summary>
        public EditorDescriptor EditorDescriptor
        {
            get
            {
                if (_EditorDescriptor == null)
                {
                    PropertyGrid grid = Grid;
                    EditorDescriptor descriptor = grid != null ? grid.DefaultEditorDescriptors.GetDescriptor(PropertyType) : null;
                    if (grid == null)
                        return descriptor ?? new EditorDescriptor();
                    _EditorDescriptor = descriptor ?? new EditorDescriptor();
                }
                return _EditorDescriptor;
            }
        }

        /// <summary>
        /// Gets the command which resets the property to its default value.
        /// </summary>
        public ICommand ResetCommand
        {
            get { return _ResetCommand ?? (_ResetCommand = new ResetPropertyCommand(this)); }
        }
        #endregion

        #region IDataErrorInfo
        /// <summary>
        /// Gets the error of the row as a whole; the errors are reported for Value.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// For Value, gets the error the selected object(s) report through IDataErrorInfo for the property, so
        /// the editor's binding (ValidatesOnDataErrors) shows it.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                if (columnName != "Value" || Property == null)
                    return null;
                foreach (object target in GetTargets())
                {
                    var info = target as IDataErrorInfo;
                    string error = info != null ? info[Property.Name] : null;
                    if (!string.IsNullOrEmpty(error))
                        return error;
                }
                return null;
            }
        }
        #endregion

        #region Internal Properties
        internal PropertyGrid Grid
        {
            get { return ParentCollection != null ? ParentCollection.Grid : null; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Reads the value again from the selected object(s).
        /// </summary>
        public void Refresh()
        {
            SetValueFromPropertySource(true);
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Reads the value from the (first) selected object and updates the sub properties.
        /// </summary>
        /// <param name="raiseValueChanged">Whether ValueChanged is raised when the value differs.</param>
        internal void SetValueFromPropertySource(bool raiseValueChanged)
        {
            if (Property == null)
                return;
            if (_IsMultipleValuesPlaceholder)
            {
                // The value is read again, so the read-only state set for differing values no longer holds.
                _IsMultipleValuesPlaceholder = false;
                _IsReadOnly = null;
                OnPropertyChanged("IsReadOnly");
            }
            object source = GetSourceObject();
            object value = source != null ? Property.GetValue(source) : null;
            bool changed = !Equals(_Value, value);
            _Value = value;
            UpdateSubProperties();
            if (changed)
            {
                OnPropertyChanged("Value");
                if (raiseValueChanged)
                    OnValueChanged();
            }
        }

        /// <summary>
        /// Sets the value shown without writing it into the selected objects, e.g. a placeholder for
        /// differing values.
        /// </summary>
        internal void SetValueNoVerify(object value)
        {
            _IsMultipleValuesPlaceholder = true;
            bool changed = !Equals(_Value, value);
            _Value = value;
            UpdateSubProperties();
            if (changed)
                OnPropertyChanged("Value");
        }
        #endregion

        #region Protected Methods
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Private Methods
        private object GetSourceObject()
        {
            PropertyGridPropertyCollection collection = ParentCollection;
            if (collection == null)
                return null;
            if (collection.Targets != null && collection.Targets.Count > 0)
                return collection.Targets[0];
            return collection.Target;
        }

        private System.Collections.Generic.IEnumerable<object> GetTargets()
        {
            PropertyGridPropertyCollection collection = ParentCollection;
            if (collection == null)
                yield break;
            if (collection.Targets != null && collection.Targets.Count > 0)
            {
                foreach (object target in collection.Targets)
                    yield return target;
            }
            else if (collection.Target != null)
                yield return collection.Target;
        }

        /// <summary>
        /// A sub property of a value-type value changed a boxed copy, so the copy is written back into the
        /// parent property; a reference-type parent only reads its value again.
        /// </summary>
        private void PushValueToParentProperty()
        {
            PropertyGridProperty parent = ParentCollection != null ? ParentCollection.ParentProperty : null;
            if (parent == null)
                return;
            if (parent.PropertyType != null && parent.PropertyType.IsValueType)
                parent.Value = ParentCollection.Target;
            else
                parent.SetValueFromPropertySource(true);
            // The parent's value may be the same (changed) object, so its text is refreshed explicitly.
            parent.OnValueChanged();
        }

        private void UpdateSubProperties()
        {
            bool hasSubProperties = GetHasSubProperties();
            if (hasSubProperties)
            {
                if (_SubProperties != null)
                    _SubProperties.Refresh();
            }
            else if (_SubProperties != null)
            {
                _SubProperties = null;
                OnPropertyChanged("SubProperties");
            }
            if (_HasSubProperties != hasSubProperties)
            {
                _HasSubProperties = hasSubProperties;
                OnPropertyChanged("HasSubProperties");
                OnPropertyChanged("SubProperties");
            }
        }

        private bool GetHasSubProperties()
        {
            PropertyGrid grid = Grid;
            if (grid == null || Property == null || _Value == null || _IsMultipleValuesPlaceholder)
                return false;
            bool show = _PropertyDefinition != null && _PropertyDefinition.ShowSubPropertiesOverride.HasValue
                ? _PropertyDefinition.ShowSubPropertiesOverride.Value
                : grid.ShowSubProperties;
            if (!show || Level >= grid.MaxSubPropertyLevel)
                return false;
            Attribute[] attributes;
            if (grid.BrowsableAttributes != null && grid.BrowsableAttributes.Count > 0)
            {
                attributes = new Attribute[grid.BrowsableAttributes.Count];
                grid.BrowsableAttributes.CopyTo(attributes, 0);
            }
            else
                attributes = new Attribute[] { BrowsableAttribute.Yes };
            return Property.GetChildProperties(_Value, attributes).Count > 0;
        }

        private void Reset()
        {
            bool onlyIfDescriptorCan = ParentCollection != null && ParentCollection.AllowResetOnlyIfPropertyDescriptorCan;
            bool reset = false;
            foreach (object target in GetTargets())
            {
                if (Property.CanResetValue(target))
                {
                    Property.ResetValue(target);
                    reset = true;
                }
            }
            if (!reset && !onlyIfDescriptorCan)
            {
                // The descriptor has nothing to reset, so the declared default value, else the type's default, is set.
                var defaultValue = Property.Attributes[typeof(DefaultValueAttribute)] as DefaultValueAttribute;
                Type type = PropertyType;
                Value = defaultValue != null ? defaultValue.Value
                    : type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
                return;
            }
            PushValueToParentProperty();
            SetValueFromPropertySource(true);
            if (ParentCollection != null)
                ParentCollection.FirePropertyValueChanged(Name);
        }

        private bool CanReset()
        {
            if (Property == null || IsReadOnly)
                return false;
            if (ParentCollection == null || !ParentCollection.AllowResetOnlyIfPropertyDescriptorCan)
                return true;
            foreach (object target in GetTargets())
            {
                if (Property.CanResetValue(target))
                    return true;
            }
            return false;
        }
        #endregion

        #region ResetPropertyCommand
        private class ResetPropertyCommand : ICommand
        {
            private readonly PropertyGridProperty _Property;

            public ResetPropertyCommand(PropertyGridProperty property)
            {
                _Property = property;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public bool CanExecute(object parameter)
            {
                return _Property.CanReset();
            }

            public void Execute(object parameter)
            {
                if (_Property.CanReset())
                    _Property.Reset();
            }
        }
        #endregion
    }
}
