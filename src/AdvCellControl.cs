/*
 * A table cell control that attaches to a row and a column definition, binds its content and
 * per-column settings to that definition, and tracks selection, hot-track highlighting and editing
 * through a templated editor part. Connect and Disconnect set up and release a cell for each row
 * and column pairing, and Connect applies the template first so the editor part and the template
 * flag exist before anything is bound. When IsEditable is true, events from the editor drive
 * IsEditing and IsDirty, and CommitPendingChanges or ClearPendingChanges then push the cell's
 * Content binding to its source or reload it from there. Setting IsSelected to true passes through
 * a coercion that raises BeforeSelected, and a change updates the column's selected-row list and
 * the SelectionState visual state. Mouse press and release reach HandleClick through class
 * handlers, and a left-button drag hands control to a static helper that captures the mouse,
 * auto-scrolls and extends the selection cell by cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xaml;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Templates can define these states. GoToCommonState and the IsEnabledChanged handler added in
    /// OnApplyTemplate request the CommonStates names. GoToSelectionState requests the name of a
    /// CellSelectionState value.
    /// </summary>
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Selected")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Unselected")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "InactiveSelected")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "SelectedByColumn")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Normal")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Highlighted")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Disabled")]
    [System.ComponentModel.DesignTimeVisible(false)]
    public class AdvCellControl : ContentControl
    {
        #region Static Constructor

        /// <summary>
        /// Runs once for the type. Other members depend on its registrations: the default style
        /// key, the two mouse class handlers and the IsEditing callback.
        /// </summary>
        static AdvCellControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvCellControl),
                new FrameworkPropertyMetadata(typeof(AdvCellControl)));

            // The last argument, true, registers the handlers for events that are already handled,
            // so they also run when a child element such as the editor has handled the mouse
            // event. Each handler then consults SelectOnHandledMouseEventInternal to decide
            // whether that case still counts as a click.
            EventManager.RegisterClassHandler(typeof(AdvCellControl), MouseUpEvent, new MouseButtonEventHandler(HandleMouseUp), true);
            EventManager.RegisterClassHandler(typeof(AdvCellControl), MouseDownEvent, new MouseButtonEventHandler(HandleMouseDown), true);
            ValidationErrorAdorner.RegisterClassErrorAdorner(typeof(AdvCellControl));
            // IsEditing is read-only and owned by EditingContentControl, so overriding its
            // metadata needs that class's key. The callback gives this type its own reaction: it
            // switches the visual state and raises IsEditingChanged.
            IsEditingProperty.OverrideMetadata(typeof(AdvCellControl), new UIPropertyMetadata(false, (s, e) => ((AdvCellControl)s).HandleIsEditingChanged()), EditingContentControl.IsEditingPropertyKey);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by OnSelected, and only while the cell is fully connected, after IsSelected has
        /// become true.
        /// </summary>
        public static readonly RoutedEvent SelectedEvent =
            EventManager.RegisterRoutedEvent("Selected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvCellControl));

        public event RoutedEventHandler Selected
        {
            add { AddHandler(SelectedEvent, value); }
            remove { RemoveHandler(SelectedEvent, value); }
        }

        /// <summary>
        /// Raised by OnUnselected, and only while the cell is fully connected, after IsSelected has
        /// become false.
        /// </summary>
        public static readonly RoutedEvent UnselectedEvent =
            EventManager.RegisterRoutedEvent("Unselected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvCellControl));

        public event RoutedEventHandler Unselected
        {
            add { AddHandler(UnselectedEvent, value); }
            remove { RemoveHandler(UnselectedEvent, value); }
        }

        /// <summary>
        /// Raised from inside the coercion of IsSelected each time a true value is coerced. A
        /// handler that sets Handled makes the coercion return false, which cancels the selection.
        /// </summary>
        public static readonly RoutedEvent BeforeSelectedEvent =
            EventManager.RegisterRoutedEvent("BeforeSelected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvCellControl));

        public event RoutedEventHandler BeforeSelected
        {
            add { AddHandler(BeforeSelectedEvent, value); }
            remove { RemoveHandler(BeforeSelectedEvent, value); }
        }

        /// <summary>
        /// Raised by BeginEdit before the editor starts. A handler that sets Handled makes
        /// BeginEdit return false and the cell stays out of edit mode.
        /// </summary>
        public static readonly RoutedEvent EditBeginningEvent =
            EventManager.RegisterRoutedEvent("EditBeginning", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvCellControl));

        public event RoutedEventHandler EditBeginning
        {
            add { AddHandler(EditBeginningEvent, value); }
            remove { RemoveHandler(EditBeginningEvent, value); }
        }

        /// <summary>
        /// Raised by CommitPendingChanges, only after the Content binding has written to its source
        /// without a validation error.
        /// </summary>
        public static readonly RoutedEvent EditCommittedEvent =
            EventManager.RegisterRoutedEvent("EditCommitted", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvCellControl));

        public event RoutedEventHandler EditCommitted
        {
            add { AddHandler(EditCommittedEvent, value); }
            remove { RemoveHandler(EditCommittedEvent, value); }
        }

        /// <summary>
        /// Raised from the IsDirty property-changed callback, so it fires on each transition in
        /// either direction.
        /// </summary>
        public static readonly RoutedEvent IsDirtyChangedEvent =
            EventManager.RegisterRoutedEvent("IsDirtyChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvCellControl));

        public event RoutedEventHandler IsDirtyChanged
        {
            add { AddHandler(IsDirtyChangedEvent, value); }
            remove { RemoveHandler(IsDirtyChangedEvent, value); }
        }

        public static readonly RoutedEvent IsEditingChangedEvent =
            EventManager.RegisterRoutedEvent("IsEditingChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvCellControl));

        public event RoutedEventHandler IsEditingChanged
        {
            add { AddHandler(IsEditingChangedEvent, value); }
            remove { RemoveHandler(IsEditingChangedEvent, value); }
        }
        #endregion

        #region Properties

        /// <summary>
        /// The template part named "Editor", looked up in OnApplyTemplate. If the template has no
        /// such part this is null, and every edit, commit and clear method returns at once.
        /// </summary>
        public EditingContentControl Editor { get; private set; }

        /// <summary>
        /// Assigned in Connect and not cleared by Disconnect. Many handlers read
        /// ParentRow.ParentTable without a null check, so they rely on Connect having run first.
        /// </summary>
        public AdvRowControl ParentRow { get; private set; }

        /// <summary>
        /// Yields -1 when no column definition is attached.
        /// </summary>
        internal int IndexInRow
        {
            get { return CellDefinition == null ? -1 : CellDefinition.IndexInParent; }
        }

        /// <summary>
        /// Becomes true at the very end of Connect and false at the start of Disconnect. The
        /// Unloaded handler reads it to decide whether to keep the content.
        /// </summary>
        public bool IsConnected { get; protected set; }

        /// <summary>
        /// True only while Connect is running. HandleIsSelectedChanged uses it to record the
        /// selection restored during Connect, while still holding back Selected and Unselected
        /// events.
        /// </summary>
        protected bool IsConnecting { get; set; }

        public BeginEditTriggerMode BeginEditTriggerMode
        {
            get { return (BeginEditTriggerMode)GetValue(BeginEditTriggerModeProperty); }
            set { SetValue(BeginEditTriggerModeProperty, value); }
        }
        /// <summary>
        /// With the default ClickOrKeyDownSelected, a click or typing starts editing only when the
        /// cell or its row is already selected. CanBeginEdit holds the full rules.
        /// </summary>
        public static readonly DependencyProperty BeginEditTriggerModeProperty =
            DependencyProperty.Register("BeginEditTriggerMode", typeof(BeginEditTriggerMode), typeof(AdvCellControl), new UIPropertyMetadata(BeginEditTriggerMode.ClickOrKeyDownSelected));

        /// <summary>
        /// Read-only from outside. Connect sets it. The Unloaded handler or Disconnect clears it
        /// when the cell is no longer connected.
        /// </summary>
        private static readonly DependencyPropertyKey _CellDefinitionPropertyKey
            = DependencyProperty.RegisterReadOnly("CellDefinition", typeof(ColumnDefinition), typeof(AdvCellControl), new UIPropertyMetadata(null));

        public static readonly DependencyProperty CellDefinitionProperty
            = _CellDefinitionPropertyKey.DependencyProperty;

        public ColumnDefinition CellDefinition
        {
            get { return (ColumnDefinition)GetValue(CellDefinitionProperty); }
            private set { SetValue(_CellDefinitionPropertyKey, value); }
        }

        public ClickMode ClickMode
        {
            get { return (ClickMode)GetValue(ClickModeProperty); }
            set { SetValue(ClickModeProperty, value); }
        }

        /// <summary>
        /// BeginEdit copies this template to the editor's EditingTemplate.
        /// SetPropertiesFromDefinition usually binds it to the column's CellEditTemplate.
        /// </summary>
        public static readonly DependencyProperty EditTemplateProperty = DependencyProperty.Register(
          "EditTemplate", typeof(ControlTemplate), typeof(AdvCellControl), new PropertyMetadata(null));

        public ControlTemplate EditTemplate
        {
            get { return (ControlTemplate)GetValue(EditTemplateProperty); }
            // SetCurrentValue changes the value without removing a binding that SetPropertyBinding
            // placed on the property.
            set { SetCurrentValue(EditTemplateProperty, value); }
        }

        /// <summary>
        /// Picked by EnsureEditorStyle from the column. The setter uses SetCurrentValue, so
        /// assigning through it leaves any binding or style value in place.
        /// </summary>
        public static readonly DependencyProperty EditorStyleProperty = DependencyProperty.Register(
          "EditorStyle", typeof(Style), typeof(AdvCellControl), new UIPropertyMetadata(null));

        public Style EditorStyle
        {
            get { return (Style)GetValue(EditorStyleProperty); }
            set { SetCurrentValue(EditorStyleProperty, value); }
        }


        /// <summary>
        /// The setter is private. It becomes true when the editor reports a change, and becomes
        /// false after a successful commit, a clear, or when the edited Content matches the source
        /// value again.
        /// </summary>
        private static readonly DependencyPropertyKey _IsDirtyPropertyKey =
            DependencyProperty.RegisterReadOnly("IsDirty", typeof(bool), typeof(AdvCellControl),
                new UIPropertyMetadata(false, (s, e) => ((AdvCellControl)s).HandleIsDirtyChanged()));

        public static readonly DependencyProperty IsDirtyProperty = _IsDirtyPropertyKey.DependencyProperty;

        public bool IsDirty
        {
            get { return (bool)GetValue(IsDirtyProperty); }
            private set { SetValue(_IsDirtyPropertyKey, value); }
        }

        /// <summary>
        /// Each change re-runs SetupEditorEventHandlers, which attaches the editor handlers when
        /// the value becomes true and detaches them when it becomes false.
        /// </summary>
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
          "IsEditable", typeof(bool), typeof(AdvCellControl), new PropertyMetadata(false,
              (s, e) => ((AdvCellControl)s).SetupEditorEventHandlers()));

        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        /// <summary>
        /// Shares the IsEditing property of EditingContentControl. Only
        /// HandleEditorIsEditingChanged sets it here, and it is true only while the cell is
        /// editable and the editor is editing.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty = EditingContentControl.IsEditingProperty.AddOwner(typeof(AdvCellControl));

        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            private set { SetValue(EditingContentControl.IsEditingPropertyKey, value); }
        }

        /// <summary>
        /// Hot-track flag set by OnMouseMove and cleared by OnMouseLeave. Its callback switches the
        /// CommonStates visual state.
        /// </summary>
        public static readonly DependencyProperty IsHighlightedProperty = DependencyProperty.Register(
           "IsHighlighted", typeof(bool), typeof(AdvCellControl), new UIPropertyMetadata(false, (s, e) => ((AdvCellControl)s).GoToCommonState()));

        public bool IsHighlighted
        {
            get { return (bool)GetValue(IsHighlightedProperty); }
            set { SetCurrentValue(IsHighlightedProperty, value); }
        }

        /// <summary>
        /// The effective value also depends on the row. IsSelectableInternal requires both the cell
        /// and its row to be selectable.
        /// </summary>
        public static readonly DependencyProperty IsSelectableProperty = DependencyProperty.Register(
            "IsSelectable", typeof(bool), typeof(AdvCellControl), new PropertyMetadata(true));

        public bool IsSelectable
        {
            get { return (bool)GetValue(IsSelectableProperty); }
            set { SetValue(IsSelectableProperty, value); }
        }

        /// <summary>
        /// A value of true is coerced to false when the cell or its row is not selectable, or when
        /// a BeforeSelected handler sets Handled. A value of false is never changed. Example: if
        /// the row has IsSelectable false, then IsSelected = true ends up false, and no Selected
        /// event is raised.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(AdvCellControl),
            new UIPropertyMetadata(false, (s, e) => ((AdvCellControl)s).HandleIsSelectedChanged((bool)e.NewValue),
            (s, v) =>
            {
                if ((bool)v)
                {
                    AdvCellControl cell = (AdvCellControl)s;
                    if (!cell.IsSelectableInternal)
                        return false;
                    if (cell.FireBeforeSelected())
                        return false;
                }
                return v;
            }));

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// GoToSelectionState uses each member's name as a visual state name, so renaming a member
        /// changes which template state is requested.
        /// </summary>
        protected internal enum CellSelectionState { Unselected, Selected, SelectedInactive, SelectedByColumn }

        /// <summary>
        /// Only EnsureSelectionState computes it. Its callback moves the visual state and manages
        /// the table's IsActiveChanged subscription.
        /// </summary>
        private static readonly DependencyPropertyKey _SelectionStatePropertyKey
            = DependencyProperty.RegisterReadOnly("SelectionState", typeof(AdvCellControl.CellSelectionState),
            typeof(AdvCellControl), new PropertyMetadata(AdvCellControl.CellSelectionState.Unselected, (s, e) => ((AdvCellControl)s).HandleSelectionStateChanged((AdvCellControl.CellSelectionState)e.OldValue, (AdvCellControl.CellSelectionState)e.NewValue)));

        internal static readonly DependencyProperty SelectionStateProperty = _SelectionStatePropertyKey.DependencyProperty;

        protected internal AdvCellControl.CellSelectionState SelectionState
        {
            get { return (AdvCellControl.CellSelectionState)GetValue(SelectionStateProperty); }
            private set { SetValue(_SelectionStatePropertyKey, value); }
        }

        /// <summary>
        /// Defaults to true. OnApplyTemplate binds it to the row's value when the cell has none of
        /// its own.
        /// </summary>
        public static readonly DependencyProperty SelectOnHandledMouseEventProperty =
            DependencyProperty.Register("SelectOnHandledMouseEvent", typeof(bool), typeof(AdvCellControl), new UIPropertyMetadata(true));

        // Declared after the IsSelected, IsSelectable and SelectOnHandledMouseEvent properties: reading
        // AdvRowControl here runs its static initializer, which adds itself as owner of those three.
        public static readonly DependencyProperty ClickModeProperty =
            AdvRowControl.ClickModeProperty.AddOwner(typeof(AdvCellControl));

        /// <summary>
        /// The mouse class handlers read SelectOnHandledMouseEventInternal, which is also true
        /// whenever the row uses row-level editing.
        /// </summary>
        [System.ComponentModel.Browsable(true), Description("Determines whether the cell should be selected in the case where the mouse down event is marked as Handled at the time it is recieved."), Category("Behavior")]
        public bool SelectOnHandledMouseEvent
        {
            get { return (bool)GetValue(SelectOnHandledMouseEventProperty); }
            set { SetValue(SelectOnHandledMouseEventProperty, value); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false when there is no editor, when the cell is not editable, or when
        /// EditBeginning is handled. Returns true when the cell is already editing (no event is
        /// raised again) or when the editor has been started. IsEditing is not set here: it follows
        /// later from the editor's IsEditingChanged event.
        /// </summary>
        public bool BeginEdit(string initialValue = null)
        {
            if (Editor == null || !IsEditable)
                return false;

            if (IsEditing)
                return true;

            RoutedEventArgs e = new RoutedEventArgs(EditBeginningEvent, this);
            OnEditBeginning(e);
            if (e.Handled)
                return false;

            // The editing template is reset first, so a template from an earlier edit does not
            // stay on the editor when EditTemplate is now null.
            Editor.ClearValue(EditingContentControl.EditingTemplateProperty);
            if (EditTemplate != null)
                Editor.EditingTemplate = EditTemplate;

            // initialValue carries typed text from OnPreviewTextInput. Mouse-triggered edits pass
            // null.
            Editor.BeginEdit(initialValue);

            return true;
        }

        /// <summary>
        /// Ends the editor with Cancel, then reverts the cell through ClearPendingChanges. In
        /// GotFocus trigger mode, if focus is still inside the cell, it starts editing again
        /// straight away so a focused cell stays in edit mode.
        /// </summary>
        public void CancelEdit()
        {
            if (Editor == null)
                return;

            if (Editor.IsEditing)
                Editor.EndEdit(EditEndingAction.Cancel);

            ClearPendingChanges();

            if (IsKeyboardFocusWithin && BeginEditTriggerMode == BeginEditTriggerMode.GotFocus)
                BeginEdit();
        }

        /// <summary>
        /// With exitEditingMode true, the editor ends with Commit and re-entry for GotFocus mode is
        /// scheduled. With false, the editor only pushes its pending value and stays open. In both
        /// cases the cell's own value is then written to the source, unless the row is in row-level
        /// edit.
        /// </summary>
        public void CommitEdit(bool exitEditingMode)
        {
            if (Editor == null)
                return;

            if (Editor.IsEditing && exitEditingMode)
            {
                Editor.EndEdit(EditEndingAction.Commit);

                // The check runs at ContextIdle, after the input and focus changes currently
                // queued, so IsKeyboardFocusWithin reflects where focus ended up after EndEdit.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsKeyboardFocusWithin && BeginEditTriggerMode == BeginEditTriggerMode.GotFocus)
                        BeginEdit();
                }), DispatcherPriority.ContextIdle);
            }
            else
                Editor.CommitPendingChanges();

            // While the row itself is editing, the cell's dirty value stays pending so the row can
            // commit or cancel it as a whole.
            if (!ParentRow.IsEditing && IsDirty)
                CommitPendingChanges();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // SetupEditorEventHandlers and SetPropertiesFromDefinition do nothing until this flag
            // is set. Nothing in this class clears it again.
            _IsTemplateApplied = true;

            Editor = GetTemplateChild("Editor") as EditingContentControl;

            if (IsEditable)
                SetupEditorEventHandlers();

            // Switches straight to Normal or Disabled. Highlighted is only chosen by
            // GoToCommonState when IsHighlighted changes.
            IsEnabledChanged += (a, b) => VisualStateManager.GoToState(this, IsEnabled ? "Normal" : "Disabled", true);

            // Binds only when DependencyExtensions.IsUnsetValue reports no value on the cell, so a
            // value given on the cell itself wins over the row's.
            if (ParentRow != null && DependencyExtensions.IsUnsetValue(SelectOnHandledMouseEventProperty, this, true))
                this.Bind(SelectOnHandledMouseEventProperty, ParentRow, "SelectOnHandledMouseEvent");

            // SelectionState may have been computed before the template existed, so it is
            // re-evaluated now that visual states are available.
            EnsureSelectionState();

            // If the cell is disconnected while still loaded, Disconnect keeps its content and
            // definition. This handler clears them when the cell unloads. A cell that was
            // reconnected in the meantime keeps them.
            Unloaded += (a, b) =>
            {
                if (IsConnected)
                    return;

                ClearValue(ContentProperty);
                ClearValue(_CellDefinitionPropertyKey);
            };
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Setting directional navigation to Continue lets arrow keys move focus out of the cell to
        /// neighboring elements. While editing, keys go to OnKeyDownEditing instead.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Continue);

            if (IsEditing)
            {
                OnKeyDownEditing(e);
                return;
            }

            // Handle keydown events for selection mode
            if (e.Key == Key.Return && ParentRow.ParentTable.SelectionMode == SelectionMode.Multiple && IsSelectableInternal)
            {
                // Return toggles selection only in Multiple mode, and the toggle still passes
                // through the IsSelected coercion.
                IsSelected = !IsSelected;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Right and unmodified Tab move focus right from the cell. Left and Shift+Tab move
        /// Previous from the focused element. A key is marked handled only when focus actually
        /// moved, and a backward move must also not land on the editor or the cell itself;
        /// otherwise the key continues so an outer handler can move to another cell. Tab with other
        /// modifiers is left alone.
        /// </summary>
        private void OnKeyDownEditing(KeyEventArgs e)
        {
            UIElement last = Keyboard.FocusedElement as UIElement;

            switch (e.Key)
            {
                case Key.Right:
                    if (MoveFocus(new TraversalRequest(FocusNavigationDirection.Right)))
                        e.Handled = last != Keyboard.FocusedElement;
                    break;
                case Key.Left:
                    if (last != null && last.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous)))
                        e.Handled = last != Keyboard.FocusedElement && Keyboard.FocusedElement != Editor && Keyboard.FocusedElement != this;
                    break;
                case Key.Tab:
                    switch (Keyboard.Modifiers)
                    {
                        case ModifierKeys.None:
                            if (MoveFocus(new TraversalRequest(FocusNavigationDirection.Right)))
                                e.Handled = last != Keyboard.FocusedElement;
                            break;
                        case ModifierKeys.Shift:
                            if (last != null && last.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous)))
                                e.Handled = last != Keyboard.FocusedElement && Keyboard.FocusedElement != Editor && Keyboard.FocusedElement != this;
                            break;
                    }
                    break;
            }
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);

            if (IsEditing)
                return;

            // Handled is set whenever the trigger mode allows an edit, even when the filter below
            // does not call BeginEdit. That text is then consumed without starting an edit.
            e.Handled = IsEditable && CanBeginEdit(e.RoutedEvent, BeginEditTriggerMode, IsSelected || ParentRow.IsSelected);
            if (e.Handled)
            {
                var text = e.Text;
                // Whitespace-only text becomes null, so the editor starts without an initial
                // value.
                if (string.IsNullOrWhiteSpace(text))
                    text = null;

                // Starts editing only when every character is a letter, digit or punctuation.
                // Examples: "a" gives BeginEdit("a"), and " " gives BeginEdit(null). "+" and "$"
                // are symbols rather than punctuation, so they start nothing, although the event
                // is still handled.
                if (text is null || !text.Any(c => !char.IsLetterOrDigit(c) && !char.IsPunctuation(c)))
                    BeginEdit(text);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Releases the capture taken by SelectionExtenderHelper. The LostMouseCapture event
            // that follows detaches the helper's handlers.
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            // A double-click during editing is swallowed, so it does not bubble to the row or the
            // table.
            if (IsEditing)
            {
                e.Handled = true;
                return;
            }

            e.Handled = IsEditable && CanBeginEdit(e.RoutedEvent, BeginEditTriggerMode, IsSelected || ParentRow.IsSelected);
            if (e.Handled)
                BeginEdit();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // No highlight is set while a button is pressed, because a drag or selection is in
            // progress, or when the cell cannot be selected. An earlier highlight stays until the
            // mouse leaves.
            if (!IsSelectableInternal || e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
                return;

            // Becomes false when the table has HotTrack off or the cell is editing.
            IsHighlighted = ParentRow.ParentTable.HotTrack && !IsEditing;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (ParentRow == null || ParentRow.ParentTable == null)
                return;

            // Entering the cell with the left button held starts an extended selection from here,
            // but only in Extended mode, while no editing is under way in the table, and when the
            // table is not a drag source.
            bool doExtendSelection = IsSelectableInternal && e.LeftButton == MouseButtonState.Pressed && ParentRow.ParentTable.SelectionMode == SelectionMode.Extended && !ParentRow.ParentTable.IsEditingWithin && !DragDrop.GetIsDragSource(ParentRow.ParentTable);
            if (doExtendSelection)
                e.Handled = SelectionExtenderHelper.ExtendSelection(this);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            IsHighlighted = false;

            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Under a finite width constraint the cell reports the full available width, so it fills
        /// its column. Example: a constraint 120 wide with content 40 wide gives 120. An infinite,
        /// NaN or MaxValue width keeps the content's width.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size measured = base.MeasureOverride(constraint);

            if (constraint.Width != double.MaxValue && !double.IsNaN(constraint.Width) && !double.IsInfinity(constraint.Width))
                measured.Width = constraint.Width;

            return measured;
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);

            if (Editor == null)
                return;

            // When focus arrives on an editable cell: GotFocus mode starts editing, and other
            // modes move focus into the editor at ContextIdle unless it already has focus.
            if (IsKeyboardFocusWithin)
            {
                if (IsEditable)
                {
                    if (BeginEditTriggerMode == BeginEditTriggerMode.GotFocus)
                        BeginEdit();
                    else if (!Editor.IsKeyboardFocusWithin)
                        Dispatcher.BeginInvoke(new Action(Editor.SetFocusInternal), DispatcherPriority.ContextIdle);
                }
            }
            else
            {
                // When focus leaves, nothing is committed while an editor dialog or a context menu
                // inside the cell has taken focus. Otherwise the value is committed, and the
                // editor stays open only when the window exists but is not active, such as after
                // switching to another application.
                if (!Editor.IsDialogWindowOpen && !this.IsContextMenuOpenWithin())
                {
                    Window window = Window.GetWindow(this);
                    CommitEdit(window == null || window.IsActive);
                }
            }

            // Runs for every focus change, including on cells that are not editable.
            GoToFocusedState(IsKeyboardFocusWithin);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Attaches a cell to a row and a column, first disconnecting it if it was connected. The
        /// template is applied before any binding so the editor part exists. Content, style and
        /// property bindings are rebuilt only when the column definition differs from the current
        /// one. Selection is restored from the table unless IsSelected has its own binding.
        /// </summary>
        protected internal virtual void Connect(AdvRowControl row, ColumnDefinition cellDefinition)
        {
            if (IsConnected)
                Disconnect();

            IsConnecting = true;

            ParentRow = row;

            // SetPropertiesFromDefinition returns without the template flag, and EnsureEditorStyle
            // and SetContentFromDefaultValue read the editor, so this call has to come before
            // them.
            if (!_IsTemplateApplied)
                ApplyTemplate();

            // SetCurrentValue gives the cell the row's data context without replacing any binding
            // on DataContext.
            if (DataContext != ParentRow.DataContext)
                SetCurrentValue(System.Windows.FrameworkElement.DataContextProperty, ParentRow.DataContext);

            if (cellDefinition != CellDefinition)
            {
                // Clearing Content and Style first means values from the previous column do not
                // leak into the new one.
                ClearValue(ContentProperty);
                ClearValue(StyleProperty);

                if (cellDefinition != null)
                {
                    if (cellDefinition.CellStyle != null)
                        Style = cellDefinition.CellStyle;

                    EnsureEditorStyle(cellDefinition);

                    SetPropertiesFromDefinition(cellDefinition);
                }

                SetContentBinding(cellDefinition);

                CellDefinition = cellDefinition;
            }

            // Subscribes on every Connect. The Disconnect call at the top of Connect removes the
            // previous subscription, so there is one subscription per connection.
            if (CellDefinition != null)
                CellDefinition.PropertyChanged += HandleCellDefinitionPropertyChanged;

            if (GetBindingExpression(IsSelectedProperty) == null)
                IsSelected = ParentRow.ParentTable.ShouldCellBeSelected(this);

            // Tells the row that it contains a selected cell.
            if (IsSelected)
                ParentRow.IsCellSelectedWithin = true;

            EnsureSelectionState();

            IsConnected = true;
            IsConnecting = false;
        }

        /// <summary>
        /// IsConnected is cleared first, so clearing IsSelected below makes HandleIsSelectedChanged
        /// return early. In that case no Unselected event is raised and the column's
        /// SelectedCellRowItems is not changed.
        /// </summary>
        protected internal virtual void Disconnect()
        {
            IsConnected = false;

            if (CellDefinition != null)
                CellDefinition.PropertyChanged -= HandleCellDefinitionPropertyChanged;

            ClearValue(IsSelectedProperty);

            // A cell that is not loaded will get no Unloaded event to clear it later, so its
            // content and definition are cleared here. A loaded cell is cleared by the Unloaded
            // handler instead.
            if (!IsLoaded)
            {
                ClearValue(ContentProperty);
                ClearValue(_CellDefinitionPropertyKey);
            }
        }

        /// <summary>
        /// True only when both the cell and its row are selectable. A cell with no row uses its own
        /// IsSelectable alone.
        /// </summary>
        protected virtual bool IsSelectableInternal
        {
            get
            {
                bool isSelectable = IsSelectable;

                if (isSelectable && ParentRow != null)
                    isSelectable = ParentRow.IsSelectable;

                return isSelectable;
            }
        }

        protected virtual void OnSelected()
        {
            RoutedEventArgs e = new RoutedEventArgs(AdvCellControl.SelectedEvent, this);
            RaiseEvent(e);
        }

        protected virtual void OnUnselected()
        {
            RoutedEventArgs e = new RoutedEventArgs(AdvCellControl.UnselectedEvent, this);
            RaiseEvent(e);
        }

        /// <summary>
        /// The caller reads Handled after this returns. FireBeforeSelected treats Handled as a
        /// cancellation.
        /// </summary>
        protected void OnBeforeSelected(RoutedEventArgs e)
        {
            RaiseEvent(e);
        }

        protected virtual void OnEditBeginning(RoutedEventArgs args)
        {
            RaiseEvent(args);
        }

        protected virtual void OnEditCommitted()
        {
            RoutedEventArgs e = new RoutedEventArgs(AdvCellControl.EditCommittedEvent, this);
            RaiseEvent(e);
        }

        protected virtual void OnIsDirtyChanged()
        {
            RoutedEventArgs e = new RoutedEventArgs(AdvCellControl.IsDirtyChangedEvent, this);
            RaiseEvent(e);
        }

        protected virtual void OnIsEditingChanged()
        {
            RoutedEventArgs e = new RoutedEventArgs(AdvCellControl.IsEditingChangedEvent, this);
            RaiseEvent(e);
        }

        protected virtual void GoToSelectionState(AdvCellControl.CellSelectionState state)
        {
            // Requests the visual state named after the enum member, such as "SelectedByColumn".
            VisualStateManager.GoToState(this, state.ToString(), true);
        }

        /// <summary>
        /// Commits in two stages. First the editor pushes its value into the cell's Content, which
        /// can already clear IsDirty through HandleEditorIsDirtyChanged. Then the Content binding
        /// writes to the source. EditCommitted is raised and IsDirty cleared only when the update
        /// has no error, so a failed update leaves the cell dirty and a later commit tries again.
        /// </summary>
        internal void CommitPendingChanges()
        {
            if (!IsDirty || Editor == null)
                return;

            if (Editor.IsDirty)
            {
                Editor.CommitPendingChanges();

                if (!IsDirty)
                    return;
            }

            // Without a Content binding the cell stays dirty.
            BindingExpression be = GetBindingExpression(ContentControl.ContentProperty);
            if (be == null)
                return;

            be.UpdateSource();

            if (!be.HasError)
            {
                OnEditCommitted();

                IsDirty = false;
            }
        }

        /// <summary>
        /// On an ordinary row, the editor discards its value and Content is reloaded from the
        /// source. When row-level editing is off, an open edit transaction on the item collection
        /// is also cancelled. On the new-item placeholder row, Content goes back to its default.
        /// Both paths end with IsDirty false.
        /// </summary>
        internal void ClearPendingChanges()
        {
            if (!IsDirty || Editor == null)
                return;

            if (!ParentRow.IsNewItemPlaceholderRow)
            {
                if (Editor.IsDirty)
                {
                    Editor.ClearPendingChanges();

                    if (!IsDirty)
                        return;
                }

                BindingExpression be = GetBindingExpression(ContentControl.ContentProperty);

                if (be != null && be.ParentBinding != null)
                    be.UpdateTarget();

                if (!ParentRow.IsByRowEditingEnabled && ParentRow.ItemOwner != null)
                {
                    ItemsCollection colection = ParentRow.ItemOwner.Items;

                    if (colection != null && colection.IsEditingItem)
                        colection.CancelEdit();
                }
            }

            else
                SetContentFromDefaultValue(CellDefinition);

            IsDirty = false;
        }

        /// <summary>
        /// Decides from the event and the trigger mode whether editing may start. KeyDown and
        /// PreviewTextInput use the same rules. Any other event, such as the MouseDown or MouseUp
        /// passed by HandleClick, is treated as a click. Example: with ClickOrKeyDownSelected, a
        /// key press starts editing only when isSelected is true, and DoubleClick modes never start
        /// on a single click.
        /// </summary>
        internal static bool CanBeginEdit(RoutedEvent initiatingEvent, BeginEditTriggerMode triggerMode, bool isSelected)
        {
            bool result = false;

            if (initiatingEvent == Control.MouseDoubleClickEvent)
            {
                if (triggerMode == BeginEditTriggerMode.DoubleClick || triggerMode == BeginEditTriggerMode.DoubleClickOrKeyDown)
                    result = true;
                else if (isSelected && (triggerMode == BeginEditTriggerMode.DoubleClickSelected || triggerMode == BeginEditTriggerMode.DoubleClickOrKeyDownSelected))
                    result = true;
            }
            else if (initiatingEvent == UIElement.KeyDownEvent)
            {
                if (triggerMode == BeginEditTriggerMode.ClickOrKeyDown || triggerMode == BeginEditTriggerMode.DoubleClickOrKeyDown)
                    result = true;
                else if (isSelected && (triggerMode == BeginEditTriggerMode.ClickOrKeyDownSelected || triggerMode == BeginEditTriggerMode.DoubleClickOrKeyDownSelected))
                    result = true;
            }
            else if (initiatingEvent == UIElement.PreviewTextInputEvent)
            {
                if (triggerMode == BeginEditTriggerMode.ClickOrKeyDown || triggerMode == BeginEditTriggerMode.DoubleClickOrKeyDown)
                    result = true;
                else if (isSelected && (triggerMode == BeginEditTriggerMode.ClickOrKeyDownSelected || triggerMode == BeginEditTriggerMode.DoubleClickOrKeyDownSelected))
                    result = true;
            }
            else
            {
                if (triggerMode == BeginEditTriggerMode.Click || triggerMode == BeginEditTriggerMode.ClickOrKeyDown)
                    result = true;
                else if (isSelected && (triggerMode == BeginEditTriggerMode.ClickSelected || triggerMode == BeginEditTriggerMode.ClickOrKeyDownSelected))
                    result = true;
            }

            return result;
        }

        #endregion

        #region Sub-types

        /// <summary>
        /// A static helper, so it tracks a single pivot cell shared by all cells. _PivotCell is
        /// non-null while the pivot has mouse capture, and only one drag selection can run at a
        /// time.
        /// </summary>
        private static class SelectionExtenderHelper
        {
            private static AdvCellControl _PivotCell = null;

            /// <summary>
            /// Returns false when a drag is already running, when there is no table, or when an
            /// unselected pivot is refused by the table. It returns true even if mouse capture
            /// fails, but then later mouse moves are not tracked.
            /// </summary>
            public static bool ExtendSelection(AdvCellControl pivotCell)
            {
                if (_PivotCell != null)
                    return false;

                if (pivotCell.ParentRow == null || pivotCell.ParentRow.ParentTable == null)
                    return false;

                if (!pivotCell.IsSelected && !pivotCell.ParentRow.ParentTable.ExtendSelection(pivotCell))
                    return false;

                // With capture, later moves and the button release reach the pivot cell even when
                // the pointer is over other cells or outside the table.
                if (pivotCell.CaptureMouse())
                {
                    pivotCell.MouseMove += pivotRow_MouseMove;
                    pivotCell.MouseUp += pivotRow_MouseUp;
                    pivotCell.LostMouseCapture += pivotRow_LostMouseCapture;

                    _PivotCell = pivotCell;
                }

                return true;
            }

            private static void pivotRow_MouseMove(Object sender, MouseEventArgs e)
            {
                ExtendSelection(e);
            }

            private static void pivotRow_MouseUp(Object sender, MouseEventArgs e)
            {
                ((UIElement)sender).ReleaseMouseCapture();
            }

            /// <summary>
            /// Detaches every handler and clears the pivot, so a new drag selection can start.
            /// </summary>
            private static void pivotRow_LostMouseCapture(Object sender, MouseEventArgs e)
            {
                UIElement element = (UIElement)sender;

                element.MouseMove -= pivotRow_MouseMove;
                element.MouseUp -= pivotRow_MouseUp;
                element.LostMouseCapture -= pivotRow_LostMouseCapture;

                _PivotCell = null;
            }

            /// <summary>
            /// Positions are measured against the scroll viewer, or against the table when there is
            /// none. After any auto-scroll, the point is clamped into the viewport so the hit test
            /// still finds a cell when the pointer is past an edge. Example: with ViewportWidth 500
            /// and AdjustedViewportWidth 440, X below 65 becomes 65; Y below 5 becomes 5; Y above
            /// ViewportHeight becomes ViewportHeight.
            /// </summary>
            private static void ExtendSelection(MouseEventArgs e)
            {
                UIElement content = _PivotCell.ParentRow.ParentTable.ScrollViewer;
                if (content == null)
                    content = _PivotCell.ParentRow.ParentTable;

                var pos = e.GetPosition(content);

                AutoScrollForExtendedSelection(pos);

                if (pos.Y < 5)
                    pos.Y = 5;
                else if (pos.Y > _PivotCell.ParentRow.ParentTable.ViewportHeight)
                    pos.Y = _PivotCell.ParentRow.ParentTable.ViewportHeight;

                if (pos.X < 5 + (_PivotCell.ParentRow.ParentTable.ViewportWidth - _PivotCell.ParentRow.ParentTable.AdjustedViewportWidth))
                    pos.X = 5 + (_PivotCell.ParentRow.ParentTable.ViewportWidth - _PivotCell.ParentRow.ParentTable.AdjustedViewportWidth);
                else if (pos.X > _PivotCell.ParentRow.ParentTable.ViewportWidth)
                    pos.X = _PivotCell.ParentRow.ParentTable.ViewportWidth;

                // When a cell is hit, the table extends the selection to it. The event is marked
                // handled whether or not a cell was found.
                AdvCellControl cell = content.HitTestForOne<AdvCellControl>(pos);
                if (cell != null)
                    _PivotCell.ParentRow.ParentTable.ExtendSelection(cell);

                e.Handled = true;
            }

            private static void AutoScrollForExtendedSelection(Point pos)
            {
                ScrollViewer scrollViewer = _PivotCell.ParentRow.ParentTable.ScrollViewer;
                if (scrollViewer == null)
                    return;

                AutoScrollVertical(pos.Y, scrollViewer);

                AutoScrollHorizontal(pos.X, scrollViewer);
            }

            /// <summary>
            /// The margin is the larger of 20 and half the pivot's height. Example: a pivot 30 high
            /// gives margin 20, and in a viewport 300 high, pos 5 gives offset -15 while pos 290
            /// gives 10. Logical scroll units rescale the offset; for instance 10 items in 300
            /// pixels turns 10 into 0.33. The scroll runs after 20 ms, to an offset computed now.
            /// </summary>
            private static void AutoScrollVertical(double pos, ScrollViewer scrollViewer)
            {
                double offset = 0;

                double margin = Math.Max(20, _PivotCell.RenderSize.Height * 0.5);
                var effectiveHeight = _PivotCell.ParentRow.ParentTable.ViewportHeight;
                if (pos < margin)
                    offset = -margin + pos;
                else if (effectiveHeight - margin < pos)
                    offset = pos - effectiveHeight + margin;

                if (offset != 0)
                {
                    if (_PivotCell.ParentRow.ParentTable.VerticalScrollUnitsAreLogical)
                        offset *= scrollViewer.ViewportHeight / effectiveHeight;

                    _PivotCell.Dispatcher.SchedualInvoke(TimeSpan.FromMilliseconds(20), new Action<double>(scrollViewer.ScrollToVerticalOffset), scrollViewer.VerticalOffset + offset);
                }
            }

            /// <summary>
            /// The margin is the larger of 20 and 15% of the pivot's width, and the left edge also
            /// counts the difference between ViewportWidth and AdjustedViewportWidth. Example:
            /// width 200 gives margin 30, with widths 500 and 440 the left threshold is 90, so pos
            /// 70 gives offset -20 and pos 480 gives 10. No logical-unit scaling is applied
            /// horizontally.
            /// </summary>
            private static void AutoScrollHorizontal(double pos, ScrollViewer scrollViewer)
            {
                double offset = 0;

                double margin = Math.Max(20, _PivotCell.RenderSize.Width * 0.15);
                if (pos < margin + (_PivotCell.ParentRow.ParentTable.ViewportWidth - _PivotCell.ParentRow.ParentTable.AdjustedViewportWidth))
                    offset = -(margin + (_PivotCell.ParentRow.ParentTable.ViewportWidth - _PivotCell.ParentRow.ParentTable.AdjustedViewportWidth)) + pos;
                else if (_PivotCell.ParentRow.ParentTable.ViewportWidth - margin < pos)
                    offset = pos - (_PivotCell.ParentRow.ParentTable.ViewportWidth - margin);

                if (offset != 0)
                    _PivotCell.Dispatcher.SchedualInvoke(TimeSpan.FromMilliseconds(20), new Action<double>(scrollViewer.ScrollToHorizontalOffset), scrollViewer.HorizontalOffset + offset);
            }
        }

        #endregion

        #region Private and Protected Methods and Properties

        /// <summary>
        /// Processes the click on release in two cases: in Release click mode, and whenever the
        /// table is a drag source, since HandleMouseDown skips drag sources so that a press can
        /// still start a drag. If the row refuses to become active, the event is swallowed.
        /// </summary>
        private static void HandleMouseUp(object sender, MouseButtonEventArgs e)
        {
            AdvCellControl cell = (AdvCellControl)sender;

            if (cell.IsEditing || !AdvRowControl.IsMouseSelectMode(e, cell.ParentRow.ParentTable.MouseSelectMode))
                return;

            if (cell.ClickMode != ClickMode.Release && !DragDrop.GetIsDragSource(cell.ParentRow.ParentTable))
                return;

            if (e.Handled && !cell.SelectOnHandledMouseEventInternal)
                return;

            if (cell.ParentRow.CanMakeActiveRow())
                cell.HandleClick(e);
            else
                e.Handled = true;
        }

        /// <summary>
        /// Processes the click on press, only in Press click mode and only when the table is not a
        /// drag source. If the row refuses to become active, the event is swallowed.
        /// </summary>
        private static void HandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            AdvCellControl cell = (AdvCellControl)sender;

            if (cell.IsEditing || cell.ClickMode != ClickMode.Press)
                return;

            if (!AdvRowControl.IsMouseSelectMode(e, cell.ParentRow.ParentTable.MouseSelectMode))
            {
                return;
            }

            if (e.Handled && !cell.SelectOnHandledMouseEventInternal)
                return;

            if (DragDrop.GetIsDragSource(cell.ParentRow.ParentTable))
            {
                return;
            }

            if (cell.ParentRow.CanMakeActiveRow())
                cell.HandleClick(e);
            else
                e.Handled = true;
        }

        /// <summary>
        /// The editor has committed into Content. Without row-level editing the value goes straight
        /// to the source. With row-level editing it is written now only if the item collection can
        /// cancel the edit later. Otherwise the binding is just validated without writing, and the
        /// value waits for the row commit.
        /// </summary>
        private void HandleEditorEditCommitted(object sender, EventArgs e)
        {
            if (!ParentRow.IsByRowEditingEnabled)
            {
                CommitPendingChanges();
            }
            else if (ParentRow.ItemOwner != null)
            {
                if (ParentRow.ItemOwner.Items.CanCancelEdit)
                    CommitPendingChanges();
                else
                {
                    BindingExpression be = GetBindingExpression(ContentProperty);
                    if (be != null)
                        be.ValidateWithoutUpdate();
                }
            }
        }

        private void HandleEditorIsDirtyChanged(object sender, EventArgs e)
        {
            if (Editor.IsDirty)
                IsDirty = true;
            else
            {
                // Editor may not be dirty if the editor binding has no update trigger or if
                // the user has reverted back to the original value
                BindingExpression be = GetBindingExpression(ContentProperty);

                // IsDirty is cleared only when Content equals the source property read through the
                // binding path. Example: the source holds "abc", the user types "abd" and then
                // back "abc", so IsDirty becomes false. If the binding has an error, no path or no
                // data item, IsDirty is left unchanged.
                if (be != null && !be.HasError && be.DataItem != null && be.ParentBinding.Path != null)
                {
                    object value = be.DataItem.GetPropertyValue(be.ParentBinding.Path.Path);
                    object content = Content;

                    if ((content != null && content.Equals(value)) || (content == null && value == null))
                        IsDirty = false;
                }
            }
        }

        private void HandleEditorIsEditingChanged(object sender, EventArgs e)
        {
            // The cell counts as editing only while it is editable, even if its editor is still
            // editing.
            IsEditing = IsEditable && Editor.IsEditing;
        }

        private void HandleEditorUserChangedValue(object sender, EventArgs e)
        {
            // Commit pending changes if the content has an error since the binding would have taken over the 
            // value before the UserChangedValue was raised. In this case we need to manually update it.
            bool hasError = Validation.GetHasError(this);

            if (hasError)
                Editor.CommitPendingChanges();
        }

        private void HandleIsDirtyChanged()
        {
            OnIsDirtyChanged();
        }

        private void HandleIsEditingChanged()
        {
            GoToEditingState();

            OnIsEditingChanged();
        }

        /// <summary>
        /// Ignored outside Connect and while disconnected, which covers the IsSelected clear made
        /// by Disconnect. The Contains checks keep the row item at most once in the column's list.
        /// During Connect the restored selection is recorded but no event is raised.
        /// </summary>
        private void HandleIsSelectedChanged(bool newIsSelected)
        {
            if (!IsConnected && !IsConnecting)
                return;

            ParentRow.ParentTable.NotifyIsSelectedChanged(this);

            if (newIsSelected)
            {
                if (!CellDefinition.SelectedCellRowItems.Contains(ParentRow.Item))
                    CellDefinition.SelectedCellRowItems.Add(ParentRow.Item);

                if (IsConnected)
                    OnSelected();
            }
            else
            {
                if (CellDefinition.SelectedCellRowItems.Contains(ParentRow.Item))
                    CellDefinition.SelectedCellRowItems.Remove(ParentRow.Item);

                if (IsConnected)
                    OnUnselected();
            }

            EnsureSelectionState();
        }

        private void HandleSelectionStateChanged(CellSelectionState oldSelectionState, CellSelectionState newSelectionState)
        {
            GoToSelectionState(newSelectionState);

            // A table that is not focus-aware never yields SelectedInactive, so its activation
            // does not need to be followed.
            if (!ParentRow.ParentTable.IsSelectionFocusAware)
                return;

            // The IsActiveChanged subscription is added on entering Selected or SelectedByColumn
            // from Unselected and removed only on Unselected. Coming back from SelectedInactive does not subscribe
            // again, because the handler stayed attached while the cell was inactive, so it is
            // never attached twice.
            if (newSelectionState == CellSelectionState.Unselected)
                ParentRow.ParentTable.IsActiveChanged -= HandleParentTableIsActiveChanged;
            else if (newSelectionState == CellSelectionState.Selected && oldSelectionState == CellSelectionState.Unselected)
                ParentRow.ParentTable.IsActiveChanged += HandleParentTableIsActiveChanged;
            else if (newSelectionState == CellSelectionState.SelectedByColumn && oldSelectionState == CellSelectionState.Unselected)
                ParentRow.ParentTable.IsActiveChanged += HandleParentTableIsActiveChanged;
        }

        /// <summary>
        /// Re-decides between Selected and SelectedInactive when the table gains or loses
        /// activation.
        /// </summary>
        private void HandleParentTableIsActiveChanged(object sender, EventArgs e)
        {
            EnsureSelectionState();
        }

        bool _IsTemplateApplied = false;

        private bool SelectOnHandledMouseEventInternal
        {
            // With row-level editing, clicks already handled by a child still go through
            // selection.
            get { return SelectOnHandledMouseEvent || ParentRow.IsByRowEditingEnabled; }
        }

        /// <summary>
        /// For an unhandled click, the cell either starts editing (marking the event handled) or
        /// takes focus, trying Focus again later if it fails. For a click a child handled while
        /// focus is outside the cell, the row gets focus without a visual cue and the column
        /// becomes the focused column. Selection then uses Ctrl or Shift alone; Ctrl+Shift together
        /// counts as neither.
        /// </summary>
        private void HandleClick(MouseButtonEventArgs e)
        {
            if (ParentRow == null)
                return;

            if (!e.Handled)
            {
                if (IsEditable && CanBeginEdit(e.RoutedEvent, BeginEditTriggerMode, IsSelected || ParentRow.IsSelected))
                {
                    e.Handled = true;
                    // Queued at Send priority with null as initialValue, so the editor opens after
                    // the current mouse event has finished routing.
                    Dispatcher.BeginInvoke(new Func<string, bool>(BeginEdit), DispatcherPriority.Send, new object[] { null });
                }
                else if (!Focus())
                    Dispatcher.BeginInvoke(new Func<bool>(Focus));
            }
            else if (!IsKeyboardFocusWithin)
            {
                ParentRow.FocusNoVisual();
                CellDefinition.ParentCollection.FocusedColumn = CellDefinition;
            }
            if (IsSelectableInternal)
                e.Handled |= ParentRow.ParentTable != null && ParentRow.ParentTable.ProcessClickForSelection(this, Keyboard.Modifiers == ModifierKeys.Control, Keyboard.Modifiers == ModifierKeys.Shift);
        }

        /// <summary>
        /// Attaches the editor handlers when editable and detaches them otherwise. Before the
        /// template is applied it does nothing, and OnApplyTemplate calls it again. Detaching works
        /// with a new delegate instance because delegates with the same target and method compare
        /// equal.
        /// </summary>
        private void SetupEditorEventHandlers()
        {
            if (Editor == null || !_IsTemplateApplied)
                return;

            if (IsEditable)
            {
                Editor.IsEditingChanged += HandleEditorIsEditingChanged;
                Editor.IsDirtyChanged += HandleEditorIsDirtyChanged;
                Editor.EditCommitted += HandleEditorEditCommitted;
                Editor.UserChangedValue += HandleEditorUserChangedValue;
                Editor.AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(HandleValidationErrorEvent));
            }
            else
            {
                Editor.IsEditingChanged -= HandleEditorIsEditingChanged;
                Editor.IsDirtyChanged -= HandleEditorIsDirtyChanged;
                Editor.EditCommitted -= HandleEditorEditCommitted;
                Editor.UserChangedValue -= HandleEditorUserChangedValue;
                Editor.RemoveHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(HandleValidationErrorEvent));
            }
        }

        /// <summary>
        /// Copies validation errors raised by the editor itself, not by its children, onto the
        /// Content binding. An added error marks that binding invalid with the same error. A
        /// removed one re-runs the binding's validation without writing, which clears the mark if
        /// the rules now pass.
        /// </summary>
        private void HandleValidationErrorEvent(object sender, ValidationErrorEventArgs e)
        {
            if (e.OriginalSource != Editor)
                return;

            BindingExpression be = GetBindingExpression(ContentProperty);
            if (be == null)
                return;

            if (e.Action == ValidationErrorEventAction.Added)
                Validation.MarkInvalid(be, e.Error);
            else
                be.ValidateWithoutUpdate();
        }

        /// <summary>
        /// True means a handler cancelled the selection, and the IsSelected coercion then returns
        /// false.
        /// </summary>
        private bool FireBeforeSelected()
        {
            RoutedEventArgs args = new RoutedEventArgs(AdvCellControl.BeforeSelectedEvent, this);
            OnBeforeSelected(args);
            return args.Handled;
        }

        private void GoToCommonState()
        {
            string state;

            if (IsEnabled)
                state = (IsHighlighted) ? "Highlighted" : "Normal";
            else
                state = "Disabled";

            VisualStateManager.GoToState(this, state, true);
        }

        /// <summary>
        /// The cell's own selection comes first, then the column's. A focus-aware table that is
        /// inactive shows both as SelectedInactive. Example: an inactive focus-aware table with the
        /// column selected gives SelectedInactive, and the same table once active gives
        /// SelectedByColumn.
        /// </summary>
        private void EnsureSelectionState()
        {
            CellSelectionState state;

            if (IsSelected)
            {
                if (ParentRow.ParentTable.IsSelectionFocusAware && !ParentRow.ParentTable.IsActive)
                    state = CellSelectionState.SelectedInactive;
                else
                    state = CellSelectionState.Selected;
            }
            else
            {
                if (CellDefinition != null && CellDefinition.IsSelected)
                {
                    if (ParentRow.ParentTable.IsSelectionFocusAware && !ParentRow.ParentTable.IsActive)
                        state = CellSelectionState.SelectedInactive;
                    else
                        state = CellSelectionState.SelectedByColumn;
                }
                else
                    state = CellSelectionState.Unselected;
            }

            SelectionState = state;
        }

        private void GoToEditingState()
        {
            VisualStateManager.GoToState(this, IsEditing ? "Editing" : "NotEditing", true);
        }

        private void GoToFocusedState(bool focused)
        {
            VisualStateManager.GoToState(this, focused ? "Focused" : "Unfocused", true);
        }

        /// <summary>
        /// The placeholder row gets default content instead of a binding. A column with neither a
        /// binding nor a Style binds Content to the data context itself through Binding(null). A
        /// column with only a Style gets no content binding. ValidateWithoutUpdate runs the
        /// validation rules at once, so errors show as soon as the cell connects.
        /// </summary>
        private void SetContentBinding(ColumnDefinition cellDefinition)
        {
            if (ParentRow.IsNewItemPlaceholderRow)
            {
                SetContentFromDefaultValue(cellDefinition);
                return;
            }

            Binding binding = cellDefinition.Binding;
            if (binding == null && cellDefinition.Style == null)
                binding = new Binding(null);

            if (binding != null)
                SetBinding(ContentProperty, binding).ValidateWithoutUpdate();
        }

        /// <summary>
        /// The editor's settings are preferred over the column's. NewItemPlaceholderValue is used
        /// if set, otherwise the default of the property type. With no settings, Content is left
        /// unchanged.
        /// </summary>
        private void SetContentFromDefaultValue(ColumnDefinition cellDefinition)
        {
            var settings = Editor?.EditorSettings ?? cellDefinition?.EditorSettings;
            if (settings != null)
            {
                if (settings.NewItemPlaceholderValue != null)
                    Content = settings.NewItemPlaceholderValue;
                else if (settings.PropertyType != null)
                    Content = settings.PropertyType.DefaultValue();
            }
        }

        /// <summary>
        /// Re-applies only the one setting that changed on the column, using the same
        /// column-to-cell pairs as SetPropertiesFromDefinition. When the column becomes selected,
        /// the cell's own selection is dropped.
        /// </summary>
        private void HandleCellDefinitionPropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ColumnDefinition cellDefinition = CellDefinition;

            if (e.Property == ColumnDefinition.CellStyleProperty)
                Style = CellDefinition.CellStyle;
            else if (e.Property == ColumnDefinition.CellEditorStyleProperty)
                EnsureEditorStyle(cellDefinition);

            else if (e.Property == ColumnDefinition.IsSelectedProperty)
                HandleColumnDefinitionIsSelectedChanged((bool)e.NewValue);

            else if (e.Property == ColumnDefinition.VisibilityProperty)
                SetPropertyBinding(cellDefinition, e.Property, VisibilityProperty);

            else if (e.Property == ColumnDefinition.CellForegroundProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellForegroundProperty, ForegroundProperty);

            else if (e.Property == ColumnDefinition.StringFormatProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.StringFormatProperty, ContentStringFormatProperty);

            else if (e.Property == ColumnDefinition.CellContentTemplateProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellContentTemplateProperty, ContentTemplateProperty);

            else if (e.Property == ColumnDefinition.CellEditTemplateProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellEditTemplateProperty, EditTemplateProperty);

            else if (e.Property == ColumnDefinition.BeginEditTriggerModeProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.BeginEditTriggerModeProperty, BeginEditTriggerModeProperty);

            else if (e.Property == ColumnDefinition.CellIsEditableProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellIsEditableProperty, IsEditableProperty);

            else if (e.Property == ColumnDefinition.CellIsSelectableProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellIsSelectableProperty, IsSelectableProperty);

            else if (e.Property == ColumnDefinition.CellHorizontalContentAlignmentProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellHorizontalContentAlignmentProperty, HorizontalContentAlignmentProperty);

            else if (e.Property == ColumnDefinition.CellVerticalContentAlignmentProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellVerticalContentAlignmentProperty, VerticalContentAlignmentProperty);

            else if (e.Property == ColumnDefinition.CellPaddingProperty)
                SetPropertyBinding(cellDefinition, ColumnDefinition.CellPaddingProperty, PaddingProperty);
        }

        /// <summary>
        /// Binds the cell's display and edit settings to the column. The column's error template is
        /// copied as a value, not bound, and only when the column has one and the cell has none
        /// beyond default or default-style sources.
        /// </summary>
        private void SetPropertiesFromDefinition(ColumnDefinition cellDefinition)
        {
            if (!_IsTemplateApplied || cellDefinition == null)
                return;

            SetPropertyBinding(cellDefinition, ColumnDefinition.CellContentTemplateProperty, ContentTemplateProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.CellForegroundProperty, ForegroundProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.StringFormatProperty, ContentStringFormatProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.VisibilityProperty, VisibilityProperty);

            SetPropertyBinding(cellDefinition, ColumnDefinition.CellEditTemplateProperty, EditTemplateProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.BeginEditTriggerModeProperty, BeginEditTriggerModeProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.CellIsEditableProperty, IsEditableProperty);

            SetPropertyBinding(cellDefinition, ColumnDefinition.CellIsSelectableProperty, IsSelectableProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.CellHorizontalContentAlignmentProperty, HorizontalContentAlignmentProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.CellVerticalContentAlignmentProperty, VerticalContentAlignmentProperty);
            SetPropertyBinding(cellDefinition, ColumnDefinition.CellPaddingProperty, PaddingProperty);

            SetPropertyBinding(cellDefinition, FrameworkContentElement.ToolTipProperty, ToolTipProperty);

            if (!DependencyExtensions.IsUnsetValue(Validation.ErrorTemplateProperty, cellDefinition, true))
            {
                if (DependencyExtensions.IsUnsetValue(Validation.ErrorTemplateProperty, this, BaseValueSource.Default, BaseValueSource.DefaultStyle, BaseValueSource.DefaultStyleTrigger))
                    Validation.SetErrorTemplate(this, Validation.GetErrorTemplate(cellDefinition));
            }
        }

        /// <summary>
        /// ClearValue removes the local value and any old binding, but leaves style values. The
        /// cell is then bound when the column has its own value or the cell still has none.
        /// Example: if the column leaves CellPadding unset and the cell style sets Padding 4, the
        /// Padding stays 4; once the column sets CellPadding 2, the cell is bound and shows 2.
        /// </summary>
        private void SetPropertyBinding(ColumnDefinition cellDefinition, DependencyProperty definitionProperty, DependencyProperty propertyToSet)
        {
            ClearValue(propertyToSet);
            if (!DependencyExtensions.IsUnsetValue(definitionProperty, cellDefinition, true) ||
                 DependencyExtensions.IsUnsetValue(propertyToSet, this, true))
                this.Bind(propertyToSet, cellDefinition, definitionProperty);
        }

        /// <summary>
        /// A selected column replaces the cell's own selection, which then shows as
        /// SelectedByColumn. When the column is deselected, the cell's own selection is not
        /// restored.
        /// </summary>
        private void HandleColumnDefinitionIsSelectedChanged(bool isColumnSelected)
        {
            if (isColumnSelected)
                IsSelected = false;

            EnsureSelectionState();
        }

        /// <summary>
        /// Uses the column's CellEditorStyle, otherwise the style its EditorSettings give for this
        /// table. The value is written only when it differs and, once the local value is cleared,
        /// nothing else such as a style supplies one. This method needs ParentRow, which Connect
        /// assigns beforehand.
        /// </summary>
        private void EnsureEditorStyle(ColumnDefinition cellDefinition)
        {
            Style editorStyle;

            if (cellDefinition.CellEditorStyle != null)
                editorStyle = cellDefinition.CellEditorStyle;
            else
                editorStyle = cellDefinition.EditorSettings != null ? cellDefinition.EditorSettings.GetEditorStyle(ParentRow.ParentTable) : null;

            if (EditorStyle != editorStyle)
            {
                ClearValue(EditorStyleProperty);
                if (DependencyExtensions.IsUnsetValue(EditorStyleProperty, this, true))
                    SetValue(EditorStyleProperty, editorStyle);
            }
        }

        #endregion
    }
}
