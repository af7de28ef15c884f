/*
 * Edits one PropertyGridProperty, taken from DataContext, from inside a PropertyGridItem row. It
 * offers typed text through ValueString, a drop-down popup, in-row content placed in a row's host,
 * or a modal dialog window. Value is bound two-way to the property's Value, and ValueString is
 * bound to this editor's Value through the descriptor's string converter; both bindings update
 * only on explicit calls. Edits set the _ValueDirty and _ValueStringDirty flags:
 * CommitPendingChanges pushes text first and then Value, while ClearPendingChanges re-reads both
 * targets. The toggle state drives drop-down, in-row and dialog visibility, and visual states are
 * recomputed from them. OnApplyTemplate must run first, because most handlers do nothing until
 * _IsTemplateApplied is set and _ParentItem is found.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The states named here are the strings that GoToEditorState, GoToEditorModeState and
    /// GoToCommonState pass to VisualStateManager. The Popup and ToggleButton parts are looked up
    /// by name in OnApplyTemplate, and the code checks each one for null before using it.
    /// </summary>
    [TemplateVisualState(GroupName = "EditorStates", Name = "NormalState")]
    [TemplateVisualState(GroupName = "EditorStates", Name = "InRowPinned")]
    [TemplateVisualState(GroupName = "EditorStates", Name = "InRow")]
    [TemplateVisualState(GroupName = "EditorStates", Name = "DroppedDownUnpinned")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "MouseOver")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "ParentSelected")]
    [TemplateVisualState(GroupName = "EditorModeStates", Name = "FullEditBox")]
    [TemplateVisualState(GroupName = "EditorModeStates", Name = "EditBoxWithToggleButton")]
    [TemplateVisualState(GroupName = "EditorModeStates", Name = "FullToggleButton")]
    [TemplateVisualState(GroupName = "EditorStates", Name = "DroppedDown")]
    [TemplatePart(Name = "Popup", Type = typeof(Popup))]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Normal")]
    [TemplateVisualState(GroupName = "EditorStates", Name = "InCategory")]
    [System.ComponentModel.DesignTimeVisible(false)]
    [TemplatePart(Name = "ToggleButton", Type = typeof(ToggleButton))]
    public class PropertyGridEditor : Control
    {
        #region Static
        /// <summary>
        /// Public keys that default editor styles can be registered under. Each key pairs this type
        /// with a fixed name string, so a resource must be keyed with the same type and name to be
        /// found.
        /// </summary>
        public static readonly ComponentResourceKey DefaultValueTypeEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultValueTypeEditorStyleKey");
        public static readonly ComponentResourceKey DefaultEnumEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultEnumEditorStyleKey");
        public static readonly ComponentResourceKey DefaultBooleanEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultBooleanEditorStyleKey");
        public static readonly ComponentResourceKey DefaultSelectorEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultSelectorEditorStyleKey");
        public static readonly ComponentResourceKey DefaultNumericEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultNumericEditorStyleKey");
        public static readonly ComponentResourceKey DefaultStaticMemberEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultStaticMemberEditorStyleKey");
        public static readonly ComponentResourceKey DefaultPrimitiveTypeCollectionEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultPrimitiveTypeCollectionEditorStyleKey");
        public static readonly ComponentResourceKey DefaultDialogWindowEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultDialogWindowEditorStyleKey");
        public static readonly ComponentResourceKey DefaultCollectionEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultCollectionEditorStyleKey");
        public static readonly ComponentResourceKey DefaultBrushEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultBrushEditorStyleKey");
        public static readonly ComponentResourceKey DefaultColorEditorStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DefaultColorEditorStyleKey");

        /// <summary>
        /// Keys for the corner radius, brushes and part styles that the editor's template can
        /// reference through ComponentResourceKey lookups.
        /// </summary>
        public static readonly ComponentResourceKey ButtonCornerRadiusKey = new ComponentResourceKey(typeof(PropertyGridEditor), "ButtonCornerRadiusKey");
        public static readonly ComponentResourceKey TextBoxStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "TextBoxStyleKey");
        public static readonly ComponentResourceKey TextBoxMouseOverBorderBrushKey = new ComponentResourceKey(typeof(PropertyGridEditor), "TextBoxMouseOverBorderBrushKey");
        public static readonly ComponentResourceKey TextBoxFocusedBorderBrushKey = new ComponentResourceKey(typeof(PropertyGridEditor), "TextBoxFocusedBorderBrushKey");
        public static readonly ComponentResourceKey TextBoxBackgroundKey = new ComponentResourceKey(typeof(PropertyGridEditor), "TextBoxBackgroundKey");
        public static readonly ComponentResourceKey ToggleButtonUncheckedGlyphStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "ToggleButtonUncheckedGlyphStyleKey");
        /// <summary>
        /// The name string here differs from the field name and matches the InRowPinned state,
        /// which is shown while the toggle is indeterminate. Resources must be keyed with this
        /// field, not with a key built from the field's name.
        /// </summary>
        public static readonly ComponentResourceKey ToggleButtonIndeterminantGlyphStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "InRowPinnedGlyphStyleKey");
        /// <summary>
        /// The name string here also differs from the field name and matches DroppedDownUnpinned,
        /// the state used while a three-state toggle is checked and the drop-down is open.
        /// </summary>
        public static readonly ComponentResourceKey ToggleButtonCheckedGlyphStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "DroppedDownUnpinnedGlyphStyleKey");
        public static readonly ComponentResourceKey ToggleButtonGlyphBrushKey = new ComponentResourceKey(typeof(PropertyGridEditor), "ToggleButtonGlyphBrushKey");
        public static readonly ComponentResourceKey ToggleButtonStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "ToggleButtonStyleKey");
        public static readonly ComponentResourceKey RepeatButtonStyleKey = new ComponentResourceKey(typeof(PropertyGridEditor), "RepeatButtonStyleKey");

        /// <summary>
        /// Bubbles from the editor whenever the bound property's ValueChanged event fires. The
        /// subscription is made in the DataContextChanged handler in the constructor.
        /// </summary>
        public static readonly RoutedEvent PropertyValueChangedEvent = EventManager.RegisterRoutedEvent(
            "PropertyValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PropertyGridEditor));
        /// <summary>
        /// Raised by CommitPendingChanges just before Value is pushed into the property. If any
        /// handler sets Handled, the commit stops and _ValueDirty stays set, so a later commit
        /// tries again.
        /// </summary>
        public static readonly RoutedEvent PropertyValueChangingEvent = EventManager.RegisterRoutedEvent(
            "PropertyValueChanging", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PropertyGridEditor));

        /// <summary>
        /// Raised after Escape has closed any open popup and ClearPendingChanges has rolled the
        /// edit back.
        /// </summary>
        public static readonly RoutedEvent EditEscapedEvent = EventManager.RegisterRoutedEvent(
            "EditEscaped", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PropertyGridEditor));

        /// <summary>
        /// Read only by GoToEditorModeState, for the DropDownOnly and DropDownAndInRowContent
        /// modes: true selects EditBoxWithToggleButton instead of FullToggleButton.
        /// </summary>
        public static readonly DependencyProperty AlwaysShowInCellTemplateProperty = DependencyProperty.Register(
            "AlwaysShowInCellTemplate", typeof(bool), typeof(PropertyGridEditor),
            new UIPropertyMetadata(false));
        /// <summary>
        /// When this editor has no value of its own at template time, OnApplyTemplate binds it to
        /// the grid's setting or to the descriptor's setting. HandleValueChanged and
        /// HandleValueStringChanged read it to decide whether a change is pushed at once.
        /// </summary>
        public static readonly DependencyProperty CommitOnValueChangedProperty = DependencyProperty.Register(
            "CommitOnValueChanged", typeof(bool), typeof(PropertyGridEditor),
            new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty EnableButtonForReadOnlyProperty = DependencyProperty.Register(
            "EnableButtonForReadOnly", typeof(bool), typeof(PropertyGridEditor),
            new FrameworkPropertyMetadata(false));
        /// <summary>
        /// A Binding's ValidatesOnDataErrors and ValidatesOnExceptions are fixed when the Binding
        /// is built. For that reason the change callback rebuilds both bindings through
        /// SetupValueBinding rather than adjusting them.
        /// </summary>
        public static readonly DependencyProperty ErrorNotificationProperty = DependencyProperty.Register(
            "ErrorNotification", typeof(ValidationErrorNotificationType), typeof(PropertyGridEditor), 
            new PropertyMetadata(ValidationErrorNotificationType.None, 
                (s, e) => ((PropertyGridEditor)s).HandleErrorHandlingChanged()));
        /// <summary>
        /// Reuses ButtonBase's ClickMode property with Press as the default.
        /// OnPreviewMouseLeftButtonDown reads it to decide when the popup's StaysOpen is held true
        /// around a toggle click.
        /// </summary>
        public static readonly DependencyProperty ClickModeProperty = ButtonBase.ClickModeProperty.AddOwner(
            typeof(PropertyGridEditor), new UIPropertyMetadata(ClickMode.Press));
        /// <summary>
        /// OpenDialogWindow creates this type with Activator. If the instance is not a Window,
        /// nothing opens. It is used only when neither DropDownTemplate nor InRowTemplate is set.
        /// </summary>
        public static readonly DependencyProperty DialogWindowTypeProperty = DependencyProperty.Register(
            "DialogWindowType", typeof(Type), typeof(PropertyGridEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty DropDownClosesOnClickProperty = DependencyProperty.Register(
            "DropDownClosesOnClick", typeof(bool), typeof(PropertyGridEditor),
            new PropertyMetadata(false));

        /// <summary>
        /// The toggle is three-state only when both templates are set, so changing either template
        /// re-applies IsThreeState to the toggle part.
        /// </summary>
        public static readonly DependencyProperty DropDownTemplateProperty = DependencyProperty.Register(
            "DropDownTemplate", typeof(ControlTemplate), typeof(PropertyGridEditor),
            new PropertyMetadata(null, (s, e) => ((PropertyGridEditor)s).SetToggleButtonIsThreeState()));

        public static readonly DependencyProperty InCellTemplateProperty = DependencyProperty.Register(
            "InCellTemplate", typeof(ControlTemplate), typeof(PropertyGridEditor),
            new PropertyMetadata(null));

        /// <summary>
        /// Same three-state recomputation as DropDownTemplate, because ToggleButtonIsThreeState
        /// depends on both templates.
        /// </summary>
        public static readonly DependencyProperty InRowTemplateProperty = DependencyProperty.Register(
            "InRowTemplate", typeof(ControlTemplate), typeof(PropertyGridEditor),
            new PropertyMetadata(null, (s, e) => ((PropertyGridEditor)s).SetToggleButtonIsThreeState()));
        /// <summary>
        /// CategoryEnd takes effect only while the parent grid's ShowCategories is true. In that
        /// case the in-row content goes into the last item of the category instead of this row.
        /// </summary>
        public static readonly DependencyProperty InRowRelativePositionProperty = DependencyProperty.Register(
            "InRowRelativePosition", typeof(InRowContentRelativePosition), typeof(PropertyGridEditor),
            new PropertyMetadata(InRowContentRelativePosition.BelowProperty));

        /// <summary>
        /// Setting this to true opens the dialog modally from inside the change callback.
        /// OpenDialogWindow resets it to false later through the dispatcher.
        /// </summary>
        public static readonly DependencyProperty IsDialogWindowOpenProperty = DependencyProperty.Register(
            "IsDialogWindowOpen", typeof(bool), typeof(PropertyGridEditor),
            new PropertyMetadata(false, (s, e) => ((PropertyGridEditor)s).HandleIsDialogWindowOpenChanged((bool)e.NewValue)));

        /// <summary>
        /// Defaults to true. It decides whether the ValueString binding is two-way, whether typed
        /// text is tracked at all, and whether GetEditorMode picks a StringEdit variant or a
        /// content-only variant.
        /// </summary>
        public static readonly DependencyProperty IsInCellEditingEnabledProperty = DependencyProperty.Register(
            "IsInCellEditingEnabled", typeof(bool), typeof(PropertyGridEditor),
            new PropertyMetadata(true));
        /// <summary>
        /// The field is private but the CLR wrapper is public. The change callback unchecks a
        /// checked toggle when the drop-down closes.
        /// </summary>
        private static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
            "IsDropDownOpen", typeof(bool), typeof(PropertyGridEditor),
            new PropertyMetadata(false, (s, e) => ((PropertyGridEditor)s).HandleIsDropDownOpenChanged((bool)e.NewValue)));
        /// <summary>
        /// The change callback fills or clears the in-row host through SetupInRowContent. It then
        /// brings ToggleButtonIsChecked in line with the new visibility.
        /// </summary>
        public static readonly DependencyProperty IsInRowContentVisibleProperty = DependencyProperty.Register(
            "IsInRowContentVisible", typeof(bool), typeof(PropertyGridEditor),
            new PropertyMetadata(false, (s, e) => ((PropertyGridEditor)s).HandleIsInRowContentVisibleChanged((bool)e.NewValue)));
        /// <summary>
        /// Used by Value's coercion callback to refuse new values while the editor still holds the
        /// property's own value.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            "IsReadOnly", typeof(bool), typeof(PropertyGridEditor),
            new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Nullable on purpose. Null pins the in-row content, false hides everything, and true
        /// opens the drop-down, the in-row content or the dialog, depending on which templates or
        /// dialog type are set.
        /// </summary>
        public static readonly DependencyProperty ToggleButtonIsCheckedProperty = DependencyProperty.Register(
            "ToggleButtonIsChecked", typeof(bool?), typeof(PropertyGridEditor),
            new UIPropertyMetadata(false, (s, e) => ((PropertyGridEditor)s).HandleToggleButtonIsCheckedChanged((bool?)e.NewValue)));
        public static readonly DependencyProperty ToggleButtonVisibilityProperty = DependencyProperty.Register(
            "ToggleButtonVisibility", typeof(Visibility), typeof(PropertyGridEditor),
            new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// The change callback marks Value dirty and may commit at once. The coercion callback
        /// below guards read-only editors.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(PropertyGridEditor),
            new PropertyMetadata(null, (s, e) => ((PropertyGridEditor)s).HandleValueChanged(e.OldValue, e.NewValue),
                (s, v) =>
                {
                    PropertyGridEditor editor = (PropertyGridEditor)s;
                    // While read-only, a proposal is rejected as long as the current Value still
                    // equals the property's Value. For example, with Value 5, property 5 and a
                    // proposed 7, Value stays 5. Once the two differ, proposals pass through
                    // unchanged.
                    if (editor.IsReadOnly && object.Equals(editor.Value, editor.Property.Value))
                        return editor.Value;
                    return v;
                }));
        /// <summary>
        /// Coercion goes through CoerceValueString, which holds the current text while
        /// HandleValueStringChanged is pushing that text to the source.
        /// </summary>
        public static readonly DependencyProperty ValueStringProperty = DependencyProperty.Register(
            "ValueString", typeof(string), typeof(PropertyGridEditor), new PropertyMetadata(null,
                (s, e) => ((PropertyGridEditor)s).HandleValueStringChanged((string)e.OldValue, (string)e.NewValue),
                (s, v) => ((PropertyGridEditor)s).CoerceValueString((string)v)));

        static PropertyGridEditor()
        {
            // Points the default style lookup at this type, so a theme style keyed on
            // PropertyGridEditor is applied.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGridEditor), new FrameworkPropertyMetadata(typeof(PropertyGridEditor)));
        }
        #endregion

        #region Private Members

        /// <summary>
        /// The row containing this editor, found in OnApplyTemplate. Many methods dereference it
        /// without a null check once the template has been applied.
        /// </summary>
        private PropertyGridItem _ParentItem;
        /// <summary>
        /// Set when Value changes after load. Cleared by a successful commit, by
        /// ClearPendingChanges, or just before the Value push in CommitPendingChanges.
        /// </summary>
        private bool _ValueDirty;
        /// <summary>
        /// Set when typed text differs from the converted Value. CommitPendingChanges and
        /// UpdateValueStringSource clear it once the text has been pushed.
        /// </summary>
        private bool _ValueStringDirty;

        #endregion

        #region Constructor

        public PropertyGridEditor()
        {
            // Subscribes to the new property's ValueChanged and unsubscribes from the old one. The
            // separately created EventHandler delegates compare equal by target and method, so the
            // removal matches the earlier addition.
            DataContextChanged += (s, e) =>
            {
                    PropertyGridProperty old = e.NewValue as PropertyGridProperty;
                    if (old != null)
                        old.ValueChanged += new EventHandler(HandlePropertyValueChanged);
                    old = e.OldValue as PropertyGridProperty;
                    if (old != null)
                        old.ValueChanged -= new EventHandler(HandlePropertyValueChanged);
            };
             
            // Deferred to ApplicationIdle so EnsureInRowContent runs after pending layout and
            // input work, when the template and the parent row are in place.
            Loaded += (a, b) =>
                {
                    Dispatcher.BeginInvoke(new Action(EnsureInRowContent), DispatcherPriority.ApplicationIdle);
                };
            // Receives the Validation.Error events that the bindings raise because
            // NotifyOnValidationError is true. Among other things, the handler mirrors the error
            // state onto the property.
            AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(HandleValidationErrorEvent));
        }

        #endregion

        #region Public Events

        /// <summary>Occurs when the value has been changed.</summary>
        public event RoutedEventHandler PropertyValueChanged
        {
            add { AddHandler(PropertyValueChangedEvent, value); }
            remove { RemoveHandler(PropertyValueChangedEvent, value); }
        }

        /// <summary>Occurs after the value has changed but just prior to committing the value into the Property value.</summary>
        public event RoutedEventHandler PropertyValueChanging
        {
            add { AddHandler(PropertyValueChangingEvent, value); }
            remove { RemoveHandler(PropertyValueChangingEvent, value); }
        }

        /// <summary>Occurs when the escape key is pressed and the edit value has been rolled back to the original value.</summary>
        public event RoutedEventHandler EditEscaped
        {
            add { AddHandler(EditEscapedEvent, value); }
            remove { RemoveHandler(EditEscapedEvent, value); }
        }

        #endregion

        #region Public Properties

        /// <summary>Gets reference to underlying property.</summary>
        public PropertyGridProperty Property
        {
            // Null whenever DataContext is not a PropertyGridProperty. Several members dereference
            // it without checking.
            get { return (DataContext as PropertyGridProperty); }
        }

        public bool AlwaysShowInCellTemplate
        {
            get { return (bool)GetValue(AlwaysShowInCellTemplateProperty); }
            // SetCurrentValue changes the effective value without replacing a binding or style
            // setter. The wrappers that call SetValue instead replace either of those with a local
            // value.
            set { SetCurrentValue(AlwaysShowInCellTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether property should be committed into the underlying property 
        /// whenever value changes and the value was changed by the user. Default value is
        /// false which means that value is committed once editing process is over for the
        /// editor. This property can be also set at the PropertyGrid level as it is equivalent
        /// of PropertyGrid.CommitOnValueChanged property. Note that when GetError from INotifyDataError
        /// or IDataErrorInfo returns some error value binding is not updated so value is not committed
        /// until error is removed.
        /// </summary>
        public bool CommitOnValueChanged
        {
            get { return (bool)GetValue(CommitOnValueChangedProperty); }
            set { SetCurrentValue(CommitOnValueChangedProperty, value); }
        }

        /// <summary>Gets or sets whether in-cell button is enabled for in-cell edit box that is not in edit mode because
        /// focus has not been placed on it yet. Typically this property is used when you want edit box to be active
        /// and allow value picking with button when value is not in edit mode.</summary>
        public bool EnableButtonForReadOnly
        {
            get { return (bool)GetValue(EnableButtonForReadOnlyProperty); }
            set { SetValue(EnableButtonForReadOnlyProperty, value); }
        }

        public ValidationErrorNotificationType ErrorNotification
        {
            get { return (ValidationErrorNotificationType)GetValue(ErrorNotificationProperty); }
            set { SetCurrentValue(ErrorNotificationProperty, value); }
        }

        public ClickMode ClickMode
        {
            get { return (ClickMode)GetValue(ClickModeProperty); }
            set { SetCurrentValue(ClickModeProperty, value); }
        }
        public Type DialogWindowType
        {
            get { return (Type)GetValue(DialogWindowTypeProperty); }
            set { SetValue(DialogWindowTypeProperty, value); }
        }

        public bool DropDownClosesOnClick
        {
            get { return (bool)GetValue(DropDownClosesOnClickProperty); }
            set { SetCurrentValue(DropDownClosesOnClickProperty, value); }
        }

        public ControlTemplate DropDownTemplate
        {
            get { return (ControlTemplate)GetValue(DropDownTemplateProperty); }
            set { SetCurrentValue(DropDownTemplateProperty, value); }
        }

        public ControlTemplate InCellTemplate
        {
            get { return (ControlTemplate)GetValue(InCellTemplateProperty); }
            set { SetCurrentValue(InCellTemplateProperty, value); }
        }

        public ControlTemplate InRowTemplate
        {
            get { return (ControlTemplate)GetValue(InRowTemplateProperty); }
            set { SetCurrentValue(InRowTemplateProperty, value); }
        }

        public InRowContentRelativePosition InRowRelativePosition
        {
            get { return (InRowContentRelativePosition)GetValue(InRowRelativePositionProperty); }
            set { SetCurrentValue(InRowRelativePositionProperty, value); }
        }

        public bool IsDialogWindowOpen
        {
            get { return (bool)GetValue(IsDialogWindowOpenProperty); }
            set { SetValue(IsDialogWindowOpenProperty, value); }
        }

        public bool IsInCellEditingEnabled
        {
            get { return (bool)GetValue(IsInCellEditingEnabledProperty); }
            set { SetCurrentValue(IsInCellEditingEnabledProperty, value); }
        }

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        public bool IsInRowContentVisible
        {
            get { return (bool)GetValue(IsInRowContentVisibleProperty); }
            set { SetCurrentValue(IsInRowContentVisibleProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public bool? ToggleButtonIsChecked
        {
            get { return (bool?)GetValue(ToggleButtonIsCheckedProperty); }
            set { SetCurrentValue(ToggleButtonIsCheckedProperty, value); }
        }

        public Visibility ToggleButtonVisibility
        {
            get { return (Visibility)GetValue(ToggleButtonVisibilityProperty); }
            set { SetCurrentValue(ToggleButtonVisibilityProperty, value); }
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetCurrentValue(ValueProperty, value); }
        }

        public string ValueString
        {
            get { return (string)GetValue(ValueStringProperty); }
            set { SetCurrentValue(ValueStringProperty, value); }
        }
        #endregion

        #region Protected Methods

        /// <summary>Called when visual template has been applied.</summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Set before the handlers and state calls below, because each of them returns early
            // while this flag is false.
            _IsTemplateApplied = true;
            // Assumes the editor sits inside a PropertyGridItem; the subscriptions that follow
            // dereference the result directly.
            _ParentItem = this.GetVisualParent<PropertyGridItem>();
            _ParentItem.Selected += new RoutedEventHandler(HandleParentIsSelectedChanaged);
            _ParentItem.Unselected += new RoutedEventHandler(HandleParentIsSelectedChanaged);

            // Both parts are optional. Later code checks _ToggleButton and _Popup for null before
            // touching them.
            _ToggleButton = this.GetTemplateChild("ToggleButton") as ToggleButton;
            _Popup = this.GetTemplateChild("Popup") as Popup;
            if (_Popup != null)
            {
                // Only a template that declares Custom placement gets PlacePopup, which
                // right-aligns the popup under the editor.
                if (_Popup.Placement == PlacementMode.Custom)
                    _Popup.CustomPopupPlacementCallback = new CustomPopupPlacementCallback(PlacePopup);
                _Popup.Opened += (a, b) =>
                {
                    // Deferred to ContextIdle so the popup content exists before focus moves into
                    // it. StaysOpen is held true while the focus moves and restored only if it was
                    // false, so the focus change itself does not close the popup.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FrameworkElement popupContent = _Popup.Child as FrameworkElement;
                        if (popupContent != null && !popupContent.IsKeyboardFocusWithin)
                        {
                            UIElement nextElement = popupContent.PredictFocus(FocusNavigationDirection.Down) as UIElement;
                            if (nextElement != null)
                            {
                                bool old = _Popup.StaysOpen;
                                _Popup.StaysOpen = true;
                                nextElement.Focus();
                                if (!old)
                                    _Popup.StaysOpen = false;
                            }
                        }
                    }), DispatcherPriority.ContextIdle);
                    // Subscribed only while the popup is open, so a vertical scroll of the grid
                    // closes it. The Closed handler removes it with an equal delegate.
                    _ParentItem.ParentPropertyGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(HandleParentGridScrollChanged));
                    GoToEditorState();
                };
                _Popup.Closed += (a, b) =>
                {
                    _ParentItem.ParentPropertyGrid.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(HandleParentGridScrollChanged));
                    GoToEditorState();
                    // Returns keyboard focus to the row once the popup has closed.
                    _ParentItem.Focus();
                };
            }
            

            // Now actual property binding on the ValueProperty
            SetupValueBinding();

            // Sets the initial visual states in all three groups, then pushes the three-state flag
            // now that the toggle part is known.
            GoToCommonState();
            GoToEditorModeState();
            GoToEditorState();
            SetToggleButtonIsThreeState();

            // Re-evaluates the common state so that disabling the control selects the Disabled
            // state.
            IsEnabledChanged += (a, b) => GoToCommonState();
            // The grid-level setting wins over the descriptor's setting when the grid has a value
            // of its own. Otherwise the binding path is resolved against DataContext, which is the
            // property.
            if (CommitOnValueChangedProperty.IsUnsetValue(this))
            {
                if (!PropertyGrid.CommitOnValueChangedProperty.IsUnsetValue(_ParentItem.ParentPropertyGrid))
                    this.Bind(CommitOnValueChangedProperty, _ParentItem.ParentPropertyGrid, "CommitOnValueChanged");
                else
                {
                    Binding ba = new Binding("EditorDescriptor.CommitOnValueChanged");
                    this.SetBinding(CommitOnValueChangedProperty, ba);
                }
            }
        }

        /// <summary>Occurs when the key is pressed.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter closes any open popup, commits both pending values and leaves edit mode by
            // moving focus away from the editor.
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if (_Popup != null && _Popup.IsOpen)
                    _Popup.SetCurrentValue(Popup.IsOpenProperty, false);
                CommitPendingChanges();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape closes any open popup, rolls back pending text and value, and then raises
                // EditEscaped.
                if (_Popup != null && _Popup.IsOpen)
                    _Popup.SetCurrentValue(Popup.IsOpenProperty, false);
                ClearPendingChanges();                
                OnEditEscaped();
                e.Handled = true;

            }
            else if (e.Key == Key.Tab)
            {
                // Tab is always marked handled, and focus moves to the previous or next row
                // instead. The grid's AlwaysTabIntoEditor is passed on to decide where focus
                // lands.
                e.Handled = true;
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                    _ParentItem.FocusPrevious(_ParentItem.ParentPropertyGrid.AlwaysTabIntoEditor);
                else
                    _ParentItem.FocusNext(_ParentItem.ParentPropertyGrid.AlwaysTabIntoEditor);
            }
            return;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            GoToCommonState();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            GoToCommonState();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Focusing the editor selects its row, which fires the row's Selected handler and may
            // show in-row content.
            if (!_ParentItem.IsSelected)
                _ParentItem.IsSelected = true;
            if (Property.EditorDescriptor == null) return;
            // Swaps the null placeholder text for null so the user starts from an empty box.
            // HandleValueStringChanged ignores exactly this placeholder-to-empty change, so it
            // does not count as an edit.
            if (ValueString == Property.EditorDescriptor.NullValueDisplayString)
                ValueString = null;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // If focus moved to another element still within this editor, edit mode continues.
            // Only while the drop-down is open is dirty text pushed, without leaving edit mode, so
            // the drop-down works on the parsed value.
            if (e.Handled) return;
            if (IsKeyboardFocusWithin)
            {
                // Commit pending ValueStringProperty change while the drop-down is open
                if (IsDropDownOpen)
                {
                    if (_ValueStringDirty)
                        CommitPendingChanges(false);
                }
                return;
            }
            // Deferred until focus has settled. The work then either rolls back, when
            // ClearPendingChanges asked for that on its way out, or commits whatever is pending.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_ClearPendingChangesOnLostFocus)
                    ClearPendingChanges();
                else
                    CommitPendingChanges();
            }), DispatcherPriority.ApplicationIdle);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            // Acts only on presses that land inside the toggle part, and only when both parts
            // exist.
            if (_ToggleButton == null || _Popup == null) return;
            if (!_ToggleButton.IsPointWithin(e.GetPosition(_ToggleButton))) return;
            switch (ClickMode)
            {
                case ClickMode.Press:
                    // In Press mode the popup opens on mouse down. StaysOpen is held true until
                    // the button is released so that the same click's release does not close it.
                    if (_Popup.StaysOpen)
                        return;
                    _Popup.StaysOpen = true;
                    AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(HandleButtonUpToResetPopupStaysOpen));
                    break;
                case ClickMode.Release:
                    // In Release mode this applies only when the popup is already open. StaysOpen
                    // is held true so the press does not close it before the release toggles it.
                    // handledEventsToo is passed so the reset still runs if the button handles the
                    // mouse-up.
                    if (!_Popup.IsOpen || _Popup.StaysOpen)
                        return;
                    _Popup.StaysOpen = true;
                    AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(HandleButtonUpToResetPopupStaysOpen), true);
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Commits any pending changes to the edited property. This method is used by editors when changing
        /// the underlying edited item.
        /// </summary>
        public void CommitPendingChanges()
        {
            // The public overload always leaves edit mode after committing.
            CommitPendingChanges(true);
        }
        /// <summary>
        /// Commits any pending changes to the edited property. This method is used by editors when changing
        /// the underlying edited item.
        /// </summary>
        private void CommitPendingChanges(bool exitEditMode)
        {
            #region ValueString Updates
            // User typed in the edit portion in the column, commit it
            BindingExpression be = GetBindingExpression(ValueStringProperty);
            // Text is handled before Value because pushing ValueString writes this editor's Value.
            // That write runs HandleValueChanged and sets _ValueDirty, so the Value section below
            // sees it. For example, typing "12" into an Int32 editor converts back to 12, sets
            // Value, and then pushes 12 into the property.
            if (be != null)
            {
                // A binding already in error blocks the whole commit, so invalid text stays in the
                // box and neither value is pushed.
                if (be.HasError)
                {
                    // Can't commit with error state
                    return;
                }
                // With no typed change, UpdateTarget re-reads the text from Value. This restores
                // the display, for example after the focus handler cleared the null placeholder.
                if (_ValueStringDirty)
                    be.UpdateSource();
                else
                    be.UpdateTarget();
                _ValueStringDirty = false;
                // If the pushed text failed validation or conversion, the Value push is skipped.
                if (be.HasError)
                {
                    return;
                }
            }
            #endregion

            #region Value Updates
            if (_ValueDirty)
            {
                // A handler that sets Handled cancels the commit and keeps _ValueDirty set.
                if (FirePropertyValueChanging())
                    return;
                _ValueDirty = false;
                BindingExpression be2 = GetBindingExpression(ValueProperty);
                if (be2 != null)
                {
                    be2.UpdateSource();
                    // If validating the property value produces an error, focus stays in the
                    // editor so the user can correct it.
                    if (be2.HasError)
                        exitEditMode = false;
                }
            }
            #endregion

            // Edit mode ends by moving focus to the row. If focus is still inside afterwards, for
            // example because the row did not take it, focus moves to the grid.
            if (exitEditMode && IsKeyboardFocusWithin)
            {
                Keyboard.Focus(_ParentItem);
                if (IsKeyboardFocusWithin)
                {
                    Keyboard.Focus(_ParentItem.ParentPropertyGrid);
                }
            }
        }

        /// <summary>
        /// Tells the deferred lost-focus work to roll back instead of commit. ClearPendingChanges
        /// resets it on entry and sets it only on its non-dirty path.
        /// </summary>
        private bool _ClearPendingChangesOnLostFocus;
        /// <summary>
        /// Clears any pending changes to value or value string.
        /// </summary>
        public void ClearPendingChanges()
        {
            _ClearPendingChangesOnLostFocus = false;
            // Rolls back by re-reading Value from the property and then the text from Value, after
            // clearing both flags so the re-read is not treated as a pending edit.
            if (_ValueDirty || _ValueStringDirty)
            {
                _ValueDirty = false;
                _ValueStringDirty = false;
                BindingExpression be = GetBindingExpression(ValueProperty);
                if (be != null)
                    be.UpdateTarget();
                be = GetBindingExpression(ValueStringProperty);
                if (be != null)
                    be.UpdateTarget();
                if (IsKeyboardFocusWithin)
                    Keyboard.Focus(_ParentItem);
            }
            else
            {
                // With nothing dirty, leaving edit mode still triggers OnLostKeyboardFocus, which
                // would otherwise commit. The flag makes that deferred work call back into
                // ClearPendingChanges instead.
                if (IsKeyboardFocusWithin)
                {
                    _ClearPendingChangesOnLostFocus = true;
                    Keyboard.Focus(_ParentItem);
                    if (IsKeyboardFocusWithin)
                    {
                        Keyboard.Focus(_ParentItem.ParentPropertyGrid);
                    }
                }
            }
        }

        #endregion

        #region Internal Implementation

        /// <summary>Occurs when property value has changed.</summary>
        protected virtual void OnPropertyValueChanged()
        {
            RaiseEvent(new RoutedEventArgs(PropertyValueChangedEvent, this));
        }

        /// <summary>Called when value change has been rolled back because escape key has been pressed.</summary>
        protected virtual void OnEditEscaped()
        {
            RaiseEvent(new RoutedEventArgs(EditEscapedEvent, this));
        }

        /// <summary>
        /// Overrides receive the args built by FirePropertyValueChanging. They must call the base
        /// to raise the event, and setting Handled cancels the commit.
        /// </summary>
        protected virtual void OnPropertyValueChanging(RoutedEventArgs args)
        {
            RaiseEvent(args);
        }

        private CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
        {
            // Right-aligns the popup with the editor and puts its top at the editor's bottom. For
            // a 200-wide popup under a 120 by 20 editor, the offset is (-80, 20).
            CustomPopupPlacement placement1 =
                new CustomPopupPlacement(
                    new Point(-(popupSize.Width - targetSize.Width), (targetSize.Height)),
                        PopupPrimaryAxis.None);

            return new CustomPopupPlacement[] { placement1 };
        }

        private void HandleParentGridScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only vertical scrolls close the popup. Scrolls whose source has a PropertyGridEditor
            // visual ancestor are ignored, such as a list scrolling inside editor content.
            if (_Popup != null && _Popup.IsOpen && e.VerticalChange != 0)
            {
                if (((DependencyObject)e.OriginalSource).GetVisualParent<PropertyGridEditor>() == null)
                    _Popup.SetCurrentValue(Popup.IsOpenProperty, false);
            }
        }

        void HandleButtonUpToResetPopupStaysOpen(object sender, MouseButtonEventArgs e)
        {
            // A one-shot handler: it removes itself and releases StaysOpen after the mouse-up that
            // follows a toggle press.
            RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(HandleButtonUpToResetPopupStaysOpen));
            _Popup.StaysOpen = false;
        }

        private void HandleParentIsSelectedChanaged(object sender, RoutedEventArgs e)
        {
            if (!_IsTemplateApplied) return;
            GoToCommonState();
            // Only the modes where in-row or category content is the editing surface follow row
            // selection. In other modes that content is shown or hidden through the toggle.
            if (_ParentItem.IsSelected)
            {
                switch (GetEditorMode())
                {
                    case EditorMode.InRowContentOnly:
                    case EditorMode.InCategoryContentOnly:
                    case EditorMode.StringEditWithInCategoryContent:
                        IsInRowContentVisible = true;
                        break;
                }
            }
            else
            {
                switch (GetEditorMode())
                {
                    case EditorMode.InRowContentOnly:
                    case EditorMode.InCategoryContentOnly:
                    case EditorMode.StringEditWithInCategoryContent:
                        IsInRowContentVisible = false;
                        break;
                }
            }
        }

        private void HandleIsInRowContentVisibleChanged(bool newIsVisible)
        {
            SetupInRowContent(newIsVisible);
            // In three-state mode, visible content pins the toggle at null. Hiding it resets only
            // a null toggle to false, so a checked toggle for an open drop-down is left alone.
            if (this.ToggleButtonIsThreeState)
            {
                // It needs to be the clicking control that sets toggleButton state, through user action
                // otherwise we should set the stage.
                if (newIsVisible == true)
                    ToggleButtonIsChecked = null;
                else if (ToggleButtonIsChecked.HasValue == false)
                    ToggleButtonIsChecked = false;
            }
            else
            {
                // In two-state mode the toggle mirrors visibility. Setting it re-enters
                // HandleToggleButtonIsCheckedChanged, which asks for the same visibility again, so
                // the change callback does not fire a second time.
                if (newIsVisible == true)
                    ToggleButtonIsChecked = true;
                else if (ToggleButtonIsChecked == true)
                    ToggleButtonIsChecked = false;
            }
        }
        private void HandleToggleButtonIsCheckedChanged(bool? isChecked)
        {
            if (!_IsTemplateApplied) return;
            // Null pins the in-row content and closes the drop-down. False closes both.
            if (!isChecked.HasValue)
            {
                IsDropDownOpen = false;
                IsInRowContentVisible = true;
            }
            else if (isChecked == false)
            {
                IsDropDownOpen = false;
                IsInRowContentVisible = false;
            }
            else
            {
                // When a drop-down template exists, dirty text is pushed first so the drop-down
                // opens on the parsed value. Text in error is not pushed. The drop-down then
                // replaces any in-row content.
                if (DropDownTemplate != null)
                {
                    if (_ValueStringDirty)
                        UpdateValueStringSource(false);
                    IsDropDownOpen = true;
                    IsInRowContentVisible = false;
                }
                // Without a drop-down template, true shows the in-row content. With no templates
                // at all, true opens the dialog if a dialog type is set.
                if (InRowTemplate != null && DropDownTemplate == null)
                    IsInRowContentVisible = true;
                else if (InRowTemplate == null && DropDownTemplate == null && DialogWindowType != null)
                    IsDialogWindowOpen = true;
            }
        }

        private void EnsureInRowContent()
        {
            // Runs once at load, at idle priority. It first replays a checked or pinned toggle so
            // the matching content appears.
            if (InRowTemplate == null || _ParentItem == null) return;
            if (ToggleButtonIsChecked == true || ToggleButtonIsChecked == null)
                HandleToggleButtonIsCheckedChanged(ToggleButtonIsChecked);
            bool isSelected = _ParentItem.IsSelected;
            bool show = IsInRowContentVisible;
            // A selected row also shows content when it belongs at the category end, or when there
            // is no drop-down and no in-cell editing, so the in-row content is the only editing
            // surface.
            if (!show && isSelected)
                show = (InRowRelativePosition == InRowContentRelativePosition.CategoryEnd && _ParentItem.ParentPropertyGrid.ShowCategories) ||
                    (DropDownTemplate == null && !IsInCellEditingEnabled);
            if (show == true)
                SetupInRowContent(true);
        }
        /// <summary>
        /// The host currently filled by this editor. It can be this row's host or the host of the
        /// last row in the category.
        /// </summary>
        private ContentControl _InRowContentControlHost;
        private void SetupInRowContent(bool show)
        {
            if (!_IsTemplateApplied || _ParentItem == null) return;
            // If the visibility property disagrees with the request, only the property is set. Its
            // callback calls back here with the same value, so the real work runs once with
            // consistent state.
            if (IsInRowContentVisible != show)
            {
                IsInRowContentVisible = show;
                return;
            }
            PropertyGridItem pgi = null;
            if (show)
            {
                // Category-end placement uses the last item in this row's category; otherwise this
                // row's own host is used.
                if (InRowRelativePosition == InRowContentRelativePosition.CategoryEnd && _ParentItem.ParentPropertyGrid.ShowCategories)
                    pgi = _ParentItem.ParentPropertyGrid.GetLastItemInCategory(_ParentItem);
                else
                    pgi = _ParentItem;
            }

            ContentControl oldHost = _InRowContentControlHost;
            _InRowContentControlHost = pgi == null ? null : pgi.InRowEditControlHost;
            // The old host is emptied only when hiding or when the target host changes. Its
            // template and content binding are cleared and it collapses.
            if (oldHost != null)
            {
                // If we clear content because nothing is shown or because new host has different template
                // then clear old host
                if (show == false || oldHost != _InRowContentControlHost)
                {
                    oldHost.ClearValue(ContentControl.ContentProperty);
                    oldHost.ClearValue(Control.TemplateProperty);
                    oldHost.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            if (_InRowContentControlHost != null)
            {
                // The content is bound two-way to Value, so edits made in the in-row content reach
                // HandleValueChanged. Because in-row content is visible, they are committed at
                // once when they differ from the property.
                _InRowContentControlHost.Template = InRowTemplate;
                _InRowContentControlHost.Bind(ContentControl.ContentProperty, this, ValueProperty, BindingMode.TwoWay);
                _InRowContentControlHost.Visibility = System.Windows.Visibility.Visible;
                // This handler is attached at most once per host. Mouse-downs
                // inside in-row content are marked handled so the row doesn't react to them.
                _InRowContentControlHost.MouseDown -= HandleInRowHostMouseDown;
                _InRowContentControlHost.MouseDown += HandleInRowHostMouseDown;
            }
            GoToEditorState();
        }

        private static void HandleInRowHostMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void SetToggleButtonIsThreeState()
        {
            if (_ToggleButton != null)
                _ToggleButton.IsThreeState = ToggleButtonIsThreeState;
        }
        /// <summary>
        /// Three states only when both templates exist: null pins the in-row content and true opens
        /// the drop-down.
        /// </summary>
        private bool ToggleButtonIsThreeState
        {
            get { return (DropDownTemplate != null && InRowTemplate != null); }
        }

        /// <summary>
        /// Each value names a combination of in-cell text editing, drop-down, in-row content,
        /// category-end content and dialog window.
        /// </summary>
        private enum EditorMode
        {
            ReadOnly,
            StringEdit,
            StringEditWithDropDown,
            StringEditWithInRowContent,
            StringEditWithDropDownAndInRowContent,
            StringEditWithInCategoryContent,
            DropDownOnly,
            InRowContentOnly,
            DropDownAndInRowContent,
            InCategoryContentOnly,
            DialogWindowOnly
        }

        /// <summary>Determines the editor mode based on its attributes.</summary>
        private EditorMode GetEditorMode()
        {
            EditorMode pe;
            if (InRowTemplate != null && InRowRelativePosition == InRowContentRelativePosition.CategoryEnd && _ParentItem.ParentPropertyGrid.ShowCategories)
                pe = IsInCellEditingEnabled ? EditorMode.StringEditWithInCategoryContent : EditorMode.InCategoryContentOnly;
            else if (InRowTemplate != null && DropDownTemplate == null)
                pe = IsInCellEditingEnabled ? EditorMode.StringEditWithInRowContent : EditorMode.InRowContentOnly;
            else if (DropDownTemplate != null && InRowTemplate == null)
                pe = IsInCellEditingEnabled ? EditorMode.StringEditWithDropDown : EditorMode.DropDownOnly;
            else if (DropDownTemplate != null && InRowTemplate != null)
                pe = IsInCellEditingEnabled ? EditorMode.StringEditWithDropDownAndInRowContent : EditorMode.DropDownAndInRowContent;
            else if (DialogWindowType != null)
                pe = EditorMode.DialogWindowOnly;
            else
                pe = IsInCellEditingEnabled ? EditorMode.StringEdit : EditorMode.ReadOnly;
            return pe;
        }
        private void GoToEditorModeState()
        {
            // The local variable holds a state name from the EditorModeStates group, not a group
            // name.
            if (!_IsTemplateApplied) return;
            string groupName;
            EditorMode editMode = GetEditorMode();
            switch (editMode)
            {
                case EditorMode.ReadOnly:
                case EditorMode.StringEdit:
                    groupName = "FullEditBox";
                    break;
                case EditorMode.StringEditWithDropDown:
                    groupName = "EditBoxWithToggleButton";
                    break;
                case EditorMode.StringEditWithInRowContent:
                    groupName = "EditBoxWithToggleButton";
                    break;
                case EditorMode.StringEditWithDropDownAndInRowContent:
                    groupName = "EditBoxWithToggleButton";
                    break;
                case EditorMode.StringEditWithInCategoryContent:
                    groupName = "FullEditBox";
                    break;
                case EditorMode.DropDownOnly:
                    groupName = AlwaysShowInCellTemplate ? "EditBoxWithToggleButton" : "FullToggleButton"; 
                    break;
                case EditorMode.InRowContentOnly:
                    groupName = "FullEditBox";
                    break;
                case EditorMode.DropDownAndInRowContent:
                    groupName = AlwaysShowInCellTemplate ? "EditBoxWithToggleButton" : "FullToggleButton";
                    break;
                case EditorMode.InCategoryContentOnly:
                    groupName = "FullEditBox";
                    break;
                case EditorMode.DialogWindowOnly:
                    groupName = "EditBoxWithToggleButton";
                    break;
                default:
                    groupName = "FullEditBox";
                    break;
            }
            VisualStateManager.GoToState(this, groupName, true);
        }

        private enum EditorState
        {
            NormalState,
            DroppedDownUnpinned,
            DroppedDown,
            InCategory,
            InRowPinned,
            InRow
        }
        private EditorState GetEditorState()
        {
            EditorState state = EditorState.NormalState;
            // An open drop-down outranks in-row visibility. DroppedDownUnpinned is used when the
            // toggle can also pin in-row content.
            if (IsDropDownOpen)
                state = ToggleButtonIsThreeState ? EditorState.DroppedDownUnpinned : EditorState.DroppedDown;
            else if (IsInRowContentVisible)
            {
                // Pinned covers a null toggle and in-cell editing. Plain InRow is left for a
                // checked two-state toggle without in-cell editing.
                if (InRowRelativePosition == InRowContentRelativePosition.CategoryEnd && _ParentItem.ParentPropertyGrid.ShowCategories)
                    state = EditorState.InCategory;
                else if (ToggleButtonIsChecked == null || IsInCellEditingEnabled == true)
                    state = EditorState.InRowPinned;
                else
                    state = EditorState.InRow;
            }
            return state;
        }
        private void GoToEditorState()
        {
            if (!_IsTemplateApplied) return;
            VisualStateManager.GoToState(this, GetEditorState().ToString(), true);
        }

        private void GoToCommonState()
        {
            // Priority is Disabled, then ParentSelected, then MouseOver, then Normal, so a
            // selected row keeps its look under the mouse.
            if (!_IsTemplateApplied) return;
            string state;
            if (!IsEnabled)
                state = "Disabled";
            else if (_ParentItem.IsSelected)
                state = "ParentSelected";
            else if (IsMouseOver)
                state = "MouseOver";
            else
                state = "Normal";
            VisualStateManager.GoToState(this, state, true);
        }
        private void UpdateValueStringSource(bool updateIfErrorState)
        {
            BindingExpression be = GetBindingExpression(ValueStringProperty);
            // Pushes only through an active binding. Text in error is pushed only on request, and
            // the dirty flag is cleared only when a push was attempted.
            if (be != null && be.Status == BindingStatus.Active)
            {
                if (updateIfErrorState || !be.HasError)
                {
                    be.UpdateSource();
                    _ValueStringDirty = false;
                }
            }
        }
        private bool _ValueStringChanged;
        private object CoerceValueString(string proposedValue)
        {
            // True only while HandleValueStringChanged is pushing text. Any value written back
            // into ValueString during that push, such as text converted again from Value, is
            // coerced to the current text, so typing is not reformatted mid-edit.
            if (_ValueStringChanged)
                return ValueString;
            return proposedValue;
        }

        private void HandleValueStringChanged(string oldValue, string newValue)
        {
            // Ignores changes before load, when in-cell editing is off, or when the text did not
            // change.
            if (!IsLoaded || !IsInCellEditingEnabled || oldValue == newValue) return;
            // Immediate pushes keep the typed text in place through the _ValueStringChanged guard.
            if (CommitOnValueChanged || Validation.GetHasError(this)) // If binding error commit needs to come from user action - fall through behavior
            {
                _ValueStringChanged = true;
                try
                {
                    UpdateValueStringSource(true);
                }
                finally
                {
                    _ValueStringChanged = false;
                }
            }
            else if (!(string.IsNullOrEmpty(newValue) && oldValue == Property.EditorDescriptor.NullValueDisplayString))
                _ValueStringDirty = !Property.IsReadOnly && (Property.EditorDescriptor.ToStringValueConverter == null ||
                    newValue != Property.EditorDescriptor.ToStringValueConverter.Convert(Value, typeof(string), Property, System.Globalization.CultureInfo.CurrentUICulture) as string);
        }
        private void HandleValueChanged(object oldValue, object newValue)
        {
            // Ignores changes before load. The == here compares references, so two equal boxed
            // values still count as a change.
            if (!IsLoaded) return;
            if (oldValue == newValue) return;
            // Value is now ahead of the property. The text is marked clean because it will be
            // regenerated from Value.
            _ValueDirty = true;
            _ValueStringDirty = false;
            // In commit-on-change mode or while in-row content is visible, a new value is
            // committed at once. A value equal to the property's, such as one just re-read from
            // it, is not committed.
            if (CommitOnValueChanged || IsInRowContentVisible)
            {
                if (!EqualsUnderlyingProperty(newValue))
                {
                    CommitPendingChanges(false);
                    return;
                }
            }
            // With an error showing, the value is revalidated without writing to the property, so
            // a corrected value can clear the error.
            if (Validation.GetHasError(this)) // If binding error commit needs to come from user action - fall through behavior
            {
                BindingExpression binding = GetBindingExpression(ValueProperty);
                if (binding != null)
                    binding.ValidateWithoutUpdate();
            }
        }
        private bool EqualsUnderlyingProperty(object valueToTest)
        {
            var p = Property;
            // Without a property the result is false, so callers treat the value as changed. Two
            // nulls count as equal.
            if (p == null) return false;
            if (valueToTest == null) return p.Value == null;
            return valueToTest.Equals(p.Value);
        }

        /// <summary>Validates conversion from the typed string to the property type with the provided value converter.</summary>
        private class ValueStringValidationRule : ValidationRule
        {
            private readonly PropertyGridEditor _Editor;
            /// <summary>
            /// Runs on the raw typed text, before the binding's converter. ValidatesOnTargetUpdated
            /// is false, so text loaded from Value is not checked.
            /// </summary>
            public ValueStringValidationRule(PropertyGridEditor editor)
            {
                ValidationStep = System.Windows.Controls.ValidationStep.RawProposedValue;
                ValidatesOnTargetUpdated = false;
                _Editor = editor;
            }

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                // Without a property, a descriptor or string input, the text is accepted and left
                // for the binding itself to handle.
                if (_Editor.Property == null || _Editor.Property.EditorDescriptor == null)
                    return ValidationResult.ValidResult;
                string stringValue = value as string;
                if (stringValue == null)
                    return ValidationResult.ValidResult;
                return ValidateConversion(stringValue, cultureInfo);
            }

            /// <summary>
            /// Tries the same ConvertBack the binding will use. An exception's message becomes the
            /// error. A null result or an instance of the property type is valid.
            /// </summary>
            private ValidationResult ValidateConversion(string value, CultureInfo cultureInfo)
            {
                Type objectType = _Editor.Property.PropertyType;
                if (objectType == null)
                    return ValidationResult.ValidResult;
                EditorDescriptor d = _Editor.Property.EditorDescriptor;
                if (d == null || d.ToStringValueConverter == null)
                    return ValidationResult.ValidResult;
                object result;
                try 
	            {
                    result = d.ToStringValueConverter.ConvertBack(value, objectType, _Editor.Property, cultureInfo);
	            }
	            catch (Exception ex)
	            {
                    return new ValidationResult(false, ex.Message);
	            }
                if (result == null || objectType.IsInstanceOfType(result))
                    return ValidationResult.ValidResult;
                // Any other result is rejected. Empty text is shown as "(Empty)" in the message,
                // so an empty input reads "(Empty) is not a valid value".
                if (string.IsNullOrEmpty(value))
                    value = "(Empty)";
                return new ValidationResult(false, string.Format("{0} is not a valid value", value));
            }
        }

        private void HandlePropertyValueChangedUpdateString(object sender, EventArgs e)
        {
            // If Value has been clean because property value has been reset to different value
            // need to recopy value
            BindingExpression beStr = GetBindingExpression(ValueStringProperty);
            // Re-reads the text only through an active binding, so it does nothing before
            // SetupValueBinding has run.
            if (beStr != null && beStr.Status == BindingStatus.Active)
                beStr.UpdateTarget();
        }

        private void SetupValueBinding()
        {
            // Needs both the parent row and a property. Called from OnApplyTemplate and again
            // whenever ErrorNotification changes.
            if (_ParentItem == null) return;
            PropertyGridProperty p = DataContext as PropertyGridProperty;
            if (p == null) return;
            // This handler re-reads the converted string whenever the property value changes
            // elsewhere, so the edit box never shows stale text after a reset. It is attached
            // at most once per property.
            p.ValueChanged -= HandlePropertyValueChangedUpdateString;
            p.ValueChanged += HandlePropertyValueChangedUpdateString;
            ValidationErrorNotificationType errorType = ErrorNotification;
            Binding strBinding = null;
            // A string binding is built when in-cell editing is on, or when IsUnsetValue reports
            // that ValueString has no value on this editor. It is two-way only with in-cell
            // editing. The Explicit trigger means typed text reaches Value only through
            // CommitPendingChanges or UpdateValueStringSource.
            if (IsInCellEditingEnabled || ValueStringProperty.IsUnsetValue(this))
            {
                strBinding = new Binding("Value")
                {
                    Source = this,
                    Mode = IsInCellEditingEnabled ? BindingMode.TwoWay : BindingMode.OneWay,
                    Converter = p.EditorDescriptor != null ? p.EditorDescriptor.ToStringValueConverter : null,
                    ConverterParameter = p, // Shouldn't really use it but it can't be null for ToStringValue converters
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                    ValidatesOnDataErrors = errorType != ValidationErrorNotificationType.None,
                    ValidatesOnExceptions = errorType != ValidationErrorNotificationType.None,
                    NotifyOnValidationError = true,
                    NotifyOnSourceUpdated = true,
                    NotifyOnTargetUpdated = true
                };
                // Enforce string validation on String side as cosmetic - Value should also be validated on its own
                strBinding.ValidationRules.Add(new ValueStringValidationRule(this));
            }
            // Value is bound two-way to the property, also with an Explicit trigger, so the
            // property changes only on commit.
            Binding ba = new Binding("Value")
            {
                Source = p,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                ValidatesOnDataErrors = errorType != ValidationErrorNotificationType.None,
                ValidatesOnExceptions = errorType != ValidationErrorNotificationType.None,
                NotifyOnValidationError = true,
                NotifyOnSourceUpdated = true,
                NotifyOnTargetUpdated = true
            };
            // Validation rules from the property definition are appended to this binding, so they
            // check the typed value rather than the text.
            if (p.PropertyDefinition != null && p.PropertyDefinition.ValidationRules != null)
            {
                foreach (var item in p.PropertyDefinition.ValidationRules)
                {
                    ba.ValidationRules.Add(item);
                }
            }

            // Value is bound before ValueString, so the string binding's first transfer reads an
            // already-bound Value.
            SetBinding(ValueProperty, ba);
            if (strBinding != null)
                SetBinding(ValueStringProperty, strBinding);
            SetupErrorHandling();
        }

        private void HandleErrorHandlingChanged()
        {
            // Rebuilding replaces both bindings, so the validation flags from the new setting take
            // effect.
            SetupValueBinding();
        }

        private void SetupErrorHandling()
        {
            ValidationErrorNotificationType errorHandling = ErrorNotification;
            // In MessageBox mode the error template is set to null, so no adorner is drawn.
            // Otherwise the default template is used unless the property definition supplies its
            // own.
            if (errorHandling == ValidationErrorNotificationType.MessageBox)
            {
                Validation.SetErrorTemplate(this, null);
            }
            else
            {
                ClearValue(Validation.ErrorTemplateProperty);
                PropertyGridProperty p = DataContext as PropertyGridProperty;
                if (p != null && p.PropertyDefinition != null && !PropertyDefinition.ValidationErrorTemplateProperty.IsUnsetValue(p.PropertyDefinition))
                    Validation.SetErrorTemplate(this, p.PropertyDefinition.ValidationErrorTemplate);
            }
        }
        private void HandleValidationErrorEvent(object sender, ValidationErrorEventArgs e)
        {
            if (ErrorNotification == ValidationErrorNotificationType.MessageBox)
            {
                // In MessageBox mode each added error shows a box and then rolls the edit back.
                if (e.Action == ValidationErrorEventAction.Added)
                {
                    MessageBox.Show(e.Error.ErrorContent.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ClearPendingChanges();
                }
            }

            // Mirrors this editor's HasError onto the property after every added or removed error.
            if (Property != null)
                Property.IsEditorInErrorState = Validation.GetHasError(this);
        }

        private void HandleIsDropDownOpenChanged(bool isOpen)
        {
            // Only true goes back to false, so a null pin is not disturbed when the drop-down
            // closes.
            if (isOpen == false && ToggleButtonIsChecked == true)
                ToggleButtonIsChecked = false;
        }
        private void HandleIsDialogWindowOpenChanged(bool isDialogOpen)
        {
            // Only the change to true opens a window, and only when a dialog type is set.
            if (!isDialogOpen || DialogWindowType == null) return;
            OpenDialogWindow();
        }
        private bool FirePropertyValueChanging()
        {
            // Returns true when any handler cancelled the commit by setting Handled.
            var args = new RoutedEventArgs(PropertyValueChangingEvent, this);
            OnPropertyValueChanging(args);
            return args.Handled;
        }
        private void HandlePropertyValueChanged(object sender, EventArgs e)
        {
            OnPropertyValueChanged();
        }

        private void OpenDialogWindow()
        {
            // The window gets the property as its DataContext and this editor's window as its
            // owner, and takes the owner's icon if it has none.
            Window w = Activator.CreateInstance(DialogWindowType) as Window;
            if (w == null) return;
            // A non-default visual style of the editor is copied onto the window.
            if (VisualStyleManager.GetEffectiveVisualStyle(this) != VisualStyle.Default)
                VisualStyleManager.SetVisualStyle(w, VisualStyleManager.GetEffectiveVisualStyle(this));
            w.DataContext = Property;
            w.Owner = Window.GetWindow(this);
            w.ShowActivated = true;
            if (w.Icon == null && w.Owner != null)
                w.Icon = w.Owner.Icon;
            if (Property.EditorDescriptor is DialogWindowEditorDescriptor)
            {
                DialogWindowEditorDescriptor desc = (DialogWindowEditorDescriptor)Property.EditorDescriptor;
                if (desc.DialogWindowStyle != null)
                    w.Style = desc.DialogWindowStyle;
                if (desc.WindowIcon!=null)
                    w.Icon = desc.WindowIcon;
                // A width alone lets the height size to content. Height alone lets the width size
                // to content. Both turn sizing off. For example, width 400 and height NaN give a
                // 400-wide window whose height follows its content.
                if (!double.IsNaN(desc.WindowWidth))
                {
                    w.Width = desc.WindowWidth;
                    w.SizeToContent = SizeToContent.Height;
                }
                if (!double.IsNaN(desc.WindowHeight))
                {
                    w.Height = desc.WindowHeight;
                    w.SizeToContent = w.SizeToContent == SizeToContent.Height ? SizeToContent.Manual : SizeToContent.Width;
                }
                if (!string.IsNullOrEmpty(desc.Title))
                    w.Title = desc.Title;
            }
            bool hasContentBinding = false;
            // If the window's Content has no value of its own, it is bound two-way to Value with
            // an Explicit trigger, so dialog edits stay in the window until OK.
            if (ContentControl.ContentProperty.IsUnsetValue(w))
            {
                w.Bind(ContentControl.ContentProperty, this, "Value", BindingMode.TwoWay, null, null, UpdateSourceTrigger.Explicit, false, false, false, null);
                hasContentBinding = true;
            }

            // ShowDialog blocks until the window closes. On OK, the window's content is pushed
            // into Value, provided the binding still comes from this editor, and then committed.
            // Any other result rolls back.
            w.ShowDialog();
            if (w.DialogResult == true)
            {
                if (hasContentBinding)
                {
                    var be = w.GetBindingExpression(ContentControl.ContentProperty);
                    if (be != null && be.ParentBinding.Source == this)
                        be.UpdateSource();
                }
                CommitPendingChanges();
            }
            else
            {
                ClearPendingChanges();
            }
            // Runs from within IsDialogWindowOpen's change callback, so the flag and the toggle
            // are reset at ContextIdle, after that callback has returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                IsDialogWindowOpen = false;
                if (ToggleButtonIsChecked == true)
                    ToggleButtonIsChecked = false;
            }), DispatcherPriority.ContextIdle);
        }
        #region Protected Members

        /// <summary>
        /// Template parts from the last OnApplyTemplate. Either can be null when the template omits
        /// it.
        /// </summary>
        private ToggleButton _ToggleButton;
        private Popup _Popup;
        /// <summary>
        /// Guards the handlers that need the template and _ParentItem. It is set at the start of
        /// OnApplyTemplate.
        /// </summary>
        private bool _IsTemplateApplied;


        #endregion
        #endregion
    }

}
