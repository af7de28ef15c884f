using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// AdvRowControl represents a control that is the highest level of user interaction with the
	/// rows and columns in a DataGrid.
	/// </summary>
	[DesignTimeVisible(false), TemplateVisualState(GroupName = "SelectionStates", Name = "Unselected"), TemplateVisualState(GroupName = "SelectionStates", Name = "Selected"), TemplateVisualState(GroupName = "SelectionStates", Name = "CellSelectedWithin"), TemplateVisualState(GroupName = "SelectionStates", Name = "CellSelectedInactive"), TemplateVisualState(GroupName = "SelectionStates", Name = "SelectedInactive"), TemplateVisualState(GroupName = "HighlightedStates", Name = "NotHighlighted"), TemplateVisualState(GroupName = "HighlightedStates", Name = "IsHighlighted")]
	public class AdvRowControl : Control
	{
		static AdvRowControl()
		{
			// Both mouse class handlers are registered with handledEventsToo, so clicks that a
			// cell or editor already handled still reach the row. HandleClick then consults
			// SelectOnHandledMouseEvent.
			EventManager.RegisterClassHandler(typeof(AdvRowControl), UIElement.MouseDownEvent, new MouseButtonEventHandler(HandleMouseDown), true);
			EventManager.RegisterClassHandler(typeof(AdvRowControl), UIElement.MouseUpEvent, new MouseButtonEventHandler(HandleMouseUp), true);
			EventManager.RegisterClassHandler(typeof(AdvRowControl), EditingContentControl.DialogWindowOpeningEvent, new RoutedEventHandler(HandleEditorDialogWindowOpening));
			EventManager.RegisterClassHandler(typeof(AdvRowControl), AdvCellControl.EditCommittedEvent, new RoutedEventHandler(HandleCellEditCommitted));
			EventManager.RegisterClassHandler(typeof(AdvRowControl), AdvCellControl.IsDirtyChangedEvent, new RoutedEventHandler(HandleCellIsDirtyChanged));
			EventManager.RegisterClassHandler(typeof(AdvRowControl), AdvCellControl.SelectedEvent, new RoutedEventHandler(HandleCellSelected));
			EventManager.RegisterClassHandler(typeof(AdvRowControl), AdvCellControl.UnselectedEvent, new RoutedEventHandler(HandleCellUnselected));
			EventManager.RegisterClassHandler(typeof(AdvRowControl), AdvCellControl.IsEditingChangedEvent, new RoutedEventHandler(HandleCellIsEditingChanged));
			EventManager.RegisterClassHandler(typeof(AdvRowControl), Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(HandleValidationErrorEvent));
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="AdvRowControl"/> class.
		/// </summary>
		public AdvRowControl()
		{
			IsEnabledChanged += (sender, e) => VisualStateManager.GoToState(this, IsEnabled ? "Normal" : "Disabled", true);
		}

		/// <summary>
		/// Identifies the <see cref="Unselected"/> routed event.
		/// </summary>
		public static readonly RoutedEvent UnselectedEvent =
			EventManager.RegisterRoutedEvent("Unselected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs when the row is unselected.
		/// </summary>
		public event RoutedEventHandler Unselected
		{
			add { AddHandler(UnselectedEvent, value); }
			remove { RemoveHandler(UnselectedEvent, value); }
		}

		/// <summary>
		/// Identifies the <see cref="Selected"/> routed event.
		/// </summary>
		public static readonly RoutedEvent SelectedEvent =
			EventManager.RegisterRoutedEvent("Selected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs when the row is selected.
		/// </summary>
		public event RoutedEventHandler Selected
		{
			add { AddHandler(SelectedEvent, value); }
			remove { RemoveHandler(SelectedEvent, value); }
		}

		/// <summary>
		/// Identifies the <see cref="BeforeSelected"/> routed event.
		/// </summary>
		public static readonly RoutedEvent BeforeSelectedEvent =
			EventManager.RegisterRoutedEvent("BeforeSelected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs before the row is selected.  This event is Handleable, if the event
		/// is handled then the selection is canceled.
		/// </summary>
		public event RoutedEventHandler BeforeSelected
		{
			add { AddHandler(BeforeSelectedEvent, value); }
			remove { RemoveHandler(BeforeSelectedEvent, value); }
		}

		/// <summary>
		/// Identifies the <see cref="IsCellSelectedWithinChanged"/> routed event.
		/// </summary>
		public static readonly RoutedEvent IsCellSelectedWithinChangedEvent =
			EventManager.RegisterRoutedEvent("IsCellSelectedWithinChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs when the IsCellSelectedWithin property has changed.
		/// </summary>
		public event RoutedEventHandler IsCellSelectedWithinChanged
		{
			add { AddHandler(IsCellSelectedWithinChangedEvent, value); }
			remove { RemoveHandler(IsCellSelectedWithinChangedEvent, value); }
		}

		/// <summary>
		/// Identifies the <see cref="PinChanged"/> routed event.
		/// </summary>
		public static readonly RoutedEvent PinChangedEvent =
			EventManager.RegisterRoutedEvent("PinChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs when the row's Pin property has changed.
		/// </summary>
		public event RoutedEventHandler PinChanged
		{
			add { AddHandler(PinChangedEvent, value); }
			remove { RemoveHandler(PinChangedEvent, value); }
		}

		/// <summary>
		/// Identifies the <see cref="Connecting"/> routed event.
		/// </summary>
		public static readonly RoutedEvent ConnectingEvent =
			EventManager.RegisterRoutedEvent("Connecting", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs when the row is connected to end user interface element. 
		/// </summary>
		public event RoutedEventHandler Connecting
		{
			add { AddHandler(ConnectingEvent, value); }
			remove { RemoveHandler(ConnectingEvent, value); }
		}

		/// <summary>
		/// Identifies the <see cref="Disconnecting"/> routed event.
		/// </summary>
		public static readonly RoutedEvent DisconnectingEvent =
			EventManager.RegisterRoutedEvent("Disconnecting", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs when the row is disconnected from event user interface element. 
		/// </summary>
		public event RoutedEventHandler Disconnecting
		{
			add { AddHandler(DisconnectingEvent, value); }
			remove { RemoveHandler(DisconnectingEvent, value); }
		}

		/// <summary>
		/// Identifies the <see cref="IsDirtyChanged"/> routed event.
		/// </summary>
		public static readonly RoutedEvent IsDirtyChangedEvent =
			EventManager.RegisterRoutedEvent("IsDirtyChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));
		/// <summary>
		/// Occurs when the IsDirty property has changed.
		/// </summary>
		public event RoutedEventHandler IsDirtyChanged
		{
			add { AddHandler(IsDirtyChangedEvent, value); }
			remove { RemoveHandler(IsDirtyChangedEvent, value); }
		}

		internal static readonly RoutedEvent UserSetHeightEvent =
			EventManager.RegisterRoutedEvent("UserSetHeight", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvRowControl));

		#region Properties

		/// <summary>
		/// Gets or sets the <see cref="ColumnDefinitionCollection"/> assosiated with the rows cells.
		/// </summary>
		public ColumnDefinitionCollection CellDefinitions
		{
			get { return _CellDefinitions; }
			set
			{
				if (value == _CellDefinitions)
					return;

				if (_CellDefinitions != null)
					_CellDefinitions.SelectedColumnsChanged -= HandleCellDefinitionsSelectedColumnsChanged;

				_CellDefinitions = value;

				if (_CellDefinitions != null)
					_CellDefinitions.SelectedColumnsChanged += HandleCellDefinitionsSelectedColumnsChanged;
			}
		}

		/// <summary>
		/// Gets the <see cref="ColumnsPresenter"/> containing the rows cells.
		/// </summary>
		public virtual ColumnsPresenter CellsColumnsPresenter
		{
			get { return ParentTable == null ? null : ParentTable.ColumnsPresenter; }
		}

		/// <summary>
		/// Gets the rows item.
		/// </summary>
		public object Item { get; internal set; }

		/// <summary>
		/// Gets if this row has cells.
		/// </summary>
		public bool HasCells
		{
			get { return CellDefinitions != null && CellDefinitions.Count > 0; }
		}

		/// <summary>
		/// Gets the enumeration of this rows cells.
		/// </summary>
		public IEnumerable<AdvCellControl> Cells
		{
			get
			{
				// A temporarily connected row has no template-generated panel, so it builds its
				// own panel as a logical child. This lets column size calculations see real cells.
				if (IsConnectedTemporarily && CellPanel == null)
				{
					CellDefinitions = GetEffectiveCellDefinitions();
					if (CellDefinitions != null && CellDefinitions.Count > 0)
					{
						CellPanel = new AdvCellPanel();
						AddLogicalChild(CellPanel);
						CellPanel.Connect(CellDefinitions);
					}
				}

				if (CellPanel != null)
					return CellPanel.Children.OfType<AdvCellControl>();

				return Enumerable.Empty<AdvCellControl>();
			}
		}

		/// <summary>
		/// Gets if the row has a cell that is editing.
		/// </summary>
		public bool IsCellEditingWithin
		{
			get
			{
				return HasCells && Cells.Any(cell => cell.IsEditing);
			}
		}

		/// <summary>
		/// Gets the <see cref="AdvTabularControl"/>
		/// </summary>
		public AdvTabularControl ParentTable { get; internal set; }

		/// <summary>
		/// Gets the <see cref="AdvCellPanel"/> containing the cells.
		/// </summary>
		protected AdvCellPanel CellPanel { get; set; }

		/// <summary>
		/// Gets if this row is connected to a DataGrid and fully participating.
		/// </summary>
		public bool IsConnected { get; protected set; }

		/// <summary>
		/// Gets if this row is connecting to a DataGrid.
		/// </summary>
		protected bool IsConnecting { get; set; }

		/// <summary>
		/// Gets if this row is connected temporarily for ColumnCalculation.
		/// </summary>
		protected internal bool IsConnectedTemporarily { get; protected set; }

		/// <summary>
		/// Gets if this row is the placeholder row.
		/// </summary>
		public bool IsNewItemPlaceholderRow
		{
			get { return Item == CollectionView.NewItemPlaceholder; }
		}

		/// <summary>
		/// Gets a <see cref="ReadOnlyObservableCollection{T}"/> containing the row validation errors.
		/// </summary>
		public ReadOnlyObservableCollection<RowValidationError> ValidationErrors
		{
			// Each call returns a new read-only wrapper over the same live collection.
			get { return new ReadOnlyObservableCollection<RowValidationError>(ValidationErrorsCollection); }
		}

		internal virtual IItemsHost ItemOwner
		{
			get { return ParentTable; }
		}

		/// <summary>
		/// Gets an <see cref="ObservableCollection{T}"/> containing the row validation errors.
		/// </summary>
		protected ObservableCollection<RowValidationError> ValidationErrorsCollection
		{
			// The collection is created on first use. Code that only clears it checks the field
			// for null so that clearing never allocates it.
			get { return _ValidationErrors ?? (_ValidationErrors = new ObservableCollection<RowValidationError>()); }
		}

		/// <summary>
		/// Gets or sets if this row's underlying item is still loading.
		/// </summary>
		protected bool IsDataLoading
		{
			get { return _IsDataLoading; }
			private set
			{
				if (value == _IsDataLoading)
					return;

				_IsDataLoading = value;

				if (_IsDataLoading)
					OnDataLoading();
				else
					OnDataLoaded();
			}
		}

		internal bool KeepKeyboardFocusWhenHasErrorInternal
		{
			get { return KeepKeyboardFocusWhenHasError && IsByRowEditingEnabled; }
		}

		#endregion
		#region Attached Properties


		/// <summary>
		/// Identifies the <see cref="AlternationIndex"/> attached property.
		/// </summary>
		public static readonly DependencyProperty AlternationIndexProperty =
			DependencyProperty.Register("AlternationIndex", typeof(int), typeof(AdvRowControl));

		/// <summary>
		/// Gets or sets the value that is appropriate for the object's placement with an grouping of items
		/// </summary>
		public int AlternationIndex
		{
			get { return (int)GetValue(AlternationIndexProperty); }
			set { SetValue(AlternationIndexProperty, value); }
		}

		#endregion
		#region AdvRowControl Properties

		/// <summary>
		/// Identifies the <see cref="ClickMode"/> dependency property
		/// </summary>
		public static readonly DependencyProperty ClickModeProperty =
			DependencyProperty.Register("ClickMode", typeof(ClickMode), typeof(AdvRowControl), new FrameworkPropertyMetadata(ClickMode.Press));

		/// <summary>
		/// Gets or sets the mode of the control's click event.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This property will tell the control when to raise its Click event. The default is ClickMode.Press.
		/// </para>
		/// </remarks>
		public ClickMode ClickMode
		{
			get { return (ClickMode)GetValue(ClickModeProperty); }
			set { SetValue(ClickModeProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="ErrorNotification"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ErrorNotificationProperty =
			DependencyProperty.Register("ErrorNotification", typeof(ValidationErrorNotificationType), typeof(AdvRowControl), new UIPropertyMetadata(ValidationErrorNotificationType.ErrorTemplate));
		/// <summary>
		/// Gets or sets the notification presented if this row has an error.
		/// </summary>
		public ValidationErrorNotificationType ErrorNotification
		{
			get { return (ValidationErrorNotificationType)GetValue(ErrorNotificationProperty); }
			set { this.SetCurrentValue(ErrorNotificationProperty, value); }
		}

		private static readonly DependencyPropertyKey _HasErrorPropertyKey =
			DependencyProperty.RegisterReadOnly("HasError", typeof(bool), typeof(AdvRowControl), new UIPropertyMetadata(false));
		/// <summary>
		/// Identifies the <see cref="HasError"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty HasErrorProperty = _HasErrorPropertyKey.DependencyProperty;
		/// <summary>
		/// Gets if this row has an error present.
		/// </summary>
		public bool HasError
		{
			get { return (bool)GetValue(HasErrorProperty); }
			protected set { SetValue(_HasErrorPropertyKey, value); }
		}

		/// <summary>
		/// Identifies the <see cref="HorizontalGridLineBrush"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty HorizontalGridLineBrushProperty =
			DependencyProperty.Register("HorizontalGridLineBrush", typeof(Brush), typeof(AdvRowControl));
		/// <summary>
		/// Gets or sets the brush used to render the grid lines.
		/// </summary>
		public Brush HorizontalGridLineBrush
		{
			get { return (Brush)GetValue(HorizontalGridLineBrushProperty); }
			set { SetValue(HorizontalGridLineBrushProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="HorizontalGridLineHeight"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty HorizontalGridLineHeightProperty =
			DependencyProperty.Register("HorizontalGridLineHeight", typeof(double), typeof(AdvRowControl), new PropertyMetadata(1.0));
		/// <summary>
		/// Gets or sets the height of the grid line.
		/// </summary>
		public double HorizontalGridLineHeight
		{
			get { return (double)GetValue(HorizontalGridLineHeightProperty); }
			set { SetValue(HorizontalGridLineHeightProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="IsByRowEditingEnabled"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsByRowEditingEnabledProperty =
			DependencyProperty.Register("IsByRowEditingEnabled", typeof(bool), typeof(AdvRowControl), new UIPropertyMetadata(false));
		/// <summary>
		/// Gets or sets if editing is enabled for this row.
		/// </summary>
		public bool IsByRowEditingEnabled
		{
			get { return (bool)GetValue(IsByRowEditingEnabledProperty); }
			set { this.SetCurrentValue(IsByRowEditingEnabledProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="IsCellSelectedWithin"/> read-only dependency property key.
		/// </summary>
		protected static readonly DependencyPropertyKey IsCellSelectedWithinPropertyKey =
			DependencyProperty.RegisterReadOnly("IsCellSelectedWithin", typeof(bool), typeof(AdvRowControl),
				new UIPropertyMetadata(false, (s, e) => ((AdvRowControl)s).HandleIsCellSelectedWithinChanged()));
		/// <summary>
		/// Identifies the <see cref="IsCellSelectedWithin"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsCellSelectedWithinProperty = IsCellSelectedWithinPropertyKey.DependencyProperty;
		/// <summary>
		/// Gets if any of the rows cells are selected.
		/// </summary>
		public bool IsCellSelectedWithin
		{
			get { return (bool)GetValue(IsCellSelectedWithinProperty); }
			internal set { SetValue(IsCellSelectedWithinPropertyKey, value); }
		}

		private static readonly DependencyPropertyKey _IsDirtyPropertyKey =
			DependencyProperty.RegisterReadOnly("IsDirty", typeof(bool), typeof(AdvRowControl), 
				new UIPropertyMetadata(false, (s, e) => ((AdvRowControl)s).HandleIsDirtyChanged()));
		/// <summary>
		/// Identifies the <see cref="IsDirty"/> read-only dependency property.
		/// </summary>
		public static readonly DependencyProperty IsDirtyProperty = _IsDirtyPropertyKey.DependencyProperty;
		/// <summary>
		/// Gets if this row has been edited and is dirty.
		/// </summary>
		public bool IsDirty
		{
			get { return (bool)GetValue(IsDirtyProperty); }
			protected set { SetValue(_IsDirtyPropertyKey, value); }
		}

		private static readonly DependencyPropertyKey _IsEditingPropertyKey =
			DependencyProperty.RegisterReadOnly("IsEditing", typeof(bool), typeof(AdvRowControl), new UIPropertyMetadata(false));
		/// <summary>
		/// Identifies the <see cref="IsEditing"/> read-only dependency property.
		/// </summary>
		public static readonly DependencyProperty IsEditingProperty = _IsEditingPropertyKey.DependencyProperty;
		/// <summary>
		/// Gets if this row is editing.  This property is only applicale with ByRowEditingEnabled is true.
		/// </summary>
		public bool IsEditing
		{
			get { return (bool)GetValue(IsEditingProperty); }
			protected set { SetValue(_IsEditingPropertyKey, value); }
		}

		/// <summary>
		/// Identifies the <see cref="IsHighlighted"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsHighlightedProperty =
			DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(AdvRowControl),
				new UIPropertyMetadata(false, (s, e) => ((AdvRowControl)s).HandleIsHighlightedChanged((bool)e.NewValue)));
		/// <summary>
		/// Gets or sets if this row is highlighted.
		/// </summary>
		public bool IsHighlighted
		{
			get { return (bool)GetValue(IsHighlightedProperty); }
			set { SetValue(IsHighlightedProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="IsSelected"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsSelectedProperty =
			AdvCellControl.IsSelectedProperty.AddOwner(typeof(AdvRowControl), new UIPropertyMetadata(false, (s, e) => ((AdvRowControl)s).HandleIsSelectedChanged((bool)e.NewValue),
				(s, v) =>
				{
					// This is the coerce callback. A request to select a connected row that is not
					// yet selected first raises BeforeSelected. If any handler marks it handled,
					// the value is coerced back to false and the selection never happens.
					if ((bool)v)
					{
						var row = (AdvRowControl)s;
						// Unconnected rows skip the event, so restoring IsSelected while
						// connecting, or on a recycled row, cannot be vetoed.
						if (row.IsConnected && !row.IsSelected && row.FireBeforeSelected())
							return false;
					}
					return v;
				}));
		/// <summary>
		/// Gets or sets if this row is selected.
		/// </summary>
		public bool IsSelected
		{
			get { return (bool)GetValue(IsSelectedProperty); }
			set { SetValue(IsSelectedProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="IsSelectable"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsSelectableProperty =
			AdvCellControl.IsSelectableProperty.AddOwner(typeof(AdvRowControl));
		/// <summary>
		/// Gets or sets if this row can be selected.
		/// </summary>
		public bool IsSelectable
		{
			get { return (bool)GetValue(IsSelectableProperty); }
			set { SetValue(IsSelectableProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="Pin"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty PinProperty =
			DependencyProperty.Register("Pin", typeof(RowPin), typeof(AdvRowControl), new UIPropertyMetadata(RowPin.NotPinned,
				(s, e) => ((AdvRowControl)s).HandlePinChanged()));
		/// <summary>
		/// Gets or sets the location this row is pinned.
		/// </summary>
		public RowPin Pin
		{
			get { return (RowPin)GetValue(PinProperty); }
			set { this.SetCurrentValue(PinProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="KeepKeyboardFocusWhenHasError"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty KeepKeyboardFocusWhenHasErrorProperty =
			DependencyProperty.Register("KeepKeyboardFocusWhenHasError", typeof(bool), typeof(AdvRowControl), new UIPropertyMetadata(true));
		/// <summary>
		/// Gets or sets if this row should keep user keyboard focus if it's in an error state and IsByRowEditingEnabled is true.
		/// </summary>
		public bool KeepKeyboardFocusWhenHasError
		{
			get { return (bool)GetValue(KeepKeyboardFocusWhenHasErrorProperty); }
			set { this.SetCurrentValue(KeepKeyboardFocusWhenHasErrorProperty, value); }
		}

		internal static readonly DependencyPropertyKey SelectionStatePropertyKey =
			DependencyProperty.RegisterReadOnly("SelectionState", typeof(RowSelectionState), typeof(AdvRowControl), new FrameworkPropertyMetadata(RowSelectionState.Unselected,
				(s, e) => ((AdvRowControl)s).HandleSelectionStateChanged((RowSelectionState)e.OldValue, (RowSelectionState)e.NewValue)));
		internal static readonly DependencyProperty SelectionStateProperty = SelectionStatePropertyKey.DependencyProperty;
		protected internal RowSelectionState SelectionState
		{
			get { return (RowSelectionState)GetValue(SelectionStateProperty); }
			private set { SetValue(SelectionStatePropertyKey, value); }
		}

		/// <summary>
		/// Identifies the <see cref="SelectOnHandledMouseEvent"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty SelectOnHandledMouseEventProperty =
			AdvCellControl.SelectOnHandledMouseEventProperty.AddOwner(typeof(AdvRowControl));
		/// <summary>
		/// Gets or sets Determines whether the item should be selected in the case where the mouse down event is marked as Handled at the time it is recieved.
		/// </summary>
		[Category("Behavior"), Browsable(true), Description("Determines whether the item should be selected in the case where the mouse down event is marked as Handled at the time it is recieved.")]
		public bool SelectOnHandledMouseEvent
		{
			get { return (bool)GetValue(SelectOnHandledMouseEventProperty); }
			set { SetValue(SelectOnHandledMouseEventProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="ShowHorizontalGridLine"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ShowHorizontalGridLineProperty =
			DependencyProperty.Register("ShowHorizontalGridLine", typeof(bool), typeof(AdvRowControl), new UIPropertyMetadata(false));
		/// <summary>
		/// Gets or sets if the horizontal grid lines are visible.
		/// </summary>
		public bool ShowHorizontalGridLine
		{
			get { return (bool)GetValue(ShowHorizontalGridLineProperty); }
			set { SetValue(ShowHorizontalGridLineProperty, value); }
		}

		/// <summary>
		/// Identifies the <see cref="ValidationRules"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ValidationRulesProperty =
			DependencyProperty.Register("ValidationRules", typeof(IList<ValidationRule>), typeof(AdvRowControl), new UIPropertyMetadata(null));
		/// <summary>
		/// Gets or sets a collection of <see cref="ValidationRule"/> for this row.
		/// </summary>
		public IList<ValidationRule> ValidationRules
		{
			get { return (IList<ValidationRule>)GetValue(ValidationRulesProperty); }
			set { this.SetCurrentValue(ValidationRulesProperty, value); }
		}

		#endregion
		#region Overridden Methods

		/// <summary>
		/// Overrides the <see cref="FrameworkElement.OnApplyTemplate"/> method.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_IsTemplateApplied = true;

			EnsureSelectionState();
		}

		/// <summary>
		/// Participates in rendering operations that are directed by the layout system. The rendering instructions for this element are not used directly when this method is invoked, and are instead preserved for later asynchronous use by layout and drawing. 
		/// </summary>
		/// <param name="hitTestParameters">The parameters for hit testing within a geometry.</param>
		/// <returns>Results of the geometry hit test.</returns>
		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
		{
			if (!HitTestRow(hitTestParameters.HitPoint))
				return null;

			return new PointHitTestResult(this, hitTestParameters.HitPoint);
		}

		/// <summary>
		/// Returns the result of the hit test on the geometry of this <see cref="AdvRowControl"/>.
		/// </summary>
		/// <param name="hitTestParameters">The parameters for hit testing within a geometry.</param>
		/// <returns>The results of the hit test, including the <see cref="IntersectionDetail"/>.</returns>
		protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters)
		{
			var bounds = hitTestParameters.HitGeometry.Bounds;
			// Geometry hits are limited to the row's stacking height as well, matching HitTestRow.
			var rect = new Rect(new Size(ActualWidth, StackingHeight));
			if (!bounds.IntersectsWith(rect))
				return null;

			return new GeometryHitTestResult(this, IntersectionDetail.NotCalculated);
		}

		/// <summary>
		/// Called when <see cref="UIElement.MouseLeave" /> is raised on this element. Implement this method to add class handling for this event. 
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);

			IsHighlighted = false;
			_PostponeSelectionForDragDrop = false;
		}

		/// <summary>
		/// Called before the <see cref="UIElement.MouseEnter" /> event occurs. 
		/// </summary>
		/// <param name="e">The event data for the <see cref="UIElement.MouseEnter" /> event.</param>
		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);

			// Dragging with the left button pressed into a row starts extended selection. This
			// requires Press click mode, a selectable row, Extended mode, more than one item, no
			// edit in progress, and a table that is not a drag source.
			var selectMode = ClickMode == ClickMode.Press && e.LeftButton == MouseButtonState.Pressed && IsSelectableInternal && ParentTable.SelectionMode == SelectionMode.Extended &&
				ParentTable.Items.Count > 1 && !ParentTable.IsEditingWithin && !DragDrop.GetIsDragSource(ParentTable) && HitTestRow(e.GetPosition(this));
			if (selectMode)
				ExtendSelection(e, this);
		}

		/// <summary>
		/// Called before the <see cref="UIElement.MouseMove"/> event occurs. 
		/// </summary>
		/// <param name="e">The event data for the <see cref="UIElement.MouseMove"/> event.</param>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			// Hover highlighting is not updated while a button is held, so dragging does not move
			// the highlight.
			if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
				return;

			IsHighlighted = IsSelectableInternal && ParentTable.HotTrack && HitTestRow(e.GetPosition(this));
		}

		/// <summary>
		/// Called before the <see cref="UIElement.MouseUp"/> event occurs.
		/// </summary>
		/// <param name="e">The event data for the event.</param>
		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			ReleaseMouseCapture();
			base.OnMouseUp(e);
		}

		/// <summary>
		/// Called before the <see cref="Keyboard.GotKeyboardFocus"/> event occurs. 
		/// </summary>
		/// <param name="e"></param>
		protected override void OnGotFocus(RoutedEventArgs e)
		{
			RaiseEvent(e);
		}

		/// <summary>
		/// Called when an unhandled <see cref="UIElement.PreviewLostKeyboardFocusEvent"/> occurs on any descendant of this element. 
		/// </summary>
		/// <param name="e">The event data for the <see cref="UIElement.PreviewLostKeyboardFocusEvent"/> attached event.</param>
		protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			// With row editing and KeepKeyboardFocusWhenHasError both on, focus leaving the row
			// forces a row commit. If the commit leaves errors and the new focus target is
			// elsewhere in the same table, the focus change is cancelled. Focus moving outside the
			// table is never blocked.
			base.OnPreviewLostKeyboardFocus(e);
			if (!KeepKeyboardFocusWhenHasErrorInternal)
				return;

			var focusedElement = e.NewFocus as UIElement;
			// Focus moving within the row, to nothing, or into an open context menu does not count
			// as leaving.
			if (focusedElement == null || focusedElement == this || focusedElement.IsDescendantOf(this) || this.IsContextMenuOpenWithin())
				return;

			// Elements such as popups may not be visual descendants yet still have this row as
			// their nearest row parent, so they count as inside.
			if (focusedElement.GetVisualParent<AdvRowControl>() == this)
				return;

			CommitEdit(DataGridEditingUnit.Row, true);
			if (HasError && focusedElement.IsDescendantOf(ParentTable))
				e.Handled = true;
		}
		
		/// <summary>
		/// Occurs when the value of the <see cref="UIElement.IsKeyboardFocusWithinProperty"/> dependency property changes. 
		/// </summary>
		/// <param name="e">The event data for the <see cref="DependencyPropertyChangedEventArgs"/>.</param>
		protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnIsKeyboardFocusWithinChanged(e);

			// Losing focus from a dirty editing row commits it, unless focus went to a context
			// menu. Editing mode is exited only if the window is still active (or there is none),
			// so switching to another application leaves the row in editing.
			if (IsKeyboardFocusWithin || !IsEditing || !IsDirty || this.IsContextMenuOpenWithin())
				return;

			var window = Window.GetWindow(this);
			CommitEdit(true, false, window == null || window.IsActive);
		}

		/// <summary>
		/// Called before the <see cref="UIElement.KeyDown"/> event occurs
		/// </summary>
		/// <param name="e">The event data for the event.</param>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.F2:
					e.Handled = BeginEdit();
					break;
				case Key.Escape:
					if (IsEditing || IsCellEditingWithin)
					{
						CancelEdit();
						e.Handled = true;
					}
					break;
				case Key.Left:
				case Key.Up:
				case Key.Right:
				case Key.Down:
					e.Handled = DoKeyboardNavigation(KeyboardNavigation.GetDirectionalNavigation(ParentTable), GetNavigationDirection(e.Key), Keyboard.Modifiers == ModifierKeys.Shift);
					break;
				case Key.Return:
					if (IsEditing || IsCellEditingWithin)
					{
						CommitEdit(true);
						e.Handled = true;
					}
					else if (IsSelectableInternal && ParentTable.SelectionMode == SelectionMode.Multiple)
					{
						IsSelected = !IsSelected;
						e.Handled = true;
					}
					break;
				case Key.Tab:
					// Ctrl+Tab follows the table's ControlTabNavigation and plain Tab its
					// TabNavigation. Tab never extends the selection.
					var navType = ((Keyboard.Modifiers & ModifierKeys.Control) > 0) ? KeyboardNavigation.GetControlTabNavigation(ParentTable) : KeyboardNavigation.GetTabNavigation(ParentTable);
					e.Handled = DoKeyboardNavigation(navType, GetNavigationDirection(e.Key), false);
					break;
			}
		}
		#endregion
		#region Key Navigation

		private static NavigationDirection GetNavigationDirection(Key key)
		{
			switch (key)
			{
				case Key.Down: return NavigationDirection.Down;
				case Key.Up: return NavigationDirection.Up;
				case Key.Left: return NavigationDirection.Left;
				case Key.Right: return NavigationDirection.Right;
				// Only Tab reaches the default case: Shift+Tab moves left, Tab moves right.
				default: return ((Keyboard.Modifiers & ModifierKeys.Shift) > 0) ? NavigationDirection.Left : NavigationDirection.Right;
			}
		}

		private bool DoKeyboardNavigation(KeyboardNavigationMode navigationMode, NavigationDirection direction, bool extendSelection)
		{
			// Once and None navigation modes leave arrow and Tab keys unhandled so focus can leave
			// the table normally.
			if (navigationMode == KeyboardNavigationMode.Once || navigationMode == KeyboardNavigationMode.None)
				return false;

			switch (direction)
			{
				case NavigationDirection.Left:
					return NavigateLeft(navigationMode, true, extendSelection);
				case NavigationDirection.Right:
					return NavigateRight(navigationMode, true, extendSelection);
				case NavigationDirection.Up:
					return NavigateUp(navigationMode, true, extendSelection);
				default:
					return NavigateDown(navigationMode, true, extendSelection);
			}
		}

		#endregion
		#region Public Methods

		/// <summary>
		/// Gets the active <see cref="AdvCellControl"/>.
		/// </summary>
		/// <returns>The active cell if there is one.</returns>
		public AdvCellControl GetActiveCell()
		{
			if (!HasCells || ParentTable.ActiveItemHelper.ActiveRow != this)
				return null;

			return ParentTable.ActiveItemHelper.ActiveCell;
		}

		/// <summary>
		/// Attempts to begin row or cell level editing depending on <see cref="IsByRowEditingEnabled"/>.
		/// </summary>
		/// <returns>True if the editing was begun, otherwise false.</returns>
		public virtual bool BeginEdit()
		{
			// An edit starts only from the cell that holds keyboard focus. Row editing is marked
			// as begun before the cell edit, so IsEditing is already true when the cell's editing
			// events arrive.
			if (Item == null)
				return false;

			// SingleOrDefault throws if more than one cell reports keyboard focus within.
			var cell = Cells.SingleOrDefault(c => c.IsKeyboardFocusWithin);
			if (cell == null)
				return false;

			if (!cell.IsEditable)
				return false;

			if (IsByRowEditingEnabled && !IsEditing)
				IsEditing = true;

			return cell.BeginEdit();
		}

		/// <summary>
		/// Calls cancel edit on any <see cref="AdvCellControl"/> or the <see cref="ItemsCollection"/>depending on <see cref="IsByRowEditingEnabled"/>.
		/// </summary>
		public virtual void CancelEdit()
		{
			CancelEdit(false, false);
		}

		/// <summary>
		/// Calls cancel edit on any <see cref="AdvCellControl"/> or the <see cref="ItemsCollection"/> depending
		/// on editingUnit.
		/// </summary>
		/// <param name="editingUnit">The editing unit.</param>
		public virtual void CancelEdit(DataGridEditingUnit editingUnit)
		{
			if (editingUnit == DataGridEditingUnit.Cell)
				CancelEdit(false, true);
			else
				CancelEdit(true, false);
		}


		/// <summary>
		/// Calls commit edit on any <see cref="AdvCellControl"/> or the <see cref="ItemsCollection"/> depending on <see cref="IsByRowEditingEnabled"/>.
		/// </summary>
		/// <param name="exitEditingMode">An optional parameter used to indicated whether call was made from keyboard navigation.</param>
		/// <returns>True depending on whether validation passed or whether the <see cref="ItemsCollection"/> has a commit policy.</returns>
		public virtual bool CommitEdit(bool exitEditingMode)
		{
			return CommitEdit(DataGridEditingUnit.Cell, exitEditingMode);
		}

		/// <summary>
		/// Calls commit edit on any <see cref="AdvCellControl"/> or the <see cref="ItemsCollection"/> depending on editingUnit.
		/// </summary>
		/// <param name="editingUnit">The editing unit.</param>
		/// <param name="exitEditingMode">if set to <c>true</c> [exit editing mode].</param>
		/// <returns></returns>
		public virtual bool CommitEdit(DataGridEditingUnit editingUnit, bool exitEditingMode)
		{
			if (editingUnit == DataGridEditingUnit.Cell)
				return CommitEdit(false, true, exitEditingMode);
			return CommitEdit(true, false, exitEditingMode);
		}

		/// <summary>
		/// Gets the <see cref="AdvCellControl"/> from the passed <see cref="ColumnDefinition"/>.
		/// </summary>
		/// <param name="definition">The <see cref="ColumnDefinition"/>.</param>
		/// <returns>The <see cref="AdvCellControl"/> associated with the <see cref="ColumnDefinition"/>.</returns>
		public AdvCellControl GetCell(ColumnDefinition definition)
		{
			if (definition == null)
				return null;

			return Cells.FirstOrDefault(c => c.CellDefinition == definition);
		}

		/// <summary>
		/// Navigates right from the focused <see cref="AdvCellControl"/>.
		/// </summary>
		/// <param name="navigationMode">The <see cref="KeyboardNavigationMode"/> being used.</param>
		/// <param name="updateSelection">If selection should be updated during keyboard navigation.</param>
		/// <param name="shouldDoExtendedSelection">If extended selection should be performed during keyboard navigation.</param>
		/// <returns>True if navigation was successful and focus has been changed.</returns>
		public virtual bool NavigateRight(KeyboardNavigationMode navigationMode, bool updateSelection, bool shouldDoExtendedSelection)
		{
			var hasNavigated = true;
			if (AreCellsSelectable)
			{
				var definitions = CellDefinitions.PinOrderedVisibleColumns.ToArray();
				var count = definitions.Length;
				// Rightward search starts after the focused column, or at the first column when
				// none is focused. While the row is dirty the index wraps around, so focus cycles
				// inside the row and cannot leave with unsaved changes. For example, with 4
				// visible columns and focus on index 3, the start is 4, which is past the end, so
				// it wraps to 0.
				var index = CellDefinitions.FocusedColumn == null ? 0 : Array.IndexOf(definitions, CellDefinitions.FocusedColumn) + 1;
				if (index >= count && IsDirty)
					index = 0;

				while (index < count)
				{
					var cell = CellPanel.GetCell(definitions[index], true);
					if (cell.Focusable)
					{
						NavigateTo(cell, updateSelection, shouldDoExtendedSelection);
						// hasNavigated is used inversely: false means a cell in this row took
						// focus, so the method returns true without moving to another row.
						hasNavigated = false;
						break;
					}

					index++;
					if (IsDirty && index >= count)
						index = 0;
				}
			}
			else
			{
				// In row-select mode, horizontal navigation moves between rows, so the row edit is
				// committed first. Errors keep focus on the current row.
				if (IsEditing)
					CommitEdit(DataGridEditingUnit.Row, true);

				if (HasError)
					return true; // keep focus if has error
			}

			if (!hasNavigated)
				return true;
			
			// When no cell to the right takes focus, navigation continues on the next row down,
			// entering it from its first column.
			var nextRow = ParentTable.GetNextRowForKeyboardNavigation(this, NavigationDirection.Down, navigationMode);
			if (nextRow != null)
				nextRow.NavigateTo(NavigationDirection.Right, updateSelection, shouldDoExtendedSelection);

			return nextRow != null;
		}

		/// <summary>
		/// Navigates left from the focused <see cref="AdvCellControl"/>.
		/// </summary>
		/// <param name="navigationMode">The <see cref="KeyboardNavigationMode"/> being used.</param>
		/// <param name="updateSelection">If selection should be updated during keyboard navigation.</param>
		/// <param name="shouldDoExtendedSelection">If extended selection should be performed during keyboard navigation.</param>
		/// <returns>True if navigation was successful and focus has been changed.</returns>
		public virtual bool NavigateLeft(KeyboardNavigationMode navigationMode, bool updateSelection, bool shouldDoExtendedSelection)
		{
			var hasNavigated = true;
			if (AreCellsSelectable)
			{
				var definitions = CellDefinitions.PinOrderedVisibleColumns.ToArray();
				var count = definitions.Length;
				// This mirrors NavigateRight. It starts before the focused column, or at the last
				// column when none is focused, and wraps to the last column while dirty.
				var index = CellDefinitions.FocusedColumn == null ? count - 1 : Array.IndexOf(definitions, CellDefinitions.FocusedColumn) - 1;
				if (index < 0 && IsDirty)
					index = count - 1;

				while (index >= 0)
				{
					var cell = CellPanel.GetCell(definitions[index], true);
					if (cell.Focusable)
					{
						NavigateTo(cell, updateSelection, shouldDoExtendedSelection);
						hasNavigated = false;
						break;
					}

					index--;
					if (index < 0 && IsDirty)
						index = count - 1;
				}
			}
			else
			{
				if (IsEditing)
					CommitEdit(DataGridEditingUnit.Row, true);

				if (HasError)
					return true; // keep focus if has error
			}

			if (!hasNavigated)
				return true;

			// When no cell to the left takes focus, navigation continues on the previous row,
			// entering it at its last column.
			var nextRow = ParentTable.GetNextRowForKeyboardNavigation(this, NavigationDirection.Up, navigationMode);
			if (nextRow != null)
				nextRow.NavigateTo(NavigationDirection.Left, updateSelection, shouldDoExtendedSelection);

			return nextRow != null;
		}

		/// <summary>
		/// Navigates up from the current <see cref="AdvRowControl"/>
		/// </summary>
		/// <param name="navigationMode">The <see cref="KeyboardNavigationMode"/> being used.</param>
		/// <param name="updateSelection">If selection should be updated during keyboard navigation.</param>
		/// <param name="shouldDoExtendedSelection">If extended selection should be performed during keyboard navigation.</param>
		/// <returns>True if navigation was successful and focus has been changed.</returns>
		public virtual bool NavigateUp(KeyboardNavigationMode navigationMode, bool updateSelection, bool shouldDoExtendedSelection)
		{
			// Vertical moves always leave the row, so any row edit is committed first.
			if (IsEditing)
				CommitEdit(DataGridEditingUnit.Row, true);

			// Unlike NavigateDown, this stops on an error even when the row does not keep focus on
			// error.
			if (HasError)
				return true; // keep focus if has error

			var nextRow = ParentTable.GetNextRowForKeyboardNavigation(this, NavigationDirection.Up, navigationMode);
			// The next row may be this same row at the edge of the table. Returning false then
			// leaves the key unhandled.
			if (nextRow != null && nextRow != this)
			{
				nextRow.NavigateTo(NavigationDirection.Up, updateSelection, shouldDoExtendedSelection);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Navigates down from the current <see cref="AdvRowControl"/>
		/// </summary>
		/// <param name="navigationMode">The <see cref="KeyboardNavigationMode"/> being used.</param>
		/// <param name="updateSelection">If selection should be updated during keyboard navigation.</param>
		/// <param name="shouldDoExtendedSelection">If extended selection should be performed during keyboard navigation.</param>
		/// <returns>True if navigation was successful and focus has been changed.</returns>
		public virtual bool NavigateDown(KeyboardNavigationMode navigationMode, bool updateSelection, bool shouldDoExtendedSelection)
		{
			if (IsEditing)
				CommitEdit(DataGridEditingUnit.Row, true);

			if (HasError && KeepKeyboardFocusWhenHasErrorInternal)
				return true; // keep focus if has error

			var nextRow = ParentTable.GetNextRowForKeyboardNavigation(this, NavigationDirection.Down, navigationMode);
			if (nextRow != null && nextRow != this)
			{
				nextRow.NavigateTo(NavigationDirection.Down, updateSelection, shouldDoExtendedSelection);
				return true;
			}
			return false;
		}
		#endregion
		#region GetContainerForItem, Helpers, RowSelection

		/// <summary>
		/// When overridden in a derived class, creates <see cref="AdvCellControl"/> and returns the instance.
		/// </summary>
		/// <param name="column">The <see cref="ColumnDefinition"/> for the cell being created.</param>
		/// <returns>The <see cref="AdvCellControl"/> to use to display the column.</returns>
		protected internal virtual AdvCellControl CreateCell(ColumnDefinition column)
		{
			return new AdvCellControl();
		}

		#endregion
		#region Connect, Disconnect

		/// <summary>
		/// Connects the row to the data grid.
		/// </summary>
		/// <param name="parentTable">The <see cref="AdvTabularControl"/>to which this row belongs.</param>
		/// <param name="item">The row item.</param>
		protected internal virtual void Connect(AdvTabularControl parentTable, object item)
		{
			// A row reused for another item is fully disconnected first. Passing true tells
			// overrides it is a reconnect.
			if (IsConnected)
				Disconnect(true);

			// IsConnecting lets HandleIsSelectedChanged notify the table while IsConnected is
			// still false, without raising Selected or Unselected.
			IsConnecting = true;
			ParentTable = parentTable;

			var wrapperItem = item as VirtualizingItemWrapper;
			if (wrapperItem != null)
			{
				// An item that is still loading keeps its wrapper as Item and shows the
				// DataLoading state with no DataContext. The real item replaces it when the
				// wrapper raises PropertyChanged for IsLoading.
				if (wrapperItem.IsLoading)
				{
					Item = item;
					wrapperItem.PropertyChanged += HandleVirtualizingItemWrapperPropertyChanged;
					IsDataLoading = true;
				}
				else
				{
					Item = wrapperItem.Item;
					SetValue(DataContextProperty, Item);
				}
			}
			else
			{
				Item = item;
			}

			if (IsDataLoading)
			{
				DataContext = null;
				VisualStateManager.GoToState(this, "DataLoading", true);
			}
			else if (Item != this)
			{
				SetValue(DataContextProperty, Item);
				ResolveIsSelectedOnConnection(Item);
			}
			EnsureSelectionState();

			IsConnecting = false;
		}

		/// <summary>
		/// Connects the row while maintaining size/layout information, but doesn't subscribe to events that could cause an infinite loop.
		/// </summary>
		/// <param name="parentTable">The <see cref="AdvTabularControl"/>to which this row belongs.</param>
		/// <param name="item">The row item.</param>
		/// <param name="addToLogicalTree">if set to <c>true</c> [add to logical tree].</param>
		protected internal virtual void TemporaryConnect(AdvTabularControl parentTable, object item, bool addToLogicalTree = true)
		{
			// Temporary connections must happen inside BeginTemporaryConnectionSequence. The
			// manager tracks every such row so they can all be disconnected together.
			if (_TemporarilyConnectedInstanceHandler == null)
				throw new InvalidOperationException("Must call BeginTemporaryConnectionSequence before calling MinimalConnect.");

			_TemporarilyConnectedInstanceHandler.RegisterInstance(this);

			// A row connected temporarily again drops the previous item's DataContext and
			// selection before taking the new item.
			if (IsConnectedTemporarily)
			{
				this.ClearValue(DataContextProperty);
				this.ClearValue(IsSelectedProperty);
			}

			if (addToLogicalTree)
				parentTable.AddLogicalChildInternal(this);

			ParentTable = parentTable;
			Item = item;
			if (item != this)
				SetValue(DataContextProperty, item);

			ResolveIsSelectedOnConnection(item);

			IsConnectedTemporarily = true;
		}

		/// <summary>
		/// Disconnects the row from the data grid.
		/// </summary>
		/// <param name="isConnecting">True if the row is disconnected because the row is being re-connected to another row instance.</param>
		protected internal virtual void Disconnect(bool isConnecting)
		{
			// IsConnected is cleared first, so the property resets below do not raise Selected or
			// Unselected and do not go through the BeforeSelected coercion.
			IsConnected = false;

			if (IsConnectedTemporarily)
				ParentTable.RemoveLogicalChildInternal(this);

			IsConnectedTemporarily = false;

			// With a VirtualizingCollection source, the item is handed back to the collection, and
			// a still-loading wrapper no longer calls this row.
			var fcvc = ParentTable == null ? null : ParentTable.ItemsSource as VirtualizingCollection;
			if (fcvc != null)
			{
				var wrapperItem = Item as VirtualizingItemWrapper;
				if (wrapperItem != null)
					wrapperItem.PropertyChanged -= HandleVirtualizingItemWrapperPropertyChanged;

				fcvc.ReleaseItem(Item);
			}

			if (CellPanel != null && CellDefinitions != null)
				CellPanel.Disconnect(CellDefinitions);

			IsDataLoading = false;
			this.ClearValue(IsSelectedProperty);
			this.ClearValue(IsCellSelectedWithinPropertyKey);
			this.ClearValue(AlternationIndexProperty);

			// If focus was inside this row, it moves to the table so it is not lost when the row
			// is recycled.
			if (ParentTable != null && IsKeyboardFocusWithin)
				ParentTable.Focus();

			// Item and CellDefinitions are cleared last, because the steps above still use them.
			Item = null;
			CellDefinitions = null;
		}

		/// <summary>
		/// Sequences do not nest. An inner call returns null, and only the outermost disposable
		/// ends the sequence.
		/// </summary>
		internal static IDisposable BeginTemporaryConnectionSequence()
		{
			if (_TemporarilyConnectedInstanceHandler != null)
				return null;

			return _TemporarilyConnectedInstanceHandler = new TemporarilyConnectedInstanceManager();
		}

		private class TemporarilyConnectedInstanceManager : IDisposable
		{
			private readonly List<AdvRowControl> _Instances = new List<AdvRowControl>();

			public void Dispose()
			{
				// The static handler is cleared at once, so a new sequence can start right away.
				// The rows themselves are disconnected only at ContextIdle, after pending layout
				// that may still measure them.
				_TemporarilyConnectedInstanceHandler = null;
				Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
				{
					foreach (var row in _Instances)
					{
						row.Disconnect(false);
					}
				}), DispatcherPriority.ContextIdle);
			}

			public void RegisterInstance(AdvRowControl row)
			{
				// A row registered again within one sequence is disconnected only once.
				if (!_Instances.Contains(row))
					_Instances.Add(row);
			}
		}

		#endregion
		#region Virtual Methods

		/// <summary>
		/// Binds the property to the parent's property if the property has no value set.
		/// </summary>
		protected void EnsureInheritedProperty(DependencyProperty property, object parent, string parentProperty)
		{
			if (property.IsUnsetValue(this))
				this.Bind(property, parent, parentProperty);
		}

		/// <summary>
		/// Ensures the appropriate properties are inherited.
		/// </summary>
		/// <param name="parentTable">The <see cref="AdvTabularControl"/> owner.</param>
		protected virtual void EnsureInheritedProperties(AdvTabularControl parentTable)
		{
			EnsureInheritedProperty(ShowHorizontalGridLineProperty, parentTable, "ShowHorizontalGridLines");
			EnsureInheritedProperty(HorizontalGridLineHeightProperty, parentTable, "HorizontalGridLineHeight");
			EnsureInheritedProperty(HorizontalGridLineBrushProperty, parentTable, "HorizontalGridLineBrush");
			EnsureInheritedProperty(ErrorNotificationProperty, parentTable, "ErrorNotification");

			EnsureInheritedProperty(IsByRowEditingEnabledProperty, parentTable, "IsByRowEditingEnabled");

			EnsureInheritedProperty(SelectOnHandledMouseEventProperty, parentTable, "SelectOnHandledMouseEvent");
			EnsureInheritedProperty(KeepKeyboardFocusWhenHasErrorProperty, parentTable, "RowKeepsKeyboardFocusOnError");
		}

		/// <summary>
		/// Clears all inherited properties.
		/// </summary>
		protected virtual void ClearInheritedProperties()
		{
			this.ClearValue(ShowHorizontalGridLineProperty);
			this.ClearValue(HorizontalGridLineHeightProperty);
			this.ClearValue(HorizontalGridLineBrushProperty);
			this.ClearValue(ErrorNotificationProperty);
			this.ClearValue(IsByRowEditingEnabledProperty);
			this.ClearValue(SelectOnHandledMouseEventProperty);
			this.ClearValue(KeepKeyboardFocusWhenHasErrorProperty);
		}

		/// <summary>
		/// Called when the <see cref="Item"/> is starting to load.
		/// </summary>
		protected virtual void OnDataLoading()
		{
		}

		/// <summary>
		/// Called when the <see cref="Item"/> has finished loading.
		/// </summary>
		protected virtual void OnDataLoaded()
		{
		}

		/// <summary>
		/// Raises the Selected event when this <see cref="AdvRowControl"/> is selected.
		/// </summary>
		protected virtual void OnSelected()
		{
			RaiseEvent(new RoutedEventArgs(SelectedEvent, this));
		}

		/// <summary>
		/// Raises the Unselected event when this <see cref="AdvRowControl"/> is unselected.
		/// </summary>
		protected virtual void OnUnselected()
		{
			RaiseEvent(new RoutedEventArgs(UnselectedEvent, this));
		}

		/// <summary>
		/// Rais the <see cref="BeforeSelected"/> event.
		/// </summary>
		protected void OnBeforeSelected(RoutedEventArgs args)
		{
			RaiseEvent(args);
		}

		/// <summary>
		/// Raises the when the <see cref="IsCellSelectedWithin"/> property has changed.
		/// </summary>
		protected virtual void OnIsCellSelectedWithinChanaged()
		{
			RaiseEvent(new RoutedEventArgs(IsCellSelectedWithinChangedEvent, this));
		}

		/// <summary>
		/// Raises the when the <see cref="Pin"/> property has changed.
		/// </summary>
		protected virtual void OnPinChanged()
		{
			RaiseEvent(new RoutedEventArgs(PinChangedEvent, this));
		}

		/// <summary>
		/// Called when the row is about to be connected to a data grid.
		/// </summary>
		protected virtual void OnConnecting()
		{
			RaiseEvent(new RoutedEventArgs(ConnectingEvent, this));
		}

		/// <summary>
		/// Called when the row is about to be disconnected form a DataGrid.
		/// </summary>
		protected virtual void OnDisconnecting()
		{
			RaiseEvent(new RoutedEventArgs(DisconnectingEvent, this));
		}

		/// <summary>
		/// Called when the <see cref="IsDirty"/> property is changed.
		/// </summary>
		protected virtual void OnIsDirtyChanged()
		{
			RaiseEvent(new RoutedEventArgs(IsDirtyChangedEvent, this));
		}

		#endregion
		#region Virtual Properties

		/// <summary>
		/// Gets if <see cref="IsSelectable"/> is true and cells are not selectable.
		/// </summary>
		protected internal virtual bool IsSelectableInternal
		{
			get { return IsSelectable && !AreCellsSelectable; }
		}

		/// <summary>
		/// Gets if <see cref="IsSelectable"/> is true and the anything is <see cref="AdvTabularControl.CellSelect"/> is true and the <see cref="CellDefinitions"/> is not null.
		/// </summary>
		protected internal virtual bool AreCellsSelectable
		{
			get { return IsSelectable && ParentTable.CellSelectInternal && CellDefinitions != null; }
		}

		/// <summary>
		/// Gets the height of the row.
		/// </summary>
		protected internal virtual double StackingHeight
		{
			get
			{
				// A row that has not been measured, such as a temporary or off-screen one, is
				// measured on demand with unbounded size, so its height is known before layout
				// reaches it.
				if (this.IsMeasureValid)
				{
					return this.DesiredSize.Height;
				}
				else
				{
					this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					return this.DesiredSize.Height;
				}
			}
		}

		#endregion
		#region Helpers

		/// <summary>
		/// Determines if the provided point is within the bounds of the row
		/// </summary>
		/// <param name="point">The point to hit test</param>
		/// <returns>True if the point is within the bounds of the row, otherwise false</returns>
		protected internal virtual bool HitTestRow(Point point)
		{
			// Only the vertical coordinate is tested. Points below the row's own content height,
			// for example in space given to details, do not count as inside the row.
			return point.Y <= StackingHeight;
		}

		/// <summary>
		/// Navigates to the specified <see cref="NavigationDirection"/>.
		/// </summary>
		/// <param name="navigationDirection">The <see cref="NavigationDirection"/> being navigated to.</param>
		/// <param name="updateSelection">True if selection should be updated.</param>
		/// <param name="shouldDoExtendedSelection">True if extended selection should be updated.</param>
		protected internal virtual void NavigateTo(NavigationDirection navigationDirection, bool updateSelection, bool shouldDoExtendedSelection)
		{
			// In row-select mode, selection follows the table's mode. Extended mode either extends
			// or replaces the selection, and Single mode selects this row or clears the selection
			// when this row is not selectable. Multiple mode only moves focus.
			if (!AreCellsSelectable)
			{
				if (ParentTable.SelectionMode == SelectionMode.Extended)
				{
					if (shouldDoExtendedSelection)
					{
						if (IsSelectable)
							ParentTable.ExtendSelection(this);
					}
					else if (updateSelection)
					{
						ParentTable.ClearSelection();
						if (IsSelectable)
							IsSelected = true;
					}
				}
				else if (ParentTable.SelectionMode == SelectionMode.Single)
				{
					if (updateSelection)
					{
						if (IsSelectable)
							IsSelected = true;
						else
							ParentTable.ClearSelection();
					}
				}

				// Focus can fail while the row is not yet loaded or visible, so it is retried once
				// through the dispatcher.
				if (!Focus())
					this.Dispatcher.BeginInvoke(new Func<bool>(Focus));

			}
			else if (CellDefinitions != null && CellPanel != null)
			{
				var definitions = CellDefinitions.PinOrderedVisibleColumns.ToArray();
				var index = 0;
				// Vertical moves keep the focused column. Left entry lands on the last column and
				// Right entry on the first (index 0).
				if (navigationDirection == NavigationDirection.Up || navigationDirection == NavigationDirection.Down)
				{
					if (CellDefinitions.FocusedColumn != null)
						index = Array.IndexOf(definitions, CellDefinitions.FocusedColumn);
				}
				else if (navigationDirection == NavigationDirection.Left)
				{
					index = definitions.Length - 1;
				}

				// This throws when no column is visible, because index 0 or -1 is outside an empty
				// array.
				NavigateTo(CellPanel.GetCell(definitions[index], true), updateSelection, shouldDoExtendedSelection);
			}
		}

		private void NavigateTo(AdvCellControl cell, bool updateSelection, bool shouldDoExtendedSelection)
		{
			if (cell.IsSelectable)
			{
				if (ParentTable.SelectionMode == SelectionMode.Extended)
				{
					if (shouldDoExtendedSelection)
						ParentTable.ExtendSelection(cell);
					else if (updateSelection)
					{
						ParentTable.ClearSelection();
						cell.IsSelected = true;
					}
				}
				else if (ParentTable.SelectionMode == SelectionMode.Single)
				{
					if (updateSelection)
						cell.IsSelected = true;
				}
			}

			// Focus is retried asynchronously if the cell could not take it yet, for example when
			// it was just realized.
			Keyboard.Focus(cell);
			if (!cell.IsKeyboardFocusWithin)
				Dispatcher.BeginInvoke(new Func<IInputElement, IInputElement>(Keyboard.Focus), cell);

			// Scrolling the column into view waits until ContextIdle, so it runs after layout has
			// placed the newly focused cell.
			Dispatcher.BeginInvoke(((Func<ColumnDefinition, double>)ParentTable.BringIntoView), DispatcherPriority.ContextIdle, cell.CellDefinition);
		}

		/// <summary>
		/// Gets the effective <see cref="CellDefinitions"/> for this row.
		/// </summary>
		/// <returns>The <see cref="ColumnDefinitionCollection"/> that this row will use.</returns>
		protected internal virtual ColumnDefinitionCollection GetEffectiveCellDefinitions()
		{
			if (ParentTable == null)
				return null;

			return ParentTable.ColumnDefinitions;
		}

		/// <summary>
		/// Creates and connects <see cref="AdvCellControl"/> to the <see cref="AdvRowControl"/>.
		/// </summary>
		protected void ConnectCells()
		{
			// The template must be applied before CellPanel can be found by name.
			if (!_IsTemplateApplied)
				ApplyTemplate();

			CellDefinitions = GetEffectiveCellDefinitions();
			if (CellDefinitions != null)
			{
				if (CellPanel == null)
					CellPanel = GetTemplateChild("CellPanel") as AdvCellPanel;

				if (CellPanel != null)
				{
					CellPanel.Visibility = Visibility.Visible;
					CellPanel.Connect(CellDefinitions);
				}
			}
			else if (CellPanel != null)
			{
				CellPanel.Clear();
				CellPanel.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Performs validation on the current cell and rowvalidation on the entire row if row validation rules are set.
		/// </summary>
		/// <returns>True if validation succeeds, otherwise false</returns>
		protected internal virtual bool Validate()
		{
			// We want to make sure that out new item row gets added to the source if any valid cell values are added
			if (Item == this.ItemOwner.Items.CurrentAddItem)
			{
				foreach (var cell in Cells)
				{
					var expr = cell.GetBindingExpression(ContentControl.ContentProperty);
					if (expr != null && !expr.HasError)
						expr.UpdateSource();
				}
			}

			var errs = new List<RowValidationError>();
			foreach (var cell in Cells)
			{
				// Only the first error of each cell and of its editor is collected, so a row lists
				// at most two errors per cell plus one per failing row rule.
				var errors = Validation.GetErrors(cell);
				if (errors.Count > 0)
					errs.Add(new RowValidationError(errors[0].ErrorContent, errors[0].RuleInError));

				if (cell.Editor != null)
				{
					var editorErrors = Validation.GetErrors(cell.Editor);
					if (editorErrors.Count > 0)
						errs.Add(new RowValidationError(editorErrors[0].ErrorContent, editorErrors[0].RuleInError));
				}
			}

			// A locally set ValidationRules list takes precedence. The table's RowValidationRules
			// are used only when the row's value is null.
			var validationRules = (IList<ValidationRule>)GetValue(ValidationRulesProperty) ?? ParentTable.RowValidationRules;
			if (validationRules != null && validationRules.Count > 0)
			{
				// Row rules receive only the proposed values of dirty cells, together with the
				// item. Unchanged columns must be read from the item itself.
				var value = new ProposedCellValueCollection(Item);
				foreach (var cell in Cells.Where(c => c.IsDirty))
				{
					value.Add(new ProposedCellValue(cell.Content, cell.CellDefinition));
				}

				foreach (var validationRule in validationRules)
				{
					var result = validationRule.Validate(value, CultureInfo.CurrentUICulture);
					if (!result.IsValid)
						errs.Add(new RowValidationError(result.ErrorContent, validationRule));
				}
			}

			// The existing collection is updated in place instead of being replaced, so bindings
			// to ValidationErrors see only the differences. Stale errors are removed first,
			// iterating backwards so RemoveAt does not shift indices still to be visited. Then
			// only the new errors are appended.
			if (errs.Count > 0)
			{
				var errorAdded = false;
				for (var i = ValidationErrorsCollection.Count - 1; i >= 0; i--)
				{
					if (!errs.Contains(ValidationErrorsCollection[i]))
						ValidationErrorsCollection.RemoveAt(i);
				}

				foreach (var err in errs)
				{
					if (!ValidationErrorsCollection.Contains(err))
					{
						// The message box appears only when an error not already listed was added.
						// Validating again with the same errors does not pop the dialog again.
						_ValidationErrors.Add(err);
						errorAdded = true;
					}
				}

				if (errorAdded && ErrorNotification == ValidationErrorNotificationType.MessageBox)
					ShowErrorMessageBox();
			}
			else
			{
				if (_ValidationErrors != null)
					_ValidationErrors.Clear();
			}

			// HasError must be set before the adorner step, because SetupValidationErrorAdorner
			// decides from it whether to create or remove the adorner.
			HasError = errs.Count > 0;
			SetupValidationErrorAdorner();

			return !HasError;
		}

		/// <summary>
		/// Sets up the validation error adorner to show errors.
		/// </summary>
		protected virtual void SetupValidationErrorAdorner()
		{
			// The adorner is created only for the ErrorTemplate notification and only once per
			// error episode. It is removed as soon as HasError is false, whatever the notification
			// type.
			if (HasError && _ValidationErrorAdorner == null && ErrorNotification == ValidationErrorNotificationType.ErrorTemplate)
				_ValidationErrorAdorner = new ValidationErrorAdorner(this);
			else if (!HasError && _ValidationErrorAdorner != null)
			{
				_ValidationErrorAdorner.Detach();
				_ValidationErrorAdorner = null;
			}
		}

		/// <summary>
		/// Sets the <see cref="IsDirty"/> property true if something caused a cell edit commit.
		/// </summary>
		/// <param name="cell">The <see cref="AdvCellControl"/> that was committed.</param>
		protected virtual void HandleCellEditCommitted(AdvCellControl cell)
		{
			// Without row editing, each cell commit also finishes the collection's pending add or
			// edit. With row editing, the row only becomes dirty, and the collection edit is
			// finished later in CommitRowEdit.
			if (!IsByRowEditingEnabled)
			{
				if (Item == this.ItemOwner.Items.CurrentAddItem)
					ItemOwner.Items.CommitNew();
				if (ItemOwner.Items.IsEditingItem)
					ItemOwner.Items.CommitEdit();
			}
			else
			{
				_CellEditHasBeenCommitted = true;
				if (!IsDirty)
					IsDirty = true;

				// A row that already shows errors is validated again after each cell commit, so
				// fixed errors disappear at once.
				if (HasError)
					Validate();
			}
		}

		/// <summary>
		/// Prepares the record to be added to the <see cref="VirtualizingCollection"/> and called the EditItem on the underlying collection to get 
		/// the underlying collection into an edit item to enable validation commits.
		/// Also sets <see cref="IsDirty"/> to true.
		/// </summary>
		/// <param name="cell">The <see cref="AdvCellControl"/> that was committed.</param>
		protected virtual bool HandleCellIsDirtyChanged(AdvCellControl cell)
		{
			var collection = ItemOwner.Items;
			var handled = false;

			// The first change in the placeholder row adds a new item. Returning true marks the
			// routed event handled.
			if (IsNewItemPlaceholderRow)
			{
				if (cell.IsDirty)
				{
					collection.AddNewItem();
					handled = true;
				}
			}
			else if (cell.IsDirty)
			{
				if (IsByRowEditingEnabled)
				{
					IsEditing = true;
					IsDirty = true;
				}

				// The collection enters an edit on the item at the first dirty cell, so it can
				// later be committed or cancelled as a unit.
				if (!collection.IsEditingItem)
					collection.EditItem(Item);
			}
			else
			{
				// Without row editing, a cell going clean cancels the collection's pending add or
				// edit.
				if (!IsByRowEditingEnabled)
				{
					if (Item == collection.CurrentAddItem)
						collection.CancelNew();
					if (collection.IsEditingItem)
						collection.CancelEdit();
				}
				else if (!_CellEditHasBeenCommitted)
				{
					// just in case isn't an edit state instead of via CancelEdit
					if (!Cells.Where(c => c.IsDirty).HasItems() && collection.CurrentAddItem != Item)
					{
						if (collection.IsEditingItem)
							collection.CancelEdit();
						IsDirty = false;
					}
				}

			}
			return handled;
		}

		/// <summary>
		/// Sets <see cref="IsCellSelectedWithin"/> to true if something within the row cells is selected.
		/// </summary>
		/// <param name="cell">The <see cref="AdvCellControl"/> that was selected.</param>
		protected virtual void HandleCellSelected(AdvCellControl cell)
		{
			IsCellSelectedWithin = true;
		}

		/// <summary>
		/// Updates <see cref="IsCellSelectedWithin"/> depending on whether any of the row cells is still selected.
		/// </summary>
		/// <param name="cell">The <see cref="AdvCellControl"/> that was unselected.</param>
		protected virtual void HandleCellUnselected(AdvCellControl cell)
		{
			// Selection state is rebuilt from all cells, because another cell in the row may still
			// be selected.
			IsCellSelectedWithin = Cells.Where(c => c.IsSelected).HasItems();
		}

		/// <summary>
		/// Sets IsEditing.
		/// </summary>
		/// <param name="cell">The <see cref="AdvCellControl"/> that is now editing.</param>
		protected virtual void HandleCellIsEditingChanged(AdvCellControl cell)
		{
			// Row editing begins when any cell starts editing, but it never ends here. It ends
			// only through commit or cancel.
			if (!IsByRowEditingEnabled || IsEditing)
				return;

			if (cell.IsEditing)
				IsEditing = true;
		}

		/// <summary>
		/// Goes to the visual state based on the selection state.
		/// </summary>
		/// <param name="state">The selection state.</param>
		protected virtual void GoToSelectionState(RowSelectionState state)
		{
			VisualStateManager.GoToState(this, state.ToString(), true);
		}

		internal void ExtendSelection(MouseEventArgs e, UIElement triggerinElement)
		{
			e.Handled = SelectionExtenderHelper.ExtendSelection(this, triggerinElement);
		}

		internal void UserSetHeight(double height)
		{
			Height = height;
			RaiseEvent(new RoutedEventArgs(UserSetHeightEvent, this));
		}

		internal void FocusNoVisual()
		{
			var header = GetTemplateChild("RowHeader") as FrameworkElement;
			if (header != null)
				header.Focus();
		}

		internal bool DoSelectByClick()
		{
			return ParentTable != null && ParentTable.ProcessClickForSelection(this, Keyboard.Modifiers == ModifierKeys.Control, Keyboard.Modifiers == ModifierKeys.Shift);
		}

		private static class SelectionExtenderHelper
		{
			private static AdvRowControl _PivotRow;

			public static bool ExtendSelection(AdvRowControl pivotRow, UIElement captureElement)
			{
				// Only one drag selection may run at a time. While a pivot is set, further
				// requests are refused.
				if (_PivotRow != null)
					return false;

				if (pivotRow.ParentTable == null)
					return false;

				// An unselected pivot is selected first through the table. If the table refuses,
				// no capture is taken.
				if (!pivotRow.IsSelected)
				{
					if (!pivotRow.ParentTable.ExtendSelection(pivotRow))
						return false;
				}

				if (captureElement.CaptureMouse())
				{
					// The handlers are attached to the element that captured the mouse. They are
					// removed when capture is lost, which mouse up triggers by releasing capture.
					captureElement.MouseMove += pivotRow_MouseMove;
					captureElement.MouseUp += pivotRow_MouseUp;
					captureElement.LostMouseCapture += pivotRow_LostMouseCapture;
					_PivotRow = pivotRow;
				}
				return true;
			}

			private static void pivotRow_MouseMove(object sender, MouseEventArgs e)
			{
				ExtendSelection(e);
			}

			private static void pivotRow_MouseUp(object sender, MouseButtonEventArgs e)
			{
				((UIElement)sender).ReleaseMouseCapture();
			}

			private static void pivotRow_LostMouseCapture(object sender, MouseEventArgs e)
			{
				var element = (UIElement)sender;
				element.MouseMove -= pivotRow_MouseMove;
				element.MouseUp -= pivotRow_MouseUp;
				element.LostMouseCapture -= pivotRow_LostMouseCapture;

				_PivotRow = null;
			}

			private static void ExtendSelection(MouseEventArgs e)
			{
				UIElement relativeElement = _PivotRow.ParentTable.ScrollViewer;
				if (relativeElement == null)
					relativeElement = _PivotRow.ParentTable;

				// The position is measured relative to the scroll viewer when there is one, so the
				// viewport bounds below apply.
				var pos = e.GetPosition(relativeElement);
				AutoScrollForExtendedSelection(pos);

				// The point is clamped into the viewport, with a 5-pixel inset at the top and
				// left, so a pointer dragged outside still hits the nearest visible row and the
				// selection keeps extending while scrolling.
				if (pos.Y < 5)
					pos.Y = 5;
				else if (pos.Y > _PivotRow.ParentTable.ViewportHeight)
					pos.Y = _PivotRow.ParentTable.ViewportHeight;

				if (pos.X < 5)
					pos.X = 5;
				else if (pos.X > _PivotRow.ParentTable.ViewportWidth)
					pos.X = _PivotRow.ParentTable.ViewportWidth;

				var row = new HitTestHelper<AdvRowControl>().FindOne(relativeElement, pos, null);
				if (row != null)
					_PivotRow.ParentTable.ExtendSelection(row);

				e.Handled = true;
			}

			private static void AutoScrollForExtendedSelection(Point pos)
			{
				var sv = _PivotRow.ParentTable.ScrollViewer;
				if (sv == null)
					return;

				double delta = 0;
				// Auto-scroll starts within half a row height of either viewport edge, and the
				// step grows with the distance into that band. For example, with a 24-pixel row
				// and a 300-pixel viewport the band is 12 pixels: a pointer at Y=4 scrolls by -8,
				// and one at Y=295 scrolls by +7.
				var threashold = _PivotRow.StackingHeight / 2;
				var height = _PivotRow.ParentTable.ViewportHeight;
				if (pos.Y < threashold)
					delta = -threashold + pos.Y;
				else if (height - threashold < pos.Y)
					delta = pos.Y - height + threashold;

				if (delta == 0)
					return;

				// With logical scroll units, the pixel delta is converted to viewport units: delta
				// times sv.ViewportHeight divided by the pixel height.
				if (_PivotRow.ParentTable.VerticalScrollUnitsAreLogical)
					delta *= sv.ViewportHeight / height;

				// Scrolling is delayed 40 ms so that mouse moves arriving in quick succession do
				// not scroll several times at once.
				_PivotRow.Dispatcher.SchedualInvoke(TimeSpan.FromMilliseconds(40), new Action<double>(sv.ScrollToVerticalOffset), sv.VerticalOffset + delta);
			}
		}

		#endregion
		#region Click Property Helpers

		private static void HandleMouseDown(object sender, MouseButtonEventArgs e)
		{
			var row = (AdvRowControl)sender;
			// Rows can be nested, so a press inside a child row's visuals is ignored by this row
			// and left to that row.
			if (((DependencyObject)e.OriginalSource).GetVisualParent<AdvRowControl>() != row)
				return;

			// A deferred click is skipped on mouse down so the same click is not processed twice.
			// HandleMouseUp performs it instead.
			if (row.ClickMode == ClickMode.Press && !row._PostponeSelectionForDragDrop)
				row.HandleClick(e);
		}

		private static void HandleMouseUp(object sender, MouseButtonEventArgs e)
		{
			var row = (AdvRowControl)sender;
			// Mouse up clicks when ClickMode is Release, or when a press was postponed for a
			// possible drag.
			if (row.ClickMode == ClickMode.Release || row._PostponeSelectionForDragDrop)
				row.HandleClick(e);
		}

		[Obsolete("This method has been replaced by HandleClick", true)]
		protected virtual void HandleMouseDown(MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// Switching rows first tries to commit the active row's pending edit. The switch is
		/// allowed unless that row still has errors and is set to keep keyboard focus on error.
		/// </summary>
		internal bool CanMakeActiveRow()
		{
			var activeRow = ParentTable.GetActiveRow();
			if (activeRow == this || activeRow == null)
				return true;

			if (activeRow.IsDirty)
				activeRow.CommitEdit(DataGridEditingUnit.Row, true);

			return !activeRow.HasError || !activeRow.KeepKeyboardFocusWhenHasErrorInternal;
		}

		internal static bool IsMouseSelectMode(MouseButtonEventArgs e, MouseSelectMode mode)
		{
			// MouseSelectMode Left accepts only the left button and Right only the right button.
			// Any other mode accepts every button.
			return (mode != MouseSelectMode.Left || e.ChangedButton == MouseButton.Left) && (mode != MouseSelectMode.Right || e.ChangedButton == MouseButton.Right);
		}

		protected virtual void HandleClick(MouseButtonEventArgs e)
		{
			_PostponeSelectionForDragDrop = false;
			// The click is ignored unless the row itself is selectable (not in cell-select mode),
			// the event is unhandled or selection on handled events is allowed, the button matches
			// MouseSelectMode, and the point lies within the row's own height.
			if (!IsSelectableInternal || (e.Handled && !SelectOnHandledMouseEvent) || !IsMouseSelectMode(e, ParentTable.MouseSelectMode) || !HitTestRow(e.GetPosition(this)))
				return;

			// When the row is a drag source and already selected, pressing the mouse must not
			// collapse a multi-row selection, because the press may start a drag. Selection is
			// deferred to mouse up, and the flag is cleared by HandleClick or on mouse leave.
			if (DragDrop.GetIsDragSource(ParentTable) && ParentTable.SelectionMode != SelectionMode.Single && IsSelected)
			{
				if (e.RoutedEvent == MouseDownEvent) //we can't react on mouse up since the drag drop action will not send a mouseup event
				{
					_PostponeSelectionForDragDrop = true;
					return;
				}
			}

			// Selection is refused when the current active row cannot give up focus. That happens
			// when committing its edit leaves errors and it keeps focus on error.
			if (!CanMakeActiveRow())
				return;

			// Focus is taken only for unhandled presses, so a child control that handled the press
			// keeps its own focus.
			if (!e.Handled)
				EnsureFocused();

			e.Handled |= DoSelectByClick();
		}

		/// <summary>
		/// Ensures that this <see cref="AdvRowControl"/> is focused.
		/// </summary>
		protected virtual void EnsureFocused()
		{
			if (IsKeyboardFocusWithin)
				return;

			if (!Focus())
				Dispatcher.BeginInvoke(new Func<bool>(Focus));
		}

		#endregion
		/// <summary>
		/// Only removed errors are handled. An error disappearing from a child triggers row
		/// validation again, so HasError can clear without a new commit.
		/// </summary>
		private static void HandleValidationErrorEvent(object sender, ValidationErrorEventArgs e)
		{
			if (e.Action != ValidationErrorEventAction.Removed)
				return;

			var row = sender as AdvRowControl;
			if (row != null && row.HasError)
				row.Validate();
		}

		private static void HandleCellEditCommitted(object sender, RoutedEventArgs e)
		{
			var cell = e.OriginalSource as AdvCellControl;
			// The cell routed events bubble through nested rows, so each handler acts only for
			// cells that belong directly to this row.
			if (cell != null && cell.ParentRow == sender)
				((AdvRowControl)sender).HandleCellEditCommitted(cell);
		}

		private static void HandleCellIsDirtyChanged(object sender, RoutedEventArgs e)
		{
			var row = (AdvRowControl)sender;
			var cell = (AdvCellControl)e.OriginalSource;
			if (cell.ParentRow == row)
				e.Handled = row.HandleCellIsDirtyChanged(cell);
		}

		private static void HandleCellSelected(object sender, RoutedEventArgs e)
		{
			var row = (AdvRowControl)sender;
			var cell = (AdvCellControl)e.OriginalSource;
			if (cell.ParentRow == row)
				row.HandleCellSelected(cell);
		}

		private static void HandleCellUnselected(object sender, RoutedEventArgs e)
		{
			var row = (AdvRowControl)sender;
			var cell = (AdvCellControl)e.OriginalSource;
			if (cell.ParentRow == row)
				row.HandleCellUnselected(cell);
		}

		private static void HandleCellIsEditingChanged(object sender, RoutedEventArgs e)
		{
			var row = (AdvRowControl)sender;
			var cell = (AdvCellControl)e.OriginalSource;
			if (cell.ParentRow == row)
				row.HandleCellIsEditingChanged(cell);
		}

		private void HandleVirtualizingItemWrapperPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "IsLoading")
				return;

			// Loading is finished before Item is swapped, so OnDataLoaded runs while Item is still
			// the wrapper.
			IsDataLoading = false;
			var wi = (VirtualizingItemWrapper)sender;
			wi.PropertyChanged -= HandleVirtualizingItemWrapperPropertyChanged;
			Item = DataContext = wi.Item;
		}

		private void HandleIsDirtyChanged()
		{
			OnIsDirtyChanged();
		}

		private void HandleIsHighlightedChanged(bool newIsHighlighted)
		{
			VisualStateManager.GoToState(this, newIsHighlighted ? "IsHighlighted" : "NotHighlighted", true);
		}

		private void HandleParentTableIsActiveChanged(object sender, EventArgs e)
		{
			EnsureSelectionState();
		}

		/// <summary>
		/// The visual state updates even on unconnected rows. The table is notified during
		/// connection too, but Selected and Unselected are raised only for fully connected rows.
		/// </summary>
		private void HandleIsSelectedChanged(bool newIsSelected)
		{
			EnsureSelectionState();

			if (!IsConnected && !IsConnecting)
				return;
			ParentTable.NotifyIsSelectedChanged(this);

			if (!IsConnected)
				return;

			if (newIsSelected)
				OnSelected();
			else
				OnUnselected();
		}

		private void HandleIsCellSelectedWithinChanged()
		{
			EnsureSelectionState();
			OnIsCellSelectedWithinChanaged();
		}

		private void HandleCellDefinitionsSelectedColumnsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			EnsureSelectionState();
		}

		private void HandlePinChanged()
		{
			OnPinChanged();
		}

		private static void HandleEditorDialogWindowOpening(object sender, RoutedEventArgs e)
		{
			((AdvRowControl)sender).HandleEditorDialogWindowOpening((Window)e.OriginalSource);
		}

		/// <summary>
		/// Only dialogs opened for this row's item are handled. For the placeholder row, the dialog
		/// is given a new item. An item created without adding it is preferred, because it is added
		/// only on OK. Otherwise AddNew is used, and the new item is removed on Cancel.
		/// </summary>
		internal virtual void HandleEditorDialogWindowOpening(Window window)
		{
			if (window.Content != Item)
				return;

			if (IsNewItemPlaceholderRow)
			{
				var canceled = false;
				object newItem = null;

				if (ItemOwner.Items.CanAddNewItem)
				{
					newItem = ItemOwner.Items.CreateNewItemWithoutAdding(out canceled);
					if (newItem != null && !canceled)
					{
						var ieo = newItem as IEditableObject;
						if (ieo != null)
							ieo.BeginEdit();

						window.Closed += HandleDialogWindowClosedToAddNewItem;
					}
				}

				// AddNew is used only when the first path produced no item and was not cancelled.
				if (newItem == null && !canceled && ItemOwner.Items.CanAddNew)
				{
					newItem = ItemOwner.Items.AddNew();
					if (newItem != null)
					{
						ItemOwner.Items.EditItem(newItem);
						window.Closed += HandleDialogWindowClosedForNewItemAdded;
					}
				}

				// When no new item could be created, the dialog's content becomes null.
				window.Content = newItem;
				return;
			}

			// An existing item is put into edit only when no other edit is open. Its close handler
			// commits on OK and cancels on Cancel.
			if (!ParentTable.Items.IsEditingItem)
			{
				ParentTable.Items.EditItem(Item);
				window.Closed += HandleEditorDialogWindowClosedForEditingItem;
			}
		}

		private void HandleDialogWindowClosedToAddNewItem(object sender, EventArgs e)
		{
			var window = (Window)sender;
			window.Closed -= HandleDialogWindowClosedToAddNewItem;

			// A null DialogResult, from closing without choosing, is treated as Cancel.
			if (window.DialogResult ?? false)
			{
				var ieo = window.Content as IEditableObject;
				if (ieo != null)
					ieo.EndEdit();

				ItemOwner.Items.AddNewItem(window.Content);
			}
			else
			{
				var ieo = window.Content as IEditableObject;
				if (ieo != null)
					ieo.CancelEdit();
			}
		}

		private void HandleDialogWindowClosedForNewItemAdded(object sender, EventArgs e)
		{
			var window = (Window)sender;
			window.Closed -= HandleDialogWindowClosedForNewItemAdded;

			if (window.DialogResult ?? false)
			{
				// After an AddNew dialog is accepted, focus moves to the active cell of the row
				// that now shows the added item.
				var row = ParentTable.ContainerFromItem(ItemOwner.Items.CurrentAddItem, false);
				if (row != null)
				{
					var cell = row.GetActiveCell();
					if (cell != null && !cell.Focus())
						this.Dispatcher.BeginInvoke(new Func<bool>(cell.Focus));
				}
			}
			else
			{
				// The edit is cancelled before CancelNew, so the collection is no longer editing
				// when the new item is removed.
				ItemOwner.Items.CancelEdit();
				ItemOwner.Items.CancelNew();
			}
		}

		private void HandleEditorDialogWindowClosedForEditingItem(object sender, EventArgs e)
		{
			var window = (Window)sender;
			window.Closed -= HandleEditorDialogWindowClosedForEditingItem;

			if (window.DialogResult ?? false)
			{
				// Pending cell values are dropped before the commit so they do not overwrite what
				// the dialog saved.
				if (IsDirty)
				{
					foreach (var cell in Cells)
					{
						if (cell.IsDirty)
							cell.ClearPendingChanges();
					}
				}
				ParentTable.Items.CommitEdit();
			}
			else
			{
				// A cancelled dialog leaves an edit open when the row has in-row changes, so those
				// are not lost.
				if (!IsDirty && ParentTable.Items.IsEditingItem)
					ParentTable.Items.CancelEdit();
			}
		}

		/// <summary>
		/// Precedence is: row selected, then a cell selected within, then all columns selected in
		/// the table, then unselected. Each selected state has an inactive variant used when the
		/// table is focus-aware and not active.
		/// </summary>
		private RowSelectionState GetSelectionState()
		{
			RowSelectionState state;
			if (IsSelected)
			{
				if (ParentTable != null && ParentTable.IsSelectionFocusAware && !ParentTable.IsActive)
					state = RowSelectionState.SelectedInactive;
				else
					state = RowSelectionState.Selected;
			}
			else if (IsCellSelectedWithin)
			{
				if (ParentTable != null && ParentTable.IsSelectionFocusAware && !ParentTable.IsActive)
					state = RowSelectionState.CellSelectedWithinInactive;
				else
					state = RowSelectionState.CellSelectedWithin;
			}
			else if (ParentTable != null && ParentTable.AllSelected)
			{
				if (ParentTable.IsSelectionFocusAware && !ParentTable.IsActive)
					state = RowSelectionState.AllColumnsSelectedInactive;
				else
					state = RowSelectionState.AllColumnsSelected;
			}
			else
				state = RowSelectionState.Unselected;

			return state;
		}

		private void EnsureSelectionState()
		{
			var state = GetSelectionState();
			SelectionState = state;

			GoToSelectionState(state);
		}

		/// <summary>
		/// While the row is in any selected state, it listens to the table's IsActiveChanged so it
		/// can switch between active and inactive visuals. The subscription is added only when
		/// entering from Unselected, not when moving between selected states or toggling
		/// active and inactive. It is removed when the row returns to Unselected.
		/// </summary>
		private void HandleSelectionStateChanged(RowSelectionState oldSelectionState, RowSelectionState newSelectionState)
		{
			if (ParentTable == null || !ParentTable.IsSelectionFocusAware)
				return;

			if (newSelectionState == RowSelectionState.Unselected)
				ParentTable.IsActiveChanged -= HandleParentTableIsActiveChanged;
			else if (newSelectionState == RowSelectionState.Selected && oldSelectionState == RowSelectionState.Unselected)
				ParentTable.IsActiveChanged += HandleParentTableIsActiveChanged;
			else if (newSelectionState == RowSelectionState.CellSelectedWithin && oldSelectionState == RowSelectionState.Unselected)
				ParentTable.IsActiveChanged += HandleParentTableIsActiveChanged;
			else if (newSelectionState == RowSelectionState.AllColumnsSelected && oldSelectionState == RowSelectionState.Unselected)
				ParentTable.IsActiveChanged += HandleParentTableIsActiveChanged;
		}

		/// <summary>
		/// Without a binding on IsSelected, the table decides the row's selection. With a binding,
		/// the bound value wins and the table's SelectedItem or SelectedItems is updated to match
		/// it.
		/// </summary>
		private void ResolveIsSelectedOnConnection(object item)
		{
			var bindingExp = this.GetBindingExpression(IsSelectedProperty);
			if (bindingExp == null)
			{
				IsSelected = ParentTable.ShouldRowBeSelected(this);
			}
			else
			{
				bindingExp.UpdateTarget();
				if (IsSelected)
				{
					if (ParentTable.SelectionMode == SelectionMode.Single)
					{
						ParentTable.SelectedItem = item;
					}
					else
					{
						var items = ParentTable.SelectedItems;
						if (!items.Contains(item))
							items.Add(item);
					}
				}
				else
				{
					if (ParentTable.SelectionMode == SelectionMode.Single && ParentTable.SelectedItem == item)
						ParentTable.SelectedItem = null;
					else
					{
						var items = ParentTable.SelectedItems;
						if (items.Contains(item))
							items.Remove(item);
					}
				}
			}
		}

		/// <summary>
		/// A pending add is committed before the cells push their values. The collection edit is
		/// committed after them, so the item holds every cell's value.
		/// </summary>
		private void CommitRowEdit()
		{
			var collection = ItemOwner.Items;
			if (Item == collection.CurrentAddItem)
				collection.CommitNew();

			foreach (var cell in Cells.Where(cell => cell.IsDirty))
			{
				cell.CommitPendingChanges();
			}

			if (collection.IsEditingItem)
				collection.CommitEdit();

			_CellEditHasBeenCommitted = false;
			IsDirty = false;
		}

		private void CancelRowEdit()
		{
			var collection = ItemOwner.Items;
			// Cancelling a row that is a pending add removes the item. The row disconnects before
			// CancelNew so it no longer refers to the discarded item.
			if (Item == collection.CurrentAddItem)
			{
				if (collection.IsEditingItem)
					collection.CancelEdit();

				Disconnect(false);
				collection.CancelNew();
			}
			else if (collection.IsEditingItem && collection.CanCancelEdit)
			{
				collection.CancelEdit();

				foreach (var cell in Cells)
				{
					var binding = cell.GetBindingExpression(ContentControl.ContentProperty);
					if (binding != null)
						binding.UpdateTarget();
				}
			}
			else
			{
				foreach (var cell in Cells)
				{
					if (cell.IsDirty)
						cell.ClearPendingChanges();
				}
			}

			// The row is validated again after the cancel. It leaves editing unless errors remain
			// and the row keeps focus on error.
			Validate();

			if (!HasError || !KeepKeyboardFocusWhenHasErrorInternal)
			{
				if (collection.IsEditingItem)
					collection.CancelEdit();
				_CellEditHasBeenCommitted = false;
				IsEditing = false;
				IsDirty = false;
			}
		}

		private bool FireBeforeSelected()
		{
			var args = new RoutedEventArgs(BeforeSelectedEvent, this);
			OnBeforeSelected(args);

			return args.Handled;
		}

		/// <summary>
		/// Shared cancel path. The editing cell, if any, is always cancelled first. The row edit is
		/// cancelled only while IsEditing is true, and then according to the two flags.
		/// </summary>
		private void CancelEdit(bool alwaysCancelRowEdit, bool neverCancelRowEdit)
		{
			// This is sampled before the cell's CancelEdit, because cancelling clears the cell's
			// dirty state.
			var cellIsDirty = false; // we want to prevent the row edit from being canceled if a cell is dirty
			// SingleOrDefault throws if more than one cell reports IsEditing, so at most one cell
			// may edit at a time.
			var editingCell = Cells.SingleOrDefault(c => c.IsEditing);
			if (editingCell != null)
			{
				cellIsDirty = editingCell.IsDirty;
				editingCell.CancelEdit();
			}

			if (!IsEditing)
				return;

			var cancelRowEdit = alwaysCancelRowEdit;
			// With neither flag set, escaping out of a dirty cell only reverts that cell. A second
			// cancel, with no dirty cell left, reverts the whole row.
			if (!cancelRowEdit && !neverCancelRowEdit)
				cancelRowEdit = !cellIsDirty;

			if (cancelRowEdit)
				CancelRowEdit();
		}

		/// <summary>
		/// Shared commit path for both editing units. It returns true when there is nothing to
		/// commit: the row is not connected, has no cells, or uses row editing without being dirty.
		/// It returns false only when row validation fails.
		/// </summary>
		private bool CommitEdit(bool alwaysCommitRowEdit, bool neverCommitRowEdit, bool exitEditingMode)
		{
			if (!IsConnected || !HasCells || (IsByRowEditingEnabled && !IsDirty))
				return true;

			var cellIsDirty = false; // we want to prevent the row edit from being committed if a cell is dirty

			// Every dirty or editing cell is committed, even if the row edit is later held back. A
			// cell counts as still dirty when its dialog editor holds uncommitted changes, and
			// that keeps the row edit open in the default mode.
			foreach (var cell in Cells.Where(c => c.IsDirty || c.IsEditing))
			{
				// If a dialog window was opened and a change was made and it's only on the editor and the validation rule is bound to the editor property it will
				// not cause this value to be committed it will be committed when the window closes because we tell it's editor property to commit.
				cellIsDirty |= cell.Editor != null ? cell.Editor.IsDirty : cell.IsDirty;
				cell.CommitEdit(exitEditingMode);
			}

			// Without row editing, each cell commit stands on its own. The only row-level step is
			// finishing a pending add, and validation is skipped.
			if (!IsByRowEditingEnabled)
			{
				if (ItemOwner.Items.IsAddingNew)
					ItemOwner.Items.CommitNew();

				return true;
			}

			// When validation fails, the row edit stays open, IsEditing is left as it is, and the
			// caller gets false. Navigation uses that to keep focus on the row.
			if (Validate())
			{
				// With neither flag set, the row edit is committed only when no cell is still
				// dirty after its own commit.
				var commitRowEdit = alwaysCommitRowEdit;
				if (!commitRowEdit && !neverCommitRowEdit)
					commitRowEdit = !cellIsDirty;

				if (commitRowEdit)
				{
					CommitRowEdit();
					if (exitEditingMode)
						IsEditing = false;
				}

				return true;
			}

			// validation failed
			return false;
		}

		private void ShowErrorMessageBox()
		{
			if (ValidationErrors.Count == 0)
				return;

			// With a custom dialog style, the whole error list is shown. The default dialog shows
			// only the first error.
			var dialog = new DialogWindow { HasCancelButton = false, Style = ParentTable.ErrorNotificationDialogBoxStyle };

			if (dialog.Style != null)
				dialog.Content = ValidationErrors;
			else
				dialog.Content = ValidationErrors[0];

			dialog.Owner = Window.GetWindow(this);
			if (dialog.Icon == null && dialog.Owner != null)
				dialog.Icon = dialog.Owner.Icon;
			dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			dialog.ShowDialog();
		}

		#region Row Adorner For Validation Error

		private sealed class ValidationErrorAdorner : Adorner
		{
			private readonly AdvRowControl _Row;
			private readonly VisualCollection _VisualChildren;

			/// <summary>
			/// The adorner attaches to the validation adorner site when one is set, otherwise to
			/// the row itself.
			/// </summary>
			public ValidationErrorAdorner(AdvRowControl adornedRow)
				: base((UIElement)Validation.GetValidationAdornerSite(adornedRow) ?? adornedRow)
			{
				_Row = adornedRow;
				var control = new Control { Template = Validation.GetErrorTemplate(_Row) };
				if (control.Template != null)
				{
					_VisualChildren = new VisualCollection(this) { control };
					control.DataContext = _Row.ValidationErrors;
					var layer = GetAdornerLayer();
					if (layer != null)
						layer.Add(this);
				}
			}

			public void Detach()
			{
				var layer = GetAdornerLayer();
				if (layer != null)
					layer.Remove(this);
			}

			private AdornerLayer GetAdornerLayer()
			{
				// The table's adorner layer is preferred over the row's own.
				return AdornerLayer.GetAdornerLayer(_Row.ParentTable) ?? AdornerLayer.GetAdornerLayer(_Row);
			}

			protected override Visual GetVisualChild(int index)
			{
				return _VisualChildren[0];
			}

			protected override int VisualChildrenCount
			{
				get { return 1; }
			}

			protected override Size MeasureOverride(Size constraint)
			{
				// The error template is sized to the adorned element, so it overlays it exactly.
				var size = AdornedElement.RenderSize;
				var child = (Control)_VisualChildren[0];
				child.Width = size.Width;
				child.Height = size.Height;
				child.Measure(size);
				return child.DesiredSize;
			}

			protected override Size ArrangeOverride(Size finalSize)
			{
				((Control)_VisualChildren[0]).Arrange(new Rect(0.0, 0.0, finalSize.Width, finalSize.Height));
				return finalSize;
			}
		}

		#endregion
		#region Internal DependencyProperty Fields

		private static TemporarilyConnectedInstanceManager _TemporarilyConnectedInstanceHandler;
		protected bool _IsTemplateApplied;
		ValidationErrorAdorner _ValidationErrorAdorner;
		bool _IsDataLoading;
		ObservableCollection<RowValidationError> _ValidationErrors;
		ColumnDefinitionCollection _CellDefinitions;
		bool _CellEditHasBeenCommitted;
		bool _PostponeSelectionForDragDrop;

		protected internal enum RowSelectionState
		{
			Unselected,
			Selected,
			CellSelectedWithin,
			AllColumnsSelected,
			SelectedInactive,
			CellSelectedWithinInactive,
			AllColumnsSelectedInactive,
		}

		#endregion
	}
}
