using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a <see cref="AdvGrid"/> data row.
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvGridRow : AdvRowControl
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the AdvGridRow class.
        /// </summary>
        public AdvGridRow()
            : base()
        {
            this.CommandBindings.Add(new CommandBinding(ShowDetailsCommand, HandleShowDetailsCommandExecuted, HandleShowDetailsCommandCanExecute));
            // The adorner and the group offset both depend on the visual tree and layout position,
            // so they are set up only once the row is loaded.
            this.Loaded += (a, b) =>
            {
                SetupRootLineAdorner(IsDetailsSectionOpen);
                EnsureOffsetForGroupPadding();
            };
            this.Unloaded += (a, b) =>
            {
                SetupRootLineAdorner(false);
            };
        }
        #endregion

        #region Static constructor
        static AdvGridRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvGridRow), new FrameworkPropertyMetadata(typeof(AdvGridRow)));
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the control that defines the visual appearance of the row header element.
        /// </summary>
        /// <value>The header control that is nested in the AdvGridRow at run time.</value>
        public AdvGridRowHeader HeaderControl { get; private set; }

        /// <summary>
        /// Gets the <see cref="AdvGrid"/> that owns this row.
        /// </summary>
        /// <value>The parent AdvGrid that owns this instance of the AdvGridRow.</value>
        public AdvGrid ParentGrid
        {
            get { return ParentTable as AdvGrid; }
        }

        /// <summary>
        /// Gets the presenter for the <see cref="AdvGrid.RowDetailsTemplate"/>.
        /// </summary>
        public ContentPresenter DetailsPresenter { get; private set; }

        /// <summary>
        /// Gets instance of root line adorner. Value is null if there is no root line active.
        /// </summary>
        protected internal IRootLineAdorner RootLineAdorner { get; protected set; }
        #endregion

        #region IsDetailsSectionOpenChanged Routed Event

        /// <summary>
        /// Identifies the <see cref="IsDetailsSectionOpenChanged"/> routed event.
        /// </summary>
        public static readonly RoutedEvent IsDetailsSectionOpenChangedEvent = EventManager.RegisterRoutedEvent(
            "IsDetailsSectionOpenChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvGridRow));

        /// <summary>
        /// Occurs when the value of the <see cref="IsDetailsSectionOpen">IsDetailsSectionOpen</see> property has changed.
        /// </summary>
        public event RoutedEventHandler IsDetailsSectionOpenChanged
        {
            add { AddHandler(IsDetailsSectionOpenChangedEvent, value); }
            remove { RemoveHandler(IsDetailsSectionOpenChangedEvent, value); }
        }

        #endregion

        #region DetailsTemplate property

        /// <summary>
        /// Identifies the <see cref="DetailsTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DetailsTemplateProperty =
            DependencyProperty.Register("DetailsTemplate", typeof(DataTemplate), typeof(AdvGridRow), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets data template used to display additional information for each row. When associated with AdvGrid, the RowDetailsTemplate
        /// will be used to populate this property.
        /// </summary>
        public DataTemplate DetailsTemplate
        {
            get { return (DataTemplate)GetValue(DetailsTemplateProperty); }
            set { SetCurrentValue(DetailsTemplateProperty, value); }
        }
        #endregion

        #region DetailsToggleButtonStyle Property

        /// <summary>
        /// Identifies the <see cref="DetailsToggleButtonStyle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DetailsToggleButtonStyleProperty =
            DependencyProperty.Register("DetailsToggleButtonStyle", typeof(Style), typeof(AdvGridRow), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the style associated with row details toggle button.
        /// </summary>
        public Style DetailsToggleButtonStyle
        {
            get { return (Style)GetValue(DetailsToggleButtonStyleProperty); }
            set { SetCurrentValue(DetailsToggleButtonStyleProperty, value); }
        }
        #endregion

        #region HeaderBackground Property
        /// <summary>
        /// Identifies the <see cref="HeaderBackground"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty =
            DependencyProperty.Register("HeaderBackground", typeof(Brush), typeof(AdvGridRow), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets background style of the row header.
        /// </summary>
        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetCurrentValue(HeaderBackgroundProperty, value); }
        }
        #endregion

        #region Header Property

        /// <summary>
        /// Identifies the <see cref="Header"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(AdvGridRow), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the content of the row header.
        /// </summary>
        /// <value>
        /// An object indicating the content of the header. The default is null.
        /// </value>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetCurrentValue(HeaderProperty, value); }
        }

        #endregion

        #region HeaderTemplate Property

        /// <summary>
        /// Identifies the <see cref="HeaderTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(AdvGridRow), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the data template that is used to display the row header.
        /// </summary>
        /// <value>
        /// The template that is used to display the content in the header control.
        /// The default is null.
        /// </value>
        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetCurrentValue(HeaderTemplateProperty, value); }
        }

        #endregion

        #region HeaderPadding Property

        /// <summary>
        /// Identifies the <see cref="HeaderPadding"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderPaddingProperty = DependencyProperty.Register("HeaderPadding", typeof(Thickness), typeof(AdvGridRow));

        /// <summary>
        /// Gets or sets the padding inside row header border. The row header is bound to this value
        /// when it doesn't set its own padding.
        /// </summary>
        public Thickness HeaderPadding
        {
            get { return (Thickness)GetValue(HeaderPaddingProperty); }
            set { SetCurrentValue(HeaderPaddingProperty, value); }
        }

        #endregion

        #region IsDetailsSectionOpen Property

        /// <summary>
        /// Identifies the <see cref="IsDetailsSectionOpen"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDetailsSectionOpenProperty =
            DependencyProperty.Register("IsDetailsSectionOpen", typeof(bool), typeof(AdvGridRow),
                new UIPropertyMetadata(false, (s, e) => ((AdvGridRow)s).HandleIsDetailsSectionOpenChanged((bool)e.NewValue), (s, v) =>
                    ((bool)v && ((AdvGridRow)s).DetailsTemplate == null ? false : v)));

        /// <summary>
        /// Gets or sets whether the details section is currently open. Default value is false.
        /// </summary>
        public bool IsDetailsSectionOpen
        {
            get { return (bool)GetValue(IsDetailsSectionOpenProperty); }
            set { SetCurrentValue(IsDetailsSectionOpenProperty, value); }
        }
        #endregion

        #region RowNumber Property

        private static readonly DependencyPropertyKey _RowNumberPropertyKey = DependencyProperty.RegisterReadOnly("RowNumber", typeof(int), typeof(AdvGridRow), new UIPropertyMetadata(-1));
        /// <summary>
        /// Identifies the <see cref="RowNumber"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty RowNumberProperty = _RowNumberPropertyKey.DependencyProperty;

        /// <summary>
        /// Gets the row number for the row. It is populated automatically from the item's index
        /// with AdvGrid.FirstRowNumber taken into account.
        /// </summary>
        public int RowNumber
        {
            get { return (int)GetValue(RowNumberProperty); }
            internal set { SetValue(_RowNumberPropertyKey, value); }
        }

        #endregion

        #region LockHeight Property

        /// <summary>
        /// Identifies the <see cref="LockHeight"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty LockHeightProperty =
            DependencyProperty.Register("LockHeight", typeof(bool), typeof(AdvGridRow), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether the vertical size of the row is locked. Default value is false.
        /// </summary>
        public bool LockHeight
        {
            get { return (bool)GetValue(LockHeightProperty); }
            set { SetCurrentValue(LockHeightProperty, value); }
        }

        #endregion

        #region IsGroupingHorizontalOffsetChanged Internal Property

        internal static readonly DependencyProperty IsGroupingHorizontalOffsetProperty =
            DependencyProperty.Register("IsGroupingHorizontalOffset", typeof(double), typeof(AdvGridRow),
            new UIPropertyMetadata(0.0, (s, e) => ((AdvGridRow)s).HandleIsGroupingHorizontalOffsetChanged((double)e.NewValue)));
        internal double IsGroupingHorizontalOffset
        {
            get { return (double)GetValue(IsGroupingHorizontalOffsetProperty); }
            private set { SetCurrentValue(IsGroupingHorizontalOffsetProperty, value); }
        }

        private void HandleIsGroupingHorizontalOffsetChanged(double offset)
        {
            var mainGrid = GetTemplateChild("MainGrid") as FrameworkElement;
            if (mainGrid == null)
            {
                // Custom templates may not have a part named MainGrid. In that case the first
                // FrameworkElement descendant receives the offset instead.
                mainGrid = this.GetFirstDescendent<FrameworkElement>();
            }
            if (mainGrid != null)
            {
                mainGrid.Margin = new Thickness(offset, 0, 0, 0);
            }
        }

        #endregion 

        #region Styles

        /// <summary>
        /// Returns key to reference the style for the new item placeholder on the grid. To customize this look overwrite 
        /// the resource with the new item placeholder template by referencing this key from the referring resource dictionary.
        /// </summary>
        public static readonly ComponentResourceKey NewItemPlaceholderStyleKey = new ComponentResourceKey(typeof(AdvGridRow), "NewItemPlaceholderStyleKey");

        /// <summary>
        /// Returns key to reference default HeaderTemplate for New Item placeholder.
        /// </summary>
        public static readonly ComponentResourceKey NewItemPlaceholderHeaderTemplateKey = new ComponentResourceKey(typeof(AdvGridRow), "NewItemPlaceholderHeaderTemplateKey");

        /// <summary>
        /// Returns key to reference default HeaderTemplate for cells with the dirty content.
        /// </summary>
        public static readonly ComponentResourceKey IsDirtyHeaderTemplateKey = new ComponentResourceKey(typeof(AdvGridRow), "IsDirtyHeaderTemplateKey");

        /// <summary>
        /// Returns key to reference the pen used to draw the row details root line.
        /// </summary>
        public static readonly ComponentResourceKey DetailsRootLinePenKey = new ComponentResourceKey(typeof(AdvGridRow), "DetailsRootLinePenKey");

        /// <summary>
        /// Returns key to reference the template for row details when current row encounterd an error.
        /// </summary>
        public static readonly ComponentResourceKey RowErrorTemplateKey = new ComponentResourceKey(typeof(AdvGridRow), "RowErrorTemplateKey");

        /// <summary>
        /// Returns key to reference string that is displayed to the user when data is being loaded for the row when <see cref="AdvGrid.ShowLoadingMessageForAsynchronousData"/> is true.
        /// </summary>
        public static readonly ComponentResourceKey DataLoadingMessageStringKey = new ComponentResourceKey(typeof(AdvGridRow), "DataLoadingMessageStringKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default padding for RowHeader objects that are inside AdvGridRow.
        /// </summary>
        public static readonly ComponentResourceKey HeaderPaddingKey = new ComponentResourceKey(typeof(AdvGridRow), "HeaderPaddingKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default background brush for RowHeader objects that are inside AdvGridRow.
        /// </summary>
        public static readonly ComponentResourceKey HeaderBackgroundKey = new ComponentResourceKey(typeof(AdvGridRow), "HeaderBackgroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default foreground brush for RowHeader objects that are inside AdvGridRow.
        /// </summary>
        public static readonly ComponentResourceKey HeaderForegroundKey = new ComponentResourceKey(typeof(AdvGridRow), "HeaderForegroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default border brush for RowHeader objects that are inside AdvGridRow.
        /// </summary>
        public static readonly ComponentResourceKey HeaderBorderBrushKey = new ComponentResourceKey(typeof(AdvGridRow), "HeaderBorderBrushKey");

        /// <summary>
        /// Returns key to reference style for the RowHeader visible when row is selected.
        /// </summary>
        public static readonly ComponentResourceKey HeaderSelectedGlyphStyleKey = new ComponentResourceKey(typeof(AdvGridRow), "HeaderSelectedGlyphStyleKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default foreground brush for RowHeader objects that are inside AdvGridRow when row is selected.
        /// </summary>
        public static readonly ComponentResourceKey RowSelectedHeaderForegroundKey = new ComponentResourceKey(typeof(AdvGridRow), "RowSelectedHeaderForegroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default background brush for RowHeader objects that are inside AdvGridRow when row is selected.
        /// </summary>
        public static readonly ComponentResourceKey RowSelectedHeaderBackgroundKey = new ComponentResourceKey(typeof(AdvGridRow), "RowSelectedHeaderBackgroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default border brush for RowHeader objects that are inside AdvGridRow when row is selected.
        /// </summary>
        public static readonly ComponentResourceKey RowSelectedHeaderBorderBrushKey = new ComponentResourceKey(typeof(AdvGridRow), "RowSelectedHeaderBorderBrushKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default foreground brush for RowHeader objects that are inside AdvGridRow when cell inside row is selected.
        /// </summary>
        public static readonly ComponentResourceKey CellSelectedHeaderForegroundKey = new ComponentResourceKey(typeof(AdvGridRow), "CellSelectedHeaderForegroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default background brush for RowHeader objects that are inside AdvGridRow when cell inside row is selected.
        /// </summary>
        public static readonly ComponentResourceKey CellSelectedHeaderBackgroundKey = new ComponentResourceKey(typeof(AdvGridRow), "CellSelectedHeaderBackgroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default border brush for RowHeader objects that are inside AdvGridRow when cell inside row is selected.
        /// </summary>
        public static readonly ComponentResourceKey CellSelectedHeaderBorderBrushKey = new ComponentResourceKey(typeof(AdvGridRow), "CellSelectedHeaderBorderBrushKey");

        /// <summary>
        /// Returns the color used to paint the background of the selected row.
        /// </summary>
        public static readonly ComponentResourceKey SelectedBackgroundKey =
            new ComponentResourceKey(typeof(AdvGridRow), "SelectedBackgroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default foreground brush for RowHeader objects that are inside AdvGridRow when the row is highlighted.
        /// </summary>
        public static readonly ComponentResourceKey HighlightHeaderForegroundKey = new ComponentResourceKey(typeof(AdvGridRow), "HighlightHeaderForegroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default background brush for RowHeader objects that are inside AdvGridRow when the row is highlighted.
        /// </summary>
        public static readonly ComponentResourceKey HighlightHeaderBackgroundKey = new ComponentResourceKey(typeof(AdvGridRow), "HighlightHeaderBackgroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain default border brush for RowHeader objects that are inside AdvGridRow when the row is highlighted.
        /// </summary>
        public static readonly ComponentResourceKey HighlightHeaderBorderBrushKey = new ComponentResourceKey(typeof(AdvGridRow), "HighlightHeaderBorderBrushKey");

        /// <summary>
        /// Returns the color used to paint the background of the highlighted row.
        /// </summary>
        public static readonly ComponentResourceKey HighlightBackgroundKey =
            new ComponentResourceKey(typeof(AdvGridRow), "HighlightBackgroundKey");

        /// <summary>
        /// Returns the color used to paint the text of a selected row.
        /// </summary>
        public static readonly ComponentResourceKey SelectedForegroundKey =
            new ComponentResourceKey(typeof(AdvGridRow), "SelectedForegroundKey");

        /// <summary>
        /// Returns the color used to paint the text of a highlighted row.
        /// </summary>
        public static readonly ComponentResourceKey HighlightForegroundKey =
            new ComponentResourceKey(typeof(AdvGridRow), "HighlightForegroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain the brush for the text forground color on a selected inactive row.
        /// </summary>
        public static readonly ComponentResourceKey SelectedInactiveForegroundKey = new ComponentResourceKey(typeof(AdvGridRow), "SelectedInactiveForegroundKey");


        /// <summary>
        /// Returns the color used to paint the background of a selected inactive row.
        /// </summary>
        public static readonly ComponentResourceKey SelectedInactiveBackgroundKey =
            new ComponentResourceKey(typeof(AdvGridRow), "SelectedInactiveBackgroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain the background brush used for row headers that are inside AdvGridRow when selected and inactive.
        /// </summary>
        public static readonly ComponentResourceKey SelectedInactiveHeaderBackgroundKey = new ComponentResourceKey(typeof(AdvGridRow), "SelectedInactiveHeaderBackgroundKey");

        /// <summary>
        /// Gets a resource key that can be used to obtain the border brush used for row headers that are inside AdvGridRow when selected and inactive.
        /// </summary>
        public static readonly ComponentResourceKey SelectedInactiveHeaderBorderBrushKey = new ComponentResourceKey(typeof(AdvGridRow), "SelectedInactiveHeaderBorderBrushKey");

        /// <summary>
        /// Returns command that is triggered by using the ShowDetails button in row header area.
        /// </summary>
        public static readonly RoutedCommand ShowDetailsCommand = new RoutedCommand("ShowDetails", typeof(AdvGridRow));

        #endregion      

        #region Event handling

        protected internal override bool IsSelectableInternal
        {
            get
            {
                // Rows take part in selection only when the grid selects whole rows. In cell
                // selection mode the cells are selected instead.
                return ParentGrid.SelectionUnit == AdvGridSelectionUnit.Row;
            }
        }

        protected override void GoToSelectionState(AdvRowControl.RowSelectionState state)
        {
            base.GoToSelectionState(state);
            if (HeaderControl != null)
                HeaderControl.GoToSelectionState(state);
        }

        protected override void OnSelected()
        {
            base.OnSelected();

            // In ShowWhenRowSelected mode, selection alone drives the details section. It opens on
            // select, if there is a template, and closes on unselect.
            if (DetailsTemplate != null && ParentGrid.RowDetailsShowMode == AdvGridRowDetailsShowMode.ShowWhenRowSelected)
            {
                IsDetailsSectionOpen = true;
            }
        }

        protected override void OnUnselected()
        {
            base.OnUnselected();

            if (IsDetailsSectionOpen && ParentGrid.RowDetailsShowMode == AdvGridRowDetailsShowMode.ShowWhenRowSelected)
            {
                IsDetailsSectionOpen = false;
            }
        }

        protected virtual void OnIsDetailsSectionOpenChanged()
        {
            RoutedEventArgs args = new RoutedEventArgs(IsDetailsSectionOpenChangedEvent, this);
            RaiseEvent(args);
        }

        protected virtual IRootLineAdorner CreateDetailsRootLineAdorner()
        {
            return new RowDetailsRootLineAdorner(this);
        }

        void HandoffEditDataForNewItem()
        {
            // The cell is read from this row's focused column before the active row is looked up,
            // since the active row is expected to be the placeholder that was just being edited.
            AdvCellControl previousCell = GetCell(CellDefinitions.FocusedColumn);
            AdvGridRow newItemRow = (AdvGridRow)ParentTable.GetActiveRow();
            // The hand-off only applies when the active row is still the new-item placeholder.
            // Otherwise the state has changed since the call was queued.
            if (newItemRow == null || newItemRow.IsNewItemPlaceholderRow == false)
            {
                return;
            }
            var newItemCell = newItemRow.GetCell(CellDefinitions.FocusedColumn);
            if (newItemCell != null && previousCell != null)
            {
                // Selection moves from the placeholder cell to the matching cell of the real row,
                // so only one of them stays selected.
                previousCell.IsSelected = newItemCell.IsSelected;
                newItemCell.IsSelected = false;
                if (newItemCell.IsDirty)
                {
                    bool wasInEditMode = newItemCell.IsEditing;
                    // The editor text is saved before CancelEdit clears it. It is then used to
                    // reopen editing on the new row with the same partially typed text.
                    string currentEditString = newItemCell.Editor.ContentString as string;
                    previousCell.Content = newItemCell.Content;
                    previousCell.Editor.Content = newItemCell.Editor.Content;
                    newItemCell.CancelEdit();
                    if (wasInEditMode)
                        previousCell.BeginEdit(currentEditString);
                }
                ParentGrid.BringIntoView(newItemRow);
            }
            // With by-row editing, the new row stays open as a dirty, editing item. EditItem is
            // called only when the collection is not already editing an item.
            if (IsByRowEditingEnabled)
            {
                IsDirty = IsEditing = true;
                if (ItemOwner.Items.IsEditingItem == false)
                    ItemOwner.Items.EditItem(Item);
            }
            else if (previousCell != null && previousCell.IsEditing)
            {
                ItemOwner.Items.EditItem(Item);
                if (!previousCell.IsKeyboardFocusWithin)
                    previousCell.Focus();
            }
            else
            {
                // With no edit in progress, the new item is committed at once, along with any item
                // edit still open.
                ItemOwner.Items.CommitNew();
                if (ItemOwner.Items.IsEditingItem)
                    ItemOwner.Items.CommitEdit();
            }
        }

        private void EnsureOffsetForGroupPadding()
        {
            if (ParentTable.IsGrouping)
            {
                FrameworkElement relativeTo = ParentGrid.HeaderCorner;
                if (relativeTo == null)
                {
                    relativeTo = ParentGrid.ScrollViewer;
                    if (relativeTo == null)
                    {
                        relativeTo = ParentGrid;
                    }
                }
                // The offset is minus the row's X position relative to the header corner, the
                // scroll viewer, or the grid itself, in that order of preference. For example, a
                // row indented 40 by group padding gets -40, which shifts the main grid back into
                // line with the column headers.
                IsGroupingHorizontalOffset = -(this.TranslatePoint(new Point(0, 0), relativeTo).X);
            }
            else
            {
                // Without grouping there is no indentation, so the offset is reset to zero to
                // remove any margin left from earlier grouping.
                IsGroupingHorizontalOffset = 0;
            }
        }
        #endregion

        #region Internal implementation
        private void HandleShowDetailsCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (DetailsTemplate != null)
            {
                IsDetailsSectionOpen = !IsDetailsSectionOpen;
            }
        }

        private void HandleShowDetailsCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled whenever there is a details template, so it can toggle the
            // details both open and closed.
            e.CanExecute = DetailsTemplate != null;
        }

        private void HandleIsDetailsSectionOpenChanged(bool newIsDetailsSectionOpen)
        {
            SetupRootLineAdorner(newIsDetailsSectionOpen);
            OnIsDetailsSectionOpenChanged();
        }

        internal void SetupRootLineAdorner(bool isDetailsSectionOpen)
        {
            // The root line is only drawn for a loaded row that has open details in toggle-button
            // mode with ShowRowDetailsRootLine on. In every other case an existing adorner is
            // detached, which also happens on Unloaded.
            if (isDetailsSectionOpen && IsLoaded && ParentGrid.RowDetailsShowMode == AdvGridRowDetailsShowMode.ShowWithToggleButton && ParentGrid.ShowRowDetailsRootLine)
            {
                // An existing adorner is refreshed rather than recreated, so at most one adorner
                // is attached to a row at a time.
                if (   RootLineAdorner == null)
                {
                    RootLineAdorner = CreateDetailsRootLineAdorner();
                }
                else
                {
                    RootLineAdorner.Refresh();
                }
            }
            else
            {
                if (RootLineAdorner != null)
                {
                    RootLineAdorner.Detatch();
                    RootLineAdorner = null;
                }
            }
        }
        #endregion

        #region Base class overrides       
        /// <summary>
        /// Name of the cell that displays the data loading message.
        /// </summary>
        private const string _DataLoadingMessageElementName = "DataLoadingMessageCell";

        /// <summary>
        /// Returns size of the row.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // The header is remeasured when its width no longer matches the grid's RowHeaderWidth.
            // Otherwise a header that is already valid would keep its old width after the grid
            // setting changes.
            if (HeaderControl != null && HeaderControl.IsMeasureValid && HeaderControl.ActualWidth != ParentGrid.RowHeaderWidth)
            {
                HeaderControl.InvalidateMeasure();
            }
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// Invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate. 
        /// In simplest terms, this means the method is called just before a UI element displays in an application.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            DetailsPresenter = GetTemplateChild("DetailsPresenter") as ContentPresenter;
            HeaderControl = this.GetTemplateChild("RowHeader") as AdvGridRowHeader;
            if (HeaderControl != null)
            {
                HeaderControl.Row = this;

                // The row's HeaderBackground and HeaderPadding are bound only when the header has
                // no value of its own, so values set on the header itself win.
                if (DependencyExtensions.IsUnsetValue(Control.BackgroundProperty, HeaderControl, true))
                {
                    HeaderControl.Bind(Control.BackgroundProperty, this, "HeaderBackground");
                }
                if (DependencyExtensions.IsUnsetValue(Control.PaddingProperty, HeaderControl, true))
                {
                    HeaderControl.Bind(Control.PaddingProperty, this, "HeaderPadding");
                }
            }
        }

        /// <summary>
        /// Shows the data loading message in place of the row's cells while data is being loaded.
        /// </summary>
        protected override void OnDataLoading()
        {
            base.OnDataLoading();
            if (!ParentGrid.ShowLoadingMessageForAsynchronousData)
                return;

            var mainGrid = GetTemplateChild("MainGrid") as Grid;
            if (mainGrid == null)
                return;

            AdvGridCell cell = new AdvGridCell
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Name = _DataLoadingMessageElementName,
                Content = TryFindResource(DataLoadingMessageStringKey)
            };
            // The loading cell spans five columns of MainGrid, the full template width, so the
            // message can be centred across the row.
            Grid.SetColumnSpan(cell, 5);
            mainGrid.Children.Add(cell);

            // Use the Visibility property to hide child elements
            if (CellPanel != null)
                CellPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Removes the data loading message and shows the row's cells again once data has been loaded.
        /// </summary>
        protected override void OnDataLoaded()
        {
            base.OnDataLoaded();
            if (!ParentGrid.ShowLoadingMessageForAsynchronousData)
                return;

            var mainGrid = GetTemplateChild("MainGrid") as Grid;
            if (mainGrid == null)
                return;

            // The loading cell is found by its name, so it is removed only if OnDataLoading
            // actually added it. Nothing happens when the template has no MainGrid.
            AdvGridCell dataLoadingCell = mainGrid.Children.OfType<AdvGridCell>().FirstOrDefault(c => c.Name == _DataLoadingMessageElementName);
            if (dataLoadingCell != null)
                mainGrid.Children.Remove(dataLoadingCell);

            if (CellPanel != null)
                CellPanel.Visibility = Visibility.Visible;
        }

        protected internal override AdvCellControl CreateCell(ColumnDefinition column)
        {
            return new AdvGridCell();
        }

        protected internal override void Disconnect(bool isConnecting)
        {
            // Repeated disconnects do nothing. The flag is cleared before the values, so code
            // reacting to their change already sees the row as disconnected.
            if (!IsConnected)
            {
                return;
            }

            IsConnected = false;

            this.ClearValue(_RowNumberPropertyKey);
            // Clearing IsDetailsSectionOpen raises its change callback. That detaches any root
            // line adorner before the container is reused for another item.
            this.ClearValue(IsDetailsSectionOpenProperty);
            // Height is cleared because a reused container must not keep a height measured for the
            // previous item.
            this.ClearValue(FrameworkElement.HeightProperty);
            OnDisconnecting();
            base.Disconnect(isConnecting);

        }

        protected internal override void Connect(AdvTabularControl parentTable, object item)
        {
            if (IsConnected)
            {
                // A row being reused for another item is disconnected first. This clears the row
                // number, details state and height left over from the previous item before the new
                // one is applied.
                Disconnect(true);
            }

            IsConnecting = true;
            // Inherited grid properties only need loading on the first connect, or when the style
            // is replaced below. Later reconnects to the same grid keep the values they already
            // have.
            var wasGridNull = ParentTable == null;
            bool loadParentProperties = wasGridNull;
            ParentTable = parentTable;

            // The template must be applied before styling and ConnectCells, because HeaderControl,
            // DetailsPresenter and the cell panel all come from template parts.
            if (!_IsTemplateApplied)
            {
                ApplyTemplate();
            }

            Style itemContainerStyle = null;

            // The new-item placeholder uses its own style and header template when those resources
            // are found. Setting itemContainerStyle here also skips the grid's normal container
            // style below.
            if (IsNewItemPlaceholderRow)
            {
                itemContainerStyle = TryFindResource(NewItemPlaceholderStyleKey) as Style;
                if (itemContainerStyle != null)
                    Style = itemContainerStyle;

                DataTemplate headerTemplate = TryFindResource(NewItemPlaceholderHeaderTemplateKey) as DataTemplate;
                if (headerTemplate != null)
                    HeaderTemplate = headerTemplate;
            }

            if (itemContainerStyle == null)
            {
                itemContainerStyle = parentTable.ItemContainerStyle;
                var styleSelector = parentTable.ItemContainerStyleSelector;
                if (styleSelector != null)
                {
                    // A style selector takes precedence over ItemContainerStyle, even when it
                    // returns null.
                    itemContainerStyle = styleSelector.SelectStyle(this.Item, this);
                }
                if (this.Style != itemContainerStyle)
                {
                    // On reuse, the style set by the previous connect is cleared first. Without
                    // this the unset check below would treat it as a local value and the new style
                    // would never be applied.
                    if (!wasGridNull)
                    {
                        this.ClearValue(FrameworkElement.StyleProperty);
                    }
                    // A style the user assigned locally is kept. Only an unset style is replaced
                    // with the container style.
                    if (DependencyExtensions.IsUnsetValue(FrameworkElement.StyleProperty, this, true))
                    {
                        // Inherited values were loaded under the old style, so they are cleared
                        // before switching and reloaded afterwards through loadParentProperties.
                        if (!wasGridNull)
                            ClearInheritedProperties();
                        this.SetValue(FrameworkElement.StyleProperty, itemContainerStyle);
                        loadParentProperties = true;
                    }
                }
            }

            base.Connect(parentTable, item);
            // The base Connect may mark the row connected. The flags are reset here so cell
            // connection and the rest of this method still run in the connecting state.
            // IsConnected becomes true only at the very end.
            IsConnected = false;
            IsConnecting = true;
            ConnectCells();

            // Use the Visibility property to hide child elements but the container will report the correct size
            if (IsDataLoading && CellPanel != null && ParentGrid.ShowLoadingMessageForAsynchronousData)
            {
                CellPanel.Visibility = Visibility.Hidden;
            }

            if (loadParentProperties)
                this.EnsureInheritedProperties(parentTable);

            // Row numbers start at FirstRowNumber rather than zero, so with FirstRowNumber 1 the
            // item at index 4 shows 5. An item not found in Items gives IndexOf -1, so the number
            // becomes FirstRowNumber - 1.
            RowNumber = ParentGrid.Items.IndexOf(item) + ParentGrid.FirstRowNumber;
            if (item == parentTable.Items.CurrentAddItem)
            {
                // The hand-off is queued at ContextIdle, so it runs only after this connect pass
                // and pending layout have finished. By then the new-item placeholder row and its
                // cells exist and can be read.
                this.Dispatcher.BeginInvoke(new Action(HandoffEditDataForNewItem), DispatcherPriority.ContextIdle);
            }

            if (ParentGrid.RowDetailsShowMode == AdvGridRowDetailsShowMode.ShowAll)
                IsDetailsSectionOpen = true;
            OnConnecting();
            IsConnected = true;
            IsConnecting = false;
        }

        protected override void EnsureInheritedProperties(AdvTabularControl parentTable)
        {
            // DetailsTemplate follows the grid's RowDetailsTemplate unless the row has its own
            // value.
            EnsureInheritedProperty(DetailsTemplateProperty, parentTable, "RowDetailsTemplate");

            base.EnsureInheritedProperties(parentTable);
        }

        protected override void ClearInheritedProperties()
        {
            this.ClearValue(DetailsTemplateProperty);

            base.ClearInheritedProperties();
        }

        #endregion
    }
}
