// Stand-in for the phone's Bluetooth radio (Android.Bluetooth; no radio can be had here). The host
// (the example, the tests) sets DefaultAdapter, whether it is on, and the devices around it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Java.Util;

namespace Android.Bluetooth
{
	public class BluetoothAdapter
	{
		public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
		public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
		const int ScanMilliseconds = 2000;

		ManualResetEventSlim scan;

		/// <summary>The phone's radio; null on a phone without Bluetooth.</summary>
		public static BluetoothAdapter DefaultAdapter { get; set; }

		public bool IsEnabled { get; set; }

		/// <summary>The devices that this radio can reach or has paired with.</summary>
		public List<BluetoothDevice> Devices { get; } = new List<BluetoothDevice> ();

		public ICollection<BluetoothDevice> BondedDevices => Devices.Where (d => d.Paired).ToList ();

		public bool IsDiscovering => scan != null;

		/// <summary>Reports each device in range halfway through, then the end of the scan.</summary>
		public bool StartDiscovery ()
		{
			if (!IsEnabled || scan != null) return false;
			var cancelled = scan = new ManualResetEventSlim ();
			new Thread (() => {
				if (!cancelled.Wait (ScanMilliseconds / 2))
					foreach (var device in Devices.Where (d => d.InRange))
						Context.Broadcast (new Intent (BluetoothDevice.ActionFound).PutExtra (BluetoothDevice.ExtraDevice, device));
				cancelled.Wait (ScanMilliseconds / 2);
				Interlocked.CompareExchange (ref scan, null, cancelled);
				Context.Broadcast (new Intent (ActionDiscoveryFinished));
			}).Start ();
			return true;
		}

		public bool CancelDiscovery ()
		{
			Interlocked.Exchange (ref scan, null)?.Set ();
			return true;
		}
	}

	public class BluetoothDevice
	{
		public const string ActionFound = "android.bluetooth.device.action.FOUND";
		public const string ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";
		public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
		const int LinkSupervisionTimeout = 5000;

		public string Name { get; set; }
		public bool Paired { get; set; }
		internal virtual bool InRange => false;

		public BluetoothSocket CreateRfcommSocketToServiceRecord (UUID uuid) => new BluetoothSocket (this, uuid);

		/// <summary>The device's end of a new link to the service, or IOException.</summary>
		internal virtual Link Accept (UUID uuid) => throw new Java.IO.IOException ("Service discovery failed");

		/// <summary>The radio notices a lost link once its supervision timeout has passed.</summary>
		internal void LinkLost () => new Thread (() => {
			Thread.Sleep (LinkSupervisionTimeout);
			Context.Broadcast (new Intent (ActionAclDisconnected).PutExtra (ExtraDevice, this));
		}).Start ();
	}

	public class BluetoothSocket
	{
		const int ConnectMilliseconds = 300;
		readonly BluetoothDevice device;
		readonly UUID uuid;
		Link link;
		bool closed;

		internal BluetoothSocket (BluetoothDevice device, UUID uuid) { this.device = device; this.uuid = uuid; }

		public Stream InputStream => link?.ToPhone ?? throw new Java.IO.IOException ("socket not connected");
		public Stream OutputStream => link?.ToDevice ?? throw new Java.IO.IOException ("socket not connected");

		public void Connect ()
		{
			Thread.Sleep (ConnectMilliseconds);
			if (closed) throw new Java.IO.IOException ("socket closed");
			link = device.Accept (uuid);
		}

		public void Close ()
		{
			closed = true;
			link?.Close ();
		}
	}

	/// <summary>An RFCOMM link: a byte stream each way.</summary>
	class Link
	{
		internal readonly Pipe ToPhone = new Pipe (), ToDevice = new Pipe ();

		internal void Close ()
		{
			ToPhone.Close ();
			ToDevice.Close ();
		}
	}

	/// <summary>Read blocks until bytes come and returns those there are; once closed, reading and
	/// writing throw IOException.</summary>
	class Pipe : Stream
	{
		readonly Queue<byte> bytes = new Queue<byte> ();
		bool closed;

		public override int Read (byte[] buffer, int offset, int count)
		{
			lock (bytes) {
				while (bytes.Count == 0 && !closed) Monitor.Wait (bytes);
				if (closed) throw new Java.IO.IOException ("bt socket closed, read return: -1");
				int read = 0;
				while (read < count && bytes.Count > 0) buffer [offset + read++] = bytes.Dequeue ();
				return read;
			}
		}

		public override void Write (byte[] buffer, int offset, int count)
		{
			lock (bytes) {
				if (closed) throw new Java.IO.IOException ("Broken pipe");
				foreach (var b in buffer.Skip (offset).Take (count)) bytes.Enqueue (b);
				Monitor.PulseAll (bytes);
			}
		}

		protected override void Dispose (bool disposing)
		{
			lock (bytes) {
				closed = true;
				Monitor.PulseAll (bytes);
			}
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException ();
		public override long Position { get => throw new NotSupportedException (); set => throw new NotSupportedException (); }
		public override void Flush () { }
		public override long Seek (long offset, SeekOrigin origin) => throw new NotSupportedException ();
		public override void SetLength (long value) => throw new NotSupportedException ();
	}
}
