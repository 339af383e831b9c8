/*
 * Drives the UI for a Bluetooth connection to a box. It loads settings from private preferences,
 * finds the views, and creates a message handler and a BoxManager that receives this activity as
 * its view. User actions and lifecycle steps are raised as events (Connect, Disconnect,
 * SelectProgram) for subscribers. Status, voltage, program and error updates arrive through the
 * Request* methods, which post messages that BoxManagerActivityHandler turns into Show* calls. A
 * broadcast receiver is registered in OnCreate for discovery results and dropped links, and
 * unregistered in OnDestroy.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Views.Animations;
using Android.Bluetooth;
using Android.OS;
using Android.App;
using Android.Widget;

namespace NordaVio
{
	/// <summary>
	/// Because orientation and keyboard changes are declared here, rotating does not recreate the
	/// activity, so the connection and box manager survive. OnConfigurationChanged runs instead and
	/// re-lays out the views.
	/// </summary>
	[Activity (Label = "VALMENO Box Manager", MainLauncher = true,
		ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation |
			Android.Content.PM.ConfigChanges.KeyboardHidden)]
	public class BoxManagerActivity : Activity, IBoxManagerActivity
	{
		private AndroidDataRepository androidDataRepository;
		/// <summary>
		/// Static and replaced on every OnCreate; the same instance is handed to the box manager in
		/// CreateBoxManager.
		/// </summary>
		public static Configuration Configuration;
		/// <summary>
		/// The index of each button in this array is its program number, 0 to 8; GetProgram and
		/// ShowSelectedProgram both rely on that mapping.
		/// </summary>
		private ToggleButton[] programButtons;
		private TextView statusTitle;
		private GaugeView gaugeTunningView;
		private GaugeView gaugeBoostView;
		private ImageView connectedLight;
		private ImageView connectingLight;
		private ImageView disconnectedLight;
		private Animation connectingAnimation;
		/// <summary>
		/// Read from string resources in OnCreate and passed to the BoxManager constructor.
		/// </summary>
		private string boxName;
		private BoxManagerActivityHandler messageHandler;
		private BoxManager boxManager;
		
		// Events
		public event Action Connect;
		public event Action Disconnect;
		/// <summary>
		/// Carries the index (0 to 8) of the program button that was pressed.
		/// </summary>
		public event Action<int> SelectProgram;
		/// <summary>
		/// Raised after every voltage gauge update, including the resets to 0 in the disconnected
		/// and connecting states.
		/// </summary>
		public event Action VoltagePercentShowed;
		/// <summary>
		/// Raised on the UI thread after every boost gauge update.
		/// </summary>
		public event Action BoostShowed;
		
		// Constants
		public static string VoltagePercentDataKey = "VoltagePercent";
		/// <summary>
		/// Bundle keys shared with BoxManagerActivityHandler, which reads the payloads back under
		/// the same names.
		/// </summary>
		public static string ProgramDataKey = "ProgramKey";
		public static string ErrorDataKey = "ErrorKey";
		
		/// <summary>
		/// The order of the steps matters: views must be stored before click handlers attach, and
		/// the box manager must exist before RegisterReceiver reads its connector.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			
			/* Inicializando configurações */
			androidDataRepository = new AndroidDataRepository ();
			// Settings are kept in the private preferences file named "NordaVio", which the
			// configuration reads through this repository.
			androidDataRepository.SharedPreferences = GetSharedPreferences ("NordaVio", FileCreationMode.Private);

			Configuration = new Configuration ();
			Configuration.DataRepository = androidDataRepository;
			
			/* Inicializando Interface */
			RequestWindowFeature (WindowFeatures.CustomTitle);
			// The custom title feature requested just above must be in place before the content
			// view is set, or Android rejects the request.
			SetContentView (Resource.Layout.Main);
			
			// Installs the title layout that holds appTitle, the status title and the connection
			// lights looked up afterwards.
			Window.SetFeatureInt (WindowFeatures.CustomTitle, Resource.Layout.AppAndStatusTitles);
			TextView appTitle = FindViewById<TextView> (Resource.Id.appTitle);
			appTitle.SetText (Resource.String.app_name);
			
			// Applies the current orientation once, since OnConfigurationChanged only covers later
			// changes.
			SetMainLayoutOrientation ();
			boxName = Resources.GetString (Resource.String.box_name);
			
			// Fills the view fields; every later UI method depends on them being set.
			StoreActivityViewControls ();
			CreateActivityViewControlsHandlers ();
			
			// Inicializa Bluetooth
			CreateBluetoothAdapter ();

			// Inicializa gerenciador
			CreateMessageHandler ();
			// Also copies the box manager's connector into the connector field, which the receiver
			// needs.
			CreateBoxManager ();

			// Registra evento de desconexão
			RegisterReceiver ();
			
			// Starts the screen in the disconnected look; OnStart then fires Connect.
			ShowDisconnectedState ();
		}
		
		/// <summary>
		/// Called by the broadcast receiver when a Bluetooth link drops, so a reconnect is only
		/// attempted between OnStart and OnStop.
		/// </summary>
		public void FireConnectIfAppIsActive ()
		{
			if (appIsActive) FireConnect ();
		}
		
		/// <summary>
		/// The Menu key opens BoostCalibrationActivity and returns true to consume the key; other
		/// keys get the default handling.
		/// </summary>
		public override bool OnKeyDown (Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			if (keyCode == Keycode.Menu) {
				Intent intent = new Intent (this, typeof (BoostCalibrationActivity));
				StartActivity (intent);
				return true;
			}
			return base.OnKeyDown (keyCode, e);
		}
		
		/// <summary>
		/// One receiver instance handles all three actions; it is built with the connector set in
		/// CreateBoxManager, so this must run after it.
		/// </summary>
		private void RegisterReceiver ()
		{
			// Registra receiver
			broadcastReceiver = new BoxManagerActivityBroadcastReceiver (connector, this);

			// Registra para descobrir um dispositivo
			IntentFilter filter = new IntentFilter (BluetoothDevice.ActionFound);
			RegisterReceiver (broadcastReceiver, filter);

			// Registra para ser avisado quando a descoberta acabar
			filter = new IntentFilter (BluetoothAdapter.ActionDiscoveryFinished);
			RegisterReceiver (broadcastReceiver, filter);

			// Registra para ser avisado quando a bluetooth for desconectado
			filter = new IntentFilter (BluetoothDevice.ActionAclDisconnected);
			RegisterReceiver (broadcastReceiver, filter);
		}
		
		/// <summary>
		/// Connect is fired before appIsActive is set, so a link drop during that call does not
		/// trigger a second reconnect.
		/// </summary>
		protected override void OnStart ()
		{
			base.OnStart ();
			
			// Inicia conexão
			FireConnect ();
			
			appIsActive = true;
		}
		
		/// <summary>
		/// Stopping the activity drops the connection; OnStart reconnects when it becomes visible
		/// again.
		/// </summary>
		protected override void OnStop ()
		{
			base.OnStop ();
			
			// Encerra conexão
			FireDisconnect ();
			
			appIsActive = false;
		}
		
		/// <summary>
		/// BluetoothAdapter.DefaultAdapter is null on devices without Bluetooth, hence the check
		/// before cancelling discovery.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			
			if (bluetoothAdapter != null) {
				bluetoothAdapter.CancelDiscovery ();
			}

			UnregisterReceiver (broadcastReceiver);
		}
		
		public override void OnConfigurationChanged (Android.Content.Res.Configuration newConfig)
		{
			base.OnConfigurationChanged (newConfig);
			SetMainLayoutOrientation ();
		}
		
		/// <summary>
		/// Portrait stacks both layouts vertically; any other orientation value lays them out
		/// horizontally.
		/// </summary>
		private void SetMainLayoutOrientation ()
		{
			LinearLayout mainLayout = (LinearLayout)FindViewById (Resource.Id.mainLayout),
					gaugesLayout = (LinearLayout)FindViewById (Resource.Id.gaugesLayout);
			
			if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait) {
				mainLayout.Orientation = Orientation.Vertical;
				gaugesLayout.Orientation = Orientation.Vertical;
			} else {
				mainLayout.Orientation = Orientation.Horizontal;
				gaugesLayout.Orientation = Orientation.Horizontal;
			}
		}
		
		/// <summary>
		/// Posts to the UI thread, so it can be called from any thread.
		/// </summary>
		public void SetBoostGaugeVisibility (bool visible)
		{
			RunOnUiThread (delegate () {
				gaugeBoostView.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
			});
		}
		
		/// <summary>
		/// True only between OnStart and OnStop; read by FireConnectIfAppIsActive.
		/// </summary>
		private bool appIsActive = false;
		
		private void FireDisconnect ()
		{
			if (Disconnect != null) Disconnect ();
		}
		
		/// <summary>
		/// A touch that no child view consumes counts as a request to connect, which lets the user
		/// retry after a failure.
		/// </summary>
		public override bool OnTouchEvent (MotionEvent e)
		{
			if (e.Action == MotionEventActions.Down) {
				FireConnect ();
			}
			return base.OnTouchEvent (e);
		}
		
		private void CreateBluetoothAdapter ()
		{
			bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
		}
		
		private void StoreActivityViewControls ()
		{
			statusTitle = (TextView)FindViewById (Resource.Id.statusTitle);

			gaugeTunningView = (GaugeView)FindViewById (Resource.Id.gaugeView);
			gaugeBoostView = (GaugeView)FindViewById (Resource.Id.gaugeBoostView);
			
			// Nine buttons, p0 to p8, one per program.
			programButtons = new ToggleButton [9];

			programButtons [0] = (ToggleButton)FindViewById (Resource.Id.p0);
			programButtons [1] = (ToggleButton)FindViewById (Resource.Id.p1);
			programButtons [2] = (ToggleButton)FindViewById (Resource.Id.p2);
			programButtons [3] = (ToggleButton)FindViewById (Resource.Id.p3);
			programButtons [4] = (ToggleButton)FindViewById (Resource.Id.p4);
			programButtons [5] = (ToggleButton)FindViewById (Resource.Id.p5);
			programButtons [6] = (ToggleButton)FindViewById (Resource.Id.p6);
			programButtons [7] = (ToggleButton)FindViewById (Resource.Id.p7);
			programButtons [8] = (ToggleButton)FindViewById (Resource.Id.p8);

			connectedLight = (ImageView)FindViewById (Resource.Id.connectionLightConnected);
			connectingLight = (ImageView)FindViewById (Resource.Id.connectionLightConnecting);
			disconnectedLight = (ImageView)FindViewById (Resource.Id.connectionLightDisconnected);

			// The blink animation is started on the connected light while connecting and cleared
			// otherwise.
			connectingAnimation = AnimationUtils.LoadAnimation (this, Resource.Animation.blink);
		}
		
		private void CreateActivityViewControlsHandlers ()
		{
			foreach (ToggleButton button in programButtons) {
				button.Click += new EventHandler (HandleProgramButtonClick);
			}
		}
		
		private void EnableProgramButtons (bool enabled)
		{
			foreach (ToggleButton button in programButtons) {
				button.Enabled = enabled;
			}
		}
		
		/// <summary>
		/// A ToggleButton flips its Checked state before this runs. If it became unchecked, it was
		/// already the active program: it is re-checked and nothing is sent. If it became checked,
		/// it is unchecked again and SelectProgram fires; the button only lights when the box
		/// reports the program through ShowSelectedProgram. Example: tapping unlit p3 leaves it
		/// unlit and fires SelectProgram(3).
		/// </summary>
		private void HandleProgramButtonClick (object sender, EventArgs e)
		{
			// While disconnected, a program button starts a connection instead of selecting.
			if (boxManager.Connector.State == BluetoothConnectorState.Disconnected) {
				FireConnect ();
			} else {
				ToggleButton b = (ToggleButton)sender;
				
				if (!b.Checked) {
					b.Checked = true;
				} else {
					b.Checked = false;
					int program = GetProgram (b);
					FireSelectProgram (program);
				}
			}
		}
		
		private void UnpressProgramButtons ()
		{
			for (int i = 0; i <= 8; i++) {
				ToggleButton button = programButtons [i];
				button.Checked = false;
			}
		}
		
		/// <summary>
		/// Matches by reference against the array; throws for a button that is not one of the nine.
		/// </summary>
		private int GetProgram (ToggleButton button)
		{
			for (int i = 0; i <= 8; i++) {
				ToggleButton b = programButtons [i];
				if (button == b)
					return i;
			}
			throw new Exception ("Unknown program button");
		}
		
		private void HandleConnectionButtonClick (object sender, EventArgs e)
		{
			FireDisconnect ();
		}
		
		private void CreateMessageHandler ()
		{
			// The null check keeps an existing handler if this is called again.
			if (messageHandler == null)
				messageHandler = new BoxManagerActivityHandler (this);
		}
		
		private void CreateBoxManager ()
		{
			// The box manager is created once; the connector is refreshed from it on every call.
			if (boxManager == null) {
				boxManager = new BoxManager (boxName, this);
				boxManager.Configuration = Configuration;
			}
			connector = boxManager.Connector;
		}
		
		private void FireConnect ()
		{
			if (Connect != null) Connect ();
		}
		
		private void FireSelectProgram (int program)
		{
			if (SelectProgram != null) SelectProgram (program);
		}
		
		/// <summary>
		/// The status value becomes the message What, and HandleMessage casts it back. The handler
		/// was created in OnCreate, so the message is handled on the UI thread.
		/// </summary>
		public void RequestShowStatus (BoxManagerStatus status)
		{
			Message message = messageHandler.ObtainMessage ((int)status);
			messageHandler.SendMessage (message);
		}
		
		/// <summary>
		/// The float travels in the message bundle under VoltagePercentDataKey.
		/// </summary>
		public void RequestShowVoltagePercent (float voltagePercent)
		{
			Message message = messageHandler.ObtainMessage ((int)BoxManagerStatus.VoltagePercent);
			Bundle data = new Bundle ();
			data.PutFloat (VoltagePercentDataKey, voltagePercent);
			message.Data = data;
			messageHandler.SendMessage (message);
		}
		
		/// <summary>
		/// Unlike the other Request* methods, this one bypasses the handler and posts straight to
		/// the UI thread.
		/// </summary>
		public void RequestShowBoost (float boost)
		{
			RunOnUiThread (delegate () {
				gaugeBoostView.ShowValue (boost);
				BoostShowed ();
			});
		}
		
		/// <summary>
		/// The program index travels under ProgramDataKey; ShowSelectedProgram ignores values
		/// outside 0 to 8.
		/// </summary>
		public void RequestShowSelectedProgram (int program)
		{
			Message message = messageHandler.ObtainMessage ((int)BoxManagerStatus.SelectedProgram);
			Bundle data = new Bundle ();
			data.PutInt (ProgramDataKey, program);
			message.Data = data;
			messageHandler.SendMessage (message);
		}
		
		public void RequestShowError (string errorMessage)
		{
			Message message = messageHandler.ObtainMessage ((int)BoxManagerStatus.ErrorOccurred);
			Bundle data = new Bundle ();
			data.PutString (ErrorDataKey, errorMessage);
			message.Data = data;
			messageHandler.SendMessage (message);
		}
		
		/// <summary>
		/// The resource-id overload is used by the state methods.
		/// </summary>
		private void ShowToast (int messageId)
		{
			Toast.MakeText (Application.Context, messageId, ToastLength.Short).Show ();
		}
		
		/// <summary>
		/// The string overload shows error text from ErrorOccurred messages.
		/// </summary>
		public void ShowToast (string message)
		{
			Toast.MakeText (Application.Context, message, ToastLength.Short).Show ();
		}
		
		/// <summary>
		/// Posts to the UI thread itself and shows a long toast.
		/// </summary>
		public void ShowProgramNotAvailable ()
		{
			RunOnUiThread (delegate () {
				Toast.MakeText (Application.Context, Resource.String.program_not_available, ToastLength.Long).Show ();
			});
		}
		
		/// <summary>
		/// Resets the UI: releases all program buttons, zeroes both gauges, shows the red light and
		/// the not-connected title. The state methods below all start here.
		/// </summary>
		public void ShowDisconnectedState ()
		{
			SetProgressBarIndeterminateVisibility (false);

			UnpressProgramButtons ();
			ShowVoltagePercent (0);
			RequestShowBoost (0);
			
			ConnectionLightSetRed ();
			SetStatusTitleNotConnected ();
		}
		
		public void ShowConnectedState ()
		{
			SetProgressBarIndeterminateVisibility (false);
			SetStatusTitleConnected ();
			ConnectionLightSetGreen ();
		}
		
		/// <summary>
		/// Shows the progress spinner and blinking light, and zeroes the gauges until fresh
		/// readings arrive.
		/// </summary>
		public void ShowConnectingState ()
		{
			SetProgressBarIndeterminateVisibility (true);
			SetStatusTitleConnecting ();
			ConnectionLightSetBlinkingGreen ();
			ShowVoltagePercent (0);
			RequestShowBoost (0);
		}
		
		/// <summary>
		/// Hides the disconnected light so the blinking connected light is visible.
		/// </summary>
		private void ConnectionLightSetBlinkingGreen ()
		{
			disconnectedLight.Visibility = ViewStates.Gone;
			connectedLight.StartAnimation (connectingAnimation);
		}
		
		/// <summary>
		/// Stops the blink and shows the disconnected light.
		/// </summary>
		private void ConnectionLightSetRed ()
		{
			connectedLight.ClearAnimation ();
			disconnectedLight.Visibility = ViewStates.Visible;
		}
		
		/// <summary>
		/// Clearing the animation leaves the connected light steady.
		/// </summary>
		private void ConnectionLightSetGreen ()
		{
			disconnectedLight.Visibility = ViewStates.Gone;
			connectedLight.ClearAnimation ();
		}
		
		public void ShowBoxNotAvailableState ()
		{
			ShowDisconnectedState ();
			ShowToast (Resource.String.box_not_available);
		}
		
		/// <summary>
		/// Resets the UI without a toast.
		/// </summary>
		public void ShowBoxConnectionFailedState ()
		{
			ShowDisconnectedState ();
		}
		
		public void ShowBluetoothNotAvailableState ()
		{
			ShowDisconnectedState ();
			ShowToast (Resource.String.bluetooth_not_available);
		}
	
		/// <summary>
		/// Resolves the resource to a string first; the toast looks the same as with the id
		/// overload.
		/// </summary>
		public void ShowBluetoothNotEnabledState ()
		{
			ShowDisconnectedState ();
			ShowToast (Resources.GetString (Resource.String.bluetooth_please_enable));
		}
		
		public void ShowBoxConnectionLostState ()
		{
			ShowDisconnectedState ();
			ShowToast (Resource.String.connection_lost);
		}
		
		public void ShowBoxWrongTopologyState ()
		{
			ShowDisconnectedState ();
			ShowToast (Resource.String.box_wrong_topology);
		}
		
		public void ShowBoxWrongProgramSourceState ()
		{
			ShowDisconnectedState ();
			ShowToast (Resource.String.box_wrong_program_source);
		}
		
		/// <summary>
		/// A failed program selection drops the connection, so the disconnected state is shown too.
		/// </summary>
		public void ShowBoxProgramSelectionFailedState ()
		{
			ShowDisconnectedState ();
			ShowToast (Resource.String.box_program_selection_failed);
		}
		
		/// <summary>
		/// The EnableBluetooth status doubles as the request code, and OnActivityResult matches it.
		/// </summary>
		public void RequestEnableBluetooth ()
		{
			Intent intent = new Intent (BluetoothAdapter.ActionRequestEnable);
			// The request code is checked in OnActivityResult.
			StartActivityForResult (intent, (int)BoxManagerStatus.EnableBluetooth);
		}
		
		/// <summary>
		/// Null when the device has no Bluetooth adapter.
		/// </summary>
		BluetoothAdapter bluetoothAdapter;
		BoxManagerActivityBroadcastReceiver broadcastReceiver;
		
		/// <summary>
		/// Tells the connector first that discovery is starting, then restarts any running scan.
		/// Found devices and the end of the scan come back through the broadcast receiver.
		/// </summary>
		public void RequestScanBluetoothDevices (IBluetoothConnector connector)
		{
			// Requisita dispositivos
			connector.DiscoverDevices ();

			// Cancela descoberta se necessário
			if (bluetoothAdapter.IsDiscovering) {
				bluetoothAdapter.CancelDiscovery ();
			}

			// Inicia a descoberta
			bluetoothAdapter.StartDiscovery ();
		}
		
		private void SetStatusTitleNotConnected ()
		{
			statusTitle.SetText (Resource.String.title_status_not_connected);
		}
		
		private void SetStatusTitleConnected ()
		{
			statusTitle.SetText (Resource.String.title_status_connected);
		}
		
		private void SetStatusTitleConnecting ()
		{
			statusTitle.SetText (Resource.String.title_status_connecting);
		}
		
		IBluetoothConnector connector;
		
		/// <summary>
		/// Ignores results for other request codes. If the user enabled Bluetooth it retries the
		/// connection; otherwise it asks again with a toast.
		/// </summary>
		protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
			BoxManagerStatus requestId = (BoxManagerStatus)requestCode;
			if (requestId != BoxManagerStatus.EnableBluetooth) return;
			if (resultCode == Result.Ok) {
				FireConnect ();
			} else {
				Toast.MakeText (this, Resource.String.bluetooth_please_enable, ToastLength.Short).Show ();
			}
		}
		
		/// <summary>
		/// Touches a view directly, so it must run on the UI thread: it is called from the handler
		/// and from the state methods.
		/// </summary>
		public void ShowVoltagePercent (float voltagePercent)
		{
			gaugeTunningView.ShowValue (voltagePercent);
			VoltagePercentShowed ();
		}
		
		public void ShowSelectedProgram (int program)
		{
			// Values outside 0 to 8 leave the buttons as they are; for example, 9 changes nothing.
			if (program >= 0 && program <= 8) {
				UnpressProgramButtons ();
				programButtons [program].Checked = true;
			}
		}
	}
}
