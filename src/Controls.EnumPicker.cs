using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// EnumPicker is similar to a ListBox or ComboBox but presents an enumeration to the
    /// user for selecting a value.
    /// </summary>
    [DesignTimeVisible(true)]
    public class EnumPicker : ItemsControl
    {
        /// <summary>
        /// Captured once, before the first template application: true only if DisplayValue was not
        /// set from outside, so the control owns it and UpdateDisplayValue may overwrite it.
        /// </summary>
        private bool _ShouldUpdateDisplayValue;
        /// <summary>
        /// Until the template is applied, SetupItemsFromEnumType does nothing, so property changes
        /// made during construction or XAML parsing do not build items.
        /// </summary>
        private bool _IsTemplateApplied;

        /// <summary>
        /// DisplayValue : object
        /// Value that is displayed when emulation mode is combo box.
        /// </summary>
        [Browsable(true), Description("Value that is displayed when emulation mode is combo box."), Category("EnumPicker")]
        public object DisplayValue
        {
            get { return GetValue(DisplayValueProperty); }
            set { SetCurrentValue(DisplayValueProperty, value); }
        }
        public static readonly DependencyProperty DisplayValueProperty = DependencyProperty.Register(
            "DisplayValue", typeof(object), typeof(EnumPicker));

        /// <summary>
        /// DisplayNames : object
        /// Numerically ordered list of display names for the enum values.
        /// </summary>
        [Browsable(true), Description("Numerically ordered list of display names for the enum values."), Category("EnumPicker")]
        public object DisplayNames
        {
            get { return GetValue(DisplayNamesProperty); }
            set { SetCurrentValue(DisplayNamesProperty, value); }
        }
        /// <summary>
        /// DisplayNames are matched by position to the values after IgnoredValues are removed, not
        /// by enum name.
        /// </summary>
        public static readonly DependencyProperty DisplayNamesProperty = DependencyProperty.Register(
            "DisplayNames", typeof(object), typeof(EnumPicker), new PropertyMetadata(null,
            (s, e) =>
            {
                ((EnumPicker)s).HandleDisplayNamesChanged((IList)e.OldValue, (IList)e.NewValue);
            }, (s, v) =>
            {
                // An empty list is coerced to null so the enum names or Description attributes are
                // used instead of producing no items at all.
                if (v is IList && ((IList)v).Count == 0)
                {
                    v = null;
                }
                else if (v is string)
                {
                    // A string such as "Red;Green,Blue" becomes a three-element array; empty
                    // entries are kept, and an empty name hides that value.
                    v = ((string)v).Split(',', ';');
                }
                return v;
            }));

        /// <summary>
        /// EmulationMode : EnumPickerEmulationMode
        /// Determines whether the control is presented as a combo box or a list box.
        /// </summary>
        [Browsable(true), Description("Determines whether the control is presented as a combo box or a list box."), Category("EnumPicker")]
        public EnumPickerEmulationMode EmulationMode
        {
            get { return (EnumPickerEmulationMode)GetValue(EmulationModeProperty); }
            set { SetCurrentValue(EmulationModeProperty, value); }
        }
        public static readonly DependencyProperty EmulationModeProperty = DependencyProperty.Register(
            "EmulationMode", typeof(EnumPickerEmulationMode), typeof(EnumPicker), new PropertyMetadata(EnumPickerEmulationMode.ComboBox));

        /// <summary>
        /// EnumType : Type
        /// Specifies the enumeration Type.
        /// </summary>
        [Browsable(true), Description("Specifies the enumeration Type."), Category("EnumPicker")]
        public Type EnumType
        {
            get { return (Type)GetValue(EnumTypeProperty); }
            set { SetCurrentValue(EnumTypeProperty, value); }
        }
        public static readonly DependencyProperty EnumTypeProperty = DependencyProperty.Register(
            "EnumType", typeof(Type), typeof(EnumPicker),
                new UIPropertyMetadata(null, (s, e) => ((EnumPicker)s).HandleEnumTypeChanged((Type)e.OldValue, (Type)e.NewValue)));

        /// <summary>
        /// Flags : bool
        /// Specified whether the enumeration should be treated as a set of flags, which
        /// enables multiple select.
        /// </summary>
        [Browsable(true), Description("Specified whether the enumeration should be treated as a set of flags, which enables multiple select."), Category("EnumPicker")]
        public bool Flags
        {
            get { return (bool)GetValue(FlagsProperty); }
            set { SetCurrentValue(FlagsProperty, value); }
        }
        public static readonly DependencyProperty FlagsProperty = DependencyProperty.Register(
            "Flags", typeof(bool), typeof(EnumPicker));

        /// <summary>
        /// IgnoredValues : object
        /// Gets or sets a list of values which are removed from the selection list.
        /// Can be a comma separated string, an enum value or a list of enum values.
        /// </summary>
        [Browsable(true), Description("Gets or sets a list of values which are removed from the selection list. Can be a comma separated string, an enum value or a list of enum values."), Category("EnumPicker")]
        public object IgnoredValues
        {
            get { return GetValue(IgnoredValuesProperty); }
            set { SetCurrentValue(IgnoredValuesProperty, value); }
        }
        public static readonly DependencyProperty IgnoredValuesProperty = DependencyProperty.Register(
            "IgnoredValues", typeof(object), typeof(EnumPicker), new PropertyMetadata(null,
            (s, e) =>
            {
                ((EnumPicker)s).HandleIgnoredValuesChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue);
            }, (s, v) =>
            {
                // Empty entries are dropped here, so "A,,B" ignores only A and B.
                if (v is string)
                {
                    v = ((string)v).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (!(v is IEnumerable))
                {
                    // A single enum value or other object is wrapped so GetEnumValues can always
                    // enumerate it; a null is wrapped as a one-element list holding null.
                    v = new List<object>
                    {
                        v
                    };
                }
                return v;
            }));

        /// <summary>
        /// IsNullable : bool
        /// </summary>
        public bool IsNullable
        {
            get { return (bool)GetValue(IsNullableProperty); }
            set { SetCurrentValue(IsNullableProperty, value); }
        }
        public static readonly DependencyProperty IsNullableProperty = DependencyProperty.Register(
            "IsNullable", typeof(bool), typeof(EnumPicker)
                , new UIPropertyMetadata(false));

        /// <summary>
        /// IsOpen : bool
        /// </summary>
        [Browsable(false)]
        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetCurrentValue(IsOpenProperty, value); }
        }
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(EnumPicker));

        /// <summary>
        /// NullValueDisplayString : string
        /// </summary>
        public string NullValueDisplayString
        {
            get { return (string)GetValue(NullValueDisplayStringProperty); }
            set { SetCurrentValue(NullValueDisplayStringProperty, value); }
        }
        public static readonly DependencyProperty NullValueDisplayStringProperty = DependencyProperty.Register(
            "NullValueDisplayString", typeof(string), typeof(EnumPicker), new UIPropertyMetadata(String.Empty,
            (s, e) => ((EnumPicker)s).HandleNullValueDisplayStringChanged((string)e.OldValue, (string)e.NewValue)));




        /// <summary>
        /// Value : object
        /// Gets or sets the value of the selected enumeration.
        /// </summary>
        [Browsable(true), Description("The currently selected value."), Category("EnumPicker")]
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetCurrentValue(ValueProperty, value); }
        }

        /// <summary>
        /// Two-way by default so a bound source property receives the user's picks without setting
        /// Mode explicitly.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(EnumPicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (s, e) => ((EnumPicker)s).HandleValueChanged(e.OldValue, e.NewValue)));

        /// <summary>
        /// Separator : string
        /// A string token which is used as separator between values when formatting
        /// the display value and Flags is true.
        /// </summary>
        [Browsable(true), Description("A string token which is used as separator between values when formatting the display value and Flags is true."), Category("EnumPicker")]
        public string Separator
        {
            get { return (string)GetValue(SeparatorProperty); }
            set { SetCurrentValue(SeparatorProperty, value); }
        }
        public static readonly DependencyProperty SeparatorProperty = DependencyProperty.Register(
            "Separator", typeof(string), typeof(EnumPicker), new UIPropertyMetadata(", "));

        /// <summary>
        /// Sort : bool
        /// Value indicating whether an alpha sort is applied.
        /// </summary>
        public bool Sort
        {
            get { return (bool)GetValue(SortProperty); }
            set { SetCurrentValue(SortProperty, value); }
        }
        public static readonly DependencyProperty SortProperty = DependencyProperty.Register(
            "Sort", typeof(bool), typeof(EnumPicker), new UIPropertyMetadata(false,
                (s, e) => ((EnumPicker)s).HandleSortChanged()));

        /// <summary>
        /// Guards SetupItemsFromEnumType against re-entry, since it sets DisplayNames and Value,
        /// whose change handlers call it again.
        /// </summary>
        private bool _SettingUpItems;
        /// <summary>
        /// Set while items are being selected from Value, so the resulting IsSelected notifications
        /// do not write back into Value.
        /// </summary>
        private bool _Updating;

        /// <summary>
        /// Static constructor hooks the DefaultStyleKeyProperty for the control.
        /// </summary>
        static EnumPicker()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(EnumPicker), new FrameworkPropertyMetadata(typeof(EnumPicker)));
        }



        /// <summary>
        /// Called when the ApplyTemplate is called.  Will attempt to discover and
        /// hookup any named elements.
        /// </summary>
        public override void OnApplyTemplate()
        {
            if (!_IsTemplateApplied)
            {
                // Must run before base.OnApplyTemplate and only on the first pass; later passes
                // would see the value this control assigned and stop updating it.
                _ShouldUpdateDisplayValue = DisplayValueProperty.IsUnsetValue(this, true);
            }

            base.OnApplyTemplate();

            // Set before setup because SetupItemsFromEnumType returns early while this flag is
            // false.
            _IsTemplateApplied = true;

            // When first initialized, we need to do the initial item selection.
            if (!HasItems)
            {
                SetupItemsFromEnumType(EnumType);
            }
            else
            {
                SelectItemsFromValue(Value);
                UpdateDisplayValue();
            }

            // When first setting up we need to make sure that
            // the correct value is selected.  If the value was
            // not set prior to loading the control, the value
            // will get set to the default value of the enum type. 
            if (Value == null && !IsNullable)
            {
                // Deferred at Input priority so bindings that deliver Value after the template is
                // applied get their turn first; the check is repeated for that reason.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (Value == null && !IsNullable)
                    {
                        if (EnumType != null)
                        {
                            Value = EnumType.DefaultValue();
                        }
                    }
                }), DispatcherPriority.Input);
            }
        }
        /// <summary>
        /// Called when prior to preparing the container for an item.  Hooks up the 
        /// PropertyChanged event of the item.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="item"></param>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            EnumPickerValue enumItem = item as EnumPickerValue;

            if (enumItem != null)
            {
                // Each item reports its own IsSelected change; the handler is removed when the
                // container is cleared, so a recycled item is not subscribed twice.
                enumItem.PropertyChanged +=
                    new PropertyChangedEventHandler(HandleEnumItemValuePropertyChanged);
            }
        }
        /// <summary>
        /// Called when a container is being cleared to prepare a new container.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="item"></param>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);

            EnumPickerValue enumItem = item as EnumPickerValue;

            if (enumItem != null)
            {
                enumItem.PropertyChanged -=
                    new PropertyChangedEventHandler(HandleEnumItemValuePropertyChanged);
            }
        }
        /// <summary>
        /// Called when the mouse enters the control, and sets the control to the MouseOver state.
        /// </summary>
        /// <param name="e">Event data.</param>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            VisualStateManager.GoToState(this, "MouseOver", true);
        }
        /// <summary>
        /// Called when the mouse moves off of the control, and sets the control back to the Normal state.
        /// </summary>
        /// <param name="e">Event data.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            VisualStateManager.GoToState(this, "Normal", true);
        }

        /// <summary>
        /// Called when a key is pressed and the control has focus.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.Return)
            {
                if (EmulationMode == EnumPickerEmulationMode.ComboBox)
                {
                    IsOpen = true;
                }
            }
            else if (e.Key == Key.Space)
            {
                if (EmulationMode == EnumPickerEmulationMode.ComboBox && !IsOpen)
                {
                    IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Called when any element within the visual tree gets focus.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);

            if (EmulationMode == EnumPickerEmulationMode.ListBox &&
                HasItems)
            {
                // In list mode focus moves to the selected item, or to the first item when nothing
                // is selected, so keyboard navigation starts from a row.
                EnumPickerValue item = Items.OfType<EnumPickerValue>().Where(v => v.IsSelected).FirstOrDefault();

                if (item == null)
                {
                    // Assumes every item is an EnumPickerValue; only this control fills Items.
                    item = (EnumPickerValue)Items[0];
                }

                UIElement container = ItemContainerGenerator.ContainerFromItem(item) as UIElement;

                if (container != null)
                {
                    container.FocusOn();
                }
            }
        }

        /// <summary>
        /// Handles the changing of the NullValueDisplayString.
        /// </summary>
        /// <param name="oldString">The old display string.</param>
        /// <param name="newString">The new display string.</param>
        private void HandleNullValueDisplayStringChanged(string oldString, string newString)
        {
            SetupItemsFromEnumType(EnumType);
        }

        /// <summary>
        /// Handles the changing of an item that is in the list.
        /// </summary>
        private void HandleEnumItemValuePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                EnumPickerValue item = (EnumPickerValue)sender;

                // Value is updated before focus and popup handling so the closed combo box already
                // shows the new selection.
                UpdateValueOnSelectionChange(item);

                UIElement container = ItemContainerGenerator.ContainerFromItem(item) as UIElement;

                if (container != null)
                {
                    FocusManager.SetFocusedElement(this, container);
                }

                if (EmulationMode == EnumPickerEmulationMode.ComboBox)
                {
                    // With Flags the popup stays open so several values can be toggled in one
                    // visit.
                    if (IsOpen && !Flags)
                    {
                        IsOpen = false;
                    }
                }
            }
        }
        /// <summary>
        /// Handles the sorting. This is not as efficient as sorting the source list before building the list box
        /// but doing it this way provides a more clean API.
        /// </summary>
        private void HandleSortChanged()
        {
            if (Sort)
            {
                // Added only when items exist; SetupItemsFromEnumType adds the description itself
                // when it builds the list, so it is added just once.
                if (Items.Count > 0)
                {
                    Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
                }
            }
            else
            {
                Items.SortDescriptions.Clear();
            }
        }
        /// <summary>
        /// Handles the changing of the DisplayNames property.
        /// </summary>
        /// <param name="oldDisplayNames">The old value.</param>
        /// <param name="newDisplayNames">The new value.</param>
        private void HandleDisplayNamesChanged(IList oldDisplayNames, IList newDisplayNames)
        {
            SetupItemsFromEnumType(EnumType);
        }
        /// <summary>
        /// Handles the changing of the IgnoredValues property.
        /// </summary>
        /// <param name="oldIgnoredValues">The collection of previously ignored values.</param>
        /// <param name="newIgnoredValues">The collection of newly ignored values.</param>
        private void HandleIgnoredValuesChanged(IEnumerable oldIgnoredValues, IEnumerable newIgnoredValues)
        {
            SetupItemsFromEnumType(EnumType);
        }
        /// <summary>
        /// Handles the changing of the Type.
        /// </summary>
        /// <param name="oldType">The old value.</param>
        /// <param name="newType">The new value.</param>
        private void HandleEnumTypeChanged(Type oldType, Type newType)
        {
            // Clear each items container because the enum type has changed
            // and we need to reset the entire list.
            if (oldType != null)
            {
                // Items and the derived properties are reset only when replacing an existing type;
                // setting the first type keeps values already given in XAML.
                Items.Clear();

                // Reset all of the values to be automatically computed
                // when a enum type is set.
                ClearValue(DisplayValueProperty);
                ClearValue(FlagsProperty);
                ClearValue(ValueProperty);
                ClearValue(IsNullableProperty);
            }

            if (newType != null)
            {
                bool isNullable = newType.IsNullable();

                // if we are assinging a nullable type of enum and the
                // IsNullable property has not been explicity set by the user
                // we need to set it to true.
                if (isNullable == true && IsNullableProperty.IsUnsetValue(this, true))
                {
                    IsNullable = true;
                }

                // If the Flags property is not explicity set, we need to set it
                // based on whether we're assigning a flag enum or not.
                if (FlagsProperty.IsUnsetValue(this, true))
                {
                    if (!isNullable)
                    {
                        // an enum is considered flags if it has the FlagsAttribute.
                        Flags = newType.GetCustomAttributes(typeof(FlagsAttribute), false).Length > 0;
                    }
                    else
                    {
                        // The FlagsAttribute sits on the underlying enum, not on Nullable<T>.
                        Flags = Nullable.GetUnderlyingType(newType).GetCustomAttributes(typeof(FlagsAttribute), false).Length > 0;
                    }
                }

                SetupItemsFromEnumType(newType);

                // Before load, OnApplyTemplate takes care of the default value.
                if (IsLoaded && ValueProperty.IsUnsetValue(this, true))
                {
                    Value = newType.DefaultValue();
                }
            }
        }

        /// <summary>
        /// Handles the changing of the selected value and updates the items to
        /// reflect the correct selected items.
        /// </summary>
        /// <param name="oldValue">The previous selected value.</param>
        /// <param name="newValue">The newly selected value.</param>
        private void HandleValueChanged(object oldValue, object newValue)
        {
            if (_Updating)
            {
                return;
            }
            // Binding Value alone is enough: the enum type is taken from the first non-null value,
            // but only from a real enum instance, not from a string or number.
            if (EnumType == null && newValue != null)
            {
                // try to automatically determine the enum type.
                Type newType = newValue.GetType();

                if (newType.BaseType == typeof(Enum))
                {
                    EnumType = newType;
                }
            }

            // No items exist before the template is applied; OnApplyTemplate selects from Value
            // then.
            if (Items.Count > 0)
            {
                SelectItemsFromValue(newValue);
            }
        }
        /// <summary>
        /// Sets up the items based on the enum setup provided.
        /// </summary>
        /// <param name="enumType">The type of enum that gets used
        /// to populate the item list.</param>
        private void SetupItemsFromEnumType(Type enumType)
        {
            // Do not set up the items if we're republishing the display names
            // or the template has not been applied before.
            if (!_IsTemplateApplied)
            {
                return;
            }

            if (enumType == null)
            {
                // If no enum is provided we're going to cancel
                // the entire setup.
                return;
            }

            if (_SettingUpItems)
            {
                return;
            }

            // Prevent Re-Entrant state during setup.
            _SettingUpItems = true;

            if (HasItems)
            {
                Items.Clear();
            }

            // If we're creating a nullable enum, we want to make sure we
            // get the correct enum to lookup since we add the nullable
            // item as a special fixture.
            if (enumType.IsNullable())
            {
                enumType = Nullable.GetUnderlyingType(enumType);
            }
            // The empty choice is left out in Flags mode, where clearing every flag already stands
            // for null.
            if (IsNullable && !Flags)
            {
                Items.Add(new EnumPickerValue()
                {
                    Value = null,
                    DisplayName = !String.IsNullOrEmpty(NullValueDisplayString) ? NullValueDisplayString : " "
                });
            }

            // We're going to cache this value because it's possible that the DisplayNames
            // value will get overwritten when we setup the items and we want that behavior
            // persisted.
            IList displayNames = DisplayNames as IList;

            // Index i counts only the values that survived IgnoredValues, so DisplayNames must
            // skip ignored entries too.
            IList values = GetEnumValues(enumType);

            for (int i = 0; i < values.Count; i++)
            {
                object value = values[i];
                string displayName = null;
                if (displayNames == null)
                {
                    displayName = GetEnumName(enumType, value);
                }
                else if (displayNames.Count > i)
                {
                    displayName = displayNames[i].ToString();
                }

                if (!String.IsNullOrEmpty(displayName))
                {
                    EnumPickerValue item = new EnumPickerValue
                    {
                        Value = (Enum)value,
                        DisplayName = displayName
                    };

                    Items.Add(item);
                }
            }

            if (Sort)
            {
                Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            }

            // When setting up the items, we might need to re-select the correct
            // value because we may have gotten set before the items were set up.
            object newValue = Value;

            // Check to see if the item value is valid in the list and
            // if not, set to null or the default value.
            if (newValue != null && !enumType.IsValidEnumValue(newValue))
            {
                ClearValue(EnumPicker.ValueProperty);
                newValue = null;
            }

            if (newValue == null && !IsNullable)
            {
                newValue = enumType.DefaultValue();
            }

            SelectItemsFromValue(newValue);
            UpdateDisplayValue();

            // Writes back the list captured above so the DisplayNames coercion and handler see the
            // same array instead of a cleared value; _SettingUpItems stops that write from
            // rebuilding the items.
            DisplayNames = displayNames;

            _SettingUpItems = false;

            return;
        }
        /// <summary>
        /// Gets the set of enumeration values from the provided type
        /// and removes any values which are specified by IgnoredValues.
        /// </summary>
        /// <param name="enumType">The enumeration type.</param>
        /// <returns>A collection of enum values which can be used to display.</returns>
        private IList GetEnumValues(Type enumType)
        {
            // First get the list of enum values.
            // Second, if the IgnoredValues property is set, we need
            //  to remove any of the values that are included in the
            //  ignored values setting.
            List<Enum> values = Enum.GetValues(enumType).Cast<Enum>().ToList();

            IEnumerable ignoredValues = IgnoredValues as IEnumerable;

            if (ignoredValues != null)
            {
                string strValue;
                Enum enumValue;
                foreach (object ignoredValue in ignoredValues)
                {
                    enumValue = ignoredValue as Enum;
                    // String entries are parsed by name, and numeric strings too; entries not in
                    // the enum are skipped instead of failing the whole list.
                    if (enumValue == null && (strValue = ignoredValue as string) != null)
                    {
                        try
                        {
                            enumValue = Enum.Parse(enumType, strValue) as Enum;
                        }
                        catch (ArgumentException)
                        {
                            // The ignored value may not be a value of the enum,
                            // in which case we need to just move on.
                            continue;
                        }
                    }

                    // Enum equality compares type and value, so a value of another enum type is
                    // never removed here.
                    if (values.Contains(enumValue))
                    {
                        values.Remove(enumValue);
                    }
                }
            }

            return values;
        }
        /// <summary>
        /// Gets the display name of the provided enumeration value. Based on the
        /// DescriptionAttribute.
        /// </summary>
        /// <param name="enumType">The type of enumeration in which the value belongs.</param>
        /// <param name="value">The enumeration value.</param>
        /// <returns>A string value whether the enum value is the name or its description, if there is
        /// one specified for the value.</returns>
        private string GetEnumName(Type enumType, object value)
        {
            // For a Flags combination with no name of its own, GetEnumName returns null and
            // GetField would then fail; the values passed here come from Enum.GetValues, so each
            // has a name.
            string enumName = enumType.GetEnumName(value);

            var fi = enumType.GetField(enumName);

            DescriptionAttribute attribute =
                (DescriptionAttribute)fi.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault();

            if (attribute != null)
            {
                return attribute.Description;
            }

            return enumName;
        }

        /// <summary>
        /// Updates the display value when in combo box mode.
        /// </summary>
        private void UpdateDisplayValue()
        {
            if (!_ShouldUpdateDisplayValue)
            {
                return;
            }
            // Selected names are joined in list order, with sorting applied; for example Read and
            // Write with ", " give "Read, Write".
            string displayValue = String.Empty;

            string separator = Separator;

            // Iterate through all of the items displaying the selected
            // items in the displayvalue.
            foreach (EnumPickerValue item in Items)
            {
                if (item.IsSelected)
                {
                    if (displayValue != String.Empty)
                    {
                        displayValue += separator;
                    }

                    displayValue += item.DisplayName;
                }
            }

            // If the nothing is selected we need to check if we're
            // in nullable mode.  If so, we need to make sure that
            // we're showing the Null item properly.
            if (String.IsNullOrEmpty(displayValue))
            {
                // Nothing selected shows NullValueDisplayString; with the default empty string,
                // the combo box shows nothing.
                displayValue = NullValueDisplayString;
            }

            // Assign the display value.
            DisplayValue = displayValue;
        }

        /// <summary>
        /// Selects the appropriate items in the items list based on the
        /// provided value.
        /// </summary>
        /// <param name="value">The value used to change the selected items</param>
        private void SelectItemsFromValue(object value)
        {
            int i = 0;
            if (value != null)
            {
                try
                {
                    if (value is String)
                    {
                        Type enumType = this.EnumType;

                        if (enumType != null)
                        {
                            try
                            {
                                // Accepts strings like "Red" or "Red, Blue"; an unknown name
                                // leaves the selection unchanged.
                                Enum enumValue = (Enum)Enum.Parse(Nullable.GetUnderlyingType(enumType) ?? enumType, (string)value);
                                // Values are compared as Int32, so an enum with a long base type
                                // outside Int32 range would throw OverflowException here.
                                i = Convert.ToInt32(enumValue);
                            }
                            catch (ArgumentException)
                            {
                                // This is probably the result of someone binding to a property and sending it a value
                                // that is not part of the IgnoredValues setting.  Because we ignore those values, they
                                // can't be selected and therefore the value is invalid.  We just eat the exception and
                                // leave the selection unchanged.
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        i = Convert.ToInt32(value);
                    }
                }
                catch (FormatException)
                {
                    return;
                }
            }

            _Updating = true;

            try
            {
                foreach (EnumPickerValue item in Items)
                {
                    if (value == null || item.Value == null)
                    {
                        // The null item is selected only for a null Value, and a null Value
                        // selects only that item.
                        item.IsSelected = value == null && item.Value == null;
                    }
                    else if (Flags)
                    {
                        if (item.IntegerValue.Value == 0)
                        {
                            // The zero member is selected only when no flag is set; otherwise 0 &
                            // i == 0 would select it for every value.
                            item.IsSelected = i == 0;
                        }
                        else
                        {
                            // Selected when all of the item's bits are set; for Read=1, Write=2,
                            // ReadWrite=3 and value 3, all three are selected.
                            item.IsSelected = ((item.IntegerValue.Value & i) == item.IntegerValue.Value);
                        }
                    }
                    else
                    {
                        item.IsSelected = (item.IntegerValue.Value == i);
                    }
                }

                UpdateDisplayValue();
            }
            finally
            {
                _Updating = false;
            }
        }

        /// <summary>
        /// Handles the changing of the selection for an item as a result of
        /// a user interaction, we need to update the picker value to select
        /// the correct value.
        /// </summary>
        /// <param name="changedValue">The value that changed selection.</param>
        private void UpdateValueOnSelectionChange(EnumPickerValue changedValue)
        {
            // While updating, we ignore any selection changes because that will
            // cause a recursive lock.
            if (_Updating || !IsLoaded)
            {
                return;
            }

            _Updating = true;

            if (Flags && changedValue.Value != null)
            {
                object currentValue = this.Value;

                int valueInt = 0;

                // Picking the zero member in Flags mode starts from 0, so it clears all other
                // flags instead of being OR-ed into them.
                if (currentValue != null && changedValue.IntegerValue != 0)
                {
                    try
                    {
                        valueInt = currentValue is string
                            ? Convert.ToInt32(Enum.Parse(Nullable.GetUnderlyingType(EnumType) ?? EnumType, (string)currentValue))
                            : (int)Convert.ChangeType(currentValue, typeof(int));
                    }
                    catch
                    {
                        valueInt = 0;
                    }
                }

                if (changedValue.IsSelected)
                {
                    valueInt |= changedValue.IntegerValue.Value;
                }
                else
                {
                    // Unselect the value if this is nullable mode.
                    // If not, just behave like a regular flag picker.
                    if (IsNullable && valueInt == changedValue.IntegerValue.Value)
                    {
                        valueInt = Int32.MinValue;
                    }
                    else
                    {
                        // XOR is used because the item's bits are known to be set. For a combined
                        // member such as ReadWrite=3 with value 1 it would give 2, but the
                        // re-select below corrects the checkboxes to match whatever Value ends up.
                        valueInt ^= changedValue.IntegerValue.Value;
                    }

                }

                // If the value is equal to 0 (nothing is selected) but
                // zero is not a valid value in the enum we clear the value.
                if (valueInt == 0 && !Items.OfType<EnumPickerValue>().Where(v => v.IntegerValue == 0).HasItems())
                {
                    Value = null;
                }
                // If the valueInt equals Int32.MinValue, we set nullable
                // to null.
                else if (valueInt == Int32.MinValue)
                {
                    Value = null;
                }
                else
                {
                    Type enumType = this.EnumType;

                    if (enumType.IsNullable())
                    {
                        enumType = Nullable.GetUnderlyingType(enumType);
                    }

                    Value = (Enum)Enum.ToObject(enumType, valueInt);
                }
            }
            else if (changedValue.IsSelected)
            {
                Value = changedValue.Value;
            }

            // Re-selection is always run, so combined and zero members follow the new value;
            // _Updating stays true, which keeps their notifications from recursing.
            SelectItemsFromValue(Value);

            _Updating = false;
        }
    }
}
