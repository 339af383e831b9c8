/*
 * Declares the contracts for a Bluetooth connector, a box-manager screen and a configuration
 * store, plus the states they report. The connector reports outcomes through parameterless events,
 * except ErrorOccurred, which carries a message. The screen raises user requests such as connect,
 * disconnect and program choice as events, and takes display requests through methods.
 */
using System;
using Android.Bluetooth;

namespace NordaVio
{
    public interface IBluetoothConnector
    {
        event Action BluetoothNotAvailable;

        event Action BluetoothNotEnabled;

        event Action DeviceNotAvailable;

        event Action ScanForDevice;

        event Action DeviceConnected;

        event Action ConnectionFailed;

        event Action ConnectionLost;

        event Action<string> ErrorOccurred;

        void Connect();

        void Disconnect();

        /// <summary>
        /// Read-only, so implementations decide when the state changes.
        /// </summary>
        BluetoothConnectorState State { get; }

        void DiscoverDevices();

        void DeviceFound (BluetoothDevice device);

        void DeviceDiscoveryFinished();

        byte[] SendAndReceive(byte[] question, int responseTimeout);

        /// <summary>
        /// Unlike the other overload, this one also takes an expected character count and a flag
        /// that decides whether a failure disconnects.
        /// </summary>
        byte[] SendAndReceive(byte[] messageToSend, int responseTimeout, int expectedNumberOfCharacters, bool disconnectIfFailed);
    }

    public enum BluetoothConnectorState
    {
        /// <summary>
        /// Being the first member, Disconnected is the enum's default value.
        /// </summary>
        Disconnected,
        Connecting,
        Connected
    };

    public interface IBoxManagerActivity
    {
        event Action Connect;

        event Action Disconnect;

        /// <summary>
        /// Carries the chosen program number.
        /// </summary>
        event Action<int> SelectProgram;

        event Action VoltagePercentShowed;

        event Action BoostShowed;

        void RequestShowStatus(BoxManagerStatus status);

        void RequestShowVoltagePercent(float voltagePercent);

        void RequestShowSelectedProgram(int program);

        void RequestShowError(string errorMessage);

        void RequestShowBoost(float boost);

        void ShowProgramNotAvailable();

        void SetBoostGaugeVisibility(bool visible);

        void RequestEnableBluetooth();

        void RequestScanBluetoothDevices(IBluetoothConnector connector);

        void FireConnectIfAppIsActive();
    }

    public enum BoxManagerStatus
    {
        EnableBluetooth,

        VoltagePercent,

        Disconnected,

        Connected,

        Connecting,

        BluetoothNotAvailable,

        BluetoothNotEnabled,

        BoxNotAvailable,

        BoxConnectionLost,

        BoxConnectionFailed,

        SelectedProgram,

        BoxWrongTopology,

        BoxWrongProgramSource,

        BoxProgramSelectionFailed,
        
        ErrorOccurred
    }

    public interface IDataRepository
    {
        /// <summary>
        /// Returns nothing, so any values it reads can reach the caller only through the passed
        /// object.
        /// </summary>
        void GetConfigurationValues(Configuration configuration);

        void SaveConfigurationValues(Configuration configuration);
    }
}
