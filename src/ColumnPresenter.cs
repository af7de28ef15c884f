/*
 * Presents one column of a tabular control as a templated WPF control, mirroring the
 * ColumnDefinition found in its DataContext. When the template is applied, OnApplyTemplate wires
 * up the resize thumb and the header button, binds the presenter's properties to the definition,
 * and replays any pin that was set earlier. A header click raises HeaderClicked and then, unless a
 * handler marks it handled, sorts or selects the column according to the definition's click
 * behavior. Selection, cell-within-selection and pin changes arrive through property callbacks and
 * become visual states on both the presenter and its header. The parent table is notified of these
 * changes, and its IsActiveChanged event is used to redraw the selection when focus moves. Most of
 * these paths go through ParentColumns, which is assigned from outside this class and must be set
 * before they run.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace DevComponents.WPF.Controls
{
    [DesignTimeVisible(false)]
    [TemplatePart(Name="ResizeThumb", Type=typeof(Thumb))]
    [TemplatePart(Name="Header", Type=typeof(Button))]
    public class ColumnPresenter : Control
    {
        /// <summary>
        /// Theme resource keys, scoped to this type, that styles and templates look up for header
        /// brushes, margins, highlight and selection colors and the sort glyph style; each key is
        /// built in the static constructor from its own name.
        /// </summary>
        public static readonly ComponentResourceKey BorderBrushKey;
        public static readonly ComponentResourceKey HeaderForegroundKey;
        public static readonly ComponentResourceKey ColumnSortGlyphStyleKey;
        public static readonly ComponentResourceKey HeaderMarginKey;
        public static readonly ComponentResourceKey HeaderSelectHighlightForegroundKey;
        public static readonly ComponentResourceKey HeaderSelectHighlightBackgroundKey;
        public static readonly ComponentResourceKey HeaderSelectHighlightBorderBrushKey;
        public static readonly ComponentResourceKey HeaderHighlightForegroundKey;
        public static readonly ComponentResourceKey HeaderHighlightBackgroundKey;
        public static readonly ComponentResourceKey HeaderHighlightBorderBrushKey;
        public static readonly ComponentResourceKey HeaderHighlightBorderThicknessKey;
        public static readonly ComponentResourceKey HeaderPressedForegroundKey;
        public static readonly ComponentResourceKey HeaderPressedBackgroundKey;
        public static readonly ComponentResourceKey HeaderPressedBorderBrushKey;
        public static readonly ComponentResourceKey ColumnSelectedHeaderForegroundKey;
        public static readonly ComponentResourceKey ColumnSelectedHeaderBackgroundKey;
        public static readonly ComponentResourceKey ColumnSelectedHeaderBorderBrushKey;
        public static readonly ComponentResourceKey CellSelectedHeaderForegroundKey;
        public static readonly ComponentResourceKey CellSelectedHeaderBackgroundKey;
        public static readonly ComponentResourceKey CellSelectedHeaderBorderBrushKey;
        public static readonly ComponentResourceKey SelectedInactiveHeaderForegroundKey;
        public static readonly ComponentResourceKey SelectedInactiveHeaderBorderBrushKey;
        public static readonly ComponentResourceKey SelectedInactiveHeaderBackgroundKey;
        /// <summary>
        /// Header part from the template. It stays null until OnApplyTemplate runs, or when the
        /// "Header" part is not a ColumnHeader, so every use checks for null first.
        /// </summary>
        private ColumnHeader _Header;
        /// <summary>
        /// All four routed events are registered with bubble routing, so an ancestor such as the
        /// table can handle them for every column at once.
        /// </summary>
        public static readonly RoutedEvent HeaderClickedEvent;
        public static readonly RoutedEvent SelectedEvent;
        public static readonly RoutedEvent UnselectedEvent;
        public static readonly RoutedEvent PinChangedEvent;
        public static readonly DependencyProperty AlternationIndexProperty;
        public static readonly DependencyProperty HeaderBackgroundProperty;
        public static readonly DependencyProperty HeaderBorderThicknessProperty;
        public static readonly DependencyProperty HeaderBorderBrushProperty;
        public static readonly DependencyProperty HeaderGridLineBrushProperty;
        public static readonly DependencyProperty HeaderGridLineWidthProperty;
        public static readonly DependencyProperty IsCellSelectedWithinProperty;
        public static readonly DependencyProperty IsSelectableProperty;
        public static readonly DependencyProperty IsSelectedProperty;
        public static readonly DependencyProperty PinProperty;
        /// <summary>
        /// Set once OnApplyTemplate runs. HandlePinChanged ignores calls made before then, because
        /// the pin visual states need the template.
        /// </summary>
        private bool _IsTemplateApplied;

        static ColumnPresenter()
        {
            ColumnPresenter.BorderBrushKey = new ComponentResourceKey(typeof(ColumnPresenter), "BorderBrushKey");
            ColumnPresenter.HeaderForegroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderForegroundKey");
            ColumnPresenter.ColumnSortGlyphStyleKey = new ComponentResourceKey(typeof(ColumnPresenter), "ColumnSortGlyphStyleKey");
            ColumnPresenter.HeaderMarginKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderMarginKey");
            ColumnPresenter.HeaderSelectHighlightForegroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderSelectHighlightForegroundKey");
            ColumnPresenter.HeaderSelectHighlightBackgroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderSelectHighlightBackgroundKey");
            ColumnPresenter.HeaderSelectHighlightBorderBrushKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderSelectHighlightBorderBrushKey");
            ColumnPresenter.HeaderHighlightForegroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderHighlightForegroundKey");
            ColumnPresenter.HeaderHighlightBackgroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderHighlightBackgroundKey");
            ColumnPresenter.HeaderHighlightBorderBrushKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderHighlightBorderBrushKey");
            ColumnPresenter.HeaderHighlightBorderThicknessKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderHighlightBorderThicknessKey");
            ColumnPresenter.HeaderPressedForegroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderPressedForegroundKey");
            ColumnPresenter.HeaderPressedBackgroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderPressedBackgroundKey");
            ColumnPresenter.HeaderPressedBorderBrushKey = new ComponentResourceKey(typeof(ColumnPresenter), "HeaderPressedBorderBrushKey");
            ColumnPresenter.ColumnSelectedHeaderForegroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "ColumnSelectedHeaderForegroundKey");
            ColumnPresenter.ColumnSelectedHeaderBackgroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "ColumnSelectedHeaderBackgroundKey");
            ColumnPresenter.ColumnSelectedHeaderBorderBrushKey = new ComponentResourceKey(typeof(ColumnPresenter), "ColumnSelectedHeaderBorderBrushKey");
            ColumnPresenter.CellSelectedHeaderForegroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "CellSelectedHeaderForegroundKey");
            ColumnPresenter.CellSelectedHeaderBackgroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "CellSelectedHeaderBackgroundKey");
            ColumnPresenter.CellSelectedHeaderBorderBrushKey = new ComponentResourceKey(typeof(ColumnPresenter), "CellSelectedHeaderBorderBrushKey");
            ColumnPresenter.SelectedInactiveHeaderForegroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "SelectedInactiveHeaderForegroundKey");
            ColumnPresenter.SelectedInactiveHeaderBorderBrushKey = new ComponentResourceKey(typeof(ColumnPresenter), "SelectedInactiveHeaderBorderBrushKey");
            ColumnPresenter.SelectedInactiveHeaderBackgroundKey = new ComponentResourceKey(typeof(ColumnPresenter), "SelectedInactiveHeaderBackgroundKey");
            ColumnPresenter.HeaderClickedEvent = EventManager.RegisterRoutedEvent("HeaderClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColumnPresenter));
            ColumnPresenter.SelectedEvent = EventManager.RegisterRoutedEvent("Selected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColumnPresenter));
            ColumnPresenter.UnselectedEvent = EventManager.RegisterRoutedEvent("Unselected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColumnPresenter));
            ColumnPresenter.PinChangedEvent = EventManager.RegisterRoutedEvent("PinChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColumnPresenter));
            // Plain per-presenter index with a default of 0; nothing in this class reads it.
            ColumnPresenter.AlternationIndexProperty = DependencyProperty.Register("AlternationIndex", typeof(int), typeof(ColumnPresenter), new UIPropertyMetadata(0));
            // AddOwner shares the definition's dependency property with this type, so the same
            // identifier can be bound from the definition in SetPropertiesFromDefinition.
            ColumnPresenter.HeaderBackgroundProperty = ColumnDefinition.HeaderBackgroundProperty.AddOwner(typeof(ColumnPresenter));
            ColumnPresenter.HeaderBorderThicknessProperty = ColumnDefinition.HeaderBorderThicknessProperty.AddOwner(typeof(ColumnPresenter));
            ColumnPresenter.HeaderBorderBrushProperty = DependencyProperty.Register("HeaderBorderBrush", typeof(Brush), typeof(ColumnPresenter), new UIPropertyMetadata(null));
            ColumnPresenter.HeaderGridLineBrushProperty = DependencyProperty.Register("HeaderGridLineBrush", typeof(Brush), typeof(ColumnPresenter));
            ColumnPresenter.HeaderGridLineWidthProperty = DependencyProperty.Register("HeaderGridLineWidth", typeof(double), typeof(ColumnPresenter), new UIPropertyMetadata(0d));
            // The changed callback redraws the selection state and manages the IsActiveChanged
            // subscription whenever the bound IsCellSelectedWithin value flips.
            ColumnPresenter.IsCellSelectedWithinProperty = ColumnDefinition.IsCellSelectedWithinProperty.AddOwner(typeof(ColumnPresenter), new PropertyMetadata((DependencyObject s, DependencyPropertyChangedEventArgs e) =>
            {
                ((ColumnPresenter)s).HandleIsCellSelectedWithinChanged((bool)e.NewValue);
            }
            ));
            ColumnPresenter.IsSelectableProperty = ColumnDefinition.IsSelectableProperty.AddOwner(typeof(ColumnPresenter));
            // The changed callback raises Selected or Unselected; the coerce callback below
            // decides what value is actually stored.
            ColumnPresenter.IsSelectedProperty = ColumnDefinition.IsSelectedProperty.AddOwner(typeof(ColumnPresenter), new FrameworkPropertyMetadata((DependencyObject s, DependencyPropertyChangedEventArgs e) =>
            {
                ((ColumnPresenter)s).HandleIsSelectedChanged((bool)e.NewValue);
            }
            , (DependencyObject s, object v) =>
            {
                // A true value is replaced by IsSelectable, so a column that is not selectable can
                // never become selected. For example, with IsSelectable false, setting IsSelected
                // to true coerces to false and no Selected event is raised; false passes through
                // unchanged.
                return (bool)v ? ((ColumnPresenter)s).IsSelectable : v;
            }
            ));
            // Pin changes go through HandlePinChanged, which restyles every sibling presenter, not
            // just this one.
            ColumnPresenter.PinProperty = ColumnDefinition.PinProperty.AddOwner(typeof(ColumnPresenter), new UIPropertyMetadata((DependencyObject s, DependencyPropertyChangedEventArgs e) =>
            {
                ((ColumnPresenter)s).HandlePinChanged((ColumnPin)e.NewValue);
            }
            ));
            // Points the default style lookup at this type so the theme's ColumnPresenter style
            // and template are used.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnPresenter), new FrameworkPropertyMetadata(typeof(ColumnPresenter)));
        }

        public event RoutedEventHandler HeaderClicked
        {
            add { base.AddHandler(ColumnPresenter.HeaderClickedEvent, value); }
            remove { base.RemoveHandler(ColumnPresenter.HeaderClickedEvent, value); }
        }

        public event RoutedEventHandler Selected
        {
            add { base.AddHandler(ColumnPresenter.SelectedEvent, value); }
            remove { base.RemoveHandler(ColumnPresenter.SelectedEvent, value); }
        }

        public event RoutedEventHandler Unselected
        {
            add { base.AddHandler(ColumnPresenter.UnselectedEvent, value); }
            remove { base.RemoveHandler(ColumnPresenter.UnselectedEvent, value); }
        }

        public event RoutedEventHandler PinChanged
        {
            add { base.AddHandler(ColumnPresenter.PinChangedEvent, value); }
            remove { base.RemoveHandler(ColumnPresenter.PinChangedEvent, value); }
        }

        /// <summary>
        /// Null whenever the DataContext is not a ColumnDefinition, for example before the
        /// container assigns it; several callers check for that and several do not.
        /// </summary>
        public ColumnDefinition ColumnDefinition
        {
            get { return this.DataContext as ColumnDefinition; }
        }

        /// <summary>
        /// Link to the containing columns presenter. It is the route to the columns owner, the
        /// sibling presenters, the scroll viewer and the border brush.
        /// </summary>
        internal ColumnsPresenter ParentColumns { get; set; }

        internal double HeaderHeight
        {
            // Reads the header's measured DesiredSize, so it is 0 before the template is applied
            // and only meaningful after a layout pass.
            get { return _Header == null ? 0 : _Header.DesiredSize.Height; }
        }

        public int AlternationIndex
        {
            get { return (int)GetValue(ColumnPresenter.AlternationIndexProperty); }
            // SetCurrentValue changes the value without removing any binding or style setter
            // already on the property, unlike the SetValue setters used for HeaderBackground and
            // HeaderBorderBrush.
            set { SetCurrentValue(ColumnPresenter.AlternationIndexProperty, value); }
        }

        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(ColumnPresenter.HeaderBackgroundProperty); }
            // SetValue stores a local value, which replaces the one-way binding to the definition
            // that SetPropertiesFromDefinition may have placed here.
            set { SetValue(ColumnPresenter.HeaderBackgroundProperty, value); }
        }

        public Thickness HeaderBorderThickness
        {
            get { return (Thickness)GetValue(ColumnPresenter.HeaderBorderThicknessProperty); }
            set { SetCurrentValue(ColumnPresenter.HeaderBorderThicknessProperty, value); }
        }

        public Brush HeaderBorderBrush
        {
            get { return (Brush)GetValue(ColumnPresenter.HeaderBorderBrushProperty); }
            set { SetValue(ColumnPresenter.HeaderBorderBrushProperty, value); }
        }

        public Brush HeaderGridLineBrush
        {
            get { return (Brush)GetValue(ColumnPresenter.HeaderGridLineBrushProperty); }
            set { SetCurrentValue(ColumnPresenter.HeaderGridLineBrushProperty, value); }
        }

        public double HeaderGridLineWidth
        {
            get { return (double)GetValue(ColumnPresenter.HeaderGridLineWidthProperty); }
            set { SetCurrentValue(ColumnPresenter.HeaderGridLineWidthProperty, value); }
        }

        /// <summary>
        /// Read-only from code; the value comes from the binding to the definition's
        /// IsCellSelectedWithin set in SetPropertiesFromDefinition.
        /// </summary>
        public bool IsCellSelectedWithin
        {
            get { return (bool)GetValue(ColumnPresenter.IsCellSelectedWithinProperty); }
        }

        public bool IsSelectable
        {
            get { return (bool)GetValue(ColumnPresenter.IsSelectableProperty); }
            set { SetCurrentValue(ColumnPresenter.IsSelectableProperty, value); }
        }

        /// <summary>
        /// Writes go through the coerce callback, so setting true on a non-selectable presenter
        /// leaves it false. Because the binding is two-way, a change also flows back to the
        /// definition.
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(ColumnPresenter.IsSelectedProperty); }
            set { SetCurrentValue(ColumnPresenter.IsSelectedProperty, value); }
        }

        public ColumnPin Pin
        {
            get { return (ColumnPin)GetValue(ColumnPresenter.PinProperty); }
            set { SetCurrentValue(ColumnPresenter.PinProperty, value); }
        }

        /// <summary>
        /// Runs when the template is (re)applied. This is the point where parts are found, event
        /// handlers attached and definition bindings created.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Set before any pin handling so that the HandlePinChanged call below, and later
            // callbacks, are not skipped.
            _IsTemplateApplied = true;
            Thumb templateChild = this.GetTemplateChild("ResizeThumb") as Thumb;
            if (templateChild != null)
            {
                templateChild.DragDelta += new DragDeltaEventHandler(HandleResizeThumbDragDelta);
                // Double-clicking the thumb sizes the column to its content, but only when the
                // definition enables that behavior.
                templateChild.MouseDoubleClick += (object a, MouseButtonEventArgs b) =>
                {
                    if (ColumnDefinition.DoubleClickHeaderGridlineSizesToContent)
                    {
                        ColumnDefinition.SetSizeToFitContent();
                    }
                };
            }
            // The cast is to ColumnHeader, so a template whose "Header" part is some other Button
            // leaves _Header null and header clicks go unhandled here.
            _Header = this.GetTemplateChild("Header") as ColumnHeader;
            if (_Header != null)
            {
                _Header.Click += new RoutedEventHandler(HandleHeaderClick);
            }
            // Pin changes that arrived before the template existed were ignored, so a non-default
            // pin is replayed now to set the pin visual states.
            if (Pin != ColumnPin.None)
            {
                HandlePinChanged(Pin);
            }
            // The definition bindings are created here, after the parts are found, so their change
            // callbacks can reach the header.
            SetPropertiesFromDefinition(ColumnDefinition);
            // Only when no border brush is set on the presenter does it inherit the brush one-way
            // from ParentColumns.
            if (Control.BorderBrushProperty.IsUnsetValue(this, true))
            {
                this.Bind(Control.BorderBrushProperty, ParentColumns, "BorderBrush", BindingMode.OneWay, null, null, UpdateSourceTrigger.Default, false, false, false, null);
            }
        }

        /// <summary>
        /// Within 3 pixels of the left edge the presenter drops to z-index -1, below siblings at 0
        /// or 1 in the same panel; elsewhere it rises to 1 so its own parts draw above its
        /// neighbours.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.GetPosition(this).X <= 3)
            {
                Panel.SetZIndex(this, -1);
            }
            else
            {
                Panel.SetZIndex(this, 1);
            }
        }

        /// <summary>
        /// Leaving resets the z-index to the neutral 0 used by siblings that are not under the
        /// mouse.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Panel.SetZIndex(this, 0);
        }

        /// <summary>
        /// Receives the args created in HandleHeaderClick, so that method can read Handled
        /// afterwards and skip its default sort or select.
        /// </summary>
        protected virtual void OnHeaderClicked(RoutedEventArgs args)
        {
            this.RaiseEvent(args);
        }

        protected virtual void OnSelected()
        {
            RoutedEventArgs routedEventArg = new RoutedEventArgs(ColumnPresenter.SelectedEvent, this);
            this.RaiseEvent(routedEventArg);
        }

        protected virtual void OnUnselected()
        {
            RoutedEventArgs routedEventArg = new RoutedEventArgs(ColumnPresenter.UnselectedEvent, this);
            this.RaiseEvent(routedEventArg);
        }

        protected virtual void OnPinChanged()
        {
            RoutedEventArgs routedEventArg = new RoutedEventArgs(ColumnPresenter.PinChangedEvent, this);
            this.RaiseEvent(routedEventArg);
        }

        /// <summary>
        /// Returns false when no parent table can be found; otherwise the table decides how far the
        /// selection extends.
        /// </summary>
        internal bool ExtendSelection(ColumnPresenter extendTo)
        {
            AdvTabularControl parentTable = this.GetParentTable();
            return parentTable != null && parentTable.ExtendSelection(extendTo);
        }

        /// <summary>
        /// Works out the header's selection look. With no ParentColumns or owner the result is
        /// Unselected. The owner counts as active when the table is active or when the owner does
        /// not track selection focus. For example, a selected column in a focus-aware, inactive
        /// table gives SelectedInactive, while an unselected column holding a selected cell, with
        /// highlighting on and the table active, gives CellSelectedWithin.
        /// </summary>
        internal ColumnPresenter.SelectionState GetSelectionState()
        {
            if (ParentColumns == null || ParentColumns.ColumnsOwner == null)
            {
                return ColumnPresenter.SelectionState.Unselected;
            }
            bool isOwnerActive = this.IsOwnerActive() || !ParentColumns.ColumnsOwner.IsSelectionFocusAware;
            ColumnPresenter.SelectionState selectionState = ColumnPresenter.SelectionState.Unselected;
            if (IsSelected)
            {
                selectionState = (isOwnerActive ? ColumnPresenter.SelectionState.ColumnSelected : ColumnPresenter.SelectionState.SelectedInactive);
            }
            else if (ParentColumns.ColumnsOwner.HighlightSelectedCellColumnHeader && this.ColumnDefinition != null && this.ColumnDefinition.IsCellSelectedWithin)
            {
                selectionState = (isOwnerActive ? ColumnPresenter.SelectionState.CellSelectedWithin : ColumnPresenter.SelectionState.SelectedInactive);
            }
            return selectionState;
        }

        /// <summary>
        /// With no table found the owner is treated as active, so selection shows in its active
        /// colors.
        /// </summary>
        private bool IsOwnerActive()
        {
            AdvTabularControl parentTable = this.GetParentTable();
            return parentTable == null || parentTable.IsActive;
        }

        /// <summary>
        /// The columns owner is either the table itself or a tree node whose ParentTable is used.
        /// Any other owner, or a missing ParentColumns, gives null.
        /// </summary>
        internal AdvTabularControl GetParentTable()
        {
            if (ParentColumns == null)
            {
                return null;
            }
            AdvTabularControl columnsOwner = ParentColumns.ColumnsOwner as AdvTabularControl;
            if (columnsOwner != null)
            {
                return columnsOwner;
            }
            AdvTreeNode node = ParentColumns.ColumnsOwner as AdvTreeNode;
            if (node == null)
            {
                return null;
            }
            return node.ParentTable;
        }

        /// <summary>
        /// The routed event is raised first; a handler that sets Handled suppresses the built-in
        /// sort or select. Click behaviors not listed in the switch do nothing.
        /// </summary>
        private void HandleHeaderClick(object sender, RoutedEventArgs e)
        {
            RoutedEventArgs routedEventArg = new RoutedEventArgs(ColumnPresenter.HeaderClickedEvent, this);
            this.OnHeaderClicked(routedEventArg);
            if (routedEventArg.Handled)
            {
                return;
            }
            if (this.ColumnDefinition == null)
            {
                return;
            }
            switch (this.ColumnDefinition.HeaderClickBehavior)
            {
                case ColumnHeaderClickBehavior.SortByColumn:
                {
                    this.ToggleColumnSort(false);
                    break;
                }
                case ColumnHeaderClickBehavior.SortByColumnWithClear:
                {
                    this.ToggleColumnSort(true);
                    break;
                }
                case ColumnHeaderClickBehavior.SelectColumn:
                {
                    this.DoSelection();
                    break;
                }
            }
        }

        /// <summary>
        /// Sort cycle. In two-state mode it goes None→Ascending→Descending→Ascending; with
        /// threeState, Descending goes to None instead. Unsortable columns are left alone. Any
        /// value other than None or Descending becomes Descending. Assumes ParentColumns and
        /// ColumnDefinition are non-null.
        /// </summary>
        private void ToggleColumnSort(bool threeState)
        {
            if (ParentColumns.ColumnsOwner == null)
            {
                return;
            }
            ColumnSort columnSort = this.ColumnDefinition.ColumnSort;
            if (columnSort == ColumnSort.Unsortable)
            {
                return;
            }
            // The return here means going back to None leaves SortPriorityLevel untouched; only
            // the ascending and descending branches reach the priority assignment at the end.
            if (threeState && columnSort == ColumnSort.Descending)
            {
                this.ColumnDefinition.ColumnSort = ColumnSort.None;
                return;
            }
            if (columnSort == ColumnSort.None || columnSort == ColumnSort.Descending)
            {
                this.ColumnDefinition.ColumnSort = ColumnSort.Ascending;
            }
            else
            {
                this.ColumnDefinition.ColumnSort = ColumnSort.Descending;
            }
            // Whenever this column sorts ascending or descending, its priority is set to 1.
            this.ColumnDefinition.SortPriorityLevel = 1;
        }

        /// <summary>
        /// Applies the collection's selection mode. Single always ends with only this column
        /// selected. Multiple toggles this column. Extended depends on the exact modifier state.
        /// Non-selectable columns ignore the click.
        /// </summary>
        private void DoSelection()
        {
            if (!IsSelectable)
            {
                return;
            }
            switch (this.ColumnDefinition.ParentCollection.SelectionMode)
            {
                case SelectionMode.Single:
                {
                    this.ClearSelectedColumns();
                    this.ColumnDefinition.IsSelected = true;
                    break;
                }
                case SelectionMode.Multiple:
                {
                    this.ColumnDefinition.IsSelected = !this.ColumnDefinition.IsSelected;
                    break;
                }
                case SelectionMode.Extended:
                {
                    // Modifiers are compared for an exact match, so Ctrl+Shift together, or Alt,
                    // fall to the default branch and select only this column.
                    switch (Keyboard.Modifiers)
                    {
                        case ModifierKeys.Control:
                        {
                            this.ColumnDefinition.IsSelected = !this.ColumnDefinition.IsSelected;
                            break;
                        }
                        case ModifierKeys.Shift:
                        {
                            this.ExtendSelection(this);
                            break;
                        }
                        default:
                        {
                            this.ClearSelectedColumns();
                            this.ColumnDefinition.IsSelected = true;
                            break;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Deselects every selected column in the parent collection, this one included; DoSelection
        /// then reselects this column.
        /// </summary>
        private void ClearSelectedColumns()
        {
            foreach (ColumnDefinition columnDefinition in this.ColumnDefinition.ParentCollection.Where<ColumnDefinition>((ColumnDefinition c) => c.IsSelected))
            {
                columnDefinition.IsSelected = false;
            }
        }

        /// <summary>
        /// Runs after coercion. Selecting subscribes to the table's IsActiveChanged so the header
        /// can switch between active and inactive colors; unselecting removes that subscription.
        /// The same handler is also added and removed by the cell-within path, and since delegates
        /// for the same method and target compare equal, each -= removes one earlier +=.
        /// </summary>
        private void HandleIsSelectedChanged(bool newIsSelected)
        {
            AdvTabularControl parentTable = this.GetParentTable();
            if (newIsSelected)
            {
                if (parentTable != null)
                {
                    parentTable.IsActiveChanged += new EventHandler(this.HandleParentTableIsActiveChanged);
                }
                ColumnDefinition columnDefinition = ColumnDefinition;
                // With no definition the method returns here, so the table is not notified and the
                // visual state is not refreshed for this change.
                if (columnDefinition == null)
                {
                    return;
                }
                // Focus moves to this column only when it is the sole selected column and is not
                // already focused. For example, a Ctrl-click that adds a second selected column
                // leaves focus where it was.
                if (columnDefinition.ParentCollection.FocusedColumn != columnDefinition && columnDefinition.ParentCollection.SelectedColumns.Count() == 1)
                {
                    columnDefinition.ParentCollection.FocusedColumn = columnDefinition;
                }
                OnSelected();
            }
            else
            {
                if (parentTable != null)
                {
                    parentTable.IsActiveChanged -= new EventHandler(this.HandleParentTableIsActiveChanged);
                }
                this.OnUnselected();
            }
            // The table is told after Selected or Unselected has been raised, and the visual state
            // is refreshed last so it reflects the final value.
            if (parentTable != null)
            {
                parentTable.NotifyIsSelectedChanged(this);
            }
            this.GoToSelectionState();
        }

        /// <summary>
        /// The visual state is refreshed first, regardless of owner. The IsActiveChanged
        /// subscription is only managed when the table tracks selection focus, because only then
        /// does activity change the cell-within look.
        /// </summary>
        private void HandleIsCellSelectedWithinChanged(bool isCellSelectedWithin)
        {
            this.GoToSelectionState();
            AdvTabularControl parentTable = this.GetParentTable();
            if (parentTable == null || !parentTable.IsSelectionFocusAware)
            {
                return;
            }
            if (isCellSelectedWithin)
            {
                parentTable.IsActiveChanged += new EventHandler(this.HandleParentTableIsActiveChanged);
            }
            else
            {
                parentTable.IsActiveChanged -= new EventHandler(this.HandleParentTableIsActiveChanged);
            }
        }

        private void HandleParentTableIsActiveChanged(object sender, EventArgs e)
        {
            this.GoToSelectionState();
        }

        /// <summary>
        /// The state name is the enum member's name, so the template must define visual states
        /// called Unselected, ColumnSelected, SelectedInactive and CellSelectedWithin. The header
        /// gets the same state through its own method.
        /// </summary>
        private void GoToSelectionState()
        {
            ColumnPresenter.SelectionState selectionState = this.GetSelectionState();
            VisualStateManager.GoToState(this, selectionState.ToString(), true);
            if (_Header != null)
            {
                _Header.GoToSelectionState(selectionState);
            }
        }

        /// <summary>
        /// Restyles every sibling presenter rather than only this one, because the "first right"
        /// and "last left" states depend on neighbours. For example, pins [Left, Left, None, Right,
        /// Right] with the separator shown give PinnedLeft, PinnedLeftLast, unchanged,
        /// PinnedRightFirst, PinnedRight. With the separator hidden they give plain PinnedLeft and
        /// PinnedRight. Requires ParentColumns and its owner to be set.
        /// </summary>
        private void HandlePinChanged(ColumnPin newPin)
        {
            if (!_IsTemplateApplied)
            {
                return;
            }
            // Only the presenter whose own pin became None is moved to NotPinned; the loop below
            // leaves unpinned siblings as they are.
            if (newPin == ColumnPin.None)
            {
                GoToPinState("NotPinned");
            }
            ColumnPresenter pinnedLeftLastColumn = null;
            bool firstRightPinnedSeen = false;
            bool showPinnedColumnOrRowSeparator = ParentColumns.ColumnsOwner.ShowPinnedColumnOrRowSeparator;
            foreach (ColumnPresenter columnPresenter in ParentColumns.ColumnPresenters)
            {
                switch (columnPresenter.Pin)
                {
                    case ColumnPin.Left:
                    {
                        columnPresenter.GoToPinState("PinnedLeft");
                        pinnedLeftLastColumn = columnPresenter;
                        continue;
                    }
                    case ColumnPin.Right:
                    {
                        // Only the first right-pinned column in presenter order gets the separator
                        // state, and only when separators are shown.
                        if (!firstRightPinnedSeen && showPinnedColumnOrRowSeparator)
                        {
                            columnPresenter.GoToPinState("PinnedRightFirst");
                        }
                        else
                        {
                            columnPresenter.GoToPinState("PinnedRight");
                        }
                        firstRightPinnedSeen = true;
                        continue;
                    }
                }
            }
            // PinnedLeftLast overrides the PinnedLeft just applied to the last left-pinned
            // presenter found in the loop.
            if (showPinnedColumnOrRowSeparator && pinnedLeftLastColumn != null)
            {
                pinnedLeftLastColumn.GoToPinState("PinnedLeftLast");
            }
            OnPinChanged();
        }

        /// <summary>
        /// Applies the same pin state to the presenter and, if present, to its header so both
        /// templates stay in step.
        /// </summary>
        private void GoToPinState(string state)
        {
            VisualStateManager.GoToState(this, state, true);
            if (_Header != null)
            {
                VisualStateManager.GoToState(_Header, state, true);
            }
        }

        /// <summary>
        /// When horizontal scrolling is disabled, the drag is handed to ResizeToFixedRightEdge,
        /// which trades width between neighbours so the total stays fixed. Otherwise only this
        /// column changes width. A left-aligned thumb sits on the left edge, so its delta is
        /// negated. For example, a width of 100 and a drag of +20 on the left thumb gives 80, and
        /// with MinWidth 90 it gives 90.
        /// </summary>
        private void HandleResizeThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            Thumb originalSource = (Thumb)e.OriginalSource;
            if (ParentColumns.ColumnScroll != null && ParentColumns.ColumnScroll.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled)
            {
                ResizeToFixedRightEdge(originalSource, e.HorizontalChange);
                return;
            }
            double horizontalChange = e.HorizontalChange;
            if (originalSource.HorizontalAlignment == HorizontalAlignment.Left)
            {
                horizontalChange = -horizontalChange;
            }
            ColumnDefinition columnDefinition = this.ColumnDefinition;
            columnDefinition.UserSetPixelWidth(Math.Max(this.MinWidth, columnDefinition.PixelWidth + horizontalChange));
        }

        /// <summary>
        /// Moves width between the two columns on either side of the dragged edge, keeping their
        /// sum fixed and neither below 30 pixels. A left thumb pairs the previous column with this
        /// one; a right thumb pairs this column with the next one. A Center or Stretch thumb, or a
        /// missing neighbour, changes nothing.
        /// </summary>
        private void ResizeToFixedRightEdge(Thumb thumb, double change)
        {
            ColumnDefinition leftColumn = null;
            ColumnDefinition rightColumn = null;
            switch (thumb.HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                {
                    rightColumn = this.ColumnDefinition;
                    int indexInParent = rightColumn.IndexInParent - 1;
                    if (indexInParent >= 0)
                    {
                        leftColumn = this.ColumnDefinition.ParentCollection.InternalColumns[indexInParent];
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
                case HorizontalAlignment.Center:
                {
                    return;
                }
                case HorizontalAlignment.Right:
                {
                    leftColumn = this.ColumnDefinition;
                    int nextIndex = leftColumn.IndexInParent + 1;
                    if (nextIndex < this.ColumnDefinition.ParentCollection.InternalColumns.Count)
                    {
                        rightColumn = this.ColumnDefinition.ParentCollection.InternalColumns[nextIndex];
                    }
                    break;
                }
                default:
                {
                    return;
                }
            }
            if (leftColumn == null || rightColumn == null)
            {
                return;
            }
            // A leftward drag shrinks the left column, clamped at 30. The clamp gives back the
            // unused part of the change. For example, a left width of 60 and a change of -50 gives
            // 10, so the change becomes -30: left is set to 30 and right grows by 30.
            if (change < 0)
            {
                double pixelWidth = leftColumn.PixelWidth + change;
                if (pixelWidth < 30)
                {
                    change = change + (30 - pixelWidth);
                    pixelWidth = 30;
                }
                leftColumn.UserSetPixelWidth(pixelWidth);
                // If the clamp used up the whole change the right column is left as is. A left
                // column already under 30 is raised to 30 and the change turns positive, so the
                // right column is not shrunk.
                if (change < 0)
                {
                    rightColumn.UserSetPixelWidth(rightColumn.PixelWidth - change);
                }
            }
            else if (change > 0)
            {
                double rightWidth = rightColumn.PixelWidth - change;
                if (rightWidth < 30)
                {
                    change = change - (30 - rightWidth);
                    rightWidth = 30;
                }
                rightColumn.UserSetPixelWidth(rightWidth);
                if (change > 0)
                {
                    leftColumn.UserSetPixelWidth(leftColumn.PixelWidth + change);
                }
            }
        }

        /// <summary>
        /// IsCellSelectedWithin is always rebound to the DataContext's IsCellSelectedWithin, after
        /// clearing any earlier value. Visibility, IsSelected and Pin are two-way so changes made
        /// on the presenter flow back to the definition; the rest are one-way.
        /// </summary>
        private void SetPropertiesFromDefinition(ColumnDefinition definition)
        {
            this.ClearValue(IsCellSelectedWithinProperty);
            base.SetBinding(IsCellSelectedWithinProperty, new Binding("IsCellSelectedWithin"));
            this.SetPropertyFromDefinition(definition, ColumnDefinition.VisibilityProperty, UIElement.VisibilityProperty, BindingMode.TwoWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.IsSelectableProperty, ColumnPresenter.IsSelectableProperty, BindingMode.OneWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.IsSelectedProperty, ColumnPresenter.IsSelectedProperty, BindingMode.TwoWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.PinProperty, ColumnPresenter.PinProperty, BindingMode.TwoWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.PaddingProperty, Control.PaddingProperty, BindingMode.OneWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.HeaderBackgroundProperty, ColumnPresenter.HeaderBackgroundProperty, BindingMode.OneWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.BackgroundProperty, Control.BackgroundProperty, BindingMode.OneWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.HorizontalContentAlignmentProperty, Control.HorizontalContentAlignmentProperty, BindingMode.OneWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.VerticalContentAlignmentProperty, Control.VerticalContentAlignmentProperty, BindingMode.OneWay);
            this.SetPropertyFromDefinition(definition, ColumnDefinition.HeaderBorderThicknessProperty, ColumnPresenter.HeaderBorderThicknessProperty, BindingMode.OneWay);
        }

        /// <summary>
        /// The binding has no Source, so it reads the DataContext; the definition argument is only
        /// used in the test. A binding is made when the presenter's property is reported unset or
        /// the definition's property is reported set, so a value set on the presenter wins only
        /// when the definition leaves its own property unset.
        /// </summary>
        private void SetPropertyFromDefinition(ColumnDefinition definition, DependencyProperty definitionProperty, DependencyProperty propertyToSet, BindingMode mode = BindingMode.OneWay)
        {
            if (propertyToSet.IsUnsetValue(this, true) || !definitionProperty.IsUnsetValue(definition, true))
            {
                this.SetBinding(propertyToSet, new Binding() { Path = new PropertyPath(definitionProperty), Mode = mode });
            }
        }

        /// <summary>
        /// Selection looks used for visual state names; ColumnHeader receives the same value
        /// through GoToSelectionState.
        /// </summary>
        internal enum SelectionState
        {
            Unselected,
            ColumnSelected,
            SelectedInactive,
            CellSelectedWithin
        }
    }
}
