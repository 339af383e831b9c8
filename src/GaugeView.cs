/*
 * Draws a dial whose hand bitmap is rotated about the background's centre by an angle proportional
 * to where the value lies in a range read from layout attributes (0 to 100 by default). ShowValue
 * clamps the value and invalidates, and OnDraw works out the angle again on each draw.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace NordaVio
{
	/// <summary>
	/// A dial: the background bitmap, with the hand bitmap turned over it in proportion to where
	/// the shown value lies between minValue and maxValue.
	/// </summary>
	public class GaugeView : View
	{
		const float HandSweepDegrees = 270f;

		readonly float minValue;
		readonly float maxValue;
		readonly Bitmap backgroundBitmap;
		readonly Bitmap handBitmap;
		float value;

		public GaugeView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			var attributes = context.ObtainStyledAttributes (attrs, Resource.Styleable.GaugeView);
			minValue = attributes.GetFloat (Resource.Styleable.GaugeView_minValue, 0);
			maxValue = attributes.GetFloat (Resource.Styleable.GaugeView_maxValue, 100);
			int background = attributes.GetResourceId (Resource.Styleable.GaugeView_backgroundBitmap, Resource.Drawable.gauge);
			attributes.Recycle ();

			backgroundBitmap = BitmapFactory.DecodeResource (Resources, background);
			handBitmap = BitmapFactory.DecodeResource (Resources, Resource.Drawable.hand);
			value = minValue;
		}

		public void ShowValue (float value)
		{
			// Values outside the range pin to its ends, so the hand stays between 0 and 270
			// degrees.
			this.value = Math.Max (minValue, Math.Min (maxValue, value));
			Invalidate ();
		}

		protected override void OnDraw (Canvas canvas)
		{
			canvas.DrawBitmap (backgroundBitmap, 0, 0, null);
			canvas.Save ();
			// With the range 0 to 100, a value of 50 gives 50 / 100 * 270 = 135 degrees, and 100
			// gives 270.
			canvas.Rotate ((value - minValue) / (maxValue - minValue) * HandSweepDegrees,
				backgroundBitmap.Width / 2f, backgroundBitmap.Height / 2f);
			canvas.DrawBitmap (handBitmap, 0, 0, null);
			canvas.Restore ();
		}
	}
}
