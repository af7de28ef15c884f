namespace DevComponents.WPF.Controls
{
  using System;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls.Primitives;

  /// <summary>
  /// Represents a corner cell control in row and column header of the AdvGrid control.
  /// </summary>
  [System.ComponentModel.DesignTimeVisible(false)]
  public class AdvGridHeaderCorner : ToggleButton
  {
    #region static constructor

    static AdvGridHeaderCorner()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvGridHeaderCorner), new FrameworkPropertyMetadata(typeof(AdvGridHeaderCorner)));
    }
    #endregion

    public AdvGridHeaderCorner()
    {
      // Listens for the bubbling DragDelta of any Thumb inside the template, so a thumb part acts
      // as the resize grip for the row header column.
      this.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(HandleThumbDragDelta));
    }

    internal AdvGrid Grid { get; set; }

    #region properties

    /// <summary>
    /// Returns true when is checked because all inner grid cells are selected
    /// </summary>
    public bool AllSelected { get; private set; }

    #endregion

    #region CanClick

    /// <summary>
    /// CanClick Dependency Property
    /// </summary>
    public static readonly DependencyProperty CanClickProperty =
        DependencyProperty.Register("CanClick", typeof(bool), typeof(AdvGridHeaderCorner),
                new UIPropertyMetadata(false));

    /// <summary>
    /// Gets or sets whether this option is enabled or not.
    /// </summary>
    public bool CanClick
    {
      get { return (bool)GetValue(CanClickProperty); }
      set { SetCurrentValue(CanClickProperty, value); }
    }
    #endregion

    #region methods

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // A grid assigned beforehand is kept; otherwise the nearest AdvGrid ancestor is looked up
      // once the visual tree exists.
      if (Grid==null)
        Grid = this.GetVisualParent<AdvGrid>(null, true);
    }

    private void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
    {
      if (e.HorizontalChange == 0)
        return;

      // Once the user drags, automatic row header sizing is turned off so it does not override the
      // manual width.
      if (Grid != null)
        Grid.AutoSetRowHeaderWidth = false;

      // Clamped to MinWidth. For example, ActualWidth 40, a change of -30 and MinWidth 20 give a
      // width of 20, not 10.
      this.Width = Math.Max(this.MinWidth, this.ActualWidth + e.HorizontalChange);
    }

    /// <summary>
    /// Called when IsChecked becomes true.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnChecked(RoutedEventArgs e)
    {
      base.OnChecked(e);
      // Selection is skipped when the event was handled, no grid is known, the grid uses custom
      // corner behavior, or there are no column definitions. AllSelected then stays false.
      if (e.Handled || Grid == null || Grid.HeaderCornerClickBehavior == AdvGridHeaderCornerClickBehavior.Custom || Grid.ColumnDefinitions == null)
        return;

      Grid.SelectAll();
      AllSelected = true;
      // Subscribed after SelectAll so the selection change raised by SelectAll itself does not
      // immediately uncheck the corner.
      Grid.SelectionChanged += HandleGridSelectionChanged;
    }

    /// <summary>
    /// Called when IsChecked becomes false.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnUnchecked(RoutedEventArgs e)
    {
      // Clears only a selection this control created. Unchecking caused by some other selection
      // change arrives with AllSelected already false, so the user's new selection is kept.
      if(AllSelected)
        Grid.ClearSelection();
      base.OnUnchecked(e);
    }
    #endregion

    #region EventHandlers
    private void HandleGridSelectionChanged(object sender, RoutedEventArgs e)
    {
      // One-shot handler: it unsubscribes and then unchecks, so any later selection change
      // releases the select-all state.
      Grid.SelectionChanged -= HandleGridSelectionChanged;
      AllSelected = false;
      this.IsChecked = false;
    }
    #endregion
  }
}
