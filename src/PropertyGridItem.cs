using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The row container of the property grid: shows a property's name and its editor, and hosts the rows
    /// of its sub properties when expanded.
    /// </summary>
    [TemplatePart(Name = "PART_Header", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_Indent", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_Editor", Type = typeof(PropertyGridEditor))]
    [TemplatePart(Name = "PART_InRowEditControlHost", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_ColumnSplitter", Type = typeof(Thumb))]
    [DesignTimeVisible(false)]
    public class PropertyGridItem : HeaderedItemsControl
    {
        #region Static
        /// <summary>
        /// The width by which each sub property level indents the name.
        /// </summary>
        private const double IndentPerLevel = 10;

        public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent(
            "Selected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PropertyGridItem));

        public static readonly RoutedEvent UnselectedEvent = EventManager.RegisterRoutedEvent(
            "Unselected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PropertyGridItem));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(PropertyGridItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (s, e) => ((PropertyGridItem)s).HandleIsSelectedChanged((bool)e.NewValue)));

        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
            "IsExpanded", typeof(bool), typeof(PropertyGridItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (s, e) => ((PropertyGridItem)s).HandleIsExpandedChanged((bool)e.NewValue)));

        /// <summary>
        /// Inherited, so a value set on the PropertyGrid reaches every row.
        /// </summary>
        public static readonly DependencyProperty ShowAdvancedPropertiesButtonProperty = DependencyProperty.Register(
            "ShowAdvancedPropertiesButton", typeof(bool), typeof(PropertyGridItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        static PropertyGridItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGridItem), new FrameworkPropertyMetadata(typeof(PropertyGridItem)));
        }
        #endregion

        #region Private Fields
        private Thumb _ColumnSplitter;
        #endregion

        #region Events
        public event RoutedEventHandler Selected
        {
            add { AddHandler(SelectedEvent, value); }
            remove { RemoveHandler(SelectedEvent, value); }
        }

        public event RoutedEventHandler Unselected
        {
            add { AddHandler(UnselectedEvent, value); }
            remove { RemoveHandler(UnselectedEvent, value); }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets whether the row is selected. The setter uses SetCurrentValue, so the default style's
        /// two-way binding to PropertyGridProperty.IsSelected stays in force.
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetCurrentValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the rows of the sub properties are shown.
        /// </summary>
        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        public bool ShowAdvancedPropertiesButton
        {
            get { return (bool)GetValue(ShowAdvancedPropertiesButtonProperty); }
            set { SetValue(ShowAdvancedPropertiesButtonProperty, value); }
        }

        /// <summary>
        /// Gets the property shown by the row.
        /// </summary>
        public PropertyGridProperty Property
        {
            get { return DataContext as PropertyGridProperty; }
        }

        public PropertyGrid ParentPropertyGrid { get; internal set; }

        /// <summary>
        /// Gets the editor of the row, found in its template.
        /// </summary>
        public PropertyGridEditor Editor { get; private set; }

        /// <summary>
        /// Gets the element which shows the property name.
        /// </summary>
        public FrameworkElement HeaderPresenter { get; private set; }

        /// <summary>
        /// Gets the host of the editor's in-row content, below the row.
        /// </summary>
        public ContentControl InRowEditControlHost { get; private set; }
        #endregion

        #region Public Methods
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (ParentPropertyGrid == null)
                ParentPropertyGrid = this.GetVisualParent<PropertyGrid>();

            HeaderPresenter = GetTemplateChild("PART_Header") as FrameworkElement;
            InRowEditControlHost = GetTemplateChild("PART_InRowEditControlHost") as ContentControl;
            Editor = GetTemplateChild("PART_Editor") as PropertyGridEditor ?? this.GetFirstDescendent<PropertyGridEditor>();

            var indent = GetTemplateChild("PART_Indent") as FrameworkElement;
            if (indent != null && Property != null)
                indent.Width = Property.Level * IndentPerLevel;

            if (_ColumnSplitter != null)
                _ColumnSplitter.DragDelta -= HandleColumnSplitterDragDelta;
            _ColumnSplitter = GetTemplateChild("PART_ColumnSplitter") as Thumb;
            if (_ColumnSplitter != null)
                _ColumnSplitter.DragDelta += HandleColumnSplitterDragDelta;

            // The editor gets the style its descriptor stands for before its own template is applied.
            if (Editor != null && Property != null && Property.EditorDescriptor.EditorStyleKey != null)
                Editor.SetResourceReference(StyleProperty, Property.EditorDescriptor.EditorStyleKey);

            // The grid gives its item context menu only to the row realised when the selection changed, so a
            // row created later for the selected property (the initial selection, or rows rebuilt by a filter
            // or sort) takes the menu here.
            if (IsSelected && HeaderPresenter != null && HeaderPresenter.ContextMenu == null && ParentPropertyGrid != null &&
                ParentPropertyGrid.SelectedProperty == Property)
                HeaderPresenter.ContextMenu = ParentPropertyGrid.PropertyItemContextMenu;
        }

        /// <summary>
        /// Finds the row of a sub property among the realized rows below this one.
        /// </summary>
        public PropertyGridItem FindContainer(PropertyGridProperty property)
        {
            var container = ItemContainerGenerator.ContainerFromItem(property) as PropertyGridItem;
            if (container != null)
                return container;
            for (int i = 0; i < Items.Count; i++)
            {
                var child = ItemContainerGenerator.ContainerFromIndex(i) as PropertyGridItem;
                if (child != null)
                {
                    container = child.FindContainer(property);
                    if (container != null)
                        return container;
                }
            }
            return null;
        }

        /// <summary>
        /// Selects and focuses the next visible row, or the first focusable element of its editor.
        /// </summary>
        public void FocusNext(bool intoEditor)
        {
            List<PropertyGridItem> rows = GetVisibleRows();
            int index = rows.IndexOf(this);
            if (index >= 0 && index < rows.Count - 1)
                rows[index + 1].FocusRow(intoEditor);
        }

        /// <summary>
        /// Selects and focuses the previous visible row, or the first focusable element of its editor.
        /// </summary>
        public void FocusPrevious(bool intoEditor)
        {
            List<PropertyGridItem> rows = GetVisibleRows();
            int index = rows.IndexOf(this);
            if (index > 0)
                rows[index - 1].FocusRow(intoEditor);
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Gets the width the name needs, including indentation; the widest of the expanded sub property rows
        /// counts too.
        /// </summary>
        internal double GetNameColumnDesiredWidth()
        {
            double width = 0;
            if (HeaderPresenter != null)
            {
                HeaderPresenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width = HeaderPresenter.DesiredSize.Width;
                HeaderPresenter.InvalidateMeasure();
            }
            if (IsExpanded)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    var child = ItemContainerGenerator.ContainerFromIndex(i) as PropertyGridItem;
                    if (child != null)
                        width = Math.Max(width, child.GetNameColumnDesiredWidth());
                }
            }
            return width;
        }
        #endregion

        #region Protected Overrides
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is PropertyGridItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new PropertyGridItem();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var container = element as PropertyGridItem;
            if (container != null)
                container.ParentPropertyGrid = ParentPropertyGrid;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled)
                return;
            // Handled here, so the rows this one is nested in don't take the click too.
            e.Handled = true;
            IsSelected = true;
            Focus();
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            if (e.OriginalSource == this)
                IsSelected = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || e.OriginalSource != this)
                return;
            switch (e.Key)
            {
                case Key.Down:
                    FocusNext(false);
                    e.Handled = true;
                    break;
                case Key.Up:
                    FocusPrevious(false);
                    e.Handled = true;
                    break;
                case Key.Right:
                    IsExpanded = true;
                    e.Handled = true;
                    break;
                case Key.Left:
                    IsExpanded = false;
                    e.Handled = true;
                    break;
            }
        }
        #endregion

        #region Private Methods
        private void HandleIsSelectedChanged(bool isSelected)
        {
            RaiseEvent(new RoutedEventArgs(isSelected ? SelectedEvent : UnselectedEvent, this));
        }

        private void HandleIsExpandedChanged(bool isExpanded)
        {
            // The sub properties are loaded only when the row is expanded for the first time.
            if (isExpanded && BindingOperations.GetBindingExpression(this, ItemsSourceProperty) == null)
                SetBinding(ItemsSourceProperty, new Binding("SubProperties"));
        }

        private void HandleColumnSplitterDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (ParentPropertyGrid != null)
                ParentPropertyGrid.AdjustFirstColumnWidth(e.HorizontalChange);
        }

        private void FocusRow(bool intoEditor)
        {
            IsSelected = true;
            BringIntoView();
            if (intoEditor && Editor != null)
            {
                var target = Editor.GetFirstDescendent<UIElement>(element => element.Focusable && element.IsVisible && element.IsEnabled);
                if (target != null && target.Focus())
                    return;
            }
            Focus();
        }

        /// <summary>
        /// The realized rows of the grid in display order, sub property rows included, that are visible.
        /// </summary>
        private List<PropertyGridItem> GetVisibleRows()
        {
            var rows = new List<PropertyGridItem>();
            if (ParentPropertyGrid != null)
            {
                foreach (PropertyGridItem row in ParentPropertyGrid.GetPropertyGridItems())
                    AddVisibleRows(row, rows);
            }
            return rows;
        }

        private static void AddVisibleRows(PropertyGridItem row, List<PropertyGridItem> rows)
        {
            if (!row.IsVisible)
                return;
            rows.Add(row);
            if (!row.IsExpanded)
                return;
            for (int i = 0; i < row.Items.Count; i++)
            {
                var child = row.ItemContainerGenerator.ContainerFromIndex(i) as PropertyGridItem;
                if (child != null)
                    AddVisibleRows(child, rows);
            }
        }
        #endregion
    }
}
