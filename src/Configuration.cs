namespace NordaVio
{
	/// <summary>
	/// The app's settings. Giving it a data repository fills it from there; Save stores it back.
	/// </summary>
	public class Configuration
	{
		IDataRepository dataRepository;

		public BoostCalibration BoostCalibration { get; } = new BoostCalibration ();

		public IDataRepository DataRepository {
			get { return dataRepository; }
			set {
				dataRepository = value;
				dataRepository.GetConfigurationValues (this);
			}
		}

		public void Save ()
		{
			dataRepository.SaveConfigurationValues (this);
		}
	}

	/// <summary>
	/// The linear calibration of the second channel: boost = A * value + B.
	/// </summary>
	public class BoostCalibration
	{
		public float A { get; set; }
		public float B { get; set; }
	}
}
