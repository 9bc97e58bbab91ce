/*
 * Builds one DisplayMonitor per Windows Forms screen through ToDisplayMonitor, which asks
 * EnumDisplayDevices for the monitor attached to that screen's adapter output and reads the
 * display number from the device name. GetScreen and GetPrimaryScreen wrap those monitors in
 * AWPScreen. ScreenCompare matches two screens by DeviceId or by DeviceName, as the identification
 * mode chooses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using AuraWallpaper.Core;

namespace AuraWallpaper
{
    /// <summary>
    /// One monitor as Windows reports it. Index is the number in "\\.\DISPLAYn".
    /// </summary>
    public class DisplayMonitor
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public int Index { get; set; }
        public Rect Bounds { get; set; }
        public Rect WorkingArea { get; set; }
        public string FriendlyName { get; set; }
    }

    public static class ScreenHelper
    {
        /// <summary>
        /// With this flag, EnumDisplayDevices fills DeviceID with the monitor's device interface
        /// path instead of its hardware ID.
        /// </summary>
        private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x00000001;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        /// <summary>
        /// The monitors in Screen.AllScreens order. DeviceId and FriendlyName are those of the
        /// monitor attached to the adapter output; the device name stands in when there is none.
        /// </summary>
        public static List<DisplayMonitor> GetDisplayMonitors()
        {
            return Screen.AllScreens.Select(ToDisplayMonitor).ToList();
        }

        public static List<AWPScreen> GetScreen()
        {
            return GetDisplayMonitors().Select(x => new AWPScreen(x)).ToList();
        }

        public static AWPScreen GetPrimaryScreen()
        {
            return new AWPScreen(ToDisplayMonitor(Screen.PrimaryScreen));
        }

        /// <summary>
        /// "\\.\DISPLAY2" gives "2".
        /// </summary>
        public static string GetScreenNumber(string deviceName)
        {
            // Only trailing digits count, so "\\.\DISPLAY12" gives "12"; a name with no trailing
            // digits, or null, gives an empty string.
            return Regex.Match(deviceName ?? string.Empty, @"\d+$").Value;
        }

        public static System.Drawing.Rectangle RectToRectangle(Rect rect)
        {
            // Each cast truncates toward zero, so X 10.7 becomes 10 and a width of 99.9 becomes
            // 99.
            return new System.Drawing.Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        }

        public static bool ScreenCompare(AWPScreen screen1, AWPScreen screen2, DisplayIdentificationMode mode)
        {
            switch (mode)
            {
                case DisplayIdentificationMode.deviceId:
                    return screen1.DeviceId == screen2.DeviceId;
                // Any mode other than deviceId falls back to the device name, such as
                // "\\.\DISPLAY1".
                default:
                    return screen1.DeviceName == screen2.DeviceName;
            }
        }

        private static DisplayMonitor ToDisplayMonitor(Screen screen)
        {
            // cb must hold the struct size before the call, because EnumDisplayDevices reads it to
            // know how much it may fill.
            DISPLAY_DEVICE device = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            // Passing the adapter's device name with index 0 asks for the first monitor on that
            // output; when the call fails, found is false and DeviceId and FriendlyName both take
            // the device name instead.
            bool found = EnumDisplayDevices(screen.DeviceName, 0, ref device, EDD_GET_DEVICE_INTERFACE_NAME);
            // An empty number makes TryParse fail, which leaves index at 0.
            int.TryParse(GetScreenNumber(screen.DeviceName), out int index);
            return new DisplayMonitor
            {
                DeviceId = found ? device.DeviceID : screen.DeviceName,
                DeviceName = screen.DeviceName,
                Index = index,
                Bounds = new Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height),
                WorkingArea = new Rect(screen.WorkingArea.X, screen.WorkingArea.Y, screen.WorkingArea.Width, screen.WorkingArea.Height),
                FriendlyName = found ? device.DeviceString : screen.DeviceName
            };
        }
    }
}
