// Stand-in for the phone that hosts the app (Android can't be had here): its main thread, the
// activity stack, what the user does on the screen, and a text print of what the screen shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Views;

namespace Stubs
{
	public static class Phone
	{
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action> ();
		static readonly Thread mainThread = StartMainThread ();
		static readonly List<Activity> activities = new List<Activity> ();
		static Assembly app;
		static bool inBackground;
		static (Activity activity, int requestCode)? bluetoothRequest;

		/// <summary>Where the app's files (shared preferences) are kept between launches.</summary>
		public static string DataDirectory = Path.Combine (AppContext.BaseDirectory, "data");
		/// <summary>Toasts and system requests, as they show.</summary>
		public static event Action<string> Shown;
		public static readonly List<string> Toasts = new List<string> ();
		/// <summary>What the app logged, as logcat keeps it.</summary>
		public static readonly List<string> Logcat = new List<string> ();

		static Thread StartMainThread ()
		{
			var thread = new Thread (() => {
				foreach (var action in queue.GetConsumingEnumerable ()) {
					try {
						action ();
					} catch (Exception e) {
						// The error is printed and the loop goes on, whereas on Android an
						// uncaught exception on the main thread ends the app's process.
						Console.Error.WriteLine ("FATAL EXCEPTION: main\n" + e);
					}
				}
			}) { IsBackground = true, Name = "main" };
			thread.Start ();
			return thread;
		}

		internal static void Post (Action action) => queue.Add (action);

		internal static void RunOnMainThread (Action action)
		{
			if (Thread.CurrentThread == mainThread) action (); else Post (action);
		}

		/// <summary>Runs on the main thread and waits for the result.</summary>
		public static T Run<T> (Func<T> function)
		{
			if (Thread.CurrentThread == mainThread) return function ();
			T result = default;
			ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim ()) {
				Post (() => {
					try { result = function (); } catch (Exception e) { error = ExceptionDispatchInfo.Capture (e); }
					done.Set ();
				});
				done.Wait ();
			}
			error?.Throw ();
			return result;
		}

		public static void Run (Action action) => Run<object> (() => { action (); return null; });

		/// <summary>Installs the app: its resources and its application context.</summary>
		public static void Install (Assembly app)
		{
			Phone.app = app;
			Resources.Load (app.GetTypes ().First (t => t.Name == "Resource" && t.DeclaringType == null), app);
			Application.Context = new Context ();
		}

		/// <summary>Starts the activity marked MainLauncher.</summary>
		public static void Launch () => Run (() => {
			inBackground = false;
			Start (app.GetTypes ().First (t => t.GetCustomAttribute<ActivityAttribute> ()?.MainLauncher == true));
		});

		public static Activity Front => Run (() => activities.LastOrDefault ());

		public static int IdOf (string name) => Resources.IdOf ("id", name);

		internal static void Start (Type type)
		{
			var below = activities.LastOrDefault ();
			var activity = (Activity)Activator.CreateInstance (type);
			activities.Add (activity);
			// Only create, start and the stop of the activity below are called; Android also calls
			// pause and resume around these steps.
			activity.Create ();
			activity.Start ();
			below?.Stop ();
		}

		internal static void Finish (Activity activity)
		{
			bool front = activity == activities.LastOrDefault ();
			if (!activities.Remove (activity)) return;
			if (front) {
				activities.LastOrDefault ()?.Start ();
				activity.Stop ();
			}
			activity.Destroy ();
		}

		internal static void Show (string text)
		{
			lock (Toasts) Toasts.Add (text);
			Shown?.Invoke ("toast: " + text);
		}

		internal static void RequestEnableBluetooth (Activity activity, int requestCode) => Post (() => {
			bluetoothRequest = (activity, requestCode);
			Shown?.Invoke ("request: an app wants to turn Bluetooth on (allow or deny)");
		});

		public static bool BluetoothRequested => Run (() => bluetoothRequest != null);

		public static void AnswerBluetoothRequest (bool allow) => Run (() => {
			if (bluetoothRequest is not var (activity, requestCode)) return;
			bluetoothRequest = null;
			if (allow) BluetoothAdapter.DefaultAdapter.IsEnabled = true;
			activity.Result (requestCode, allow ? Result.Ok : Result.Canceled);
		});

		// What the user does.

		public static void Tap (int id) => Run (() => {
			var view = activities.Last ().FindViewById (id);
			if (view.Enabled && view.Visibility == ViewStates.Visible) view.PerformClick ();
		});

		public static void Type (int id, string text) => Run (() => activities.Last ().FindViewById<Android.Widget.EditText> (id).Text = text);

		public static void Touch () => Run (() => {
			activities.Last ().OnTouchEvent (new MotionEvent (MotionEventActions.Down));
			activities.Last ().OnTouchEvent (new MotionEvent (MotionEventActions.Up));
		});

		public static void Press (Keycode key) => Run (() => {
			var activity = activities.Last ();
			if (!activity.OnKeyDown (key, new KeyEvent (KeyEventActions.Down, key)) && key == Keycode.Back)
				activity.Finish ();
		});

		public static void Rotate () => Run (() => {
			var configuration = Application.Context.Resources.Configuration;
			configuration.Orientation = configuration.Orientation == Orientation.Portrait
				? Orientation.Landscape : Orientation.Portrait;
			// Activities that do not declare Orientation keep running unchanged in this stub,
			// whereas Android destroys and recreates them on rotation.
			foreach (var activity in activities.ToList ())
				if (activity.GetType ().GetCustomAttribute<ActivityAttribute> ().ConfigurationChanges.HasFlag (ConfigChanges.Orientation))
					activity.OnConfigurationChanged (configuration);
		});

		public static void Background () => Run (() => {
			if (!inBackground && activities.Count > 0) activities.Last ().Stop ();
			inBackground = true;
		});

		public static void Foreground () => Run (() => {
			if (inBackground && activities.Count > 0) activities.Last ().Start ();
			inBackground = false;
		});

		/// <summary>Closes the app: the front activity stops and every activity is destroyed.</summary>
		public static void Quit () => Run (() => {
			if (!inBackground) activities.LastOrDefault ()?.Stop ();
			foreach (var activity in Enumerable.Reverse (activities.ToList ())) {
				activities.Remove (activity);
				activity.Destroy ();
			}
			bluetoothRequest = null;
		});

		/// <summary>The front screen as text: each view with its state, and what it draws.</summary>
		public static string Screen () => Run (() => {
			var activity = activities.LastOrDefault ();
			if (activity == null) return "(no app on the screen)\n";
			var text = new StringBuilder (activity.GetType ().Name + (activity.ProgressSpinning ? " (spinner turning)" : "") + "\n");
			Print (activity.TitleView, 1, text);
			Print (activity.ContentView, 1, text);
			return text.ToString ();
		});

		static void Print (View view, int depth, StringBuilder text)
		{
			if (view == null) return;
			text.Append (' ', depth * 2).Append (view.Describe ()).Append ('\n');
			if (view is ViewGroup group)
				foreach (var child in group.Children) Print (child, depth + 1, text);
		}
	}
}
