/*
 * Lays out column presenters in a clipping canvas: columns pinned left and right stay fixed, and
 * unpinned columns scroll and are clipped to the gap between them. Initialize must run first. It
 * stores the owning presenter, subscribes to its horizontal scroll and column definition events,
 * and creates the pin separators. Measure sums column widths, assigns alternation indexes and sets
 * the shared header height. Arrange places right-pinned columns from the viewport's right edge,
 * then left-pinned ones from zero, then the scrolled unpinned ones. Separators live in the
 * presenter's parent Grid and are moved with a TranslateTransform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using DevComponents.WPF.Controls.Annotations;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Arranges columns
	/// </summary>
	[System.ComponentModel.DesignTimeVisible(false)]
	public class ColumnsPresenterPanel : Canvas
	{
		#region Fields

		/// <summary>
		/// Set by Initialize, and read unconditionally by measure, so layout before Initialize
		/// throws.
		/// </summary>
		private ColumnsPresenter _ColumnsPresenter;
		/// <summary>
		/// Created lazily only when pinned columns exist on that side, and later collapsed rather
		/// than removed.
		/// </summary>
		private PinnedColumnsSeparator _LeftPinSeparator;
		private PinnedColumnsSeparator _RightPinSeparator;

		/// <summary>
		/// Added to the header height to give the arranged column height; a NaN value makes arrange
		/// use the full final height.
		/// </summary>
		private double _MaxViewportHeight;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public ColumnsPresenterPanel()
		{
			ClipToBounds = true;
		}

		#endregion

		#region Public Properties

		internal PinnedColumnsSeparator LeftPinSeparator
		{
			get { return _LeftPinSeparator; }
		}

		internal PinnedColumnsSeparator RightPinSeparator
		{
			get { return _RightPinSeparator; }
		}

		/// <summary>
		/// Measures on demand with unlimited space so a width is available before layout runs; 0
		/// when no separator exists yet.
		/// </summary>
		internal double LeftPinSeparatorWidth
		{
			get
			{
				if (_LeftPinSeparator != null)
				{
					if (!_LeftPinSeparator.IsMeasureValid)
					{
						_LeftPinSeparator.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					}
					return _LeftPinSeparator.DesiredSize.Width;
				}
				return 0;
			}
		}

		internal double RightPinSeparatorWidth
		{
			get
			{
				if (_RightPinSeparator != null)
				{
					if (!_RightPinSeparator.IsMeasureValid)
					{
						_RightPinSeparator.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					}
					return _RightPinSeparator.DesiredSize.Width;
				}
				return 0;
			}
		}

		internal double MaxViewportHeight
		{
			get { return _MaxViewportHeight; }
			set
			{
				// Negative values are ignored and equal values skip a layout pass; NaN passes this
				// check because NaN comparisons are false.
				if (value == _MaxViewportHeight || value < 0)
					return;

				_MaxViewportHeight = value;
				InvalidateMeasure();
			}
		}

		#endregion

		#region Public Methods
		internal void Initialize(ColumnsPresenter columnsPresenter)
		{
			_ColumnsPresenter = columnsPresenter;

			if (_ColumnsPresenter.ColumnScroll != null)
			{
				_ColumnsPresenter.ColumnScroll.ScrollChanged += HandleScrollChanged;
			}

			if (_ColumnsPresenter.ColumnDefinitions != null)
			{
				// A null old collection means only subscribing, with nothing to unsubscribe.
				NotifyColumnDefinitionsChanged(null, _ColumnsPresenter.ColumnDefinitions);
			}

			EnsureColumnPinSeparators();
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// Indexes cycle over visible columns in child order; with a count of 3, five columns
			// get 0,1,2,0,1.
			int alternationStep = 0;
			int alternationCount = _ColumnsPresenter.ColumnDefinitions != null ? _ColumnsPresenter.ColumnDefinitions.AlternationCount : 0;

			double desiredWidth = 0;
			double desiredHeight = 0;
			double headerHeight = 0;

			foreach (ColumnPresenter column in InternalChildren.OfType<ColumnPresenter>().Where(c => c.Visibility != Visibility.Collapsed))
			{
				MeasureColumn(column, availableSize.Height);

				Size size = column.DesiredSize;
				desiredHeight = Math.Max(size.Height, desiredHeight);
				headerHeight = Math.Max(column.HeaderHeight, headerHeight);

				// A fixed pixel width wins over the measured width, matching what GetArrangeWidth
				// uses in arrange.
				if (!double.IsNaN(column.ColumnDefinition.PixelWidth))
				{
					desiredWidth += column.ColumnDefinition.PixelWidth;
				}
				else
				{
					desiredWidth += column.DesiredSize.Width;
				}

				// A count of 0 or 1 turns alternation off, and any earlier local index is cleared.
				if (alternationCount > 1)
				{
					column.AlternationIndex = alternationStep++;
					if (alternationStep >= alternationCount)
						alternationStep = 0;
				}
				else
					column.ClearValue(ColumnPresenter.AlternationIndexProperty);
			}

			// The tallest header becomes the shared header height, which arrange adds to
			// MaxViewportHeight.
			_ColumnsPresenter.HeaderHeight = headerHeight;

			if (_LeftPinSeparator != null)
			{
				_LeftPinSeparator.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				desiredWidth += _LeftPinSeparator.DesiredSize.Width;
			}
			if (_RightPinSeparator != null)
			{
				_RightPinSeparator.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				desiredWidth += _RightPinSeparator.DesiredSize.Width;
			}

			Size desiredSize = new Size(desiredWidth, desiredHeight);
			return desiredSize;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			List<ColumnPresenter> columns = InternalChildren.OfType<ColumnPresenter>().Where(c => c.ColumnDefinition.Visibility != Visibility.Collapsed).ToList();

			// With a header of 30 and MaxViewportHeight 200, columns get height 230 whatever the
			// final height is.
			double maxViewportHeight = double.IsNaN(MaxViewportHeight) ? finalSize.Height : Math.Max(0.0, this._ColumnsPresenter.HeaderHeight + MaxViewportHeight);
			Rect columnRect = new Rect(0, 0, 0, maxViewportHeight);

			#region Arrange Right Presenter Columns

			// Ends as the left edge of the right-pinned area, including its separator; unpinned
			// columns are clipped at this x.
			double columnWidthsLeft = finalSize.Width;

			// MinValue means no right-pinned column has been seen yet, so the viewport width is
			// computed at most once.
			double viewportWidth = double.MinValue;
			// Reversing places the last column flush against the viewport edge; a viewport of 500
			// with widths 80 then 60 puts them at 360 and 440.
			foreach (ColumnPresenter column in columns.Where(c => c.ColumnDefinition.Pin == ColumnPin.Right).Reverse())
			{
				column.ClearValue(UIElement.ClipProperty);
				if (viewportWidth == double.MinValue)
				{
					viewportWidth = GetViewportWidthPixels();
					columnRect.X = viewportWidth;
				}
				columnRect.Width = GetArrangeWidth(column);
				columnRect.X -= columnRect.Width;

				column.Arrange(columnRect);
				columnWidthsLeft = columnRect.X;
			}

			// The separator goes just left of the first right-pinned column and is moved by
			// transform because it is not a child of this canvas.
			if (viewportWidth != double.MinValue && _RightPinSeparator != null)
			{
				columnRect.X = columnRect.X - _RightPinSeparator.DesiredSize.Width;
				TranslateTransform transform = _RightPinSeparator.GetTransform<TranslateTransform>(true);
				transform.X = columnRect.X;
				_RightPinSeparator.Height = maxViewportHeight;
				columnWidthsLeft = columnRect.X;
			}

			#endregion  // Arrange Right Presenter Columns

			columnRect.X = 0;

			#region Arrange Left Presenter Columns

			// The right edge of the left-pinned area plus its separator; unpinned columns left of
			// it are clipped.
			double pinnedLeftColumnsRight = 0;

			foreach (ColumnPresenter column in columns.Where(c => c.ColumnDefinition.Pin == ColumnPin.Left))
			{
				column.ClearValue(UIElement.ClipProperty);
				columnRect.Width = GetArrangeWidth(column);
				column.Arrange(columnRect);
				columnRect.X += columnRect.Width;
				pinnedLeftColumnsRight = columnRect.X;
			}

			// A collapsed separator measured to zero width, so it leaves no gap here.
			if (_LeftPinSeparator != null)
			{
				_LeftPinSeparator.Height = maxViewportHeight;
				TranslateTransform transform = _LeftPinSeparator.GetTransform<TranslateTransform>(true);
				transform.X = columnRect.X;
				columnRect.X = columnRect.X + _LeftPinSeparator.DesiredSize.Width;
				pinnedLeftColumnsRight = columnRect.X;
			}

			#endregion

			#region Arrange Non Pinned Column Team
			{
				// Unpinned columns start after the pinned area, shifted left by the scroll offset:
				// a pinned area of 120 and an offset of 50 start the first at 70.
				double viewportOffset = _ColumnsPresenter != null && _ColumnsPresenter.ColumnScroll != null ? _ColumnsPresenter.ColumnScroll.HorizontalOffset : 0;
				columnRect.X -= viewportOffset;

				foreach (ColumnPresenter column in columns.Where(c => c.ColumnDefinition.Pin == ColumnPin.NotPinned))
				{
					columnRect.Width = GetArrangeWidth(column);

					Rect clipRect = new Rect(0, 0, columnRect.Width, columnRect.Height);

					// Holds only when right-pinned columns were arranged; otherwise viewportWidth
					// is still MinValue.
					if (columnWidthsLeft < viewportWidth && columnRect.X + columnRect.Width > columnWidthsLeft)
					{
						// Clip right of presenter
						clipRect.Width = Math.Max(0, columnWidthsLeft - columnRect.X);
					}

					// A column at x 70 with width 100 and a pinned edge at 120 gets a clip with x
					// 50 and width 50.
					if (pinnedLeftColumnsRight > 0.0 && columnRect.X < pinnedLeftColumnsRight)
					{
						// Clip left of presenter
						clipRect.Width = Math.Max(0, clipRect.Width - (pinnedLeftColumnsRight - columnRect.Left));
						clipRect.X = pinnedLeftColumnsRight - columnRect.Left;
					}

					// A clip is set only when something is cut off, so fully visible columns stay
					// unclipped.
					if (clipRect.X > 0.0 || clipRect.Width < columnRect.Width)
					{
						column.Clip = new RectangleGeometry(clipRect);
					}
					else
					{
						column.ClearValue(UIElement.ClipProperty);
					}

					column.Arrange(columnRect);
					columnRect.X += columnRect.Width;
				}
			}
			#endregion

			return finalSize;
		}

		/// <summary>
		/// Moves both subscriptions to the new collection so a replaced collection stops driving
		/// this panel's layout.
		/// </summary>
		internal void NotifyColumnDefinitionsChanged(ColumnDefinitionCollection oldDefinitions, ColumnDefinitionCollection newDefinitions)
		{
			if (oldDefinitions != null)
			{
				oldDefinitions.RenderDataInvalidated -= HandleColumnDefinitionsRenderDataInvalidated;
				oldDefinitions.PropertyChanged -= HandleColumnDefinitionsPropertyChanged;
			}

			if (newDefinitions != null)
			{
				newDefinitions.RenderDataInvalidated += HandleColumnDefinitionsRenderDataInvalidated;
				newDefinitions.PropertyChanged += HandleColumnDefinitionsPropertyChanged;
			}
		}

		#endregion
		
		#region Columns Layout Helpers
		#region GetArrangeWidth(ColumnPresenter column)

		/// <summary>
		/// Gets width of the columnPresenter.
		/// </summary>
		protected virtual double GetArrangeWidth(ColumnPresenter column)
		{
			// Collapsed presenters take no space even though arrange still calls Arrange on them.
			if (column.Visibility == Visibility.Collapsed)
				return 0.0;

			if (!double.IsNaN(column.ColumnDefinition.PixelWidth))
				return column.ColumnDefinition.PixelWidth;
			return column.DesiredSize.Width;
		}
		#endregion

		#region MeasureColumn(ColumnPresenter column, double measureHeight)

		/// <summary>
		/// Auto-sizing or unset widths are measured with unlimited width so they report their
		/// natural size, which auto-size columns then register with their definition.
		/// </summary>
		private static void MeasureColumn(ColumnPresenter column, double measureHeight)
		{
			double measureWidth;
			double pixelColWidth = column.ColumnDefinition.PixelWidth;
			bool autoSizing = column.ColumnDefinition.IsAutoSizing;
			if (autoSizing || double.IsNaN(pixelColWidth))
				measureWidth = double.PositiveInfinity;
			else
				measureWidth = pixelColWidth;

			column.Measure(new Size(measureWidth, measureHeight));
			if (autoSizing)
			{
				column.ColumnDefinition.RegisterWidthForAutoSize(column.DesiredSize.Width, false);
			}
		}
		#endregion
		#endregion
		#region Private Methods

		/// <summary>
		/// Gives the x where right-pinned columns end.
		/// </summary>
		private double GetViewportWidthPixels()
		{
			double viewportWidth = 0;
			AdvTabularControl control = _ColumnsPresenter.ColumnsOwner as AdvTabularControl;
			if (control != null)
			{
				AdvTabularControlPanel panel = control.ItemsHost as AdvTabularControlPanel;
				if (panel != null)
				{
					// Maps the owner panel's available width from this panel into the owner
					// panel's coordinates; with an offset of 40 and a width of 600 the result is
					// 560. This path skips the row-header subtraction below.
					Rect viewportRect = this.TransformToVisual(panel).TransformBounds(new Rect(0, 0, panel.AvailableWidth, 20));
					return viewportRect.Width - viewportRect.X;
				}
			}

			// Fallback when there is no owner panel: the scroll viewer's usable width, reduced by
			// the row header width for grid owners.
			if (viewportWidth == 0 || double.IsNaN(viewportWidth))
			{
				viewportWidth = _ColumnsPresenter.ColumnScroll.UsableActualWidth();

			}
			AdvGrid grid = control as AdvGrid;
			if (grid != null)
				viewportWidth -= grid.RowHeaderWidth;

			return viewportWidth;
		}

		/// <summary>
		/// Ignored until loaded. Visibility and pin changes refresh the separators first, then
		/// every reason remeasures.
		/// </summary>
		void HandleColumnDefinitionsRenderDataInvalidated(object sender, ColumnRenderDataInvidatedEventArgs e)
		{
			if (!IsLoaded)
				return;


			if (e.Reason == ColumnRenderDataInvlidatedReason.ColumnVisibility ||
				e.Reason == ColumnRenderDataInvlidatedReason.ColumnPinChanged)
			{
				EnsureColumnPinSeparators();
			}

			InvalidateMeasure();
		}

		/// <summary>
		/// Only the alternation count matters here, since measure assigns the alternation indexes.
		/// </summary>
		private void HandleColumnDefinitionsPropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.Property == ColumnDefinitionCollection.AlternationCountProperty)
			{
				InvalidateMeasure();
			}
		}

		private void HandleScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Scroll events bubble from nested viewers, so only the column viewer's own horizontal
			// changes re-arrange; column sizes are unchanged, so no remeasure is needed.
			if (e.OriginalSource == _ColumnsPresenter.ColumnScroll)
			{
				if (e.HorizontalChange != 0 || e.ViewportWidthChange != 0 || e.ExtentWidthChange != 0)
				{
					InvalidateArrange();
				}
			}
		}

		/// <summary>
		/// Shows, creates or collapses each separator from the visible pinned columns; both
		/// collapse when the owner turns separators off.
		/// </summary>
		private void EnsureColumnPinSeparators()
		{
			if (_ColumnsPresenter == null || _ColumnsPresenter.ColumnDefinitions == null) 
				return;

			if (_ColumnsPresenter.ColumnsOwner != null && _ColumnsPresenter.ColumnsOwner.ShowPinnedColumnOrRowSeparator)
			{
				// Grid lines on every definition follow ShowGridLines, but only while separators
				// are enabled.
				Visibility gridVisibility = _ColumnsPresenter.ColumnDefinitions.ShowGridLines ? Visibility.Visible : Visibility.Collapsed;
				foreach (ColumnDefinition column in _ColumnsPresenter.ColumnDefinitions)
				{
					column.GridLineVisibility = gridVisibility;
				}

				ColumnDefinition[] leftPinnedColumns = _ColumnsPresenter.ColumnDefinitions.Where(c => c.Pin == ColumnPin.Left && c.Visibility != Visibility.Collapsed).ToArray();
				ColumnDefinition[] rightPinnedColumns = _ColumnsPresenter.ColumnDefinitions.Where(c => c.Pin == ColumnPin.Right && c.Visibility != Visibility.Collapsed).ToArray();
				bool hasLeftPinnedColumns = leftPinnedColumns.HasItems();
				bool hasRightPinnedColumns = rightPinnedColumns.HasItems();


				if (hasLeftPinnedColumns)
				{
					if (_LeftPinSeparator == null)
						_LeftPinSeparator = GetPinnedColumnsSeparator(ColumnPin.Left);
					_LeftPinSeparator.Visibility = Visibility.Visible;
					// Each separator is linked to the pinned column it touches: the last
					// left-pinned or the first right-pinned one.
					_LeftPinSeparator.AdjacentPinnedColumn = leftPinnedColumns.LastOrDefault();
				}
				else if (_LeftPinSeparator != null)
				{
					_LeftPinSeparator.Visibility = Visibility.Collapsed;
				}
				if (hasRightPinnedColumns)
				{
					if (_RightPinSeparator == null)
						_RightPinSeparator = GetPinnedColumnsSeparator(ColumnPin.Right);
					_RightPinSeparator.Visibility = Visibility.Visible;
					_RightPinSeparator.AdjacentPinnedColumn = rightPinnedColumns.FirstOrDefault();
				}
				else if (_RightPinSeparator != null)
				{
					_RightPinSeparator.Visibility = Visibility.Collapsed;
				}

			}
			else 
			{
				if (_RightPinSeparator != null) _RightPinSeparator.Visibility = Visibility.Collapsed;
				if (_LeftPinSeparator != null) _LeftPinSeparator.Visibility = Visibility.Collapsed;
			}
		}
		
		/// <summary>
		/// Spans the presenter's grid cells and is added to its Grid parent, or to the first Grid
		/// below the presenter.
		/// </summary>
		private PinnedColumnsSeparator GetPinnedColumnsSeparator(ColumnPin pin)
		{
			PinnedColumnsSeparator separator = new PinnedColumnsSeparator
			{
				Pin = pin,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Top
			};
			Grid.SetColumn(separator, Grid.GetColumn(_ColumnsPresenter));
			Grid.SetRow(separator, Grid.GetRow(_ColumnsPresenter));
			Grid.SetColumnSpan(separator, Grid.GetColumnSpan(_ColumnsPresenter));
			Grid.SetRowSpan(separator, Grid.GetRowSpan(_ColumnsPresenter));

			if (_ColumnsPresenter.ColumnsOwner.ScrollViewer != null)
			{
				// The bottom margin follows the horizontal scrollbar's visibility, and the panel
				// is passed so the converter can find the scrollbar.
				separator.Bind(FrameworkElement.MarginProperty, _ColumnsPresenter.ColumnsOwner.ScrollViewer, ScrollViewer.ComputedHorizontalScrollBarVisibilityProperty, BindingMode.OneWay, ValueConverterBase<ColumnsPresenterHeightConverter>.Default, this);
			}

			Grid parent = VisualTreeHelper.GetParent(_ColumnsPresenter) as Grid;
			if (parent == null)
				parent = _ColumnsPresenter.GetFirstDescendent<Grid>();

			parent.Children.Add(separator);
			return separator;
		}

		[UsedImplicitly]
		private class ColumnsPresenterHeightConverter : ValueConverterBase<ColumnsPresenterHeightConverter>
		{
			/// <summary>
			/// A collapsed scrollbar gives no margin; otherwise the bottom margin equals the
			/// scrollbar height so separators stop above it.
			/// </summary>
			public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				Visibility visibility = (Visibility)value;
				if (visibility == Visibility.Collapsed)
				{
					return new Thickness();
				}
				
				ColumnsPresenterPanel panel = (ColumnsPresenterPanel)parameter;
				ScrollBar scrollbar = panel._ColumnsPresenter.ColumnsOwner.ScrollViewer.
					GetFirstDescendent<ScrollBar>(sb => sb.Orientation == Orientation.Horizontal);
				if (scrollbar != null && scrollbar.IsLoaded)
				{
					return new Thickness(0, 0, 0, scrollbar.RenderSize.Height);
				}

				// Get thise going when scrollbar has actually been rendered.
				panel.Dispatcher.BeginInvoke(new Action<ColumnsPresenterPanel>(EnsurePinnedColumnsSeparatorMargin), System.Windows.Threading.DispatcherPriority.ContextIdle, panel);

				// Empty for now; the queued call later applies the real margin with
				// SetCurrentValue, which leaves this binding in place.
				return new Thickness();
			}

			/// <summary>
			/// If the scrollbar is still not loaded at idle priority, nothing is set and no further
			/// attempt is queued.
			/// </summary>
			private static void EnsurePinnedColumnsSeparatorMargin(ColumnsPresenterPanel panel)
			{
				ScrollBar scrollbar = panel._ColumnsPresenter.ColumnsOwner.ScrollViewer.
					GetFirstDescendent<ScrollBar>(sb => sb.Orientation == Orientation.Horizontal);
				if (scrollbar != null && scrollbar.IsLoaded)
				{
					if (panel.LeftPinSeparator != null)
					{
						panel.LeftPinSeparator.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, scrollbar.RenderSize.Height));
					}
					if (panel.RightPinSeparator != null)
					{
						panel.RightPinSeparator.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, scrollbar.RenderSize.Height));
					}
				}
			}
		}
		#endregion
	}
}
