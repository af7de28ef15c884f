/*
 * Hosts property rows as PropertyGridItem containers inside a templated scroll viewer and places
 * the grid line that splits the name and value columns. The parent grid's FirstColumnWidth picks
 * the mode. NaN sizes the line to the widest row name, a value of 1 or less is a fraction of the
 * available width that is recomputed on scroll or resize, and anything larger is used as pixels.
 * OnApplyTemplate must run first, since it finds the parent grid and scroll viewer that
 * positioning and scrolling rely on. Select and unselect events from rows track the current row so
 * focus can be forwarded to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
	[DesignTimeVisible(false)]
	public class PropertyGridItemsControl : ItemsControl
	{
		private PropertyGridItem _SelectedItem;
		private ScrollViewer _ScrollViewer;
		/// <summary>
		/// Double.MinValue marks that no fraction is known yet, so the next relative update seeds
		/// it from FirstColumnWidth.
		/// </summary>
		private double _GridLineRelativePosition = Double.MinValue;

		private static readonly DependencyPropertyKey GridLinePositionPropertyKey;
		public static readonly DependencyProperty GridLinePositionProperty;

		static PropertyGridItemsControl()
		{
			// Read-only so only this class sets it, and the change callback keeps the stored
			// fraction in step with each new pixel value.
			GridLinePositionPropertyKey = DependencyProperty.RegisterReadOnly("GridLinePosition", typeof(double), typeof(PropertyGridItemsControl), new UIPropertyMetadata(0d, (s, e) => ((PropertyGridItemsControl)s).HandleGridLinePositionChanged((double)e.OldValue, (double)e.NewValue)));
			GridLinePositionProperty = GridLinePositionPropertyKey.DependencyProperty;

			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGridItemsControl), new FrameworkPropertyMetadata(typeof(PropertyGridItemsControl)));
		}

		public PropertyGridItemsControl()
		{
			// Passing true tracks selection even when a row or handler has already marked the
			// event handled.
			AddHandler(PropertyGridItem.SelectedEvent, new RoutedEventHandler(HandlePropertyGridItemSelected), true);
			AddHandler(PropertyGridItem.UnselectedEvent, new RoutedEventHandler(HandlePropertyGridItemUnselected), true);
		}

		public double GridLinePosition
		{
			get { return (double)GetValue(GridLinePositionProperty); }
			private set { SetValue(GridLinePositionPropertyKey, value); }
		}

		public PropertyGrid ParentPropertyGrid
		{
			get;
			private set;
		}

		public PropertyGridProperty FirstVisibleProperty
		{
			get
			{
				return GetFirstVisibleProperty();
			}
		}

		public void BringIntoView(PropertyGridProperty property)
		{
			var uiElement = ItemContainerGenerator.ContainerFromItem(property) as PropertyGridItem;
			if (uiElement != null)
				uiElement.BringIntoView();
		}

		public void ScrollToTop()
		{
			// Depends on OnApplyTemplate having found the template part named ScrollViewer.
			_ScrollViewer.ScrollToVerticalOffset(0);
		}

		public void BringToTop(PropertyGridProperty property)
		{
			var element = ItemContainerGenerator.ContainerFromItem(property) as PropertyGridItem;
			if (element == null)
				return;

			// this will push the desired element to the bottom of the list
			_ScrollViewer.ScrollToVerticalOffset(10000);

			// and now it is pushed to the top.
			element.BringIntoView();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Record first PropertyGrid above this for look-ups
			ParentPropertyGrid = this.GetVisualParent<PropertyGrid>(null, true);

			_ScrollViewer = GetTemplateChild("ScrollViewer") as ScrollViewer;

			if (UsingRelativeGridLinePositioning)
			{
				// update relative position if these change
				if (_ScrollViewer != null)
					_ScrollViewer.ScrollChanged += (s, e) => SetGridLinePositionFromRelativePosition();
				else
					SizeChanged += (a, b) => SetGridLinePositionFromRelativePosition();
			}
			else
			{
				// Deferred to a later dispatcher pass so rows can be generated first, because
				// SetGridLineAutoPosition gives up if any row has no container yet.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (UsingAutoGridLinePositioning)
						SetGridLineAutoPosition();
					else
						GridLinePosition = ParentPropertyGrid.FirstColumnWidth + ParentPropertyGrid.InnerLeftMargin;
				}));
			}
		}

		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			// UIElement items are shown as they are, and every other item is wrapped in a new
			// PropertyGridItem.
			return item is UIElement;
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
			{
				container.ParentPropertyGrid = ParentPropertyGrid;
				// Brings a freshly generated selected row into view, so the selection stays
				// visible after containers are recreated.
				if (((PropertyGridProperty)item).IsSelected)
					container.BringIntoView();
			}
		}

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			// Only focus that lands on the control itself is redirected to the selected row. Focus
			// aimed at a child passes through unchanged.
			if (_SelectedItem != null && e.OriginalSource == this)
			{
				e.Handled = true;
				_SelectedItem.Focus();
			}
			else
				base.OnGotFocus(e);
		}

		// Forces recalculation of grid line. Used when property grid is put in indirect
		// edit mode which causes height of this control to shift slightly causing grid line
		// position to be incorrect.
		internal void RefreshGridLinePosition()
		{
			if (UsingRelativeGridLinePositioning)
			{
				// Clears the stored fraction so it is re-seeded from FirstColumnWidth rather than
				// reused.
				_GridLineRelativePosition = Double.MinValue;
				SetGridLinePositionFromRelativePosition();
			}
			else if (UsingAutoGridLinePositioning)
				SetGridLineAutoPosition();
			else
				GridLinePosition = ParentPropertyGrid.FirstColumnWidth + ParentPropertyGrid.InnerLeftMargin;
		}

		private bool UsingRelativeGridLinePositioning
		{
			// For example, 0.4 gives relative mode, 150 gives fixed pixels, and NaN falls through
			// to auto.
			get { return ParentPropertyGrid.FirstColumnWidth <= 1; }
		}

		private bool UsingAutoGridLinePositioning
		{
			get { return Double.IsNaN(ParentPropertyGrid.FirstColumnWidth); }
		}

		private void HandleGridLinePositionChanged(double oldValue, double newValue)
		{
			// A position of 0 is set when there are no items, and skipping it keeps the last valid
			// fraction.
			if (GridLinePosition <= 0)
				return;

			var availableWidth = GetAvailableWidth();
			// With the position at 130, a margin of 10 and a viewport of 410, the available width
			// is 400 and the fraction is (130-10)/400 = 0.3.
			_GridLineRelativePosition = (GridLinePosition - ParentPropertyGrid.InnerLeftMargin) / availableWidth;
		}

		private void SetGridLinePositionFromRelativePosition()
		{
			if (!HasItems || ParentPropertyGrid == null)
			{
				GridLinePosition = 0;
				return;
			}

			if (_GridLineRelativePosition == Double.MinValue)
				_GridLineRelativePosition = ParentPropertyGrid.FirstColumnWidth;

			var availableWidth = GetAvailableWidth();
			// This reverses the fraction: 0.3 * 400 + 10 = 130. The change callback then stores
			// the same fraction again.
			GridLinePosition = _GridLineRelativePosition * availableWidth + ParentPropertyGrid.InnerLeftMargin;
		}

		private double GetAvailableWidth()
		{
			double availableWidth;

			// When a scrollviewer is present, the actual width is larger then
			// the part that is scrollable and visible to the user.
			if (_ScrollViewer != null && _ScrollViewer.ViewportWidth > 0)
				availableWidth = _ScrollViewer.ViewportWidth;
			else
				availableWidth = ActualWidth;

			// The margin is excluded, so the fraction spans only the area to the right of it.
			return availableWidth - ParentPropertyGrid.InnerLeftMargin;
		}

		private void SetGridLineAutoPosition()
		{
			var nameWidth = 0d;
			for (var index = 0; index < Items.Count; index++)
			{
				// Leaves GridLinePosition unchanged if any item lacks a generated container.
				var container = ItemContainerGenerator.ContainerFromItem(Items[index]) as PropertyGridItem;
				if (container == null)
					return;

				nameWidth = Math.Max(nameWidth, container.GetNameColumnDesiredWidth());
			}

			if (ParentPropertyGrid != null)
				nameWidth += ParentPropertyGrid.InnerLeftMargin;

			GridLinePosition = nameWidth;
		}

		private PropertyGridProperty GetFirstVisibleProperty()
		{
			foreach (var item in Items)
			{
				var container = ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;

				if (container != null)
				{
					var relativePosition = container.TranslatePoint(new Point(), this);
					// Returns the first row whose top is strictly below this control's top edge,
					// which skips rows scrolled partly above it.
					if (relativePosition.Y > 0)
						return (PropertyGridProperty)item;
				}
			}

			return null;
		}

		private void HandlePropertyGridItemSelected(object sender, RoutedEventArgs e)
		{
			_SelectedItem = (PropertyGridItem)e.OriginalSource;
		}

		private void HandlePropertyGridItemUnselected(object sender, RoutedEventArgs e)
		{
			// Clears the selection only when the tracked row is the one being unselected, so a
			// late event from an older row keeps the newer selection.
			if (_SelectedItem == e.OriginalSource)
				_SelectedItem = null;
		}
	}
}
