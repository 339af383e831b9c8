/*
 * Routes asynchronous input back to BoxManagerActivity. BoxManagerActivityHandler maps each
 * message's What, a BoxManagerStatus, to one activity method, reading float, int or string
 * payloads under the activity's data keys. BoxManagerActivityBroadcastReceiver passes Bluetooth
 * discovery broadcasts to the connector. When a link drops, it asks the activity to reconnect if
 * it is active.
 */
using System;
using Android.Content;
using Android.Bluetooth;

namespace NordaVio
{
	internal class BoxManagerActivityHandler : Android.OS.Handler
	{
		BoxManagerActivity activity;
		
		public BoxManagerActivityHandler (BoxManagerActivity activity)
		{
			this.activity = activity;
		}
		
		/// <summary>
		/// Runs on the thread that created the handler, the UI thread. A status with no case here,
		/// EnableBluetooth among them, throws.
		/// </summary>
		public override void HandleMessage (Android.OS.Message message)
		{
			switch ((BoxManagerStatus)message.What) {
			case BoxManagerStatus.VoltagePercent:
				// The bundle was filled by RequestShowVoltagePercent under the same key.
				activity.ShowVoltagePercent (message.Data.GetFloat (BoxManagerActivity.VoltagePercentDataKey));
				break;
			case BoxManagerStatus.Disconnected:
				activity.ShowDisconnectedState ();
				break;
			case BoxManagerStatus.Connected:
				activity.ShowConnectedState ();
				break;
			case BoxManagerStatus.Connecting:
				activity.ShowConnectingState ();
				break;
			case BoxManagerStatus.BluetoothNotAvailable:
				activity.ShowBluetoothNotAvailableState ();
				break;
			case BoxManagerStatus.BluetoothNotEnabled:
				activity.ShowBluetoothNotEnabledState ();
				break;
			case BoxManagerStatus.BoxNotAvailable:
				activity.ShowBoxNotAvailableState ();
				break;
			case BoxManagerStatus.BoxConnectionFailed:
				activity.ShowBoxConnectionFailedState ();
				break;
			case BoxManagerStatus.BoxConnectionLost:
				activity.ShowBoxConnectionLostState ();
				break;
			case BoxManagerStatus.SelectedProgram:
				activity.ShowSelectedProgram (message.Data.GetInt (BoxManagerActivity.ProgramDataKey));
				break;
			case BoxManagerStatus.BoxWrongTopology:
				activity.ShowBoxWrongTopologyState ();
				break;
			case BoxManagerStatus.BoxWrongProgramSource:
				activity.ShowBoxWrongProgramSourceState ();
				break;
			case BoxManagerStatus.BoxProgramSelectionFailed:
				activity.ShowBoxProgramSelectionFailedState ();
				break;
			case BoxManagerStatus.ErrorOccurred:
				activity.ShowToast (message.Data.GetString (BoxManagerActivity.ErrorDataKey));
				break;
			default:
				// Any status added to BoxManagerStatus needs a case here before it is posted.
				throw new Exception ("Unknown box manager status");
			}
		}
	}
	
	public class BoxManagerActivityBroadcastReceiver : BroadcastReceiver
	{
		IBluetoothConnector connector;
		BoxManagerActivity activity;
		
		public BoxManagerActivityBroadcastReceiver (IBluetoothConnector connector, BoxManagerActivity activity)
		{
			this.connector = connector;
			this.activity = activity;
		}
		
		/// <summary>
		/// Compares the intent action against the three actions registered in
		/// BoxManagerActivity.RegisterReceiver; other actions are ignored.
		/// </summary>
		public override void OnReceive (Context context, Intent intent)
		{
			string action = intent.Action;

			if (BluetoothDevice.ActionFound == action) {
				// Extrai dispositivo do Intent
				BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra (BluetoothDevice.ExtraDevice);
				// The device comes from the intent's ExtraDevice extra and goes to the connector.
				connector.DeviceFound (device);
			} else if (BluetoothAdapter.ActionDiscoveryFinished == action) {
				// Avisa ao BoxManagerActivity
				connector.DeviceDiscoveryFinished ();
			} else if (BluetoothDevice.ActionAclDisconnected.Equals (action)) {
				// A dropped link triggers Connect again, but only while the activity is between
				// OnStart and OnStop.
				activity.FireConnectIfAppIsActive ();
			}
		}
	}
}
