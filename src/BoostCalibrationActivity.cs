/*
 * Shows the shared configuration's A and B as invariant-culture text and parses both back when
 * Save is tapped. It then stores them through Configuration.Save and closes, so
 * BoxManagerActivity.Configuration must already have its data repository set.
 */
using System;
using System.Globalization;
using Android.App;
using Android.OS;
using Android.Widget;

namespace NordaVio
{
	/// <summary>
	/// Edits the boost calibration A and B of BoxManagerActivity.Configuration; Save stores both and
	/// returns, Cancel returns with nothing stored.
	/// </summary>
	[Activity (Label = "Boost Calibration")]
	public class BoostCalibrationActivity : Activity
	{
		private EditText valueA;
		private EditText valueB;
		private TextView status;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			SetContentView (Resource.Layout.BoostCalibration);

			valueA = FindViewById<EditText> (Resource.Id.boostCalibrationValueA);
			valueB = FindViewById<EditText> (Resource.Id.boostCalibrationValueB);
			status = FindViewById<TextView> (Resource.Id.boostCalibrationStatus);

			BoostCalibration calibration = BoxManagerActivity.Configuration.BoostCalibration;
			// Invariant culture matches the parse in HandleSaveButtonClick, so the decimal point
			// reads back the same whatever the phone's locale.
			valueA.Text = calibration.A.ToString (CultureInfo.InvariantCulture);
			valueB.Text = calibration.B.ToString (CultureInfo.InvariantCulture);

			FindViewById<Button> (Resource.Id.boostCalibrationSaveButton).Click += HandleSaveButtonClick;
			FindViewById<Button> (Resource.Id.boostCalibrationCancelButton).Click += delegate {
				Finish ();
			};
		}

		private void HandleSaveButtonClick (object sender, EventArgs e)
		{
			float a, b;
			// Both fields must parse before either is stored, so a bad B leaves A unchanged too.
			// For example, "1,5" fails, because NumberStyles.Float allows no thousands separator.
			if (!float.TryParse (valueA.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out a) ||
				!float.TryParse (valueB.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) {
				status.Text = "A and B must be numbers";
				return;
			}

			BoostCalibration calibration = BoxManagerActivity.Configuration.BoostCalibration;
			calibration.A = a;
			calibration.B = b;
			BoxManagerActivity.Configuration.Save ();
			Finish ();
		}
	}
}
