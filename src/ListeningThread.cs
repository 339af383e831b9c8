using System;
using System.IO;
using System.Threading;
using Android.Bluetooth;
using Android.Util;

namespace NordaVio
{
	class ListeningThread
	{
        Thread thread;

	    /// <summary>
	    /// Static fields: only the latest listener's connector and stream are used by any running
	    /// Listen loop.
	    /// </summary>
	    static BluetoothConnector connector;

        static Stream inputStream;

        public ListeningThread(BluetoothConnector bluetoothConnector, Stream connectionInputStream)
        {
            connector = bluetoothConnector;

            inputStream = connectionInputStream;

            thread = new Thread(Listen);
        }

        public void Start()
        {
            thread.Start();
        }

        static void Listen()
        {
        	int consecutiveErrors = 0;

			while (true)
			{
				byte[] buffer = new byte[1024];
				var bytes = 0;

				try
				{
					while (true)
					{
						// Reads until the expected byte count is reached, a newline ends the text,
						// or the 1024-byte buffer is full. A Read that returns 0, at the end of the
						// stream, throws and is counted as an error.
						int newBytes = inputStream.Read(buffer, bytes, buffer.Length - bytes);
						if (newBytes == 0)
							throw new EndOfStreamException();
						bytes = bytes + newBytes;

						if (connector.ExpectedNumberOfCharacters != -1)
						{
							if (bytes >= connector.ExpectedNumberOfCharacters)
							{
								break;
							}
						}
						else
						{
							if (buffer[bytes - 1] == '\n')
							{
								break;
							}
						}
						if (buffer.Length - bytes <= 0)
						{
							break;
						}
					}
					byte[] temp = new byte[bytes];
					Array.Copy(buffer, temp, bytes);
					connector.DataReceived(temp);
					consecutiveErrors = 0;
				}
				catch
				{
					consecutiveErrors++;
                    // The loop stops after more than MaxAskStatusFailures consecutive errors, or
                    // on the first error if the current request asked to disconnect on failure;
                    // each reply received starts the count again.
                    if (consecutiveErrors > BoxManager.MaxAskStatusFailures || connector.DisconnectIfFailed)
                        return;
				}
			}
        }

        public void Cancel()
        {
			// Cancelling closes the connector's socket, which makes the blocked Read throw and
			// ends the loop.
			connector.Disconnect();
        }
    }
}
