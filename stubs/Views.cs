// Stand-in for Android.Views and Android.Widget (Android can't be had here): views keep the state
// that the app and the user give them, and describe it for the phone's screen print.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Stubs;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum WindowFeatures { CustomTitle = 7 }
	public enum Keycode { Back = 4, Menu = 82 }
	public enum KeyEventActions { Down = 0, Up = 1 }
	public enum MotionEventActions { Down = 0, Up = 1 }

	public class KeyEvent
	{
		/// <summary>
		/// Both arguments are ignored here, unlike Android, whose KeyEvent keeps the action and key
		/// code.
		/// </summary>
		public KeyEvent (KeyEventActions action, Keycode code) { }
	}

	public class MotionEvent
	{
		internal MotionEvent (MotionEventActions action) { Action = action; }
		public MotionEventActions Action { get; }
	}

	public class Window
	{
		readonly Activity activity;
		internal Window (Activity activity) { this.activity = activity; }

		public void SetFeatureInt (WindowFeatures featureId, int value)
		{
			if (featureId == WindowFeatures.CustomTitle) activity.TitleView = Resources.Inflate (activity, value);
		}
	}

	public class View
	{
		public View (Context context, IAttributeSet attrs)
		{
			Context = context;
			var attributes = (LayoutAttributes)attrs;
			if (attributes.Get ("id") is string id) Id = Resources.Reference (id);
			if (attributes.Get ("visibility") is string visibility) Visibility = Enum.Parse<ViewStates> (visibility, true);
		}

		public Context Context { get; }
		public Resources Resources => Context.Resources;
		public int Id { get; set; }
		public bool Enabled { get; set; } = true;
		public ViewStates Visibility { get; set; }
		public Animation Animation { get; private set; }
		public event EventHandler Click;

		public virtual bool PerformClick ()
		{
			Click?.Invoke (this, EventArgs.Empty);
			return Click != null;
		}

		public void StartAnimation (Animation animation) => Animation = animation;
		public void ClearAnimation () => Animation = null;
		/// <summary>
		/// Does nothing here, unlike Android, which schedules a redraw of the view.
		/// </summary>
		public void Invalidate () { }
		/// <summary>
		/// Only OnDraw runs here; Android's Draw also draws the background and, for a ViewGroup,
		/// the children.
		/// </summary>
		public void Draw (Canvas canvas) => OnDraw (canvas);
		protected virtual void OnDraw (Canvas canvas) { }

		internal virtual View Find (int id) => Id == id ? this : null;
		internal virtual string State => "";

		internal string Describe ()
		{
			var canvas = new Canvas ();
			Draw (canvas);
			return GetType ().Name + (Id != 0 ? " " + Resources.NameOf (Id) : "") + State
				+ (Visibility != ViewStates.Visible ? " (" + Visibility.ToString ().ToLowerInvariant () + ")" : "")
				+ (Enabled ? "" : " (disabled)") + (Animation != null ? " (running " + Animation.Name + ")" : "")
				+ (canvas.ToString () != "" ? ": draws " + canvas : "");
		}
	}

	public class ViewGroup : View
	{
		public ViewGroup (Context context, IAttributeSet attrs) : base (context, attrs) { }
		internal readonly List<View> Children = new List<View> ();
		internal override View Find (int id) => base.Find (id) ?? Children.Select (c => c.Find (id)).FirstOrDefault (v => v != null);
	}
}

namespace Android.Widget
{
	public enum Orientation { Horizontal = 0, Vertical = 1 }
	public enum ToastLength { Short = 0, Long = 1 }

	public class LinearLayout : ViewGroup
	{
		public LinearLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Orientation = ((LayoutAttributes)attrs).Get ("orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
		}

		public Orientation Orientation { get; set; }
		internal override string State => " " + Orientation.ToString ().ToLowerInvariant ();
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout (Context context, IAttributeSet attrs) : base (context, attrs) { }
	}

	public class TextView : View
	{
		public TextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Text = Resources.Text (((LayoutAttributes)attrs).Get ("text")) ?? "";
		}

		public string Text { get; set; }
		public void SetText (int resid) => Text = Resources.GetString (resid);
		internal override string State => " \"" + Text + "\"";
	}

	public class EditText : TextView
	{
		public EditText (Context context, IAttributeSet attrs) : base (context, attrs) { }
	}

	public class Button : TextView
	{
		public Button (Context context, IAttributeSet attrs) : base (context, attrs) { }
	}

	public class CompoundButton : Button
	{
		public CompoundButton (Context context, IAttributeSet attrs) : base (context, attrs) { }

		public bool Checked { get; set; }

		/// <summary>A tap toggles the button, then raises Click.</summary>
		public override bool PerformClick ()
		{
			Checked = !Checked;
			return base.PerformClick ();
		}

		internal override string State => Checked ? " [x]" : " [ ]";
	}

	public class ToggleButton : CompoundButton
	{
		public ToggleButton (Context context, IAttributeSet attrs) : base (context, attrs) { }
	}

	public class ImageView : View
	{
		readonly string source;

		public ImageView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			source = ((LayoutAttributes)attrs).Get ("src")?.Split ('/').Last ();
		}

		internal override string State => " " + source;
	}

	public class Toast
	{
		readonly string text;
		Toast (string text) { this.text = text; }

		/// <summary>
		/// The duration is ignored by both overloads, unlike Android, where it sets how long the
		/// toast is shown.
		/// </summary>
		public static Toast MakeText (Context context, int resId, ToastLength duration) => new Toast (context.Resources.GetString (resId));
		public static Toast MakeText (Context context, string text, ToastLength duration) => new Toast (text);
		public void Show () => Phone.Show (text);
	}
}
