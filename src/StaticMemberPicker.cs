namespace DevComponents.WPF.Controls
{
#region Using directives
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
#endregion

    /// <summary>
    /// Populates a selector with properties from a class.
    /// </summary>
    [DesignTimeVisible(false)]
    public class StaticMemberPicker : Selector
    {
        /// <summary>
        /// Identifies the known class types dictionary.
        /// </summary>
        public static readonly Dictionary<Type, Type> KnownClassTypes = new Dictionary<Type, Type>()
        {
            { typeof(FontStyle), typeof(FontStyles) },
            { typeof(FontWeight), typeof(FontWeights) },
            { typeof(FontStretch), typeof(FontStretches) },
            { typeof(System.Windows.Media.Color), typeof(System.Windows.Media.Colors) },
            { typeof(System.Windows.Media.Brush), typeof(System.Windows.Media.Brushes) }
        };

        /// <summary>
        /// The static constructor points the default style key at this type, so the theme style for
        /// StaticMemberPicker is looked up instead of the Selector style.
        /// </summary>
        static StaticMemberPicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(StaticMemberPicker), new FrameworkPropertyMetadata(typeof(StaticMemberPicker)));
        }

        #region Binding Flags

        /// <summary>
        /// Identifies the <see cref="BindingFlags"/> property.
        /// </summary>
        public static readonly DependencyProperty BindingFlagsProperty =
            DependencyProperty.Register(
                "BindingFlags",
                typeof(System.Reflection.BindingFlags),
                typeof(StaticMemberPicker),
                new PropertyMetadata(BindingFlags.Public | BindingFlags.Static));

        /// <summary>
        /// Gets or sets the binding flags.
        /// </summary>
        /// <value>The binding flags.</value>
        public System.Reflection.BindingFlags BindingFlags
        {
            get { return (System.Reflection.BindingFlags)GetValue(BindingFlagsProperty); }
            set { SetValue(BindingFlagsProperty, value); }
        }

        #endregion

        #region ClassType

        /// <summary>
        /// Identifies the <see cref="ClassType"/> property.
        /// </summary>
        public static readonly DependencyProperty ClassTypeProperty =
            DependencyProperty.Register(
                "ClassType",
                typeof(Type),
                typeof(StaticMemberPicker),
                new PropertyMetadata(null, (s, e) => ((StaticMemberPicker)s).CreateItemsFromClassType()));

        /// <summary>
        /// Gets or sets the type containing static members.
        /// </summary>
        /// <value>The type containing static members.</value>
        public Type ClassType
        {
            get { return (Type)GetValue(ClassTypeProperty); }
            set { SetValue(ClassTypeProperty, value); }
        }

        #endregion

        /// <summary>
        /// Identifies the <see cref="MemberType"/> property.
        /// </summary>
        public static readonly DependencyProperty MemberTypeProperty =
            DependencyProperty.Register(
                "MemberType",
                typeof(Type),
                typeof(StaticMemberPicker),
                new PropertyMetadata(null, (s, e) => ((StaticMemberPicker)s).CreateItemsFromClassType()));

        /// <summary>
        /// Gets or sets the type of the member declaration.
        /// </summary>
        /// <value>
        /// The type of the member.
        /// </value>
        public Type MemberType
        {
            get { return (Type)GetValue(MemberTypeProperty); }
            set { SetValue(MemberTypeProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Value"/> property.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value",
                typeof(object),
                typeof(StaticMemberPicker),
                new PropertyMetadata(null, (s, e) => ((StaticMemberPicker)s).HandleValueChanged(e.OldValue, e.NewValue)));

        /// <summary>
        /// Gets or sets the currently selected value.
        /// </summary>
        /// <value>The value.</value>
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        #region Value String

        /// <summary>
        /// Identifies the <see cref="ValueString"/> property.
        /// </summary>
        public static readonly DependencyProperty ValueStringProperty =
            DependencyProperty.Register(
                "ValueString",
                typeof(string),
                typeof(StaticMemberPicker),
                new UIPropertyMetadata());

        /// <summary>
        /// Gets or sets the value as string.
        /// </summary>
        /// <value>The value as string.</value>
        public string ValueString
        {
            get { return (string)GetValue(ValueStringProperty); }
            set { SetCurrentValue(ValueStringProperty, value); }
        }

        #endregion

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application
        /// code or internal processes (such as a rebuilding layout pass) call
        /// <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>.
        /// In simplest terms, this means the method is called just before
        /// a UI element displays in an application. For more information,
        /// see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Passes true because IsLoaded may still be false here; without the flag the items
            // would never be built on first display.
            CreateItemsFromClassType(true);
        }

        /// <summary>
        /// Overridden. Creates a <see cref="SelectableItem"/> as the item container.
        /// </summary>
        /// <returns>A <see cref="SelectableItem"/>.</returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new SelectableItem();
        }

        /// <summary>
        /// Handles the <see cref="UIElement.KeyDown"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.Return)
            {
                var control = Keyboard.FocusedElement as UIElement;
                if (control == null)
                    return;

                //Get the control that holds the focus
                DependencyObject focusedContainer = ContainerFromElement(control);
                if (focusedContainer != null)
                {
                    //Get the data item of the selected container
                    StaticMemberPickerValue itemData = (StaticMemberPickerValue)ItemContainerGenerator.ItemFromContainer(focusedContainer);
                    //Select the item
                    if (!itemData.IsSelected)
                        itemData.IsSelected = true;
                    // Return raises a Click from the focused container so keyboard choice acts
                    // like a mouse click on the item.
                    var clickEvent = new RoutedEventArgs(ButtonBase.ClickEvent, focusedContainer);
                    RaiseEvent(clickEvent);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles the actual updating of the value.
        /// </summary>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        private void HandleValueChanged(object oldValue, object newValue)
        {
            // Before items exist there is nothing to select. A non-string value instead fixes
            // MemberType when none is set, which rebuilds the items filtered to that type.
            if (!HasItems)
            {
                if (newValue != null && MemberType == null && !(newValue is string))
                    MemberType = newValue.GetType();
                return;
            }

            StaticMemberPickerValue value = null;
            // A string value is matched against each item's ToString text, so XAML can give a
            // value such as "Bold" as plain text; other values are compared with Equals.
            if (newValue is string)
            {
                string stringValue = (string)newValue;
                foreach (var oValue in Items.Cast<StaticMemberPickerValue>())
                {
                    // Every item is written, not just the match, so the previously selected item
                    // is cleared. With duplicates, the last match wins.
                    oValue.IsSelected = (oValue.Value.ToString() == stringValue);
                    if (oValue.IsSelected)
                        value = oValue;
                }
            }
            else
            {
                foreach (var oValue in Items.Cast<StaticMemberPickerValue>())
                {
                    oValue.IsSelected = oValue.Value.Equals(newValue);
                    if (oValue.IsSelected)
                        value = oValue;
                }
            }

            if (value != null)
            {
                // Only a match updates ValueString and focus; an unmatched value leaves the
                // previous ValueString in place.
                ValueString = value.DisplayName;
                var ui = ItemContainerGenerator.ContainerFromItem(value) as UIElement;
                if (ui != null)
                    FocusManager.SetFocusedElement(this, ui);
            }
        }

        /// <summary>
        /// Creates the items from class type.
        /// </summary>
        /// <param name="applyingTemplate">if set to <c>true</c> [applying template].</param>
        private void CreateItemsFromClassType(bool applyingTemplate = false)
        {
            // Changes to ClassType or MemberType before load are ignored; OnApplyTemplate builds
            // the list later with the current values.
            if (!IsLoaded && !applyingTemplate)
                return;
            if (HasItems)
                Items.Clear();

            var classType = ClassType;
            var memberType = MemberType;
            // An explicit ClassType always wins; the KnownClassTypes lookup is used only when
            // ClassType is null, e.g. MemberType Color gives Colors.
            if (classType == null && memberType != null)
            {
                // If we dont have a class, try the KnownClassTypes dictionary
                if (KnownClassTypes.ContainsKey(memberType))
                    classType = KnownClassTypes[memberType];
            }

            if (classType == null)
                return;

            // Uses the BindingFlags property, Public | Static by default; GetValue(null, null)
            // below needs static properties.
            var props = classType.GetProperties(BindingFlags);

            foreach (var p in props)
            {
                // Skip member that dont match our requested MemnerType
                if ((memberType != null) && !memberType.IsAssignableFrom(p.PropertyType))
                    continue;

                object value = p.GetValue(null, null);
                // Ignore members that resolve to the same value
                // This removes Purple vs. Purple and Plum vs. Plum (which are the same according to WPF)
                if (EquivalentValueExists(value))
                    continue;

                var item = new StaticMemberPickerValue
                {
                    Value = value,
                    Name = p.Name
                };

                // DisplayMemberPath is read from the value itself; a non-string result counts as
                // null and falls through to the attribute or property name.
                if (!string.IsNullOrWhiteSpace(DisplayMemberPath))
                    item.DisplayName = value.GetPropertyValue(DisplayMemberPath) as string;

                if (item.DisplayName == null)
                {
                    var attrib = p.GetCustomAttributes(typeof(DisplayNameAttribute), false).FirstOrDefault() as DisplayNameAttribute;
                    if (attrib != null)
                        item.DisplayName = attrib.DisplayName;
                    else
                        item.DisplayName = item.Name;
                }

                // Marks the item matching the current Value while building, so a Value set before
                // load is selected once the list exists.
                if (item.Value.Equals(Value) || (Value is string && item.Value.ToString() == (string)Value))
                {
                    item.IsSelected = true;
                    ValueString = item.DisplayName;
                }

                // Selecting an item pushes its value back into Value, which in turn deselects the
                // others in HandleValueChanged. SetCurrentValue keeps a binding on Value that a
                // template set, where SetValue would replace it.
                item.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "IsSelected")
                        {
                            var temp = (StaticMemberPickerValue)s;
                            if (temp.IsSelected)
                                SetCurrentValue(ValueProperty, temp.Value);
                        }
                    };

                Items.Add(item);
            }
        }

        /// <summary>
        /// Linear scan over the items, so building the list is quadratic in the number of
        /// properties.
        /// </summary>
        private bool EquivalentValueExists(object value)
        {
            foreach (var existing in Items.Cast<StaticMemberPickerValue>())
            {
                if (existing.Value.Equals(value))
                    return true;
            }
            return false;
        }
    }
}
