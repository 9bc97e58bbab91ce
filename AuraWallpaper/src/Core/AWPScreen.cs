/*
 * Describes one display as a serializable record of its device id, name, number, color depth,
 * bounds, working area, wallpaper scaler and an Apply flag. Four constructors build it from JSON,
 * from a DisplayMonitor, from another AWPScreen or from a WinForms Screen. The last three read the
 * scaler from the ini section named after the device name, with "Fill" as the default, and every
 * constructor sets Apply to true.
 */
using global::System;
using global::System.Drawing;
using global::System.Linq;
using global::AuraWallpaper.Helpers;
using global::Newtonsoft.Json;

namespace AuraWallpaper.Core
{
	[Serializable]
	public class AWPScreen
	{
		public string DeviceId { get; set; }

		public string DeviceName { get; set; }

		public string DeviceNumber { get; set; }

		public int BitsPerPixel { get; set; }

		public Rectangle Bounds { get; set; }

		public Rectangle WorkingArea { get; set; }

		public WallpaperScaler Scaler { get; set; }

		public bool Apply { get; set; }

		[JsonConstructor]
		public AWPScreen(string DeviceId, string DeviceName, int BitsPerPixel, Rectangle Bounds, Rectangle WorkingArea)
		{
			// A missing id is recovered from the ScreenHelper screen whose Bounds equal these
			// bounds; with no match it stays null.
			this.DeviceId = (DeviceId ?? ScreenHelper.GetScreen().FirstOrDefault((AWPScreen x) => x.Bounds == Bounds)?.DeviceId);
			this.DeviceName = DeviceName;
			this.DeviceNumber = ScreenHelper.GetScreenNumber(DeviceName);
			this.BitsPerPixel = BitsPerPixel;
			this.Bounds = Bounds;
			this.WorkingArea = WorkingArea;
			// These are only defaults: Json.NET assigns the remaining writable properties, such as
			// a stored Scaler or Apply, after this constructor runs.
			this.Scaler = WallpaperScaler.UniformToFill;
			this.Apply = true;
		}

		public AWPScreen(DisplayMonitor display)
		{
			this.DeviceId = display.DeviceId;
			this.DeviceName = display.DeviceName;
			this.DeviceNumber = display.Index.ToString();
			this.BitsPerPixel = 0;
			this.Bounds = ScreenHelper.RectToRectangle(display.Bounds);
			this.WorkingArea = ScreenHelper.RectToRectangle(display.WorkingArea);
			string scaler = Program.IniManager.ReadIniFile(this.DeviceName, "Scaler", "Fill");
			this.Scaler = GlobalFunction.StrScaler_En2WPF(scaler);
			this.Apply = true;
		}

		public AWPScreen(AWPScreen display)
		{
			this.DeviceId = display.DeviceId;
			this.DeviceName = display.DeviceName;
			this.DeviceNumber = display.DeviceNumber;
			// A copy still resets BitsPerPixel to 0 and rereads the scaler from the ini file
			// instead of copying them.
			this.BitsPerPixel = 0;
			this.Bounds = display.Bounds;
			this.WorkingArea = display.WorkingArea;
			string scaler = Program.IniManager.ReadIniFile(this.DeviceName, "Scaler", "Fill");
			this.Scaler = GlobalFunction.StrScaler_En2WPF(scaler);
			this.Apply = true;
		}

		public AWPScreen(System.Windows.Forms.Screen display)
		{
			this.DeviceId = (from x in ScreenHelper.GetScreen()
			where x.Bounds == display.Bounds
			select x).FirstOrDefault<AWPScreen>()?.DeviceId;
			this.DeviceName = display.DeviceName;
			this.DeviceNumber = ScreenHelper.GetScreenNumber(display.DeviceName);
			this.BitsPerPixel = display.BitsPerPixel;
			this.Bounds = display.Bounds;
			this.WorkingArea = display.WorkingArea;
			string scaler = Program.IniManager.ReadIniFile(this.DeviceName, "Scaler", "Fill");
			this.Scaler = GlobalFunction.StrScaler_En2WPF(scaler);
			this.Apply = true;
		}
	}
}
