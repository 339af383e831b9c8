/*
 * Drives one box through an IBluetoothConnector in response to activity events. When the connector
 * reports a connection, it waits, sends a ':HI' configuration request and a ':SS' status request,
 * checks topology and program source for boxes that are not new, then starts polling. Polling is a
 * chain of threads that each send a 'V' reading request and hand a voltage percent, and an
 * optional boost value, to the activity; the activity's VoltagePercentShowed or BoostShowed
 * callback then asks for the next reading. newBox and usesTwoChannels come from the ':HI' reply
 * and choose how the later replies are parsed. keepAskingForStatus and askingForStatus are shared
 * between threads under lock(this).
 */
using System;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace NordaVio
{
	public class BoxManager
	{
		/// <summary>
		/// Interval in milliseconds for the timer that CreatePollingTimer builds.
		/// </summary>
		const int PollingInterval = 1000;
		/// <summary>
		/// 5000 ms pause after connecting, also used as the reply timeout for program selection.
		/// </summary>
		const int WaitBeforeFirstAsk = 5000;
        /// <summary>
        /// Shared with ListeningThread as its error limit; the count must exceed it, so the 26th
        /// failure in a row is the one that acts.
        /// </summary>
        public const int MaxAskStatusFailures = 25;

		readonly string boxName;
        readonly IBoxManagerActivity activity;

		IBluetoothConnector connector;
		Timer pollingTimer;

		/// <summary>
		/// Set from the ':HI' reply; a new box skips the topology and program-source checks and
		/// gets different ':SS' and 'V' parsing.
		/// </summary>
		bool newBox;
		/// <summary>
		/// Set only for a new box; it selects the five-byte 'V' reply, shows the boost gauge, and
		/// makes BoostShowed rather than VoltagePercentShowed ask for the next reading.
		/// </summary>
		bool usesTwoChannels;

	    public Configuration Configuration { get; set; }

	    /// <summary>
	    /// Failed readings in a row; reset on each success and on each new connection, and updated
	    /// from polling threads.
	    /// </summary>
	    int getStatusFailedCounter = 0;
        bool keepAskingForStatus = false;
        /// <summary>
        /// Copy of keepAskingForStatus taken at the latest AskForStatus call, so StartPollingTimer
        /// knows whether a request chain is already running.
        /// </summary>
        bool askingForStatus = false;

		public BoxManager(string boxName, IBoxManagerActivity activity)
		{
			this.boxName = boxName;
            this.activity = activity;

			SetActivityEventsHandlers();
			CreateBluetoothConnectorAndItsHandlers();
		}

		void SetActivityEventsHandlers()
		{
			activity.Connect += HandleActivityConnect;
			activity.Disconnect += HandleActivityDisconnect;
			activity.SelectProgram += HandleActivitySelectProgram;
			activity.VoltagePercentShowed += HandleVoltagePercentShowed;
		    activity.BoostShowed += HandleBoostShowed;
		}

	    /// <summary>
	    /// For two-channel boxes the boost callback, which comes after the percent, triggers the
	    /// next reading, so each reading leads to exactly one new request.
	    /// </summary>
	    void HandleBoostShowed()
	    {
	        if (usesTwoChannels)
	            AskForStatus();
	    }

	    /// <summary>
	    /// A selection request that gets no reply, or a reply that is not understood, ends the
	    /// connection.
	    /// </summary>
	    void HandleActivitySelectProgram(int program)
		{
			if (connector.State != BluetoothConnectorState.Connected)
				return;

			bool programNotAvailable = false;
		    // A failed request disconnects, and the requested program is not shown.
		    if (!AskBoxToSelectProgram(program, ref programNotAvailable))
			{
				activity.RequestShowStatus(BoxManagerStatus.BoxProgramSelectionFailed);
				connector.Disconnect();
				return;
			}

		    if (programNotAvailable)
		    {
		        activity.ShowProgramNotAvailable();
		    }
            else
		    {
                activity.RequestShowSelectedProgram(program);
		    }

		}

		void HandleVoltagePercentShowed()
		{
			if (!usesTwoChannels)
				AskForStatus();
		}

		void HandleActivityConnect()
		{
			Connect();
		}

		/// <summary>
		/// Created once per manager, with the box name used as the Bluetooth device name.
		/// </summary>
		void CreateBluetoothConnectorAndItsHandlers()
		{
			connector = new BluetoothConnector(boxName);
			connector.BluetoothNotAvailable += HandleConnectorBluetoothNotAvailable;
			connector.BluetoothNotEnabled += HandleConnectorBluetoothNotEnabled;
			connector.ScanForDevice += HandleConnectorScanForDevice;
			connector.DeviceNotAvailable += HandleConnectorDeviceNotAvailable;
			connector.DeviceConnected += HandleConnectorDeviceConnected;
			connector.ConnectionLost += HandleConnectorConnectionLost;
			connector.ConnectionFailed += HandleConnectorConnectionFailed;
            connector.ErrorOccurred += HandleConnectorError;
		}

	    void HandleConnectorError(string errorMessage)
	    {
            activity.RequestShowError(errorMessage);
	    }

	    void CreatePollingTimer()
		{
			pollingTimer = new Timer(PollingInterval);
			pollingTimer.Elapsed += HandlePollingTimerElapsed;
		}

		/// <summary>
		/// A failed connection asks the activity to connect again if the app is active.
		/// </summary>
		void HandleConnectorConnectionFailed()
		{
			activity.RequestShowStatus(BoxManagerStatus.BoxConnectionFailed);
			activity.FireConnectIfAppIsActive();
		}

		void HandleConnectorConnectionLost()
		{
			StopPollingTimer();
			activity.RequestShowStatus(BoxManagerStatus.BoxConnectionLost);
		}

		/// <summary>
		/// Runs on the connect thread that raised DeviceConnected and blocks it for
		/// WaitBeforeFirstAsk. Any failed step shows a status and disconnects, and only a box that
		/// passes every check starts polling.
		/// </summary>
		void HandleConnectorDeviceConnected()
		{
            Thread.Sleep(WaitBeforeFirstAsk);
            getStatusFailedCounter = 0;
			activity.RequestShowStatus(BoxManagerStatus.Connected);

		    int hardTopology;
			if (!AskBoxForConfiguration(out hardTopology))
			{
				activity.RequestShowStatus(BoxManagerStatus.BoxConnectionFailed);
				connector.Disconnect();
			}
            else if (!newBox && !IsCorrectHardTopology(hardTopology))
            {
                activity.RequestShowStatus(BoxManagerStatus.BoxWrongTopology);
                connector.Disconnect();
            }
			else
			{   
			    int programSource;
			    int selectedProgram;
				int inputVoltage, outputVoltage;
				if (!AskBoxStatus(out programSource, out selectedProgram, out inputVoltage, out outputVoltage))
				{
					activity.RequestShowStatus(BoxManagerStatus.BoxConnectionFailed);
					connector.Disconnect();
				}
                else if (!newBox && !IsCorrectProgramSource(programSource))
                {
                    activity.RequestShowStatus(BoxManagerStatus.BoxWrongProgramSource);
                    connector.Disconnect();
                }
                else
                {
                    activity.SetBoostGaugeVisibility(usesTwoChannels);
                    activity.RequestShowSelectedProgram(selectedProgram);

                    StartPollingTimer();
                }
			}
		}

	    /// <summary>
	    /// Sends ':HI' with a 10 s timeout and splits the ASCII reply on spaces and CRLF. Example:
	    /// "$HI NewBox x 1\r\n" gives blocks "$HI", "NewBox", "x" and "1", so newBox and
	    /// usesTwoChannels both become true. A missing block or a bad hex value is caught and
	    /// returns false.
	    /// </summary>
	    bool AskBoxForConfiguration(out int hardTopology)
	    {
			hardTopology = 0;
	    	byte[] messageToSend = { (byte)':', (byte)'H', (byte)'I' };
            byte[] response = connector.SendAndReceive(messageToSend, 10000);
            if (response == null)
                return false;

	    	var encoding = System.Text.Encoding.ASCII;
            string message = encoding.GetString(response);
	    	string[] blocks = message.Split(new string[] {" ", "\r\n"}, StringSplitOptions.RemoveEmptyEntries);

	    	try
	    	{
                string header = blocks[0];
	    		if (header == "$HI")
	    		{
	    			string firmware = blocks[1];
	    			if (firmware == "NewBox")
	    			{
						newBox = true;

                        var boosters = blocks[3];
                        usesTwoChannels = (boosters == "1");
                    }
	    			else
	    			{
						newBox = false;

                        // Tenth block read as hex, so "01" gives 1, the only value
                        // IsCorrectHardTopology accepts.
                        hardTopology = int.Parse(blocks[9], System.Globalization.NumberStyles.HexNumber);
                    }
                    return true;
	    		}
	    	}
			catch { /*ignored*/ }

		    return false;
	    }

	    bool IsCorrectHardTopology(int hardTopology)
	    {
	    	return hardTopology == 1;
	    }

	    /// <summary>
	    /// Polling is stopped for the exchange and restarted in finally, even on failure. "OK#"
	    /// returns true; "NA#" returns true with programNotAvailable set only for a new box, while
	    /// for an older box it returns false.
	    /// </summary>
	    bool AskBoxToSelectProgram(int program, ref bool programNotAvailable)
		{
	        try
	        {
	            StopPollingTimer();
		        programNotAvailable = false;

		        byte[] messageToSend = { (byte)':', (byte)'P', (byte)'S', 0 };
	            // Only the first digit of the program number is sent: 3 sends '3', and 12 sends
	            // '1'.
	            messageToSend[3] = (byte)(program.ToString().ToCharArray()[0]);
	            byte[] response = connector.SendAndReceive(messageToSend, WaitBeforeFirstAsk);
                if (response == null)
                    return false;

	            var encoding = System.Text.Encoding.ASCII;
	            string message = encoding.GetString(response);

	            string[] blocks = message.Split(new string[] { " ", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

	            try
	            {
	                string header = blocks[0];
	                if (header == "$PS")
	                {
	                    string answer = blocks[1];
	                    if (answer == "OK#")
	                    {
	                        return true;
	                    }
	                    else if (answer == "NA#")
	                    {
                            if (newBox)
                            {
                                programNotAvailable = true;
                                return true;
                            }
	                    }
	                }
	            }
	            catch { /*ignored*/ }
	        }
	        finally
	        {
	            StartPollingTimer();
	        }

            return false;
        }

	    void StartPollingTimer()
	    {
	        // Same lock as AskForStatus, so checking askingForStatus and starting a chain cannot
	        // interleave with a chain ending.
	        lock (this)
	        {
	            keepAskingForStatus = true;
	            // A request still on its way keeps its loop going, so no second loop is started.
	            if (!askingForStatus)
	                AskForStatus();
	        }
	    }

	    void StopPollingTimer()
	    {
	        // Takes no lock; a running chain ends at its next AskForStatus call, and a request
	        // already sent still completes.
	        keepAskingForStatus = false;
	    }

	    void HandlePollingTimerElapsed(object sender, ElapsedEventArgs e)
		{
			AskForStatus();
		}

		/// <summary>
		/// Each call starts one thread that makes a single request. A failed read retries at once,
		/// until more than MaxAskStatusFailures fail in a row and the box is taken as lost, and a
		/// successful one relies on the activity calling back through VoltagePercentShowed or
		/// BoostShowed to ask again, so there is no fixed rate. StopPollingTimer ends the cycle by
		/// clearing the flag.
		/// </summary>
		void AskForStatus()
		{
			lock (this)
			{
                // Becomes false when the chain ends, which lets a later StartPollingTimer start a
                // new one.
                askingForStatus = keepAskingForStatus;
                if (!keepAskingForStatus)
                    return;

			    new Thread(() =>
			               {
			                   int voltageDifference;
			                   float secondChannelValue;
			                   if (AskBoxVoltageDifference(out voltageDifference, out secondChannelValue))
			                   {
			                       getStatusFailedCounter = 0;
			                       activity.RequestShowVoltagePercent(CalculateVoltagePercent(voltageDifference));
			                       if (usesTwoChannels)
			                       {
			                           activity.RequestShowBoost(CalculateBoostValue(secondChannelValue));
			                       }

			                   }
			                   else
			                   {
			                       // A box that fails more than MaxAskStatusFailures readings in a row
			                       // is lost: polling stops, so the call below ends the loop.
			                       if (++getStatusFailedCounter > MaxAskStatusFailures)
			                       {
			                           HandleConnectorConnectionLost();
			                           connector.Disconnect();
			                       }
			                       AskForStatus();
			                   }
			               }).Start();
			}
		}

        /// <summary>
        /// Linear calibration from Configuration: with A = 2, B = 1 and a reading of 3.5, the
        /// result is 8.
        /// </summary>
        float CalculateBoostValue(float secondChannelValue)
        {
            return Configuration.BoostCalibration.A * secondChannelValue + Configuration.BoostCalibration.B;
        }

        /// <summary>
        /// Input is taken as 10 bits over 5 V, output as 8 bits over 5 V, and the difference is
        /// clamped to 0..0.6 V and scaled to 0..30. Example: input 512 gives 2.5 V, output 102
        /// gives 2.0 V, and the 0.5 V difference gives 25.
        /// </summary>
        float CalculateVoltagePercent(int inputVoltageCodedValue, int outputVoltageCodedValue)
        {
            float inputVoltage = inputVoltageCodedValue * 5f / 1024f;
            float outputVoltage = outputVoltageCodedValue * 5f / 255f;
            float difference = inputVoltage - outputVoltage;
            if (difference < 0)
                difference = 0;
            else if (difference > 0.6f)
                difference = 0.6f;
            float percent = difference * 30f / 0.6f;
            return percent;
        }

        /// <summary>
        /// Takes an 8-bit value over 5 V, clamped at 0.6 V and scaled to 0..100. Example: 17 gives
        /// about 0.333 V and 55.6; 31 or more exceeds 0.6 V and gives 100.
        /// </summary>
        float CalculateVoltagePercent(int voltageDifferenceCodedValue)
        {
            float voltageDifference = voltageDifferenceCodedValue * 5f / 255f;
            if (voltageDifference < 0)
                voltageDifference = 0;
            else if (voltageDifference > 0.6f)
                voltageDifference = 0.6f;
            float percent = voltageDifference * 100f / 0.6f;
            return percent;
        }

	    /// <summary>
	    /// Sends ':SS' with a 10 s timeout. A new box reports only the program, in block 1. An
	    /// older box reports source, program, three hex digits of input from position 2 of block 4,
	    /// and two hex digits of output from position 2 of block 5; for example, "xx3FF" gives
	    /// 1023. selectedProgram stays -1 on failure.
	    /// </summary>
	    bool AskBoxStatus(out int programSource, out int selectedProgram, out int inputVoltage, out int outputVoltage)
		{
			programSource = 0;
			selectedProgram = -1;
			inputVoltage = 0;
			outputVoltage = 0;

			if (connector.State != BluetoothConnectorState.Connected)
			{
				StopPollingTimer();
				return false;
			}

			byte[] messageToSend = { (byte)':', (byte)'S', (byte)'S' };
            byte[] response = connector.SendAndReceive(messageToSend, 10000);
			if (response == null)
			{
				return false;
			}

			var encoding = System.Text.Encoding.ASCII;
			string message = encoding.GetString(response);

			string[] blocks = message.Split(new string[] { " ", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            try
			{
                string header = blocks[0];
				if (header == "$SS")
				{
				    if (newBox)
				    {
				        selectedProgram = int.Parse(blocks[1], System.Globalization.NumberStyles.HexNumber);
				        return true;
				    }

				    programSource = int.Parse(blocks[1], System.Globalization.NumberStyles.HexNumber);

				    selectedProgram = int.Parse(blocks[2], System.Globalization.NumberStyles.HexNumber);

				    inputVoltage = int.Parse(blocks[3].Substring(2, 3), System.Globalization.NumberStyles.HexNumber);

				    outputVoltage = int.Parse(blocks[4].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
				    return true;
				}
			}
			catch { /*ignored*/ }

		    return false;
		}

        /// <summary>
        /// Sends 'V' with a 3 s timeout and disconnectIfFailed false, so a missed reading does not
        /// drop the connection; the expected byte count makes the listening thread stop without
        /// needing a newline. An older box answers two hex characters ("7F" gives 127). A
        /// two-channel box answers five bytes, and a single-channel new box answers one raw byte.
        /// Any other exception gives false with both outputs zeroed.
        /// </summary>
        bool AskBoxVoltageDifference(out int voltageDifference, out float secondChannelValue)
        {
	        try
	        {
		        voltageDifference = 0;
		        secondChannelValue = 0;

		        if (connector.State != BluetoothConnectorState.Connected)
		        {
			        StopPollingTimer();
			        return false;
		        }

		        byte[] messageToSend = {(byte) 'V'};

		        if (!newBox)
		        {
			        var response = connector.SendAndReceive(messageToSend, 3000, 2, false);
			        if (response == null)
			        {
				        return false;
			        }

			        var encoding = System.Text.Encoding.ASCII;
			        var message = encoding.GetString(response);

			        try
			        {
				        voltageDifference = int.Parse(message.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
				        return true;
			        }
			        catch
			        {
                        /*ignored*/
			        }

			        return false;
		        }

		        if (usesTwoChannels)
		        {
		        	var response = connector.SendAndReceive(messageToSend, 3000, 5, false);
		        	if (response == null)
		        	{
		        		return false;
		        	}
					// A byte, so the value is always 0..255.
					voltageDifference = response[0];
		        	try
		        	{
		        		// Bytes 1 to 4 read as a float in the host's byte order; a reply shorter
		        		// than five bytes throws and gives false.
		        		secondChannelValue = BitConverter.ToSingle(response, 1);
		        		return true;
		        	}
		        	catch
		        	{
		        		/*ignored*/
		        	}

		        	return false;
		        }

		        {
			        var response = connector.SendAndReceive(messageToSend, 3000, 1, false);
			        if (response == null)
			        {
				        return false;
			        }
					voltageDifference = response[0];
					return true;
		        }
	        }
	        catch
	        {
		        voltageDifference = 0;
		        secondChannelValue = 0;
		        return false;
	        }
        }

        bool IsCorrectProgramSource(int programSource)
        {
			return programSource == 1;
        }

		void HandleConnectorScanForDevice()
		{
            activity.RequestScanBluetoothDevices(connector);
		}

		void HandleConnectorDeviceNotAvailable()
		{
			activity.RequestShowStatus(BoxManagerStatus.BoxNotAvailable);
		}

		void HandleConnectorBluetoothNotEnabled()
		{
			activity.RequestShowStatus(BoxManagerStatus.BluetoothNotEnabled);
			activity.RequestEnableBluetooth();
		}

		void HandleConnectorBluetoothNotAvailable()
		{
			activity.RequestShowStatus(BoxManagerStatus.BluetoothNotAvailable);
		}

		void HandleActivityDisconnect()
		{
			Disconnect();
		}

		/// <summary>
		/// Runs on a new thread so the caller is not blocked by the 3 s pause or by the connector's
		/// checks; a connector that is already connected does nothing.
		/// </summary>
		public void Connect()
		{
            new Thread(() =>
            {
                if (connector.State == BluetoothConnectorState.Connected)
                    return;

                activity.RequestShowStatus(BoxManagerStatus.Connecting);
                Thread.Sleep(3000);
                connector.Connect();
            }).Start();
		}

		/// <summary>
		/// Polling is stopped before the socket is closed, so the chain ends at its next
		/// AskForStatus instead of counting failures.
		/// </summary>
		public void Disconnect()
		{
			if (connector.State == BluetoothConnectorState.Disconnected)
				return;

			StopPollingTimer();
			connector.Disconnect();
			activity.RequestShowStatus(BoxManagerStatus.Disconnected);
		}

		public IBluetoothConnector Connector { get { return connector; } }
	}
}
