/*
 * These tests drive the app through a simulated phone and a ControlBox in the radio's device list,
 * and check only what the screen and toasts show. Each test first sets up the box and the adapter
 * that PhoneTest has prepared, then launches the app and acts through Phone taps, typing, key
 * presses, rotation and background calls. The WaitFor helpers poll through Phone.Run every 50 ms
 * for up to 25 seconds. That lets the tests wait on the app's connection threads instead of
 * assuming an order. Assertions read the status title, the red light, the set of checked program
 * buttons p0 to p8, toast counts and gauge hand turns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Views;
using Android.Widget;
using Stubs;
using Xunit;

namespace NordaVio.Tests
{
	/// <summary>One test for each job of the app, then the rules and error paths they rest on.</summary>
	public class JobTests : PhoneTest
	{
		/// <summary>
		/// Reads the private boxManager field of the front activity by reflection, so it fails if
		/// the front activity is not a BoxManagerActivity or the field is renamed.
		/// </summary>
		static IBluetoothConnector Connector => ((BoxManager)typeof (BoxManagerActivity)
			.GetField ("boxManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue (Phone.Front)).Connector;

		/// <summary>
		/// Both calibration fields of the front activity, as text; only meaningful once the Menu
		/// key has opened the calibration screen.
		/// </summary>
		static (string, string) Calibration => (View<EditText> (Resource.Id.boostCalibrationValueA).Text,
			View<EditText> (Resource.Id.boostCalibrationValueB).Text);

		[Fact]
		public void LaunchShowsTheNotConnectedScreenAndStartsConnecting ()
		{
			// A null default adapter is the phone without Bluetooth that the toast awaited below
			// relies on.
			BluetoothAdapter.DefaultAdapter = null;
			// All seven values are read in one Phone.Run call, so they come from the same moment
			// of the first screen rather than from separate calls.
			var launched = Phone.Run (() => {
				Phone.Launch ();
				return (View<TextView> (Resource.Id.appTitle).Text, Status, RedLight, HandTurn (Resource.Id.gaugeView),
					HandTurn (Resource.Id.gaugeBoostView), CheckedPrograms.Length, View<ToggleButton> (Resource.Id.p8) != null);
			});

			// Expected first screen: the app title, not-connected status, the red light on, both
			// hands at zero, no program checked, and a p8 button that exists.
			Assert.Equal ((Text (Resource.String.app_name), Text (Resource.String.title_status_not_connected), true, 0.0, 0.0, 0, true), launched);
			// The first screen then gives way to connecting: the red light goes off and the
			// connected light runs an animation.
			WaitFor (() => Status == Text (Resource.String.title_status_connecting) && !RedLight
				&& View<ImageView> (Resource.Id.connectionLightConnected).Animation != null);
			// A phone without Bluetooth says so.
			WaitForToast (Resource.String.bluetooth_not_available);
		}

		[Fact]
		public void ConnectsToAPairedBoxAndChecksItsSelectedProgram ()
		{
			Box.SelectedProgram = 3;
			Phone.Launch ();
			// WaitForConnected needs exactly the listed programs checked, so a selected program 3
			// must show as p3 alone.
			WaitForConnected (3);
		}

		/// <summary>
		/// Each row gives the box one wrong setting and names the toast that must report it.
		/// </summary>
		[Theory]
		[InlineData (2, 1, Resource.String.box_wrong_topology)]
		[InlineData (1, 2, Resource.String.box_wrong_program_source)]
		public void AnOldBoxWithTheWrongTopologyOrProgramSourceIsDisconnected (int topology, int programSource, int toast)
		{
			Box.HardTopology = topology;
			Box.ProgramSource = programSource;
			Phone.Launch ();
			WaitForToast (toast);
			WaitForNotConnected ();
		}

		[Fact]
		public void FindsAndConnectsTheBoxByNameWhenItIsNotPaired ()
		{
			Box.Paired = false;
			Box.SelectedProgram = 1;
			// Putting another device first makes the search match the box by name instead of
			// taking the first device found.
			BluetoothAdapter.DefaultAdapter.Devices.Insert (0, new ControlBox { Name = "Another box" });
			Phone.Launch ();
			WaitForConnected (1);
		}

		[Fact]
		public void AScanWithoutTheBoxShowsItIsNotAvailableAndATouchRetries ()
		{
			Box.Paired = false;
			// Unpaired and off, so the scan finds no box at all.
			Box.On = false;
			Phone.Launch ();
			WaitForToast (Resource.String.box_not_available);
			WaitForNotConnected ();

			Box.On = true;
			Phone.Touch ();
			// With SelectedProgram left unset, 0 here expects p0 as the only checked button.
			WaitForConnected (0);
		}

		[Fact]
		public void AsksToTurnBluetoothOnAndConnectsOnceAllowed ()
		{
			BluetoothAdapter.DefaultAdapter.IsEnabled = false;
			Phone.Launch ();
			// The first refusal path: the request is shown and the please-enable toast appears
			// once.
			WaitFor (() => Phone.BluetoothRequested && ToastCount (Resource.String.bluetooth_please_enable) == 1);

			Phone.AnswerBluetoothRequest (false);
			// Refusing adds a second please-enable toast, so the wait is for a count of 2.
			WaitForToast (Resource.String.bluetooth_please_enable, 2);

			// A touch asks for Bluetooth again; allowing it this time lets the connection go
			// through.
			Phone.Touch ();
			WaitFor (() => Phone.BluetoothRequested);
			Phone.AnswerBluetoothRequest (true);
			WaitForConnected (0);
		}

		[Theory]
		[InlineData ("OldBox")]
		[InlineData ("NewBox")]
		public void ShowsTheVoltageDifferenceAsAPercentOnTheTuningGauge (string firmware)
		{
			Box.Firmware = firmware;
			Box.VoltageDifference = 0x0F;
			Phone.Launch ();
			// 0x0F is 0.294 V of the 0.6 V that make 100%.
			WaitFor (() => Math.Abs (HandTurn (Resource.Id.gaugeView) - 0.4902) < 0.001);
			// With Boosters left as the box starts, the boost gauge stays gone for either
			// firmware.
			Assert.Equal (ViewStates.Gone, View<GaugeView> (Resource.Id.gaugeBoostView).Visibility);
		}

		[Fact]
		public void ABoxWhoseReadingsCannotBeReadIsReportedLost ()
		{
			Phone.Launch ();
			WaitForConnected (0);
			// Garbled only after the connection is up, so this covers losing a working link rather
			// than failing to connect.
			Box.Garbled = true;
			WaitForToast (Resource.String.connection_lost);
			WaitForNotConnected ();
		}

		[Fact]
		public void ShowsTheBoostOfANewBoxWithBoostersWithTheSavedCalibration ()
		{
			// The calibration is written through the app's own Configuration into the "NordaVio"
			// preferences before launch, so the launched app must read it from there.
			var saved = new Configuration { DataRepository = new AndroidDataRepository {
				SharedPreferences = Application.Context.GetSharedPreferences ("NordaVio", FileCreationMode.Private) } };
			saved.BoostCalibration.A = 2;
			saved.BoostCalibration.B = 0.5f;
			saved.Save ();
			Box.Firmware = "NewBox";
			Box.Boosters = true;
			Box.SecondChannelValue = 1;
			Phone.Launch ();
			// 2 * 1 + 0.5 on a gauge from 0 to 5.
			WaitFor (() => Math.Abs (HandTurn (Resource.Id.gaugeBoostView) - 0.5) < 0.001
				&& View<GaugeView> (Resource.Id.gaugeBoostView).Visibility == ViewStates.Visible);
		}

		[Fact]
		public void ATapOnAProgramButtonSelectsItOnTheBox ()
		{
			Phone.Launch ();
			WaitForConnected (0);
			Phone.Tap (Resource.Id.p5);
			WaitForConnected (5);
			Assert.Equal (5, Box.SelectedProgram);

			// Polling goes on as one loop: while the screen is busy, the box is asked once.
			int AskedOnceTheScreenIsFree () => Phone.Run (() => { Thread.Sleep (500); return Box.VoltageRequests; });
			int asked = AskedOnceTheScreenIsFree ();
			// The difference between two such reads is the number of requests during one busy half
			// second, which must be exactly one.
			Assert.Equal (1, AskedOnceTheScreenIsFree () - asked);
		}

		[Fact]
		public void AProgramThatAnOldBoxLacksFailsAndDisconnectsUntilTheNextTap ()
		{
			TapAProgramTheBoxLacks ("OldBox");
			WaitForToast (Resource.String.box_program_selection_failed);
			WaitFor (() => Status == Text (Resource.String.title_status_not_connected) && RedLight && CheckedPrograms.Length == 0);

			// Tapping p1 only reconnects: the box still has program 2, so p2 is what comes back
			// checked.
			Phone.Tap (Resource.Id.p1);
			WaitForConnected (2);
		}

		[Fact]
		public void AProgramThatANewBoxLacksIsNotAvailable ()
		{
			TapAProgramTheBoxLacks ("NewBox");
			WaitForToast (Resource.String.program_not_available);
			// A new box stays connected and keeps p2 checked instead of dropping the link.
			WaitForConnected (2);
		}

		/// <summary>Connects to a box with program 2 selected and taps p6, which it lacks.</summary>
		void TapAProgramTheBoxLacks (string firmware)
		{
			Box.Firmware = firmware;
			Box.SelectedProgram = 2;
			// Program 6 is missing, and the helper taps p6 below.
			Box.MissingPrograms.Add (6);
			Phone.Launch ();
			WaitForConnected (2);
			Phone.Tap (Resource.Id.p6);
		}

		[Fact]
		public void RetriesAFailedConnectionAndADroppedLink ()
		{
			Box.On = false;
			Phone.Launch ();
			// Waiting for a logged error ensures the first attempt failed before the box comes on,
			// so the connection awaited next is a retry.
			WaitFor (() => Phone.Logcat.Count > 0);
			Box.On = true;
			WaitForConnected (0);

			// Earlier connection_lost toasts are counted so that the wait needs a new one for the
			// dropped link.
			int lost = ToastCount (Resource.String.connection_lost);
			Box.On = false;
			WaitForToast (Resource.String.connection_lost, lost + 1);
			Box.On = true;
			WaitForConnected (0);
		}

		[Fact]
		public void DisconnectsInTheBackgroundAndConnectsOnReturn ()
		{
			Phone.Launch ();
			WaitForConnected (0);
			Phone.Background ();
			WaitForNotConnected ();
			Phone.Foreground ();
			WaitForConnected (0);
		}

		[Fact]
		public void LeavingWhileTheFirstConnectionIsMadeDisconnects ()
		{
			Box.On = false;
			Phone.Launch ();
			// The box stays off so the attempt cannot finish, and backgrounding happens
			// mid-attempt.
			WaitFor (() => Connector.State == BluetoothConnectorState.Connecting);
			Phone.Background ();
			WaitForNotConnected ();
		}

		[Fact]
		public void RotatingFlipsTheLayoutsAndKeepsTheActivityAndConnection ()
		{
			Phone.Launch ();
			WaitForConnected (0);
			var activity = Phone.Front;
			// The distinct orientations of both layouts; a one-element array means they agree.
			Orientation[] Layouts () => new[] { Resource.Id.mainLayout, Resource.Id.gaugesLayout }
				.Select (id => View<LinearLayout> (id).Orientation).Distinct ().ToArray ();

			Phone.Rotate ();
			// The first rotation turns both layouts horizontal, and the second turns them vertical
			// again.
			Assert.Equal (new[] { Orientation.Horizontal }, Layouts ());
			Phone.Rotate ();
			Assert.Equal (new[] { Orientation.Vertical }, Layouts ());
			// The activity instance survives both rotations, and the connection stays up.
			Assert.Same (activity, Phone.Front);
			Assert.Equal (Text (Resource.String.title_status_connected), Status);
		}

		[Fact]
		public void SavesTheBoostCalibrationForTheNextLaunch ()
		{
			// No Bluetooth, so the calibration tests don't depend on a connection.
			BluetoothAdapter.DefaultAdapter = null;
			Phone.Launch ();
			Phone.Press (Keycode.Menu);
			// The defaults 1 and 0 leave a reading unchanged under A times value plus B.
			Assert.Equal (("1", "0"), Calibration);

			Phone.Type (Resource.Id.boostCalibrationValueA, "2");
			Phone.Type (Resource.Id.boostCalibrationValueB, "0.5");
			Phone.Tap (Resource.Id.boostCalibrationSaveButton);
			Assert.IsType<BoxManagerActivity> (Phone.Front);

			// The data folder is kept across Quit and Launch within a test, so the saved values
			// must come back.
			Phone.Quit ();
			Phone.Launch ();
			Phone.Press (Keycode.Menu);
			Assert.Equal (("2", "0.5"), Calibration);
		}

		[Fact]
		public void AValueThatIsNotANumberOrCancelStoresNothing ()
		{
			BluetoothAdapter.DefaultAdapter = null;
			Phone.Launch ();
			Phone.Press (Keycode.Menu);
			Phone.Type (Resource.Id.boostCalibrationValueA, "x");
			Phone.Tap (Resource.Id.boostCalibrationSaveButton);
			// A non-number keeps the calibration screen open with a non-empty status message.
			Assert.IsType<BoostCalibrationActivity> (Phone.Front);
			Assert.NotEqual ("", View<TextView> (Resource.Id.boostCalibrationStatus).Text);

			Phone.Type (Resource.Id.boostCalibrationValueA, "3");
			Phone.Tap (Resource.Id.boostCalibrationCancelButton);
			Assert.IsType<BoxManagerActivity> (Phone.Front);
			Phone.Press (Keycode.Menu);
			Assert.Equal (("1", "0"), Calibration);
			// No shared_prefs folder means neither the failed save nor the cancel wrote any
			// preferences.
			Assert.False (Directory.Exists (Path.Combine (Phone.DataDirectory, "shared_prefs")));
		}

		[Fact]
		public void AnErrorRaisedThroughTheConnectorIsShownAsAToast ()
		{
			BluetoothAdapter.DefaultAdapter = null;
			Phone.Launch ();
			((BluetoothConnector)Connector).FireErrorOccurred ("The box reported an error");
			WaitFor (() => Phone.Toasts.Contains ("The box reported an error"));
		}
	}
}
