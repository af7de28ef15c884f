using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Represents one item (a star by default) of a <see cref="RatingControl"/>.
	/// </summary>
	[TemplateVisualState(Name = "Unrated", GroupName = "RatingStates")]
	[TemplateVisualState(Name = "Rated", GroupName = "RatingStates")]
	[TemplateVisualState(Name = "AverageRated", GroupName = "RatingStates")]
	[TemplateVisualState(Name = "PreviewRated", GroupName = "RatingStates")]
	[TemplateVisualState(Name = "PreviewUnrated", GroupName = "RatingStates")]
	public class RatingItem : ContentControl
	{
		/// <summary>
		/// The display states of a rating item. Each value is also the name of a visual state.
		/// </summary>
		public enum RatingItemState
		{
			Unrated,
			Rated,
			AverageRated,
			PreviewRated,
			PreviewUnrated
		}

		/// <summary>
		/// Identifies the <see cref="AverageRatingFraction"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty AverageRatingFractionProperty = DependencyProperty.Register("AverageRatingFraction", typeof(double), typeof(RatingItem),
																		  new UIPropertyMetadata(1.0));

		/// <summary>
		/// Identifies the <see cref="Data"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(RatingItemData), typeof(RatingItem),
																	   new UIPropertyMetadata(null));

		/// <summary>
		/// Identifies the <see cref="State"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(RatingItemState), typeof(RatingItem),
																	   new UIPropertyMetadata(RatingItemState.Unrated, delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
																	   {
																		   (s as RatingItem).GoToState(true);
																	   }));

		/// <summary>
		/// Identifies the <see cref="Value"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(RatingItem),
																	   new UIPropertyMetadata(0));

		/// <summary>
		/// Initializes the <see cref="RatingItem"/> class.
		/// </summary>
		static RatingItem()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RatingItem), new FrameworkPropertyMetadata(typeof(RatingItem)));
		}

		/// <summary>
		/// Gets or sets the filled part (0 to 1) of the item when it shows an average rating. This is a dependency property.
		/// </summary>
		public double AverageRatingFraction
		{
			get { return (double)GetValue(AverageRatingFractionProperty); }
			set { SetValue(AverageRatingFractionProperty, value); }
		}

		/// <summary>
		/// Gets or sets the custom data of the item. This is a dependency property.
		/// </summary>
		public RatingItemData Data
		{
			get { return (RatingItemData)GetValue(DataProperty); }
			set { SetValue(DataProperty, value); }
		}

		/// <summary>
		/// Gets or sets the display state of the item. This is a dependency property.
		/// </summary>
		public RatingItemState State
		{
			get { return (RatingItemState)GetValue(StateProperty); }
			set { SetValue(StateProperty, value); }
		}

		/// <summary>
		/// Gets or sets the rating this item stands for. This is a dependency property.
		/// </summary>
		public int Value
		{
			get { return (int)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		/// <summary>
		/// Applies the visual state of the current State to the new template.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			GoToState(false);
		}

		private void GoToState(bool useTransitions)
		{
			VisualStateManager.GoToState(this, State.ToString(), useTransitions);
		}
	}
}
