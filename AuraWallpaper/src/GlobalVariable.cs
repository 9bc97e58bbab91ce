using AuraWallpaper.Helpers;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace AuraWallpaper
{
    /// <summary>
    /// State shared by the modes, the players, the sockets and the tray.
    /// </summary>
    public static class GlobalVariable
    {
        private static List<ScreenModel> _currentScreens = new List<ScreenModel>();
        /// <summary>
        /// Setting the screens also gives each one its LED device, keyed "DISPLAY n" as the LED
        /// socket and SoftwareMode look it up.
        /// </summary>
        public static List<ScreenModel> CurrentScreens
        {
            get { return _currentScreens; }
            set
            {
                _currentScreens = value;
                DevDict = new Dictionary<string, AuraDevice>();
                foreach (ScreenModel screen in value)
                    DevDict["DISPLAY " + screen.DeviceNumber] = new AuraDevice("DISPLAY " + screen.DeviceNumber, screen.FriendlyName);
            }
        }

        public static Dictionary<string, AuraDevice> DevDict = new Dictionary<string, AuraDevice>();
        public static DisplayMode CurrentDisplayMode = DisplayMode.Single;
        public static AuraSyncStatus SyncStatus = AuraSyncStatus.Fail;
        public static string SyncPageStatus = "";

        private static double _defaultIdletime = 60000;
        /// <summary>
        /// Milliseconds, -1 for never. A new value is saved and idle detection restarts with it;
        /// with -1 no detector runs.
        /// </summary>
        public static double DefaultIdletime
        {
            get { return _defaultIdletime; }
            set
            {
                _defaultIdletime = value;
                GlobalFunction.IniHelper.SaveIdletime(value);
                Systray.IdleDectionRestart();
            }
        }

        /// <summary>
        /// The one detector, shared with the tray's on/off handler.
        /// </summary>
        public static IdleDetection IdleDetector
        {
            get { return SystrayViewModel.IdleDetector; }
            set { SystrayViewModel.IdleDetector = value; }
        }

        //燈效顏色
        public static Color[] ROGColors = { Color.FromRgb(255, 0, 0), Color.FromRgb(255, 0, 80) };
        public static Color[] TUFColors = { Color.FromRgb(255, 160, 0), Color.FromRgb(255, 80, 0) };
        public static Color[] ColorCycleColors = { Colors.Red, Colors.Yellow, Colors.Lime, Colors.Cyan, Colors.Blue, Colors.Magenta, Colors.Red };
        public static List<Color> RainbowColorsList = new List<Color>();
        public static int AnimationFPS = 30;

        public static bool isSetCustom = false;

        /// <summary>
        /// The content-folder snapshot and its change time are the ones the tray's content watch
        /// compares against, so the library scan and the watch share one snapshot.
        /// </summary>
        public static List<string> ACContentDirs
        {
            get { return SystrayViewModel.ACContentDirs; }
            set { SystrayViewModel.ACContentDirs = value; }
        }
        public static int ACContentDirCount
        {
            get { return SystrayViewModel.ACContentDirCount; }
            set { SystrayViewModel.ACContentDirCount = value; }
        }
        public static DateTime ContentChangeTime
        {
            get { return SystrayViewModel.ContentChangeTime; }
            set { SystrayViewModel.ContentChangeTime = value; }
        }

        public static bool IsNeedUpdateAWCNow = false;
        public static bool IsExistCrucialService = false;
        /// <summary>
        /// 1 while the settings page is connected.
        /// </summary>
        public static int IsACUWPExist
        {
            get { return WebViewSocketListener.HTMLConn != null && WebViewSocketListener.HTMLConn.Connected ? 1 : 0; }
        }

        public static string WallpaperPath;
        public static ConfigJsonModel Config;
        public static ECmodeType ecModeType = ECmodeType.Rainbow;
    }
}
