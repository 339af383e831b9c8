// Stand-in for the control box (a device that can't be had here): it takes an RFCOMM link on the
// serial port profile and answers the app's requests from its own state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Bluetooth;
using Java.Util;

namespace Stubs
{
	public class ControlBox : BluetoothDevice
	{
		static readonly UUID SerialPortProfile = UUID.FromString ("00001101-0000-1000-8000-00805F9B34FB");
		const int ReplyMilliseconds = 30;

		bool on = true;
		Link link;

		/// <summary>Any name but NewBox is an old box.</summary>
		public string Firmware { get; set; } = "OldBox";
		public bool Boosters { get; set; }
		public int HardTopology { get; set; } = 1;
		public int ProgramSource { get; set; } = 1;
		public int SelectedProgram { get; set; }
		public HashSet<int> MissingPrograms { get; } = new HashSet<int> ();
		public int VoltageDifference { get; set; }
		public float SecondChannelValue { get; set; }
		public int InputVoltage { get; set; } = 0x200;
		public int OutputVoltage { get; set; } = 0x66;
		/// <summary>Noise on the line: every reply comes out as question marks.</summary>
		public bool Garbled { get; set; }
		/// <summary>How often the box has been asked 'V'.</summary>
		public int VoltageRequests { get; private set; }

		/// <summary>Switched on and in range; switching it off drops its link.</summary>
		public bool On {
			get => on;
			set {
				lock (this) {
					on = value;
					if (value || link == null) return;
					link.Close ();
					link = null;
				}
				LinkLost ();
			}
		}

		bool NewBox => Firmware == "NewBox";
		internal override bool InRange => on;

		internal override Link Accept (UUID uuid)
		{
			lock (this) {
				if (!on || !uuid.Equals (SerialPortProfile)) throw new Java.IO.IOException ("read failed, socket might closed or timeout");
				link?.Close ();
				var accepted = link = new Link ();
				new Thread (() => Serve (accepted)) { IsBackground = true }.Start ();
				return accepted;
			}
		}

		void Serve (Link link)
		{
			var request = new List<byte> ();
			var buffer = new byte [64];
			try {
				while (true) {
					int count = link.ToDevice.Read (buffer, 0, buffer.Length);
					request.AddRange (buffer.Take (count));
					byte[] reply;
					while (request.Count > 0 && (reply = Answer (request)) != null) {
						Thread.Sleep (ReplyMilliseconds);
						if (Garbled) reply = Enumerable.Repeat ((byte)'?', reply.Length).ToArray ();
						link.ToPhone.Write (reply, 0, reply.Length);
					}
				}
			} catch (Java.IO.IOException) {
				// The link is closed.
			}
		}

		/// <summary>Takes one whole request off the front and gives its reply, or null while the
		/// request is still incomplete.</summary>
		byte[] Answer (List<byte> request)
		{
			if (request [0] == 'V') {
				request.RemoveAt (0);
				VoltageRequests++;
				if (!NewBox) return Encoding.ASCII.GetBytes (VoltageDifference.ToString ("X2"));
				var difference = new[] { (byte)VoltageDifference };
				return Boosters ? difference.Concat (BitConverter.GetBytes (SecondChannelValue)).ToArray () : difference;
			}
			if (request [0] != ':') {
				request.RemoveAt (0);
				return new byte [0];
			}
			if (request.Count < 3) return null;
			string command = Encoding.ASCII.GetString (request.ToArray (), 1, 2);
			if (command == "PS" && request.Count < 4) return null;
			int program = command == "PS" ? request [3] - '0' : 0;
			request.RemoveRange (0, command == "PS" ? 4 : 3);
			return Encoding.ASCII.GetBytes (Text (command, program) + "\r\n");
		}

		string Text (string command, int program)
		{
			switch (command) {
			case "HI":
				return NewBox
					? "$HI NewBox 00 " + (Boosters ? "1" : "0")
					: "$HI " + Firmware + " 00 00 00 00 00 00 00 " + HardTopology.ToString ("X2");
			case "SS":
				return NewBox
					? "$SS " + SelectedProgram.ToString ("X2")
					: "$SS " + ProgramSource.ToString ("X2") + " " + SelectedProgram.ToString ("X2")
						+ " VI" + InputVoltage.ToString ("X3") + " VO" + OutputVoltage.ToString ("X2");
			case "PS":
				if (program < 0 || program > 9 || MissingPrograms.Contains (program)) return "$PS NA#";
				SelectedProgram = program;
				return "$PS OK#";
			default:
				return "$" + command + " NA#";
			}
		}
	}
}
