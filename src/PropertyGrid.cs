/*
 * Hosts an editable, categorized list of an object's properties as a templated WPF control.
 * Setting SelectedObject or SelectedObjects calls LoadProperties, which commits any pending edit,
 * reloads the Properties collection and picks a selected row. Filtering, grouping and sorting are
 * applied to the collection's default view, so the template's PropertyGridItemsControl only
 * displays what that view exposes. Selection flows both ways: routed Selected and Unselected
 * events from rows update SelectedProperty, and its change callback sets IsSelected on the
 * properties and moves the shared context menu to the new row. OnApplyTemplate must run before
 * anything is loaded, because LoadProperties returns early until PropertyItemsControl has been
 * found in the template.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls {
    /// <summary>
    /// Most settings are dependency properties whose change callbacks reload, refresh, regroup or
    /// refilter the Properties view; the collections of definitions, editors and tool bar items are
    /// created lazily on first access.
    /// </summary>
    [DesignTimeVisible(true)]
    public class PropertyGrid : Control {
        #region Constructor
        /// <summary>
        /// Selected is handled only when not already handled, while Unselected is handled even when
        /// marked handled, so SelectedProperty is always cleared when its row reports being
        /// unselected.
        /// </summary>
        public PropertyGrid() {
            AddHandler(PropertyGridItem.SelectedEvent, new RoutedEventHandler(HandlePropertyGridItemSelected));
            AddHandler(PropertyGridItem.UnselectedEvent, new RoutedEventHandler(HandlePropertyGridItemUnselected), true);
        }
        #endregion

        #region Static Constructor
        /// <summary>
        /// Points the default style lookup at this type so the theme's PropertyGrid style and
        /// template are applied rather than the base Control style.
        /// </summary>
        static PropertyGrid() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGrid), new FrameworkPropertyMetadata(typeof(PropertyGrid)));
        }
        #endregion

        #region Fields

        #region ComponentResourceKeys

        /// <summary>
        /// Resource keys owned by this type; the template and theme dictionaries define resources
        /// under them, and the code here looks up CategoryGroupItemStyleKey for the default group
        /// style and SearchTextBoxStyleKey for the search box.
        /// </summary>
        public static readonly ComponentResourceKey CategoryGroupItemStyleKey = new ComponentResourceKey(typeof(PropertyGrid), "CategoryGroupItemStyleKey");
        public static readonly ComponentResourceKey SearchStringKey = new ComponentResourceKey(typeof(PropertyGrid), "SearchStringKey");
        public static readonly ComponentResourceKey ClearSearchStringKey = new ComponentResourceKey(typeof(PropertyGrid), "ClearSearchStringKey");

        public static readonly ComponentResourceKey BackgroundKey = new ComponentResourceKey(typeof(PropertyGrid), "BackgroundKey");
        public static readonly ComponentResourceKey BorderBrushKey = new ComponentResourceKey(typeof(PropertyGrid), "BorderBrushKey");
        public static readonly ComponentResourceKey InnerLeftMarginKey = new ComponentResourceKey(typeof(PropertyGrid), "InnerLeftMarginKey");
        public static readonly ComponentResourceKey InnerBorderBrushKey = new ComponentResourceKey(typeof(PropertyGrid), "InnerBorderBrushKey");
        public static readonly ComponentResourceKey GroupExpanderToggleButtonStyleKey = new ComponentResourceKey(typeof(PropertyGrid), "GroupExpanderToggleButtonStyleKey");
        public static readonly ComponentResourceKey VerticalGridLineBrushKey = new ComponentResourceKey(typeof(PropertyGrid), "VerticalGridLineBrushKey");
        public static readonly ComponentResourceKey HorizontalGridLineBrushKey = new ComponentResourceKey(typeof(PropertyGrid), "HorizontalGridLineBrushKey");

        public static readonly ComponentResourceKey CategoryHeaderBackgroundKey = new ComponentResourceKey(typeof(PropertyGrid), "CategoryHeaderBackgroundKey");
        public static readonly ComponentResourceKey LeftMarginBackgroundKey = new ComponentResourceKey(typeof(PropertyGrid), "LeftMarginBackgroundKey");
        public static readonly ComponentResourceKey CategoryHeaderPaddingKey = new ComponentResourceKey(typeof(PropertyGrid), "CategoryHeaderPaddingKey");
        public static readonly ComponentResourceKey CategoryHeaderForegroundKey = new ComponentResourceKey(typeof(PropertyGrid), "CategoryHeaderForegroundKey");
        public static readonly ComponentResourceKey CategoryHeaderBorderThicknessKey = new ComponentResourceKey(typeof(PropertyGrid), "CategoryHeaderBorderThicknessKey");
               
        public static readonly ComponentResourceKey ToolBarBackgroundKey = new ComponentResourceKey(typeof(PropertyGrid), "ToolBarBackgroundKey");
        public static readonly ComponentResourceKey ToolBarPaddingKey = new ComponentResourceKey(typeof(PropertyGrid), "ToolBarPaddingKey");
               
        public static readonly ComponentResourceKey SearchTextBoxStyleKey = new ComponentResourceKey(typeof(PropertyGrid), "SearchTextBoxStyleKey");

        public static readonly ComponentResourceKey HelpPanelStyleKey = new ComponentResourceKey(typeof(PropertyGrid), "HelpPanelStyleKey");
        public static readonly ComponentResourceKey HelpPanelBackgroundKey = new ComponentResourceKey(typeof(PropertyGrid), "HelpPanelBackgroundKey");
        
        public static readonly ComponentResourceKey HelpPanelResizeThumbBackgroundKey = new ComponentResourceKey(typeof(PropertyGrid), "HelpPanelResizeThumbBackgroundKey");
        public static readonly ComponentResourceKey HelpPanelResizeThumbBorderBrushKey = new ComponentResourceKey(typeof(PropertyGrid), "HelpPanelResizeThumbBorderBrushKey");
        public static readonly ComponentResourceKey HelpPanelResizeThumbBorderThicknessKey = new ComponentResourceKey(typeof(PropertyGrid), "HelpPanelResizeThumbBorderThicknessKey");
        public static readonly ComponentResourceKey HelpPanelResizeThumbHeightKey = new ComponentResourceKey(typeof(PropertyGrid), "HelpPanelResizeThumbHeightKey");

        public static readonly ComponentResourceKey SelectionHighlightBrushKey = new ComponentResourceKey(typeof(PropertyGrid), "SelectionHighlightBrushKey");
        public static readonly ComponentResourceKey ScrollViewerStyleKey = new ComponentResourceKey(typeof(PropertyGrid), "ScrollViewerStyleKey");

        public static readonly ComponentResourceKey CommonToggleButtonStyleKey = new ComponentResourceKey(typeof(PropertyGrid), "CommonToggleButtonStyleKey");
        
        #endregion

        #region Routed Events

        /// <summary>
        /// Raised by OnSelectedObjectChanged after the properties for a new SelectedObject have
        /// been loaded; it bubbles, so an ancestor can handle it for any grid below it.
        /// </summary>
        public static readonly RoutedEvent SelectedObjectChangedEvent = EventManager.RegisterRoutedEvent(
                "SelectedObjectChanged",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(PropertyGrid));

        public event RoutedEventHandler SelectedObjectChanged {
            add { AddHandler(SelectedObjectChangedEvent, value); }
            remove { RemoveHandler(SelectedObjectChangedEvent, value); }
        }

        /// <summary>
        /// Raised after SelectedObjects is replaced and also, deferred and coalesced, after the
        /// contents of an observable SelectedObjects list change.
        /// </summary>
        public static readonly RoutedEvent SelectedObjectsChangedEvent = EventManager.RegisterRoutedEvent(
               "SelectedObjectsChanged",
               RoutingStrategy.Bubble,
               typeof(RoutedEventHandler),
               typeof(PropertyGrid));

        public event RoutedEventHandler SelectedObjectsChanged {
            add { AddHandler(SelectedObjectsChangedEvent, value); }
            remove { RemoveHandler(SelectedObjectsChangedEvent, value); }
        }

        #endregion

        #region Control State

        /// <summary>
        /// Set when a context menu starts opening inside the grid and consumed by the next keyboard
        /// focus change, so the grid stays active while focus moves into the menu.
        /// </summary>
        private bool _IsContextMenuOpeningWithin;

        #endregion   
        
        #region Collections

        /// <summary>
        /// Created on first access of Properties; its default collection view carries the filter,
        /// grouping and sorting set by this control.
        /// </summary>
        private PropertyGridPropertyCollection _Properties;
        /// <summary>
        /// Lazily created by DefaultEditorDescriptors and replaceable through its setter.
        /// </summary>
        private EditorDescriptorSet _EditorDescriptors;
        /// <summary>
        /// Lazily created by PropertyDefinitions, which also attaches logical tree handling and
        /// adds a default string definition.
        /// </summary>
        private PropertyDefinitionCollection _PropertyDefinitions;
        /// <summary>
        /// Snapshot of the definitions copied from CustomPropertyDefinitions, so that replacing or
        /// resetting that list removes exactly those definitions and leaves others in
        /// PropertyDefinitions untouched.
        /// </summary>
        private List<PropertyDefinition> _CustomDefinitionsAdded = new List<PropertyDefinition>();
        /// <summary>
        /// Created by the ToolBarItems getter, which fills it with the default sort buttons on
        /// creation.
        /// </summary>
        private ObservableCollection<object> _ToolBarItems;

        #endregion      

        #region AlwaysTabIntoEditorProperty
        /// <summary>
        /// Identifies the <see cref="AlwaysTabIntoEditor"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AlwaysTabIntoEditorProperty =
            DependencyProperty.Register("AlwaysTabIntoEditor", typeof(bool), typeof(PropertyGrid),
                                        new UIPropertyMetadata(false));

        /// <summary>
        /// Uses SetCurrentValue, so assigning from code keeps any binding or style on the property
        /// in place rather than replacing it with a local value.
        /// </summary>
        public bool AlwaysTabIntoEditor {
            get {
                return (bool)GetValue(AlwaysTabIntoEditorProperty);
            }
            set {
                SetCurrentValue(AlwaysTabIntoEditorProperty, value);
            }
        }
        #endregion

        #region BrowsableAttributesProperty
        /// <summary>
        /// Identifies the <see cref="BrowsableAttributes"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty BrowsableAttributesProperty =
            DependencyProperty.Register("BrowsableAttributes", typeof(AttributeCollection), typeof(PropertyGrid),
                                        new UIPropertyMetadata(null)
            );

        /// <summary>
        /// An attribute collection which when set is used in call to TypeDescriptor.GetProperties
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("An attribute collection which when set is used in call to TypeDescriptor.GetProperties")]
        public AttributeCollection BrowsableAttributes {
            get {
                return (AttributeCollection)GetValue(BrowsableAttributesProperty);
            }
            set {
                SetValue(BrowsableAttributesProperty, value);
            }
        }
        #endregion

        #region CommitOnValueChangedProperty

        /// <summary>
        /// Shares the editor's CommitOnValueChanged property, so a value set on the grid can be
        /// inherited by editors if the property's metadata allows inheritance.
        /// </summary>
        public static readonly DependencyProperty CommitOnValueChangedProperty =
            PropertyGridEditor.CommitOnValueChangedProperty.AddOwner(typeof(PropertyGrid));

        public bool CommitOnValueChanged {
            get { return (bool)GetValue(CommitOnValueChangedProperty); }
            set { SetCurrentValue(CommitOnValueChangedProperty, value); }
        }

        #endregion

        #region CustomPropertyDefinitionsProperty
        /// <summary>
        /// Identifies the <see cref="CustomPropertyDefinitions"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty CustomPropertyDefinitionsProperty =
           DependencyProperty.Register("CustomPropertyDefinitions", typeof(ICollection<PropertyDefinition>), typeof(PropertyGrid),
                                       new PropertyMetadata(null, (s, e) => ((PropertyGrid)s).HandleCustomPropertyDefinitionsChanged(
                                           (IList<PropertyDefinition>)e.OldValue, (IList<PropertyDefinition>)e.NewValue)
                                           )
                                       );

        /// <summary>
        /// A bindable collection of PropertyDefinitions which are added to the the property grid's PropertyDefinitions list.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("A bindable collection of PropertyDefinitions which are added to the the property grid's PropertyDefinitions list.")]
        public IList<PropertyDefinition> CustomPropertyDefinitions {
            get {
                return (IList<PropertyDefinition>)GetValue(CustomPropertyDefinitionsProperty);
            }
            set {
                SetValue(CustomPropertyDefinitionsProperty, value);
            }
        }
        #endregion

        #region ErrorNotificationProperty

        /// <summary>
        /// Shares the editor's ErrorNotification property so one setting on the grid applies to its
        /// editors in the same way as CommitOnValueChanged.
        /// </summary>
        public static readonly DependencyProperty ErrorNotificationProperty =
            PropertyGridEditor.ErrorNotificationProperty.AddOwner(typeof(PropertyGrid));

        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Determines how validation errors are reported to the user.")]
        public ValidationErrorNotificationType ErrorNotification {
            get { return (ValidationErrorNotificationType)GetValue(ErrorNotificationProperty); }
            set { SetValue(ErrorNotificationProperty, value); }
        }

        #endregion        

        #region ExpanderAlignmentProperty
        /// <summary>
        /// Identifies the <see cref="ExpanderAlignment"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ExpanderAlignmentProperty =
            DependencyProperty.Register("ExpanderAlignment", typeof(PropertyGridExpanderAlignment), typeof(PropertyGrid),
                                        new PropertyMetadata(PropertyGridExpanderAlignment.LeftMargin));

        /// <summary>
        /// Chooses how expander buttons of sub properties are laid out; the default LeftMargin is
        /// read by the template and item styles.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whethehr expander buttons for sub properties are aligned in a single column or indented according to the sub property's level in the hierarchy.")]
        public PropertyGridExpanderAlignment ExpanderAlignment {
            get {
                return (PropertyGridExpanderAlignment)GetValue(ExpanderAlignmentProperty);
            }
            set {
                SetValue(ExpanderAlignmentProperty, value);
            }
        }
        #endregion

        #region FilterProperty
        /// <summary>
        /// Identifies the <see cref="Filter"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.Register("Filter", typeof(string), typeof(PropertyGrid),
                                        new PropertyMetadata(null,
                                                             (s, e) => ((PropertyGrid)s).HandleFilterChanged((string)e.NewValue))
                                       );

        /// <summary>
        /// A string by which to filter properties. If a property's display name contains the filter string, then the property will be displayed.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("A string by which to filter properties. If a property's display name contains the filter string, then the property will be displayed.")]
        public string Filter {
            get {
                return (string)GetValue(FilterProperty);
            }
            set {
                SetValue(FilterProperty, value);
            }
        }
        #endregion

        #region FirstColumnWidthProperty
        /// <summary>
        /// Identifies the <see cref="FirstColumnWidth"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty FirstColumnWidthProperty =
            DependencyProperty.Register("FirstColumnWidth", typeof(double),
                typeof(PropertyGrid),
                new UIPropertyMetadata(0.5,
                                       (s, e) => ((PropertyGrid)s).HandleFirstColumnWidthChanged())
                );

        /// <summary>
        /// Values of 1.0 or less are treated as a fraction of the grid's width and larger values as
        /// pixels; the default 0.5 gives the name column half the width. NaN stands for automatic
        /// sizing, which LoadProperties recomputes after each reload.
        /// </summary>
        [TypeConverter(typeof(DoubleWithAutoTypeConverter))]
        public double FirstColumnWidth {
            get { return (double)GetValue(FirstColumnWidthProperty); }
            set { SetCurrentValue(FirstColumnWidthProperty, value); }
        }
        #endregion

        #region HelpPanelHeightProperty
        /// <summary>
        /// NaN means no remembered height; SetupHelpPanelHeightMonitoring applies any other value
        /// to the help panel and writes the panel's actual height back here whenever it resizes.
        /// </summary>
        public static readonly DependencyProperty HelpPanelHeightProperty =
            DependencyProperty.Register("HelpPanelHeight", typeof(double), typeof(PropertyGrid),
            new UIPropertyMetadata(double.NaN)
            );

        /// <summary>
        /// Written with SetCurrentValue by the help panel's SizeChanged handler, so a binding to
        /// this property survives and receives the height the user dragged to.
        /// </summary>
        public double HelpPanelHeight {
            get { return (double)GetValue(HelpPanelHeightProperty); }
            set { SetCurrentValue(HelpPanelHeightProperty, value); }
        }

        #endregion               

        #region IgnoredCategories

        /// <summary>
        /// Identifies the <see cref="IgnoredCategories"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IgnoredCategoriesProperty =
            DependencyProperty.Register("IgnoredCategories", typeof(IList<string>), typeof(PropertyGrid),
                                        new UIPropertyMetadata(null)
                );

        /// <summary>
        /// A list of names of categories to leave out of the property grid.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("A list of names of categories to leave out of the property grid.")]
        public IList<String> IgnoredCategories {
            get {
                return (IList<string>)GetValue(IgnoredCategoriesProperty);
            }
            set {
                SetValue(IgnoredCategoriesProperty, value);
            }
        }
        #endregion

        #region IgnoredPropertiesProperty

        /// <summary>
        /// Identifies the <see cref="IgnoredProperties"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IgnoredPropertiesProperty =
            DependencyProperty.Register("IgnoredProperties", typeof(IList<string>), typeof(PropertyGrid),
                                        new UIPropertyMetadata(null)
                );

        /// <summary>
        /// A list of the the names of properties to leave out of the property grid.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("A list of the the names of properties to leave out of the property grid.")]
        public IList<String> IgnoredProperties {
            get {
                return (IList<string>)GetValue(IgnoredPropertiesProperty);
            }
            set {
                SetValue(IgnoredPropertiesProperty, value);
            }
        }
        #endregion

        #region InnerLeftMarginProperty
        /// <summary>
        /// Identifies the <see cref="InnerLeftMargin"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty InnerLeftMarginProperty =
            DependencyProperty.Register("InnerLeftMargin", typeof(double), typeof(PropertyGrid),
                                        new UIPropertyMetadata(20.0)
                );

        /// <summary>
        /// The width of the space between the property grid's left and the beginning of the item headers. This area is where the expand buttons are located.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("The width of the space between the property grid's left and the beginning of the item headers. This area is where the expand buttons are located.")]
        public double InnerLeftMargin {
            get {
                return (double)GetValue(InnerLeftMarginProperty);
            }
            set {
                SetValue(InnerLeftMarginProperty, value);
            }
        }
        #endregion       

        #region IsActiveProperty
        /// <summary>
        /// Identifies the <see cref="IsActive"/> dependency property key.
        /// </summary>
        public static readonly DependencyPropertyKey IsActivePropertyKey =
            DependencyProperty.RegisterReadOnly("IsActive", typeof(bool), typeof(PropertyGrid),
                                                new PropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="IsActive"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            IsActivePropertyKey.DependencyProperty;

        [Browsable(false)]
        public bool IsActive {
            get {
                return (bool)GetValue(IsActiveProperty);
            }
            private set {
                SetValue(IsActivePropertyKey, value);
            }
        }
        #endregion        

        #region IsSelectionFocusAwareProperty
        /// <summary>
        /// Identifies the <see cref="IsSelectionFocusAware"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectionFocusAwareProperty =
            DependencyProperty.Register("IsSelectionFocusAware", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(true));

        /// <summary>
        /// When true, the selected item's highlight color is a different color when the property grid does not have focus.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("When true, the selected item's highlight color is a different color when the property grid does not have focus.")]
        public bool IsSelectionFocusAware {
            get {
                return (bool)GetValue(IsSelectionFocusAwareProperty);
            }
            set {
                SetValue(IsSelectionFocusAwareProperty, value);
            }
        }
        #endregion

        #region IsLockedProperty
        /// <summary>
        /// Identifies the <see cref="IsLocked"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLockedProperty =
            DependencyProperty.Register("IsLocked", typeof(bool), typeof(PropertyGrid),
                                        new UIPropertyMetadata(false));

        /// <summary>
        /// When true, none of the properties are editable.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("When true, none of the properties are editable.")]
        public bool IsLocked {
            get {
                return (bool)GetValue(IsLockedProperty);
            }
            set {
                SetCurrentValue(IsLockedProperty, value);
            }
        }
        #endregion


        #region PropertyItemContextMenuProperty
        /// <summary>
        /// When a menu is assigned and it has no DataContext of its own, it is bound to the grid's
        /// SelectedProperty, so menu item bindings such as the default Reset command resolve
        /// against the selected row's property.
        /// </summary>
        public static readonly DependencyProperty PropertyItemContextMenuProperty =
            DependencyProperty.Register("PropertyItemContextMenu", typeof(ContextMenu), typeof(PropertyGrid),
                                        new UIPropertyMetadata(null, (s, e) => {
                                            // A null new value skips the binding step; a menu that
                                            // already has a DataContext keeps it.
                                            var newMenu = (ContextMenu)e.NewValue;
                                            if (newMenu != null && newMenu.DataContext == null) {
                                                newMenu.Bind(DataContextProperty, s, SelectedPropertyProperty);
                                            }
                                        })
                );

        /// <summary>
        /// The shared menu that SetPropertyItemContextMenu puts on the selected row and takes off
        /// the previously selected row.
        /// </summary>
        [Browsable(false)]
        public ContextMenu PropertyItemContextMenu {
            get {
                var value = (ContextMenu)GetValue(PropertyItemContextMenuProperty);
                // Lazily creates the default menu only when the value is null and still unset, so
                // a menu explicitly set to null is not replaced. SetCurrentValue runs the change
                // callback, which binds the new menu's DataContext.
                if (value == null && PropertyItemContextMenuProperty.IsUnsetValue(this)) {
                    value = CreateDefaultPropertyItemContextMenu();
                    SetCurrentValue(PropertyItemContextMenuProperty, value);
                }
                return value;
            }
            set {
                SetCurrentValue(PropertyItemContextMenuProperty, value);
            }
        }
        #endregion

        #region PropertyValidatorProperty
        /// <summary>
        /// Optional validator exposed for the editors; the grid stores it and does not call it
        /// itself.
        /// </summary>
        public static readonly DependencyProperty PropertyValidatorProperty = DependencyProperty.Register("PropertyValidator", typeof(IPropertyGridPropertyValidator), typeof(PropertyGrid), new PropertyMetadata(null));
        [Browsable(false)]
        public IPropertyGridPropertyValidator PropertyValidator {
            get { return (IPropertyGridPropertyValidator)GetValue(PropertyValidatorProperty); }
            set { SetValue(PropertyValidatorProperty, value); }
        }
        #endregion       

        #region SelectedObjectProperty
        /// <summary>
        /// Identifies the <see cref="SelectedObject"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedObjectProperty =
            DependencyProperty.Register("SelectedObject", typeof(object), typeof(PropertyGrid),
                                        new UIPropertyMetadata(null,
                                                               (s, e) => ((PropertyGrid)s).HandleSelectedObjectChanged())
            );

        /// <summary>
        /// The object which the property grid is bound to and who's properties are being edited.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("The object which the property grid is bound to and who's properties are being edited.")]
        public object SelectedObject {
            get {
                return GetValue(SelectedObjectProperty);
            }
            set {
                SetValue(SelectedObjectProperty, value);
            }
        }

        #endregion        

        #region SelectedObjectsProperty
        /// <summary>
        /// Identifies the <see cref="SelectedObjects"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedObjectsProperty =
            DependencyProperty.Register("SelectedObjects", typeof(IList), typeof(PropertyGrid),
                                        new PropertyMetadata(null, 
                                                             (s, e) => ((PropertyGrid)s).HandleSelectedObjectsChanged((IList)e.OldValue, (IEnumerable)e.NewValue))
                                       );

        /// <summary>
        /// An alternative to SelectedObject for editing several objects at once; the change
        /// callback watches an observable list and reloads the properties.
        /// </summary>
        [Browsable(false)]
        public IList SelectedObjects {
            get {
                return (IList)GetValue(SelectedObjectsProperty);
            }
            set {
                SetValue(SelectedObjectsProperty, value);
            }
        }
        #endregion
        #region SelectedPropertyProperty
        /// <summary>
        /// Identifies the <see cref="SelectedProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedPropertyProperty =
            DependencyProperty.Register("SelectedProperty", typeof(PropertyGridProperty),
                                        typeof(PropertyGrid),
                                        new UIPropertyMetadata(null,
                                                               (s, e) => ((PropertyGrid)s).HandleSelectedPropertyChanged((PropertyGridProperty)e.OldValue, (PropertyGridProperty)e.NewValue))
                                       );

        /// <summary>
        /// The change callback toggles IsSelected on the old and new property and moves the shared
        /// context menu; LoadProperties and the row selection handlers are the main writers.
        /// </summary>
        [Browsable(false)]
        public PropertyGridProperty SelectedProperty {
            get {
                return (PropertyGridProperty)GetValue(SelectedPropertyProperty);
            }
            set {
                SetValue(SelectedPropertyProperty, value);
            }
        }
        #endregion
        #region ShowAdvancedPropertiesButtonProperty

        /// <summary>
        /// Shares the row's ShowAdvancedPropertiesButton property, so the value set on the grid can
        /// be inherited by rows if the property's metadata allows inheritance.
        /// </summary>
        public static readonly DependencyProperty ShowAdvancedPropertiesButtonProperty =
            PropertyGridItem.ShowAdvancedPropertiesButtonProperty.AddOwner(typeof(PropertyGrid));

        /// <summary>
        /// Specifies whether the built-in advanced properties button is shown.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether the built-in advanced properties button is shown.")]
        public bool ShowAdvancedPropertiesButton {
            get { return (bool)GetValue(ShowAdvancedPropertiesButtonProperty); }
            set { SetValue(ShowAdvancedPropertiesButtonProperty, value); }
        }

        #endregion

        #region ShowAttachedDependencyPropertiesProperty
        /// <summary>
        /// Identifies the <see cref="ShowAttachedDependencyProperties"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowAttachedDependencyPropertiesProperty =
            DependencyProperty.Register("ShowAttachedDependencyProperties", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata((s, e) => ((PropertyGrid)s).Properties.Load()));

        /// <summary>
        /// Specifies whether attached dependency properties should be shown.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether attached dependency properties should be shown.")]
        public bool ShowAttachedDependencyProperties {
            get {
                return (bool)GetValue(ShowAttachedDependencyPropertiesProperty);
            }
            set {
                SetValue(ShowAttachedDependencyPropertiesProperty, value);
            }
        }
        #endregion
        #region ShowCategoriesProperty
        /// <summary>
        /// Identifies the <see cref="ShowCategories"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowCategoriesProperty =
            DependencyProperty.Register("ShowCategories", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(true,
                                                             (s, e) => ((PropertyGrid)s).SetGroupAndSortDescriptions())
                                       );

        /// <summary>
        /// Specifies whether properties are displayed in categories.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether properties are displayed in categories.")]
        public bool ShowCategories {
            get {
                return (bool)GetValue(ShowCategoriesProperty);
            }
            set {
                SetValue(ShowCategoriesProperty, value);
            }
        }
        #endregion

        #region ShowHelpPanelProperty
        /// <summary>
        /// Identifies the <see cref="ShowHelpPanel"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowHelpPanelProperty =
            DependencyProperty.Register("ShowHelpPanel", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(true));

        /// <summary>
        /// Specifies whether the help panel is shown.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether the help panel is shown.")]
        public bool ShowHelpPanel {
            get {
                return (bool)GetValue(ShowHelpPanelProperty);
            }
            set {
                SetValue(ShowHelpPanelProperty, value);
            }
        }
        #endregion     
        
        #region ShowReadOnlyPropertiesProperty
        /// <summary>
        /// Identifies the <see cref="ShowReadOnlyProperties"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowReadOnlyPropertiesProperty =
            DependencyProperty.Register("ShowReadOnlyProperties", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(
                                            (s, e) => ((PropertyGrid)s).RefreshProperties())
                                       );

        /// <summary>
        /// Specifies whether read-only properties are shown.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether read-only properties are shown.")]
        public bool ShowReadOnlyProperties {
            get {
                return (bool)GetValue(ShowReadOnlyPropertiesProperty);
            }
            set {
                SetValue(ShowReadOnlyPropertiesProperty, value);
            }
        }
        #endregion        

        #region ShowSearchBoxProperty
        /// <summary>
        /// Identifies the <see cref="ShowSearchBox"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowSearchBoxProperty =
            DependencyProperty.Register("ShowSearchBox", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(false,
                                                             (s, e) => ((PropertyGrid)s).HandleShowSearchBoxChanged((bool)e.NewValue))
                                       );

        /// <summary>
        /// Specifies whether the search box is shown.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether the search box is shown.")]
        public bool ShowSearchBox {
            get {
                return (bool)GetValue(ShowSearchBoxProperty);
            }
            set {
                SetValue(ShowSearchBoxProperty, value);
            }
        }
        #endregion
        #region ShowSubProperties

        /// <summary>
        /// Identifies the <see cref="ShowSubProperties"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowSubPropertiesProperty =
            DependencyProperty.Register("ShowSubProperties", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(true,
                                                             (s, e) => ((PropertyGrid)s).RefreshProperties())
                                       );

        /// <summary>
        /// Plain field with no change notification: setting it does not reload anything, so a new
        /// limit only shows after the next load or refresh, for example one caused by toggling
        /// ShowSubProperties.
        /// </summary>
        private int _MaxSubPropertyLevel = int.MaxValue;
        /// <summary>
        /// Sets the maximum sub level when ShowSubProperties is true. Default value is int.MaxValue
        /// </summary>
        [Category("PropertyGrid")]
        [Browsable(true)]
        [Description("Sets the maximum sub level when ShowSubProperties is true. Default value is int.MaxValue")]
        public int MaxSubPropertyLevel {
            get { return _MaxSubPropertyLevel; }
            set { _MaxSubPropertyLevel = value; }
        }

        /// <summary>
        /// Specifies whether sub properties are included.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether sub properties are included.")]
        public bool ShowSubProperties {
            get {
                return (bool)GetValue(ShowSubPropertiesProperty);
            }
            set {
                SetValue(ShowSubPropertiesProperty, value);
            }
        }
        #endregion
        #region ShowToolTipsProperty
        /// <summary>
        /// Identifies the <see cref="ShowToolTips"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowToolTipsProperty =
            DependencyProperty.Register("ShowToolTips", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(true));

        /// <summary>
        /// Specifies whether the default tool tips should be shown.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether the default tool tips should be shown.")]
        public bool ShowToolTips {
            get {
                return (bool)GetValue(ShowToolTipsProperty);
            }
            set {
                SetValue(ShowToolTipsProperty, value);
            }
        }
        #endregion

        #region ShowToolBarProperty
        /// <summary>
        /// Identifies the <see cref="ShowToolBar"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowToolBarProperty =
            DependencyProperty.Register("ShowToolBar", typeof(bool), typeof(PropertyGrid),
                                        new PropertyMetadata(true));

        /// <summary>
        /// Specifies whether to show the tool bar.
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies whether to show the tool bar.")]
        public bool ShowToolBar {
            get {
                return (bool)GetValue(ShowToolBarProperty);
            }
            set {
                SetValue(ShowToolBarProperty, value);
            }
        }
        #endregion             

        #region SortPropertiesProperty
        /// <summary>
        /// Identifies the <see cref="SortProperties"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SortPropertiesProperty =
            DependencyProperty.Register("SortProperties", typeof(bool), typeof(PropertyGrid),
                                        new UIPropertyMetadata(true,
                                                               (s, e) => ((PropertyGrid)s).SetGroupAndSortDescriptions())
                                       );

        /// <summary>
        /// Together with ShowCategories this feeds SetGroupAndSortDescriptions; turning it off
        /// keeps category ordering but leaves rows within a category in collection order.
        /// </summary>
        public bool SortProperties {
            get { return (bool)GetValue(SortPropertiesProperty); }
            set { SetCurrentValue(SortPropertiesProperty, value); }
        }
        #endregion

        #region VisualStyleProperty
        /// <summary>
        /// Forwards each new style to VisualStyleManager for this element; UpdateVisualStyle then
        /// adjusts the merged style dictionaries when the manager reports a change.
        /// </summary>
        public static readonly DependencyProperty VisualStyleProperty = DependencyProperty.Register("VisualStyle", typeof(VisualStyle), typeof(PropertyGrid), new PropertyMetadata(VisualStyle.Default, (s, e) => VisualStyleManager.SetVisualStyle(s, (VisualStyle)e.NewValue)));
        /// <summary>
        /// Gets/sets the Visual Style
        /// </summary>
        [Browsable(true)]
        [Category("PropertyGrid")]
        [Description("Specifies the Visual Style.")]
        public VisualStyle VisualStyle {
            get { return (VisualStyle)GetValue(VisualStyleProperty); }
            set { SetValue(VisualStyleProperty, value); }
        }
        #endregion

        #region FieldsUsedByBehaviors

        /// <summary>
        /// Guards HandleSelectedObjectsCollectionChanged so that a burst of collection changes
        /// schedules only one deferred reload.
        /// </summary>
        private bool _SelectedObjectsChanging;

        #endregion

        #endregion

        #region Properties
        /// <summary>
        /// Created on first access with this grid as owner, so any code path, including property
        /// change callbacks, can use it before the template is applied.
        /// </summary>
        [Browsable(false)]
        public PropertyGridPropertyCollection Properties {
            get { return _Properties ?? (_Properties = new PropertyGridPropertyCollection(this)); }
        }

        [Browsable(false)]
        public EditorDescriptorSet DefaultEditorDescriptors {
            get {
                if (_EditorDescriptors == null)
                    _EditorDescriptors = new EditorDescriptorSet();
                return _EditorDescriptors;
            }
            set {
                _EditorDescriptors = value;
            }
        }

        /// <summary>
        /// On first access the collection is created, hooked so added definitions without a logical
        /// parent become logical children of this grid, and given a default definition for string
        /// properties.
        /// </summary>
        [Browsable(false)]
        public PropertyDefinitionCollection PropertyDefinitions {
            get {
                if (_PropertyDefinitions == null) {
                    _PropertyDefinitions = new PropertyDefinitionCollection();
                    // Only Add and Remove are handled, and only the first item of each
                    // notification is considered; other actions leave the logical tree unchanged.
                    _PropertyDefinitions.CollectionChanged += (s, e) => {
                        switch (e.Action) {
                            case NotifyCollectionChangedAction.Add:
                                // A definition that already has a logical parent is left where it
                                // is, so a definition declared elsewhere is not moved under this
                                // grid.
                                var newDefinition = (PropertyDefinition)e.NewItems[0];
                                if (LogicalTreeHelper.GetParent(newDefinition) == null)
                                    AddLogicalChild(e.NewItems[0]);
                                break;

                            // Removal only detaches definitions that this grid adopted, matching
                            // the parent check done on Add.
                            case NotifyCollectionChangedAction.Remove:
                                var oldDefinition = (PropertyDefinition)e.OldItems[0];
                                if (LogicalTreeHelper.GetParent(oldDefinition) == this)
                                    RemoveLogicalChild(e.OldItems[0]);
                                break;
                        }
                    };
                    // add the default property definition for editing string properties
                    _PropertyDefinitions.Add(new PropertyDefinition { TargetPropertyType = typeof(string), ShowSubPropertiesOverride = false });
                }
                return _PropertyDefinitions;
            }
        }

        /// <summary>
        /// The field is assigned before CreateDefaultToolBarItems runs, so that method's own read
        /// of ToolBarItems returns the same new collection instead of creating another one.
        /// </summary>
        [Browsable(false)]
        public ObservableCollection<object> ToolBarItems {
            get {
                if (_ToolBarItems == null) {
                    _ToolBarItems = new ObservableCollection<object>();
                    CreateDefaultToolBarItems();
                }
                return _ToolBarItems;
            }
        }

        /// <summary>
        /// Found in OnApplyTemplate; null before then, which is why most methods check it or return
        /// early.
        /// </summary>
        [Browsable(false)]
        public PropertyGridItemsControl PropertyItemsControl { get; private set; }
        #endregion

        #region Methods

        #region Protected Overrides
        /// <summary>
        /// Order matters here: the items control must be found first, because grouping, loading and
        /// container lookup all go through it, and LoadProperties returns without doing anything
        /// while it is null.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            // The named template part is preferred; failing that, the first
            // PropertyGridItemsControl in the visual tree is used, and having neither is an error.
            PropertyItemsControl = GetTemplateChild("PropertyItemsControl") as PropertyGridItemsControl;
            if (PropertyItemsControl == null)
                PropertyItemsControl = this.GetFirstDescendent<PropertyGridItemsControl>();
            if (PropertyItemsControl == null)
                throw new InvalidOperationException("An instance of PropertyGridItemsControl must be present in the Template.");
            // A template that supplies its own group style keeps it; otherwise one default style
            // is added. HidesIfEmpty hides a category header whose rows have all been filtered
            // out.
            if (PropertyItemsControl.GroupStyle.Count == 0)
                PropertyItemsControl.GroupStyle.Add(new GroupStyle {
                    HidesIfEmpty = true,
                    ContainerStyle = TryFindResource(CategoryGroupItemStyleKey) as Style
                });
            // The ShowSearchBox callback may already have added the box before the template was
            // applied; AddSearchBoxToToolbar checks for an existing box, so calling it again is
            // harmless.
            if (ShowSearchBox)
                AddSearchBoxToToolbar();
            // Grouping and sorting are set before the first load so the rows appear already
            // grouped and ordered.
            SetGroupAndSortDescriptions();
            SetupHelpPanelHeightMonitoring();
            // The first load with the template in place, covering a SelectedObject that was set
            // before the template existed.
            LoadProperties();
            UpdateVisualStyle();
            VisualStyleManager.VisualStyleChanged.AddHandler(VisualStyleManager_VisualStyleChanged);
            {
                // Adds a faint, non-interactive text label stretched into a Viewbox of at most 50
                // pixels high, spanning up to five rows and columns of the first Grid found in the
                // template and sitting at its bottom centre.
                var details = new TextBlock { Text = "Trial Version", Opacity = .05, IsHitTestVisible = false };
                var viewBox = new Viewbox { Stretch = Stretch.Uniform, Child = details, MaxHeight = 50, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
                Grid.SetRowSpan(viewBox, 5);
                Grid.SetColumnSpan(viewBox, 5);
                var gd = this.GetFirstDescendent<Grid>();
                gd.Children.Add(viewBox);
            }
        }

        /// <summary>
        /// IsActive drives focus-aware visuals: it is true while keyboard focus is inside the grid,
        /// and also stays true when focus leaves because a context menu opened from within the
        /// grid.
        /// </summary>
        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e) {
            base.OnIsKeyboardFocusWithinChanged(e);
            // The flag is consumed by exactly one focus change, so a later, unrelated loss of
            // focus makes the grid inactive again.
            IsActive = (bool)e.NewValue || _IsContextMenuOpeningWithin;
            _IsContextMenuOpeningWithin = false;
        }

        /// <summary>
        /// Runs before focus moves to the menu, so the following OnIsKeyboardFocusWithinChanged
        /// sees the flag set.
        /// </summary>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e) {
            base.OnContextMenuOpening(e);
            _IsContextMenuOpeningWithin = true;
        }

        #endregion

        #region Protected Events       
        /// <summary>
        /// Virtual hook called after properties for a new SelectedObject are loaded; overrides
        /// should call the base method to keep the routed event raised.
        /// </summary>
        protected virtual void OnSelectedObjectChanged() {
            var args = new RoutedEventArgs(SelectedObjectChangedEvent, this);
            RaiseEvent(args);
        }

        protected virtual void OnSelectedObjectsChanged() {
            var args = new RoutedEventArgs(SelectedObjectsChangedEvent, this);
            RaiseEvent(args);
        }

        #endregion               

        /// <summary>
        /// Looks a property's row up first among the top-level containers and then inside each
        /// generated row's sub items. With waitForContainersToLoad the body runs at most twice,
        /// with a wait at ContextIdle priority between the passes; returns null when the template
        /// has not been applied or no row exists.
        /// </summary>
        public PropertyGridItem FindContainer(PropertyGridProperty property, bool waitForContainersToLoad = false) {
            if (PropertyItemsControl == null)
                return null;
            // Trace of the loop condition: after the first pass numAttempts goes from 0 to 1,
            // which equals 1, so a second pass runs; after that it becomes 2 and the loop ends.
            int numAttempts = 0;
            PropertyGridItem container;
            do {
                // try to find the container directly by property
                container = PropertyItemsControl.ItemContainerGenerator.ContainerFromItem(property) as PropertyGridItem;

                // if it didn't work then loop through all of the top level grid items and find the sub container
                // this method is often called multiple times due to the waitForContainersToLoad flag so it's ok 
                // that we're looping through all the items each time, at a certain point it finds the item.
                if (container == null) {
                    foreach (var gridItem in GetPropertyGridItems()) {
                        container = gridItem.FindContainer(property);
                        if (container != null)
                            break;
                    }
                }
                // if the item is not not found immediately then wait for the containers to load and try again.
                if (container == null && waitForContainersToLoad)
                    DispatcherHelper.WaitForPriority(DispatcherPriority.ContextIdle);
                // Without waiting there is no point in a second pass, so the loop always ends
                // after the first one in that case.
                if (container != null || !waitForContainersToLoad)
                    break;
            } while (++numAttempts == 1);
            return container;
        }

        /// <summary>
        /// Lazily yields the generated top-level rows in item order, skipping items whose
        /// containers have not been generated, for example rows that are not realized. Yields
        /// nothing until the control is loaded.
        /// </summary>
        public IEnumerable<PropertyGridItem> GetPropertyGridItems(bool waitForContainersToLoad = false) {
            // Because this is an iterator, the check and any waiting happen while the caller
            // enumerates, not when the method is called.
            if (IsLoaded) {
                bool waited = false;
                for (int i = 0; i < PropertyItemsControl.Items.Count; i++) {
                    var item = PropertyItemsControl.ItemContainerGenerator.ContainerFromItem(PropertyItemsControl.Items[i]) as PropertyGridItem;
                    if (item == null) {
                        // Waits at most once per enumeration: the first missing container triggers
                        // one wait at ContextIdle and a retry of that index, later misses are
                        // simply skipped.
                        if (waitForContainersToLoad && !waited) {
                            waited = true;
                            DispatcherHelper.WaitForPriority(DispatcherPriority.ContextIdle);
                            item = PropertyItemsControl.ItemContainerGenerator.ContainerFromItem(PropertyItemsControl.Items[i]) as PropertyGridItem;
                        }
                    }
                    if (item != null)
                        yield return item;
                }
            }
        }

        /// <summary>
        /// Applies a splitter drag of changeInPixels to FirstColumnWidth in the unit it is
        /// currently stored in. Fractional width: 20 pixels on a grid 400 wide adds 0.05, turning
        /// 0.5 into 0.55. Pixel width: 150 becomes 170.
        /// </summary>
        internal void AdjustFirstColumnWidth(double changeInPixels) {
            double change = changeInPixels;
            var propWidth = FirstColumnWidth;
            // Any value of 1.0 or less is read as a fraction of ActualWidth, so the pixel change
            // is converted into the same fraction before being added.
            if (propWidth <= 1.0) {
                var actualWidth = ActualWidth;
                change = changeInPixels / actualWidth;
            }
            FirstColumnWidth += change;
        }

        /// <summary>
        /// Used to place horizontal grid lines: walks forward from a top-level row through
        /// following items and returns the row before the first one whose category differs, or the
        /// last row reached when the list ends. Returns null for sub properties and rows without a
        /// property.
        /// </summary>
        internal PropertyGridItem GetLastItemInCategory(PropertyGridItem reference) {
            // only used for horizontal grid lines which are only shown when categories are shown.
            if (reference.Property == null || reference.Property.IsSubProperty)
                return null;
            // Search starts at the reference's position in the items control's view, so the result
            // follows the current sort and filter order.
            var startingIndex = PropertyItemsControl.Items.IndexOf(reference.Property);
            var lastGridItem = reference;
            while (startingIndex < PropertyItemsControl.Items.Count - 1) {
                var nextGridItem = PropertyItemsControl.ItemContainerGenerator.ContainerFromItem(PropertyItemsControl.Items[startingIndex + 1]) as PropertyGridItem;
                // Items without a generated container do not stop the walk; only a generated row
                // with another category ends it.
                if (nextGridItem != null && nextGridItem.Property.Category != reference.Property.Category)
                    return lastGridItem;
                startingIndex++;
                lastGridItem = nextGridItem;
            }
            return lastGridItem;
        }

        #region Private Methods
        /// <summary>
        /// Restores a remembered help panel height and keeps HelpPanelHeight in step with the
        /// panel's size. Does nothing when the template has no HelpPanel part.
        /// </summary>
        private void SetupHelpPanelHeightMonitoring() {
            var helpPanel = GetTemplateChild("HelpPanel") as Control;
            if (helpPanel == null)
                return;

            // The remembered height is applied only when a GridSplitter part exists, because the
            // handler that later removes it depends on the splitter.
            if (!double.IsNaN(HelpPanelHeight)) {
                // Unhook this value after the after the splitter has been moved
                var gridSplitter = GetTemplateChild("GridSplitter") as GridSplitter;
                if (gridSplitter != null) {
                    DragDeltaEventHandler dragHandler = null;
                    // The handler removes itself on the first drag and clears the fixed height so
                    // the panel follows the splitter's layout from then on; later drags are not
                    // affected.
                    dragHandler = (a, b) => {
                        gridSplitter.DragDelta -= dragHandler;
                        helpPanel.ClearValue(FrameworkElement.HeightProperty);
                    };
                    gridSplitter.DragDelta += dragHandler;

                    // The handler is attached before the height is applied, so the explicit height
                    // is in place only until the user first drags the splitter.
                    helpPanel.Height = HelpPanelHeight;
                }
            }
            // Every resize, including the one caused by applying the remembered height, is written
            // back to HelpPanelHeight.
            helpPanel.SizeChanged += (s, e) => HelpPanelHeight = e.NewSize.Height;
        }

        /// <summary>
        /// Keeps PropertyDefinitions in step with the bound CustomPropertyDefinitions list: unhooks
        /// and removes everything added from the old list, then copies and hooks the new list. Also
        /// used with the same list as old and new to resynchronize after a reset.
        /// </summary>
        private void HandleCustomPropertyDefinitionsChanged(IList<PropertyDefinition> oldCustomDefinitions, IList<PropertyDefinition> newCustomDefinitions) {
            if (oldCustomDefinitions != null) {
                var observableCustomDefinitions = oldCustomDefinitions as INotifyCollectionChanged;
                if (observableCustomDefinitions != null)
                    observableCustomDefinitions.CollectionChanged -= HandleCustomPropertyDefinitionsCollectionChanged;

                // Only the definitions taken from the custom list are removed; the built-in string
                // definition and definitions added directly stay. Remove also detaches them from
                // the logical tree when this grid is their parent.
                foreach (var definition in _CustomDefinitionsAdded)
                    PropertyDefinitions.Remove(definition);
            }

            // The copy, not the caller's list, is what later removal uses, so definitions are
            // removed correctly even after the caller's list has been cleared or replaced. A null
            // new list leaves an empty copy.
            _CustomDefinitionsAdded = newCustomDefinitions?.ToList() ?? new List<PropertyDefinition>();
            // Definitions are added in list order; a null list only leaves the old definitions
            // removed.
            if (newCustomDefinitions != null) {
                foreach (var definition in newCustomDefinitions) {
                    PropertyDefinitions.Add(definition);
                }
                var observableCustomDefinitions = newCustomDefinitions as INotifyCollectionChanged;
                if (observableCustomDefinitions != null)
                    observableCustomDefinitions.CollectionChanged += HandleCustomPropertyDefinitionsCollectionChanged;
            }


        }

        /// <summary>
        /// Mirrors single additions and removals on the observable custom list into both the
        /// tracking copy and PropertyDefinitions. Any other action, such as Reset, Replace or Move,
        /// is handled by removing all tracked definitions and re-adding the current list.
        /// </summary>
        private void HandleCustomPropertyDefinitionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.Action == NotifyCollectionChangedAction.Add) {
                foreach (var newItem in e.NewItems.OfType<PropertyDefinition>()) {
                    _CustomDefinitionsAdded.Add(newItem);
                    PropertyDefinitions.Add(newItem);
                }
            } else if (e.Action == NotifyCollectionChangedAction.Remove) {
                foreach (var oldItem in e.OldItems.OfType<PropertyDefinition>()) {
                    _CustomDefinitionsAdded.Remove(oldItem);
                    PropertyDefinitions.Remove(oldItem);
                }
            } else
                HandleCustomPropertyDefinitionsChanged(CustomPropertyDefinitions, CustomPropertyDefinitions);
        }

        /// <summary>
        /// Only the grid line position needs updating after a column width change; nothing is
        /// reloaded. Before the template is applied there is nothing to move.
        /// </summary>
        private void HandleFirstColumnWidthChanged() {
            if (PropertyItemsControl != null)
                PropertyItemsControl.RefreshGridLinePosition();
        }

        /// <summary>
        /// The predicate DoFilter is attached once and reads Filter each time it runs, so later
        /// filter changes only need a Refresh. A null, empty or whitespace filter removes the
        /// predicate, so every row shows again.
        /// </summary>
        private void HandleFilterChanged(string newFilter) {
            var cv = CollectionViewSource.GetDefaultView(Properties);
            if (!string.IsNullOrWhiteSpace(newFilter)) {
                // A predicate that is already set, including one assigned elsewhere, is left in
                // place rather than replaced.
                if (cv.Filter == null)
                    cv.Filter = DoFilter;
            } else
                cv.Filter = null;

            // Refresh re-evaluates filter, grouping and sorting for every property, so a category
            // emptied by the filter is hidden through HidesIfEmpty.
            cv.Refresh();
        }

        /// <summary>
        /// Invoked by the ShowSearchBox callback; both paths read ToolBarItems, which creates the
        /// default tool bar items if they do not exist yet.
        /// </summary>
        private void HandleShowSearchBoxChanged(bool show) {
            if (show)
                AddSearchBoxToToolbar();
            else
                RemoveSearchBoxFromToolBar();
        }

        /// <summary>
        /// Finds the separator and text box by the names AddSearchBoxToToolbar gave them and
        /// removes each one that is present; the Filter value is left as it was.
        /// </summary>
        private void RemoveSearchBoxFromToolBar() {
            var toolBarItems = ToolBarItems;
            if (toolBarItems == null)
                return;
            var searchBoxSeparator = toolBarItems.OfType<Separator>().FirstOrDefault(t => t.Name == "SearchBoxSeparator");
            if (searchBoxSeparator != null)
                toolBarItems.Remove(searchBoxSeparator);
            var searchBox = toolBarItems.OfType<TextBox>().FirstOrDefault(t => t.Name == "SearchBox");
            if (searchBox != null)
                toolBarItems.Remove(searchBox);
        }

        /// <summary>
        /// Appends a separator and a search text box to the tool bar unless a box named SearchBox
        /// is already there, so repeated calls add it only once.
        /// </summary>
        private void AddSearchBoxToToolbar() {
            var toolBarItems = ToolBarItems;
            if (toolBarItems == null)
                return;
            if (toolBarItems.OfType<TextBox>().FirstOrDefault(t => t.Name == "SearchBox") != null)
                return;  // already there
            // The names given here are how RemoveSearchBoxFromToolBar finds these two items again.
            toolBarItems.Add(new Separator { Name = "SearchBoxSeparator" });
            var searchBox = new TextBox { Name = "SearchBox", HorizontalAlignment = HorizontalAlignment.Stretch, Style = FindResource(SearchTextBoxStyleKey) as Style };
            // Each keystroke writes the box's text to Filter, whose change callback refilters the
            // property view; an emptied box clears the filter.
            searchBox.TextChanged += (a, b) => Filter = searchBox.Text;
            toolBarItems.Add(searchBox);
        }

        /// <summary>
        /// Adds two radio buttons for categorized and alphabetical order. Only the category button
        /// is bound: checking the alphabetical one unchecks it through the shared group, and the
        /// two-way binding then sets ShowCategories to false.
        /// </summary>
        private void CreateDefaultToolBarItems() {
            var toolBarItems = ToolBarItems;
            // The hash code keeps the group name distinct per grid, so the sort buttons of two
            // grids in the same window do not uncheck each other.
            string groupName = "SortBy" + GetHashCode();
            var categoryButton = new RadioButton {
                GroupName = groupName,
                Content = CreateImage("pack://application:,,,/DevComponents.WPF.Controls;component/Themes/Images/CategorySort.png"),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Two-way binding keeps the button checked state and ShowCategories in step in both
            // directions.
            categoryButton.Bind(ToggleButton.IsCheckedProperty, this, ShowCategoriesProperty, BindingMode.TwoWay);
            // Has no binding of its own; its state follows from the radio group and the category
            // button's binding.
            var alphabeticalButton = new RadioButton {
                GroupName = groupName,
                Content = CreateImage("pack://application:,,,/DevComponents.WPF.Controls;component/Themes/Images/AlphabeticalSort.png"),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            toolBarItems.Add(categoryButton);
            toolBarItems.Add(alphabeticalButton);

        }

        /// <summary>
        /// Loads a bitmap from an absolute pack URI and wraps it in a 16 pixel wide Image that is
        /// drawn at its natural size.
        /// </summary>
        private static Image CreateImage(string url) {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(url, UriKind.Absolute);
            // DecodePixelWidth must be set between BeginInit and EndInit so the bitmap is decoded
            // at 16 pixels wide rather than at full size.
            img.DecodePixelWidth = 16;
            img.EndInit();
            var glyphImage = new Image {
                Source = img,
                Width = 16,
                Stretch = Stretch.None,
                SnapsToDevicePixels = true,
            };
            return glyphImage;
        }

        /// <summary>
        /// Rebuilds grouping and sorting on the property view from ShowCategories and
        /// SortProperties. Both lists are cleared first, so calling it repeatedly never stacks
        /// duplicate descriptions.
        /// </summary>
        private void SetGroupAndSortDescriptions() {
            var cv = CollectionViewSource.GetDefaultView(Properties);

            cv.SortDescriptions.Clear();
            cv.GroupDescriptions.Clear();
            if (ShowCategories) {
                // Rows are grouped by their Category value and the groups are ordered by
                // CategorySortString, which is added first so it is the primary sort key.
                cv.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
                cv.SortDescriptions.Add(new SortDescription("CategorySortString", ListSortDirection.Ascending));
            }
            // Within a category, or over the whole list when categories are off, rows are ordered
            // by SortString; with both settings off the view keeps collection order.
            if (SortProperties)
                cv.SortDescriptions.Add(new SortDescription("SortString", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Filter predicate for the property view. Keeps a row when the filter is blank, when the
        /// row has no display name, or when the display name contains the filter ignoring case;
        /// filter "back" keeps "Background" and drops "Width".
        /// </summary>
        private bool DoFilter(object value) {
            var property = (PropertyGridProperty)value;
            var filter = Filter;
            if (string.IsNullOrWhiteSpace(filter))
                return true;
            // Rows without a display name cannot be matched, so they stay visible instead of being
            // hidden by every filter.
            if (property.DisplayName == null)
                return true;
            return (property.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Loading comes before the routed event, so handlers of SelectedObjectChanged see the
        /// properties of the new object.
        /// </summary>
        private void HandleSelectedObjectChanged() {
            LoadProperties();
            OnSelectedObjectChanged();
        }

        /// <summary>
        /// Moves the collection change subscription from the old list to the new one, then reloads.
        /// Lists that do not raise change notifications are still loaded, but later changes inside
        /// them go unnoticed.
        /// </summary>
        private void HandleSelectedObjectsChanged(IEnumerable oldList, IEnumerable newList) {
            // when the SelectedObjects list is changed, watch its INotifyCollectionChanged if it's implemented
            if (oldList != null) {
                var observable = oldList as INotifyCollectionChanged;
                if (observable != null)
                    observable.CollectionChanged -= HandleSelectedObjectsCollectionChanged;
            }
            if (newList != null) {
                var observable = newList as INotifyCollectionChanged;
                if (observable != null)
                    observable.CollectionChanged += HandleSelectedObjectsCollectionChanged;
            }
            // Runs for any replacement of the list, including a change to null.
            LoadProperties();
            OnSelectedObjectsChanged();
        }

        /// <summary>
        /// Any change inside an observable SelectedObjects list is treated as a new selection set
        /// and triggers a full reload.
        /// </summary>
        private void HandleSelectedObjectsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // While a reload is pending, further notifications are ignored; adding ten objects one
            // by one therefore leads to a single reload once the dispatcher reaches ContextIdle.
            if (!_SelectedObjectsChanging) {
                _SelectedObjectsChanging = true;
                // The flag is cleared inside the deferred callback before reloading, so a change
                // that arrives during or after the reload schedules a new one.
                Dispatcher.BeginInvoke(new Action(() => {
                    // for now we're being liberal and considering any change to a collection of selected objects to be
                    // a new selected objects set. There might be some cases where an item is added or removed and the 
                    // grid shows the common properties of the new set of objects but for now being liberal works fine
                    _SelectedObjectsChanging = false;
                    LoadProperties();
                    OnSelectedObjectsChanged();
                }), DispatcherPriority.ContextIdle);

            }
        }

        /// <summary>
        /// Reloads the property rows for the current selection and then re-establishes a selected
        /// row. Does nothing before the template supplies PropertyItemsControl.
        /// </summary>
        private void LoadProperties() {
            if (PropertyItemsControl == null)
                return;
            // A value typed into the selected row's editor but not yet committed is written to the
            // object first, so it is not lost when the rows are rebuilt.
            if (SelectedProperty != null) {
                var container = FindContainer(SelectedProperty);
                if (container != null && container.Editor != null)
                    container.Editor.CommitPendingChanges();
            }
            // Selection is chosen only after the reload, because it looks the previous property up
            // by name in the new collection.
            Properties.Load();
            SetInitialSelectedProperty();
            // An automatic name column is sized again for the new rows once their containers exist.
            if (double.IsNaN(FirstColumnWidth))
                Dispatcher.BeginInvoke(new Action(PropertyItemsControl.RefreshGridLinePosition), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Refreshes the existing rows without reloading the selected objects, then scrolls the
        /// selected row back into view. Before the control is loaded, the change is left for the
        /// initial load.
        /// </summary>
        private void RefreshProperties() {
            if (IsLoaded) {
                Properties.Refresh();
                EnsureSelectedIsInView();
            }
        }

        /// <summary>
        /// Keeps the same property selected across reloads when a property of that name still
        /// exists; otherwise falls back to the collection's default property and then to the first
        /// visible row. Can end with no selection.
        /// </summary>
        private void SetInitialSelectedProperty() {
            PropertyGridProperty newSelectedProperty = null;
            if (SelectedProperty != null) {
                // if the SelectedProperty still exists then maintain it as the SelectedProperty.
                var selected = Properties[SelectedProperty.Name];
                if (selected != null)
                    newSelectedProperty = selected;
            }
            // The previous selection is looked up by Name, so a property with the same name on a
            // newly selected object keeps the selection.
            if (newSelectedProperty == null)
                // There was no prior selectedProperty and so we'll try to use the default property
                newSelectedProperty = Properties.DefaultProperty;
            if (newSelectedProperty == null && PropertyItemsControl != null)
                // default property wasn't there either so we'll go with the first visible property
                newSelectedProperty = PropertyItemsControl.FirstVisibleProperty;
            // Setting this runs HandleSelectedPropertyChanged, which updates IsSelected and moves
            // the shared context menu.
            SelectedProperty = newSelectedProperty;
        }


        /// <summary>
        /// Handles the routed Selected event raised by a row. The row is always scrolled into view,
        /// even when it was already the selected one.
        /// </summary>
        private void HandlePropertyGridItemSelected(object sender, RoutedEventArgs e) {
            var gridItem = (PropertyGridItem)e.OriginalSource;
            // Bringing the row into view happens before the early return so that reselecting the
            // current row still scrolls to it.
            gridItem.BringIntoView();
            if (SelectedProperty == gridItem.Property)
                return;
            // The previous property is deselected explicitly before SelectedProperty changes; the
            // change callback does the same, so the old row ends up unselected either way.
            if (SelectedProperty != null)
                SelectedProperty.IsSelected = false;
            SelectedProperty = gridItem.Property;
        }

        /// <summary>
        /// Clears SelectedProperty only when the row reporting unselection holds the current
        /// selection, so a late event from another row does not clear it.
        /// </summary>
        private void HandlePropertyGridItemUnselected(object sender, RoutedEventArgs e) {
            var gridItem = (PropertyGridItem)e.OriginalSource;
            if (SelectedProperty == gridItem.Property)
                SelectedProperty = null;
        }

        /// <summary>
        /// Keeps each property's IsSelected flag in step with SelectedProperty and moves the shared
        /// context menu from the old row to the new one. A null side is skipped.
        /// </summary>
        private void HandleSelectedPropertyChanged(PropertyGridProperty oldSelectedProperty, PropertyGridProperty newSelectedProperty) {
            if (oldSelectedProperty != null) {
                oldSelectedProperty.IsSelected = false;
                SetPropertyItemContextMenu(oldSelectedProperty, true);
            }
            if (newSelectedProperty != null) {
                newSelectedProperty.IsSelected = true;
                SetPropertyItemContextMenu(newSelectedProperty, false);
            }
        }

        /// <summary>
        /// Puts the shared menu on a property's row, or takes it off when clear is true. Rows that
        /// are not generated are skipped; the menu goes on the header presenter when the row has
        /// one, otherwise on the row itself.
        /// </summary>
        private void SetPropertyItemContextMenu(PropertyGridProperty property, bool clear) {
            var item = FindContainer(property);
            if (item == null)
                return;
            // Preferring the header means the menu opens from the property name area rather than
            // from the editor.
            var menuTarget = item.HeaderPresenter ?? item;
            if (!clear) {
                // A row that already has its own context menu keeps it; the shared menu is
                // assigned only where no menu is set.
                if (menuTarget.ContextMenu == null) {
                    menuTarget.ContextMenu = PropertyItemContextMenu;
                }
            } else {
                // Only the shared menu is removed, so a row's own menu survives deselection.
                if (menuTarget.ContextMenu == PropertyItemContextMenu)
                    menuTarget.ClearValue(ContextMenuProperty);
            }
        }

        /// <summary>
        /// Reapplies the style dictionaries whenever VisualStyleManager reports a style change.
        /// </summary>
        private void VisualStyleManager_VisualStyleChanged(object sender, EventArgs e) {
            UpdateVisualStyle();
        }

        /// <summary>
        /// Scrolls the selected row into view when its container exists; does nothing without a
        /// selection or when the row is not generated.
        /// </summary>
        private void EnsureSelectedIsInView() {
            if (SelectedProperty == null)
                return;
            // if the Selected row is scrolled out of view then scroll it back into view when the filter is changed.
            var container = FindContainer(SelectedProperty);
            if (container != null)
                container.BringIntoView();
        }

        /// <summary>
        /// Adjusts the merged dictionaries of the nearest visual style dictionary so that at most
        /// one property grid style dictionary is present and it matches the effective style. Office
        /// 2010 styles with a specific skin color and Visual Studio 2010 each get their own
        /// dictionary; any other style removes an existing one.
        /// </summary>
        protected void UpdateVisualStyle() {
            VisualStylesDictionary parentDictionary;
            var vs = VisualStyleManager.GetEffectiveVisualStyle(this, out parentDictionary);
            // With the default style or no visual styles dictionary in the ancestry there is
            // nothing to adjust.
            if (vs == VisualStyle.Default || parentDictionary == null)
                return; // bail

            // find an existing PropertyGridVisualStyleDictionary in the dependency hierarchy
            var propGridVisualStyle = parentDictionary.MergedDictionaries.OfType<PropertyGridVisualStyleDictionary>().SingleOrDefault();
            // A skin color other than General marks an Office 2010 style; the existing Office 2010
            // dictionary is reused and only its skin color is updated, while one for another style
            // is replaced.
            var office2010SkinColor = VisualStyleManager.GetOffice2010SkinColor(vs);
            if (office2010SkinColor != Office2010SkinColor.General) {
                // Replacing a dictionary of the wrong kind, rather than adding a second one, keeps
                // the merged list at one grid dictionary; SingleOrDefault above would throw if two
                // were present.
                if (propGridVisualStyle != null && !(propGridVisualStyle is PropertyGridOffice2010Style)) {
                    // there's a visual style dictionary but it's not for Office2010, remove it
                    parentDictionary.MergedDictionaries.Remove(propGridVisualStyle);
                    propGridVisualStyle = null;
                }
                if (propGridVisualStyle == null) {
                    // there is no PropertyGridOffice2010Style yet, add it
                    propGridVisualStyle = new PropertyGridOffice2010Style(office2010SkinColor, false);
                    // add it at the end so it comes after the PropertyGridVisualStyleDictionary, that way it overrides
                    // the colors and styles defined in the PropertyGridVisualStyleDictionary
                    parentDictionary.MergedDictionaries.Add(propGridVisualStyle);
                } else
                    ((PropertyGridOffice2010Style)propGridVisualStyle).SkinColor = office2010SkinColor;
            } else if (vs == VisualStyle.VisualStudio2010) {
                if (propGridVisualStyle != null && !(propGridVisualStyle is PropertyGridVS2010Style)) {
                    // there's a visual style dictionary but it's not for VisualStudio2010, remove it
                    parentDictionary.MergedDictionaries.Remove(propGridVisualStyle);
                    propGridVisualStyle = null;
                }
                if (propGridVisualStyle == null) {
                    // there is no PropertyGridVS2010Style yet, add it
                    propGridVisualStyle = new PropertyGridVS2010Style(false);
                    // add it at the end so it comes after the PropertyGridVisualStyleDictionary, that way it overrides
                    // the colors and styles defined in the PropertyGridVisualStyleDictionary
                    parentDictionary.MergedDictionaries.Add(propGridVisualStyle);
                }
            } else if (propGridVisualStyle != null) {
                // Any other style uses the base grid dictionary, so a leftover style-specific
                // dictionary is removed.
                parentDictionary.MergedDictionaries.Remove(propGridVisualStyle);
            }
        }

        /// <summary>
        /// Builds the default row menu with a single Reset item. Its Command binds to ResetCommand
        /// on the menu's DataContext, which the PropertyItemContextMenu change callback binds to
        /// SelectedProperty.
        /// </summary>
        private ContextMenu CreateDefaultPropertyItemContextMenu() {
            var menuItem = new MenuItem { Header = "Reset" };
            var binding = new Binding("ResetCommand");
            menuItem.SetBinding(MenuItem.CommandProperty, binding);
            // The collection initializer adds the item to the menu's existing Items collection
            // instead of assigning a new one.
            return new ContextMenu { Items = { menuItem } };
        }

        #endregion

        #endregion

    }
}
