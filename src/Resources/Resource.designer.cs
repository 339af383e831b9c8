namespace NordaVio {
[System.CodeDom.Compiler.GeneratedCodeAttribute ("Xamarin.Android.Build.Tasks", "1.0.0.0")]
public class Resource {
	static Resource () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();

}

public static void UpdateIdValues () {
}

public Resource () {
	}

public class Animation {
	public const int blink = 2130968576;
	static Animation () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private Animation () {
	}
}
public class Attribute {
	public const int backgroundBitmap = 2130771970;
	public const int maxValue = 2130771969;
	public const int minValue = 2130771968;
	static Attribute () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private Attribute () {
	}
}
public class Drawable {
	public const int app_icon = 2130837504;
	public const int gauge = 2130837505;
	public const int gauge_boost = 2130837506;
	public const int hand = 2130837507;
	public const int led_green = 2130837508;
	public const int led_grey = 2130837509;
	public const int led_red = 2130837510;
	public const int toggle = 2130837511;
	static Drawable () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private Drawable () {
	}
}
public class Id {
	public const int appTitle = 2131165184;
	public const int boostCalibrationCancelButton = 2131165195;
	public const int boostCalibrationNameA = 2131165190;
	public const int boostCalibrationNameB = 2131165192;
	public const int boostCalibrationSaveButton = 2131165194;
	public const int boostCalibrationStatus = 2131165196;
	public const int boostCalibrationValueA = 2131165191;
	public const int boostCalibrationValueB = 2131165193;
	public const int buttonrows = 2131165201;
	public const int connectionLightConnected = 2131165187;
	public const int connectionLightConnecting = 2131165186;
	public const int connectionLightDisconnected = 2131165188;
	public const int connectionLights = 2131165185;
	public const int gaugeBoostView = 2131165200;
	public const int gaugeView = 2131165199;
	public const int gaugesLayout = 2131165198;
	public const int mainLayout = 2131165197;
	public const int p0 = 2131165202;
	public const int p1 = 2131165203;
	public const int p2 = 2131165204;
	public const int p3 = 2131165205;
	public const int p4 = 2131165206;
	public const int p5 = 2131165207;
	public const int p6 = 2131165208;
	public const int p7 = 2131165209;
	public const int p8 = 2131165210;
	public const int statusTitle = 2131165189;
	static Id () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private Id () {
	}
}
public class Layout {
	public const int AppAndStatusTitles = 2130903040;
	public const int BoostCalibration = 2130903041;
	public const int Main = 2130903042;
	static Layout () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private Layout () {
	}
}
public class String {
	public const int app_name = 2131034112;
	public const int bluetooth_not_available = 2131034114;
	public const int bluetooth_please_enable = 2131034115;
	public const int box_connected = 2131034122;
	public const int box_name = 2131034113;
	public const int box_not_available = 2131034121;
	public const int box_program_selection_failed = 2131034125;
	public const int box_wrong_program_source = 2131034124;
	public const int box_wrong_topology = 2131034123;
	public const int button_connect = 2131034116;
	public const int button_disconnect = 2131034117;
	public const int connection_failed = 2131034127;
	public const int connection_lost = 2131034126;
	public const int program_not_available = 2131034128;
	public const int title_status_connected = 2131034119;
	public const int title_status_connecting = 2131034120;
	public const int title_status_not_connected = 2131034118;
	static String () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private String () {
	}
}
public class Style {
	public const int button = 2131099648;
	static Style () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private Style () {
	}
}
public class Styleable {
	public const int GaugeView_backgroundBitmap = 2;
	public const int GaugeView_maxValue = 1;
	public const int GaugeView_minValue = 0;
	
	public static int[] GaugeView = new int[] { 2130771968,2130771969,2130771970 };
	static Styleable () {
		Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}

	private Styleable () {
	}
}
}
}
