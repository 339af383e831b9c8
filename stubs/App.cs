// Stand-in for Android.App and Android.Content (Android can't be had here): activities, contexts,
// intents, broadcasts and shared preferences, as the phone in Phone.cs runs them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Bluetooth;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Util;
using Android.Views;
using Stubs;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }

	[AttributeUsage (AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Application : Context
	{
		public static Context Context { get; internal set; }
	}

	public class Activity : Context
	{
		internal View TitleView, ContentView;
		internal bool ProgressSpinning;

		public Activity () { Window = new Window (this); }

		public Window Window { get; }

		protected virtual void OnCreate (Bundle savedInstanceState) { }
		protected virtual void OnStart () { }
		protected virtual void OnStop () { }
		protected virtual void OnDestroy () { }
		protected virtual void OnActivityResult (int requestCode, Result resultCode, Intent data) { }
		public virtual void OnConfigurationChanged (Configuration newConfig) { }
		public virtual bool OnKeyDown (Keycode keyCode, KeyEvent e) => false;
		public virtual bool OnTouchEvent (MotionEvent e) => false;

		/// <summary>
		/// Creation always gets a null bundle, because this stub never recreates an activity with
		/// saved state, unlike Android.
		/// </summary>
		internal void Create () => OnCreate (null);
		internal void Start () => OnStart ();
		internal void Stop () => OnStop ();
		internal void Destroy () => OnDestroy ();
		internal void Result (int requestCode, Result resultCode) => OnActivityResult (requestCode, resultCode, null);

		public bool RequestWindowFeature (WindowFeatures featureId) => true;
		public void SetContentView (int layoutResID) => ContentView = Resources.Inflate (this, layoutResID);
		public void SetProgressBarIndeterminateVisibility (bool visible) => ProgressSpinning = visible;
		public View FindViewById (int id) => TitleView?.Find (id) ?? ContentView?.Find (id);
		public T FindViewById<T> (int id) where T : View => (T)FindViewById (id);
		public void RunOnUiThread (Action action) => Phone.RunOnMainThread (action);
		public void StartActivity (Intent intent) => Phone.Post (() => Phone.Start (intent.Component));
		public void Finish () => Phone.Post (() => Phone.Finish (this));

		/// <summary>Only the system's request to turn Bluetooth on is known to this phone.</summary>
		public void StartActivityForResult (Intent intent, int requestCode)
		{
			// Android throws ActivityNotFoundException when no activity handles an intent; this
			// stub throws NotSupportedException for any action but the Bluetooth enable request.
			if (intent.Action != BluetoothAdapter.ActionRequestEnable)
				throw new NotSupportedException ("No activity found to handle " + intent.Action);
			Phone.RequestEnableBluetooth (this, requestCode);
		}
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { KeyboardHidden = 0x20, Orientation = 0x80 }
}

namespace Android.Content
{
	public enum FileCreationMode { Private = 0 }

	public class Context
	{
		static readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> receivers =
			new List<(BroadcastReceiver, IntentFilter, Context)> ();

		public Resources Resources { get; } = new Resources ();

		/// <summary>
		/// Each call makes a new object that rereads the file, whereas Android hands out one shared
		/// instance per name within a process.
		/// </summary>
		public ISharedPreferences GetSharedPreferences (string name, FileCreationMode mode) => new SharedPreferences (name);

		public TypedArray ObtainStyledAttributes (IAttributeSet set, int[] attrs) =>
			new TypedArray (attrs.Select (id => ((LayoutAttributes)set).Get (Resources.NameOf (id))).ToArray ());

		public Intent RegisterReceiver (BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (receivers) receivers.Add ((receiver, filter, this));
			return null;
		}

		public void UnregisterReceiver (BroadcastReceiver receiver)
		{
			lock (receivers) receivers.RemoveAll (r => r.receiver == receiver);
		}

		/// <summary>Delivers the intent to each receiver registered for its action, on the main thread.</summary>
		internal static void Broadcast (Intent intent)
		{
			lock (receivers)
				foreach (var (receiver, filter, context) in receivers.Where (r => r.filter.Action == intent.Action))
					Phone.Post (() => receiver.OnReceive (context, intent));
		}
	}

	public abstract class BroadcastReceiver
	{
		public abstract void OnReceive (Context context, Intent intent);
	}

	public class Intent
	{
		readonly Dictionary<string, object> extras = new Dictionary<string, object> ();

		public Intent (string action) { Action = action; }
		public Intent (Context packageContext, Type type) { Component = type; }

		public string Action { get; }
		internal Type Component { get; }

		public Intent PutExtra (string name, object value)
		{
			extras [name] = value;
			return this;
		}

		public object GetParcelableExtra (string name) => extras.TryGetValue (name, out var value) ? value : null;
	}

	public class IntentFilter
	{
		public IntentFilter (string action) { Action = action; }
		internal string Action { get; }
	}

	public interface ISharedPreferences
	{
		float GetFloat (string key, float defValue);
		ISharedPreferencesEditor Edit ();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutFloat (string key, float value);
		bool Commit ();
	}

	/// <summary>One file per name, in Android's XML form, under the phone's data directory.</summary>
	class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
	{
		readonly string path;
		readonly Dictionary<string, float> values = new Dictionary<string, float> ();
		readonly Dictionary<string, float> edits = new Dictionary<string, float> ();

		public SharedPreferences (string name)
		{
			path = Path.Combine (Phone.DataDirectory, "shared_prefs", name + ".xml");
			if (File.Exists (path))
				foreach (var entry in XDocument.Load (path).Root.Elements ("float"))
					values [(string)entry.Attribute ("name")] = (float)entry.Attribute ("value");
		}

		public float GetFloat (string key, float defValue) => values.TryGetValue (key, out var value) ? value : defValue;

		public ISharedPreferencesEditor Edit ()
		{
			// Returns this same object and drops edits not yet committed, whereas Android gives a
			// new editor on each call.
			edits.Clear ();
			return this;
		}

		public ISharedPreferencesEditor PutFloat (string key, float value)
		{
			edits [key] = value;
			return this;
		}

		public bool Commit ()
		{
			foreach (var edit in edits) values [edit.Key] = edit.Value;
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			new XElement ("map", values.Select (v => new XElement ("float", new XAttribute ("name", v.Key), new XAttribute ("value", v.Value)))).Save (path);
			return true;
		}
	}
}
