/*
 * Keeps a WPF property grid's list of property rows in step with the object or objects it shows.
 * PropertyGridPropertyCollection reads component-model property descriptors from a single target,
 * from the intersection across several selected objects, or from a parent row's value, and filters
 * them through the grid's definitions and visibility settings. It then reuses or creates a row for
 * each one and drops rows that are no longer valid. Rows whose Show is false live in a private
 * list so lookups still find them. Value changes in nested collections bubble up to the root
 * collection. The remaining types merge shared resource dictionaries into the application and feed
 * a bound list of possible values to a selector editor when it gains focus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace DevComponents.WPF.Controls
{
    public class PropertyGridPropertyCollection : ObservableCollection<PropertyGridProperty>
    {
        #region Private Fields

        /// <summary>
        /// Created on first use, and holds rows whose Show is false; they keep their
        /// ParentCollection and stay reachable through the name and descriptor indexers although
        /// they are not items of the collection.
        /// </summary>
        List<PropertyGridProperty> _HiddenProperties;
        #endregion

        #region Constructors
        /// <summary>
        /// Loads from the given object right away without going through LoadProperties, so
        /// TargetChanged is not raised and Targets stays null.
        /// </summary>
        public PropertyGridPropertyCollection(PropertyGrid grid, object target)
        {
            Grid = grid;
            SetTarget(target);
            LoadPropertiesFromSingleTarget();
        }

        /// <summary>
        /// Loads nothing; the owner must call Load or Refresh before any rows exist.
        /// </summary>
        public PropertyGridPropertyCollection(PropertyGrid grid)
        {
            Grid = grid;
        }

        /// <summary>
        /// Builds the child rows of an expandable property: LoadProperties takes
        /// ParentProperty.Value as the target and the parent's descriptor supplies the child
        /// descriptors.
        /// </summary>
        public PropertyGridPropertyCollection(PropertyGridProperty parentProperty, PropertyGrid grid)
        {
            Grid = grid;
            ParentProperty = parentProperty;
            LoadProperties();
        }
        #endregion

        #region Events
        public event EventHandler TargetChanged;
        public event PropertyChangedEventHandler PropertyValueChanged;
        #endregion

        #region Public Properties
        public bool AllowResetOnlyIfPropertyDescriptorCan { get; set; }

        public PropertyGridProperty ParentProperty { get; private set; }

        public bool IsSubPropertyCollection => ParentProperty != null;

        public PropertyGridProperty DefaultProperty { get; set; }

        public object Target { get; private set; }

        public ObservableCollection<object> Targets { get; private set; }

        /// <summary>
        /// Resolved in order of priority: the parent row's declared type, then the runtime type of
        /// the single target, then the runtime type of the first of several targets, else null. For
        /// a collection under a Size row, this gives Size's declared type even while its value is
        /// null.
        /// </summary>
        public Type TargetType => ParentProperty != null && ParentProperty.PropertyType != null
            ? ParentProperty.PropertyType
            : Target != null
                ? Target.GetType()
                : Targets != null && Targets.Count > 0
                    ? Targets[0].GetType()
                    : null;
        #endregion

        #region Indexers.
        /// <summary>
        /// Only visible rows are searched. With includeDerived a row typed Button matches a query
        /// for Control; without it only an exact type match is returned.
        /// </summary>
        public IEnumerable<PropertyGridProperty> this[Type propertyType, bool includeDerived = true]
        {
            get
            {
                foreach (PropertyGridProperty prop in this)
                {
                    if (includeDerived)
                    {
                        if (propertyType.IsAssignableFrom(prop.PropertyType))
                            yield return prop;
                    }
                    else if (propertyType == prop.PropertyType)
                        yield return prop;
                }
            }
        }
        /// <summary>
        /// Gets reference to the property grid property by its name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <value>Reference to the property grid property or null.</value>
        public PropertyGridProperty this[string propertyName]
        {
            get
            {
                // Visible rows are searched before hidden ones, so the first visible row with the
                // name wins over a hidden one.
                PropertyGridProperty prop = this.FirstOrDefault(p => (p.Name == propertyName));
                if (prop == null)
                {
                    if (_HiddenProperties == null)
                        return null;
                    prop = _HiddenProperties.FirstOrDefault(p => (p.Name == propertyName));
                }
                return prop;
            }
        }

        /// <summary>
        /// Matches by descriptor reference, across visible and then hidden rows; the load methods
        /// use it to reuse an existing row instead of creating a duplicate.
        /// </summary>
        internal PropertyGridProperty this[PropertyDescriptor property]
        {
            get
            {
                foreach (PropertyGridProperty prop in this)
                {
                    if (prop.Property == property)
                        return prop;
                }

                if (_HiddenProperties != null)
                {
                    foreach (PropertyGridProperty prop in _HiddenProperties)
                    {
                        if (prop.Property == property)
                            return prop;
                    }
                }
                return null;
            }
        }
        #endregion

        #region Internal Properties
        internal PropertyGrid Grid { get; private set; }
        #endregion

        #region Inherited methods

        /// <summary>
        /// Every insertion path, including Add and Insert, passes through here. A row whose Show is
        /// false is parked in the hidden list instead, so adding it never makes it visible, and no
        /// collection-changed notification is raised for it.
        /// </summary>
        protected override void InsertItem(int index, PropertyGridProperty item)
        {
            item.ParentCollection = this;
            if (!item.Show)
            {
                AddToHiddenProperties(item);
            }
            else
            {
                base.InsertItem(index, item);
            }
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Load the properties from the target object.
        /// </summary>
        public void Load()
        {
            // TargetChanged fires only when LoadProperties reports that the target or target set
            // changed; the rows and their values are reloaded either way.
            if (LoadProperties())
                OnTargetChanged();
        }

        /// <summary>
        /// Reloads all the properties from the target object.
        /// </summary>
        public void Refresh()
        {
            // Runs the same load as Load, reusing existing rows for descriptors that are still
            // present.
            if (LoadProperties())
                OnTargetChanged();
        }

        protected virtual void OnTargetChanged()
        {
            // TargetType is computed, so this notification is what tells bindings on it that the
            // target has changed.
            OnPropertyChanged(new PropertyChangedEventArgs("TargetType"));

            TargetChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyValueChanged(PropertyChangedEventArgs e)
        {
            PropertyValueChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Only a visible row is moved; a row that is not in the collection is left alone.
        /// </summary>
        internal void Hide(PropertyGridProperty property)
        {
            if (this.Contains(property))
            {
                this.Remove(property);
                AddToHiddenProperties(property);
            }
        }

        /// <summary>
        /// Removes the row from the hidden list and adds it back. Because Add goes through
        /// InsertItem, a row whose Show is still false returns to the hidden list. The row is
        /// appended at the end, not at its sorted place.
        /// </summary>
        internal void AddOrRestore(PropertyGridProperty property)
        {
            if (this.Contains(property))
                return;

            if (_HiddenProperties != null &&
                _HiddenProperties.Contains(property))
                _HiddenProperties.Remove(property);

            this.Add(property);
        }

        /// <summary>
        /// Bubbles up to the root collection, substituting the parent row's name at each level. For
        /// example, a change to Width inside the collection under a Size row raises
        /// PropertyValueChanged on the root with the name Size. Each ParentProperty must have a
        /// ParentCollection.
        /// </summary>
        internal void FirePropertyValueChanged(string propertyName)
        {
            if (ParentProperty == null)
                OnPropertyValueChanged(new PropertyChangedEventArgs(propertyName));
            else
                ParentProperty.ParentCollection.FirePropertyValueChanged(ParentProperty.Name);
        }

        /// <summary>
        /// Sorting applies only to sub-property collections when the grid sorts. The row is placed
        /// before the first row whose SortString compares greater in ordinal order. With [E, B, C,
        /// F] and E at index 0, the first greater entry is F at index 3, so Move(0, 2) gives [B, C,
        /// E, F]. Comparing the row with itself never matches because the test is strictly less.
        /// </summary>
        internal void MoveToOrderedPosition(PropertyGridProperty property)
        {
            if (!IsSubPropertyCollection || !Grid.SortProperties) return;

            string sortString = property.SortString ?? String.Empty;
            int index = this.IndexOf(property);
            for (int i = 0; i < this.Count; i++)
            {
                if (String.Compare(sortString, this[i].SortString, StringComparison.Ordinal) < 0)
                {
                    // When the target slot lies after the row, removing the row first shifts that
                    // slot down by one, hence i - 1.
                    base.Move(index, i > index ? i - 1 : i);
                    return;
                }
            }

            // No row sorts after this one, so it goes to the end unless it is already last.
            if (index < this.Count - 1)
                base.Move(index, this.Count - 1);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Root collections and unsorted grids just append, leaving rows in descriptor order.
        /// Inserting goes through InsertItem, so a row with Show false still ends up hidden.
        /// </summary>
        private void InsertInOrder(PropertyGridProperty property)
        {
            if (IsSubPropertyCollection && Grid.SortProperties)
            {
                string sortString = property.SortString ?? String.Empty;
                for (int i = 0; i < this.Count; i++)
                {
                    if (String.Compare(sortString, this[i].SortString, StringComparison.Ordinal) < 0)
                    {
                        this.Insert(i, property);
                        return;
                    }
                }
            }
            this.Add(property);
        }

        /// <summary>
        /// Decides the source: a sub-collection reads the parent's current value, and a root uses
        /// the grid's SelectedObjects when that list is non-empty, otherwise SelectedObject.
        /// Clearing Target in the multi-target case stops change notifications from a previously
        /// single target. The result is true when either the target or the target set changed.
        /// </summary>
        private bool LoadProperties()
        {
            bool raiseEvent = false;
            if (ParentProperty != null)
            {
                raiseEvent = SetTarget(ParentProperty.Value);
                LoadPropertiesFromSingleTarget();
            }
            else if (Grid != null)
            {
                raiseEvent = SetTargets(Grid.SelectedObjects);
                if (Targets != null)
                {
                    raiseEvent |= SetTarget(null);
                    LoadPropertiesFromMultipleTargets();
                }
                else
                {
                    raiseEvent |= SetTarget(Grid.SelectedObject);
                    LoadPropertiesFromSingleTarget();
                }
            }

            return raiseEvent;
        }

        /// <summary>
        /// Compared by reference. The handler moves from the old object to the new one, so only the
        /// current target's PropertyChanged notifications refresh rows.
        /// </summary>
        private bool SetTarget(object target)
        {
            if (Target == target)
                return false;

            if (Target is INotifyPropertyChanged)
                ((INotifyPropertyChanged)Target).PropertyChanged -= HandleTargetPropertyChanged;


            Target = target;
            if (Target is INotifyPropertyChanged)
                ((INotifyPropertyChanged)Target).PropertyChanged += HandleTargetPropertyChanged;

            return true;
        }

        private bool SetTargets(System.Collections.IList targets)
        {
            bool raiseEvent = false;
            if (targets != null && targets.Count > 0)
            {
                if (Targets == null) Targets = new ObservableCollection<object>();
                // Existing collection is reused and SynchronizeWith's result is taken as the
                // change flag.
                raiseEvent = Targets.SynchronizeWith(targets);
            }
            else if (Targets != null)
            {
                // An empty or null selection drops Targets. This counts as a change only if
                // targets were held before, which makes LoadProperties fall back to
                // SelectedObject.
                raiseEvent = (Targets.Count > 0);
                Targets = null;
            }

            return raiseEvent;
        }

        private void AddToHiddenProperties(PropertyGridProperty property)
        {
            if (_HiddenProperties == null)
                _HiddenProperties = new List<PropertyGridProperty>();

            if (!_HiddenProperties.Contains(property))
                _HiddenProperties.Add(property);
        }

        /// <summary>
        /// Looks the name up among visible and hidden rows; notifications for names with no row are
        /// ignored.
        /// </summary>
        private void HandleTargetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyGridProperty prop = this[e.PropertyName];
            if (prop != null)
            {
                prop.Refresh();
            }
        }

        private void LoadPropertiesFromMultipleTargets()
        {
            if (Targets == null || Targets.Count == 0)
            {
                this.Clear();
                return;
            }

            List<PropertyDescriptor> differentValues = new List<PropertyDescriptor>();
            List<PropertyGridProperty> validProperties = new List<PropertyGridProperty>();

            // When the selected objects do not all share one runtime type, targetType becomes
            // null, so definitions are looked up without a type.
            Type targetType = Targets[0].GetType();
            for (int i = 1; i < Targets.Count; i++)
            {
                if (Targets[i].GetType() != targetType)
                {
                    targetType = null;
                    break;
                }
            }

            // Only descriptors present on every target are returned, and differentValues is filled
            // with those whose values disagree.
            foreach (PropertyDescriptor property in GetPropertyDescriptors(Targets, GetEffectiveAttributes(Grid.BrowsableAttributes), differentValues))
            {
                PropertyDefinition definition = Grid.PropertyDefinitions.GetDefinition(property, targetType);
                bool show = ShowProperty(property, definition, Grid.IgnoredCategories, Grid.IgnoredProperties);
                if (!show)
                    continue;

                PropertyGridProperty item = this[property];
                if (item != null)
                    item.PropertyDefinition = definition;
                else
                {
                    item = new PropertyGridProperty(property, definition);
                    item.ParentCollection = this;

                    InsertInOrder(item);
                }
                validProperties.Add(item);

                // For a descriptor whose values match, the row shows the shared value. A getter
                // that throws a TargetInvocationException is swallowed, so the row stays listed.
                if (!differentValues.Contains(property))
                {
                    try
                    {
                        item.SetValueFromPropertySource(false);
                    }
                    catch (TargetInvocationException) { }
                }
                else
                {
                    // Values differ across targets, so the row shows a placeholder text and is
                    // made read-only to avoid writing it to every object.
                    item.SetValueNoVerify("(multiple values)");
                    item.IsReadOnly = true;
                }
            }
            // Walks backwards so RemoveAt does not shift rows that are still to be checked. Rows
            // created only by AddCustomProperties are also removed here and then re-added by the
            // call that follows.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                PropertyGridProperty item = this[i];
                if (!validProperties.Contains(item))
                    this.RemoveAt(i);
            }

            // With a null target, custom definitions limited to a SelectedObjectType are skipped
            // for multi-selection.
            AddCustomProperties(null);
            // A default row is set only when every target resolves to the same one; any
            // disagreement leaves it null.
            DefaultProperty = GetDefaultProperty(Targets);
        }

        private void LoadPropertiesFromSingleTarget()
        {
            PropertyDescriptorCollection properties;
            if (ParentProperty != null && ParentProperty.Property != null)
            {
                // Child descriptors come from the parent descriptor, for example through its
                // TypeConverter, for the parent's current value, filtered by the grid's
                // attributes.
                properties = ParentProperty.Property.GetChildProperties(ParentProperty.Value, GetEffectiveAttributes(Grid.BrowsableAttributes));
            }
            else if (Target != null)
            {
                // Resolved by name among the rows held before this load runs, since the new rows
                // are added below.
                DefaultProperty = GetDefaultProperty(Target);
                properties = GetPropertyDescriptors(Target, GetEffectiveAttributes(Grid.BrowsableAttributes));
            }
            else
            {
                // A root collection with no target returns early, so custom properties are not
                // added either.
                if (this.Count > 0)
                    this.Clear();
                return;
            }
            if (properties != null && properties.Count > 0)
            {
                // Sub-collections use the parent's declared type here, which can differ from the
                // runtime type of its value.
                Type targetType = TargetType;
                List<PropertyGridProperty> validProperties = new List<PropertyGridProperty>();
                foreach (PropertyDescriptor property in properties)
                {
                    PropertyDefinition definition = Grid.PropertyDefinitions.GetDefinition(property, targetType);
                    bool show = ShowProperty(property, definition, Grid.IgnoredCategories, Grid.IgnoredProperties);
                    if (!show)
                        continue;

                    PropertyGridProperty item = this[property];
                    if (item != null)
                        item.PropertyDefinition = definition;
                    else
                    {
                        item = new PropertyGridProperty(property, definition);
                        item.ParentCollection = this;

                        InsertInOrder(item);
                    }
                    validProperties.Add(item);

                    // A failing getter surfaces as TargetInvocationException; it is swallowed so
                    // one bad property does not stop the rest of the load.
                    try
                    {
                        item.SetValueFromPropertySource(false);
                    }
                    catch (TargetInvocationException) { }
                }
                for (int i = this.Count - 1; i >= 0; i--)
                {
                    PropertyGridProperty item = this[i];
                    if (!validProperties.Contains(item))
                        this.RemoveAt(i);
                }
            }
            else
            {
                // An empty descriptor set clears the rows, but custom properties are still added
                // below for a root collection.
                if (this.Count > 0)
                    this.Clear();
            }

            AddCustomProperties(Target);
        }

        /// <summary>
        /// Custom rows are added only to the root collection. Definitions with a SelectedObjectType
        /// apply only when the target is an instance of that type, so a null target skips them.
        /// </summary>
        private void AddCustomProperties(object target)
        {
            if (ParentProperty != null)
                return;

            var customProperties = from p in Grid.PropertyDefinitions
                                   where p.PropertyGridPropertyType != null
                                   select p;
            foreach (PropertyDefinition definition in customProperties)
            {
                if (definition.SelectedObjectType != null)
                {
                    if (target == null || !definition.SelectedObjectType.IsInstanceOfType(target))
                        continue;
                }

                var items = from p in this
                            where p.GetType() == definition.PropertyGridPropertyType
                            select p;

                // A type already present as a row is not added twice; an empty collection always
                // gets one.
                if (this.Count > 0 && items.HasItems())
                    continue;

                // Activator needs a public parameterless constructor. A type that is not a
                // PropertyGridProperty yields null and is skipped.
                PropertyGridProperty customProperty = Activator.CreateInstance(definition.PropertyGridPropertyType) as PropertyGridProperty;
                if (customProperty != null)
                {
                    customProperty.PropertyDefinition = Grid.PropertyDefinitions.MergeApplicableDefinitions(definition, customProperty);
                    customProperty.ParentCollection = this;
                    if (customProperty.Show)
                        this.Add(customProperty);
                }
            }
        }

        /// <summary>
        /// Returns whether a descriptor should get a row. A definition's ShowPropertyOverride, when
        /// set, decides outright.
        /// </summary>
        private bool ShowProperty(PropertyDescriptor property, PropertyDefinition propertyDefinition, IEnumerable<string> ignoredCategories, IEnumerable<string> ignoredProperties)
        {
            if (propertyDefinition != null)
            {
                if (propertyDefinition.ShowPropertyOverride.HasValue)
                    return propertyDefinition.ShowPropertyOverride.Value;

                // Without an explicit override, a non-browsable descriptor is hidden whenever a
                // definition exists.
                if (!property.IsBrowsable && (!propertyDefinition.ShowPropertyOverride.GetValueOrDefault() || !propertyDefinition.ShowPropertyOverride.HasValue))
                {
                    return false;
                }

                // Read-only descriptors are hidden when the grid hides read-only properties,
                // unless the definition sets IsReadOnlyOverride explicitly to false.
                if (property.IsReadOnly &&
                    (propertyDefinition.IsReadOnlyOverride.GetValueOrDefault() || !propertyDefinition.IsReadOnlyOverride.HasValue) &&
                    !Grid.ShowReadOnlyProperties)
                {
                    return false;
                }
            }

            if (!Grid.ShowAttachedDependencyProperties)
            {
                // FromProperty returns null for plain CLR properties, so only attached dependency
                // properties are filtered here.
                DependencyPropertyDescriptor dependencyProperty = DependencyPropertyDescriptor.FromProperty(property);
                if (dependencyProperty != null && dependencyProperty.IsAttached)
                    return false;
            }

            // Ignored names and categories apply to every descriptor, with or without a
            // definition.
            if (ignoredProperties != null && ignoredProperties.Contains(property.Name))
                return false;

            if (ignoredCategories != null && ignoredCategories.Contains(property.Category))
                return false;

            return true;
        }

        /// <summary>
        /// An ICustomTypeDescriptor supplies its own descriptors. Otherwise the object's
        /// TypeConverter is used when it supports properties, as expandable types do, and
        /// reflection through TypeDescriptor is used last.
        /// </summary>
        private static PropertyDescriptorCollection GetPropertyDescriptors(object target, Attribute[] attributes)
        {
            if (target is ICustomTypeDescriptor)
                return ((ICustomTypeDescriptor)target).GetProperties(attributes);
            TypeConverter converter = TypeDescriptor.GetConverter(target);
            return (!converter.GetPropertiesSupported()) ? TypeDescriptor.GetProperties(target, attributes) : converter.GetProperties(null, target, attributes);
        }

        /// <summary>
        /// Builds the intersection of descriptors and compares every target against the first. For
        /// Width values 10, 10 and 20, the third target differs from the first, so Width is added
        /// to differentValues. A descriptor can be added more than once, which callers tolerate
        /// because they only test membership.
        /// </summary>
        private static IEnumerable<PropertyDescriptor> GetPropertyDescriptors(System.Collections.IList targets, Attribute[] attributes, List<PropertyDescriptor> differentValues)
        {
            if (targets == null || targets.Count == 0) return null;

            List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
            properties.AddRange(GetPropertyDescriptors(targets[0], attributes).Cast<PropertyDescriptor>());

            for (int i = 1; i < targets.Count; i++)
            {
                PropertyDescriptorCollection properties2 = GetPropertyDescriptors(targets[i], attributes);

                for (int j = properties.Count - 1; j >= 0; j--)
                {
                    PropertyDescriptor property = properties[j];
                    // Contains relies on descriptor equality, so a property counts as shared only
                    // when the second target's descriptor compares equal to the first target's.
                    if (!properties2.Contains(property))
                    {
                        properties.RemoveAt(j);
                    }
                    else
                    {
                        object value = property.GetValue(targets[0]);
                        object value2 = property.GetValue(targets[i]);
                        // Values are compared with the first target's Equals; two nulls count as
                        // equal.
                        if ((value != null && !value.Equals(value2)) ||
                            (value == null && value2 != null))
                        {
                            differentValues.Add(property);
                        }
                    }

                }
            }

            return properties;
        }

        /// <summary>
        /// Tries the object's own ICustomTypeDescriptor, then TypeDescriptor's
        /// DefaultPropertyAttribute, then the XAML ContentPropertyAttribute. The name found is
        /// looked up among this collection's rows, so a name with no row yields null.
        /// </summary>
        private PropertyGridProperty GetDefaultProperty(object target)
        {
            PropertyDescriptor descriptor = null;

            ICustomTypeDescriptor instance = target as ICustomTypeDescriptor;
            if (instance != null)
                descriptor = instance.GetDefaultProperty();

            if (descriptor == null)
                descriptor = TypeDescriptor.GetDefaultProperty(target);

            if (descriptor != null)
                return this[descriptor.Name];

            ContentPropertyAttribute attrib = TypeDescriptor.GetAttributes(target)[typeof(ContentPropertyAttribute)] as ContentPropertyAttribute;
            if (attrib != null)
                return this[attrib.Name];

            return null;
        }

        /// <summary>
        /// Row references are compared, so the targets agree only when they resolve to the same row
        /// object. An empty sequence yields null.
        /// </summary>
        private PropertyGridProperty GetDefaultProperty(System.Collections.IEnumerable targets)
        {
            PropertyGridProperty defaultProperty = null;
            bool first = true;
            foreach (object target in targets)
            {
                PropertyGridProperty property = GetDefaultProperty(target);
                if (first)
                {
                    defaultProperty = property;
                    first = false;
                }
                else if (defaultProperty != property)
                {
                    defaultProperty = null;
                    break;
                }
            }

            return defaultProperty;
        }
        #endregion

        #region Static Helpers
        /// <summary>
        /// Copies the grid's filter attributes. With none configured, it defaults to
        /// Browsable(true), which makes descriptor queries leave out non-browsable properties.
        /// </summary>
        private static Attribute[] GetEffectiveAttributes(AttributeCollection gridBrowsableAttributes)
        {
            Attribute[] result;
            if (gridBrowsableAttributes != null && gridBrowsableAttributes.Count > 0)
            {
                result = new Attribute[gridBrowsableAttributes.Count];
                gridBrowsableAttributes.CopyTo(result, 0);
            }
            else
                result = new Attribute[] { BrowsableAttribute.Yes };

            return result;
        }
        #endregion
    }

    /// <summary>
    /// Constructing it merges the shared dictionaries into Application.Current.Resources, so an
    /// Application must exist. Each instance adds another set.
    /// </summary>
    public class GlobalResources : ResourceDictionary
    {
        public GlobalResources()
        {
            Application.Current.Resources.MergedDictionaries.Add(new CommonResources());
            Application.Current.Resources.MergedDictionaries.Add(new ButtonResources());
            // Inserting at index 0 places Selector first and Menu second. Because WPF searches
            // merged dictionaries from last to first, the appended Common and Button dictionaries
            // take precedence on duplicate keys.
            Application.Current.Resources.MergedDictionaries.Insert(0, new MenuResources());
            Application.Current.Resources.MergedDictionaries.Insert(0, new SelectorResources());
        }
    }
    public partial class CommonResources : ResourceDictionary
    {
        public CommonResources()
        {
            // Loads the XAML half of this partial class, which defines resources under the keys
            // below.
            this.InitializeComponent();
        }

        #region Keys
        /// <summary>
        /// Keys are scoped to CommonResources, so they cannot clash with plain string keys or with
        /// keys from other types.
        /// </summary>
        public static readonly ComponentResourceKey ForegroundKey = new ComponentResourceKey(typeof(CommonResources), "ForegroundKey");
        public static readonly ComponentResourceKey HighlightKey = new ComponentResourceKey(typeof(CommonResources), "HighlightKey");
        public static readonly ComponentResourceKey HighlightForegroundKey = new ComponentResourceKey(typeof(CommonResources), "HighlightForegroundKey");
        public static readonly ComponentResourceKey DisabledForegroundKey = new ComponentResourceKey(typeof(CommonResources), "DisabledForegroundKey");

        public static readonly ComponentResourceKey TextBoxStyleKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxStyleKey");
        public static readonly ComponentResourceKey TextBoxPaddingKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxPaddingKey");
        public static readonly ComponentResourceKey TextBoxCaretBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxCaretBrushKey");
        public static readonly ComponentResourceKey TextBoxSelectionBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxSelectionBrushKey");
        public static readonly ComponentResourceKey TextBoxForegroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxForegroundKey");
        public static readonly ComponentResourceKey TextBoxBorderBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxBorderBrushKey");
        public static readonly ComponentResourceKey TextBoxBackgroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxBackgroundKey");
        public static readonly ComponentResourceKey TextBoxMouseOverBorderBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxMouseOverBorderBrushKey");
        public static readonly ComponentResourceKey TextBoxMouseOverBackgroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxMouseOverBackgroundKey");
        public static readonly ComponentResourceKey TextBoxFocusedBorderBrushKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxFocusedBorderBrushKey");
        public static readonly ComponentResourceKey TextBoxFocusedBackgroundKey = new ComponentResourceKey(typeof(CommonResources), "TextBoxFocusedBackgroundKey");
        #endregion
    }

    public partial class PropertyGridVS2010Style : PropertyGridVisualStyleDictionary
    {
        /// <summary>
        /// The shared dictionary is merged before the XAML loads; this dictionary's own entries
        /// still take precedence over merged ones during lookup.
        /// </summary>
        public PropertyGridVS2010Style(bool mergeCommon)
        {
            if (mergeCommon)
                MergedDictionaries.Add(new VisualStylesDictionary());

            this.InitializeComponent();
        }
    }

    public static class SelectorEditorDescriptorBehavior
    {
        #region PossibleValuesBinding

        /// <summary>
        /// Private attached property that receives the Binding set through PossibleValuesBinding,
        /// so the binding resolves against the editor's own context.
        /// </summary>
        private static readonly DependencyProperty _PossibleValuesInternalProperty = DependencyProperty.RegisterAttached("_PossibleValuesInternal",
            typeof(System.Collections.IEnumerable), typeof(SelectorEditorDescriptorBehavior));

        /// <summary>
        /// The value stored here is a Binding object, not the list itself. The callback casts the
        /// target to PropertyGridEditor, so attaching it to any other element type throws.
        /// </summary>
        public static readonly DependencyProperty PossibleValuesBindingProperty = DependencyProperty.RegisterAttached("PossibleValuesBinding",
            typeof(System.Windows.Data.Binding), typeof(SelectorEditorDescriptorBehavior), new UIPropertyMetadata(null, (s, e) =>
        {
            PropertyGridEditor control = (PropertyGridEditor)s;
            if (e.NewValue != null)
            {
                control.SetBinding(_PossibleValuesInternalProperty, (System.Windows.Data.Binding)e.NewValue);
                // Clearing the binding unhooks the handler; any earlier hook is removed first so
                // replacing the binding does not subscribe twice.
                control.IsKeyboardFocusWithinChanged -= HandleEditingControlIsKeyboardFocusWithinChange;
                control.IsKeyboardFocusWithinChanged += HandleEditingControlIsKeyboardFocusWithinChange;
            }
            else
            {
                // Setting the property to null removes the internal binding's value and stops the
                // focus handling.
                control.ClearValue(_PossibleValuesInternalProperty);
                control.IsKeyboardFocusWithinChanged -= HandleEditingControlIsKeyboardFocusWithinChange;
            }
        }));

        /// <summary>
        /// Returns the Binding object as it was set, not the values it yields.
        /// </summary>
        public static System.Windows.Data.Binding GetPossibleValuesBinding(PropertyGridEditor obj)
        {
            return (System.Windows.Data.Binding)obj.GetValue(PossibleValuesBindingProperty);
        }

        public static void SetPossibleValuesBinding(PropertyGridEditor obj, System.Windows.Data.Binding value)
        {
            obj.SetValue(PossibleValuesBindingProperty, value);
        }

        /// <summary>
        /// Acts only when keyboard focus enters the editor, copying the binding's current value
        /// into the descriptor just before the user works with the list. A value that is not an
        /// IList becomes null, and the editor's descriptor must be a SelectorEditorDescriptor or
        /// the cast throws.
        /// </summary>
        private static void HandleEditingControlIsKeyboardFocusWithinChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
                return;


            PropertyGridEditor control = (PropertyGridEditor)sender;

            System.Collections.IList possibleValues = control.GetValue(_PossibleValuesInternalProperty) as System.Collections.IList;

            ((SelectorEditorDescriptor)control.Property.EditorDescriptor).PossibleValues = possibleValues;
        }

        #endregion
    }
}
