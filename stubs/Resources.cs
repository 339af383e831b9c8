// Stand-in for Android's resources (Android can't be had here): ids are read from the app's Resource
// class and the resources themselves from the Resources folder beside the app, as Xamarin lays it out.
// Also the layout inflater, animations, bitmaps and a Canvas that writes what is drawn as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Android.Content.Res
{
	public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

	public class Configuration
	{
		public Orientation Orientation { get; set; } = Orientation.Portrait;
	}

	public class Resources
	{
		static readonly Configuration configuration = new Configuration ();
		static readonly Dictionary<int, string> names = new Dictionary<int, string> ();
		static readonly Dictionary<string, int> ids = new Dictionary<string, int> ();
		static Assembly app;
		static readonly string folder = System.IO.Path.Combine (AppContext.BaseDirectory, "Resources");

		public class NotFoundException : Exception
		{
			public NotFoundException (string name) : base ("Resource not found: " + name) { }
		}

		public Configuration Configuration => configuration;

		public string GetString (int id) => Value ("string", NameOf (id)).Value;

		/// <summary>Reads the ids of the app's Resource class: its nested Animation, Drawable, Id... classes.</summary>
		internal static void Load (Type resource, Assembly app)
		{
			Resources.app = app;
			foreach (var kind in resource.GetNestedTypes ())
				foreach (var field in kind.GetFields ().Where (f => f.IsLiteral)) {
					string type = kind.Name == "Animation" ? "anim" : kind.Name == "Attribute" ? "attr" : kind.Name.ToLowerInvariant ();
					int id = (int)field.GetRawConstantValue ();
					names [id] = field.Name;
					ids [type + "/" + field.Name] = id;
				}
		}

		internal static string NameOf (int id) => names.TryGetValue (id, out var name) ? name : throw new NotFoundException ("#0x" + id.ToString ("x"));

		internal static int IdOf (string type, string name) => ids.TryGetValue (type + "/" + name, out var id) ? id : throw new NotFoundException (type + "/" + name);

		/// <summary>"@+id/x", "@drawable/x"... as the resource's id, once it is known to exist.</summary>
		internal static int Reference (string reference)
		{
			var parts = reference.TrimStart ('@', '+').Split ('/');
			if (parts [0] != "id") Find (parts [0], parts [1]);
			return IdOf (parts [0], parts [1]);
		}

		static object Find (string type, string name) =>
			type == "drawable" || type == "layout" || type == "anim" ? File (type, name) : Value (type, name);

		internal static string File (string type, string name) =>
			Directory.GetFiles (System.IO.Path.Combine (folder, type), name + ".*").FirstOrDefault () ?? throw new NotFoundException (type + "/" + name);

		static XElement Value (string type, string name) =>
			Directory.GetFiles (System.IO.Path.Combine (folder, "values"), "*.xml").SelectMany (f => XDocument.Load (f).Root.Elements ())
				.FirstOrDefault (e => e.Name.LocalName == type && (string)e.Attribute ("name") == name) ?? throw new NotFoundException (type + "/" + name);

		/// <summary>Builds the layout's views: stand-in widgets, or the app's own view types.</summary>
		internal static View Inflate (Context context, int layoutId) => Create (context, XDocument.Load (File ("layout", NameOf (layoutId))).Root);

		static View Create (Context context, XElement element)
		{
			foreach (var attribute in element.Attributes ().Where (a => a.Value.StartsWith ("@") && !a.Value.StartsWith ("@android:")))
				Reference (attribute.Value);
			string name = element.Name.LocalName;
			var type = name.Contains ('.')
				? app.GetTypes ().First (t => string.Equals (t.FullName, name, StringComparison.OrdinalIgnoreCase))
				: typeof (View).Assembly.GetType ("Android.Widget." + name) ?? throw new InvalidOperationException ("Error inflating class " + name);
			var view = (View)Activator.CreateInstance (type, context, new LayoutAttributes (element));
			if (view is ViewGroup group)
				foreach (var child in element.Elements ()) group.Children.Add (Create (context, child));
			return view;
		}

		internal static string Text (string value) => value != null && value.StartsWith ("@string/") ? Value ("string", value.Substring (8)).Value : value;
	}

	public class TypedArray
	{
		readonly string[] values;

		internal TypedArray (string[] values) { this.values = values; }

		public float GetFloat (int index, float defValue) => values [index] == null ? defValue : float.Parse (values [index], CultureInfo.InvariantCulture);
		public int GetResourceId (int index, int defValue) => values [index] == null ? defValue : Resources.Reference (values [index]);
		/// <summary>
		/// Does nothing here, unlike Android, where Recycle hands the array back to a shared pool
		/// for reuse.
		/// </summary>
		public void Recycle () { }
	}
}

namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		/// <summary>
		/// Does nothing in this stub, whereas Xamarin.Android uses it to update the resource ids of
		/// referenced libraries.
		/// </summary>
		public static void UpdateIdValues () { }
	}
}

namespace Android.Util
{
	public interface IAttributeSet { }

	/// <summary>A layout element's attributes, by name in any namespace.</summary>
	class LayoutAttributes : IAttributeSet
	{
		readonly XElement element;
		internal LayoutAttributes (XElement element) { this.element = element; }
		internal string Get (string name) => (string)element.Attributes ().FirstOrDefault (a => a.Name.LocalName == name);
	}

	public static class Log
	{
		/// <summary>
		/// Always returns 0 here, unlike Android, which returns the number of bytes written to the
		/// log.
		/// </summary>
		public static int Error (string tag, string msg)
		{
			Console.Error.WriteLine ("E/" + tag + ": " + msg);
			lock (Stubs.Phone.Logcat) Stubs.Phone.Logcat.Add ("E/" + tag + ": " + msg);
			return 0;
		}
	}
}

namespace Android.Views.Animations
{
	public class Animation
	{
		internal Animation (string name) { Name = name; }
		internal string Name { get; }
	}

	public static class AnimationUtils
	{
		public static Animation LoadAnimation (Context context, int id)
		{
			string name = Content.Res.Resources.NameOf (id);
			Content.Res.Resources.File ("anim", name);
			return new Animation (name);
		}
	}
}

namespace Android.Graphics
{
	public class Paint { }

	public class Bitmap
	{
		internal Bitmap (string name, int width, int height) { Name = name; Width = width; Height = height; }
		internal string Name { get; }
		public int Width { get; }
		public int Height { get; }
	}

	public static class BitmapFactory
	{
		/// <summary>Reads the PNG's size from its header.</summary>
		public static Bitmap DecodeResource (Content.Res.Resources res, int id)
		{
			string name = Content.Res.Resources.NameOf (id);
			var header = new byte [24];
			using (var file = System.IO.File.OpenRead (Content.Res.Resources.File ("drawable", name))) file.ReadExactly (header);
			int Number (int at) => header [at] << 24 | header [at + 1] << 16 | header [at + 2] << 8 | header [at + 3];
			return new Bitmap (name, Number (16), Number (20));
		}
	}

	/// <summary>Writes what is drawn as text: each bitmap, with the rotation it is drawn at.</summary>
	public class Canvas
	{
		readonly StringBuilder drawn = new StringBuilder ();
		readonly Stack<float> saved = new Stack<float> ();
		float rotation;

		public int Save ()
		{
			saved.Push (rotation);
			return saved.Count;
		}

		public void Restore () => rotation = saved.Pop ();

		/// <summary>
		/// The pivot px and py is ignored and only the angle is added up, unlike Android, which
		/// rotates about that point.
		/// </summary>
		public void Rotate (float degrees, float px, float py) => rotation += degrees;

		/// <summary>
		/// Nothing is drawn and the position and paint are ignored; only the bitmap's name and
		/// current angle are recorded.
		/// </summary>
		public void DrawBitmap (Bitmap bitmap, float left, float top, Paint paint) =>
			drawn.Append (drawn.Length > 0 ? ", " : "").Append (bitmap.Name)
				.Append (" turned ").Append (rotation.ToString ("0.##", CultureInfo.InvariantCulture)).Append ('°');

		public override string ToString () => drawn.ToString ();
	}
}
