/*
 * Hosts one editable value in two linked forms: Content, which is bound to the data source, and
 * ContentString, the text shown and typed in the template, which is bound to Content through the
 * converter held by the attached EditorSettings. Text typed into ContentString stays pending and
 * sets IsDirty until a commit. A commit pushes ContentString into Content with an explicit
 * UpdateSource and then pushes Content to the source, raising EditCommitted only when neither push
 * reports an error. EditorSettings also supplies the property type, mask, validation rules, string
 * format and style, and the ContentString binding is rebuilt whenever the settings, IsReadOnly or
 * ContentTemplate change. Edit mode, a drop-down and a modal dialog window are three ways into
 * editing, and each one ends by refreshing ContentString from Content.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A ContentControl whose editing state is driven by IsEditing, IsDirty, IsDropDownOpen and
    /// IsDialogWindowOpen, with events raised through the protected On methods.
    /// </summary>
    [DesignTimeVisible(false)]
    public class EditingContentControl : ContentControl
    {
        #region Resource keys

        /// <summary>
        /// Theme lookup keys. XAML matches the string passed to each key, not the field name. For
        /// several fields below, the field name and the key string differ.
        /// </summary>
        public static readonly ComponentResourceKey DefaultEditingTemplateKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultEditingTemplateKey");
        public static readonly ComponentResourceKey HasToggleButtonControlTemplateKey = new ComponentResourceKey(typeof(EditingContentControl), "HasToggleButtonControlTemplateKey");

        public static readonly ComponentResourceKey DefaultEnumEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultEnumEditorStyleKey");
        public static readonly ComponentResourceKey DefaultBooleanEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultBooleanEditorStyleKey");
        public static readonly ComponentResourceKey DefaultNumericEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultNumericEditorStyleKey");
        public static readonly ComponentResourceKey DefaultDateEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultDateEditorStyleKey");
        public static readonly ComponentResourceKey DefaultTimeOfDayEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultTimeEditorStyleKey");
        public static readonly ComponentResourceKey DefaultDialogWindowEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultDialogWindowEditorStyleKey");
        public static readonly ComponentResourceKey DefaultDataFormEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultDataFormEditorStyleKey");
        public static readonly ComponentResourceKey DefaultSelectorEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultSelectorEditorStyleKey");
        public static readonly ComponentResourceKey DefaultCollectionEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultCollectionEditorStyleKey");
        public static readonly ComponentResourceKey DefaultPrimitiveTypeCollectionEditorStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DefaultPrimitiveTypeCollectionEditorStyleKey");

        public static readonly ComponentResourceKey TextBoxStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "TextBoxStyleKey");
        public static readonly ComponentResourceKey DropDownBorderStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "DropDownBorderStyleKey");
        public static readonly ComponentResourceKey EditingTextBoxSelectionBrushKey = new ComponentResourceKey(typeof(EditingContentControl), "EditingTextBoxSelectionBrushKey");
        public static readonly ComponentResourceKey EditingTextBoxCaretBrushKey = new ComponentResourceKey(typeof(EditingContentControl), "EditingTextBoxCaretBrushKey");
        public static readonly ComponentResourceKey EditingBorderBrushKey = new ComponentResourceKey(typeof(EditingContentControl), "EditorEditingBorderBrushKey");
        public static readonly ComponentResourceKey EditingBackgroundKey = new ComponentResourceKey(typeof(EditingContentControl), "EditorEditingBackgroundKey");
        public static readonly ComponentResourceKey EditingBorderThicknessKey = new ComponentResourceKey(typeof(EditingContentControl), "EditorBorderThicknessKey");
        public static readonly ComponentResourceKey EditingForegroundKey = new ComponentResourceKey(typeof(EditingContentControl), "EditingForegroundKey");
        public static readonly ComponentResourceKey ToggleButtonGlyphBrushKey = new ComponentResourceKey(typeof(EditingContentControl), "ToggleButtonGlyphBrushKey");
        public static readonly ComponentResourceKey ButtonStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "ButtonStyleKey");
        public static readonly ComponentResourceKey SelectableItemStyleKey = new ComponentResourceKey(typeof(EditingContentControl), "SelectableItemStyleKey");

        /// <summary>
        /// Sentinel returned by GetContentBindingSourceValue when the source value cannot be read.
        /// It is kept apart from null, so a genuine null source value can still be compared against
        /// the content.
        /// </summary>
        private static readonly object _UnknownValue = new object();

        /// <summary>
        /// While true, Content changes do not raise UserChangedValue. It is set during a
        /// DataContext switch and around the explicit ContentString push in
        /// UpdateContentFromContentString.
        /// </summary>
        private bool _SuppressUserChangedValue;
        /// <summary>
        /// Set on a DataContext switch when ValidateOnContentChange is on, so OnContentChanged
        /// skips validating the content that arrives with the new context. The queued callback in
        /// the constructor then validates once.
        /// </summary>
        private bool _SuppressValidate;

        #endregion Resource keys
        #region Routed Events

        /// <summary>
        /// Bubbles from the editor with the new dialog as its source. A handler that sets Handled
        /// stops OpenDialogWindow before the dialog is shown.
        /// </summary>
        public static readonly RoutedEvent DialogWindowOpeningEvent = EventManager.RegisterRoutedEvent("DialogWindowOpening", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditingContentControl));

        #endregion Routed Events
        #region Events

        /// <summary>
        /// A plain CLR property, so it cannot be bound or styled. When true, Validate runs on
        /// Loaded, after a DataContext switch and on each loaded content change.
        /// </summary>
        public bool ValidateOnContentChange { get; set; }

        public event EventHandler IsEditingChanged;
        public event EventHandler IsDirtyChanged;
        public event EventHandler IsDialogWindowOpenChanged;
        public event EventHandler EditCommitted;
        /// <summary>
        /// Raised through the dispatcher after a loaded content change or a typed ContentString
        /// change, but not for Content changes made while _SuppressUserChangedValue is set.
        /// </summary>
        public event EventHandler UserChangedValue;
        public event RoutedEventHandler DialogWindowOpening
        {
            add { AddHandler(DialogWindowOpeningEvent, value); }
            remove { RemoveHandler(DialogWindowOpeningEvent, value); }
        }

        #endregion Events
        #region Requesting focus

        #region Attached dependency property - RequestKeyboardFocusOnEnter

        /// <summary>
        /// Marks an element inside the template that SetFocusInternal should focus instead of the
        /// editor itself. The first marked visual wins.
        /// </summary>
        public static readonly DependencyProperty RequestKeyboardFocusOnEnterProperty =
            DependencyProperty.RegisterAttached(
                "RequestKeyboardFocusOnEnter",
                typeof(bool),
                typeof(EditingContentControl),
                new UIPropertyMetadata(false));

        public static bool GetRequestKeyboardFocusOnEnter(DependencyObject obj) { return (bool)obj.GetValue(RequestKeyboardFocusOnEnterProperty); }
        public static void SetRequestKeyboardFocusOnEnter(DependencyObject obj, bool value) { obj.SetValue(RequestKeyboardFocusOnEnterProperty, value); }

        #endregion Attached dependency property - RequestKeyboardFocusOnEnter
        #region Constructor

        public EditingContentControl()
        {
            // On a context switch, ContentString is refreshed first. Both flags then stay set for
            // the rest of this synchronous call chain, so content pushed in by the new context
            // during it neither validates nor raises UserChangedValue. The Send-priority callback
            // clears the flags and, if enabled, runs a single Validate.
            this.DataContextChanged += (a, b) =>
            {
                this.InvalidateContentString();

                _SuppressUserChangedValue = true;
                _SuppressValidate = this.ValidateOnContentChange;
                this.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        _SuppressUserChangedValue = false;
                        if (this.ValidateOnContentChange)
                        {
                            _SuppressValidate = false;
                            this.Validate();
                        }
                    }),
                    DispatcherPriority.Send);
            };
            // OnContentChanged ignores changes made before Loaded, so the first validation happens
            // here.
            this.Loaded += (a, b) =>
            {
                if (this.ValidateOnContentChange)
                    this.Validate();
            };
        }

        #endregion Constructor

        #endregion Requesting focus
        #region Dependency properties

        /// <summary>
        /// Identifies the <see cref="AlwaysShowTextBox"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AlwaysShowTextBoxProperty = DependencyProperty.Register(
            "AlwaysShowTextBox",
            typeof(bool),
            typeof(EditingContentControl),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Like most setters here, this uses SetCurrentValue, so a binding or style already on the
        /// property stays in place instead of being replaced by a local value.
        /// </summary>
        public bool AlwaysShowTextBox
        {
            get { return (bool)GetValue(AlwaysShowTextBoxProperty); }
            set { SetCurrentValue(AlwaysShowTextBoxProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="CommitOnContentChanged"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty CommitOnContentChangedProperty = DependencyProperty.Register(
            "CommitOnContentChanged",
            typeof(bool),
            typeof(EditingContentControl),
            new UIPropertyMetadata(false));

        /// <summary>
        /// When true, OnContentChanged commits every dirty content change, and
        /// HandleContentStringChanged pushes each typed string into Content right away.
        /// </summary>
        public bool CommitOnContentChanged
        {
            get { return (bool)GetValue(CommitOnContentChangedProperty); }
            set { SetCurrentValue(CommitOnContentChangedProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="CommitOnDropDownClosed"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty CommitOnDropDownClosedProperty = DependencyProperty.Register(
            "CommitOnDropDownClosed",
            typeof(bool),
            typeof(EditingContentControl),
            new PropertyMetadata(false));

        /// <summary>
        /// When true, closing the drop-down commits a dirty edit without pushing ContentString
        /// first.
        /// </summary>
        public bool CommitOnDropDownClosed
        {
            get { return (bool)GetValue(CommitOnDropDownClosedProperty); }
            set { SetCurrentValue(CommitOnDropDownClosedProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="ContentString"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ContentStringProperty = DependencyProperty.Register(
            "ContentString",
            typeof(object),
            typeof(EditingContentControl),
            new UIPropertyMetadata(null, (s, e) => ((EditingContentControl)s).HandleContentStringChanged(e.NewValue)));

        /// <summary>
        /// Exposed read-only, but the dependency property is registered as writable. Its value
        /// comes from the binding built in SetupContentStringBinding. It is typed object because,
        /// without the converter, it carries the raw content.
        /// </summary>
        public object ContentString
        {
            get { return GetValue(ContentStringProperty); }
        }

        /// <summary>
        /// Identifies the <see cref="DialogWindowType"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DialogWindowTypeProperty = DependencyProperty.Register(
            "DialogWindowType",
            typeof(Type),
            typeof(EditingContentControl),
            new PropertyMetadata(null)); // No callback

        /// <summary>
        /// Must be a Window type with a public parameterless constructor; otherwise
        /// OpenDialogWindow shows nothing.
        /// </summary>
        public Type DialogWindowType
        {
            get { return (Type)GetValue(DialogWindowTypeProperty); }
            set { SetValue(DialogWindowTypeProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="DropDownTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DropDownTemplateProperty = DependencyProperty.Register(
            "DropDownTemplate",
            typeof(ControlTemplate),
            typeof(EditingContentControl),
            new UIPropertyMetadata(null)); // No callback

        public ControlTemplate DropDownTemplate
        {
            get { return (ControlTemplate)GetValue(DropDownTemplateProperty); }
            set { SetCurrentValue(DropDownTemplateProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="DropDownClosesOnClick"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DropDownClosesOnClickProperty = DependencyProperty.Register(
            "DropDownClosesOnClick",
            typeof(bool),
            typeof(EditingContentControl),
            new PropertyMetadata(true));

        public bool DropDownClosesOnClick
        {
            get { return (bool)GetValue(DropDownClosesOnClickProperty); }
            set { SetCurrentValue(DropDownClosesOnClickProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="EditingTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EditingTemplateProperty = DependencyProperty.Register(
            "EditingTemplate",
            typeof(ControlTemplate),
            typeof(EditingContentControl),
            new UIPropertyMetadata(null)); // No callback

        public ControlTemplate EditingTemplate
        {
            get { return (ControlTemplate)GetValue(EditingTemplateProperty); }
            set { SetCurrentValue(EditingTemplateProperty, value); }
        }

        #region Attached dependency property - EditingBackground

        /// <summary>
        /// Registered as attached, so it can be set on any element, and it is also exposed here as
        /// an instance property of the editor.
        /// </summary>
        public static readonly DependencyProperty EditingBackgroundProperty =
            DependencyProperty.RegisterAttached(
                "EditingBackground",
                typeof(Brush),
                typeof(EditingContentControl),
                new FrameworkPropertyMetadata(null)); // No callback

        public static Brush GetEditingBackground(DependencyObject obj) { return (Brush)obj.GetValue(EditingBackgroundProperty); }
        public static void SetEditingBackground(DependencyObject obj, Brush value) { obj.SetValue(EditingBackgroundProperty, value); }

        public Brush EditingBackground
        {
            get { return (Brush)GetValue(EditingBackgroundProperty); }
            set { SetCurrentValue(EditingBackgroundProperty, value); }
        }

        #endregion Attached dependency property - EditingBackground
        #region Attached dependency property - EditingBorderBrush

        /// <summary>
        /// Identifies the <see cref="EditingBorderBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EditingBorderBrushProperty =
            DependencyProperty.RegisterAttached(
                "EditingBorderBrush",
                typeof(Brush),
                typeof(EditingContentControl),
                new FrameworkPropertyMetadata(null)); // No callback

        public static Brush GetEditingBorderBrush(DependencyObject obj) { return (Brush)obj.GetValue(EditingBorderBrushProperty); }
        public static void SetEditingBorderBrush(DependencyObject obj, Brush value) { obj.SetValue(EditingBorderBrushProperty, value); }

        public Brush EditingBorderBrush
        {
            get { return (Brush)GetValue(EditingBorderBrushProperty); }
            set { SetCurrentValue(EditingBorderBrushProperty, value); }
        }

        #endregion Attached dependency property - EditingBorderBrush
        #region Attached dependency property - EditingBorderThickness

        /// <summary>
        /// Identifies the <see cref="EditingBorderThickness"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EditingBorderThicknessProperty =
            DependencyProperty.RegisterAttached(
                "EditingBorderThickness",
                typeof(Thickness),
                typeof(EditingContentControl));

        /// <summary>
        /// Registered without metadata, so the default is a zero Thickness.
        /// </summary>
        public static Thickness GetEditingBorderThickness(DependencyObject obj) { return (Thickness)obj.GetValue(EditingBorderThicknessProperty); }
        public static void SetEditingBorderThickness(DependencyObject obj, Thickness value) { obj.SetValue(EditingBorderThicknessProperty, value); }

        public Thickness EditingBorderThickness
        {
            get { return (Thickness)GetValue(EditingBorderThicknessProperty); }
            set { SetCurrentValue(EditingBorderThicknessProperty, value); }
        }

        #endregion Attached dependency property - EditingBorderThickness
        #region Attached dependency property - EditorSettings

        /// <summary>
        /// Identifies the <see cref="EditorSettings"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EditorSettingsProperty =
            DependencyProperty.RegisterAttached(
                "EditorSettings",
                typeof(EditorSettings),
                typeof(EditingContentControl),
                new UIPropertyMetadata(null, (s, e) => {
                    // The callback also runs when the property is attached to other elements, such
                    // as the dialog window in OpenDialogWindow. Only an editor reacts to it.
                    var editor = s as EditingContentControl;
                    if (editor != null)
                        editor.HandleSettingsChanged((EditorSettings)e.NewValue);
                }));

        public static EditorSettings GetEditorSettings(DependencyObject obj) { return (EditorSettings)obj.GetValue(EditorSettingsProperty); }
        public static void SetEditorSettings(DependencyObject obj, EditorSettings value) { obj.SetValue(EditorSettingsProperty, value); }

        public EditorSettings EditorSettings
        {
            get { return (EditorSettings)GetValue(EditorSettingsProperty); }
            set { SetCurrentValue(EditorSettingsProperty, value); }
        }

        #endregion Attached dependency property - EditorSettings
        #region Dependency property - InitialText

        /// <summary>
        /// Identifies the <see cref="InitialText"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty InitialTextProperty = DependencyProperty.Register(
            "InitialText",
            typeof(string),
            typeof(EditingContentControl),
            new UIPropertyMetadata(null)); // No callback

        /// <summary>
        /// BeginEdit clears this on every call, so text passed to an earlier edit does not carry
        /// over.
        /// </summary>
        public string InitialText
        {
            get { return (string)GetValue(InitialTextProperty); }
            set { SetCurrentValue(InitialTextProperty, value); }
        }

        #endregion Dependency property - InitialText
        #region Dependency property - IsButtonHighlightedOnMouseOver

        /// <summary>
        /// Identifies the <see cref="IsButtonHighlightedOnMouseOver"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsButtonHighlightedOnMouseOverProperty = DependencyProperty.Register(
            "IsButtonHighlightedOnMouseOver",
            typeof(bool),
            typeof(EditingContentControl),
            new UIPropertyMetadata(true));

        /// <summary>
        /// When this has no value from another source, EnsureInheritedEditorSettingsProperties
        /// overwrites it from the settings.
        /// </summary>
        public bool IsButtonHighlightedOnMouseOver
        {
            get { return (bool)GetValue(IsButtonHighlightedOnMouseOverProperty); }
            set { SetCurrentValue(IsButtonHighlightedOnMouseOverProperty, value); }
        }

        #endregion Dependency property - IsButtonHighlightedOnMouseOver
        #region Dependency property - IsDialogWindowOpen

        /// <summary>
        /// Setting this to true opens a modal dialog from inside the change callback, so the call
        /// blocks until the dialog closes. OpenDialogWindow then sets the property back to false.
        /// </summary>
        public bool IsDialogWindowOpen
        {
            get { return (bool)GetValue(IsDialogWindowOpenProperty); }
            set { SetCurrentValue(IsDialogWindowOpenProperty, value); }
        }

        public static readonly DependencyProperty IsDialogWindowOpenProperty = DependencyProperty.Register(
            "IsDialogWindowOpen",
            typeof(bool),
            typeof(EditingContentControl),
            new UIPropertyMetadata(false, (s, e) => ((EditingContentControl)s).HandleIsDialogWindowOpenChanged((bool)e.NewValue)));

        #endregion Dependency property - IsDialogWindowOpen
        #region Dependency property - IsDropDownOpen

        /// <summary>
        /// Identifies the <see cref="IsDropDownOpen"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
            "IsDropDownOpen",
            typeof(bool),
            typeof(EditingContentControl),
            new PropertyMetadata(false, (s,e) => ((EditingContentControl)s).HandleIsDropDownOpenChanged((bool)e.NewValue)));

        /// <summary>
        /// Opening the drop-down enters edit mode, and closing it may commit; see
        /// HandleIsDropDownOpenChanged.
        /// </summary>
        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        #endregion Dependency property - IsDropDownOpen
        #region Dependency property - IsEditing

        /// <summary>
        /// The coerce callback forces IsEditing to false while IsReadOnly is true. A later
        /// IsReadOnly change does not re-coerce it; HandleIsReadOnlyChanged ends the edit instead.
        /// </summary>
        internal static readonly DependencyPropertyKey IsEditingPropertyKey = DependencyProperty.RegisterReadOnly(
            "IsEditing",
            typeof(bool),
            typeof(EditingContentControl),
            new UIPropertyMetadata(false, (s,e)=>((EditingContentControl)s).HandleIsEditingChanged((bool)e.NewValue),
                (s,v) => !(bool)s.GetValue(IsReadOnlyProperty) ? v : false));
        /// <summary>
        /// The key stays internal, so only this assembly can set IsEditing, while anyone can read
        /// or bind it.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty = IsEditingPropertyKey.DependencyProperty;

        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            private set { SetValue(IsEditingPropertyKey, value); }
        }

        #endregion Dependency property - IsEditing
        #region Dependency property - IsDirty

        /// <summary>
        /// Set only by OnContentChanged, HandleContentStringChanged and a successful commit.
        /// </summary>
        private static readonly DependencyPropertyKey _IsDirtyPropertyKey = DependencyProperty.RegisterReadOnly(
            "IsDirty",
            typeof(bool),
            typeof(EditingContentControl),
            new UIPropertyMetadata(false, (s, e) => ((EditingContentControl)s).HandleIsDirtyChanged((bool)e.OldValue, (bool)e.NewValue)));
        public static readonly DependencyProperty IsDirtyProperty = _IsDirtyPropertyKey.DependencyProperty;

        public bool IsDirty
        {
            get { return (bool)GetValue(IsDirtyProperty); }
            private set { SetValue(_IsDirtyPropertyKey, value); }
        }

        #endregion Dependency property - IsDirty
        #region Dependency property - IsInCellEditingEnabled

        /// <summary>
        /// Identifies the <see cref="IsInCellEditingEnabled"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsInCellEditingEnabledProperty = DependencyProperty.Register(
            "IsInCellEditingEnabled",
            typeof(bool),
            typeof(EditingContentControl),
            new PropertyMetadata(true));

        /// <summary>
        /// When false, typed ContentString changes are ignored, and closing the drop-down or dialog
        /// leaves edit mode instead of refocusing.
        /// </summary>
        public bool IsInCellEditingEnabled
        {
            get { return (bool)GetValue(IsInCellEditingEnabledProperty); }
            set { SetCurrentValue(IsInCellEditingEnabledProperty, value); }
        }

        #endregion Dependency property - IsInCellEditingEnabled
        #region Dependency property - IsReadOnly

        /// <summary>
        /// A change cancels any active edit and rebuilds the ContentString binding as one-way or
        /// two-way, but only once the template has been applied.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            "IsReadOnly",
            typeof(bool),
            typeof(EditingContentControl),
            new FrameworkPropertyMetadata(false, (s, e) => ((EditingContentControl)s).HandleIsReadOnlyChanged((bool)e.NewValue)));

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        #endregion Dependency property - IsReadOnly

        #endregion Dependency properties
        #region Construction

        static EditingContentControl()
        {
            // Points the default style lookup at this type, so the theme style for
            // EditingContentControl applies.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EditingContentControl), new FrameworkPropertyMetadata(typeof(EditingContentControl)));
        }

        #endregion Construction

        #region Template application

        /// <summary>
        /// Becomes true at the end of the first OnApplyTemplate. Until then, settings changes only
        /// patch the settings object, and IsReadOnly changes are ignored, because OnApplyTemplate
        /// does that work itself.
        /// </summary>
        bool _IsTemplateApplied;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // First application only. The settings are captured now and applied at Send priority.
            // That call checks _IsTemplateApplied, which is set below before the queued call can
            // run. The binding is built immediately so the template sees a ContentString.
            if (!_IsTemplateApplied)
            {
                // Ensure that inherited EditorSettings properties are applied
                this.Dispatcher.BeginInvoke(
                    EnsureInheritedEditorSettingsProperties,
                    DispatcherPriority.Send,
                    this.EditorSettings);

                // Setup the ContentString binding, now that we have a EditorSettings.
                this.SetupContentStringBinding();
            }

            // If BeginEdit ran before the template, or the template is reapplied mid-edit, focus
            // moves into the new template parts.
            if (this.IsEditing)
                SetFocusInternal();

            // The queued settings call above relies on this flag being true by the time it runs.
            _IsTemplateApplied = true;
        }

        #endregion Template application
        #region Overrides

        protected override void OnContentStringFormatChanged(string oldContentStringFormat, string newContentStringFormat)
        {
            base.OnContentStringFormatChanged(oldContentStringFormat, newContentStringFormat);

            // A null format returns early, so the ClearValue in
            // EnsureInheritedEditorSettingsProperties does not wipe the settings' format.
            if (newContentStringFormat == null)
                return;

            var settings = this.EditorSettings;
            // The settings receive the control's format only when they have none of their own.
            if ((settings != null) && string.IsNullOrEmpty(settings.StringFormat))
                settings.StringFormat = newContentStringFormat;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            // Content that arrives before Loaded, such as the initial binding value, is not
            // treated as an edit.
            if (!this.IsLoaded)
                return;

            if (object.Equals(oldContent, newContent))
                return;

            // EnsureContentType may replace Content with a converted value, which re-enters this
            // method. A false result stops this outer call so that only the nested call does the
            // work. Example: PropertyType double, Content set to int 3, so Content becomes 3.0 and
            // the nested call handles it.
            if (!EnsureContentType(oldContent, newContent))
                return;

            // The new content is compared with the value currently held by the binding source, so
            // setting the content back to the source value clears IsDirty.
            this.IsDirty = DetermineIsDirty(true, newContent, null);

            if (this.ValidateOnContentChange && !_SuppressValidate)
                this.Validate();

            // Passes false because Content already holds the new value, so the pending
            // ContentString must not be pushed over it.
            if (this.IsDirty && this.CommitOnContentChanged)
                this.CommitPendingChanges(false);

            // Queued rather than raised inline, so handlers run after the commit and after the
            // binding updates triggered here.
            if (!_SuppressUserChangedValue)
                this.Dispatcher.ScheduleInvoke(new Action(OnUserChangedValue));
        }

        protected override void OnContentTemplateChanged(DataTemplate oldContentTemplate, DataTemplate newContentTemplate)
        {
            base.OnContentTemplateChanged(oldContentTemplate, newContentTemplate);

            // Because && binds tighter than ||, this rebinds when the template is applied and
            // there was no previous ContentTemplate, or whenever the new ContentTemplate is null.
            // The converter is attached only while ContentTemplate is null.
            if (_IsTemplateApplied && oldContentTemplate == null || newContentTemplate == null)
                SetupContentStringBinding();
        }

        #endregion Overrides
        #region Public methods

        /// <summary>
        /// The initial text is set before IsEditing, so it is already in place when the template
        /// switches. When the editor is read-only, coercion keeps IsEditing false, but InitialText
        /// is still set.
        /// </summary>
        public void BeginEdit(string initialText = null)
        {
            this.ClearValue(InitialTextProperty);
            if (initialText != null)
                this.InitialText = initialText;
            this.IsEditing = true;
        }

        /// <summary>
        /// The steps run in order: focus leaves the template, the pending change is committed or
        /// reverted, then IsEditing drops, which closes the drop-down and refreshes ContentString
        /// from Content.
        /// </summary>
        public void EndEdit(EditEndingAction action)
        {
            if (!this.IsEditing)
                return;

            // This applies only when focus sits in a child of the editor, not on the editor
            // itself.
            if (this.IsKeyboardFocusWithin && !this.IsKeyboardFocused)
            {
                // We don't want to hold focus when the editor switches back to its read-only state - we really only want
                // focus if the control actually has editing mode. To that end, we will move up the ancestor chain looking for
                // an element that can receive focus, and then assign focus to that element.

                var parent = VisualTreeHelper.GetParent(Keyboard.FocusedElement as DependencyObject) as UIElement;
                // The walk starts at the parent of the focused element and climbs visual parents
                // until it finds a focusable UIElement.
                while (parent != null && !parent.Focusable)
                    parent = VisualTreeHelper.GetParent(parent) as UIElement;
                // If the first Focus call fails, it tries once more after
                // DispatcherHelper.WaitForPriority(ContextIdle) returns. The result of the second
                // try is not checked.
                if ((parent != null) && !parent.Focus())
                {
                    DispatcherHelper.WaitForPriority(DispatcherPriority.ContextIdle);
                    parent.Focus();
                }
            }
            
            if (this.IsDirty)
            {
                // A commit here pushes the typed ContentString into Content first. A cancel
                // reloads both values from their bindings.
                if (action == EditEndingAction.Commit)
                    this.CommitPendingChanges();
                else
                    this.ClearPendingChanges();
            }
            this.IsEditing = false;
        }

        public void CommitPendingChanges()
        {
            // The public commit always pushes the pending ContentString into Content before
            // updating the source.
            this.CommitPendingChanges(true);
        }

        public void ClearPendingChanges()
        {
            // Content is reloaded from the source first, because the ContentString refresh that
            // follows reads Content.
            var contentBinding = GetBindingExpression(ContentProperty);
            if (contentBinding != null)
                contentBinding.UpdateTarget();

            var contentStringBinding = GetBindingExpression(ContentStringProperty);
            if (contentStringBinding != null)
                contentStringBinding.UpdateTarget();
        }

        public void InvalidateContentString()
        {
            var editingTextBinding = this.GetBindingExpression(ContentStringProperty);
            // Only an active binding is refreshed. A detached or pending one would have no source
            // to read.
            if (editingTextBinding != null && editingTextBinding.Status == BindingStatus.Active)
                editingTextBinding.UpdateTarget();
        }

        protected virtual void OnEditCommitted()
        {
            // Each On method copies the handler to a local before the null check, so a handler
            // removed meanwhile is not invoked on null.
            var editCommitted = EditCommitted;
            if (editCommitted != null)
                editCommitted(this, EventArgs.Empty);
        }

        protected virtual void OnIsEditingChanged()
        {
            EventHandler isEditingChanged = this.IsEditingChanged;
            if (isEditingChanged != null)
                isEditingChanged(this, EventArgs.Empty);
        }

        protected virtual void OnIsDirtyChanged()
        {
            EventHandler isDirtyChanged = this.IsDirtyChanged;
            if (isDirtyChanged != null)
                isDirtyChanged(this, EventArgs.Empty);
        }

        protected virtual void OnUserChangedValue()
        {
            var userChangedValue = UserChangedValue;
            if (userChangedValue != null)
                userChangedValue(this, EventArgs.Empty);
        }

        #endregion Public methods
        #region Private methods

        internal void SetFocusInternal()
        {
            // The template's visuals, as returned by GetVisuals, are searched for the first
            // UIElement with RequestKeyboardFocusOnEnter set. If none is marked, the editor itself
            // is focused unless focus is already inside it.
            var indicatedFocusElement = this.GetVisuals<UIElement>(null).FirstOrDefault(GetRequestKeyboardFocusOnEnter);
            if ((indicatedFocusElement != null) && !indicatedFocusElement.IsKeyboardFocusWithin)
                indicatedFocusElement.FocusOn();
            else if (!this.IsKeyboardFocusWithin)
                this.FocusOn();
        }

        /// <summary>
        /// Pushes ContentString into Content. It returns true when there is no active binding,
        /// since nothing was pending. When updateIfErrorState is false and the editor already shows
        /// an error, the push is skipped, and the result reflects the binding's existing error
        /// state.
        /// </summary>
        internal bool UpdateContentFromContentString(bool updateIfErrorState)
        {
            var editingTextBinding = this.GetBindingExpression(ContentStringProperty);

            if (editingTextBinding == null || editingTextBinding.Status != BindingStatus.Active)
                return true;

            if (updateIfErrorState || !Validation.GetHasError(this))
            {
                // The push changes Content and so runs OnContentChanged. Suppression keeps that
                // change from raising UserChangedValue, because callers raise it themselves or
                // treat the change as a commit.
                _SuppressUserChangedValue = true;
                try
                {
                    editingTextBinding.UpdateSource();
                }
                finally
                {
                    _SuppressUserChangedValue = false;
                }
            }

            // False when ContentStringValidationRule or the converter rejected the text.
            return !editingTextBinding.HasError;
        }

        #endregion Private methods

        #region Internal methods

        /// <summary>
        /// Applies EditorSettings.ValidationRules to the current Content, separately from the
        /// binding's own rules. The first failing rule marks the Content binding invalid, and later
        /// rules are not run. A Content binding is required because the error must attach to it.
        /// </summary>
        void Validate()
        {
            var settings = this.EditorSettings;
            if (settings == null || settings.ValidationRules.Count == 0)
                return;

            var contentBinding = this.GetBindingExpression(ContentProperty);
            if (contentBinding == null)
                return;

            var value = this.Content;
            bool isValid = true;
            foreach (var rule in settings.ValidationRules)
            {
                // Rules get CurrentUICulture, the same culture used for converter calls elsewhere
                // in this class.
                var result = rule.Validate(value, CultureInfo.CurrentUICulture);
                if (!result.IsValid)
                {
                    isValid = false;
                    Validation.MarkInvalid(contentBinding, new ValidationError(rule, contentBinding, result.ErrorContent, null));
                    break;
                }
            }
            // ClearInvalid acts only on the Content binding, so an error held by the ContentString
            // binding stays in place.
            if (isValid && Validation.GetHasError(this))
                Validation.ClearInvalid(contentBinding);
        }

        /// <summary>
        /// The order is: a guard, then ContentString to Content, then a stop on any validation
        /// error, then Content to the source. IsDirty is cleared and EditCommitted raised only if
        /// the source update reports no error. With no active Content binding, the edit stays dirty
        /// and no event is raised.
        /// </summary>
        private void CommitPendingChanges(bool ensureContentStringSource)
        {
            if (!this.IsDirty || this.IsReadOnly)
                return;

            if (ensureContentStringSource && !UpdateContentFromContentString(false))
                return;

            // Validation.GetHasError covers both Validate's marks on Content and conversion or
            // mask errors from the ContentString binding.
            if (Validation.GetHasError(this))
                return;

            var contentBinding = this.GetBindingExpression(ContentProperty);
            if (contentBinding != null && contentBinding.Status == BindingStatus.Active)
            {
                contentBinding.UpdateSource();
                if (!contentBinding.HasError)
                {
                    this.IsDirty = false;
                    OnEditCommitted();
                }
            }
        }

        #endregion Internal methods
        #region Event handlers

        void HandleIsEditingChanged(bool newIsEditing)
        {
            // Focusing is queued at ContextIdle, which runs after pending layout, render and
            // loaded work, so template parts shown for edit mode exist when focus is set.
            if (newIsEditing && !this.IsKeyboardFocusWithin)
                this.Dispatcher.BeginInvoke(this.SetFocusInternal, DispatcherPriority.ContextIdle);
            if (!newIsEditing)
            {
                // Closing the drop-down runs HandleIsDropDownOpenChanged, which can commit when
                // CommitOnDropDownClosed is on.
                if (this.IsDropDownOpen)
                    this.IsDropDownOpen = false;

                // Any uncommitted typed text is replaced by the string form of the current
                // Content.
                var contentStringBinding = GetBindingExpression(ContentStringProperty);
                if (contentStringBinding != null)
                    contentStringBinding.UpdateTarget();
            }
            OnIsEditingChanged();
        }

        void HandleIsReadOnlyChanged(bool isReadOnly)
        {
            // Before the template is applied, OnApplyTemplate builds the binding and reads
            // IsReadOnly itself.
            if (!_IsTemplateApplied)
                return;

            // The edit is cancelled, not committed, so pending text is discarded when the editor
            // turns read-only.
            if (isReadOnly && this.IsEditing)
                EndEdit(EditEndingAction.Cancel);

            SetupContentStringBinding();
        }

        void HandleIsDirtyChanged(bool oldIsDirty, bool newIsDirty)
        {
            if (oldIsDirty != newIsDirty)
                OnIsDirtyChanged();
        }

        /// <summary>
        /// Fills gaps in the settings object itself, so any other holder of the same instance sees
        /// the change. Example: Content is int 5 and PropertyType is null, so PropertyType becomes
        /// Int32. The runtime type is used, so a derived type can be recorded.
        /// </summary>
        void HandleSettingsChanged(EditorSettings newSettings)
        {
            if (newSettings == null)
                return;

            if (newSettings.PropertyType == null && this.Content != null)
                newSettings.PropertyType = this.Content.GetType();

            if (newSettings.StringFormat == null && this.ContentStringFormat != null)
                newSettings.StringFormat = this.ContentStringFormat;

            // Before the template is applied, OnApplyTemplate performs both steps.
            if (_IsTemplateApplied)
            {
                EnsureInheritedEditorSettingsProperties(newSettings);
                this.SetupContentStringBinding();
            }
        }

        void HandleIsDropDownOpenChanged(bool isDropDownOpen)
        {
            if (isDropDownOpen)
            {
                // Typed text is pushed into Content before the drop-down shows, so the drop-down
                // reflects it. Unlike UpdateContentFromContentString, this does not check the
                // binding status or suppress UserChangedValue.
                if (this.IsInCellEditingEnabled && this.IsEditing && this.IsDirty)
                {
                    var bindingExpression = this.GetBindingExpression(ContentStringProperty);
                    if (bindingExpression != null)
                        bindingExpression.UpdateSource();
                }

                // Opening the drop-down always requests edit mode, which the IsEditing coercion
                // refuses while the editor is read-only.
                this.IsEditing = true;
            }
            else
            {
                // Setting IsEditing directly, rather than calling EndEdit, neither commits nor
                // reverts. HandleIsEditingChanged still refreshes ContentString.
                if (!this.IsInCellEditingEnabled)
                    this.IsEditing = false;
                else
                    this.Dispatcher.BeginInvoke(this.SetFocusInternal, DispatcherPriority.ContextIdle);

                if (this.CommitOnDropDownClosed && this.IsDirty)
                    this.CommitPendingChanges(false);

                // The refresh is queued at ContextIdle so it runs after the commit and focus work
                // above has settled.
                var contentStringBinding = GetBindingExpression(ContentStringProperty);
                if (contentStringBinding != null)
                    this.Dispatcher.BeginInvoke(contentStringBinding.UpdateTarget, DispatcherPriority.ContextIdle);
            }
        }

        void HandleIsDialogWindowOpenChanged(bool newIsOpen)
        {
            // A read-only editor neither opens the dialog nor raises IsDialogWindowOpenChanged, so
            // the property stays true.
            if (this.IsReadOnly)
                return;

            // The dialog is modal, so this call returns only after it closes. OpenDialogWindow
            // then sets the property to false, which re-enters this handler and raises the event.
            // The outer call then raises it a second time, and both times the property reads
            // false.
            if (newIsOpen)
                OpenDialogWindow();

            var isDialogWindowOpenChanged = IsDialogWindowOpenChanged;
            if (isDialogWindowOpenChanged != null)
                isDialogWindowOpenChanged(this, EventArgs.Empty);
        }

        private void HandleContentStringChanged(object newContentString)
        {
            // This is the typed-text path. Changes made before Loaded are bindings settling, not
            // edits.
            if (!this.IsLoaded)
                return;

            // While the dialog is open, changes are ignored, including the refresh
            // OpenDialogWindow performs just before resetting IsDialogWindowOpen.
            if (this.IsDialogWindowOpen)
                return;

            if (!this.IsInCellEditingEnabled)
                return;

            var value = newContentString as string;
            // Raw, non-string content bound through a ContentTemplate is ignored. Null still
            // counts as an empty string.
            if (value == null && newContentString != null)
                return;

            this.IsDirty = DetermineIsDirty(false, null, value);

            // Pushes immediately when configured to, or when an error is showing, so correcting
            // the text clears the error as it is typed.
            if (this.CommitOnContentChanged || Validation.GetHasError(this))
                UpdateContentFromContentString(true);

            this.Dispatcher.ScheduleInvoke(new Action(OnUserChangedValue));
        }

        #endregion Event handlers
        #region Privates

        private bool EnsureContentType(object previousContent, object proposedContent)
        {
            // Returns true to let the content change proceed, or false after replacing Content
            // with a converted value.
            if (proposedContent == null)
                return true;

            var proposedContentType = proposedContent.GetType();
            // Example: previous content is double 2.5 and the proposed content is int 3. Double is
            // not assignable from int, so the check falls through to PropertyType.
            if (previousContent != null && previousContent.GetType().IsAssignableFrom(proposedContentType))
                return true;

            // If the content is of a sub-type and needs to be coerced.
            var expectedPropertyType = this.EditorSettings != null ? this.EditorSettings.PropertyType : null;
            if (expectedPropertyType == null || expectedPropertyType.IsAssignableFrom(proposedContentType))
                return true;

            // If the proposed content is convertible, set the content from the converted 
            // value and don't let the setter proceed. This will allow certain operations
            // such as `editor.Content = 50` to be converted into `editor.Content = "50.0"`
            // when the content type is a string.
            var convertibleProposal = proposedContent as IConvertible;
            // A value that is not IConvertible, such as most reference types, is kept as it is.
            if (convertibleProposal == null)
                return true;

            try
            {
                // This assignment re-enters OnContentChanged with the converted value. For
                // example, with PropertyType string, int 50 becomes "50" in the current culture.
                this.Content = Convert.ChangeType(convertibleProposal, expectedPropertyType);
                return false;
            }
            catch
            {
                // A failed conversion lets the original value through unchanged.
                return true;
            }
        }

        /// <summary>
        /// Reads the source property directly, using GetPropertyValue on the binding's DataItem
        /// with its path string, instead of reading the Content target. It returns the sentinel
        /// when there is no binding, DataItem or path.
        /// </summary>
        private object GetContentBindingSourceValue()
        {
            var bindingExpression = this.GetBindingExpression(ContentProperty);
            if (bindingExpression == null || bindingExpression.DataItem == null ||
                bindingExpression.ParentBinding == null || bindingExpression.ParentBinding.Path == null)
                return _UnknownValue;

            var editingValue = bindingExpression.DataItem.GetPropertyValue(bindingExpression.ParentBinding.Path.Path);

            if (editingValue == null)
                return null;

            // Converts toward PropertyType so the comparison matches content that
            // EnsureContentType has converted. Example: the source holds int 3 and PropertyType is
            // double, so it returns 3.0, which equals Content 3.0.
            var expectedPropertyType = this.EditorSettings != null ? this.EditorSettings.PropertyType : null;
            if (expectedPropertyType == null || expectedPropertyType.IsInstanceOfType(editingValue))
                return editingValue;

            if (!(editingValue is IConvertible))
                return editingValue;

            try
            {
                return System.Convert.ChangeType(editingValue, expectedPropertyType);
            }
            catch
            {
                return editingValue;
            }
        }

        /// <summary>
        /// The default is contentChanging: with an unknown source, a content change counts as dirty
        /// and a typed string does not. The cases that follow refine this when the source value is
        /// readable.
        /// </summary>
        private bool DetermineIsDirty(bool contentChanging, object newContent, string newContentString)
        {
            // Depending on the state of our binding source, and the current content, determine whether
            // we are dirty at this time.

            var isDirty = contentChanging;
            var contentBindingSourceValue = GetContentBindingSourceValue();
            if (contentBindingSourceValue != _UnknownValue)
            {
                if (contentChanging)
                {
                    // Example: source 3.0 and new content 3.0 give not dirty; new content 4.0
                    // gives dirty.
                    isDirty = !object.Equals(contentBindingSourceValue, newContent);
                }
                else if (!string.IsNullOrEmpty(newContentString))
                {
                    var settings = this.EditorSettings;
                    if (settings != null)
                    {
                        if (settings.ToStringValueConverter != null)
                        {
                            // Strings are compared exactly as the converter formats them. With the
                            // source at 3 and a converter producing "3", typing "3" is clean and
                            // typing "3.0" is dirty. Without settings or a converter, the result
                            // stays false.
                            var editingValue = settings.ToStringValueConverter.Convert(contentBindingSourceValue, typeof(string), this, CultureInfo.CurrentUICulture) as string;
                            isDirty = newContentString != editingValue;
                        }
                    }
                }
                else
                {
                    // Empty or null text is dirty only when the source holds a value. Example:
                    // source 3 and text "" give dirty.
                    isDirty = contentBindingSourceValue != null;
                }
            }

            return isDirty;
        }

        /// <summary>
        /// When EditingSettings.PropertyType is not supplied, we need to use our property bound content.
        /// We cannot set the value in the style setters, because the style of the editor derives from
        /// the context it sits in, which may include an editing template selecting an inner editor
        /// and applying the appropriate style.
        /// 
        /// To deal with this, we are running a routine manually, which custom EditingTemplateSelector
        /// implementations can use to determine valuable information.
        /// </summary>
        private void EnsureInheritedEditorSettingsProperties(EditorSettings settings)
        {
            if (settings == null)
                return;

            if (!_IsTemplateApplied)
                return;

            // Each property's local value is cleared first. Settings then fill it with
            // SetCurrentValue only if IsUnsetValue still reports it unset, so a binding, style or
            // template value wins, and stale settings values do not survive a settings change.
            this.ClearValue(ContentStringFormatProperty);
            // Runs in either direction: the settings' format fills an unset control, and an
            // existing control format fills the settings.
            if (ContentStringFormatProperty.IsUnsetValue(this, true) && settings.StringFormat != null)
                this.SetCurrentValue(ContentStringFormatProperty, settings.StringFormat);
            else if (this.ContentStringFormat != null)
                settings.StringFormat = this.ContentStringFormat;

            this.ClearValue(IsInCellEditingEnabledProperty);
            if (IsInCellEditingEnabledProperty.IsUnsetValue(this, true))
                this.SetCurrentValue(IsInCellEditingEnabledProperty, settings.IsInCellEditingEnabled);

            this.ClearValue(IsButtonHighlightedOnMouseOverProperty);
            if (IsButtonHighlightedOnMouseOverProperty.IsUnsetValue(this, true))
                this.SetCurrentValue(IsButtonHighlightedOnMouseOverProperty, settings.IsButtonHighlightedOnMouseOver);

            this.ClearValue(AlwaysShowTextBoxProperty);
            if (AlwaysShowTextBoxProperty.IsUnsetValue(this, true))
                this.SetCurrentValue(AlwaysShowTextBoxProperty, settings.AlwaysShowTextBox);

            this.ClearValue(CommitOnContentChangedProperty);
            if (CommitOnContentChangedProperty.IsUnsetValue(this, true))
                this.SetCurrentValue(CommitOnContentChangedProperty, settings.CommitOnContentChanged);

            // Style is assigned as a local value, which the ClearValue above removes on the next
            // call, so each settings change picks a fresh style from GetEditorStyle.
            this.ClearValue(StyleProperty);
            if (StyleProperty.IsUnsetValue(this, true))
                this.Style = settings.GetEditorStyle(this);
        }

        /// <summary>
        /// In order for EditingTemplateSelector implementations to work, GetSettings 
        /// must be able to read the value stored in this editor's ContentStringBinding.
        /// However, the ContentStringBinding depends on EditingSettings.ToStringValueConverter.
        /// This method applies and re-applies the binding whenever the EditingSettings is set,
        /// or when the automatic binding may need a new ToStringConverter.
        /// </summary>
        private void SetupContentStringBinding()
        {
            // ContentString 
            var binding = new Binding("Content")
            {
                Source = this
            };

            EditorSettings settings;
            // The converter and ContentStringValidationRule are attached only when there is no
            // ContentTemplate and settings exist. Otherwise ContentString carries the raw Content,
            // which HandleContentStringChanged ignores unless it is a string or null.
            if (this.ContentTemplate == null && (settings = this.EditorSettings) != null)
            {
                // The value converter that converts an editor's Content (its bound representation) into
                // its ContentString (the string that is displayed and edited in the template).
                binding.Converter = settings.ToStringValueConverter;
                // The editor is passed as the parameter, as it is in DetermineIsDirty, so the
                // converter can read the editor's settings.
                if (binding.Converter != null)
                    binding.ConverterParameter = this;

                // The validation rule that converts a proposed value in the editor template
                // (the string that is being keyed in) into the Content value (its property-bound representation).
                binding.ValidationRules.Add(new ContentStringValidationRule(this));
            }
            
            if (this.IsReadOnly)
            {
                // Read-only editors only display, and ContentString follows Content.
                binding.Mode = BindingMode.OneWay;
            }
            else
            {
                binding.Mode = BindingMode.TwoWay;
                // Typed text reaches Content only through the explicit UpdateSource calls in
                // UpdateContentFromContentString and HandleIsDropDownOpenChanged.
                binding.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
                binding.ValidatesOnDataErrors = true;
                binding.ValidatesOnDataErrors = true;
                // Raises Validation.Error on the editor when the typed text fails.
                binding.NotifyOnValidationError = true;
            }

            // Replaces any earlier ContentString binding, so repeated calls do not stack bindings.
            SetBinding(EditingContentControl.ContentStringProperty, binding);
        }

        void OpenDialogWindow()
        {
            // Returns without showing anything when there is no type, no public parameterless
            // constructor, or the instance is not a Window.
            var dialogWindowType = this.DialogWindowType;
            if (dialogWindowType == null)
                return;

            var constructor = dialogWindowType.GetConstructor(Type.EmptyTypes);
            if (constructor == null)
                return;

            var dialog = constructor.Invoke(null) as Window;
            if (dialog == null)
                return;

            // The dialog inherits the editor's effective visual style and receives the same
            // settings instance. The EditorSettings callback ignores it because it is not an
            // editor.
            VisualStyleManager.SetVisualStyle(dialog, VisualStyleManager.GetEffectiveVisualStyle(this));
            EditingContentControl.SetEditorSettings(dialog, this.EditorSettings);

            // Only DialogWindowEditorSettings customizes the dialog; other settings get the
            // generic setup below.
            var settings = this.EditorSettings as DialogWindowEditorSettings;
            var content = this.Content;

            if (settings != null)
            {
                // Create a new instance of the property type when there is no content yet.
                if (content == null && settings.CreateNewIfNull && settings.PropertyType != null)
                {
                    // The new instance lives only in the local variable. It reaches Content only
                    // if the dialog is accepted and the content is passed directly.
                    constructor = settings.PropertyType.GetConstructor(Type.EmptyTypes);
                    if (constructor != null)
                        content = constructor.Invoke(null);
                }

                if (!string.IsNullOrWhiteSpace(settings.DialogWindowTitle))
                    dialog.Title = settings.DialogWindowTitle;

                if (settings.DialogWindowStyle != null)
                    dialog.Style = settings.DialogWindowStyle;

                if (settings.DialogWindowContentTemplate != null)
                    dialog.ContentTemplate = settings.DialogWindowContentTemplate;

                if (settings.WindowContentBinding != null)
                    dialog.SetBinding(ContentControl.ContentProperty, settings.WindowContentBinding);

                if (!double.IsNaN(settings.WindowWidth))
                {
                    // The settings' width applies only when the dialog has not set its own width.
                    if (Window.WidthProperty.IsUnsetValue(dialog, true))
                        dialog.Width = settings.WindowWidth;
                }
                // InitialWindowMinSize is used only when this branch is not taken, that is, when
                // WindowHeight is NaN or the dialog already has a height. A WindowWidth alone does
                // not block it.
                if (!double.IsNaN(settings.WindowHeight) && Window.HeightProperty.IsUnsetValue(dialog, true))
                {
                    dialog.Height = settings.WindowHeight;
                }
                else if (settings.InitialWindowMinSize.Width > 0 || settings.InitialWindowMinSize.Height > 0)
                {
                    WindowBehavior.SetInitialMinSize(dialog, settings.InitialWindowMinSize);
                }
            }

            // Decided only when SizeToContent comes from nothing above its default or default
            // style. Both Width and Height unset gives WidthAndHeight, only Width unset gives
            // Width, only Height unset gives Height, and both set gives Manual.
            if (Window.SizeToContentProperty.IsUnsetValue(dialog, BaseValueSource.Default, BaseValueSource.DefaultStyle))
            {
                var sizeToContent = SizeToContent.Manual;
                if (Window.WidthProperty.IsUnsetValue(dialog, true))
                    sizeToContent = Window.HeightProperty.IsUnsetValue(dialog, true) ? SizeToContent.WidthAndHeight : SizeToContent.Width;
                else if (Window.HeightProperty.IsUnsetValue(dialog, true))
                    sizeToContent = SizeToContent.Height;
                dialog.SizeToContent = sizeToContent;
            }


            dialog.DataContext = this.DataContext;
            // Owner is null if the editor is not inside a window, and then the icon is not copied.
            dialog.Owner = Window.GetWindow(this);
            // Manual is WPF's default here, so only an explicit startup location chosen by the
            // dialog is kept.
            if (dialog.WindowStartupLocation == WindowStartupLocation.Manual)
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (Window.IconProperty.IsUnsetValue(dialog, true) && dialog.Owner != null)
                dialog.Icon = dialog.Owner.Icon;
            // The resource is looked up from this editor outward. A missing resource, or one that
            // is not a DataTemplate, leaves the template null.
            if (ContentControl.ContentTemplateProperty.IsUnsetValue(dialog, true))
                dialog.ContentTemplate = TryFindResource("DialogWindowContentTemplate") as DataTemplate;

            // True only when nothing, such as WindowContentBinding, already supplies the dialog's
            // content. Only then is the value passed in and read back.
            var directContent = ContentControl.ContentProperty.IsUnsetValue(dialog, true);
            if (directContent)
                dialog.Content = content;

            dialog.ShowActivated = true;
            var openingOrder = new RoutedEventArgs(DialogWindowOpeningEvent, dialog);
            this.RaiseEvent(openingOrder);
            // Returning here leaves IsDialogWindowOpen true and IsEditing unchanged.
            if (openingOrder.Handled)
                return; // Someone halted the chain - we have no business proceeding.

            // Edit mode starts before the modal call, so the editor shows its editing state behind
            // the dialog.
            this.IsEditing = true;
            // Give some warning to our settings that we're about to open the dialog.
            if (settings != null)
                settings.OnDialogWindowPreparedToOpen(dialog);

            // Only a DialogResult of true copies values back. False or null discards the dialog's
            // edits.
            if (dialog.ShowDialog() ?? false)
            {
                // Goes through OnContentChanged, which sets IsDirty and may commit.
                if (directContent)
                    this.Content = dialog.Content;

                // Refreshes the displayed text. IsDialogWindowOpen is still true at this point, so
                // HandleContentStringChanged ignores the resulting change.
                var bindingExpression = this.GetBindingExpression(ContentStringProperty);
                bindingExpression.UpdateTarget();
            }

            // Re-enters HandleIsDialogWindowOpenChanged with false.
            this.IsDialogWindowOpen = false;

            if (!this.IsInCellEditingEnabled)
                this.IsEditing = false;
            else
                this.Dispatcher.BeginInvoke(SetFocusInternal);
        }

        /// <summary>
        /// Runs on the raw typed string before the converter's ConvertBack. A mask check comes
        /// first, and the conversion is attempted only if the mask passes.
        /// </summary>
        private class ContentStringValidationRule : ValidationRule
        {
            private readonly EditingContentControl _Editor;

            public ContentStringValidationRule(EditingContentControl editor)
            {
                this.ValidationStep = ValidationStep.RawProposedValue;
                _Editor = editor;
            }

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                if (_Editor.EditorSettings == null)
                    return ValidationResult.ValidResult;

                var stringValue = value as string;
                // Non-string input, including null, passes and is left to the converter.
                if (stringValue == null)
                    return ValidationResult.ValidResult;

                var result = ValidateMask(stringValue, cultureInfo);
                if (result.IsValid)
                    result = ValidateConversion(stringValue, cultureInfo);

                return result;
            }

            private ValidationResult ValidateConversion(string value, CultureInfo cultureInfo)
            {
                var settings = _Editor.EditorSettings;
                // Without a PropertyType there is no target type to check against, so any text
                // passes.
                if (settings.PropertyType == null)
                    return ValidationResult.ValidResult;

                object convertedValue;
                try
                {
                    // Perform either a conversion (for enum types), or a parse (value types), or a direct cast (reference types).
                    convertedValue = settings.ToStringValueConverter.ConvertBack(value, settings.PropertyType, _Editor, cultureInfo);
                }
                catch (Exception ex)
                {
                    // A converter exception becomes the error text shown to the user.
                    return new ValidationResult(false, ex.Message);
                }

                // A null result is accepted. A result of the wrong type is rejected. Example: ""
                // converting to a non-matching object yields "(Empty) is not a valid value."
                if (convertedValue == null || settings.PropertyType.IsInstanceOfType(convertedValue))
                    return ValidationResult.ValidResult;

                if (string.IsNullOrEmpty(value))
                    value = "(Empty)";
                var message = string.Format("{0} is not a valid value.", value);
                return new ValidationResult(false, message);
            }

            private ValidationResult ValidateMask(string value, CultureInfo cultureInfo)
            {
                var settings = _Editor.EditorSettings;
                if (string.IsNullOrEmpty(settings.Mask))
                    return ValidationResult.ValidResult;

                // A new provider is built for each validation using the call's culture. The bool
                // result of Set is not used, so completeness is judged by MaskCompleted.
                var maskProvider = new System.ComponentModel.MaskedTextProvider(settings.Mask, cultureInfo);
                maskProvider.Set(value);
                // Example: mask "000" with text "12" fills two of three required digits, so
                // MaskCompleted is false and "Value is not complete." is returned.
                if (maskProvider.MaskCompleted)
                    return ValidationResult.ValidResult;

                return new ValidationResult(false, "Value is not complete.");
            }
        }

        #endregion Privates
    }
}
