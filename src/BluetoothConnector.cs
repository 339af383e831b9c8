/*
 * Connects to one Bluetooth device chosen by name and carries request and reply exchanges with it.
 * Connect checks the adapter, then connects straight away to a paired device, or raises
 * ScanForDevice so the caller can discover the device and hand it back through DeviceFound and
 * DeviceDiscoveryFinished. A MakeConnectionThread opens the socket and calls back
 * ConnectionWithDeviceFailed or ConnectedWithDevice, and the second starts a ListeningThread that
 * passes each reply to DataReceived. SendAndReceive blocks until that reply arrives, using
 * sendQueue so that only one exchange runs at a time and receiveQueue to learn that a reply came.
 * ExpectedNumberOfCharacters and DisconnectIfFailed are set for each request and read by the
 * listening thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Android.Bluetooth;
using Android.Util;

namespace NordaVio
{
    public class BluetoothConnector : IBluetoothConnector
    {
	    /// <summary>
	    /// Android log tag, also used by MakeConnectionThread.
	    /// </summary>
	    public static string LogTag = "VALMENO Box Manager";

        public event Action BluetoothNotAvailable;
        public event Action BluetoothNotEnabled;
        public event Action ScanForDevice;
        public event Action DeviceNotAvailable;
        public event Action DeviceConnected;
        public event Action ConnectionFailed;
	    public event Action ConnectionLost;
	    public event Action<string> ErrorOccurred;

	    /// <summary>
	    /// -1 makes the listening thread read until a newline, and a positive value makes it stop
	    /// once at least that many bytes have arrived; SendAndReceive overwrites it for every
	    /// request.
	    /// </summary>
	    public int ExpectedNumberOfCharacters { get; set; }
        /// <summary>
        /// Read by the listening thread: when true, its first read error ends the listening loop.
        /// </summary>
        public bool DisconnectIfFailed { get; set; }

        readonly BluetoothAdapter bluetoothAdapter;
        readonly string deviceName;

        BluetoothConnectorState state;

        bool deviceFound;

        MakeConnectionThread makeConnectionThread;
        ListeningThread listeningThread;

        BluetoothSocket socket;
        Stream connectionInputStream;
        Stream connectionOutputStream;

        /// <summary>
        /// Auto-reset and created signaled, so the first SendAndReceive gets through; each caller
        /// holds it until its reply or timeout, and a second caller waits in WaitOne meanwhile.
        /// </summary>
        EventWaitHandle sendQueue;
        /// <summary>
        /// Created unsignaled; only DataReceived sets it, and WaitOne in SendAndReceive consumes
        /// that signal.
        /// </summary>
        EventWaitHandle receiveQueue;

        /// <summary>
        /// Last reply, written on the listening thread and read by SendAndReceive after
        /// receiveQueue wakes it.
        /// </summary>
        byte[] dataReceived;

        public BluetoothConnector(string deviceName)
        {
            this.deviceName = deviceName;

            deviceFound = false;

            sendQueue = new AutoResetEvent(true);
            receiveQueue = new AutoResetEvent(false);

        	ExpectedNumberOfCharacters = -1;

            // DefaultAdapter is null on hardware without Bluetooth, and Connect checks for that
            // before anything else uses the adapter.
            bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            SetState(BluetoothConnectorState.Disconnected);
        }

        void SetState(BluetoothConnectorState state)
        {
            this.state = state;
        }

        public BluetoothConnectorState State { get { return state; } }

        /// <summary>
        /// Checks run in a fixed order, and each failed check raises exactly one event and stops;
        /// an already connected connector returns without raising any event.
        /// </summary>
        public void Connect()
        {
            if (state == BluetoothConnectorState.Connected)
                return;
            
            if (bluetoothAdapter == null)
            {
                FireBluetoothNotAvailable();
                return;
            }

            if (!bluetoothAdapter.IsEnabled)
            {
                FireBluetoothNotEnabled();
                return;
            }

            if (!DeviceIsPaired())
            {
                FireScanForDevice();
                return;
            }

            // The same name lookup as DeviceIsPaired; with several bonded devices of that name,
            // the first one is used.
            ConnectWithDevice(bluetoothAdapter.BondedDevices.FirstOrDefault(d => d.Name == deviceName));
        }

        public void DiscoverDevices()
        {
            // Only clears the flag so that the next matching DeviceFound connects; discovery
            // itself is started by the caller.
            deviceFound = false;
        }

        public void CancelDiscovery()
        {
            if (bluetoothAdapter.IsDiscovering)
            {
                bluetoothAdapter.CancelDiscovery();
            }
        }

        bool DeviceIsPaired()
        {
            return bluetoothAdapter.BondedDevices.FirstOrDefault(d => d.Name == deviceName) != null;
        }


        void FireBluetoothNotAvailable()
        {
            if (BluetoothNotAvailable != null)
                BluetoothNotAvailable();
        }

        void FireBluetoothNotEnabled()
        {
            if (BluetoothNotEnabled != null)
                BluetoothNotEnabled();
        }

        void FireDeviceNotAvailable()
        {
            if (DeviceNotAvailable != null)
                DeviceNotAvailable();
        }

        void FireScanForDevice()
        {
            if (ScanForDevice != null)
                ScanForDevice();
        }


        /// <summary>
        /// Only the first match in a discovery run connects; the flag also tells
        /// DeviceDiscoveryFinished not to report DeviceNotAvailable.
        /// </summary>
        public void DeviceFound(BluetoothDevice device)
        {
            if (device.Name == deviceName && !deviceFound)
            {
                deviceFound = true;

                ConnectWithDevice(device);
            }
        }

        public void DeviceDiscoveryFinished()
        {
            if (!deviceFound)
                FireDeviceNotAvailable();
        }

        /// <summary>
        /// Called from the connect thread when the socket cannot be made or opened.
        /// </summary>
        public void ConnectionWithDeviceFailed()
        {
            SetState(BluetoothConnectorState.Disconnected);
            FireConnectionFailed();
        }

        void FireConnectionFailed()
        {
            if (ConnectionFailed != null)
                ConnectionFailed();
        }


        /// <summary>
        /// Synchronized locks on this, the same lock RemoveMakeConnectionThread takes. A second
        /// call while Connecting first closes the earlier attempt's socket and the listening
        /// thread, then starts a new attempt and sets the state to Connecting.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ConnectWithDevice(BluetoothDevice device)
        {
            CancelDiscovery();

            if (state == BluetoothConnectorState.Connecting)
            {
                CancelMakeConnectionThread();
                CancelListeningThread();
            }

            makeConnectionThread = new MakeConnectionThread(device, this);
            makeConnectionThread.Start();

            SetState(BluetoothConnectorState.Connecting);
        }

        /// <summary>
        /// The connect thread clears this field before ConnectedWithDevice runs, so that
        /// CancelMakeConnectionThread there does not close the socket that has just connected.
        /// </summary>
        public void RemoveMakeConnectionThread()
        {
            lock (this)
            {
                makeConnectionThread = null;
            }
        }


        void CancelMakeConnectionThread()
        {
            if (makeConnectionThread != null)
            {
                makeConnectionThread.Cancel();
                makeConnectionThread = null;
            }
        }

        void CancelListeningThread()
        {
            if (listeningThread != null)
            {
                listeningThread.Cancel();
                listeningThread = null;
            }
        }

        /// <summary>
        /// The old listening thread is cancelled, which closes the old socket through Disconnect,
        /// before this.socket is replaced. State becomes Connected only after the new reader is
        /// running, so a SendAndReceive that passes its state check has a thread to collect its
        /// reply.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ConnectedWithDevice(BluetoothSocket socket)
        {
            CancelMakeConnectionThread();
            CancelListeningThread();

            this.socket = socket;

            Stream tmpIn = null;
            Stream tmpOut = null;

            try
            {
                tmpIn = socket.InputStream;
                tmpOut = socket.OutputStream;
            }
            catch (Java.IO.IOException exception)
            {
                // Failing to get the streams counts as a failed connection, not a lost one.
                Log.Error(LogTag, exception.Message);
                SetState(BluetoothConnectorState.Disconnected);
                FireConnectionFailed();
                return;
            }

            connectionInputStream = tmpIn;
            connectionOutputStream = tmpOut;

            listeningThread = new ListeningThread(this, connectionInputStream);
            listeningThread.Start();

            SetState(BluetoothConnectorState.Connected);
            FireDeviceConnected();
        }

        void FireDeviceConnected()
        {
            if (DeviceConnected != null)
                DeviceConnected();
        }


        public void DataReceived(byte[] dataReceived)
        {
            // Only the latest reply is kept; SendAndReceive resets receiveQueue before each request,
            // so a reply that came in after its request timed out is not returned at once by the next.
            this.dataReceived = dataReceived;

            receiveQueue.Set();
        }

        /// <summary>
        /// Defaults to a reply that ends with a newline, and to disconnecting on timeout.
        /// </summary>
        public byte[] SendAndReceive(byte[] messageToSend, int responseTimeout)
        {
	        return SendAndReceive(messageToSend, responseTimeout, -1, true);
        }

	    /// <summary>
	    /// Returns null when not connected, on a write error (state Disconnected, ConnectionLost
	    /// raised), or after responseTimeout milliseconds without a reply (Disconnect when
	    /// disconnectIfFailed). For example, BoxManager's 'V' poll passes 3000, 2 and false, so a
	    /// missing two-byte reply returns null and the connection stays open.
	    /// </summary>
	    public byte[] SendAndReceive(byte[] messageToSend, int responseTimeout, int expectedNumberOfCharacters, bool disconnectIfFailed)
	    {
		    if (state != BluetoothConnectorState.Connected)
			    return null;

		    try
		    {
			    sendQueue.WaitOne();

			    try
			    {
				    // Set before writing, so the listening thread already uses these settings when
				    // the reply comes in.
				    ExpectedNumberOfCharacters = expectedNumberOfCharacters;
				    DisconnectIfFailed = disconnectIfFailed;
				    receiveQueue.Reset();
				    connectionOutputStream.Write(messageToSend, 0, messageToSend.Length);
			    }
			    catch (Java.IO.IOException exception)
			    {
				    Log.Error(LogTag, exception.Message);
				    SetState(BluetoothConnectorState.Disconnected);
				    FireConnectionLost();

				    return null;
			    }

				if (receiveQueue.WaitOne(responseTimeout))
				{
					return dataReceived;
				}

				if (disconnectIfFailed) Disconnect();
		    }
		    finally
		    {
			    // Runs on every path out of the try, including both early returns, so a waiting
			    // caller is never left blocked.
			    sendQueue.Set();
		    }

		    return null;
	    }

	    void FireConnectionLost()
	    {
		    if (ConnectionLost != null)
				ConnectionLost();
	    }

	    /// <summary>
	    /// Raises no event; the closed socket makes the listening thread's blocked Read fail.
	    /// </summary>
	    public void Disconnect()
	    {
		    try
		    {
			    // There is no socket yet while the first connection is still being made.
			    if (socket != null)
				    socket.Close();
		    }
		    catch (Java.IO.IOException exception)
		    {
			    Log.Error(LogTag, exception.Message);
		    }

			SetState(BluetoothConnectorState.Disconnected);
	    }

	    /// <summary>
	    /// Passes an error text to ErrorOccurred subscribers; BoxManager shows it through the
	    /// activity.
	    /// </summary>
	    public void FireErrorOccurred(string errorMessage)
	    {
            if (ErrorOccurred != null)
                ErrorOccurred(errorMessage);
	    }
    }
}
