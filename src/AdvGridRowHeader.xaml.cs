/*
 * Row header for one AdvGrid row: it finds its owning row, sizes itself to the grid's shared row
 * header width, turns mouse clicks into row selection, and resizes the row or the header column
 * when a Thumb in its template is dragged. Its visual states come from the row: the selection
 * state and its matching foreground resource, keyboard focus within the row, and hover
 * highlighting. Row must be assigned, or found as a visual parent in OnApplyTemplate, before
 * measure and the mouse handlers run, because they use it without checking for null.
 */
using DevComponents.WPF.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Unselected")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "CellSelectedInactive")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "SelectedInactive")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Selected")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Highlighted")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Normal")]
    [TemplateVisualState(GroupName = "FocusStates", Name = "RowFocused")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Disabled")]
    [DesignTimeVisible(false)]
    [TemplateVisualState(GroupName = "FocusStates", Name = "RowUnfocused")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "CellSelectedWithin")]
    public class AdvGridRowHeader : ContentControl
    {
        #region Static Constructor
        static AdvGridRowHeader()
        {
            // Each change of IsHighlighted moves the header to the Highlighted or NotHighlighted
            // visual state, with transitions.
            IsHighlightedProperty = DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(AdvGridRowHeader), new PropertyMetadata(false, delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
            {
                VisualStateManager.GoToState(((FrameworkElement)s), (bool)e.NewValue ? "Highlighted" : "NotHighlighted", true);
            }));

            // The default style key is this type, so the theme style keyed by AdvGridRowHeader is
            // applied.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvGridRowHeader), new FrameworkPropertyMetadata(typeof(AdvGridRowHeader)));
        }
        #endregion

        #region Internal Properties
        internal AdvGridRow Row { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Creates new instance of the class.
        /// </summary>
        public AdvGridRowHeader()
        {
            // AddHandler catches DragDelta as it bubbles up from any Thumb inside the template, so
            // the resize grips need no handlers of their own.
            this.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(this.HandleThumbDragDelta));
        }
        #endregion

        #region Protected Overrides
        protected override Size MeasureOverride(Size constraint)
        {
            Size constraintSize = base.MeasureOverride(constraint);
            // When the content is wider than the grid's RowHeaderWidth and auto sizing is on, the
            // width goes to the grid and the measured width is kept; in every other case the width
            // is forced to RowHeaderWidth. For example, with content 60 wide and RowHeaderWidth
            // 40, the result is 60 with auto sizing on and 40 with it off; content 30 wide gives
            // 40.
            if (!(constraintSize.Width <= Row.ParentGrid.RowHeaderWidth) && Row.ParentGrid.AutoSetRowHeaderWidth)
                Row.ParentGrid.RegisterRowHeaderWidth(constraintSize.Width);
            else
                constraintSize.Width = Row.ParentGrid.RowHeaderWidth;
            return constraintSize;
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Row may already have been assigned; otherwise it is found by walking up the visual
            // tree, and without a row the header skips the rest of its setup.
            if (Row == null)
            {
                Row = this.GetVisualParent<AdvGridRow>();
                if (Row == null)
                    return;
            }

            // MinWidth follows the grid's header corner through a one-way binding, but only when
            // MinWidth has no value of its own.
            if (DependencyExtensions.IsUnsetValue(FrameworkElement.MinWidthProperty, this, true))
            {
                if (Row.ParentGrid.HeaderCorner != null)
                    this.Bind(FrameworkElement.MinWidthProperty, Row.ParentGrid.HeaderCorner, "MinWidth", BindingMode.OneWay);
            }

            // The handler is removed before it is added, so a template applied more than once
            // leaves only one subscription.
            Row.IsKeyboardFocusWithinChanged -= this.HandleRowKeyboardFocusWithinChanged;
            Row.IsKeyboardFocusWithinChanged += this.HandleRowKeyboardFocusWithinChanged;

            // The new template starts in the row's current selection state.
            this.GoToSelectionState(Row.SelectionState);
        }
        protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            // ClickMode decides whether selection happens on press or on release, and
            // MouseSelectMode leaves out the other button: with Left, a right click never selects.
            if (Row.ClickMode == ClickMode.Press && Row.ParentTable.MouseSelectMode != MouseSelectMode.Left)
                ProcessClick(e);
        }
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (Row.ClickMode == ClickMode.Press && Row.ParentTable.MouseSelectMode != MouseSelectMode.Right)
                ProcessClick(e);
        }
        protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (Row.ClickMode == ClickMode.Release && Row.ParentTable.MouseSelectMode != MouseSelectMode.Left)
                ProcessClick(e);
        }
        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (Row.ClickMode == ClickMode.Release && Row.ParentTable.MouseSelectMode != MouseSelectMode.Right)
                ProcessClick(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var selectionUnit = ((AdvGrid)Row.ParentTable).SelectionUnit;
            // The header highlights only when the selection unit allows header or row selection
            // and no button is held; while a button is down, it shows MouseDown without a
            // highlight.
            IsHighlighted = (selectionUnit == AdvGridSelectionUnit.CellOrRowHeader || selectionUnit == AdvGridSelectionUnit.Row) && e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released;
            var s = e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released ? "MouseOver" : "MouseDown";
            VisualStateManager.GoToState(this, s, true);
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            this.IsHighlighted = false;
            // Leaving the header with the left button held extends the selection, but only for
            // header or row selection units, Extended mode, no edit in progress and a table that
            // is not a drag source, so dragging across headers selects a range of rows.
            bool extend = e.LeftButton == MouseButtonState.Pressed && (Row.ParentGrid.SelectionUnit == AdvGridSelectionUnit.CellOrRowHeader || Row.ParentGrid.SelectionUnit == AdvGridSelectionUnit.Row) && Row.ParentTable.SelectionMode == System.Windows.Controls.SelectionMode.Extended && !Row.ParentTable.IsEditingWithin && !DragDrop.GetIsDragSource(Row.ParentTable);
            if (extend)
                Row.ExtendSelection(e, this);
            else
                VisualStateManager.GoToState(this, "Normal", true);
        }
        #endregion

        #region Internal Methods
        internal void GoToSelectionState(AdvRowControl.RowSelectionState state)
        {
            // When the grid does not highlight the header of a row holding selected cells, the two
            // cell-selected-within states are shown as Unselected.
            if (Row != null && !Row.ParentGrid.HighlightSelectedCellRowHeader)
            {
                if (state == AdvRowControl.RowSelectionState.CellSelectedWithin || state == AdvRowControl.RowSelectionState.CellSelectedWithinInactive)
                    state = AdvRowControl.RowSelectionState.Unselected;
            }
            // The state name is the enum member's name, so the template's state names must match
            // RowSelectionState members.
            VisualStateManager.GoToState(this, state.ToString(), true);
            this.UpdateForeground(state);
        }
        #endregion

        #region Private Methods
        private void ProcessClick(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the CellOrRowHeader selection unit selects by clicking the header; the click
            // counts as handled when DoSelectByClick returns true, and the row takes focus
            // afterwards.
            if (((AdvGrid)Row.ParentTable).SelectionUnit != AdvGridSelectionUnit.CellOrRowHeader)
                return;
            e.Handled = Row.DoSelectByClick();
            Row.Focus();
        }

        private void HandleRowKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // RowFocused requires both keyboard focus inside the row and the row's item being the
            // table's active item.
            if (Row.IsKeyboardFocusWithin && Row.Item == Row.ParentTable.ActiveItem)
                VisualStateManager.GoToState(this, "RowFocused", true);
            else
                VisualStateManager.GoToState(this, "RowUnfocused", true);
        }

        private void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            Thumb thumb = (Thumb)e.OriginalSource;
            // A horizontally stretched thumb changes the row height and a vertically stretched one
            // changes the header width. Height is clamped to MinHeight: ActualHeight 20, a change
            // of -15 and MinHeight 10 give 10.
            if (e.VerticalChange != 0 && thumb.HorizontalAlignment == System.Windows.HorizontalAlignment.Stretch)
            {
                Row.UserSetHeight(Math.Max(this.MinHeight, this.ActualHeight + e.VerticalChange));
            }
            else if (e.HorizontalChange != 0 && thumb.VerticalAlignment == System.Windows.VerticalAlignment.Stretch)
            {
                AdvGrid g = (AdvGrid)Row.ParentTable;
                // Auto sizing is turned off so that MeasureOverride stops widening the header past
                // the width the user dragged; for example 40 plus a change of 5 gives 45, but
                // never less than MinWidth.
                g.AutoSetRowHeaderWidth = false;
                g.RowHeaderWidth = Math.Max(this.MinWidth, g.RowHeaderWidth + e.HorizontalChange);
            }
        }

        private void UpdateForeground(AdvRowControl.RowSelectionState selectionState)
        {
            // The foreground is cleared first, so states with no case here, such as Unselected,
            // fall back to the style's foreground.
            this.ClearValue(Control.ForegroundProperty);
            switch (selectionState)
            {
                case AdvRowControl.RowSelectionState.Selected:
                case AdvRowControl.RowSelectionState.AllColumnsSelected:
                    this.SetResourceReference(Control.ForegroundProperty, AdvGridRow.RowSelectedHeaderForegroundKey);
                    break;
                case AdvRowControl.RowSelectionState.CellSelectedWithin:
                    this.SetResourceReference(Control.ForegroundProperty, AdvGridRow.CellSelectedHeaderForegroundKey);
                    break;
                case AdvRowControl.RowSelectionState.SelectedInactive:
                case AdvRowControl.RowSelectionState.CellSelectedWithinInactive:
                case AdvRowControl.RowSelectionState.AllColumnsSelectedInactive:
                    this.SetResourceReference(Control.ForegroundProperty, AdvGridRow.SelectedInactiveForegroundKey);
                    break;
            }
        }
        #endregion

        #region Dependency Properties
        public static readonly DependencyProperty IsHighlightedProperty;
        public bool IsHighlighted
        {
            get { return (bool)GetValue(IsHighlightedProperty); }
            // SetCurrentValue changes the value without replacing a binding or style setter on the
            // property.
            set { this.SetCurrentValue(IsHighlightedProperty, value); }
        }
        #endregion

    }
}
