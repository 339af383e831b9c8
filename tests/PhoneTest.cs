using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Stubs;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace NordaVio.Tests
{
	/// <summary>
	/// Each test gets a fresh phone radio with a paired old box in range, and its own data folder.
	/// The app's threads share static fields, so tests run one at a time, and each ends once the
	/// app has settled: a connection attempt still sleeping would otherwise reach the next test.
	/// </summary>
	public abstract class PhoneTest : IDisposable
	{
		protected readonly ControlBox Box = new ControlBox { Paired = true };

		protected PhoneTest ()
		{
			Phone.Install (typeof (BoxManagerActivity).Assembly);
			Phone.DataDirectory = Directory.CreateTempSubdirectory ().FullName;
			Box.Name = Text (Resource.String.box_name);
			BluetoothAdapter.DefaultAdapter = new BluetoothAdapter { IsEnabled = true };
			BluetoothAdapter.DefaultAdapter.Devices.Add (Box);
			lock (Phone.Toasts) Phone.Toasts.Clear ();
			lock (Phone.Logcat) Phone.Logcat.Clear ();
		}

		public void Dispose () => Phone.Quit ();

		protected static string Text (int id) => Application.Context.Resources.GetString (id);

		protected static T View<T> (int id) where T : View => Phone.Run (() => Phone.Front.FindViewById<T> (id));

		protected static string Status => View<TextView> (Resource.Id.statusTitle).Text;

		protected static bool RedLight => View<ImageView> (Resource.Id.connectionLightDisconnected).Visibility == ViewStates.Visible;

		protected static int[] CheckedPrograms => Enumerable.Range (0, 9)
			.Where (p => View<ToggleButton> (Phone.IdOf ("p" + p)).Checked).ToArray ();

		protected static int ToastCount (int id)
		{
			lock (Phone.Toasts) return Phone.Toasts.Count (t => t == Text (id));
		}

		/// <summary>How far the gauge's hand is turned, as a share of its sweep.</summary>
		protected static double HandTurn (int gaugeId)
		{
			var canvas = new Canvas ();
			Phone.Run (() => Phone.Front.FindViewById (gaugeId).Draw (canvas));
			return double.Parse (Regex.Match (canvas.ToString (), @"hand turned ([\d.]+)").Groups [1].Value) / 270;
		}

		protected static void WaitFor (Func<bool> condition, int seconds = 25)
		{
			var end = DateTime.UtcNow.AddSeconds (seconds);
			while (!Phone.Run (condition)) {
				if (DateTime.UtcNow > end) throw new TimeoutException ("The screen did not come to the state awaited:\n" + Phone.Screen ());
				Thread.Sleep (50);
			}
		}

		protected static void WaitForConnected (params int[] programs) =>
			WaitFor (() => Status == Text (Resource.String.title_status_connected) && !RedLight
				&& View<ImageView> (Resource.Id.connectionLightConnected).Animation == null && CheckedPrograms.SequenceEqual (programs));

		protected static void WaitForNotConnected () =>
			WaitFor (() => Status == Text (Resource.String.title_status_not_connected) && RedLight);

		protected static void WaitForToast (int id, int count = 1) => WaitFor (() => ToastCount (id) >= count);
	}
}
