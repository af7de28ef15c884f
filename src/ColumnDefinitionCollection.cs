using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a collection of ColumnDefinitions for the DataGridControl.
    /// </summary>
    [System.Windows.Markup.ContentProperty("Items")]
    public class ColumnDefinitionCollection : FrameworkContentElement, INotifyCollectionChanged, IList<ColumnDefinition>
    {
        #region Private Variables

        readonly ObservableCollection<ColumnDefinition> _Items = new ObservableCollection<ColumnDefinition>();
        ObservableCollection<ColumnDefinition> _FixedColumns;
        SortDescriptionCollection _SortDescriptions;
        ObservableCollection<GroupDescription> _GroupDescriptions;
        ObservableCollection<ColumnDefinition> _GroupedColumns;
        bool _UpdatingSortOrGroupBy;
        UpdateSortDescriptionsHelper _UpdateSortDescriptionsHelper;
        readonly AvailableWidthAdjustment _AvailableWidthAdjustment = new AvailableWidthAdjustment();

        #endregion

        #region Events

        /// <summary>
        /// Occurs when of the columns property values changes.
        /// </summary>
        public event DependencyPropertyChangedEventHandler ColumnPropertyChanged;

        /// <summary>
        /// Occurs when of the collection property values changes.
        /// </summary>
        public event DependencyPropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when the items collection has changed either by a structural change in the collection or by a property of one of the columns changing in such a way that it would affect the rendering of the collection types that contain this column.
        /// </summary>
        public event ColumnRenderDataInvidatedEventHandler RenderDataInvalidated;

        /// <summary>
        /// Occurs when the selected columns collection has changed.
        /// </summary>
        public event NotifyCollectionChangedEventHandler SelectedColumnsChanged;

        internal event ColumnSortChangingEventHandler ColumnSortChanging;

        /// <summary>
        /// Occurs when the collection has changed.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region Fields

        internal readonly ObservableCollection<ColumnDefinition> InternalColumns = new ObservableCollection<ColumnDefinition>();
        internal readonly ObservableCollection<ItemsCollection> ColumnedItems = new ObservableCollection<ItemsCollection>();

        /// <summary>
        /// Identifies the AllowColumnReorder dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowColumnReorderProperty =
            DependencyProperty.Register("AllowColumnReorder", typeof(bool), typeof(ColumnDefinitionCollection), new UIPropertyMetadata(false));

        /// <summary>
        /// Identifies the AllowColumnResize dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowColumnResizeProperty = ColumnDefinition.AllowColumnResizeProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the AlternationCount dependency property.
        /// </summary>
        public static readonly DependencyProperty AlternationCountProperty =
            DependencyProperty.Register("AlternationCount", typeof(int), typeof(ColumnDefinitionCollection), new UIPropertyMetadata(0));

        /// <summary>
        /// Identifies the BorderBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty = Control.BorderBrushProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the BorderThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty BorderThicknessProperty = Control.BorderThicknessProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the CellPadding dependency property.
        /// </summary>
        public static readonly DependencyProperty CellPaddingProperty = ColumnDefinition.CellPaddingProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the CellStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty CellStyleProperty = ColumnDefinition.CellStyleProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the Filter dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnFilterProperty = ColumnDefinition.ColumnFilterProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the ColumnStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnStyleProperty =
            DependencyProperty.Register("ColumnStyle", typeof(Style), typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the ColumnsPresenterStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnsPresenterStyleProperty =
            DependencyProperty.Register("ColumnsPresenterStyle", typeof(Style), typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the ContextMenuOptions dependency property.
        /// </summary>
        public static readonly DependencyProperty ContextMenuOptionsProperty = ColumnDefinition.ContextMenuOptionsProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the DoubleClickHeaderGridlineSizesToContent dependency property.
        /// </summary>
        public static readonly DependencyProperty DoubleClickHeaderGridlineSizesToContentProperty = ColumnDefinition.DoubleClickHeaderGridlineSizesToContentProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the GridLineBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty GridLineBrushProperty = ColumnDefinition.GridLineBrushProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the GridLineWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty GridLineWidthProperty = ColumnDefinition.GridLineWidthProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the HeaderBackground dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty = ColumnDefinition.HeaderBackgroundProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the HeaderBorderThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderBorderThicknessProperty = ColumnDefinition.HeaderBorderThicknessProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the HeaderClickBehavior dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderClickBehaviorProperty = ColumnDefinition.HeaderClickBehaviorProperty.AddOwner(typeof(ColumnDefinitionCollection), new UIPropertyMetadata((s, e) =>
        {
            // Keeps the obsolete IsUserSortByColumnEnabled in step: it is true exactly for the two
            // sorting click behaviors. Its own callback then leaves a matching behavior unchanged,
            // so the two do not loop.
            ColumnHeaderClickBehavior clickBehavior = (ColumnHeaderClickBehavior)e.NewValue;
            //backwards compatibility with deprecated IsUserSortByColumnEnabled. Synce with new HeaderClickBehavior property
            if (clickBehavior == ColumnHeaderClickBehavior.SortByColumn || clickBehavior == ColumnHeaderClickBehavior.SortByColumnWithClear)
                s.SetValue(IsUserSortByColumnEnabledProperty, true);
            else
                s.SetValue(IsUserSortByColumnEnabledProperty, false);
        }));

        /// <summary>
        /// Identifies the HeaderClickMode dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderClickModeProperty = ColumnDefinition.HeaderClickModeProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the HorizontalAlignment dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalAlignmentProperty = FrameworkElement.HorizontalAlignmentProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the HorizontalContentAlignment dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalContentAlignmentProperty = Control.HorizontalContentAlignmentProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the IsContextMenuEnabled dependency property.
        /// </summary>
        public static readonly DependencyProperty IsContextMenuEnabledProperty =
            DependencyProperty.Register("IsContextMenuEnabled", typeof(bool), typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the IsUserSortByColumnEnabled dependency property.
        /// </summary>
        public static readonly DependencyProperty IsUserSortByColumnEnabledProperty =
            DependencyProperty.Register("IsUserSortByColumnEnabled", typeof(bool), typeof(ColumnDefinitionCollection), new UIPropertyMetadata(false, (s, e) =>
            {
                ColumnDefinitionCollection c = (ColumnDefinitionCollection)s;
                if ((bool)e.NewValue)
                {
                    // Turning it on keeps SortByColumnWithClear if already chosen, since that is
                    // also a sorting behavior.
                    if (c.HeaderClickBehavior != ColumnHeaderClickBehavior.SortByColumnWithClear)
                        c.HeaderClickBehavior = ColumnHeaderClickBehavior.SortByColumn;
                }
                else
                {
                    if (c.HeaderClickBehavior == ColumnHeaderClickBehavior.SortByColumn || c.HeaderClickBehavior == ColumnHeaderClickBehavior.SortByColumnWithClear)
                        c.HeaderClickBehavior = ColumnHeaderClickBehavior.Nothing;
                }
            })
            );

        /// <summary>
        /// Identifies the Margin dependency property.
        /// </summary>
        public static readonly DependencyProperty MarginProperty = FrameworkElement.MarginProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the Padding dependency property.
        /// </summary>
        public static readonly DependencyProperty PaddingProperty = Control.PaddingProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the ShowGridLines dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowGridLinesProperty =
            DependencyProperty.Register("ShowGridLines", typeof(bool), typeof(ColumnDefinitionCollection), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the ShowHeader dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty = ColumnDefinition.ShowHeaderProperty.AddOwner(typeof(ColumnDefinitionCollection));

        /// <summary>
        /// Identifies the VerticalContentAlignment dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalContentAlignmentProperty = ColumnDefinition.VerticalContentAlignmentProperty.AddOwner(typeof(ColumnDefinitionCollection));

        #endregion

        /// <summary>
        /// Initializes a new instance of the ColumnDefinitionCollection class.
        /// </summary>
        public ColumnDefinitionCollection()
        {
            // Default sort depth; priorities above it are reset to 0.
            MaximumSortPriorityLevel = 3;
            _Items.CollectionChanged += (s, e) =>
            {
                EnsureColumnIndexes();
                SyncInternalColumns(e);
            };
            // New ItemsCollections pick up the current sort, group and filter; removed ones lose
            // only what this collection set. Sort and group collections are applied only once they
            // have been created by their getters.
            ColumnedItems.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null && e.NewItems.Count > 0)
                {
                    foreach (ItemsCollection i in e.NewItems)
                    {
                        if (_SortDescriptions != null)
                            i.SetEffectiveSortDescriptions(_SortDescriptions);
                        if (_GroupDescriptions != null)
                            i.SetEffectiveGroupDescriptions(_GroupDescriptions);
                        if (HasFilter)
                            i.Filter = ColumnFilterInternal;
                    }
                }
                if (e.OldItems != null && e.OldItems.Count > 0)
                {
                    foreach (ItemsCollection i in e.OldItems)
                    {
                        if (_SortDescriptions != null)
                            i.ClearEffectiveSortDescriptions(_SortDescriptions);
                        if (_GroupDescriptions != null)
                            i.ClearEffectiveGroupDescriptions(_GroupDescriptions);
                        // Only the filter installed here is cleared; a filter someone else set
                        // stays.
                        if (i.Filter == ColumnFilterInternal)
                            i.Filter = null;
                    }
                }
            };
        }

        #region Public Properties

        /// <summary>
        /// Gets the collection of columns.
        /// </summary>
        public ObservableCollection<ColumnDefinition> Items
        {
            get { return _Items; }
        }

        /// <summary>
        /// Gets or sets the maximum level of sorting priority.
        /// </summary>
        public int MaximumSortPriorityLevel { get; set; }

        /// <summary>
        /// Gets a collection of the selected columns.
        /// </summary>
        public IEnumerable<ColumnDefinition> SelectedColumns
        {
            get { return this.Where(c => c.IsSelected); }
        }

        /// <summary>
        /// Returns the columns that are currently pinned to the left and right sides with visibility taken into account.
        /// </summary>
        public IEnumerable<ColumnDefinition> PinOrderedVisibleColumns
        {
            get { return GetPinOrderedColumns(true); }
        }

        /// <summary>
        /// Returns the columns that are currently pinned to the left and right sides with visibility not taken into account.
        /// </summary>
        public IEnumerable<ColumnDefinition> PinOrderedColumns
        {
            get { return GetPinOrderedColumns(false); }
        }

        /// <summary>
        /// Determines whether there are any selected columns.
        /// </summary>
        public bool HasSelectedColumns
        {
            get { return SelectedColumns.HasItems(); }
        }

        /// <summary>
        /// Determines whether there are any pinned columns.
        /// </summary>
        public bool HasPinnedColumns
        {
            get { return InternalColumns.Where(c => c.Pin != ColumnPin.NotPinned).HasItems(); }
        }

        /// <summary>
        /// Gets the SortDescriptions of the columns collection.
        /// </summary>
        public SortDescriptionCollection SortDescriptions
        {
            get
            {
                // Created on first access; from then on every ItemsCollection already attached
                // shares it and external changes to it drive the column sorts.
                if (_SortDescriptions == null)
                {
                    _SortDescriptions = new SortDescriptionCollection();
                    ((INotifyCollectionChanged)_SortDescriptions).CollectionChanged += (a, b) => { UpdateColumnSortsFromSortDescriptions(); };
                    foreach (ItemsCollection i in this.ColumnedItems)
                        i.SetEffectiveSortDescriptions(_SortDescriptions);
                }
                return _SortDescriptions;
            }
        }
        /// <summary>
        /// Gets the GroupDescriptions of the columns collection.
        /// </summary>
        public ObservableCollection<GroupDescription> GroupDescriptions
        {
            get
            {
                // Created on first access and shared with every attached ItemsCollection; external
                // changes drive the columns' GroupByLevel.
                if (_GroupDescriptions == null)
                {
                    _GroupDescriptions = new ObservableCollection<GroupDescription>();
                    _GroupDescriptions.CollectionChanged += (a, b) => { SyncGroupByLevelsWithGroupDescriptions(); };
                    foreach (ItemsCollection i in this.ColumnedItems)
                        i.SetEffectiveGroupDescriptions(_GroupDescriptions);
                }
                return _GroupDescriptions;
            }
        }

        /// <summary>
        /// Gets an ObservableCollection of grouped columns.
        /// </summary>
        public ObservableCollection<ColumnDefinition> GroupedColumns
        {
            get
            {
                if (_GroupedColumns == null)
                {
                    _GroupedColumns = new ObservableCollection<ColumnDefinition>();
                    _GroupedColumns.CollectionChanged += (s, e) =>
                   {
                       // Adding a column already in the list leaves two copies; the older copy is
                       // removed on a later dispatcher pass because the collection cannot be
                       // changed while its CollectionChanged is being raised.
                       if (e.Action == NotifyCollectionChangedAction.Add)
                       {
                           // check if this columns already exists in the collection if it does then remove the duplicates
                           object item = e.NewItems[0];
                           int index = e.NewStartingIndex;
                           for (int i = 0; i < _GroupedColumns.Count; i++)
                           {
                               // Only the first duplicate found is removed.
                               if (_GroupedColumns[i] == item && i != index)
                               {
                                   this.Dispatcher.BeginInvoke(new Action<int>(_GroupedColumns.RemoveAt), i);
                                   break;
                               }
                           }
                       }
                       SyncGroupByLevelsWithGroupedColumns();
                   };
                }
                return _GroupedColumns;
            }
        }

        /// <summary>
        /// Gets a collection of columns that are fixed and are always displayed above all the other columns. In order to designate that a column is fixed, use the IsLocked dependency property on the ColumnDefinition.
        /// </summary>
        public ObservableCollection<ColumnDefinition> FixedColumns
        {
            get
            {
                if (_FixedColumns == null)
                {
                    _FixedColumns = new ObservableCollection<ColumnDefinition>();
                    _FixedColumns.CollectionChanged += (s, e) =>
                    {
                        // Only the first new item is configured, so columns must be added one at a
                        // time for each to be locked and made unsortable, unselectable and
                        // ungroupable.
                        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null && e.NewItems.Count > 0)
                        {
                            ColumnDefinition column = e.NewItems[0] as ColumnDefinition;
                            // set column properties to settings that are best for locked columns
                            column.IsLocked = true;
                            column.IsSelectable = false;
                            column.ContextMenuOptions = ColumnHeaderContextMenuOptions.None;
                            column.AllowColumnResize = false;
                            column.ColumnSort = ColumnSort.Unsortable;
                            column.CanGroupBy = false;
                            column.CellIsSelectable = false;
                        }
                        SyncInternalColumns(e);
                    };
                }
                return _FixedColumns;
            }
        }

        /// <summary>
        /// Gets or sets the column that has focus or null if no column has focus.
        /// </summary>
        public ColumnDefinition FocusedColumn { get; internal set; }
        #endregion

        #region Internal Properties

        internal bool HasFilter
        {
            get
            {
                if (this.ColumnFilter != null)
                    return true;

                return this.Where(c => c.ColumnFilter != null).HasItems();
            }
        }

        internal bool HasFixedColumns
        {
            get { return _FixedColumns != null && _FixedColumns.Count > 0; }
        }
        internal System.Windows.Controls.SelectionMode SelectionMode { get; set; }

        internal double EffectiveVirtualizingOffset { get; set; }

        #endregion

        #region Public Properties - One Way From View

        /// <summary>
        /// Gets or sets a value that indicates whether columns can be interactively reordered
        /// </summary>
        public bool AllowColumnReorder
        {
            get { return (bool)GetValue(AllowColumnReorderProperty); }
            set { SetValue(AllowColumnReorderProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether a column can be interactively resized
        /// </summary>
        public bool AllowColumnResize
        {
            get { return (bool)GetValue(AllowColumnResizeProperty); }
            set { SetValue(AllowColumnResizeProperty, value); }
        }

        /// <summary>
        /// This property sets the alternation count.
        /// </summary>
        public int AlternationCount
        {
            get { return (int)GetValue(AlternationCountProperty); }
            set { SetCurrentValue(AlternationCountProperty, value); }
        }

        /// <summary>
        /// Gets or sets the border brush.
        /// </summary>
        public Brush BorderBrush
        {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the border thickness.
        /// </summary>	
        public Thickness BorderThickness
        {
            get { return (Thickness)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }

        /// <summary>
        /// Gets or sets the between cell padding.
        /// </summary>
        public Thickness CellPadding
        {
            get { return (Thickness)GetValue(CellPaddingProperty); }
            set { SetCurrentValue(CellPaddingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the cell Style.
        /// </summary>
        public Style CellStyle
        {
            get { return (Style)GetValue(CellStyleProperty); }
            set { SetValue(CellStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the predicate based filter for the items shown in the datagrid.
        /// </summary>
        public Predicate<object> ColumnFilter
        {
            get { return (Predicate<object>)GetValue(ColumnFilterProperty); }
            set { SetCurrentValue(ColumnFilterProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column style.
        /// </summary>
        public Style ColumnStyle
        {
            get { return (Style)GetValue(ColumnStyleProperty); }
            set { SetValue(ColumnStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column style for the collection of grouping columns. 
        /// </summary>
        public Style ColumnsPresenterStyle
        {
            get { return (Style)GetValue(ColumnsPresenterStyleProperty); }
            set { SetValue(ColumnsPresenterStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column header context menu options.
        /// </summary>
        public ColumnHeaderContextMenuOptions ContextMenuOptions
        {
            get { return (ColumnHeaderContextMenuOptions)GetValue(ContextMenuOptionsProperty); }
            set { SetCurrentValue(ContextMenuOptionsProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether a double-click on a boundary between the column headers causes auto-sizing of the columns to fit their contents
        /// </summary>
        public bool DoubleClickHeaderGridlineSizesToContent
        {
            get { return (bool)GetValue(DoubleClickHeaderGridlineSizesToContentProperty); }
            set { SetValue(DoubleClickHeaderGridlineSizesToContentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the grid line brush.
        /// </summary>
        public Brush GridLineBrush
        {
            get { return (Brush)GetValue(GridLineBrushProperty); }
            set { SetValue(GridLineBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the GridLine width.
        /// </summary>
        public double GridLineWidth
        {
            get { return (double)GetValue(GridLineWidthProperty); }
            set { SetValue(GridLineWidthProperty, value); }
        }

        /// <summary>
        /// This property sets the header background color.
        /// </summary>
        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the grid line thickness.
        /// </summary>
        public Thickness HeaderBorderThickness
        {
            get { return (Thickness)GetValue(HeaderBorderThicknessProperty); }
            set { SetCurrentValue(HeaderBorderThicknessProperty, value); }
        }


        /// <summary>
        /// Gets or sets the header click behavior.
        /// </summary>
        public ColumnHeaderClickBehavior HeaderClickBehavior
        {
            get { return (ColumnHeaderClickBehavior)GetValue(HeaderClickBehaviorProperty); }
            set { SetCurrentValue(HeaderClickBehaviorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the header clickmode which defines when the clild button, columns etc. raise the click event.
        /// </summary>
        public System.Windows.Controls.ClickMode HeaderClickMode
        {
            get { return (System.Windows.Controls.ClickMode)GetValue(HeaderClickModeProperty); }
            set { SetCurrentValue(HeaderClickModeProperty, value); }
        }

        /// <summary>
        /// This property sets the horizontal alignment.
        /// </summary>
        public HorizontalAlignment HorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); }
            set { SetValue(HorizontalAlignmentProperty, value); }
        }

        /// <summary>
        /// This property sets the content alignment.
        /// </summary>
        public HorizontalAlignment HorizontalContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
            set { SetValue(HorizontalContentAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this control context menu is enabled and is shown by the item editor.
        /// </summary>
        public bool IsContextMenuEnabled
        {
            get { return (bool)GetValue(IsContextMenuEnabledProperty); }
            set { SetValue(IsContextMenuEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether clicking on SortableColumnHeader causes list to be sorted by clicked column.
        /// </summary>
        [Obsolete]
        public bool IsUserSortByColumnEnabled
        {
            get { return (bool)GetValue(IsUserSortByColumnEnabledProperty); }
            set { SetValue(IsUserSortByColumnEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the outer margin of this control.
        /// </summary>
        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        /// <summary>
        /// Gets or sets the padding.
        /// </summary>
        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        /// <summary>
        /// This property sets the grid lines visibility.
        /// </summary>
        public bool ShowGridLines
        {
            get { return (bool)GetValue(ShowGridLinesProperty); }
            set { SetValue(ShowGridLinesProperty, value); }
        }

        /// <summary>
        /// This property sets the header visibility.
        /// </summary>
        public bool ShowHeader
        {
            get { return (bool)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }

        /// <summary>
        /// This property sets the content vertical alignment.
        /// </summary>
        public VerticalAlignment VerticalContentAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalContentAlignmentProperty); }
            set { SetValue(VerticalContentAlignmentProperty, value); }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Called when property changed.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == ColumnFilterProperty)
                EnsureColumnedItemsFilters();

            // Passes the changed setting on to columns that have no value of their own.
            EnsureInheritedProperties(e.Property);

            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        /// <summary>
        /// Called when collection changed.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, e);

            OnRenderDataInvalidated(null, ColumnRenderDataInvlidatedReason.CollectionChanged, e);
        }

        /// <summary>
        /// Called when one of the columns property has changed.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnColumnPropertyChanged(ColumnDefinition column, DependencyPropertyChangedEventArgs e)
        {
            if (ColumnPropertyChanged != null)
                ColumnPropertyChanged(column, e);
        }

        /// <summary>
        /// Called when the column rendering data should be updated and rendering should be refreshed. This is called whenever one of the columns causes a structural change or any property that would affect the rendering of columns has changed.
        /// </summary>
        /// <param name="column">The column that caused the rendering status to be updated.</param>
        /// <param name="reason">The reason of re-rendeirng.</param>
        /// <param name="originalEventArgs">The original event args</param>
        protected virtual void OnRenderDataInvalidated(ColumnDefinition column, ColumnRenderDataInvlidatedReason reason, object originalEventArgs)
        {
            if (RenderDataInvalidated != null)
                RenderDataInvalidated(this, new ColumnRenderDataInvidatedEventArgs(column, reason, originalEventArgs));
        }

        /// <summary>
        /// Called when the column sort is about the change to allow cancelling.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnColumnSortChanging(ColumnSortChangingEventArgs args)
        {
            if (ColumnSortChanging != null)
                ColumnSortChanging(this, args);
        }

        /// <summary>
        /// Called when the selected columns collection changes.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnSelectedColumnsChanged(NotifyCollectionChangedEventArgs args)
        {
            if (SelectedColumnsChanged != null)
                SelectedColumnsChanged(this, args);
        }

        #endregion

        #region Private/Internal Implementation Methods

        #region Inheritance and Re-rendering

        /// <summary>
        /// Ensures the inherited properties of the column definition.
        /// </summary>
        protected virtual void EnsureInheritedProperties(ColumnDefinition columnDefinition)
        {
            // DataContext
            columnDefinition.Bind(FrameworkContentElement.DataContextProperty, this, FrameworkContentElement.DataContextProperty);

            // ====Inheriteable properties====
            // CellStyle
            EnsureInheritedProperty(CellStyleProperty, ColumnDefinition.CellStyleProperty, columnDefinition);
            // HeaderClickBehavior
            EnsureInheritedProperty(HeaderClickBehaviorProperty, ColumnDefinition.HeaderClickBehaviorProperty, columnDefinition);
            // HeaderClickMode
            EnsureInheritedProperty(HeaderClickModeProperty, ColumnDefinition.HeaderClickModeProperty, columnDefinition);
            // CellPadding
            EnsureInheritedProperty(CellPaddingProperty, ColumnDefinition.CellPaddingProperty, columnDefinition);
            // GridLineBrush
            EnsureInheritedProperty(GridLineBrushProperty, ColumnDefinition.GridLineBrushProperty, columnDefinition);
            // GridLineWidth
            EnsureInheritedProperty(GridLineWidthProperty, ColumnDefinition.GridLineWidthProperty, columnDefinition);
            // ShowHeader
            EnsureInheritedProperty(ShowHeaderProperty, ColumnDefinition.ShowHeaderProperty, columnDefinition);
            // HorizontalContentAlignment
            EnsureInheritedProperty(HorizontalContentAlignmentProperty, ColumnDefinition.HorizontalContentAlignmentProperty, columnDefinition);
            // One collection alignment feeds both the header and the cell alignment of the column.
            EnsureInheritedProperty(HorizontalContentAlignmentProperty, ColumnDefinition.CellHorizontalContentAlignmentProperty, columnDefinition);
            // VerticalContentAlignment
            EnsureInheritedProperty(VerticalContentAlignmentProperty, ColumnDefinition.VerticalContentAlignmentProperty, columnDefinition);
            EnsureInheritedProperty(VerticalContentAlignmentProperty, ColumnDefinition.CellVerticalContentAlignmentProperty, columnDefinition);
            // AllowColumnResize
            EnsureInheritedProperty(AllowColumnResizeProperty, ColumnDefinition.AllowColumnResizeProperty, columnDefinition);
            // ContextMenuOptions
            EnsureInheritedProperty(ContextMenuOptionsProperty, ColumnDefinition.ContextMenuOptionsProperty, columnDefinition);
            // DoubleClickHeaderGridlineSizesToContent
            EnsureInheritedProperty(DoubleClickHeaderGridlineSizesToContentProperty, ColumnDefinition.DoubleClickHeaderGridlineSizesToContentProperty, columnDefinition);

            // Validation properties
            if (Validation.ErrorTemplateProperty.IsUnsetValue(columnDefinition, true) && !Validation.ErrorTemplateProperty.IsUnsetValue(this, true))
                Validation.SetErrorTemplate(columnDefinition, Validation.GetErrorTemplate(this));
            // GridLineVisibilityProperty
            columnDefinition.Bind(ColumnDefinition.GridLineVisibilityProperty, this, ShowGridLinesProperty, BindingMode.OneWay, ValueConverterBase<BooleanToVisibilityConverter>.Default);
        }

        /// <summary>
        /// Passes a changed collection property on to the matching property of all the columns.
        /// </summary>
        private void EnsureInheritedProperties(DependencyProperty collectionProperty)
        {
            DependencyProperty definitionProperty = null;
            if (collectionProperty == CellStyleProperty)
                definitionProperty = ColumnDefinition.CellStyleProperty;
            else if (collectionProperty == HeaderClickBehaviorProperty)
                definitionProperty = ColumnDefinition.HeaderClickBehaviorProperty;
            else if (collectionProperty == HeaderClickModeProperty)
                definitionProperty = ColumnDefinition.HeaderClickModeProperty;
            else if (collectionProperty == CellPaddingProperty)
                definitionProperty = ColumnDefinition.CellPaddingProperty;
            else if (collectionProperty == GridLineBrushProperty)
                definitionProperty = ColumnDefinition.GridLineBrushProperty;
            else if (collectionProperty == GridLineWidthProperty)
                definitionProperty = ColumnDefinition.GridLineWidthProperty;
            else if (collectionProperty == ShowHeaderProperty)
                definitionProperty = ColumnDefinition.ShowHeaderProperty;
            else if (collectionProperty == HorizontalContentAlignmentProperty)
                definitionProperty = ColumnDefinition.HorizontalContentAlignmentProperty;
            else if (collectionProperty == VerticalContentAlignmentProperty)
                definitionProperty = ColumnDefinition.VerticalContentAlignmentProperty;
            else if (collectionProperty == AllowColumnResizeProperty)
                definitionProperty = ColumnDefinition.AllowColumnResizeProperty;
            else if (collectionProperty == DoubleClickHeaderGridlineSizesToContentProperty)
                definitionProperty = ColumnDefinition.DoubleClickHeaderGridlineSizesToContentProperty;
            else if (collectionProperty == ContextMenuOptionsProperty)
                definitionProperty = ColumnDefinition.ContextMenuOptionsProperty;

            if (definitionProperty == null)
                return;

            foreach (ColumnDefinition column in this)
                EnsureInheritedProperty(collectionProperty, definitionProperty, column);
        }

        /// <summary>
        /// Binds the column property to the collection property when the column has no value of its own and the collection has one.
        /// </summary>
        private void EnsureInheritedProperty(DependencyProperty collectionProperty, DependencyProperty definitionProperty, ColumnDefinition definition)
        {
            // Binds only when the column has no value of its own and the collection has one, so a
            // value set on a column always wins.
            if (definitionProperty.IsUnsetValue(definition, true) && !collectionProperty.IsUnsetValue(this, true))
                definition.Bind(definitionProperty, this, collectionProperty, BindingMode.OneWay);
        }

        /// <summary>
        /// Records the viewport width and, while an adjustment is pending, offsets it by the
        /// opposite of the viewport change before resizing starred columns.
        /// </summary>
        internal bool UpdateStarredColumnWidths(double availableWidth, double availableWidthChange, double viewportWidth, double viewportWidthChange, double extentWidth, bool reset)
        {
            _AvailableWidthAdjustment.AvailableWidth = viewportWidth;
            if (_AvailableWidthAdjustment.Adjustment != null)
                _AvailableWidthAdjustment.UpdateAdjustment(-viewportWidthChange);

            return StarredColumnPixelWidthHelper.UpdateStarredWidths(this, availableWidth, availableWidthChange, reset);
        }
        #endregion

        #region Find Columns
        internal ColumnDefinition FindColumnFromBindingPath(string path)
        {
            foreach (ColumnDefinition col in this)
            {
                if (GetColumnBindingPath(col) == path)
                    return col;
            }
            return null;
        }

        /// <summary>
        /// Returns the column for a group at the given level only when that level is a property
        /// group bound to a column whose binding path matches and the group's name matches the name
        /// computed from the first leaf item under it; otherwise null.
        /// </summary>
        internal ColumnDefinition GetGroupedColumn(CollectionViewGroup group, int level)
        {
            if (_GroupDescriptions == null || _GroupDescriptions.Count <= level)
                return null;

            ColumnDefinition result = null;
            // if there is only one grouped column then its relatively easy
            PropertyGroupDescription propertyGroup = _GroupDescriptions[level] as PropertyGroupDescription;
            if (propertyGroup != null)
            {
                result = FindColumnFromBindingPath(propertyGroup.PropertyName);

                // the subgroups are not automatically labelled with good names so we can't just compare the name with the results of GroupNameFromItem
                // instead we drill down subgroups until we get to the non group collection and then get the group name from the first item in that list
                if (result != null)
                {
                    object firstItem = null;

                    CollectionViewGroup searchGroup = group;
                    while (searchGroup != null)
                    {
                        if (searchGroup.IsBottomLevel)
                        {
                            if (searchGroup.ItemCount > 0)
                                firstItem = searchGroup.Items[0];
                            break;
                        }
                        else
                        {
                            level++;
                            // The item count is read from searchGroup, so descending stops as
                            // soon as the current group is empty.
                            if (searchGroup.ItemCount > 0)
                                searchGroup = searchGroup.Items[0] as CollectionViewGroup;
                            else
                                searchGroup = null;
                        }
                    }

                    if (firstItem != null)
                    {
                        // Names are compared with Equals, so a group name of a different type from
                        // the computed name never matches.
                        object expectedName = propertyGroup.GroupNameFromItem(firstItem, 0, CultureInfo.CurrentUICulture);
                        if (expectedName == null || !expectedName.Equals(group.Name))
                            result = null;
                    }
                }
            }

            return result;
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Translates a column property change into the matching collection upkeep and one
        /// render-invalidation reason; IsSelected changes raise SelectedColumnsChanged but no
        /// invalidation. ColumnPropertyChanged is raised for every property.
        /// </summary>
        private void HandleColumnDefinitionPropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ColumnDefinition column = (ColumnDefinition)sender;
            ColumnRenderDataInvlidatedReason reason = ColumnRenderDataInvlidatedReason.None;
            if (e.Property == ColumnDefinition.IsSelectedProperty)
            {
                OnSelectedColumnsChanged(new NotifyCollectionChangedEventArgs(column.IsSelected ? NotifyCollectionChangedAction.Add : NotifyCollectionChangedAction.Remove, column));
            }
            else if (e.Property == ColumnDefinition.PixelWidthProperty)
            {
                reason = ColumnRenderDataInvlidatedReason.ColumnPixelWidthChanged;
            }
            else if (e.Property == ColumnDefinition.SortPriorityLevelProperty)
            {
                // Priorities are fixed up at once; the sort descriptions follow on the deferred
                // helper.
                AdjustSortPriorities(column);
                if (_UpdateSortDescriptionsHelper == null)
                    _UpdateSortDescriptionsHelper = new UpdateSortDescriptionsHelper(this);

                reason = ColumnRenderDataInvlidatedReason.ColumnSortPriorityLevel;
            }
            else if (e.Property == ColumnDefinition.ColumnSortProperty)
            {
                if (_UpdateSortDescriptionsHelper == null)
                    _UpdateSortDescriptionsHelper = new UpdateSortDescriptionsHelper(this);
                _UpdateSortDescriptionsHelper.ColumnWithChangingColumnSort = column;

                reason = ColumnRenderDataInvlidatedReason.ColumnSort;
            }
            else if (e.Property == ColumnDefinition.PinProperty)
            {
                EnsureFixedColumnPinning();

                reason = ColumnRenderDataInvlidatedReason.ColumnPinChanged;
            }
            else if (e.Property == ColumnDefinition.GroupByLevelProperty)
            {
                UpdateGroupByLevels(column);

                reason = ColumnRenderDataInvlidatedReason.ColumnGroupByLevel;
            }
            else if (e.Property == ColumnDefinition.ColumnFilterProperty)
            {
                EnsureColumnedItemsFilters();

                reason = ColumnRenderDataInvlidatedReason.ColumnFilter;
            }
            else if (e.Property == ColumnDefinition.ColumnIndexProperty)
            {
                // Old and new values from the change arguments give the range of columns to shift.
                MoveColumn(column, (int)e.OldValue, (int)e.NewValue);

                reason = ColumnRenderDataInvlidatedReason.ColumnIndex;
            }
            else if (e.Property == ColumnDefinition.VisibilityProperty)
            {
                // if the focused column has its visibility changed the focused column reference is cleared
                if (FocusedColumn == column)
                    FocusedColumn = null;

                // A visibility change shifts width between starred columns so the total stays
                // within the viewport.
                StarredColumnPixelWidthHelper.HandleColumnVisibilityChanged(this, column, _AvailableWidthAdjustment);

                reason = ColumnRenderDataInvlidatedReason.ColumnVisibility;
            }
            else if (e.Property == ColumnDefinition.IsColumnVirtualizedProperty)
            {
                reason = ColumnRenderDataInvlidatedReason.ColumnIsVirtualizedChanged;
            }
            if (reason != ColumnRenderDataInvlidatedReason.None)
                OnRenderDataInvalidated(column, reason, e);

            OnColumnPropertyChanged((ColumnDefinition)sender, e);
        }
        #endregion

        #region Column Index

        /// <summary>
        /// Shifts the columns between the old and new position by one so ColumnIndex values stay a
        /// gap-free sequence after one column's index is set directly. Example: moving index 1 to 3
        /// turns the columns at 2 and 3 into 1 and 2.
        /// </summary>
        private void MoveColumn(ColumnDefinition column, int oldIndex, int newIndex)
        {
            // Index writes made below raise ColumnIndex changes again; the flag stops them from
            // starting nested moves.
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;


            // if the column was moved to a higher index then we will decrease the column index of all columns that come in between the old and new index postion
            if (newIndex > oldIndex)
            {
                var lessThanIndexColumns = from c in this
                                           where c.ColumnIndex > oldIndex && c.ColumnIndex <= newIndex &&
                                           c != column
                                           select c;

                foreach (ColumnDefinition col in lessThanIndexColumns)
                    col.ColumnIndex--;
            }

            // if the column was moved to a lower index then we will increase the column index of all columns that come in between the old and new index postion
            else if (newIndex < oldIndex)
            {
                var greaterThanOrEqualToIndexColumns = from c in this
                                                       where c.ColumnIndex >= newIndex && c.ColumnIndex < oldIndex &&
                                                       c != column
                                                       select c;

                foreach (ColumnDefinition col in greaterThanOrEqualToIndexColumns)
                    col.ColumnIndex++;
            }
            SyncInternalColumns();
            _UpdatingSortOrGroupBy = false;
        }
        #endregion

        /// <summary>
        /// Yields left-pinned, then unpinned, then right-pinned columns, each group in
        /// InternalColumns order, which puts fixed columns first within their pin group.
        /// </summary>
        private IEnumerable<ColumnDefinition> GetPinOrderedColumns(bool visibleOnly)
        {
            foreach (ColumnDefinition col in InternalColumns.Where(c => c.Pin == ColumnPin.Left))
                if (col.Visibility == Visibility.Visible || !visibleOnly)
                    yield return col;
            foreach (ColumnDefinition col in InternalColumns.Where(c => c.Pin == ColumnPin.NotPinned))
                if (col.Visibility == Visibility.Visible || !visibleOnly)
                    yield return col;
            foreach (ColumnDefinition col in InternalColumns.Where(c => c.Pin == ColumnPin.Right))
                if (col.Visibility == Visibility.Visible || !visibleOnly)
                    yield return col;
        }

        #region Connecting/Syncing

        private void DisconnectColumnDefinition(ColumnDefinition column)
        {
            column.PropertyChanged -= new DependencyPropertyChangedEventHandler(HandleColumnDefinitionPropertyChanged);
            this.RemoveLogicalChild(column);
        }

        /// <summary>
        /// Attaches a column to this collection once: detaches it from any previous owning
        /// collection, subscribes to its property changes, makes it a logical child and pushes
        /// inherited settings. A column with a negative index goes to the end; a column whose index
        /// clashes with another has the indexes renumbered around it.
        /// </summary>
        private void EnsureConnected(ColumnDefinition column)
        {
            if (column.ParentCollection == this)
                return;

            if (column.ParentCollection != null)
                column.ParentCollection.DisconnectColumnDefinition(column);

            column.PropertyChanged += new DependencyPropertyChangedEventHandler(HandleColumnDefinitionPropertyChanged);
            this.AddLogicalChild(column);
            EnsureInheritedProperties(column);

            if (column.ColumnIndex < 0)
            {
                // just put it at the end of the list
                if (this.Count > 0)
                    column.ColumnIndex = this.Max(c => c.ColumnIndex) + 1;
                else
                    column.ColumnIndex = 0;
            }
            else
            {
                if (this.Count(c => c.ColumnIndex == column.ColumnIndex) > 1)
                    AdjustColumnIndexes(column, false);
            }
        }

        /// <summary>
        /// Rebuilds InternalColumns so fixed columns come first (slots 0..FixedColumns.Count-1),
        /// then the items ordered by ColumnIndex; anything left past the last placed slot is
        /// disconnected and dropped. The guard flag is held for the whole pass so index writes made
        /// by EnsureConnected do not re-enter MoveColumn or AdjustColumnIndexes.
        /// </summary>
        private void SyncInternalColumns(NotifyCollectionChangedEventArgs e = null)
        {
            _UpdatingSortOrGroupBy = true;
            if (HasFixedColumns)
            {
                int count = FixedColumns.Count;
                for (int i = 0; i < count; i++)
                {
                    ColumnDefinition column = FixedColumns[i];
                    if (InternalColumns.Count <= i || InternalColumns[i] != column)
                    {
                        if (InternalColumns.Contains(column))
                            InternalColumns.Move(column, i);
                        else
                        {
                            EnsureConnected(column);
                            InternalColumns.Insert(i, column);
                        }
                    }
                }
            }

            bool hasPinnedLeft = false;
            // Starts one below the first non-fixed slot because the loop increments before use;
            // with 2 fixed columns the first item lands at slot 2.
            int index = FixedColumns.Count - 1;
            // now try and ensure that the current items collection and items source of this grid is equal
            var columns = from c in this
                          orderby c.ColumnIndex ascending
                          select c;

            foreach (ColumnDefinition column in columns)
            {
                EnsureConnected(column);
                index++;
                hasPinnedLeft |= column.Pin == ColumnPin.Left;

                if (InternalColumns.Count <= index || InternalColumns[index] != column)
                {
                    if (InternalColumns.Contains(column))
                        InternalColumns.Move(column, index);
                    else
                        InternalColumns.Insert(index, column);
                }
            }
            // After the loop index is the last occupied slot, so every entry beyond it belongs to
            // a column that is neither fixed nor in the items anymore.
            if (InternalColumns.Count - 1 > index)
            {
                for (int i = InternalColumns.Count - 1; i > index; i--)
                {
                    DisconnectColumnDefinition(InternalColumns[i]);
                    InternalColumns.RemoveAt(i);
                }
            }

            // Fixed columns follow the left pin of the regular columns so they stay in the same
            // scrolling region as the leftmost visible columns.
            if (HasFixedColumns)
            {
                foreach (ColumnDefinition column in FixedColumns)
                    column.Pin = hasPinnedLeft ? ColumnPin.Left : ColumnPin.NotPinned;
            }

            // Collection listeners are only told about structural changes to the items or fixed
            // columns; internal resyncs pass no arguments and raise nothing.
            if (e != null)
                OnCollectionChanged(e);

            _UpdatingSortOrGroupBy = false;
        }

        /// <summary>
        /// Moves one column in InternalColumns to the slot given by its ColumnIndex order, counted
        /// after the fixed columns, and reports that move to listeners.
        /// </summary>
        private void MoveInternalColumn(ColumnDefinition columnToMove)
        {
            int oldIndex = InternalColumns.IndexOf(columnToMove);
            if (oldIndex < 0)
                return;

            int newIndex = FixedColumns.Count;
            var columns = from c in this
                          orderby c.ColumnIndex ascending
                          select c;

            foreach (ColumnDefinition column in columns)
            {
                if (column == columnToMove)
                    break;
                newIndex++;
            }
            InternalColumns.Move(oldIndex, newIndex);

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, columnToMove, newIndex, oldIndex));
        }

        /// <summary>
        /// Installs the combined filter on every ItemsCollection when any filter exists, and
        /// removes it only where it is this collection's own filter so filters set by others are
        /// left alone.
        /// </summary>
        private void EnsureColumnedItemsFilters()
        {
            foreach (ItemsCollection c in ColumnedItems)
            {
                if (HasFilter)
                    c.Filter = ColumnFilterInternal;
                else if (c.Filter == ColumnFilterInternal)
                    c.Filter = null;
            }
        }

        /// <summary>
        /// An item passes only if the collection filter (when set) accepts it and every column
        /// filter accepts the value at that column's binding path. Columns with no binding or an
        /// empty path are not tested.
        /// </summary>
        private bool ColumnFilterInternal(object item)
        {
            if (this.ColumnFilter != null)
            {
                if (!this.ColumnFilter(item))
                    return false;
            }

            // check column filters
            foreach (ColumnDefinition col in this.Where(c => c.ColumnFilter != null))
            {
                if (col.Binding != null)
                {
                    string path = col.BindingMemberPath;
                    if (string.IsNullOrEmpty(path) && col.Binding.Path != null)
                        path = col.Binding.Path.Path;

                    if (!string.IsNullOrEmpty(path))
                    {
                        object v = item.GetPropertyValue(path);
                        if (!col.ColumnFilter(v))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Called when any column's pin changes; fixed columns follow whether any regular column is
        /// pinned left.
        /// </summary>
        private void EnsureFixedColumnPinning()
        {
            if (HasFixedColumns)
            {
                bool hasPinnedLeft = _Items.Where(c => c.Pin == ColumnPin.Left).HasItems();

                foreach (ColumnDefinition column in FixedColumns)
                    column.Pin = hasPinnedLeft ? ColumnPin.Left : ColumnPin.NotPinned;
            }
        }

        /// <summary>
        /// Sets each column's GroupByLevel to its position in GroupedColumns plus one, so columns
        /// not in the list get 0, then mirrors the result into GroupDescriptions.
        /// </summary>
        private void SyncGroupByLevelsWithGroupedColumns()
        {
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;
            foreach (ColumnDefinition col in this)
            {
                int index = GroupedColumns.IndexOf(col);
                col.GroupByLevel = index + 1;
                col.ResetAutoSizing(false);
            }
            _UpdatingSortOrGroupBy = false;
            SyncGroupDescriptionsWithGroupByLevels();
        }

        /// <summary>
        /// Puts GroupedColumns in GroupByLevel order; a level beyond the current count is appended
        /// instead of inserted.
        /// </summary>
        private void SyncGroupedColumnsWithGroupByLevels()
        {
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;
            var columns = from c in this
                          where c.GroupByLevel > 0
                          orderby c.GroupByLevel ascending
                          select c;

            foreach (ColumnDefinition col in columns)
            {
                int desiredIndex = col.GroupByLevel - 1;
                if (desiredIndex >= 0)
                {
                    if (GroupedColumns.Contains(col))
                    {
                        int currentIndex = GroupedColumns.IndexOf(col);
                        if (currentIndex != desiredIndex)
                            GroupedColumns.Move(currentIndex, desiredIndex);
                    }
                    else if (GroupedColumns.Count >= desiredIndex)
                        GroupedColumns.Insert(desiredIndex, col);
                    else
                        GroupedColumns.Add(col);
                }
                else if (GroupedColumns.Contains(col))
                    GroupedColumns.Remove(col);
            }
            _UpdatingSortOrGroupBy = false;
        }

        /// <summary>
        /// Synchronizes the GroupByLevel of the columns with the GroupDescriptions collection of this columndefinition collection.
        /// </summary>
        private void SyncGroupByLevelsWithGroupDescriptions()
        {
            // Sets GroupByLevel from GroupDescriptions: each property description matching a
            // column binding path gets the next level, every other column gets 0. Non-property
            // descriptions and unmatched names use up no level.
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;

            List<ColumnDefinition> allowedColumns = this.ToList();
            int currentLevel = 0;
            foreach (GroupDescription descr in GroupDescriptions)
            {
                PropertyGroupDescription propertyGroup = descr as PropertyGroupDescription;
                if (propertyGroup != null)
                {
                    ColumnDefinition c = this.FirstOrDefault(a => GetColumnBindingPath(a) == propertyGroup.PropertyName);
                    if (c != null)
                    {
                       allowedColumns.Remove(c);
                        c.GroupByLevel = ++currentLevel;
                    }
                }
            }
            // disable grouping for columns that do not have property groups on the column
            foreach (ColumnDefinition c in allowedColumns)
                c.GroupByLevel = 0;
            _UpdatingSortOrGroupBy = false;

            // synch the GroupedColumns list
            SyncGroupedColumnsWithGroupByLevels();
        }

        #endregion

        #region Adjust Indexes

        /// <summary>
        /// Updates the GroupByLevels of all the columns whenever a columns GroupByLevel is changed and if its an increase or decrease in grouping
        /// </summary>
        private void UpdateGroupByLevels()
        {
            UpdateGroupByLevels(null);
        }

        /// <summary>
        /// Renumbers grouped columns to 1,2,3... around the column whose GroupByLevel changed, then
        /// mirrors the levels into GroupDescriptions and GroupedColumns. A column that is not
        /// loaded yet defers the whole pass to the dispatcher with no changed column, which then
        /// just compacts the levels.
        /// </summary>
        private void UpdateGroupByLevels(ColumnDefinition changedColumn)
        {
            if (_UpdatingSortOrGroupBy)
                return;

            if (changedColumn != null && !changedColumn.IsLoaded)
            {
                this.Dispatcher.SchedualInvoke(new Action(UpdateGroupByLevels), DispatcherPriority.Normal);
                return;
            }
            _UpdatingSortOrGroupBy = true;

            int changedColumnGroupByLevel = changedColumn != null ? changedColumn.GroupByLevel : -1;
            ColumnDefinition[] groupedColumns = (from c in this
                                                 where c.GroupByLevel > 0
                                                 orderby c.GroupByLevel ascending
                                                 select c).ToArray();

            int index = 0;
            foreach (ColumnDefinition col in groupedColumns)
            {
                index++;
                int currentSortPiorityLevel = col.GroupByLevel;
                // The changed column keeps its level; the other column holding that position is
                // moved one level after it.
                if (index == changedColumnGroupByLevel && col != changedColumn)
                {
                    // if the index equals the changedColumnPriority then since the changedColumn cannot be changed to syncrohonize the GroupByLevels one has to be increased
                    col.GroupByLevel = changedColumnGroupByLevel + 1;
                }
                else
                {
                    if (currentSortPiorityLevel != index)
                        col.GroupByLevel = index;
                }
            }

            // reset all the autosizing of the columns since GroupByLevel influences the huge indentation of the GroupByLevel at 0 if set
            foreach (ColumnDefinition column in this)
                column.ResetAutoSizing(false);

            // The flag must be cleared before the sync calls, since each of them returns
            // immediately while it is set.
            _UpdatingSortOrGroupBy = false;

            // sync GroupByLevel with GroupingDescriptions
            SyncGroupDescriptionsWithGroupByLevels();

            // sync GroupByLevel with GroupedColumns
            SyncGroupedColumnsWithGroupByLevels();
        }

        /// <summary>
        /// Rebuilds GroupDescriptions from the columns that can group, ordered by GroupByLevel.
        /// Descriptions that are not property groups are left in place and skipped, which is what
        /// removedIndexCount tracks; matching ones are reused and missing ones inserted, then the
        /// tail beyond the grouped columns is removed.
        /// </summary>
        private void SyncGroupDescriptionsWithGroupByLevels()
        {
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;

            int removedIndexCount = 0;
            ColumnDefinition[] groupedColumns = (from c in this
                                                 where c.GroupByLevel > 0 && c.CanGroupBy
                                                 orderby c.GroupByLevel ascending
                                                 select c).ToArray();

            for (int i = 0; i < groupedColumns.Length; i++)
            {
                ColumnDefinition col = groupedColumns[i];
                string propertyName = GetColumnBindingPath(col);
                PropertyGroupDescription propertyGroup = null;

                if (GroupDescriptions.Count > i + removedIndexCount)
                {
                    propertyGroup = GroupDescriptions[i + removedIndexCount] as PropertyGroupDescription;
                    // A non-property description occupies this slot, so it counts as skipped and
                    // the column's description is inserted after it.
                    if (propertyGroup == null)
                        removedIndexCount++;
                    else if (propertyGroup.PropertyName != propertyName)
                        propertyGroup = null;
                }

                if (propertyGroup == null)
                    GroupDescriptions.Insert(i + removedIndexCount, new PropertyGroupDescription(propertyName));
            }

            if (GroupDescriptions.Count > groupedColumns.Length + removedIndexCount)
            {
                for (int i = GroupDescriptions.Count - 1; i >= groupedColumns.Length + removedIndexCount; i--)
                    GroupDescriptions.RemoveAt(i);
            }
            _UpdatingSortOrGroupBy = false;
        }

        private string GetColumnBindingPath(ColumnDefinition column)
        {
            string path = column.BindingMemberPath;
            if (string.IsNullOrEmpty(path) && column.Binding != null && column.Binding.Path != null)
                path = column.Binding.Path.Path;
            return path;
        }
        /// <summary>
        /// Adjust sort priorities after a a change in one of the column definition sort priorities.
        /// </summary>
        private void AdjustSortPriorities(ColumnDefinition changedColumn)
        {
            // Keeps sort priorities as a run 1,2,3... around the column whose priority was just
            // set; that column keeps its value and the one that would collide is bumped past it.
            // Any column above MaximumSortPriorityLevel then drops to 0, which turns its priority
            // off.
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;

            int changedColumnPriority = changedColumn.SortPriorityLevel;
            ColumnDefinition[] sortedColumns = (from c in this
                                                where c.SortPriorityLevel > 0
                                                orderby c.SortPriorityLevel ascending
                                                select c).ToArray();
            int index = 0;

            foreach (ColumnDefinition col in sortedColumns)
            {
                index++;
                if (col != changedColumn)
                {
                    int currentSortPiorityLevel = col.SortPriorityLevel;

                    // The inner check against changedColumn repeats the outer one, so only the
                    // bump to changedColumnPriority + 1 matters here.
                    if (index == changedColumnPriority)
                    {
                        // if the index equals the changedColumnPriority then since the changedColumn cannot be changed to syncrohonize the prioriety levels one has to be increased
                        if (col != changedColumn)
                            col.SortPriorityLevel = changedColumnPriority + 1;
                    }
                    else
                    {
                        if (currentSortPiorityLevel != index)
                            col.SortPriorityLevel = index;
                    }
                }
            }

            // set any column that is beyond the MaxSortPriorityLevel to 0 which disables their sort priority
            ColumnDefinition[] overLimitColumns = (from c in this
                                                   where c.SortPriorityLevel > MaximumSortPriorityLevel
                                                   select c).ToArray();
            foreach (ColumnDefinition col in overLimitColumns)
                col.SortPriorityLevel = 0;

            _UpdatingSortOrGroupBy = false;
        }

        /// <summary>
        /// Reorders SortDescriptions to match columns with a positive priority, reusing an existing
        /// description with the same property and direction when there is one, and trimming extras
        /// at the end. The flag keeps the SortDescriptions change handler from feeding the changes
        /// back into the columns.
        /// </summary>
        private void UpdateSortDescriptions()
        {
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;
            List<ColumnDefinition> sortedColumns = (from c in this
                                                    where c.SortPriorityLevel > 0
                                                    orderby c.SortPriorityLevel ascending
                                                    select c).ToList();
            int columnCount = sortedColumns.Count;
            for (int i = 0; i < columnCount; i++)
            {
                ColumnDefinition col = sortedColumns[i];
                string propertyName = col.GetPropertyNameForSortDescription();
                // Throws for a column whose sort is neither ascending nor descending, so a column
                // with a priority must also carry a direction.
                ListSortDirection direction = ColumnSortToListSortDirection(col.ColumnSort);

                SortDescription description = new SortDescription();

                if (SortDescriptions.Count > i)
                {
                    description = SortDescriptions.FirstOrDefault(d => d.PropertyName == propertyName && d.Direction == direction);
                    // SortDescription is a struct; a default value from FirstOrDefault has a null
                    // PropertyName, which is how "not found" is detected.
                    if (description.PropertyName != null)
                    {
                        if (SortDescriptions.IndexOf(description) != i)
                        {
                            SortDescriptions.Remove(description);
                            SortDescriptions.Insert(i, description);
                        }
                    }
                }

                if (description.PropertyName == null)
                {
                    description = new SortDescription
                    {
                        Direction = ColumnSortToListSortDirection(col.ColumnSort),
                        PropertyName = col.GetPropertyNameForSortDescription()
                    };
                    
                    // If the description collection refuses the insert, the column's priority is
                    // reset to 0 so the columns and descriptions do not disagree.
                    try
                    {
						SortDescriptions.Insert(i, description);
                    }
                    catch (InvalidOperationException)
                    {
						if (SortDescriptions.Contains(description))
						    SortDescriptions.Remove(description);
						col.SortPriorityLevel = 0;
                    }
                }
            }

            // remove any sort description that is not coming from this columns collection
            // (when set by outside value)
            if (SortDescriptions.Count > columnCount)
            {
                // Descriptions past the column count came from outside; a removal the collection
                // refuses is ignored and that entry stays.
                for (int i = SortDescriptions.Count - 1; i >= columnCount; i--)
                {
                    try
                    {
                        SortDescriptions.RemoveAt(i);
					}
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            _UpdatingSortOrGroupBy = false;
        }

        /// <summary>
        /// Updates the column sorts and their priority based on sort descriptions if for example externally started
        /// </summary>
        private void UpdateColumnSortsFromSortDescriptions()
        {
            // Drives column sort and priority from SortDescriptions when they are changed
            // externally. Priorities are assigned 1,2,3... in description order, skipping
            // descriptions that match no column.
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;

            // keep an count of sortdescriptions for each columns
            bool[] hasBeenSorted = new bool[this.Count];
            List<SortDescription> sorts = SortDescriptions.ToList();
            int count = sorts.Count;
            int priority = 1;

            for (int i = 0; i < count; i++)
            {
                SortDescription description = sorts[i];
                ColumnDefinition col = this.FirstOrDefault(c => c.GetPropertyNameForSortDescription() == description.PropertyName);
                if (col != null)
                {
                    int index = this.IndexOf(col);
                    if (hasBeenSorted[index])
                    {
                        // this is a dupliative column with a different sort regardless of what we do here the ItemsCollection will not sort this column correctly, also if we don't remove this duplicated it wont be displayed o allow the user to remove it
                        SortDescriptions.Remove(description);
                    }
                    else
                    {
                        hasBeenSorted[index] = true;
                        // set the column sort and priority based on the sort description
                        col.ColumnSort = ListSortDirectionToColumnSort(description.Direction);
                        col.SortPriorityLevel = priority;
                        priority++;
                    }
                }
            }
            // reset the sort of all the columns that are no longer sorted
            ColumnDefinition[] columnsToDisableSort = (from c in this
                                                       where c.ColumnSort == ColumnSort.Ascending || c.ColumnSort == ColumnSort.Descending
                                                       select c).ToArray();
            // Only when more columns are sorted than there are descriptions can some column have
            // lost its description; those are set to no sort.
            if (columnsToDisableSort.Length > SortDescriptions.Count)
            {
                foreach (ColumnDefinition col in columnsToDisableSort)
                {
                    string sortName = col.GetPropertyNameForSortDescription();
                    if (!SortDescriptions.Where(s => s.PropertyName == sortName).HasItems())
                        col.ColumnSort = ColumnSort.None;
                }
            }
            _UpdatingSortOrGroupBy = false;
        }

        /// <summary>
        /// Adjust the column index whenever a column definitions index changes.
        /// </summary>
        /// <param name="changedColumn">The column.</param>
        private void AdjustColumnIndexes(ColumnDefinition changedColumn, bool syncInternalColumns)
        {
            // Renumbers all columns 0..n-1 in ColumnIndex order while keeping the changed column
            // at its index; the column that collides with it is pushed to the next slot. Example:
            // two columns at index 2 and the changed one keeps 2, the other becomes 3.
            if (_UpdatingSortOrGroupBy)
                return;

            _UpdatingSortOrGroupBy = true;

            ColumnDefinition[] columns = this.OrderBy(c => c.ColumnIndex).ToArray();
            int changedColumnIndex = changedColumn.ColumnIndex;
            int index = -1;
            foreach (ColumnDefinition col in columns)
            {
                index++;
                int currentIndex = col.ColumnIndex;

                if (index == changedColumnIndex && col != changedColumn)
                {
                    // if the index equals the changedColumnIndex then since the changedColumn cannot be changed to syncrohonize the indexes one has to be increased
                    col.ColumnIndex = changedColumnIndex + 1;
                }
                else
                {
                    if (currentIndex != index)
                        col.ColumnIndex = index;
                }
            }

            if (syncInternalColumns)
                MoveInternalColumn(changedColumn);
            _UpdatingSortOrGroupBy = false;
        }

        /// <summary>
        /// Ensures the column indexes are in place and refreshes the INternalColumns collection if a column index is -1
        /// </summary>
        private void EnsureColumnIndexes()
        {
            // Max would throw on an empty collection.
            if (Count == 0)
                return;

            _UpdatingSortOrGroupBy = true;
            // Columns added with index -1 get consecutive indexes after the current highest, in
            // the order they appear in the items.
            int maxIndex = this.Max(c => c.ColumnIndex);
            foreach (ColumnDefinition column in this.Where(c => c.ColumnIndex == -1))
                column.ColumnIndex = ++maxIndex;

            _UpdatingSortOrGroupBy = false;
            SyncInternalColumns();
        }

        #endregion

        #region Sorting Helpers

        private ColumnSort ListSortDirectionToColumnSort(ListSortDirection direction)
        {
            if (direction == ListSortDirection.Ascending)
                return ColumnSort.Ascending;
            return ColumnSort.Descending;
        }

        private ListSortDirection ColumnSortToListSortDirection(ColumnSort sort)
        {
            if (sort == ColumnSort.Ascending)
                return ListSortDirection.Ascending;
            else if (sort == ColumnSort.Descending)
                return ListSortDirection.Descending;
            else
                throw new InvalidOperationException(String.Format("Cannot convert ColumnSort value of {0} to ListSortDirection", sort));
        }
        #endregion

        #region Inheritance
        /// <summary>
        /// Defers sort description updates to a later dispatcher pass so several property changes
        /// in one pass (priority and direction) are applied together. The helper clears itself when
        /// it runs, so the next change schedules a new one; the last column set on it is the one
        /// reported to ColumnSortChanging, and a cancel skips the update entirely.
        /// </summary>
        private class UpdateSortDescriptionsHelper
        {
            public UpdateSortDescriptionsHelper(ColumnDefinitionCollection columns)
            {
                columns.Dispatcher.BeginInvoke(new Action(() =>
                {
                    bool cancel = false;
                    if (ColumnWithChangingColumnSort != null)
                    {
                        ColumnSortChangingEventArgs args = new ColumnSortChangingEventArgs(ColumnWithChangingColumnSort);
                        columns.OnColumnSortChanging(args);
                        cancel = args.Cancel;
                    }

                    // only update the sort descriptions if the column sort change has not been cancelled
                    if (!cancel)
                        columns.UpdateSortDescriptions();

                    columns._UpdateSortDescriptionsHelper = null;
                }));
            }

            public ColumnDefinition ColumnWithChangingColumnSort { private get; set; }
        }

        /// <summary>
        /// Width carried over between visibility changes of fixed-size columns: the part of a
        /// hidden column's width that did not fit into the viewport, held back so it is not handed
        /// to starred columns when that column shows again.
        /// </summary>
        private class AvailableWidthAdjustment
        {
            public double? Adjustment { get; private set; }
            public double AvailableWidth { get; set; }

            public void UpdateAdjustment(double adjustment)
            {
                Adjustment = Adjustment != null ? Adjustment.Value + adjustment : adjustment;
            }

            public void SetAdjustment(double? adjustment)
            {
                Adjustment = adjustment;
            }
        }

        private static class StarredColumnPixelWidthHelper
        {
            /// <summary>
            /// With a nonzero width change and no reset, starred columns grow or shrink by that
            /// change; otherwise their widths are recomputed from the whole available width.
            /// </summary>
            public static bool UpdateStarredWidths(ColumnDefinitionCollection columns, double availableWidth, double availableWidthChange, bool reset)
            {
                if (!reset && availableWidthChange != 0)
                    return UpdateStarredWidthsByAvailableWidthChange(columns, availableWidthChange);

                return UpdateStarredWidthsByAvailableWidth(columns, availableWidth, reset);
            }

            public static void HandleColumnVisibilityChanged(ColumnDefinitionCollection columns, ColumnDefinition changedColumn, AvailableWidthAdjustment availableWidth)
            {
                // Columns sized in pixels, or starred columns the user resized, move their width
                // to or from the starred columns. A zero width means it has not been measured yet,
                // so the work waits for the Loaded dispatcher pass.
                if (!changedColumn.Width.IsStar || changedColumn.HasUserSetPixelWidth)
                {
                    // if the pixelwidth of the changed column is zero we need to wait until the rendering of the columns has taken place, otherwise the during rendering can still add pixelwidth values to the adjustment
                    if (changedColumn.PixelWidth != 0)
                        HandleFixedSizedColumnVisibilityChanged(columns, changedColumn, availableWidth);
                    else
                        columns.Dispatcher.BeginInvoke(new Action<ColumnDefinitionCollection, ColumnDefinition, AvailableWidthAdjustment>(HandleFixedSizedColumnVisibilityChanged), DispatcherPriority.Loaded, columns, changedColumn, availableWidth);
                }
                else
                    HandleStarredColumnVisibilityChanged(columns, changedColumn);
            }

            private static void HandleFixedSizedColumnVisibilityChanged(ColumnDefinitionCollection columns, ColumnDefinition changedColumn, AvailableWidthAdjustment availableWidth)
            {
                // Showing a column takes its width away from the starred columns; hiding it gives
                // the width back.
                double availableWidthChange = changedColumn.Visibility == Visibility.Visible ? -changedColumn.PixelWidth : changedColumn.PixelWidth;

                bool hasStarredColumn = false;
                double totalPixelWidth = 0;
                foreach (ColumnDefinition col in columns.InternalColumns.Where(c => c.Pin == ColumnPin.NotPinned))
                {
                    if (col.Visibility != Visibility.Collapsed)
                        totalPixelWidth += col.PixelWidth;
                    else
                    {
                        if (!col.Width.IsStar || col.HasUserSetPixelWidth)
                            hasStarredColumn = true;
                    }
                }

                if (changedColumn.Visibility == Visibility.Collapsed)
                {
                    // When hiding a column would push the unpinned total past the viewport, only
                    // the part up to the viewport is handed out. Example: total 800, viewport 900,
                    // hidden width 300; 200 is handed out and 200 is stored as the adjustment.
                    if (totalPixelWidth < availableWidth.AvailableWidth && totalPixelWidth + availableWidthChange > availableWidth.AvailableWidth)
                    {
                        double temp = totalPixelWidth + availableWidthChange - availableWidth.AvailableWidth;
                        availableWidthChange -= temp;
                        availableWidth.UpdateAdjustment(temp);
                    }
                }
                else
                {
                    if (availableWidth.Adjustment != null)
                    {
                        // Showing a column again first cancels any width held back earlier, then
                        // keeps back whatever would leave the total below the viewport.
                        availableWidthChange += availableWidth.Adjustment.Value;
                        if (totalPixelWidth - availableWidthChange < availableWidth.AvailableWidth)
                        {
                            double temp = availableWidth.AvailableWidth - (totalPixelWidth - availableWidthChange);
                            availableWidthChange -= temp;

                            if (hasStarredColumn)
                                availableWidth.SetAdjustment(temp);
                            else
                                availableWidth.SetAdjustment(null);
                        }
                        else
                            availableWidth.SetAdjustment(null);
                    }
                }

                UpdateStarredWidthsByAvailableWidthChange(columns, availableWidthChange);
            }

            /// <summary>
            /// Redistributes the combined width of the remaining starred columns in proportion to
            /// their star values, adding the hidden column's width or subtracting the shown one's,
            /// floored at 0. An unmeasured column only causes a redistribution of the current
            /// widths.
            /// </summary>
            private static void HandleStarredColumnVisibilityChanged(ColumnDefinitionCollection columns, ColumnDefinition changedColumn)
            {
                if (changedColumn.PixelWidth == 0 || double.IsNaN(changedColumn.PixelWidth))
                {
                    // we don't have anything to update on the starred column widths
                    RefreshStarredWidths(columns);
                    return;
                }

                ColumnDefinition[] otherStarredColumns = (from c in columns
                                                          where c.Width.IsStar && c.Visibility != Visibility.Collapsed && !c.HasUserSetPixelWidth
                                                          select c).ToArray();

                double starredColumnTotal = otherStarredColumns.Sum(c => c.Width.Value);
                if (starredColumnTotal == 0)
                    return;

                double otherStarredColumnsTotalWidth = otherStarredColumns.Sum(c => c.PixelWidth);
                if (changedColumn.Visibility == Visibility.Collapsed)
                    otherStarredColumnsTotalWidth += changedColumn.PixelWidth;
                else
                    otherStarredColumnsTotalWidth -= changedColumn.PixelWidth;
                if (otherStarredColumnsTotalWidth < 0)
                    otherStarredColumnsTotalWidth = 0;

                foreach (ColumnDefinition col in otherStarredColumns)
                    col.SetStarredPixelWidth(otherStarredColumnsTotalWidth * col.Width.Value / starredColumnTotal);
            }

            /// <summary>
            /// Gives starred columns the width left after non-starred and user-sized columns, split
            /// by star value. Example: 1000 wide, a 200 pixel column and stars 1* and 3* give 200
            /// and 600. Returns false when there is no star to size.
            /// </summary>
            private static bool UpdateStarredWidthsByAvailableWidth(ColumnDefinitionCollection columns, double availableWidth, bool reset)
            {
                double starRatio = 0;
                double actualAvailableWidth = availableWidth;
                ColumnDefinition[] visibleColumns = (from c in columns.InternalColumns
                                                     where c.Visibility != Visibility.Collapsed
                                                     select c).ToArray();

                foreach (ColumnDefinition col in visibleColumns)
                {
                    if (col.Width.IsStar)
                    {
                        // A reset drops user sizing so those columns share the width as stars
                        // again.
                        if (reset)
                            col.HasUserSetPixelWidth = false;

                        if (!col.HasUserSetPixelWidth)
                            starRatio += col.Width.Value;
                        else
                            actualAvailableWidth -= col.PixelWidth;
                    }
                    else
                        actualAvailableWidth -= col.PixelWidth;
                }

                if (starRatio == 0)
                    return false;

                if (actualAvailableWidth < 0)
                    actualAvailableWidth = 0;

                // if the visiblilty of the column is changed and thus the available width for the starred columns has changed this condition will be met
                foreach (ColumnDefinition col in visibleColumns)
                {
                    if (col.Width.IsStar && !col.HasUserSetPixelWidth)
                    {
                        double newWidth = actualAvailableWidth * col.Width.Value / starRatio;
                        col.SetStarredPixelWidth(newWidth);
                    }
                }

                return true;
            }

            private static bool UpdateStarredWidthsByAvailableWidthChange(ColumnDefinitionCollection columns, double availableWidthChange)
            {
                ColumnDefinition[] stars = (from c in columns.InternalColumns
                                            where c.Width.IsStar && c.Visibility != Visibility.Collapsed && !c.HasUserSetPixelWidth
                                            select c).ToArray();
                double starRatio = stars.Sum(c => c.Width.Value);

                if (starRatio == 0)
                    return false;
                foreach (ColumnDefinition col in stars)
                {
                    // Each starred column takes a share of the change proportional to its star
                    // value; 3 is the smallest width it is allowed to shrink to.
                    double value = col.PixelWidth + availableWidthChange * col.Width.Value / starRatio;
                    if (value < 3)
                        value = 3;
                    col.SetStarredPixelWidth(value);
                }

                return true;
            }

            /// <summary>
            /// Keeps the starred columns' combined width but re-splits it by star value.
            /// </summary>
            private static void RefreshStarredWidths(ColumnDefinitionCollection columns)
            {
                ColumnDefinition[] stars = (from c in columns.InternalColumns
                                            where c.Width.IsStar && c.Visibility != Visibility.Collapsed && !c.HasUserSetPixelWidth
                                            select c).ToArray();

                double starRatio = stars.Sum(c => c.Width.Value);
                if (starRatio == 0)
                    return;

                double totalWidth = stars.Sum(c => c.PixelWidth);
                if (totalWidth < 0)
                    totalWidth = 0;

                foreach (ColumnDefinition col in stars)
                {
                    double newWidth = totalWidth * col.Width.Value / starRatio;
                    col.SetStarredPixelWidth(newWidth);
                }
            }
        }
        #endregion

        #endregion

        #region IList<ColumnDefinition> Members

        /// <summary>
        /// Gets the instance of the ColumnDefinition at the specific index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The instance of the ColumnDefinition at the specific index.</returns>
        public ColumnDefinition this[int index]
        {
            get { return _Items[index]; }
            set { _Items[index] = value; }
        }

        /// <summary>
        /// Adds the column definition.
        /// </summary>
        /// <param name="item">The item.</param>
        public void Add(ColumnDefinition item)
        {
            _Items.Add(item);
        }

        /// <summary>
        /// Searches for the first index where column definition is found.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The index of the item or -1 if it has not been found.</returns>
        public int IndexOf(ColumnDefinition item)
        {
            return _Items.IndexOf(item);
        }

        #endregion

        #region IList<ColumnDefinition> Members


        /// <summary>
        /// Returns the number of collection items.
        /// </summary>
        public int Count
        {
            get { return _Items.Count; }
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>Returns the enumerator for the collection.</returns>
        public IEnumerator<ColumnDefinition> GetEnumerator()
        {
            return _Items.GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>Returns the enumerator for the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _Items.GetEnumerator();
        }

        /// <summary>
        /// Adds the column definition at specific position.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="item">The item.</param>
        public void Insert(int index, ColumnDefinition item)
        {
            _Items.Insert(index, item);
        }

        /// <summary>
        /// Removes the item at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        public void RemoveAt(int index)
        {
            _Items.RemoveAt(index);
        }

        /// <summary>
        /// Removes all items from the collection.
        /// </summary>
        public void Clear()
        {
            _Items.Clear();
        }

        /// <summary>
        /// Returns whether item exists in the collection.
        /// </summary>
        /// <param name="item">Item to check.</param>
        /// <returns>true if item exists in the collection.</returns>
        public bool Contains(ColumnDefinition item)
        {
            return _Items.Contains(item);
        }

        /// <summary>
        /// Copies entire collection to an array.
        /// </summary>
        /// <param name="array">The array to copy collection to.</param>
        /// <param name="arrayIndex">The array index starting position.</param>
        public void CopyTo(ColumnDefinition[] array, int arrayIndex)
        {
            _Items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Returns whether collection is read-only. This property always returns false.
        /// </summary>
        /// <value>
        /// Returns always false.
        /// </value>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the first occurrence of an item from the collection.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>true if the item has been removed.</returns>
        public bool Remove(ColumnDefinition item)
        {
            return _Items.Remove(item);
        }
        #endregion
    }
}
