using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The base of the tabular controls (AdvGrid and AdvTree): it owns the items, the column
    /// definitions and the selection, hosts the rows in its items panel and routes keyboard
    /// navigation, scrolling and the column commands for them.
    /// </summary>
    public abstract class AdvTabularControl : Control, IItemsHost, IColumnsOwner
    {
        #region Constructors

        /// <summary>
        /// Registers the column commands, the delete command and the keyboard defaults.
        /// </summary>
        static AdvTabularControl()
        {
            SortColumnAscendingCommand = new RoutedUICommand("Sort Ascending", "SortColumnAscending", typeof(AdvTabularControl));
            SortColumnDescendingCommand = new RoutedUICommand("Sort Descending", "SortColumnDescending", typeof(AdvTabularControl));
            ClearColumnSortCommand = new RoutedUICommand("Clear Sort", "ClearColumnSort", typeof(AdvTabularControl));
            ClearAllSortCommand = new RoutedUICommand("Clear All Sorting", "ClearAllSort", typeof(AdvTabularControl));
            GroupByColumnCommand = new RoutedUICommand("Group By This Column", "GroupByColumn", typeof(AdvTabularControl));
            ClearGroupByColumnCommand = new RoutedUICommand("Remove Group By This Column", "ClearGroupByColumn", typeof(AdvTabularControl));
            HideColumnCommand = new RoutedUICommand("Hide Column", "HideColumn", typeof(AdvTabularControl));
            DeleteSelectedCommand = new RoutedUICommand("Delete Selected", "DeleteSelected", typeof(AdvTabularControl));

            Type t = typeof(AdvTabularControl);
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(SortColumnAscendingCommand, (s, e) => ((AdvTabularControl)s).SortByColumn(e, ListSortDirection.Ascending), HandleCanSortColumn));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(SortColumnDescendingCommand, (s, e) => ((AdvTabularControl)s).SortByColumn(e, ListSortDirection.Descending), HandleCanSortColumn));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(ClearColumnSortCommand, HandleClearColumnSort, HandleCanClearColumnSort));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(ClearAllSortCommand, HandleClearAllSort, HandleCanClearAllSort));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(GroupByColumnCommand, HandleGroupByColumn, HandleCanGroupByColumn));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(ClearGroupByColumnCommand, HandleClearGroupByColumn, HandleCanClearGroupByColumn));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(HideColumnCommand, HandleHideColumn, HandleCanHideColumn));
            CommandManager.RegisterClassCommandBinding(t, new CommandBinding(DeleteSelectedCommand, (s, e) => e.Handled = ((AdvTabularControl)s).DeleteSelected(), HandleCanDeleteSelected));

            // Arrow keys stay inside the table at its first and last row, as in other item lists.
            KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata(t, new FrameworkPropertyMetadata(KeyboardNavigationMode.Contained));
        }

        /// <summary>
        /// Creates the items, the selection collections and the active item tracking.
        /// </summary>
        protected AdvTabularControl()
        {
            _Items = new ItemsCollection(this);
            ((INotifyCollectionChanged)_Items).CollectionChanged += HandleItemsCollectionChanged;
            SelectedItems = new ObservableCollection<object>();
            SelectedItems.CollectionChanged += HandleSelectedItemsChanged;
            SelectedCells = new ObservableCollection<AdvCellControl>();
            ActiveItemHelper = new ActiveItemHelper(this);
            MaintainOrderOfSelectedItems = true;
        }
        #endregion

        #region Private Fields

        private readonly ItemsCollection _Items;
        private readonly List<object> _LogicalChildren = new List<object>();
        private IList<ValidationRule> _RowValidationRules;
        private InputBinding _DeleteInputBinding;
        private int _SelectionSyncCount;
        private int _ItemsChangedCount;
        private bool _IsVisualStyleHandlerAdded;
        private object _SelectionAnchorItem;
        private AdvCellSelectionData _SelectionAnchorCell;

        /// <summary>
        /// Whether the control template has been applied.
        /// </summary>
        protected bool _IsTemplateApplied;
        #endregion

        #region Commands

        /// <summary>
        /// Sorts the column given as the parameter in ascending order.
        /// </summary>
        public static RoutedCommand SortColumnAscendingCommand { get; private set; }

        /// <summary>
        /// Sorts the column given as the parameter in descending order.
        /// </summary>
        public static RoutedCommand SortColumnDescendingCommand { get; private set; }

        /// <summary>
        /// Removes the sort of the column given as the parameter.
        /// </summary>
        public static RoutedCommand ClearColumnSortCommand { get; private set; }

        /// <summary>
        /// Removes the sort of every column.
        /// </summary>
        public static RoutedCommand ClearAllSortCommand { get; private set; }

        /// <summary>
        /// Groups the items by the column given as the parameter.
        /// </summary>
        public static RoutedCommand GroupByColumnCommand { get; private set; }

        /// <summary>
        /// Removes the grouping by the column given as the parameter.
        /// </summary>
        public static RoutedCommand ClearGroupByColumnCommand { get; private set; }

        /// <summary>
        /// Hides the column given as the parameter.
        /// </summary>
        public static RoutedCommand HideColumnCommand { get; private set; }

        /// <summary>
        /// Deletes the selected items.
        /// </summary>
        public static RoutedCommand DeleteSelectedCommand { get; private set; }
        #endregion

        #region Routed Events

        /// <summary>
        /// Identifies the ItemsChanged routed event.
        /// </summary>
        public static readonly RoutedEvent ItemsChangedEvent = EventManager.RegisterRoutedEvent("ItemsChanged", RoutingStrategy.Bubble, typeof(ItemsChangedRoutedEventHandler), typeof(AdvTabularControl));

        /// <summary>
        /// Occurs when the items change.
        /// </summary>
        public event ItemsChangedRoutedEventHandler ItemsChanged
        {
            add { AddHandler(ItemsChangedEvent, value); }
            remove { RemoveHandler(ItemsChangedEvent, value); }
        }

        /// <summary>
        /// Identifies the SelectionChanged routed event.
        /// </summary>
        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvTabularControl));

        /// <summary>
        /// Occurs when the selected rows, cells or columns change.
        /// </summary>
        public event RoutedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        /// <summary>
        /// Identifies the DeletingSelectedItems routed event.
        /// </summary>
        public static readonly RoutedEvent DeletingSelectedItemsEvent = EventManager.RegisterRoutedEvent("DeletingSelectedItems", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvTabularControl));

        /// <summary>
        /// Occurs before the selected items are deleted; marking it handled cancels the delete.
        /// </summary>
        public event RoutedEventHandler DeletingSelectedItems
        {
            add { AddHandler(DeletingSelectedItemsEvent, value); }
            remove { RemoveHandler(DeletingSelectedItemsEvent, value); }
        }

        /// <summary>
        /// Identifies the SortByColumnRequested routed event.
        /// </summary>
        public static readonly RoutedEvent SortByColumnRequestedEvent = EventManager.RegisterRoutedEvent("SortByColumnRequested", RoutingStrategy.Bubble, typeof(SortByColumnRequestedEventHandler), typeof(AdvTabularControl));

        /// <summary>
        /// Occurs when the user asks to sort by a column; marking it handled cancels the sort.
        /// </summary>
        public event SortByColumnRequestedEventHandler SortByColumnRequested
        {
            add { AddHandler(SortByColumnRequestedEvent, value); }
            remove { RemoveHandler(SortByColumnRequestedEvent, value); }
        }

        /// <summary>
        /// Identifies the InitializingNewItem routed event.
        /// </summary>
        public static readonly RoutedEvent InitializingNewItemEvent = EventManager.RegisterRoutedEvent("InitializingNewItem", RoutingStrategy.Bubble, typeof(EventHandler<InitializingNewItemEventArgs>), typeof(AdvTabularControl));

        /// <summary>
        /// Occurs when a new item is created, before it is added.
        /// </summary>
        public event EventHandler<InitializingNewItemEventArgs> InitializingNewItem
        {
            add { AddHandler(InitializingNewItemEvent, value); }
            remove { RemoveHandler(InitializingNewItemEvent, value); }
        }

        /// <summary>
        /// Identifies the NewItemAdded routed event.
        /// </summary>
        public static readonly RoutedEvent NewItemAddedEvent = EventManager.RegisterRoutedEvent("NewItemAdded", RoutingStrategy.Bubble, typeof(EventHandler<NewItemAddedEventArgs>), typeof(AdvTabularControl));

        /// <summary>
        /// Occurs when a new item has been added.
        /// </summary>
        public event EventHandler<NewItemAddedEventArgs> NewItemAdded
        {
            add { AddHandler(NewItemAddedEvent, value); }
            remove { RemoveHandler(NewItemAddedEvent, value); }
        }

        /// <summary>
        /// Identifies the ValueChanging routed event.
        /// </summary>
        public static readonly RoutedEvent ValueChangingEvent = EventManager.RegisterRoutedEvent("ValueChanging", RoutingStrategy.Bubble, typeof(EventHandler<ValueChangingEventArgs>), typeof(AdvTabularControl));

        /// <summary>
        /// Occurs when an edited value is about to change.
        /// </summary>
        public event EventHandler<ValueChangingEventArgs> ValueChanging
        {
            add { AddHandler(ValueChangingEvent, value); }
            remove { RemoveHandler(ValueChangingEvent, value); }
        }

        /// <summary>
        /// Occurs when the ColumnDefinitions property has changed.
        /// </summary>
        public event DependencyPropertyChangedEventHandler ColumnDefinitionsChanged;

        /// <summary>
        /// Occurs when IsActive changes.
        /// </summary>
        public event EventHandler IsActiveChanged;
        #endregion

        #region Dependency Properties

        /// <summary>
        /// Identifies the ItemsSource dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(AdvTabularControl), new UIPropertyMetadata(null,
                (s, e) => ((AdvTabularControl)s).HandleItemsSourceChanged((IEnumerable)e.NewValue)));

        /// <summary>
        /// Gets or sets the collection the items are taken from.
        /// </summary>
        [Bindable(true), Category("Content")]
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Identifies the ColumnDefinitions dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnDefinitionsProperty =
            DependencyProperty.Register("ColumnDefinitions", typeof(ColumnDefinitionCollection), typeof(AdvTabularControl), new UIPropertyMetadata(null,
                (s, e) => ((AdvTabularControl)s).HandleColumnDefinitionsChanged(e)));

        /// <summary>
        /// Gets or sets the column definitions.
        /// </summary>
        [Category("Columns")]
        public ColumnDefinitionCollection ColumnDefinitions
        {
            get { return (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); }
            set { SetValue(ColumnDefinitionsProperty, value); }
        }

        /// <summary>
        /// Identifies the AlternationCount dependency property.
        /// </summary>
        public static readonly DependencyProperty AlternationCountProperty =
            DependencyProperty.Register("AlternationCount", typeof(int), typeof(AdvTabularControl), new UIPropertyMetadata(0));

        /// <summary>
        /// Gets or sets the number of alternating row backgrounds.
        /// </summary>
        [Category("Appearance")]
        public int AlternationCount
        {
            get { return (int)GetValue(AlternationCountProperty); }
            set { SetValue(AlternationCountProperty, value); }
        }

        /// <summary>
        /// Identifies the CanUserDeleteItem dependency property.
        /// </summary>
        public static readonly DependencyProperty CanUserDeleteItemProperty =
            DependencyProperty.Register("CanUserDeleteItem", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(false,
                (s, e) => ((AdvTabularControl)s).HandleCanUserDeleteItemChanged((bool)e.NewValue)));

        /// <summary>
        /// Gets or sets whether the Delete key deletes the selected items.
        /// </summary>
        [Category("Behavior")]
        public bool CanUserDeleteItem
        {
            get { return (bool)GetValue(CanUserDeleteItemProperty); }
            set { SetValue(CanUserDeleteItemProperty, value); }
        }

        /// <summary>
        /// Identifies the ErrorNotification dependency property.
        /// </summary>
        public static readonly DependencyProperty ErrorNotificationProperty =
            DependencyProperty.Register("ErrorNotification", typeof(ValidationErrorNotificationType), typeof(AdvTabularControl), new UIPropertyMetadata(ValidationErrorNotificationType.ErrorTemplate));

        /// <summary>
        /// Gets or sets how rows tell of validation errors.
        /// </summary>
        [Category("Behavior")]
        public ValidationErrorNotificationType ErrorNotification
        {
            get { return (ValidationErrorNotificationType)GetValue(ErrorNotificationProperty); }
            set { SetValue(ErrorNotificationProperty, value); }
        }

        /// <summary>
        /// Identifies the ErrorNotificationDialogBoxStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty ErrorNotificationDialogBoxStyleProperty =
            DependencyProperty.Register("ErrorNotificationDialogBoxStyle", typeof(Style), typeof(AdvTabularControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the style of the dialog box that shows row errors.
        /// </summary>
        [Category("Appearance")]
        public Style ErrorNotificationDialogBoxStyle
        {
            get { return (Style)GetValue(ErrorNotificationDialogBoxStyleProperty); }
            set { SetValue(ErrorNotificationDialogBoxStyleProperty, value); }
        }

        /// <summary>
        /// Identifies the Filter dependency property.
        /// </summary>
        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.Register("Filter", typeof(Predicate<object>), typeof(AdvTabularControl), new UIPropertyMetadata(null,
                (s, e) => ((AdvTabularControl)s).Items.Filter = (Predicate<object>)e.NewValue));

        /// <summary>
        /// Gets or sets the filter applied to the items.
        /// </summary>
        public Predicate<object> Filter
        {
            get { return (Predicate<object>)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        /// <summary>
        /// Identifies the HighlightSelectedCellColumnHeader dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightSelectedCellColumnHeaderProperty =
            DependencyProperty.Register("HighlightSelectedCellColumnHeader", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets whether the header of a column with a selected cell is highlighted.
        /// </summary>
        [Category("Appearance")]
        public bool HighlightSelectedCellColumnHeader
        {
            get { return (bool)GetValue(HighlightSelectedCellColumnHeaderProperty); }
            set { SetValue(HighlightSelectedCellColumnHeaderProperty, value); }
        }

        /// <summary>
        /// Identifies the HorizontalGridLineBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalGridLineBrushProperty =
            DependencyProperty.Register("HorizontalGridLineBrush", typeof(Brush), typeof(AdvTabularControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the brush of the horizontal grid lines.
        /// </summary>
        [Category("Appearance")]
        public Brush HorizontalGridLineBrush
        {
            get { return (Brush)GetValue(HorizontalGridLineBrushProperty); }
            set { SetValue(HorizontalGridLineBrushProperty, value); }
        }

        /// <summary>
        /// Identifies the HorizontalGridLineHeight dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalGridLineHeightProperty =
            DependencyProperty.Register("HorizontalGridLineHeight", typeof(double), typeof(AdvTabularControl), new UIPropertyMetadata(1.0));

        /// <summary>
        /// Gets or sets the height of the horizontal grid lines.
        /// </summary>
        [Category("Appearance")]
        public double HorizontalGridLineHeight
        {
            get { return (double)GetValue(HorizontalGridLineHeightProperty); }
            set { SetValue(HorizontalGridLineHeightProperty, value); }
        }

        /// <summary>
        /// Identifies the HotTrack dependency property.
        /// </summary>
        public static readonly DependencyProperty HotTrackProperty =
            DependencyProperty.Register("HotTrack", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets whether rows and cells are highlighted under the mouse.
        /// </summary>
        [Category("Appearance")]
        public bool HotTrack
        {
            get { return (bool)GetValue(HotTrackProperty); }
            set { SetValue(HotTrackProperty, value); }
        }

        /// <summary>
        /// Identifies the IsByRowEditingEnabled dependency property.
        /// </summary>
        public static readonly DependencyProperty IsByRowEditingEnabledProperty =
            DependencyProperty.Register("IsByRowEditingEnabled", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether edits are committed by row rather than by cell.
        /// </summary>
        [Category("Behavior")]
        public bool IsByRowEditingEnabled
        {
            get { return (bool)GetValue(IsByRowEditingEnabledProperty); }
            set { SetValue(IsByRowEditingEnabledProperty, value); }
        }

        /// <summary>
        /// Identifies the IsSelectionFocusAware dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectionFocusAwareProperty =
            DependencyProperty.Register("IsSelectionFocusAware", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets whether the selection looks different while the control has no keyboard focus.
        /// </summary>
        [Category("Appearance")]
        public bool IsSelectionFocusAware
        {
            get { return (bool)GetValue(IsSelectionFocusAwareProperty); }
            set { SetValue(IsSelectionFocusAwareProperty, value); }
        }

        /// <summary>
        /// Identifies the ItemContainerStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemContainerStyleProperty =
            DependencyProperty.Register("ItemContainerStyle", typeof(Style), typeof(AdvTabularControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the style applied to the rows.
        /// </summary>
        [Category("Appearance")]
        public Style ItemContainerStyle
        {
            get { return (Style)GetValue(ItemContainerStyleProperty); }
            set { SetValue(ItemContainerStyleProperty, value); }
        }

        /// <summary>
        /// Identifies the ItemContainerStyleSelector dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemContainerStyleSelectorProperty =
            DependencyProperty.Register("ItemContainerStyleSelector", typeof(StyleSelector), typeof(AdvTabularControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the selector that picks the style of each row.
        /// </summary>
        [Category("Appearance")]
        public StyleSelector ItemContainerStyleSelector
        {
            get { return (StyleSelector)GetValue(ItemContainerStyleSelectorProperty); }
            set { SetValue(ItemContainerStyleSelectorProperty, value); }
        }

        /// <summary>
        /// Identifies the MouseSelectMode dependency property.
        /// </summary>
        public static readonly DependencyProperty MouseSelectModeProperty =
            DependencyProperty.Register("MouseSelectMode", typeof(MouseSelectMode), typeof(AdvTabularControl), new UIPropertyMetadata(MouseSelectMode.Both));

        /// <summary>
        /// Gets or sets which mouse buttons select.
        /// </summary>
        [Category("Behavior")]
        public MouseSelectMode MouseSelectMode
        {
            get { return (MouseSelectMode)GetValue(MouseSelectModeProperty); }
            set { SetValue(MouseSelectModeProperty, value); }
        }

        /// <summary>
        /// Identifies the RowKeepsKeyboardFocusOnError dependency property.
        /// </summary>
        public static readonly DependencyProperty RowKeepsKeyboardFocusOnErrorProperty =
            DependencyProperty.Register("RowKeepsKeyboardFocusOnError", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets whether a row with validation errors keeps the keyboard focus.
        /// </summary>
        [Category("Behavior")]
        public bool RowKeepsKeyboardFocusOnError
        {
            get { return (bool)GetValue(RowKeepsKeyboardFocusOnErrorProperty); }
            set { SetValue(RowKeepsKeyboardFocusOnErrorProperty, value); }
        }

        /// <summary>
        /// Identifies the ScrollMode dependency property.
        /// </summary>
        public static readonly DependencyProperty ScrollModeProperty =
            DependencyProperty.Register("ScrollMode", typeof(ScrollMode), typeof(AdvTabularControl), new UIPropertyMetadata(ScrollMode.Normal,
                (s, e) => ((AdvTabularControl)s).ScheduleContainerLayout(false)));

        /// <summary>
        /// Gets or sets whether the rows scroll by pixel or by item.
        /// </summary>
        [Category("Behavior")]
        public ScrollMode ScrollMode
        {
            get { return (ScrollMode)GetValue(ScrollModeProperty); }
            set { SetValue(ScrollModeProperty, value); }
        }

        /// <summary>
        /// Identifies the SelectedItem dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(AdvTabularControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (s, e) => ((AdvTabularControl)s).HandleSelectedItemChanged(e.OldValue, e.NewValue)));

        /// <summary>
        /// Gets or sets the selected item; setting it selects only that item.
        /// </summary>
        [Bindable(true), Category("Selection")]
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Identifies the SelectionMode dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register("SelectionMode", typeof(System.Windows.Controls.SelectionMode), typeof(AdvTabularControl), new UIPropertyMetadata(System.Windows.Controls.SelectionMode.Extended,
                (s, e) => ((AdvTabularControl)s).HandleSelectionModeChanged((System.Windows.Controls.SelectionMode)e.NewValue)));

        /// <summary>
        /// Gets or sets how many rows, cells or columns can be selected.
        /// </summary>
        [Category("Selection")]
        public System.Windows.Controls.SelectionMode SelectionMode
        {
            get { return (System.Windows.Controls.SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        /// <summary>
        /// Identifies the SelectOnHandledMouseEvent dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectOnHandledMouseEventProperty =
            DependencyProperty.Register("SelectOnHandledMouseEvent", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether a row is selected by a mouse press that a child already handled.
        /// </summary>
        [Category("Behavior")]
        public bool SelectOnHandledMouseEvent
        {
            get { return (bool)GetValue(SelectOnHandledMouseEventProperty); }
            set { SetValue(SelectOnHandledMouseEventProperty, value); }
        }

        /// <summary>
        /// Identifies the ShowHorizontalGridLines dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowHorizontalGridLinesProperty =
            DependencyProperty.Register("ShowHorizontalGridLines", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether the rows show horizontal grid lines.
        /// </summary>
        [Category("Appearance")]
        public bool ShowHorizontalGridLines
        {
            get { return (bool)GetValue(ShowHorizontalGridLinesProperty); }
            set { SetValue(ShowHorizontalGridLinesProperty, value); }
        }

        /// <summary>
        /// Identifies the ShowPinnedColumnOrRowSeparator dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowPinnedColumnOrRowSeparatorProperty =
            DependencyProperty.Register("ShowPinnedColumnOrRowSeparator", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets whether separators are shown between pinned and scrolling columns and rows.
        /// </summary>
        [Category("Appearance")]
        public bool ShowPinnedColumnOrRowSeparator
        {
            get { return (bool)GetValue(ShowPinnedColumnOrRowSeparatorProperty); }
            set { SetValue(ShowPinnedColumnOrRowSeparatorProperty, value); }
        }

        /// <summary>
        /// Identifies the SuppressCellVirtualization dependency property.
        /// </summary>
        public static readonly DependencyProperty SuppressCellVirtualizationProperty =
            DependencyProperty.Register("SuppressCellVirtualization", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether cells are created for all columns even while rows virtualize.
        /// </summary>
        [Category("Behavior")]
        public bool SuppressCellVirtualization
        {
            get { return (bool)GetValue(SuppressCellVirtualizationProperty); }
            set { SetValue(SuppressCellVirtualizationProperty, value); }
        }

        /// <summary>
        /// Identifies the VirtualizingMode dependency property.
        /// </summary>
        public static readonly DependencyProperty VirtualizingModeProperty =
            DependencyProperty.Register("VirtualizingMode", typeof(VirtualizingMode), typeof(AdvTabularControl), new UIPropertyMetadata(VirtualizingMode.Standard,
                (s, e) => ((AdvTabularControl)s).ScheduleContainerLayout(true)));

        /// <summary>
        /// Gets or sets how rows are virtualized.
        /// </summary>
        [Category("Behavior")]
        public VirtualizingMode VirtualizingMode
        {
            get { return (VirtualizingMode)GetValue(VirtualizingModeProperty); }
            set { SetValue(VirtualizingModeProperty, value); }
        }

        private static readonly DependencyPropertyKey HasItemsPropertyKey =
            DependencyProperty.RegisterReadOnly("HasItems", typeof(bool), typeof(AdvTabularControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Identifies the HasItems read-only dependency property.
        /// </summary>
        public static readonly DependencyProperty HasItemsProperty = HasItemsPropertyKey.DependencyProperty;

        /// <summary>
        /// Gets whether the control has items.
        /// </summary>
        [Browsable(false)]
        public bool HasItems
        {
            get { return (bool)GetValue(HasItemsProperty); }
            private set { SetValue(HasItemsPropertyKey, value); }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the items shown by the control.
        /// </summary>
        [Browsable(false)]
        public ItemsCollection Items
        {
            get { return _Items; }
        }

        /// <summary>
        /// Gets the item container manager that creates, recycles and lays out the rows.
        /// </summary>
        public abstract ItemContainerManager ItemContainerManager { get; }

        /// <summary>
        /// Gets the panel that hosts the rows.
        /// </summary>
        [Browsable(false)]
        public Panel ItemsHost { get; private set; }

        /// <summary>
        /// Gets the ScrollViewer of the template, or null when there is none.
        /// </summary>
        [Browsable(false)]
        public ScrollViewer ScrollViewer { get; private set; }

        /// <summary>
        /// Gets the presenter of the column headers, or null when there is none.
        /// </summary>
        [Browsable(false)]
        public ColumnsPresenter ColumnsPresenter { get; private set; }

        /// <summary>
        /// Gets whether the items can be grouped by column values.
        /// </summary>
        public virtual bool CanGroup
        {
            get { return Items.CanGroup; }
        }

        /// <summary>
        /// Gets whether the items are grouped.
        /// </summary>
        public bool IsGrouping
        {
            get { return Items.IsGrouping; }
        }

        /// <summary>
        /// Gets whether the rows are virtualized.
        /// </summary>
        public bool IsVirtualizing
        {
            get { return VirtualizingMode != VirtualizingMode.None; }
        }

        /// <summary>
        /// Gets whether the active row, or a cell in it, is being edited.
        /// </summary>
        public bool IsEditingWithin
        {
            get
            {
                var row = GetActiveRow();
                return row != null && (row.IsEditing || row.IsCellEditingWithin);
            }
        }

        /// <summary>
        /// Gets whether the keyboard focus is within the control.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Gets the item of the active row, the row that has or last had the keyboard focus.
        /// </summary>
        [Browsable(false)]
        public object ActiveItem
        {
            get
            {
                var row = ActiveItemHelper.ActiveRow;
                return row == null ? null : row.Item;
            }
        }

        /// <summary>
        /// Gets the selected items.
        /// </summary>
        [Browsable(false)]
        public ObservableCollection<object> SelectedItems { get; private set; }

        /// <summary>
        /// Gets the selected cells that are realized.
        /// </summary>
        [Browsable(false)]
        public ObservableCollection<AdvCellControl> SelectedCells { get; private set; }

        /// <summary>
        /// Gets the row item and column of the selected cell, or null.
        /// </summary>
        [Browsable(false)]
        public AdvCellSelectionData SelectedCell { get; private set; }

        /// <summary>
        /// Gets whether every selectable column is selected.
        /// </summary>
        public bool AllSelected
        {
            get
            {
                var columns = ColumnDefinitions;
                if (columns == null)
                    return false;
                var selectable = columns.Where(c => c.IsSelectable).ToList();
                return selectable.Count > 0 && selectable.All(c => c.IsSelected);
            }
        }

        /// <summary>
        /// Gets or sets whether SelectedItems keeps the order in which the items were picked; when
        /// false, a range is added in item order.
        /// </summary>
        public bool MaintainOrderOfSelectedItems { get; set; }

        /// <summary>
        /// Gets the validation rules applied to every row that has none of its own.
        /// </summary>
        public IList<ValidationRule> RowValidationRules
        {
            get { return _RowValidationRules ?? (_RowValidationRules = new ObservableCollection<ValidationRule>()); }
        }

        /// <summary>
        /// Gets the number of rows the vertical extent counts.
        /// </summary>
        public virtual int LogicalExtent
        {
            get { return ItemContainerManager.ItemCount; }
        }

        /// <summary>
        /// Gets the rows that currently exist.
        /// </summary>
        public virtual IEnumerable<AdvRowControl> ExistingRows
        {
            get
            {
                foreach (var container in ItemContainerManager.RealizedContainers.ToList())
                {
                    var row = container as AdvRowControl;
                    if (row != null)
                        yield return row;
                    var group = container as AdvGroupItem;
                    if (group != null)
                    {
                        foreach (var groupRow in group.Rows)
                            yield return groupRow;
                    }
                }
            }
        }

        /// <summary>
        /// Gets whether the vertical scroll offsets count rows rather than pixels.
        /// </summary>
        public bool VerticalScrollUnitsAreLogical
        {
            get
            {
                var panel = ItemsHost as AdvTabularControlPanel;
                return panel != null && ScrollViewer != null && ScrollViewer.CanContentScroll && panel.VerticalScrollDataUnit != LayoutUnit.Pixel;
            }
        }

        /// <summary>
        /// Gets the height, in pixels, of the area that shows the rows.
        /// </summary>
        public double ViewportHeight
        {
            get { return ScrollViewer != null ? ScrollViewer.UsableActualHeight() : ActualHeight; }
        }

        /// <summary>
        /// Gets the width, in pixels, of the area that shows the rows.
        /// </summary>
        public double ViewportWidth
        {
            get { return ScrollViewer != null ? ScrollViewer.UsableActualWidth() : ActualWidth; }
        }

        /// <summary>
        /// Gets the viewport width less the part the panel keeps for content that does not scroll,
        /// such as row headers.
        /// </summary>
        public double AdjustedViewportWidth
        {
            get
            {
                var panel = ItemsHost as AdvTabularControlPanel;
                if (panel == null)
                    return ViewportWidth;
                return ViewportWidth - (panel.AvailableWidth - panel.AdjustedAvailableWidth);
            }
        }
        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the tracker of the active row and cell.
        /// </summary>
        internal ActiveItemHelper ActiveItemHelper { get; private set; }

        /// <summary>
        /// Gets whether cells, rather than rows, are selected.
        /// </summary>
        protected internal virtual bool CellSelectInternal
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the logical children: the column definitions and the rows and nodes that are
        /// connected without a panel.
        /// </summary>
        protected override IEnumerator LogicalChildren
        {
            get { return _LogicalChildren.ToList().GetEnumerator(); }
        }
        #endregion

        #region Template

        /// <summary>
        /// Finds the ScrollViewer, the ColumnsPresenter and the items panel of the template,
        /// links the panel to this control and starts the container manager.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ScrollViewer = (GetTemplateChild("ScrollViewer") as ScrollViewer) ?? this.GetFirstDescendent<ScrollViewer>();
            ColumnsPresenter = (GetTemplateChild("ColumnsPresenter") as ColumnsPresenter) ?? this.GetFirstDescendent<ColumnsPresenter>();
            // The panel is usually the ScrollViewer's content, which is not a visual descendant
            // until the ScrollViewer's own template is applied.
            ItemsHost = (GetTemplateChild("ItemsHost") as Panel)
                ?? (ScrollViewer != null ? ScrollViewer.Content as Panel : null)
                ?? this.GetFirstDescendent<AdvTabularControlPanel>();

            var panel = ItemsHost as ItemsControlPanel;
            if (panel != null && panel.Host == null)
                panel.Host = this;

            _IsTemplateApplied = true;

            var manager = ItemContainerManager as TabularControlItemContainerManager;
            if (manager != null)
                manager.Initialize(this);

            UpdateVisualStyle();
            if (!_IsVisualStyleHandlerAdded)
            {
                _IsVisualStyleHandlerAdded = true;
                VisualStyleManager.VisualStyleChanged.AddHandler(HandleVisualStyleChanged);
            }
        }

        /// <summary>
        /// Applies the resources of the effective visual style; called when the template is
        /// applied and when the visual style changes. The base control takes all its resources
        /// through dynamic resource keys, so it has nothing to swap.
        /// </summary>
        protected virtual void UpdateVisualStyle()
        {
        }

        private void HandleVisualStyleChanged(object sender, EventArgs e)
        {
            UpdateVisualStyle();
        }
        #endregion

        #region Item Containers

        bool IItemsHost.IsItemItsOwnContainer(object item)
        {
            // A row placed directly in Items is its own container; it leaves this control's
            // logical children because the panel becomes its parent.
            if (!(item is AdvRowControl))
                return false;
            RemoveLogicalChildInternal(item);
            return true;
        }

        FrameworkElement IItemsHost.GetContainerForItem(object item)
        {
            if (item is CollectionViewGroup)
                return new AdvGroupItem();

            var row = item as AdvRowControl;
            if (row != null)
            {
                RemoveLogicalChildInternal(row);
                return row;
            }
            return GetContainerForItemOverride();
        }

        void IItemsHost.PrepareContainer(FrameworkElement container, object item)
        {
            var groupItem = container as AdvGroupItem;
            if (groupItem != null)
            {
                // The table is set first, because setting Group fills the group's items and its
                // container manager asks the table whether it virtualizes.
                groupItem.ParentTable = this;
                var group = (CollectionViewGroup)item;
                var columns = ColumnDefinitions;
                groupItem.Group = new CollectionViewGroupWrapper
                {
                    Group = group,
                    GroupedColumn = columns != null ? columns.GetGroupedColumn(group, groupItem.Level) : null
                };
            }
            PrepareContainerForItemOverride(container, item);
        }

        void IItemsHost.ClearContainer(FrameworkElement container)
        {
            var row = container as AdvRowControl;
            if (row != null)
            {
                row.Disconnect(false);
                return;
            }

            // A group leaving the panel releases the rows it realized.
            var groupItem = container as AdvGroupItem;
            if (groupItem != null)
                groupItem.ItemContainerManager.Clear(false, true);
        }

        /// <summary>
        /// Returns a new row to be used as the container of an item.
        /// </summary>
        /// <returns>The row.</returns>
        protected abstract AdvRowControl GetContainerForItemOverride();

        /// <summary>
        /// Connects a row to this control and its item.
        /// </summary>
        /// <param name="container">The row or group container.</param>
        /// <param name="item">The item it shows.</param>
        protected virtual void PrepareContainerForItemOverride(FrameworkElement container, object item)
        {
            var row = container as AdvRowControl;
            if (row != null)
                row.Connect(this, item);
        }

        /// <summary>
        /// Makes a row or a column collection a logical child of this control.
        /// </summary>
        internal void AddLogicalChildInternal(object child)
        {
            if (child == null || _LogicalChildren.Contains(child))
                return;
            _LogicalChildren.Add(child);
            AddLogicalChild(child);
        }

        /// <summary>
        /// Removes a logical child added by AddLogicalChildInternal.
        /// </summary>
        internal void RemoveLogicalChildInternal(object child)
        {
            if (_LogicalChildren.Remove(child))
                RemoveLogicalChild(child);
        }

        /// <summary>
        /// Gets the index of an item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The index, or -1.</returns>
        public virtual int IndexFromItem(object item)
        {
            return ItemContainerManager.IndexFromItem(item);
        }

        /// <summary>
        /// Gets the index of the item a row shows.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>The index, or -1.</returns>
        public virtual int IndexFromContainer(AdvRowControl row)
        {
            return ItemContainerManager.IndexFromContainer(row);
        }

        /// <summary>
        /// Gets the row at an index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="create">Whether the row is created when it does not exist.</param>
        /// <returns>The row, or null.</returns>
        public virtual AdvRowControl ContainerFromIndex(int index, bool create = false)
        {
            if (index < 0 || index >= ItemContainerManager.ItemCount)
                return null;
            return ItemContainerManager.ContainerFromIndex(index, create) as AdvRowControl;
        }

        /// <summary>
        /// Gets the row of an item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="create">Whether the row is created when it does not exist.</param>
        /// <returns>The row, or null.</returns>
        public AdvRowControl ContainerFromItem(object item, bool create)
        {
            if (item == null)
                return null;
            return ItemContainerManager.ContainerFromItem(item, create) as AdvRowControl;
        }

        /// <summary>
        /// Removes an item from the items.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        public virtual void Remove(object item)
        {
            if (Items.CanRemove && Items.Contains(item))
                Items.Remove(item);
        }
        #endregion

        #region Items and Columns

        /// <summary>
        /// Raises the ItemsChanged event; called for every change of the items, the reset that
        /// follows a new ItemsSource included.
        /// </summary>
        /// <param name="args">The event data.</param>
        protected virtual void OnItemsChanged(ItemsChangedRoutedEventArgs args)
        {
            RaiseEvent(args);
        }

        /// <summary>
        /// Called when HasItems changes. An emptied control has no active row any more.
        /// </summary>
        protected virtual void OnHasItemsChanged()
        {
            if (!HasItems)
                ActiveItemHelper.Clear();
        }

        /// <summary>
        /// Called when the column definitions are replaced. Hands the selection mode on to the
        /// new collection, which uses it for column header selection.
        /// </summary>
        /// <param name="oldCollection">The replaced collection. May be null.</param>
        /// <param name="newCollection">The new collection. May be null.</param>
        protected virtual void PrepareColumnDefinitions(ColumnDefinitionCollection oldCollection, ColumnDefinitionCollection newCollection)
        {
            if (newCollection != null)
                newCollection.SelectionMode = SelectionMode;
        }

        private void HandleItemsSourceChanged(IEnumerable newSource)
        {
            int changes = _ItemsChangedCount;
            if (newSource == null)
                Items.ClearSourceCollection();
            else
                Items.SetSourceCollection(newSource);

            // The reset must reach the handlers even when the collection swapped its source
            // without announcing it.
            if (changes == _ItemsChangedCount)
                HandleItemsCollectionChanged(Items, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void HandleItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _ItemsChangedCount++;

            // Elements placed straight into Items (for example tree nodes declared in XAML) are
            // logical children until they become their own containers.
            if (Items.UsingInternalCollection && e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                foreach (var element in e.NewItems.OfType<FrameworkElement>())
                {
                    if (LogicalTreeHelper.GetParent(element) == null)
                        AddLogicalChildInternal(element);
                }
            }
            if (e.OldItems != null)
            {
                foreach (var element in e.OldItems.OfType<FrameworkElement>())
                    RemoveLogicalChildInternal(element);
            }

            UpdateSelectionForItemsChange(e);

            bool hasItems = Items.HasItems;
            if (hasItems != HasItems)
            {
                HasItems = hasItems;
                OnHasItemsChanged();
            }

            OnItemsChanged(new ItemsChangedRoutedEventArgs(ItemsChangedEvent, e, this));
        }

        private void HandleColumnDefinitionsChanged(DependencyPropertyChangedEventArgs e)
        {
            var oldCollection = (ColumnDefinitionCollection)e.OldValue;
            var newCollection = (ColumnDefinitionCollection)e.NewValue;

            if (oldCollection != null && oldCollection.Parent == this)
                RemoveLogicalChildInternal(oldCollection);
            if (newCollection != null && newCollection.Parent == null)
                AddLogicalChildInternal(newCollection);

            PrepareColumnDefinitions(oldCollection, newCollection);

            var handler = ColumnDefinitionsChanged;
            if (handler != null)
                handler(this, e);
        }

        private void HandleSelectionModeChanged(System.Windows.Controls.SelectionMode newMode)
        {
            if (ColumnDefinitions != null)
                ColumnDefinitions.SelectionMode = newMode;
            // A selection made under the old mode may break the new one.
            ClearSelection();
        }

        private void HandleCanUserDeleteItemChanged(bool canDelete)
        {
            if (canDelete)
            {
                if (_DeleteInputBinding == null)
                {
                    _DeleteInputBinding = new InputBinding(DeleteSelectedCommand, new KeyGesture(Key.Delete));
                    InputBindings.Add(_DeleteInputBinding);
                }
            }
            else if (_DeleteInputBinding != null)
            {
                InputBindings.Remove(_DeleteInputBinding);
                _DeleteInputBinding = null;
            }
        }

        /// <summary>
        /// Lays the rows out again after a scrolling or virtualizing setting changed; a new
        /// virtualizing mode recreates the rows.
        /// </summary>
        private void ScheduleContainerLayout(bool reload)
        {
            if (!_IsTemplateApplied)
                return;
            var manager = ItemContainerManager as TabularControlItemContainerManager;
            if (manager == null)
                return;
            if (reload)
                manager.Reload();
            else
                manager.ScheduleUpdateLayout();
        }
        #endregion

        #region Selection

        /// <summary>
        /// Selects every selectable column when there are column definitions, otherwise every
        /// item. Does nothing in Single selection mode.
        /// </summary>
        public void SelectAll()
        {
            if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
                return;

            using (new SelectionSync(this))
            {
                ClearSelectionCore(null, null, true);
                var columns = ColumnDefinitions;
                if (columns != null)
                {
                    foreach (var column in columns.Where(c => c.IsSelectable).ToList())
                        column.IsSelected = true;
                }
                else
                {
                    // A tree selects its flattened rows, under the same rules as ExtendSelection.
                    var items = this is AdvTree
                        ? ((TabularControlItemContainerManager)ItemContainerManager).GetContainerSequence(0, LogicalExtent - 1)
                            .Where(r => r != null && r.Item != null && r.IsSelectable && CanAddtoCurrentSelection(r)).Select(r => r.Item).ToList()
                        : Items.Cast<object>();
                    foreach (var item in items)
                    {
                        if (item != CollectionView.NewItemPlaceholder && !(item is CollectionViewGroup) && !SelectedItems.Contains(item))
                            SelectedItems.Add(item);
                    }
                    foreach (var row in ExistingRows.ToList())
                    {
                        if (row.IsConnected && !row.IsSelected && SelectedItems.Contains(row.Item))
                            row.IsSelected = true;
                    }
                }
            }
            FinishSelectionChange(null, null);
        }

        /// <summary>
        /// Unselects every row, cell and column.
        /// </summary>
        public void ClearSelection()
        {
            bool changed;
            using (new SelectionSync(this))
                changed = ClearSelectionCore(null, null, true);

            if (changed || SelectedItem != null || SelectedCell != null)
                FinishSelectionChange(null, null);
        }

        /// <summary>
        /// Selects the rows from the anchor row, the last one clicked or selected alone, to the
        /// given row.
        /// </summary>
        /// <param name="row">The row the selection extends to.</param>
        /// <returns>True if the selection was extended.</returns>
        public bool ExtendSelection(AdvRowControl row)
        {
            if (row == null || row.Item == null || !row.IsSelectable)
                return false;

            if (SelectionMode != System.Windows.Controls.SelectionMode.Extended)
            {
                if (!row.IsSelected && CanAddtoCurrentSelection(row))
                    row.IsSelected = true;
                return row.IsSelected;
            }

            int target = IndexFromContainer(row);
            if (target < 0)
                return false;
            int anchor = _SelectionAnchorItem != null ? IndexFromItem(_SelectionAnchorItem) : -1;
            if (anchor < 0)
            {
                anchor = target;
                _SelectionAnchorItem = row.Item;
            }

            var manager = ItemContainerManager as TabularControlItemContainerManager;
            if (manager == null)
                return false;

            using (new SelectionSync(this))
            {
                ClearSelectionCore(null, null, true);

                // Rows that are not realized are connected only for this enumeration; their items
                // are still selected.
                var rows = manager.GetContainerSequence(Math.Min(anchor, target), Math.Max(anchor, target))
                    .Where(r => r != null && r.Item != null && r.IsSelectable && CanAddtoCurrentSelection(r))
                    .Select(r => new { Item = r.Item, Row = r.IsConnected ? r : null })
                    .ToList();

                // Keeping the picking order lists the anchor first and the target last.
                if (MaintainOrderOfSelectedItems && anchor > target)
                    rows.Reverse();

                foreach (var entry in rows)
                {
                    if (!SelectedItems.Contains(entry.Item))
                        SelectedItems.Add(entry.Item);
                }
                foreach (var entry in rows)
                {
                    if (entry.Row != null && !entry.Row.IsSelected)
                        entry.Row.IsSelected = true;
                }
            }
            FinishSelectionChange(null, null);
            return true;
        }

        /// <summary>
        /// Selects the block of cells between the anchor cell, the last one clicked or selected
        /// alone, and the given cell.
        /// </summary>
        /// <param name="cell">The cell the selection extends to.</param>
        /// <returns>True if the selection was extended.</returns>
        public bool ExtendSelection(AdvCellControl cell)
        {
            if (cell == null || cell.ParentRow == null || cell.CellDefinition == null || cell.CellDefinition.ParentCollection == null || !cell.IsSelectable)
                return false;

            if (SelectionMode != System.Windows.Controls.SelectionMode.Extended)
            {
                if (!cell.IsSelected && CanAddtoCurrentSelection(cell))
                    cell.IsSelected = true;
                return cell.IsSelected;
            }

            if (!CanAddtoCurrentSelection(cell))
                return false;

            var ordered = cell.CellDefinition.ParentCollection.PinOrderedVisibleColumns.ToList();
            int targetColumn = ordered.IndexOf(cell.CellDefinition);
            int targetRow = IndexFromContainer(cell.ParentRow);
            if (targetColumn < 0 || targetRow < 0)
                return false;

            var anchorData = _SelectionAnchorCell;
            int anchorColumn = anchorData != null ? ordered.IndexOf(anchorData.Definition) : -1;
            int anchorRow = anchorColumn >= 0 ? IndexFromItem(anchorData.RowItem) : -1;
            if (anchorRow < 0)
            {
                anchorRow = targetRow;
                anchorColumn = targetColumn;
                _SelectionAnchorCell = new AdvCellSelectionData(cell);
            }

            var manager = ItemContainerManager as TabularControlItemContainerManager;
            if (manager == null)
                return false;

            int firstColumn = Math.Min(anchorColumn, targetColumn);
            var columns = ordered.GetRange(firstColumn, Math.Max(anchorColumn, targetColumn) - firstColumn + 1);

            using (new SelectionSync(this))
            {
                ClearSelectionCore(null, null, true);

                foreach (var row in manager.GetContainerSequence(Math.Min(anchorRow, targetRow), Math.Max(anchorRow, targetRow)).ToList())
                {
                    if (row == null || row.Item == null)
                        continue;
                    foreach (var column in columns)
                    {
                        // Realized cells are selected directly; for the others the column keeps
                        // the row item, so the cell is selected when it is realized.
                        if (row.IsConnected)
                        {
                            var rowCell = row.GetCell(column);
                            if (rowCell != null && !rowCell.IsSelected)
                                rowCell.IsSelected = true;
                        }
                        else if (!column.SelectedCellRowItems.Contains(row.Item))
                            column.SelectedCellRowItems.Add(row.Item);
                    }
                }
            }
            FinishSelectionChange(null, null);
            return true;
        }

        /// <summary>
        /// Selects the columns between the focused column and the given column.
        /// </summary>
        /// <param name="column">The column header presenter the selection extends to.</param>
        /// <returns>True if the selection was extended.</returns>
        internal bool ExtendSelection(ColumnPresenter column)
        {
            var definition = column.ColumnDefinition;
            if (definition == null || definition.ParentCollection == null)
                return false;

            var columns = definition.ParentCollection;
            var ordered = columns.PinOrderedVisibleColumns.ToList();
            int target = ordered.IndexOf(definition);
            if (target < 0)
                return false;
            int anchor = columns.FocusedColumn != null ? ordered.IndexOf(columns.FocusedColumn) : -1;
            if (anchor < 0)
                anchor = target;

            int first = Math.Min(anchor, target), last = Math.Max(anchor, target);
            using (new SelectionSync(this))
            {
                ClearSelectionCore(null, null, false);
                for (int i = 0; i < ordered.Count; i++)
                {
                    bool inRange = i >= first && i <= last;
                    if (inRange && !ordered[i].IsSelected && ordered[i].IsSelectable)
                        ordered[i].IsSelected = true;
                    else if (!inRange && ordered[i].IsSelected)
                        ordered[i].IsSelected = false;
                }
            }
            FinishSelectionChange(null, null);
            return true;
        }

        /// <summary>
        /// Selects a clicked row according to the selection mode and the modifier keys.
        /// </summary>
        /// <returns>True if the click was used for selection.</returns>
        internal bool ProcessClickForSelection(AdvRowControl row, bool ctrl, bool shift)
        {
            if (row == null || row.Item == null || !row.IsSelectable)
                return false;

            switch (SelectionMode)
            {
                case System.Windows.Controls.SelectionMode.Single:
                    row.IsSelected = !(ctrl && row.IsSelected);
                    break;
                case System.Windows.Controls.SelectionMode.Multiple:
                    ToggleSelection(row);
                    break;
                default:
                    if (shift && _SelectionAnchorItem != null)
                        return ExtendSelection(row);
                    if (ctrl)
                        ToggleSelection(row);
                    else
                    {
                        if (!row.IsSelected || SelectedItems.Count != 1 || SelectedCells.Count != 0)
                            ClearSelection();
                        if (!row.IsSelected && CanAddtoCurrentSelection(row))
                            row.IsSelected = true;
                    }
                    break;
            }
            _SelectionAnchorItem = row.Item;
            return true;
        }

        /// <summary>
        /// Selects a clicked cell according to the selection mode and the modifier keys.
        /// </summary>
        /// <returns>True if the click was used for selection.</returns>
        internal bool ProcessClickForSelection(AdvCellControl cell, bool ctrl, bool shift)
        {
            if (cell == null || cell.ParentRow == null || cell.CellDefinition == null || !cell.IsSelectable)
                return false;

            switch (SelectionMode)
            {
                case System.Windows.Controls.SelectionMode.Single:
                    cell.IsSelected = !(ctrl && cell.IsSelected);
                    break;
                case System.Windows.Controls.SelectionMode.Multiple:
                    ToggleSelection(cell);
                    break;
                default:
                    if (shift && _SelectionAnchorCell != null)
                        return ExtendSelection(cell);
                    if (ctrl)
                        ToggleSelection(cell);
                    else
                    {
                        if (!cell.IsSelected || SelectedCells.Count != 1 || SelectedItems.Count != 0)
                            ClearSelection();
                        if (!cell.IsSelected && CanAddtoCurrentSelection(cell))
                            cell.IsSelected = true;
                    }
                    break;
            }
            _SelectionAnchorCell = new AdvCellSelectionData(cell);
            return true;
        }

        /// <summary>
        /// Tells a row being connected whether its item is selected.
        /// </summary>
        internal bool ShouldRowBeSelected(AdvRowControl row)
        {
            return row.Item != null && SelectedItems.Contains(row.Item);
        }

        /// <summary>
        /// Tells a cell being connected whether it is selected: its column keeps the items of the
        /// rows whose cell is selected.
        /// </summary>
        internal bool ShouldCellBeSelected(AdvCellControl cell)
        {
            bool selected = cell.CellDefinition != null && cell.ParentRow != null && cell.CellDefinition.SelectedCellRowItems.Contains(cell.ParentRow.Item);
            // A recycled cell may still be listed for the row it showed before.
            if (!selected && SelectedCells.Contains(cell))
            {
                using (new SelectionSync(this))
                    SelectedCells.Remove(cell);
            }
            return selected;
        }

        /// <summary>
        /// Called by a row whose IsSelected changed.
        /// </summary>
        internal void NotifyIsSelectedChanged(AdvRowControl row)
        {
            object item = row.Item;
            if (item == null)
                return;
            bool selected = row.IsSelected;
            // Nothing to do when the selection already says so, as when a row is connected.
            if (selected == SelectedItems.Contains(item))
                return;

            bool policy = _SelectionSyncCount == 0;
            using (new SelectionSync(this))
            {
                if (selected)
                {
                    if (policy && SelectionMode == System.Windows.Controls.SelectionMode.Single)
                        ClearSelectionCore(row, null, true);
                    SelectedItems.Add(item);
                }
                else
                    SelectedItems.Remove(item);
            }
            if (!policy)
                return;

            if (selected && SelectedItems.Count == 1)
                _SelectionAnchorItem = item;
            FinishSelectionChange(selected ? row : null, null);
        }

        /// <summary>
        /// Called by a cell whose IsSelected changed.
        /// </summary>
        internal void NotifyIsSelectedChanged(AdvCellControl cell)
        {
            bool selected = cell.IsSelected;
            bool known = cell.CellDefinition != null && cell.ParentRow != null && cell.CellDefinition.SelectedCellRowItems.Contains(cell.ParentRow.Item);
            using (new SelectionSync(this))
            {
                if (!selected)
                    SelectedCells.Remove(cell);
                else if (!SelectedCells.Contains(cell))
                    SelectedCells.Add(cell);
            }
            // A cell connected for a row item its column already lists keeps the selection as is.
            if (_SelectionSyncCount > 0 || selected == known)
                return;

            // The cell updates its column's list only after this call, so the list is brought in
            // line here first; FinishSelectionChange reads it.
            if (selected)
                cell.CellDefinition.SelectedCellRowItems.Add(cell.ParentRow.Item);
            else
                cell.CellDefinition.SelectedCellRowItems.Remove(cell.ParentRow.Item);

            if (selected)
            {
                if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
                {
                    using (new SelectionSync(this))
                        ClearSelectionCore(null, cell, true);
                }
                if (SelectedCells.Count == 1)
                    _SelectionAnchorCell = new AdvCellSelectionData(cell);
            }
            FinishSelectionChange(null, selected ? cell : null);
        }

        /// <summary>
        /// Called by a column header whose column was selected or unselected. Selecting a column
        /// without modifier keys replaces the row and cell selection.
        /// </summary>
        internal void NotifyIsSelectedChanged(ColumnPresenter column)
        {
            if (_SelectionSyncCount > 0)
                return;

            var definition = column.ColumnDefinition;
            if (definition != null && definition.IsSelected && (SelectionMode == System.Windows.Controls.SelectionMode.Single || Keyboard.Modifiers == ModifierKeys.None))
            {
                using (new SelectionSync(this))
                    ClearSelectionCore(null, null, false);
            }
            FinishSelectionChange(null, null);
        }

        /// <summary>
        /// Determines whether a row can be added to the current selection by the user.
        /// </summary>
        /// <param name="selectedRow">The row to add.</param>
        /// <returns>True if the row can be added, otherwise false.</returns>
        protected virtual bool CanAddtoCurrentSelection(AdvRowControl selectedRow)
        {
            return selectedRow != null && selectedRow.IsSelectable;
        }

        /// <summary>
        /// Determines whether a cell can be added to the current selection by the user.
        /// </summary>
        /// <param name="selectedCell">The cell to add.</param>
        /// <returns>True if the cell can be added, otherwise false.</returns>
        protected virtual bool CanAddtoCurrentSelection(AdvCellControl selectedCell)
        {
            return selectedCell != null && selectedCell.IsSelectable;
        }

        /// <summary>
        /// Raises the SelectionChanged event when SelectedItem changed.
        /// </summary>
        /// <param name="oldSelectedItem">The previously selected item.</param>
        /// <param name="newSelectedItem">The selected item.</param>
        /// <param name="selectedRow">The row of the selected item, if realized.</param>
        protected virtual void OnSelectedItemChanged(object oldSelectedItem, object newSelectedItem, AdvRowControl selectedRow)
        {
            RaiseSelectionChanged();
        }

        /// <summary>
        /// Raises the SelectionChanged event when SelectedCell changed.
        /// </summary>
        /// <param name="oldSelectedCellData">The previously selected cell.</param>
        /// <param name="newSelectedCellData">The selected cell.</param>
        /// <param name="selectedCell">The selected cell control, if realized.</param>
        protected virtual void OnSelectedCellChanged(AdvCellSelectionData oldSelectedCellData, AdvCellSelectionData newSelectedCellData, AdvCellControl selectedCell)
        {
            RaiseSelectionChanged();
        }

        private void RaiseSelectionChanged()
        {
            RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
        }

        private void ToggleSelection(AdvRowControl row)
        {
            if (row.IsSelected)
                row.IsSelected = false;
            else if (CanAddtoCurrentSelection(row))
                row.IsSelected = true;
        }

        private void ToggleSelection(AdvCellControl cell)
        {
            if (cell.IsSelected)
                cell.IsSelected = false;
            else if (CanAddtoCurrentSelection(cell))
                cell.IsSelected = true;
        }

        /// <summary>
        /// Unselects rows, cells and optionally columns, except the given row and cell; must run
        /// inside a SelectionSync. Returns whether anything was selected.
        /// </summary>
        private bool ClearSelectionCore(AdvRowControl exceptRow, AdvCellControl exceptCell, bool includeColumns)
        {
            bool changed = false;

            foreach (var row in ExistingRows.Where(r => r != exceptRow && r.IsSelected).ToList())
                row.IsSelected = false;
            object keptItem = exceptRow != null ? exceptRow.Item : null;
            for (int i = SelectedItems.Count - 1; i >= 0; i--)
            {
                if (SelectedItems[i] != keptItem)
                {
                    SelectedItems.RemoveAt(i);
                    changed = true;
                }
            }

            // The columns also remember selected cells of rows that are not realized.
            var columnSets = new HashSet<ColumnDefinitionCollection>();
            if (ColumnDefinitions != null)
                columnSets.Add(ColumnDefinitions);
            foreach (var cell in SelectedCells.Where(c => c.CellDefinition != null && c.CellDefinition.ParentCollection != null))
                columnSets.Add(cell.CellDefinition.ParentCollection);
            if (SelectedCell != null && SelectedCell.Definition != null && SelectedCell.Definition.ParentCollection != null)
                columnSets.Add(SelectedCell.Definition.ParentCollection);

            foreach (var cell in SelectedCells.Where(c => c != exceptCell).ToList())
            {
                if (cell.IsSelected)
                    cell.IsSelected = false;
                SelectedCells.Remove(cell);
                changed = true;
            }

            object keptRowItem = exceptCell != null && exceptCell.ParentRow != null ? exceptCell.ParentRow.Item : null;
            foreach (var columns in columnSets)
            {
                foreach (var column in columns)
                {
                    var rowItems = column.SelectedCellRowItems;
                    foreach (var rowItem in rowItems.Where(o => !(exceptCell != null && column == exceptCell.CellDefinition && o == keptRowItem)).ToList())
                    {
                        rowItems.Remove(rowItem);
                        changed = true;
                    }
                }
                if (includeColumns)
                {
                    foreach (var column in columns.Where(c => c.IsSelected).ToList())
                    {
                        column.IsSelected = false;
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Brings SelectedItem and SelectedCell in line with the selection and raises the
        /// SelectionChanged event.
        /// </summary>
        private void FinishSelectionChange(AdvRowControl row, AdvCellControl cell)
        {
            bool raised = false;

            object currentItem = SelectedItem;
            object newItem;
            bool currentSelected = currentItem != null && SelectedItems.Contains(currentItem);
            if (row != null && (SelectionMode == System.Windows.Controls.SelectionMode.Single || !currentSelected))
                newItem = row.Item;
            else
                newItem = currentSelected ? currentItem : SelectedItems.FirstOrDefault();
            if (!Equals(newItem, currentItem))
            {
                SetSelectedItemCore(newItem, row != null && row.Item == newItem ? row : ContainerFromItem(newItem, false));
                raised = true;
            }

            var currentCell = SelectedCell;
            AdvCellSelectionData newCell;
            bool currentCellSelected = currentCell != null && currentCell.Definition != null && currentCell.Definition.SelectedCellRowItems.Contains(currentCell.RowItem);
            if (cell != null && (SelectionMode == System.Windows.Controls.SelectionMode.Single || !currentCellSelected))
                newCell = new AdvCellSelectionData(cell);
            else if (currentCellSelected)
                newCell = currentCell;
            else
            {
                var first = SelectedCells.FirstOrDefault(c => c.ParentRow != null);
                newCell = first == null ? null : new AdvCellSelectionData(first);
            }
            if (!Equals(newCell, currentCell))
            {
                var newCellControl = newCell == null ? null : cell ?? SelectedCells.FirstOrDefault(c => c.ParentRow != null && newCell.Equals(new AdvCellSelectionData(c)));
                SetSelectedCellCore(newCell, newCellControl);
                raised = true;
            }

            if (!raised)
                RaiseSelectionChanged();
        }

        private void SetSelectedItemCore(object newItem, AdvRowControl row)
        {
            object oldItem = SelectedItem;
            using (new SelectionSync(this))
                SetCurrentValue(SelectedItemProperty, newItem);
            OnSelectedItemChanged(oldItem, newItem, row);
        }

        private void SetSelectedCellCore(AdvCellSelectionData newCell, AdvCellControl cell)
        {
            var oldCell = SelectedCell;
            SelectedCell = newCell;
            OnSelectedCellChanged(oldCell, newCell, cell);
        }

        /// <summary>
        /// SelectedItem set from outside selects that item alone.
        /// </summary>
        private void HandleSelectedItemChanged(object oldItem, object newItem)
        {
            if (_SelectionSyncCount > 0)
                return;

            AdvRowControl row = null;
            using (new SelectionSync(this))
            {
                ClearSelectionCore(null, null, true);
                if (newItem != null)
                {
                    SelectedItems.Add(newItem);
                    row = ContainerFromItem(newItem, false);
                    if (row != null && !row.IsSelected)
                        row.IsSelected = true;
                    _SelectionAnchorItem = newItem;
                }
            }
            if (SelectedCell != null)
                SetSelectedCellCore(null, null);
            OnSelectedItemChanged(oldItem, newItem, row);
        }

        /// <summary>
        /// SelectedItems changed from outside: the realized rows follow it.
        /// </summary>
        private void HandleSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_SelectionSyncCount > 0)
                return;

            using (new SelectionSync(this))
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    foreach (var row in ExistingRows.ToList())
                    {
                        bool selected = row.Item != null && SelectedItems.Contains(row.Item);
                        if (row.IsConnected && row.IsSelected != selected)
                            row.IsSelected = selected;
                    }
                }
                else
                {
                    if (e.OldItems != null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            var row = ContainerFromItem(item, false);
                            if (row != null && row.IsSelected)
                                row.IsSelected = false;
                        }
                    }
                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            var row = ContainerFromItem(item, false);
                            if (row != null && !row.IsSelected)
                                row.IsSelected = true;
                        }
                    }
                }
            }
            FinishSelectionChange(null, null);
        }

        /// <summary>
        /// Removed items leave the selection.
        /// </summary>
        private void UpdateSelectionForItemsChange(NotifyCollectionChangedEventArgs e)
        {
            List<object> removed;
            // After a reset an item is kept while it is still listed or still has a row, which
            // also keeps the selected nodes below the first level of a tree.
            if (e.Action == NotifyCollectionChangedAction.Reset)
                removed = SelectedItems.Where(i => !Items.Contains(i) && ContainerFromItem(i, false) == null).ToList();
            else if ((e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace) && e.OldItems != null)
                removed = e.OldItems.Cast<object>().Where(i => SelectedItems.Contains(i)).ToList();
            else
                return;

            if (removed.Count == 0)
                return;
            using (new SelectionSync(this))
            {
                foreach (var item in removed)
                    SelectedItems.Remove(item);
            }
            FinishSelectionChange(null, null);
        }

        /// <summary>
        /// Marks selection changes made by this control, so the change handlers only keep the
        /// collections in step and do not apply the selection rules again.
        /// </summary>
        private sealed class SelectionSync : IDisposable
        {
            private readonly AdvTabularControl _Table;

            public SelectionSync(AdvTabularControl table)
            {
                _Table = table;
                _Table._SelectionSyncCount++;
            }

            public void Dispose()
            {
                _Table._SelectionSyncCount--;
            }
        }
        #endregion

        #region Active Row and Keyboard Navigation

        /// <summary>
        /// Gets the row that has or last had the keyboard focus, or null.
        /// </summary>
        /// <returns>The active row.</returns>
        public AdvRowControl GetActiveRow()
        {
            var row = ActiveItemHelper.ActiveRow;
            return row != null && row.ParentTable == this && row.IsConnected ? row : null;
        }

        /// <summary>
        /// Gets the row that keyboard navigation moves to from a row, scrolled into view.
        /// </summary>
        /// <param name="row">The row navigation starts from.</param>
        /// <param name="direction">Up or Left for the previous row, Down or Right for the next.</param>
        /// <param name="mode">Decides what happens at the first and last row: Cycle wraps around,
        /// Contained stays on the row, and other modes give null.</param>
        /// <returns>The row to move to, the same row, or null.</returns>
        internal AdvRowControl GetNextRowForKeyboardNavigation(AdvRowControl row, NavigationDirection direction, KeyboardNavigationMode mode)
        {
            int count = LogicalExtent;
            int index = IndexFromContainer(row);
            if (index < 0 || count == 0)
                return null;

            int step = direction == NavigationDirection.Up || direction == NavigationDirection.Left ? -1 : 1;
            // Rows that cannot take the focus are skipped; at most every row is visited once.
            for (int visited = 0; visited < count; visited++)
            {
                index += step;
                if (index < 0 || index >= count)
                {
                    if (mode == KeyboardNavigationMode.Cycle)
                        index = index < 0 ? count - 1 : 0;
                    else if (mode == KeyboardNavigationMode.Contained)
                        return row;
                    else
                        return null;
                }

                BringIntoView(index);
                var next = ContainerFromIndex(index, true);
                if (next == null || next == row)
                    return next;
                if (next.Focusable && next.IsEnabled && next.Visibility == Visibility.Visible)
                    return next;
            }
            return row;
        }

        /// <summary>
        /// Handles the keys the rows leave to the table: Ctrl+A, Ctrl+Home, Ctrl+End, Page Up,
        /// Page Down, and the arrows while the table itself has the focus.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || !HasItems)
                return;

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            switch (e.Key)
            {
                case Key.A:
                    if (ctrl && SelectionMode != System.Windows.Controls.SelectionMode.Single)
                    {
                        SelectAll();
                        e.Handled = true;
                    }
                    break;
                case Key.Home:
                    if (ctrl)
                        e.Handled = NavigateToIndex(0, NavigationDirection.Up, shift);
                    break;
                case Key.End:
                    if (ctrl)
                        e.Handled = NavigateToIndex(LogicalExtent - 1, NavigationDirection.Down, shift);
                    break;
                case Key.PageUp:
                case Key.PageDown:
                    e.Handled = NavigateByPage(e.Key == Key.PageDown, shift);
                    break;
                case Key.Up:
                case Key.Down:
                    // Focus falls back to the table when its row is recycled; the arrows then
                    // continue from the active item, or start at the first row.
                    if (e.OriginalSource == this)
                    {
                        int index = ActiveItem != null ? IndexFromItem(ActiveItem) : -1;
                        e.Handled = NavigateToIndex(Math.Max(index, 0), e.Key == Key.Up ? NavigationDirection.Up : NavigationDirection.Down, shift);
                    }
                    break;
            }
        }

        /// <summary>
        /// Raises IsActiveChanged when the keyboard focus enters or leaves the control.
        /// </summary>
        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            bool isActive = (bool)e.NewValue;
            if (isActive == IsActive)
                return;

            IsActive = isActive;
            var handler = IsActiveChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private bool NavigateByPage(bool down, bool extendSelection)
        {
            int page = VerticalScrollUnitsAreLogical ? (int)ScrollViewer.ViewportHeight : ItemContainerManager.VisibleContainers.Count();
            var row = GetActiveRow();
            int index = row != null ? IndexFromContainer(row) : -1;
            int target = down ? index + Math.Max(page - 1, 1) : index - Math.Max(page - 1, 1);
            target = Math.Max(0, Math.Min(LogicalExtent - 1, target));
            if (target == index)
                return false;
            return NavigateToIndex(target, down ? NavigationDirection.Down : NavigationDirection.Up, extendSelection);
        }

        private bool NavigateToIndex(int index, NavigationDirection direction, bool extendSelection)
        {
            if (index < 0 || index >= LogicalExtent)
                return false;

            BringIntoView(index);
            var row = ContainerFromIndex(index, true);
            if (row == null)
                return false;
            row.NavigateTo(direction, true, extendSelection && SelectionMode == System.Windows.Controls.SelectionMode.Extended);
            return true;
        }
        #endregion

        #region Scrolling

        /// <summary>
        /// Scrolls a row into view.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>The change of the vertical offset.</returns>
        public double BringIntoView(AdvRowControl row)
        {
            var panel = ItemsHost as AdvTabularControlPanel;
            return panel == null || row == null ? 0 : panel.BringIntoView(row);
        }

        /// <summary>
        /// Scrolls the row at an index into view.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The change of the vertical offset.</returns>
        public double BringIntoView(int index)
        {
            var panel = ItemsHost as AdvTabularControlPanel;
            return panel == null || index < 0 ? 0 : panel.BringIntoView(index);
        }

        /// <summary>
        /// Scrolls a column into view.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <returns>The change of the horizontal offset.</returns>
        public double BringIntoView(ColumnDefinition column)
        {
            var panel = ItemsHost as AdvTabularControlPanel;
            return panel == null || column == null ? 0 : panel.BringIntoView(column);
        }
        #endregion

        #region Commands Handling

        /// <summary>
        /// Deletes the selected items unless a DeletingSelectedItems handler cancels it.
        /// </summary>
        private bool DeleteSelected()
        {
            var items = SelectionMode == System.Windows.Controls.SelectionMode.Single
                ? (SelectedItem != null ? new[] { SelectedItem } : new object[0])
                : SelectedItems.ToArray();
            if (items.Length == 0)
                return false;

            var args = new RoutedEventArgs(DeletingSelectedItemsEvent, this);
            RaiseEvent(args);
            if (args.Handled)
                return false;

            foreach (var item in items)
                Remove(item);
            return true;
        }

        private static void HandleCanDeleteSelected(object sender, CanExecuteRoutedEventArgs e)
        {
            var table = (AdvTabularControl)sender;
            e.CanExecute = table.CanUserDeleteItem && (table.SelectedItem != null || table.SelectedItems.Count > 0);
            e.Handled = true;
        }

        private void SortByColumn(ExecutedRoutedEventArgs e, ListSortDirection direction)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            e.Handled = true;

            var args = new SortByColumnRequestedEventArgs(SortByColumnRequestedEvent, column, column.BindingMemberPath, direction, false, this);
            RaiseEvent(args);
            if (args.Handled)
                return;

            column.ColumnSort = direction == ListSortDirection.Ascending ? ColumnSort.Ascending : ColumnSort.Descending;
            column.SortPriorityLevel = 1;
        }

        private static void HandleCanSortColumn(object sender, CanExecuteRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            e.CanExecute = column.ColumnSort != ColumnSort.Unsortable;
            e.Handled = true;
        }

        private static void HandleClearColumnSort(object sender, ExecutedRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            column.ColumnSort = ColumnSort.None;
            e.Handled = true;
        }

        private static void HandleCanClearColumnSort(object sender, CanExecuteRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            e.CanExecute = IsSorted(column);
            e.Handled = true;
        }

        private static void HandleClearAllSort(object sender, ExecutedRoutedEventArgs e)
        {
            var columns = ((AdvTabularControl)sender).GetCommandColumns(e.OriginalSource);
            if (columns == null)
                return;
            foreach (var column in columns.Where(IsSorted).ToList())
                column.ColumnSort = ColumnSort.None;
            e.Handled = true;
        }

        private static void HandleCanClearAllSort(object sender, CanExecuteRoutedEventArgs e)
        {
            var columns = ((AdvTabularControl)sender).GetCommandColumns(e.OriginalSource);
            e.CanExecute = columns != null && columns.Any(IsSorted);
            e.Handled = true;
        }

        private static void HandleGroupByColumn(object sender, ExecutedRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null || column.ParentCollection == null)
                return;
            if (!column.ParentCollection.GroupedColumns.Contains(column))
                column.ParentCollection.GroupedColumns.Add(column);
            e.Handled = true;
        }

        private static void HandleCanGroupByColumn(object sender, CanExecuteRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            e.CanExecute = column.CanGroupBy && column.ParentCollection != null && ((AdvTabularControl)sender).CanGroup && !column.ParentCollection.GroupedColumns.Contains(column);
            e.Handled = true;
        }

        private static void HandleClearGroupByColumn(object sender, ExecutedRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null || column.ParentCollection == null)
                return;
            column.ParentCollection.GroupedColumns.Remove(column);
            e.Handled = true;
        }

        private static void HandleCanClearGroupByColumn(object sender, CanExecuteRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            e.CanExecute = column.ParentCollection != null && column.ParentCollection.GroupedColumns.Contains(column);
            e.Handled = true;
        }

        private static void HandleHideColumn(object sender, ExecutedRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            column.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }

        private static void HandleCanHideColumn(object sender, CanExecuteRoutedEventArgs e)
        {
            var column = e.Parameter as ColumnDefinition;
            if (column == null)
                return;
            // The last visible column stays.
            e.CanExecute = column.Visibility == Visibility.Visible && column.ParentCollection != null && column.ParentCollection.Count(c => c.Visibility == Visibility.Visible) > 1;
            e.Handled = true;
        }

        private static bool IsSorted(ColumnDefinition column)
        {
            return column.ColumnSort == ColumnSort.Ascending || column.ColumnSort == ColumnSort.Descending;
        }

        /// <summary>
        /// Gets the columns a command without a column parameter applies to: those of the
        /// presenter the command came from, or else this control's.
        /// </summary>
        private ColumnDefinitionCollection GetCommandColumns(object source)
        {
            var element = source as DependencyObject;
            var presenter = element as ColumnsPresenter ?? (element != null ? element.GetVisualParent<ColumnsPresenter>() : null);
            return presenter != null && presenter.ColumnDefinitions != null ? presenter.ColumnDefinitions : ColumnDefinitions;
        }
        #endregion
    }
}
