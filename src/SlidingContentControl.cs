using System;
using System.Windows;
using System.ComponentModel;
using DevComponents.WPF.Controls;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Extended ContentControl that provides sliding in and out of view animation.
	/// </summary>
	[DesignTimeVisible(true)]
	public class SlidingContentControl:ContentControl
	{
		/// <summary>
		/// Identifies the DragThumbStyleKey resource key. This field is constant.
		/// </summary>
		public static readonly ComponentResourceKey DragThumbStyleKey = new ComponentResourceKey(typeof(SlidingContentControl), "DragThumbStyleKey");

		/// <summary>
		/// Template part named "ContentBorder". It stays null when the template lacks that part,
		/// and then every transform and animation step is skipped.
		/// </summary>
		FrameworkElement _ContentBorder;
		/// <summary>
		/// Identifies the <see cref="Duration"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(Duration), typeof(SlidingContentControl), new UIPropertyMetadata(new Duration(TimeSpan.FromSeconds(0.200))));
		/// <summary>
		/// Identifies the <see cref="IsDocked"/> dependency property.
		/// </summary>
		private static readonly DependencyPropertyKey IsDockedPropertyKey = DependencyProperty.RegisterReadOnly("IsDocked", typeof(bool), typeof(SlidingContentControl), new FrameworkPropertyMetadata(false));
		/// <summary>
		/// Identifies the <see cref="IsDocked"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsDockedProperty = IsDockedPropertyKey.DependencyProperty;
		/// <summary>
		/// Identifies the <see cref="ShowSlideThumbWhenDocked"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ShowSlideThumbWhenDockedProperty = DependencyProperty.Register("ShowSlideThumbWhenDocked", typeof(bool), typeof(SlidingContentControl),
																				 new UIPropertyMetadata(false));
		/// <summary>
		/// Identifies the <see cref="State"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(SlidingContentControlState), typeof(SlidingContentControl),
																   new UIPropertyMetadata(SlidingContentControlState.Normal, delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
																   {
																	   (s as SlidingContentControl).HandleStateChanged((SlidingContentControlState)e.OldValue, (SlidingContentControlState)e.NewValue);
																   }));

		/// <summary>
		/// Initializes the <see cref="SlidingContentControl"/> class.
		/// </summary>
		static SlidingContentControl()
		{
			// Lets a style in the theme dictionary keyed by this type supply the template.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SlidingContentControl), new FrameworkPropertyMetadata(typeof(SlidingContentControl)));
		}

		/// <summary>
		/// Gets a value indicating whether the control is not in motion (animating or dragging).
		/// </summary>
		/// <value><c>true</c> if this instance is in position; otherwise, <c>false</c>.</value>
		public bool IsInPosition
		{
			get
			{
				// Both flags are set only by this class: dragging in the thumb handlers and
				// animating in RunStoryboard.
				return (!this.IsDragging && !this.IsAnimating);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance of SlidingControl is being dragged.
		/// </summary>
		/// <value><c>true</c> if this instance is dragging; otherwise, <c>false</c>.</value>
		public bool IsDragging
		{ get; private set;
		}

		/// <summary>
		/// Gets a value indicating whether this instance of SlidingControl is animating.
		/// </summary>
		/// <value><c>true</c> if this instance is animating; otherwise, <c>false</c>.</value>
		public bool IsAnimating
		{ get; private set;
		}

		/// <summary>
		/// Gets or sets the duration of the sliding animation. This is a dependency property.
		/// </summary>
		/// <value>The duration.</value>
		[System.ComponentModel.Browsable(true), System.ComponentModel.Description("The duration of the sliding animation."), System.ComponentModel.Category("Behavior")]
		public Duration Duration
		{
			get
			{
				return (Duration)GetValue(DurationProperty);
			}
			set
			{SetCurrentValue(DurationProperty, value);

			}
		}
		/// <summary>
		/// Gets a value indicating whether this instance is currently docked. 
		/// This is a readonly dependency property.
		/// </summary>
		/// <value><c>true</c> if this instance is docked; otherwise, <c>false</c>.</value>
		public bool IsDocked
		{
			get
			{
				return (bool)GetValue(IsDockedProperty);
			}
			private set
			{
				SetValue(IsDockedPropertyKey, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to show a slide thumb when docked. 
		/// This is a dependency property.
		/// </summary>
		/// <value><c>true</c> if [show slide thumb when docked]; otherwise, <c>false</c>.</value>
		[System.ComponentModel.Category("Behavior"), System.ComponentModel.Browsable(true), System.ComponentModel.Description("Determines whether a Thumb is shown on the edge of the control which allows the user to drag the content back into view.")]
		public bool ShowSlideThumbWhenDocked
		{
			get
			{
				return (bool)GetValue(ShowSlideThumbWhenDockedProperty);
			}
			set
			{SetCurrentValue(ShowSlideThumbWhenDockedProperty, value);

			}
		}

		/// <summary>
		/// Gets or sets the state of the content viewer. This is a dependency property.
		/// </summary>
		/// <value>The state.</value>
		[System.ComponentModel.Description("Determines whether the content is in view (State = Normal) or off view to the left, right, bottom or top."), System.ComponentModel.Category("Behavior"), System.ComponentModel.Browsable(true)]
		public SlidingContentControlState State
		{
			get
			{
				return (SlidingContentControlState)GetValue(StateProperty);
			}
			set
			{
				SetCurrentValue(StateProperty, value);
			}
		}

		/// <summary>
		/// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"></see>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
		/// </summary>
		public override void OnApplyTemplate()
		{

			{
				base.OnApplyTemplate();
				// The drag thumb is wired up only when the content part exists, because the drag
				// handlers move that part's transform.
				this._ContentBorder = this.GetTemplateChild("ContentBorder") as FrameworkElement;
				if (this._ContentBorder != null)
				{
					Thumb slideThumb = this.GetTemplateChild("DragThumb") as Thumb;
					if (slideThumb != null)
					{
						// These handlers subscribe every time the template is applied.
						slideThumb.DragDelta += HandleThumbDragDelta;
						slideThumb.DragCompleted += HandleThumbDragCompleted;
					}
					// ActualWidth and ActualHeight are known only after layout, so the off-screen
					// offset for a control that starts docked is applied on Loaded, with no
					// animation.
					this.Loaded += (a, b) => UpdateTransform();
				}
			}
		}

		/// <summary>
		/// Called when size changed.
		/// </summary>
		/// <param name="sizeInfo">The size info.</param>
		protected override void OnRenderSizeChanged(System.Windows.SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			// The docked offset equals the control's size, so a resize must recompute it. The new
			// offset replaces the transform at once, with no animation.
			this.UpdateTransform();
		}

		/// <summary>
		/// Handles the state changed.
		/// </summary>
		/// <param name="oldState">Old state.</param>
		/// <param name="newState">The new state.</param>
		private void HandleStateChanged(SlidingContentControlState oldState, SlidingContentControlState newState)
		{

			// Every state except Normal counts as docked.
			this.IsDocked = (newState == SlidingContentControlState.Normal ? false : true);
			// Only a move between Normal and a docked state is animated. A switch from one docked
			// edge to another jumps at once, using a zero duration.
			if ((newState == SlidingContentControlState.Normal && oldState != SlidingContentControlState.Normal) ||
				(oldState == SlidingContentControlState.Normal && newState != SlidingContentControlState.Normal))
			{
				this.RunStoryboard(this.Duration);
			}
			else
			{
				this.RunStoryboard(new Duration(TimeSpan.FromSeconds(0)));
			}
		}

		/// <summary>
		/// Handles the thumb drag delta.
		/// </summary>
		/// <param name="sender">The source of the event.</param>        
		/// <param name="e">The <see cref="System.Windows.Controls.Primitives.DragDeltaEventArgs"/> instance containing the event data.</param>
		void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
		{
			// The cast assumes the content's RenderTransform is a TranslateTransform, which
			// UpdateTransform and the drag code always assign.
			TranslateTransform tt = (TranslateTransform)this._ContentBorder.RenderTransform;

			// Only the docking axis follows the pointer, so a left or right panel cannot be
			// dragged vertically.
			switch (this.State)
			{
				case SlidingContentControlState.DockedLeft:
				case SlidingContentControlState.DockedRight:
					this._ContentBorder.RenderTransform = new TranslateTransform(tt.X + e.HorizontalChange, 0);
					break;
				case SlidingContentControlState.DockedBottom:
				case SlidingContentControlState.DockedTop:
					this._ContentBorder.RenderTransform = new TranslateTransform(0, tt.Y + e.VerticalChange);
					break;
				default:
					break;
			}
			this.IsDragging = true;
		}

		/// <summary>
		/// Handles the thumb drag completed.
		/// </summary>
		/// <param name="sender">The source of the event.</param>      
		/// <param name="e">The <see cref="System.Windows.Controls.Primitives.DragCompletedEventArgs"/> instance containing the event data.</param>
		void HandleThumbDragCompleted(object sender, DragCompletedEventArgs e)
		{
			// Distance is measured on the docking axis only. In Normal it stays 0, so the first
			// branch runs and sets State to its current value.
			double distance = 0;
			switch (this.State)
			{
				case SlidingContentControlState.DockedLeft:
				case SlidingContentControlState.DockedRight:
					distance = Math.Abs(e.HorizontalChange);
					break;
				case SlidingContentControlState.DockedBottom:
				case SlidingContentControlState.DockedTop:
					distance = Math.Abs(e.VerticalChange);
					break;
				default:
					break;
			}
			// Under 3 px counts as a click and brings the content into view. From 3 px up to 160
			// px it slides back to the docked offset. 160 px or more brings it into view. For
			// example, a 100 px drag snaps back.
			if (distance < 3)
			{
				this.State = SlidingContentControlState.Normal;
			}
			else if (distance < 160)
			{
				this.RunStoryboard(this.Duration);
			}
			else
			{
				this.State = SlidingContentControlState.Normal;
			}
			this.IsDragging = false;
		}

		/// <summary>
		/// Runs the storyboard.
		/// </summary>
		private void RunStoryboard(Duration duration)
		{
			if (this._ContentBorder == null)
				return;
			// Target offset for the current State, taken from the current size.
			Point p = GetTranslateTransformPoint();
			DoubleAnimation xAnimation = new DoubleAnimation
												{
													BeginTime = TimeSpan.FromSeconds(0),
													To = p.X,
													Duration = duration
												};

			DoubleAnimation yAnimation = new DoubleAnimation
											   {
												   BeginTime = TimeSpan.FromSeconds(0),
												   To = p.Y,
												   Duration = duration
											   };

			Storyboard.SetTarget(xAnimation, this._ContentBorder);
			Storyboard.SetTarget(yAnimation, this._ContentBorder);

			// These paths animate the X and Y of the existing RenderTransform, so that transform
			// must be a TranslateTransform.
			Storyboard.SetTargetProperty(xAnimation, new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.X)"));
			Storyboard.SetTargetProperty(yAnimation, new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.Y)"));

			Storyboard story = new Storyboard();
			story.Children.Add(xAnimation);
			story.Children.Add(yAnimation);
			this.IsAnimating = true;
			// The visual state name is the State enum name, for example "DockedLeft", so the
			// template's states must use those names.
			story.Completed += delegate
							   {
								   VisualStateManager.GoToState(this, this.State.ToString(), true);
								   this.IsAnimating = false;
							   };

			story.Begin();
		}

		/// <summary>
		/// Gets the translate transform point.
		/// </summary>
		/// <returns></returns>
		Point GetTranslateTransformPoint()
		{
			double x = 0, y = 0;
			switch (this.State)
			{
				case SlidingContentControlState.DockedLeft:
					// One extra pixel past the edge keeps any sliver from showing. A width of 300
					// gives x = -301.
					x = -ActualWidth - 1;
					break;
				case SlidingContentControlState.DockedRight:
					x = ActualWidth + 1;
					break;
				case SlidingContentControlState.DockedTop:
					y = -ActualHeight - 1;
					break;
				case SlidingContentControlState.DockedBottom:
					y = ActualHeight + 1;
					break;
				case SlidingContentControlState.Normal:
					break;
				default:
					break;
			}
			return new Point(x, y);
		}

		/// <summary>
		/// Updates the transform.
		/// </summary>
		void UpdateTransform()
		{
			if (this._ContentBorder == null)
				return;
			Point p = GetTranslateTransformPoint();
			// A new transform replaces the current one instead of being animated.
			this._ContentBorder.RenderTransform = new TranslateTransform(p.X, p.Y);
		}
	}
}
