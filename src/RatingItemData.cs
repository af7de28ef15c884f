namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Custom data that a <see cref="RatingControl"/> passes to its <see cref="RatingItem"/>s through
	/// their Data property, together with an optional resource key of the style to use for the items.
	/// </summary>
	public class RatingItemData
	{
		/// <summary>
		/// Gets or sets whether this data object has been assigned to a <see cref="RatingControl"/>.
		/// </summary>
		public bool IsSetOnRatingControl { get; set; }

		/// <summary>
		/// Gets or sets the resource key of the Style (TargetType <see cref="RatingItem"/>) that the
		/// RatingControl uses as its ItemContainerStyle when none is set explicitly.
		/// </summary>
		public object StyleKey { get; set; }
	}
}
