/*
 * Two-thumb range slider. RangeMin and RangeMax are values between Minimum and Maximum, each drawn
 * as a thumb whose Canvas left offset is proportional to its value across the canvas width.
 * Dragging converts a thumb's pixel position back into a value, raises RangeMinEvent or
 * RangeMaxEvent and stores the result in the dependency property. Setting the properties from code
 * clamps them, moves the thumb and raises the same events. Holding Alt while dragging moves the
 * thumb at one hundredth of the pointer's movement.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Nest
{
	public partial class MyRangeSlider : UserControl
	{
		public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(MyRangeSlider), new PropertyMetadata(0.0));

		public double Minimum
		{
			get => (double)GetValue(MinimumProperty);
			set => SetValue(MinimumProperty, value);
		}

		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(MyRangeSlider), new PropertyMetadata(1.0));

		public double Maximum
		{
			get => (double)GetValue(MaximumProperty);
			set => SetValue(MaximumProperty, value);
		}

		/// <summary>
		/// RangeMin and RangeMax are clamped only against Minimum and Maximum, not against each
		/// other.
		/// </summary>
		public static readonly DependencyProperty RangeMinProperty = DependencyProperty.Register("RangeMin", typeof(double), typeof(MyRangeSlider), new PropertyMetadata(0.0, OnRangeMinPropertyChanged));

		public double RangeMin
		{
			get => (double)GetValue(RangeMinProperty);
			set => SetValue(RangeMinProperty, value);
		}

		public static readonly DependencyProperty RangeMaxProperty = DependencyProperty.Register("RangeMax", typeof(double), typeof(MyRangeSlider), new PropertyMetadata(1.0, OnRangeMaxPropertyChanged));

		public double RangeMax
		{
			get => (double)GetValue(RangeMaxProperty);
			set => SetValue(RangeMaxProperty, value);
		}

		public event EventHandler<double> RangeMinEvent;
		public event EventHandler<double> RangeMaxEvent;

		/// <summary>
		/// The thumb most recently moved by DragThumb; MoveLastThumb acts on it, and it starts as
		/// MinThumb.
		/// </summary>
		public Thumb LastThumb;

		public MyRangeSlider()
		{
			InitializeComponent();
			LastThumb = MinThumb;
		}

		private static void OnRangeMinPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var slider = (MyRangeSlider)d;
			var newMin = (double)e.NewValue;

			if (newMin < slider.Minimum)
			{
				newMin = slider.Minimum;
			}
			else if (newMin > slider.Maximum)
			{
				newMin = slider.Maximum;
			}

			// Writing back a clamped value re-enters this callback once with the in-range value,
			// and that call moves the thumb and raises the event.
			if (newMin != (double)e.NewValue) slider.RangeMin = newMin;
			else slider.UpdateMinThumb(newMin);
		}

		private static void OnRangeMaxPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var slider = (MyRangeSlider)d;
			var newMax = (double)e.NewValue;

			if (newMax < slider.Minimum)
			{
				newMax = slider.Minimum;
			}
			else if (newMax > slider.Maximum)
			{
				newMax = slider.Maximum;
			}

			if (newMax != (double)e.NewValue) slider.RangeMax = newMax;
			else slider.UpdateMaxThumb(newMax);
		}

		/// <summary>
		/// Skips while the thumb is being dragged unless force is true, so a property echo during
		/// a drag neither moves the thumb nor raises the event twice. Example: a range of 0 to 1 on
		/// a 200-pixel canvas puts the value 0.25 at left 50.
		/// </summary>
		public void UpdateMinThumb(double min, bool force = false)
		{
			if (ContainerCanvas != null)
			{
				if (force == true || MinThumb.IsDragging == false)
				{
					var left = (min - Minimum) / (Maximum - Minimum) * ContainerCanvas.ActualWidth;
					Canvas.SetLeft(MinThumb, left);
					RangeMinEvent?.Invoke(this, min);
				}
			}
		}

		public void UpdateMaxThumb(double max, bool force = false)
		{
			if (ContainerCanvas != null)
			{
				if (force == true || MaxThumb.IsDragging == false)
				{
					var left = (max - Minimum) / (Maximum - Minimum) * ContainerCanvas.ActualWidth;
					Canvas.SetLeft(MaxThumb, left);
					RangeMaxEvent?.Invoke(this, max);
				}
			}
		}

		/// <summary>
		/// value is a fraction of the canvas width, applied as a pixel offset that never goes below
		/// minLimit pixels: 0.05 on a 200-pixel canvas nudges the last thumb 10 pixels.
		/// </summary>
		public void MoveLastThumb(double value, double minLimit=0)
		{
			value *= ContainerCanvas.ActualWidth;
			if (LastThumb == MinThumb)
			{
				var rangeMin = DragThumb(MinThumb, minLimit, ContainerCanvas.ActualWidth, value);
				if (RangeMin != rangeMin)
				{
					UpdateMinThumb(rangeMin, true);
					RangeMin = rangeMin;
				}
			}
			else if (LastThumb == MaxThumb)
			{
				var rangeMax = DragThumb(MaxThumb, minLimit, ContainerCanvas.ActualWidth, value);
				if (RangeMax != rangeMax)
				{
					UpdateMaxThumb(rangeMax, true);
					RangeMax = rangeMax;
				}
			}
		}

		/// <summary>
		/// Repositions both thumbs from the stored values after a resize, without raising events.
		/// </summary>
		private void ContainerCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			var left = (RangeMin - Minimum) / (Maximum - Minimum) * ContainerCanvas.ActualWidth;
			var right= (RangeMax - Minimum) / (Maximum - Minimum) * ContainerCanvas.ActualWidth;
			Canvas.SetLeft(MinThumb, left);
			Canvas.SetLeft(MaxThumb, right);
		}

		private void MinThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			double mul = 1;
			if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt))
			{
				// With Alt held, the cursor is pushed back by the reported change so the pointer
				// stays put, and the move is scaled to 1%.
				int newX = System.Windows.Forms.Cursor.Position.X - (int)e.HorizontalChange;
				int newY = System.Windows.Forms.Cursor.Position.Y - (int)e.VerticalChange;
				System.Windows.Forms.Cursor.Position = new System.Drawing.Point(newX, newY);
				mul = 0.01;
			}
			var rangeMin = DragThumb(MinThumb, 0, this.ContainerCanvas.ActualWidth, mul*e.HorizontalChange);
			if (RangeMin != rangeMin)
			{
				// The explicit update moves the thumb and raises the event. The property set that
				// follows re-enters UpdateMinThumb, which skips because the thumb is still
				// dragging.
				UpdateMinThumb(rangeMin , true);
				RangeMin = rangeMin;
			}
		}

		private void MaxThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			double mul = 1;
			if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt))
			{
				int newX = System.Windows.Forms.Cursor.Position.X - (int)e.HorizontalChange;
				int newY = System.Windows.Forms.Cursor.Position.Y - (int)e.VerticalChange;
				System.Windows.Forms.Cursor.Position = new System.Drawing.Point(newX, newY);
				mul = 0.01;
			}
			var rangeMax = DragThumb(MaxThumb, 0, this.ContainerCanvas.ActualWidth, mul*e.HorizontalChange);
			if (RangeMax != rangeMax)
			{
				UpdateMaxThumb(rangeMax, true);
				RangeMax = rangeMax;
			}
		}

		/// <summary>
		/// Adds the pixel offset to the thumb's current left, clamps the result to [min, max]
		/// pixels and converts it back to a value. With width 200 and a range of 0 to 1, left 50
		/// plus 30 gives 0.4. Also records the thumb as LastThumb but does not move it.
		/// </summary>
		private double DragThumb(Thumb thumb, double min, double max, double offset)
		{
			double newLeft = Canvas.GetLeft(thumb) + offset;
			newLeft = Math.Max(min, newLeft);
			newLeft = Math.Min(max, newLeft);
			LastThumb = thumb;
			return Minimum + newLeft / this.ContainerCanvas.ActualWidth * (Maximum- Minimum);

		}

		/// <summary>
		/// After the drag ends, IsDragging is false, so this re-places the thumb from RangeMin and
		/// raises the event once more. The dragged thumb is then raised above the other, so it
		/// stays grabbable where the two overlap.
		/// </summary>
		private void MinThumb_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			UpdateMinThumb(RangeMin, false);
			Panel.SetZIndex(MinThumb, 10);
			Panel.SetZIndex(MaxThumb, 0);
		}

		private void MaxThumb_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			UpdateMaxThumb(RangeMax, false);
			Panel.SetZIndex(MinThumb, 0);
			Panel.SetZIndex(MaxThumb, 10);
		}
		
		private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{}
	}
}
