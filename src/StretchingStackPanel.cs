using System;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Defines an enhanced <see cref="System.Windows.Controls.StackPanel" /> that is able to stretch its child 
	/// elements to fit the space available.
	/// </summary>
	public class StretchingStackPanel : Panel
	{
		/// <summary>
		/// Identifies the <see cref="Orientation"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(StretchingStackPanel),
		                                                                                            new FrameworkPropertyMetadata(Orientation.Horizontal,
		                                                                                                                          FrameworkPropertyMetadataOptions.
		                                                                                                                          	AffectsMeasure));

		/// <summary>
		/// Gets or sets the orientation of the items in the stacking panel. This is a dependency property.
		/// </summary>                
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
		/// When overridden in a derived class, measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
		/// </summary>
		/// <param name="availableSize">The available size that parent elements can give to child elements.</param>
		/// <returns>
		/// The size that this element determines it needs during layout, based on its calculations of child element sizes.
		/// </returns>
		protected override Size MeasureOverride(Size availableSize)
		{
			if (Orientation == Orientation.Horizontal)
			{
				return MeasureHorizontal(availableSize);
			}
			return MeasureVertical(availableSize);
		}

		/// <summary>
		/// Measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
		/// </summary>
		/// <param name="availableSize">The available size that parent elements can give to child elements.</param>
		/// <returns>
		/// The size that this element determines it needs during layout, based on its calculations of child element sizes.
		/// </returns>
		private Size MeasureHorizontal(Size availableSize)
		{
			int itemsWithUndefinedWidth = 0;
			double width = 0;
			double height = 0;

			// With near-unbounded space each child reports its natural size. A child whose desired
			// width or height equals double.MaxValue is treated as wanting to stretch.
			Size infiniteBlockSize = new Size(double.MaxValue, double.MaxValue);

			// First measure to determine how much space is needed by our children
			foreach (UIElement child in this.Children)
			{
				child.Measure(infiniteBlockSize);
				if (child.DesiredSize.Width != double.MaxValue && child.DesiredSize.Height != double.MaxValue)
				{
					// Child indicated how much area it can use, add it to our bucket
					width += child.DesiredSize.Width;
					height = Math.Max(height, child.DesiredSize.Height);

					// This counts children whose desired size is finite, not those whose size is
					// undefined.
					itemsWithUndefinedWidth++;
				}                
			}
         

			// Check if first pass determined that we need more space than what is available to us
			int childCount = this.Children.Count;

			// The natural size is returned when the children overflow the available width, or when
			// every child is finite and the sum is finite. Nothing is stretched in that case.
			if (width > availableSize.Width || (itemsWithUndefinedWidth == childCount && 
				!Double.IsPositiveInfinity(width) && !Double.IsPositiveInfinity(height)))
			{
				return new Size(width, height);
			}

			// We have more space then our children need, so start doling it out to the children that indicated they need the space
			Double heightLeftForEachChild = Double.IsPositiveInfinity(availableSize.Height) ? double.MaxValue : availableSize.Height ;
			// The leftover width is shared equally by the children that want to stretch. For
			// example, 600 available, 200 used and two stretchers give 200 each.
			double widthLeftForEachChild = (availableSize.Width - width) / (childCount - itemsWithUndefinedWidth);          

			// Check if parent gave us space to divvy up					
			if (Double.IsPositiveInfinity(widthLeftForEachChild))
			{
				// Parent gave us unrestriced space, obviously we cannot do proper stretching in this case                
				ItemsControl owner = ItemsControl.GetItemsOwner(this);
				if (owner != null && owner.MinWidth > 0)
				{
					// The owner's MinWidth is used as the width to fill in place of the unbounded
					// width.
					widthLeftForEachChild = Math.Max(0, (owner.MinWidth - width) / (childCount - itemsWithUndefinedWidth));
				}
				else if (Double.IsInfinity(availableSize.Height))
				{
					if (owner != null && owner.MinHeight > 0)
					{
						// With no width limit, the owner's MinHeight bounds the height given to
						// stretching children.
						widthLeftForEachChild = double.MaxValue;
						heightLeftForEachChild = owner.MinHeight;
					}
					else if (!Double.IsInfinity(width) && ! Double.IsInfinity(height))// parent does not set MinWidth/MinHeight
					{
						return new Size(width,height);
					}
					else
					{
						return base.MeasureOverride(availableSize);	
					}
				}
				else
				{
					widthLeftForEachChild = double.MaxValue;
				}
			}

			// Stretching children are measured with the share from above, and the full available
			// height on the cross axis.
			infiniteBlockSize = new Size(widthLeftForEachChild, heightLeftForEachChild);

			// Re-measure to with updated available space
			width = 0;
			height = 0;
			foreach (UIElement child in this.Children)
			{
				// Only children that asked to stretch are measured again. The others keep their
				// first-pass DesiredSize.
				if(child.DesiredSize.Width == double.MaxValue || child.DesiredSize.Height == double.MaxValue)
					child.Measure(infiniteBlockSize);
				width += child.DesiredSize.Width;
				height = Math.Max(child.DesiredSize.Height, height);
			}

			// Return final size
			return new Size(width, height);
		}

		/// <summary>
		/// Measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
		/// </summary>
		/// <param name="availableSize">The available size that parent elements can give to child elements.</param>
		/// <returns>
		/// The size that this element determines it needs during layout, based on its calculations of child element sizes.
		/// </returns>
		private Size MeasureVertical(Size availableSize)
		{
			// Same scheme as MeasureHorizontal, with height as the stacking axis.
			int itemsWithUndefinedHeight = 0;
			double width = 0;
			double height = 0;
			Size infiniteBlockSize = new Size(double.MaxValue, double.MaxValue);

			// First measure to determine how much space is needed by our children
			foreach (UIElement child in this.Children)
			{
				child.Measure(infiniteBlockSize);                
				if (child.DesiredSize.Width != double.MaxValue && child.DesiredSize.Height != double.MaxValue)
				{

					// Child indicated how much area it can use, add it to our bucket
					height += child.DesiredSize.Height;
					width = Math.Max(width, child.DesiredSize.Width);

					itemsWithUndefinedHeight++;
				}
			}

			// Check if first pass determined that we need more space than what is available to us
			int childCount = this.Children.Count;

			if (height > availableSize.Height || (itemsWithUndefinedHeight == childCount && !Double.IsPositiveInfinity(width) && ! Double.IsPositiveInfinity(height)))
			{
				return new Size (width,height);
			}

			// We have more space then our children need, so start doling it out to the children that indicated they need the space               
			double heightLeftForEachChild = (availableSize.Height - height) / (childCount - itemsWithUndefinedHeight);            
			double widthLeftForEachChild = Double.IsInfinity(availableSize.Width) ? double.MaxValue : availableSize.Width;

			// Check if parent gave us space to divvy up				
			if (Double.IsPositiveInfinity(heightLeftForEachChild))
			{
				// Parent gave us unrestriced space, obviously we cannot do proper stretching in this case                
				ItemsControl owner = ItemsControl.GetItemsOwner(this);
				if (owner != null && owner.MinHeight > 0)
				{
					heightLeftForEachChild = Math.Max(0, (owner.MinHeight - height) / (childCount - itemsWithUndefinedHeight));
				}
				else if (Double.IsInfinity(availableSize.Width))
				{
					if (owner != null && owner.MinWidth > 0)
					{
						// With no height limit, the owner's MinWidth bounds the cross-axis width.
						widthLeftForEachChild = owner.MinWidth;
						heightLeftForEachChild = double.MaxValue;
					}
					else// parent does not set MinWidth/MinHeight
					{
						// Unlike the horizontal case, this returns the base measure even when the
						// first-pass size is finite.
						return base.MeasureOverride(availableSize);
					}
				}
				else
				{                   
					heightLeftForEachChild = double.MaxValue;
				}
			}			

			infiniteBlockSize = new Size(widthLeftForEachChild,heightLeftForEachChild);

			// Re-measure to with updated available space			
			width = 0;
			height = 0;
			foreach (UIElement child in this.Children)
			{
				if(child.DesiredSize.Width == double.MaxValue || child.DesiredSize.Height == double.MaxValue)
					child.Measure(infiniteBlockSize);
				height += child.DesiredSize.Height;
				width = Math.Max (child.DesiredSize.Width , width);
			}

			// Return final size
			return new Size(width, height);
		}

		/// <summary>
		/// When overridden in a derived class, positions child elements and determines a size for a <see cref="T:System.Windows.FrameworkElement"/> derived class.
		/// </summary>
		/// <param name="finalSize">The final area within the parent that this object should use to arrange itself and its children.</param>
		/// <returns>
		/// The actual size that is used after the element is arranged in layout.
		/// </returns>
		protected override Size ArrangeOverride(Size finalSize)
		{
			int childCount = this.Children.Count;
			double width = 0;
			double height = 0;

			// Arrange each child in its own block
			if (Orientation == Orientation.Horizontal)
			{
				double xOffset = 0;
				foreach (UIElement child in this.Children)
				{
					// Each child keeps its desired size and is centred on the cross axis. A child
					// taller than the panel is pinned to the top, not given a negative offset.
					double yOffset = Math.Max(0, (finalSize.Height - child.DesiredSize.Height) / 2);
					child.Arrange(new Rect(xOffset, yOffset, child.DesiredSize.Width, child.DesiredSize.Height));
					xOffset += child.DesiredSize.Width;
					height = Math.Max(height, child.DesiredSize.Height);
					width += child.DesiredSize.Width;
				}
			}
			else
			{
				double yOffset = 0;
				foreach (UIElement child in this.Children)
				{
					// Each child is centred horizontally. A child wider than the panel is pinned
					// to the left edge.
					double xOffset = Math.Max(0, (finalSize.Width - child.DesiredSize.Width) / 2);
					child.Arrange(new Rect(xOffset, yOffset, child.DesiredSize.Width,child.DesiredSize.Height));
					yOffset += child.DesiredSize.Height;
					height += child.DesiredSize.Height;
					width = Math.Max(width, child.DesiredSize.Width);
				}
			}
			// The returned size is the sum of the children's sizes, not finalSize.
			return new Size(width, height);
		}
	}


}
