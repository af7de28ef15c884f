using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    /// Defines a column of a <see cref="ColumnDefinitionCollection"/>: its header, width, sorting,
    /// grouping, filtering, pinning and the settings of the cells shown in it.
    /// </summary>
    public class ColumnDefinition : FrameworkContentElement
    {
        #region Private Variables

        private bool _IsAutoSizing = true;
        private double _AutoSizeHeaderWidth;
        private double _AutoSizeCellWidth;
        private ICommand _PinCommand;
        private readonly ObservableCollection<object> _SelectedCellRowItems = new ObservableCollection<object>();

        #endregion

        #region Events

        /// <summary>
        /// Occurs when one of the column property values changes.
        /// </summary>
        public event DependencyPropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Identifies the AllowColumnResize dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowColumnResizeProperty =
            DependencyProperty.Register("AllowColumnResize", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the Background dependency property.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the BeginEditTriggerMode dependency property.
        /// </summary>
        public static readonly DependencyProperty BeginEditTriggerModeProperty =
            DependencyProperty.Register("BeginEditTriggerMode", typeof(BeginEditTriggerMode), typeof(ColumnDefinition), new UIPropertyMetadata(BeginEditTriggerMode.ClickOrKeyDownSelected));

        /// <summary>
        /// Identifies the BindingMemberPath dependency property.
        /// </summary>
        public static readonly DependencyProperty BindingMemberPathProperty =
            DependencyProperty.Register("BindingMemberPath", typeof(string), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the CanGroupBy dependency property.
        /// </summary>
        public static readonly DependencyProperty CanGroupByProperty =
            DependencyProperty.Register("CanGroupBy", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the CellContentTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty CellContentTemplateProperty =
            DependencyProperty.Register("CellContentTemplate", typeof(DataTemplate), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the CellEditTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty CellEditTemplateProperty =
            DependencyProperty.Register("CellEditTemplate", typeof(ControlTemplate), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the CellEditorStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty CellEditorStyleProperty =
            DependencyProperty.Register("CellEditorStyle", typeof(Style), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the CellForeground dependency property.
        /// </summary>
        public static readonly DependencyProperty CellForegroundProperty =
            DependencyProperty.Register("CellForeground", typeof(Brush), typeof(ColumnDefinition), new UIPropertyMetadata(SystemColors.ControlTextBrush));

        /// <summary>
        /// Identifies the CellHorizontalContentAlignment dependency property.
        /// </summary>
        public static readonly DependencyProperty CellHorizontalContentAlignmentProperty =
            DependencyProperty.Register("CellHorizontalContentAlignment", typeof(HorizontalAlignment), typeof(ColumnDefinition), new UIPropertyMetadata(HorizontalAlignment.Left));

        /// <summary>
        /// Identifies the CellIsEditable dependency property.
        /// </summary>
        public static readonly DependencyProperty CellIsEditableProperty =
            DependencyProperty.Register("CellIsEditable", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(false));

        /// <summary>
        /// Identifies the CellIsSelectable dependency property.
        /// </summary>
        public static readonly DependencyProperty CellIsSelectableProperty =
            DependencyProperty.Register("CellIsSelectable", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the CellPadding dependency property.
        /// </summary>
        public static readonly DependencyProperty CellPaddingProperty =
            DependencyProperty.Register("CellPadding", typeof(Thickness), typeof(ColumnDefinition), new UIPropertyMetadata(new Thickness(3, 1, 3, 1)));

        /// <summary>
        /// Identifies the CellStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty CellStyleProperty =
            DependencyProperty.Register("CellStyle", typeof(Style), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the CellVerticalContentAlignment dependency property.
        /// </summary>
        public static readonly DependencyProperty CellVerticalContentAlignmentProperty =
            DependencyProperty.Register("CellVerticalContentAlignment", typeof(VerticalAlignment), typeof(ColumnDefinition), new UIPropertyMetadata(VerticalAlignment.Center));

        /// <summary>
        /// Identifies the ColumnFilter dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnFilterProperty =
            DependencyProperty.Register("ColumnFilter", typeof(Predicate<object>), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the ColumnIndex dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnIndexProperty =
            DependencyProperty.Register("ColumnIndex", typeof(int), typeof(ColumnDefinition), new UIPropertyMetadata(-1));

        /// <summary>
        /// Identifies the ColumnSort dependency property. A sort other than Ascending or Descending
        /// sets the SortPriorityLevel to 0.
        /// </summary>
        public static readonly DependencyProperty ColumnSortProperty =
            DependencyProperty.Register("ColumnSort", typeof(ColumnSort), typeof(ColumnDefinition), new UIPropertyMetadata(ColumnSort.None,
                (s, e) => s.CoerceValue(SortPriorityLevelProperty)));

        /// <summary>
        /// Identifies the ContextMenuOptions dependency property.
        /// </summary>
        public static readonly DependencyProperty ContextMenuOptionsProperty =
            DependencyProperty.Register("ContextMenuOptions", typeof(ColumnHeaderContextMenuOptions), typeof(ColumnDefinition), new UIPropertyMetadata(ColumnHeaderContextMenuOptions.All));

        /// <summary>
        /// Identifies the DoubleClickHeaderGridlineSizesToContent dependency property.
        /// </summary>
        public static readonly DependencyProperty DoubleClickHeaderGridlineSizesToContentProperty =
            DependencyProperty.Register("DoubleClickHeaderGridlineSizesToContent", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the EditorSettings dependency property.
        /// </summary>
        public static readonly DependencyProperty EditorSettingsProperty =
            DependencyProperty.Register("EditorSettings", typeof(EditorSettings), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the GridLineBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty GridLineBrushProperty =
            DependencyProperty.Register("GridLineBrush", typeof(Brush), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the GridLineVisibility dependency property.
        /// </summary>
        public static readonly DependencyProperty GridLineVisibilityProperty =
            DependencyProperty.Register("GridLineVisibility", typeof(Visibility), typeof(ColumnDefinition), new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Identifies the GridLineWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty GridLineWidthProperty =
            DependencyProperty.Register("GridLineWidth", typeof(double), typeof(ColumnDefinition), new UIPropertyMetadata(1d));

        /// <summary>
        /// Identifies the GroupByLevel dependency property.
        /// </summary>
        public static readonly DependencyProperty GroupByLevelProperty =
            DependencyProperty.Register("GroupByLevel", typeof(int), typeof(ColumnDefinition), new UIPropertyMetadata(0));

        /// <summary>
        /// Identifies the Header dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the HeaderBackground dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty =
            DependencyProperty.Register("HeaderBackground", typeof(Brush), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the HeaderBorderThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderBorderThicknessProperty =
            DependencyProperty.Register("HeaderBorderThickness", typeof(Thickness), typeof(ColumnDefinition), new UIPropertyMetadata(new Thickness(0, 0, 0, 1)));

        /// <summary>
        /// Identifies the HeaderClickBehavior dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderClickBehaviorProperty =
            DependencyProperty.Register("HeaderClickBehavior", typeof(ColumnHeaderClickBehavior), typeof(ColumnDefinition), new UIPropertyMetadata(ColumnHeaderClickBehavior.Nothing));

        /// <summary>
        /// Identifies the HeaderClickMode dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderClickModeProperty =
            DependencyProperty.Register("HeaderClickMode", typeof(ClickMode), typeof(ColumnDefinition), new UIPropertyMetadata(ClickMode.Release));

        /// <summary>
        /// Identifies the HeaderTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the HeaderTemplateSelector dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateSelectorProperty =
            DependencyProperty.Register("HeaderTemplateSelector", typeof(DataTemplateSelector), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the HorizontalContentAlignment dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalContentAlignmentProperty =
            DependencyProperty.Register("HorizontalContentAlignment", typeof(HorizontalAlignment), typeof(ColumnDefinition), new UIPropertyMetadata(HorizontalAlignment.Left));

        /// <summary>
        /// Identifies the IsCellSelectedWithin dependency property. Registered with plain
        /// PropertyMetadata because ColumnPresenter adds itself as owner with PropertyMetadata.
        /// </summary>
        public static readonly DependencyProperty IsCellSelectedWithinProperty =
            DependencyProperty.Register("IsCellSelectedWithin", typeof(bool), typeof(ColumnDefinition), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the IsColumnVirtualized dependency property.
        /// </summary>
        public static readonly DependencyProperty IsColumnVirtualizedProperty =
            DependencyProperty.Register("IsColumnVirtualized", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(false));

        /// <summary>
        /// Identifies the IsLocked dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLockedProperty =
            DependencyProperty.Register("IsLocked", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(false));

        /// <summary>
        /// Identifies the IsSelectable dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectableProperty =
            DependencyProperty.Register("IsSelectable", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the IsSelected dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(false));

        /// <summary>
        /// Identifies the Padding dependency property.
        /// </summary>
        public static readonly DependencyProperty PaddingProperty =
            DependencyProperty.Register("Padding", typeof(Thickness), typeof(ColumnDefinition), new UIPropertyMetadata(new Thickness()));

        /// <summary>
        /// Identifies the Pin dependency property. Registered with UIPropertyMetadata because
        /// ColumnPresenter adds itself as owner with UIPropertyMetadata.
        /// </summary>
        public static readonly DependencyProperty PinProperty =
            DependencyProperty.Register("Pin", typeof(ColumnPin), typeof(ColumnDefinition), new UIPropertyMetadata(ColumnPin.NotPinned));

        private static readonly DependencyPropertyKey PixelWidthPropertyKey =
            DependencyProperty.RegisterReadOnly("PixelWidth", typeof(double), typeof(ColumnDefinition), new UIPropertyMetadata(double.NaN));

        /// <summary>
        /// Identifies the PixelWidth read-only dependency property.
        /// </summary>
        public static readonly DependencyProperty PixelWidthProperty = PixelWidthPropertyKey.DependencyProperty;

        /// <summary>
        /// Identifies the ShowHeader dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty =
            DependencyProperty.Register("ShowHeader", typeof(bool), typeof(ColumnDefinition), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the SortPriorityLevel dependency property. The value is 0 while the column
        /// sort is neither Ascending nor Descending.
        /// </summary>
        public static readonly DependencyProperty SortPriorityLevelProperty =
            DependencyProperty.Register("SortPriorityLevel", typeof(int), typeof(ColumnDefinition), new UIPropertyMetadata(0, null,
                (s, v) =>
                {
                    ColumnSort sort = ((ColumnDefinition)s).ColumnSort;
                    return sort == ColumnSort.Ascending || sort == ColumnSort.Descending ? v : 0;
                }));

        /// <summary>
        /// Identifies the StringFormat dependency property.
        /// </summary>
        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.Register("StringFormat", typeof(string), typeof(ColumnDefinition), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the VerticalContentAlignment dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalContentAlignmentProperty =
            DependencyProperty.Register("VerticalContentAlignment", typeof(VerticalAlignment), typeof(ColumnDefinition), new UIPropertyMetadata(VerticalAlignment.Center));

        /// <summary>
        /// Identifies the Visibility dependency property.
        /// </summary>
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(ColumnDefinition), new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Identifies the Width dependency property.
        /// </summary>
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(GridLength), typeof(ColumnDefinition), new UIPropertyMetadata(GridLength.Auto,
                (s, e) => ((ColumnDefinition)s).HandleWidthChanged()));

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ColumnDefinition class.
        /// </summary>
        public ColumnDefinition()
        {
            // The default width is Auto, which starts at 0 until the header and cells register
            // their widths.
            PixelWidth = 0;
            _SelectedCellRowItems.CollectionChanged += (s, e) => SetValue(IsCellSelectedWithinProperty, _SelectedCellRowItems.Count > 0);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets whether the column can be resized by the user.
        /// </summary>
        public bool AllowColumnResize
        {
            get { return (bool)GetValue(AllowColumnResizeProperty); }
            set { SetValue(AllowColumnResizeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column background.
        /// </summary>
        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets what begins editing of the column cells.
        /// </summary>
        public BeginEditTriggerMode BeginEditTriggerMode
        {
            get { return (BeginEditTriggerMode)GetValue(BeginEditTriggerModeProperty); }
            set { SetValue(BeginEditTriggerModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the binding of the cell content. When not set, a binding is created from
        /// BindingMemberPath the first time a cell of the column is created.
        /// </summary>
        public Binding Binding { get; set; }

        /// <summary>
        /// Gets or sets the path of the item member shown in the column.
        /// </summary>
        public string BindingMemberPath
        {
            get { return (string)GetValue(BindingMemberPathProperty); }
            set { SetValue(BindingMemberPathProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the items can be grouped by this column.
        /// </summary>
        public bool CanGroupBy
        {
            get { return (bool)GetValue(CanGroupByProperty); }
            set { SetValue(CanGroupByProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template of the cell content.
        /// </summary>
        public DataTemplate CellContentTemplate
        {
            get { return (DataTemplate)GetValue(CellContentTemplateProperty); }
            set { SetValue(CellContentTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template used while a cell is edited.
        /// </summary>
        public ControlTemplate CellEditTemplate
        {
            get { return (ControlTemplate)GetValue(CellEditTemplateProperty); }
            set { SetValue(CellEditTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the cell editor.
        /// </summary>
        public Style CellEditorStyle
        {
            get { return (Style)GetValue(CellEditorStyleProperty); }
            set { SetValue(CellEditorStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the cell foreground.
        /// </summary>
        public Brush CellForeground
        {
            get { return (Brush)GetValue(CellForegroundProperty); }
            set { SetValue(CellForegroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the horizontal alignment of the cell content.
        /// </summary>
        public HorizontalAlignment CellHorizontalContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(CellHorizontalContentAlignmentProperty); }
            set { SetValue(CellHorizontalContentAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the cells of the column can be edited.
        /// </summary>
        public bool CellIsEditable
        {
            get { return (bool)GetValue(CellIsEditableProperty); }
            set { SetValue(CellIsEditableProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the cells of the column can be selected.
        /// </summary>
        public bool CellIsSelectable
        {
            get { return (bool)GetValue(CellIsSelectableProperty); }
            set { SetValue(CellIsSelectableProperty, value); }
        }

        /// <summary>
        /// Gets or sets the cell padding.
        /// </summary>
        public Thickness CellPadding
        {
            get { return (Thickness)GetValue(CellPaddingProperty); }
            set { SetValue(CellPaddingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the cell style.
        /// </summary>
        public Style CellStyle
        {
            get { return (Style)GetValue(CellStyleProperty); }
            set { SetValue(CellStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the vertical alignment of the cell content.
        /// </summary>
        public VerticalAlignment CellVerticalContentAlignment
        {
            get { return (VerticalAlignment)GetValue(CellVerticalContentAlignmentProperty); }
            set { SetValue(CellVerticalContentAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the filter applied to the column values.
        /// </summary>
        public Predicate<object> ColumnFilter
        {
            get { return (Predicate<object>)GetValue(ColumnFilterProperty); }
            set { SetValue(ColumnFilterProperty, value); }
        }

        /// <summary>
        /// Gets or sets the display position of the column among the columns of its collection;
        /// -1 puts the column at the end.
        /// </summary>
        public int ColumnIndex
        {
            get { return (int)GetValue(ColumnIndexProperty); }
            set { SetValue(ColumnIndexProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column sort.
        /// </summary>
        public ColumnSort ColumnSort
        {
            get { return (ColumnSort)GetValue(ColumnSortProperty); }
            set { SetValue(ColumnSortProperty, value); }
        }

        /// <summary>
        /// Gets or sets the items of the column header context menu.
        /// </summary>
        public ColumnHeaderContextMenuOptions ContextMenuOptions
        {
            get { return (ColumnHeaderContextMenuOptions)GetValue(ContextMenuOptionsProperty); }
            set { SetValue(ContextMenuOptionsProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether a double-click on the header grid line sizes the column to its
        /// content.
        /// </summary>
        public bool DoubleClickHeaderGridlineSizesToContent
        {
            get { return (bool)GetValue(DoubleClickHeaderGridlineSizesToContentProperty); }
            set { SetValue(DoubleClickHeaderGridlineSizesToContentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the settings of the cell editor.
        /// </summary>
        public EditorSettings EditorSettings
        {
            get { return (EditorSettings)GetValue(EditorSettingsProperty); }
            set { SetValue(EditorSettingsProperty, value); }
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
        /// Gets or sets the visibility of the vertical grid line. The value is set with
        /// SetCurrentValue so a binding on the property is kept.
        /// </summary>
        public Visibility GridLineVisibility
        {
            get { return (Visibility)GetValue(GridLineVisibilityProperty); }
            set { SetCurrentValue(GridLineVisibilityProperty, value); }
        }

        /// <summary>
        /// Gets or sets the grid line width.
        /// </summary>
        public double GridLineWidth
        {
            get { return (double)GetValue(GridLineWidthProperty); }
            set { SetValue(GridLineWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the group by level; 0 means the items are not grouped by this column.
        /// </summary>
        public int GroupByLevel
        {
            get { return (int)GetValue(GroupByLevelProperty); }
            set { SetValue(GroupByLevelProperty, value); }
        }

        /// <summary>
        /// Gets whether the width was set by the user through resizing, which keeps a starred
        /// column out of the star distribution.
        /// </summary>
        public bool HasUserSetPixelWidth { get; internal set; }

        /// <summary>
        /// Gets or sets the column header.
        /// </summary>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets the header background.
        /// </summary>
        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the header border thickness.
        /// </summary>
        public Thickness HeaderBorderThickness
        {
            get { return (Thickness)GetValue(HeaderBorderThicknessProperty); }
            set { SetValue(HeaderBorderThicknessProperty, value); }
        }

        /// <summary>
        /// Gets or sets what a click on the header does.
        /// </summary>
        public ColumnHeaderClickBehavior HeaderClickBehavior
        {
            get { return (ColumnHeaderClickBehavior)GetValue(HeaderClickBehaviorProperty); }
            set { SetValue(HeaderClickBehaviorProperty, value); }
        }

        /// <summary>
        /// Gets or sets when the header raises its click.
        /// </summary>
        public ClickMode HeaderClickMode
        {
            get { return (ClickMode)GetValue(HeaderClickModeProperty); }
            set { SetValue(HeaderClickModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the header template.
        /// </summary>
        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetValue(HeaderTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the header template selector.
        /// </summary>
        public DataTemplateSelector HeaderTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(HeaderTemplateSelectorProperty); }
            set { SetValue(HeaderTemplateSelectorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the horizontal alignment of the header content.
        /// </summary>
        public HorizontalAlignment HorizontalContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
            set { SetValue(HorizontalContentAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets the position of the column in the displayed order of its collection, fixed columns
        /// included, or -1 when the column is not in a collection.
        /// </summary>
        public int IndexInParent
        {
            get
            {
                ColumnDefinitionCollection parent = ParentCollection;
                return parent == null ? -1 : parent.InternalColumns.IndexOf(this);
            }
        }

        /// <summary>
        /// Gets whether the column is sized to its content: the widest header and cell registered
        /// since the last reset give its width.
        /// </summary>
        public bool IsAutoSizing
        {
            get { return _IsAutoSizing; }
        }

        /// <summary>
        /// Gets whether a cell of the column is selected.
        /// </summary>
        public bool IsCellSelectedWithin
        {
            get { return (bool)GetValue(IsCellSelectedWithinProperty); }
        }

        /// <summary>
        /// Gets or sets whether the column is out of view and its cells are not realized.
        /// </summary>
        public bool IsColumnVirtualized
        {
            get { return (bool)GetValue(IsColumnVirtualizedProperty); }
            set { SetValue(IsColumnVirtualizedProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the column is locked in place and cannot be moved.
        /// </summary>
        public bool IsLocked
        {
            get { return (bool)GetValue(IsLockedProperty); }
            set { SetValue(IsLockedProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the column can be selected.
        /// </summary>
        public bool IsSelectable
        {
            get { return (bool)GetValue(IsSelectableProperty); }
            set { SetValue(IsSelectableProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the column is selected.
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the header padding.
        /// </summary>
        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        /// <summary>
        /// Gets the collection the column belongs to.
        /// </summary>
        public ColumnDefinitionCollection ParentCollection
        {
            get { return Parent as ColumnDefinitionCollection; }
        }

        /// <summary>
        /// Gets or sets the side the column is pinned to.
        /// </summary>
        public ColumnPin Pin
        {
            get { return (ColumnPin)GetValue(PinProperty); }
            set { SetValue(PinProperty, value); }
        }

        /// <summary>
        /// Gets the command that pins the column to the ColumnPin given as the parameter.
        /// </summary>
        public ICommand PinCommand
        {
            get
            {
                if (_PinCommand == null)
                    _PinCommand = new RelayCommand(p => Pin = (ColumnPin)p, p => p is ColumnPin && (ColumnPin)p != Pin);
                return _PinCommand;
            }
        }

        /// <summary>
        /// Gets the width of the column in pixels: the Width for pixel widths, the share of the
        /// available width for star widths (NaN until computed), and the content width for Auto.
        /// </summary>
        public double PixelWidth
        {
            get { return (double)GetValue(PixelWidthProperty); }
            private set { SetValue(PixelWidthPropertyKey, value); }
        }

        /// <summary>
        /// Gets or sets whether the column header is shown.
        /// </summary>
        public bool ShowHeader
        {
            get { return (bool)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets the sort priority of the column; 1 sorts first and 0 means not sorted.
        /// </summary>
        public int SortPriorityLevel
        {
            get { return (int)GetValue(SortPriorityLevelProperty); }
            set { SetValue(SortPriorityLevelProperty, value); }
        }

        /// <summary>
        /// Gets or sets the format string of the cell content.
        /// </summary>
        public string StringFormat
        {
            get { return (string)GetValue(StringFormatProperty); }
            set { SetValue(StringFormatProperty, value); }
        }

        /// <summary>
        /// Gets or sets the vertical alignment of the header content.
        /// </summary>
        public VerticalAlignment VerticalContentAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalContentAlignmentProperty); }
            set { SetValue(VerticalContentAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column visibility.
        /// </summary>
        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column width: pixels, star or Auto.
        /// </summary>
        public GridLength Width
        {
            get { return (GridLength)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the items of the rows that have a selected cell in this column.
        /// </summary>
        internal ICollection<object> SelectedCellRowItems
        {
            get { return _SelectedCellRowItems; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sizes the column to the width of its header and realized cells.
        /// </summary>
        public void SetSizeToFitContent()
        {
            // A starred or pixel column keeps the fitted width as a user set width, so the star
            // distribution leaves it alone.
            HasUserSetPixelWidth = !Width.IsAuto;
            _IsAutoSizing = true;
            ResetAutoSizing(true);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Creates the binding from BindingMemberPath when none is set, and the editor settings
        /// from the EditorSettings attribute of the bound property or from its type.
        /// </summary>
        internal void EnsureEditorSettingsAndBinding(Type itemType, object dataContext)
        {
            if (Binding != null && EditorSettings != null)
                return;

            string path = GetPropertyNameForSortDescription();
            PropertyDescriptor property = string.IsNullOrEmpty(path) ? null : FindProperty(itemType, dataContext, path);

            if (Binding == null && !string.IsNullOrEmpty(BindingMemberPath))
            {
                // The cell pushes edits to the source itself, so updates are explicit; a read-only
                // or unknown property gets a one-way binding.
                Binding = new Binding(BindingMemberPath)
                {
                    Mode = property != null && !property.IsReadOnly ? BindingMode.TwoWay : BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                    ValidatesOnDataErrors = true,
                    ValidatesOnExceptions = true,
                    NotifyOnValidationError = true
                };
            }

            if (EditorSettings == null && property != null)
                EditorSettings = property.Attributes.OfType<EditorSettings>().FirstOrDefault() ?? EditorSettingsFactory.GetSettings(property.PropertyType);
            if (EditorSettings != null && EditorSettings.PropertyType == null && property != null)
                EditorSettings.PropertyType = property.PropertyType;
        }

        /// <summary>
        /// Gets the name of the item property the column sorts and groups by.
        /// </summary>
        internal string GetPropertyNameForSortDescription()
        {
            string path = BindingMemberPath;
            if (string.IsNullOrEmpty(path) && Binding != null && Binding.Path != null)
                path = Binding.Path.Path;
            return path;
        }

        /// <summary>
        /// Registers the desired width of the header (isCell false) or of a cell while the column
        /// sizes to its content; the widest one registered gives the pixel width.
        /// </summary>
        internal void RegisterWidthForAutoSize(double width, bool isCell)
        {
            if (!_IsAutoSizing || double.IsNaN(width) || double.IsInfinity(width))
                return;

            if (isCell)
            {
                if (width <= _AutoSizeCellWidth)
                    return;
                _AutoSizeCellWidth = width;
            }
            else
            {
                if (width <= _AutoSizeHeaderWidth)
                    return;
                _AutoSizeHeaderWidth = width;
            }

            double newWidth = Math.Max(_AutoSizeHeaderWidth, _AutoSizeCellWidth);
            if (newWidth != PixelWidth)
                PixelWidth = newWidth;
        }

        /// <summary>
        /// Forgets the cell widths registered so far, and the header width too when resetHeader is
        /// true, so the column is sized again to its content on the next layout pass.
        /// </summary>
        internal void ResetAutoSizing(bool resetHeader)
        {
            if (!_IsAutoSizing)
                return;

            _AutoSizeCellWidth = 0;
            if (resetHeader)
                _AutoSizeHeaderWidth = 0;

            // The width change makes the headers and cells measure again and register their widths.
            PixelWidth = _AutoSizeHeaderWidth;
        }

        /// <summary>
        /// Sets the width given to a starred column by its share of the available width.
        /// </summary>
        internal void SetStarredPixelWidth(double width)
        {
            _IsAutoSizing = false;
            PixelWidth = width;
        }

        /// <summary>
        /// Sets the width the user resized the column to.
        /// </summary>
        internal void UserSetPixelWidth(double width)
        {
            _IsAutoSizing = false;
            HasUserSetPixelWidth = true;
            PixelWidth = width;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Raises PropertyChanged for every property change.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            DependencyPropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, e);
        }

        #endregion

        #region Private Methods

        private void HandleWidthChanged()
        {
            GridLength width = Width;
            HasUserSetPixelWidth = false;
            _AutoSizeHeaderWidth = 0;
            _AutoSizeCellWidth = 0;
            _IsAutoSizing = width.IsAuto;

            if (width.IsAbsolute)
                PixelWidth = width.Value;
            else if (width.IsAuto)
                PixelWidth = 0;
            else
                PixelWidth = double.NaN;
        }

        /// <summary>
        /// Finds the property at a dotted path, starting from the properties of the data context
        /// or, without one, of the item type.
        /// </summary>
        private static PropertyDescriptor FindProperty(Type itemType, object dataContext, string path)
        {
            PropertyDescriptorCollection properties = null;
            if (dataContext != null)
                properties = TypeDescriptor.GetProperties(dataContext);
            if ((properties == null || properties.Count == 0) && itemType != null)
                properties = TypeDescriptor.GetProperties(itemType);

            PropertyDescriptor property = null;
            foreach (string name in path.Split('.'))
            {
                if (properties == null)
                    return null;
                property = properties.Find(name, false);
                if (property == null)
                    return null;
                properties = TypeDescriptor.GetProperties(property.PropertyType);
            }
            return property;
        }

        #endregion
    }
}
