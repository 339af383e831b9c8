// The example: plays the phone and its user. It sets the stand-in radio and box from its command
// line (key=value), launches the app's main activity, then takes one typed action a line.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Views;
using NordaVio;
using Stubs;

// Each argument splits at its first '=' only, so a value may itself contain '='. A bare key maps
// to an empty string, and a repeated key makes ToDictionary throw before anything starts.
var settings = args.Select (a => a.Split ('=', 2)).ToDictionary (a => a [0], a => a.Length > 1 ? a [1] : "");
string Setting (string key, string otherwise) => settings.TryGetValue (key, out var value) ? value : otherwise;
// Defaults are parsed as hex too: "0F" gives 15 and "01" gives 1.
int Hex (string key, string otherwise) => int.Parse (Setting (key, otherwise), NumberStyles.HexNumber);

// Must come before the box is built, because the default box name is read through
// Application.Context, which Install sets.
Phone.Install (typeof (BoxManagerActivity).Assembly);
var box = new ControlBox {
	Name = Setting ("name", Application.Context.Resources.GetString (Resource.String.box_name)),
	Paired = Setting ("paired", "yes") == "yes",
	On = Setting ("box", "on") == "on",
	Firmware = Setting ("firmware", "OldBox"),
	Boosters = Setting ("boosters", "no") == "yes",
	HardTopology = Hex ("topology", "01"),
	ProgramSource = Hex ("source", "01"),
	SelectedProgram = Hex ("program", "0"),
	VoltageDifference = Hex ("difference", "0F"),
	SecondChannelValue = float.Parse (Setting ("channel2", "1.5"), CultureInfo.InvariantCulture),
};
// For example, missing=3,5 adds programs 3 and 5; empty entries such as a trailing comma are
// skipped.
foreach (var program in Setting ("missing", "").Split (',', StringSplitOptions.RemoveEmptyEntries))
	box.MissingPrograms.Add (int.Parse (program));
// bluetooth=absent leaves DefaultAdapter unset, while bluetooth=off gives a radio that is present
// but disabled.
if (Setting ("bluetooth", "on") != "absent") {
	BluetoothAdapter.DefaultAdapter = new BluetoothAdapter { IsEnabled = Setting ("bluetooth", "on") == "on" };
	BluetoothAdapter.DefaultAdapter.Devices.Add (box);
}

Phone.Shown += Console.WriteLine;
Phone.Launch ();
Console.WriteLine ("Actions: tap <id>, type <id> <text>, touch, menu, back, rotate, background, foreground, "
	+ "allow, deny, wait <seconds>, screen, box on, box off, quit");
string line;
// The loop stops at the end of input or once no activity is left, for example after back closes
// the last one.
while ((line = Console.ReadLine ()) != null && Phone.Front != null) {
	// Limiting the split to three parts lets the text of "type <id> <text>" keep its inner spaces.
	var words = line.Split (' ', 3, StringSplitOptions.RemoveEmptyEntries);
	try {
		switch (words.FirstOrDefault ()) {
		case null: break;
		case "tap": Phone.Tap (Phone.IdOf (words [1])); break;
		case "type": Phone.Type (Phone.IdOf (words [1]), words.Length > 2 ? words [2] : ""); break;
		case "touch": Phone.Touch (); break;
		case "menu": Phone.Press (Keycode.Menu); break;
		case "back": Phone.Press (Keycode.Back); break;
		case "rotate": Phone.Rotate (); break;
		case "background": Phone.Background (); break;
		case "foreground": Phone.Foreground (); break;
		case "allow": case "deny": Phone.AnswerBluetoothRequest (words [0] == "allow"); break;
		case "wait": Thread.Sleep (TimeSpan.FromSeconds (double.Parse (words [1], CultureInfo.InvariantCulture))); break;
		case "screen": Console.Write (Phone.Screen ()); break;
		case "box": box.On = words [1] == "on"; break;
		// Returning here skips the Quit after the loop, since the phone has just quit.
		case "quit": Phone.Quit (); return;
		default: Console.WriteLine ("unknown action: " + line); break;
		}
	} catch (Exception e) {
		// A missing word or a number that cannot be parsed is reported here, and the loop goes on.
		Console.WriteLine ("cannot do that: " + e.GetType ().Name + ": " + e.Message);
	}
}
Phone.Quit ();
