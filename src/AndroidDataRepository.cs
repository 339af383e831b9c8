/*
 * Keeps the two boost calibration floats in a shared preferences object, which the caller must
 * assign before either method runs. Reading copies both into a Configuration, and saving writes
 * both in one edit and commits it.
 */
using Android.Content;

namespace NordaVio
{
	/// <summary>
	/// Keeps the configuration in the app's shared preferences; A = 1 and B = 0 until saved.
	/// </summary>
	public class AndroidDataRepository : IDataRepository
	{
		const string BoostCalibrationAKey = "BoostCalibrationA";
		const string BoostCalibrationBKey = "BoostCalibrationB";

		public ISharedPreferences SharedPreferences { get; set; }

		public void GetConfigurationValues (Configuration configuration)
		{
			// Keys that were never saved give boost = 1 * value + 0, so the second channel passes
			// through unchanged.
			configuration.BoostCalibration.A = SharedPreferences.GetFloat (BoostCalibrationAKey, 1);
			configuration.BoostCalibration.B = SharedPreferences.GetFloat (BoostCalibrationBKey, 0);
		}

		public void SaveConfigurationValues (Configuration configuration)
		{
			ISharedPreferencesEditor editor = SharedPreferences.Edit ();
			editor.PutFloat (BoostCalibrationAKey, configuration.BoostCalibration.A);
			editor.PutFloat (BoostCalibrationBKey, configuration.BoostCalibration.B);
			editor.Commit ();
		}
	}
}
