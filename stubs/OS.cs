// Stand-in for Android.OS and the Java types the app uses (Android can't be had here). Handlers
// deliver their messages on the phone's main thread.
using System.Collections.Generic;
using Stubs;

namespace Android.OS
{
	public class Bundle
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object> ();

		public void PutFloat (string key, float value) => values [key] = value;
		public void PutInt (string key, int value) => values [key] = value;
		public void PutString (string key, string value) => values [key] = value;
		public float GetFloat (string key) => values.TryGetValue (key, out var value) ? (float)value : 0f;
		public int GetInt (string key) => values.TryGetValue (key, out var value) ? (int)value : 0;
		public string GetString (string key) => values.TryGetValue (key, out var value) ? (string)value : null;
	}

	public class Message
	{
		Bundle data;
		public int What { get; set; }
		public Bundle Data { get => data ??= new Bundle (); set => data = value; }
	}

	public class Handler
	{
		public Message ObtainMessage (int what) => new Message { What = what };

		public bool SendMessage (Message msg)
		{
			// Always delivers on the phone's main thread, whereas Android delivers on the looper
			// the handler was created with.
			Phone.Post (() => HandleMessage (msg));
			return true;
		}

		public virtual void HandleMessage (Message msg) { }
	}
}

namespace Java.IO
{
	public class IOException : System.Exception
	{
		public IOException (string message) : base (message) { }
	}
}

namespace Java.Util
{
	public class UUID
	{
		readonly string value;
		UUID (string value) { this.value = value; }

		public static UUID FromString (string name) => new UUID (System.Guid.Parse (name).ToString ());
		public override bool Equals (object o) => o is UUID other && other.value == value;
		public override int GetHashCode () => value.GetHashCode ();
	}
}
