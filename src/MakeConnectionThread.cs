/*
 * Opens the socket for one device on a background thread and reports the result to
 * BluetoothConnector: ConnectionWithDeviceFailed on failure, or RemoveMakeConnectionThread
 * followed by ConnectedWithDevice on success. socket and connector are static, so each new
 * instance replaces the ones that earlier instances' threads and Cancel use. Cancel closes the
 * socket, which makes a blocked Connect throw and report a failure.
 */
using System.Threading;
using Android.Bluetooth;
using Android.Util;
using Java.IO;
using Java.Util;

namespace NordaVio
{
	public class MakeConnectionThread
	{
	    Thread thread;

	    static BluetoothSocket socket;
        BluetoothDevice device;

        static BluetoothConnector connector;

        public MakeConnectionThread(BluetoothDevice bluetoothDevice, BluetoothConnector bluetoothConnector)
        {
            device = bluetoothDevice;
            connector = bluetoothConnector;

            BluetoothSocket tmp = null;

            try
            {
                var uuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
                tmp = device.CreateRfcommSocketToServiceRecord(uuid);
            }
            catch (IOException exception)
            {
                Log.Error(BluetoothConnector.LogTag, exception.Message);
            }

            // Stays null if creating the socket threw.
            socket = tmp;

            thread = new Thread(MakeConnection);
        }

	    public void Start()
	    {
            thread.Start();
	    }
		

		static void MakeConnection()
        {
            connector.CancelDiscovery();

            // No socket could be made for the device, so the attempt fails as a failed connect does.
            if (socket == null)
            {
                connector.ConnectionWithDeviceFailed();
                return;
            }

            try
            {
                socket.Connect();
            }
            catch (IOException exception)
            {
				Log.Error(BluetoothConnector.LogTag, exception.Message);
                connector.ConnectionWithDeviceFailed();

                try
                {
                    socket.Close();
                }
                catch (IOException closeException)
                {
					Log.Error(BluetoothConnector.LogTag, closeException.Message);
                }
                return;
            }

            // Cleared first so that ConnectedWithDevice's cancel step does not close this socket.
            connector.RemoveMakeConnectionThread();

            connector.ConnectedWithDevice(socket);
        }

        public void Cancel()
        {
            try
            {
                if (socket != null)
                    socket.Close();
            }
            catch (IOException exception)
            {
				Log.Error(BluetoothConnector.LogTag, exception.Message);
            }
        }
    }
}
