using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Provides an interactive UI control that lets a user rate an item based on a five-star design.
	/// </summary>
	/// <remarks>
	/// The RatingControl works by displaying a series of templated items called RatingItems. The number of rating 
	/// items is bound to the <see cref="MaxRating"/> property of the control.
	/// </remarks>
	public class RatingControl : ItemsControl
	{
		/// <summary>
		/// Identifies the <see cref="RatingChanged"/> routed event.
		/// </summary>
		public static readonly RoutedEvent RatingChangedEvent = EventManager.RegisterRoutedEvent("RatingChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RatingControl));
		/// <summary>
		/// Identifies the <see cref="AverageRating"/> dependency property.		
		/// </summary>
		public static readonly DependencyProperty AverageRatingProperty = DependencyProperty.Register("AverageRating", typeof(double), typeof(RatingControl),
																		  new UIPropertyMetadata(0.00, delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
																		  {
																			  (s as RatingControl).HandleAverageRatingChanged((double)e.OldValue, (double)e.NewValue);
																		  }));


		/// <summary>
		/// Identifies the <see cref="MaxRating"/> dependency property.		
		/// </summary>
		public static readonly DependencyProperty MaxRatingProperty = DependencyProperty.Register("MaxRating", typeof(int), typeof(RatingControl),
																		new UIPropertyMetadata(5, delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
																		{
																			s.CoerceValue(RatingProperty);
																		}));


		/// <summary>
		/// Identifies the <see cref="Orientation"/> dependency property.		
		/// </summary>
		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(RatingControl),
																		 new UIPropertyMetadata(Orientation.Horizontal));

		/// <summary>
		/// Identifies the <see cref="Rating"/> dependency property.		
		/// </summary>
		public static readonly DependencyProperty RatingProperty = DependencyProperty.Register("Rating", typeof(int), typeof(RatingControl),
																  new UIPropertyMetadata(0, delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
																  {
																	  (s as RatingControl).HandleRatingChanged((int)e.OldValue, (int)e.NewValue);
																  },
																  delegate(DependencyObject s, object v)
																  {
																	  // Coercion clamps Rating to the range 0 to
																	  // MaxRating. For example, 7 with MaxRating 5 becomes
																	  // 5. It runs only when Rating itself is set or
																	  // coerced.
																	  int rating = (int)v;
																	  if (rating < 0)
																		  return 0;
																	  int max = (s as RatingControl).MaxRating;
																	  if (rating > max)
																		  return max;
																	  return rating;
																  }));

		/// <summary>
		/// Identifies the <see cref="RatingItemData"/> dependency property.		
		/// </summary>
		public static readonly DependencyProperty RatingItemDataProperty = DependencyProperty.Register("RatingItemData", typeof(RatingItemData), typeof(RatingControl),
																			new UIPropertyMetadata(null,delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
																			{
																				(s as RatingControl).HandleRatingItemDataChanged((RatingItemData)e.OldValue, (RatingItemData)e.NewValue);
																			}));

		/// <summary>
		/// Identifies the <see cref="Stretch"/> dependency property.		
		/// </summary>
		public static readonly DependencyProperty StretchProperty = DependencyProperty.Register("Stretch", typeof(Stretch), typeof(RatingControl),
																   new UIPropertyMetadata(Stretch.Uniform));

		/// <summary>
		/// Initializes the <see cref="RatingControl"/> class.
		/// </summary>
		static RatingControl()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RatingControl), new FrameworkPropertyMetadata(typeof(RatingControl)));

		}

		/// <summary>
		/// Occurs when the Rating property value changes.
		/// </summary>
		public event RoutedEventHandler RatingChanged
		{
			add { AddHandler(RatingChangedEvent, value); }
			remove { RemoveHandler(RatingChangedEvent, value); }
		}

		/// <summary>
		/// Gets or sets the average rating of the item. This is a dependency property.
		/// </summary>
		/// <value>The average rating.</value>
		public double AverageRating
		{
			get
			{
				return (double)GetValue(AverageRatingProperty);
			}
			set
			{SetCurrentValue(AverageRatingProperty, value);

			}
		}

		/// <summary>
		/// Gets or sets the maximum rating number. This is a dependency property.
		/// </summary>
		/// <value>The max rating.</value>
		public int MaxRating
		{
			get
			{
				return (int)GetValue(MaxRatingProperty);
			}
			set
			{SetCurrentValue(MaxRatingProperty, value);

			}
		}

		/// <summary>
		/// Gets or sets the orientation of RatingItems which element in <see cref="RatingControl"/>. This is a dependency property.
		/// </summary>
		/// <value>The orientation.</value>
		public Orientation Orientation
		{
			get
			{
				return (Orientation)GetValue(OrientationProperty);
			}
			set
			{SetCurrentValue(OrientationProperty, value);

			}
		}

		/// <summary>
		/// Gets or sets the user-selected rating of the item. This is a dependency property.
		/// </summary>
		/// <value>The rating.</value>
		public int Rating
		{
			get
			{
				return (int)GetValue(RatingProperty);
			}
			set
			{SetCurrentValue(RatingProperty, value);

			}
		}

		/// <summary>
		/// Gets or sets the custom data to pass to the inner RatingItems. This is a dependency property.
		/// </summary>
		/// <value>The rating item data.</value>
		public RatingItemData RatingItemData
		{
			get
			{
				return (RatingItemData)GetValue(RatingItemDataProperty);
			}
			set
			{SetCurrentValue(RatingItemDataProperty, value);

			}
		}

		/// <summary>
		/// Describes how a <see cref="RatingControl" /> should fit in available space. This is a dependency property.
		/// </summary>
		public Stretch Stretch
		{
			get
			{
				return (Stretch)GetValue(StretchProperty);
			}
			set
			{SetCurrentValue(StretchProperty, value);

			}
		}

		/// <summary>
		/// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Default items are created only when none were supplied. Their count is MaxRating at
			// the time the template is applied.
			if (! this.HasItems)
			{
				LoadDefaultRatingItems();
			}
			// A user rating takes precedence over the average when choosing the initial display.
			if (this.Rating > 0)
			{
				GoToRatedStates();	
			}
			else if(this.AverageRating > 0)
			{
				GoToAveragedRatedStates();
			}
		}

		/// <summary>
		/// Determines if the specified item (the result of the <see cref="M:System.Object.GetType"/> method) is (or is eligible to be) its own container.
		/// </summary>
		/// <param name="item">The item to check.</param>
		/// <returns>
		/// true if the item is (or is eligible to be) its own container; otherwise, false.
		/// </returns>
		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			// Items that are already RatingItems are used directly as containers, with no wrapper.
			return item is RatingItem;
		}

		/// <summary>
		/// Called when <see cref="M:System.Windows.Controls.ItemsControl.GetContainerForItemOverride"/> is called.
		/// </summary>
		/// <returns>The container element.</returns>
		protected override DependencyObject GetContainerForItemOverride()
		{
			return new RatingItem();
		}

		/// <summary>
		/// Called when <see cref="M:System.Windows.Controls.ItemsControl.PrepareContainerForItemOverride(System.Windows.DependencyObject,System.Object)"/> is called.
		/// </summary>
		/// <param name="element">The container element.</param>
		/// <param name="item">The item.</param>
		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			RatingItem ratingItem = (RatingItem)element;
			// A Value of 0 means no value was assigned, so the 1-based position is used. The third
			// item gets 3.
			if (ratingItem.Value == 0)
			{
				ratingItem.Value = this.Items.IndexOf(item) + 1;
			}
			// The control's RatingItemData flows to an item only when that item has no Data value
			// of its own.
			if (RatingItem.DataProperty.IsUnsetValue(ratingItem, true))
			{
				ratingItem.Bind(RatingItem.DataProperty, this, RatingItemDataProperty, BindingMode.OneWay);
			}            
		}	

		/// <summary>
		/// Invoked when an unhandled System.Windows.Input.Mouse.MouseMove attached event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event.
		/// </summary>
		/// <param name="e">The System.Windows.Input.MouseEventArgs that contains the event data.</param>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			RatingItem item = GetItemUnderMouse();
			if (item != null)
			{
				GoToPreviewState(item.Value);
			}
			else
			{
				GoToNormalState();
			}
		}

		/// <summary>
		/// MouseLeave occurs when the mouse pointer has left the bounds of the element.
		/// </summary>
		/// <param name="e">The System.Windows.Input.MouseEventArgs that contains the event data.</param>
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			GoToNormalState();
		}

		/// <summary>
		/// Called before the <see cref="E:System.Windows.UIElement.MouseLeftButtonDown"/> event occurs.
		/// </summary>
		/// <param name="e">Event data for the event.</param>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			RatingItem item = GetItemUnderMouse();
			if (item != null)
			{
				this.Rating = item.Value;
			}
		}

		/// <summary>
		/// Raises the <see cref="E:RatingChanged"/> event.
		/// </summary>
		protected virtual void OnRatingChanged()
		{
			RoutedEventArgs e = new RoutedEventArgs();
			e.RoutedEvent = RatingChangedEvent;
			e.Source = this;

			this.RaiseEvent(e);
		}

		/// <summary>
		/// Handles the rating item data changed.
		/// </summary>
		private void HandleRatingItemDataChanged(RatingItemData oldData, RatingItemData newData)
		{
			if (newData == null)
				return;
			// Marks the data object as supplied by a RatingControl.
			newData.IsSetOnRatingControl = true;
			// The style key is resolved only when no ItemContainerStyle was set, so an explicit
			// style wins.
			if (newData.StyleKey != null &&
				ItemsControl.ItemContainerStyleProperty.IsUnsetValue(this, true))
			{
				this.ItemContainerStyle = this.TryFindResource(newData.StyleKey) as Style;
			}
		}

		/// <summary>
		/// Loads the default rating items.
		/// </summary>
		private void LoadDefaultRatingItems()
		{
			for (int i = 1; i <= this.MaxRating; i++)
			{
				this.Items.Add(new RatingItem { Value = i });
			}
		}

		/// <summary>
		/// Handles the rating changed.
		/// </summary>
		/// <param name="oldRating">The old rating.</param>
		/// <param name="newRating">The new rating.</param>
		private void HandleRatingChanged(int oldRating, int newRating)
		{
			// While the pointer is over the control the hover preview stays. The display is
			// refreshed when the mouse leaves.
			if (!this.IsMouseOver)
			{
				GoToNormalState();
			}
			// The event is raised even while hovering. After coercion, setting an equal value
			// raises no change.
			OnRatingChanged();
		}

		/// <summary>
		/// Handles the average rating changed.
		/// </summary>
		/// <param name="oldAverage">The old average.</param>
		/// <param name="newAverage">The new average.</param>
		private void HandleAverageRatingChanged(double oldAverage, double newAverage)
		{
			// The average is shown only when there is no user rating and the pointer is not
			// hovering.
			if (this.Rating <= 0 &&
				!this.IsMouseOver)
			{
				GoToAveragedRatedStates();
			}
		}

		/// <summary>
		/// Gets the item under mouse.
		/// </summary>
		/// <returns></returns>
		private static RatingItem GetItemUnderMouse()
		{
			// Mouse.DirectlyOver is cast to UIElement and its visual parents are searched for the
			// enclosing RatingItem. The result is null when the pointer is over no item.
			RatingItem item = ((UIElement)Mouse.DirectlyOver).GetVisualParent<RatingItem>(null, true);
			return item;
		}

		/// <summary>
		/// Gets the RatingItem for each item, either the item itself or its generated container.
		/// </summary>
		private IEnumerable<RatingItem> GetRatingItems()
		{
			return this.Items.Cast<object>()
				.Select(i => i as RatingItem ?? this.ItemContainerGenerator.ContainerFromItem(i) as RatingItem)
				.Where(i => i != null)
				.ToList();
		}

		/// <summary>
		/// Handles the rating item selected.
		/// </summary>
		/// <param name="sender">The source of the event.</param>       
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void HandleRatingItemSelected(object sender, EventArgs e)
		{
			RatingItem item = (RatingItem)sender;
			this.Rating = item.Value;
		}        

		/// <summary>
		/// Handles the rating item previewed.
		/// </summary>
		/// <param name="sender">The source of the event.</param>         
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void HandleRatingItemPreviewed(object sender, EventArgs e)
		{
			RatingItem item = (RatingItem)sender;
			GoToPreviewState(item.Value);
		}

		/// <summary>
		/// Goes to normal state.
		/// </summary>
		private void GoToNormalState()
		{
			// With no user rating and an average of 0, the rated states leave every item unrated.
			if (this.Rating > 0 || this.AverageRating == 0)
			{
				GoToRatedStates();
			}
			else
			{
				GoToAveragedRatedStates();
			}
		}

		/// <summary> 
		/// Goes to averaged rated states.
		/// </summary>
		private void GoToAveragedRatedStates()
		{
			double averageRating = this.AverageRating;			

			// For an average of 3.4 the ceiling is 4, so items 1 to 4 show as AverageRated. Items
			// 1 to 3 get fraction 1, and item 4 gets 1 - (4 - 3.4) = 0.4.
			int averageCeiling = (int)Math.Ceiling(averageRating);
			// Items with no RatingItem container generated yet are skipped.
			foreach (RatingItem item in GetRatingItems())
			{
				if (item.Value <= averageCeiling)
				{
					item.State = RatingItem.RatingItemState.AverageRated;
				}
				else
				{
					item.State = RatingItem.RatingItemState.Unrated;
				}
				if (item.Value > averageRating)
				{
					// Items above the ceiling also receive this fraction, but they are in the
					// Unrated state.
					item.AverageRatingFraction = Math.Max(0, 1 - (averageCeiling - averageRating));
				}
				else
				{
					item.AverageRatingFraction = 1;
				}
			}
		}

		/// <summary>
		/// Goes to rated states.
		/// </summary>
		private void GoToRatedStates()
		{
			int userRating = this.Rating;

			foreach (RatingItem item in GetRatingItems())
			{
				// Items with a Value up to and including the rating show as Rated.
				if (item.Value <= userRating)
				{
					item.State = RatingItem.RatingItemState.Rated;
				}
				else
				{
					item.State = RatingItem.RatingItemState.Unrated;
				}
			}
		}

		/// <summary>
		/// Goes to preview states.
		/// </summary>
		/// <param name="rating">The rating.</param>
		private void GoToPreviewState(int rating)
		{
			foreach (RatingItem item in GetRatingItems())
			{
				// The preview marks the hovered item and all items with lower values.
				if (item.Value <= rating)
				{
					item.State = RatingItem.RatingItemState.PreviewRated;
				}
				else
				{
					item.State = RatingItem.RatingItemState.PreviewUnrated;
				}
			}
		}
	}
}
