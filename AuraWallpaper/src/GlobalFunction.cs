using AuraWallpaper.Helpers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Rect = System.Windows.Rect;

namespace AuraWallpaper
{
    /// <summary>
    /// Writes the engine's log beside WPinfo.ini. A message without arguments is written as is, so
    /// text holding braces (JSON, exceptions) needs no escaping.
    /// </summary>
    public class AppLogger
    {
        private readonly string logPath;
        private readonly object writeLock = new object();

        public AppLogger(string path)
        {
            logPath = path;
        }

        public void Info(string message, params object[] args) { Write("INFO", message, args); }
        public void Warn(string message, params object[] args) { Write("WARN", message, args); }
        public void Error(string message, params object[] args) { Write("ERROR", message, args); }
        public void Debug(string message, params object[] args) { Write("DEBUG", message, args); }

        private void Write(string level, string message, object[] args)
        {
            string text = (args == null || args.Length == 0) ? message : string.Format(message, args);
            try
            {
                lock (writeLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                    File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Helpers shared by the modes, the players, the sockets and the tray.
    /// </summary>
    public static class GlobalFunction
    {
        public static AppLogger Logger = new AppLogger(Program.AppDataDir + @"\AuraWallpaper.log");
        internal static IniFileHelper IniHelper = new IniFileHelper();
        public static RegistryHelper RegHelper = new RegistryHelper();

        // English effect names in EffectType order, as the ini, the web page and ACS carry them.
        private static readonly string[] EffectNames = { "Static", "Breathing", "Strobing", "Color Cycle", "Rainbow", "Aura Sync" };
        // The settings page's idle-time choices (minutes, -1 never) and carousel intervals (seconds), by index.
        private static readonly double[] IdleTimeMinutes = { 1, 5, 10, 15, 30, -1 };
        private static readonly int[] IntervalSeconds = { 60, 300, 600, 1800, 3600 };
        // Width of the screen-layout preview, the width of one ScreenPanel row.
        private const double LayoutWidth = 376;

        #region ---ACS / web page / service---
        public static void ACS_SendRequest(ACSAuraRequest request, bool isOn = false, string data = "")
        {
            Logger.Info("[ACS_SendRequest] {0}, flag: {1}, data: {2}", request, isOn, data);
            ACSSocketClient client = ACSSocketClient.GetInstance();
            switch (request)
            {
                case ACSAuraRequest.Ingroup:
                    client.SendToServer(ACSSocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_INGROUP, isOn ? "1" : "0");
                    break;
                case ACSAuraRequest.Rescan:
                    client.SendToServer(ACSSocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_RESCAN, "Rescan");
                    break;
                case ACSAuraRequest.Data_Status:
                    client.SendToServer(ACSSocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_ACTIVE, data);
                    break;
                case ACSAuraRequest.Data_Name_Effect:
                    client.SendToServer(ACSSocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_NAME_EFFECT, data);
                    break;
                case ACSAuraRequest.ShowNewBadge:
                    client.SendToServer(ACSSocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_SHOW_NEWBADGE, isOn ? "1" : "0");
                    break;
            }
        }

        public static void CheckCurrentSyncStatus(string caller)
        {
            Logger.Info("[CheckCurrentSyncStatus] Request sync status, caller: " + caller);
            ACSSocketClient.GetInstance().SendToServer(ACSSocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_REQUEST_SYNCSTATUS);
        }

        /// <summary>
        /// One message to the settings page: the HEADER byte, the type's byte, the data as text
        /// (a bool as true/false, a number in decimal, JSON as it is) and the TAIL byte.
        /// </summary>
        public static void SendWebViewSyncMsg(WVMSG_TYPE type, object data)
        {
            string text = data is bool flag ? (flag ? "true" : "false") : data.ToString();
            WebViewSocketListener.WVSendMessage((char)WVMSG_TYPE.HEADER + ((char)type).ToString() + text + (char)WVMSG_TYPE.TAIL);
        }

        /// <summary>
        /// Sends a service custom command to the session-0 service.
        /// </summary>
        public static void SendSCCommandToSession0(Session0 command)
        {
            try
            {
                using (ServiceController service = new ServiceController("Aura Wallpaper Service"))
                    service.ExecuteCommand((int)command);
            }
            catch (Exception ex)
            {
                Logger.Error("[SendSCCommandToSession0] {0} fail: {1}", command, ex.Message);
            }
        }

        /// <summary>
        /// Tells the vendor service which display mode the user has chosen, in the same
        /// "Key,Value" form as the name-and-effect report.
        /// </summary>
        public static void CollectUserbehavior(DisplayMode mode)
        {
            ACS_SendRequest(ACSAuraRequest.Data_Name_Effect, false, "Mode," + mode);
        }

        public static void AdminOperation(AdminOperations operation, bool isEnable, string arg)
        {
            switch (operation)
            {
                case AdminOperations.UpdateEnableWallpaperRegistry:
                    RegHelper.UpdateEnableWallpaperRegistry(isEnable);
                    break;
                case AdminOperations.CopyThumbnail:
                    FileOperations.CopyThumbnail(arg);
                    break;
                case AdminOperations.DeleteThumbnail:
                    FileOperations.DeleteThumbnail(arg);
                    break;
            }
        }
        #endregion

        #region ---conversions---
        /// <summary>
        /// EnumToEn: EffectType to its English name. EnToEnum: English name to EffectType, Rainbow
        /// when unknown. i18nToEn: a Properties.Resources effect name to English, other text as is.
        /// </summary>
        public static object Effect_conversion(object effect, ConvertOptions option)
        {
            switch (option)
            {
                case ConvertOptions.EnumToEn:
                    return EffectNames[(int)(EffectType)effect];
                case ConvertOptions.EnToEnum:
                    int index = Array.IndexOf(EffectNames, (string)effect);
                    return index < 0 ? EffectType.Rainbow : (EffectType)index;
                default:
                    int i18nIndex = Array.IndexOf(I18nEffectNames(), (string)effect);
                    return i18nIndex < 0 ? effect : EffectNames[i18nIndex];
            }
        }

        /// <summary>
        /// The page's effect index "0" to "5"; anything else is Rainbow.
        /// </summary>
        public static EffectType EffectIndexToEnum(string index)
        {
            return int.TryParse(index, out int value) && Enum.IsDefined(typeof(EffectType), value) ? (EffectType)value : EffectType.Rainbow;
        }

        public static string TranslateToEnglish(string effect)
        {
            return (string)Effect_conversion(effect, ConvertOptions.i18nToEn);
        }

        public static string TranslateToEnglish(EffectType effect)
        {
            return (string)Effect_conversion(effect, ConvertOptions.EnumToEn);
        }

        /// <summary>
        /// ECmodeType follows the order of the first five effects.
        /// </summary>
        public static string ParseEcType(ECmodeType type)
        {
            return I18nEffectNames()[(int)type];
        }

        // The localised effect names, in EffectType order.
        private static string[] I18nEffectNames()
        {
            return new[] { Properties.Resources.Static, Properties.Resources.Breathing, Properties.Resources.Strobing, Properties.Resources.Color_Cycle, Properties.Resources.Rainbow, Properties.Resources.AURA_SYNC };
        }

        /// <summary>
        /// A config.json ECmode entry (an ECmodeType name) as menu text; other text as is.
        /// </summary>
        public static string strParseEffectFromConfig(string ecMode)
        {
            return Enum.TryParse(ecMode, true, out ECmodeType type) ? ParseEcType(type) : ecMode;
        }

        /// <summary>
        /// Keeps the wallpaper's effect as the EC mode to return to.
        /// </summary>
        public static void ConfirmWallpaperEffect(EffectType effect)
        {
            if (effect != EffectType.AuraSync)
                GlobalVariable.ecModeType = (ECmodeType)effect;
        }

        /// <summary>
        /// Fill = UniformToFill (the default), Fit = Uniform, Stretch = Fill, Center = None.
        /// </summary>
        public static WallpaperScaler StrScaler_En2WPF(string scaler)
        {
            switch (scaler)
            {
                case "Fit":
                    return WallpaperScaler.Uniform;
                case "Stretch":
                    return WallpaperScaler.Fill;
                case "Center":
                    return WallpaperScaler.None;
                default:
                    return WallpaperScaler.UniformToFill;
            }
        }

        public static string StrScaler_WPF2En(WallpaperScaler scaler)
        {
            switch (scaler)
            {
                case WallpaperScaler.Uniform:
                    return "Fit";
                case WallpaperScaler.Fill:
                    return "Stretch";
                case WallpaperScaler.None:
                    return "Center";
                default:
                    return "Fill";
            }
        }

        public static string StrScaler_WPF2i18n(WallpaperScaler scaler)
        {
            switch (scaler)
            {
                case WallpaperScaler.Uniform:
                    return Properties.Resources.Scaler_Fit;
                case WallpaperScaler.Fill:
                    return Properties.Resources.Scaler_Stretch;
                case WallpaperScaler.None:
                    return Properties.Resources.Scaler_Center;
                default:
                    return Properties.Resources.Scaler_Fill;
            }
        }

        public static WallpaperScaler Scaler_i18n2WPF(string scaler)
        {
            if (scaler == Properties.Resources.Scaler_Fit)
                return WallpaperScaler.Uniform;
            if (scaler == Properties.Resources.Scaler_Stretch)
                return WallpaperScaler.Fill;
            if (scaler == Properties.Resources.Scaler_Center)
                return WallpaperScaler.None;
            return WallpaperScaler.UniformToFill;
        }

        /// <summary>
        /// Milliseconds (-1 never) to the page's idle-time index; an unlisted time gives 0.
        /// </summary>
        public static int IdleTimeToWVindex(double idleTime)
        {
            return Math.Max(0, Array.IndexOf(IdleTimeMinutes, idleTime == -1 ? -1 : idleTime / 60000));
        }

        public static int IntervalIndexToSeconds(int intervalIndex)
        {
            return IntervalSeconds[Math.Min(Math.Max(intervalIndex, 0), IntervalSeconds.Length - 1)];
        }

        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }
        #endregion

        #region ---modes---
        public static void SetCurrentMode(DisplayMode mode)
        {
            IniHelper.SavePreDisplayMode(GlobalVariable.CurrentDisplayMode);
            GlobalVariable.CurrentDisplayMode = mode;
            IniHelper.SaveDisplayMode(mode);
        }

        /// <summary>
        /// Leaving Carousel: its round timer stops, the pause time is kept so the next carousel
        /// start waits only the rest of the interval, and the carousel flag is cleared.
        /// </summary>
        public static void CheckPremodeIsCarousel(bool isIngroupFromAC)
        {
            if (IniHelper.LoadPreDisplayMode() != DisplayMode.Carousel)
                return;
            Logger.Info("[CheckPremodeIsCarousel] Leave Carousel.");
            CarouselMode.CarTimer.Change(Timeout.Infinite, Timeout.Infinite);
            SetCarPauseTime(false);
            if (!isIngroupFromAC)
                RegHelper.SetCarouselFlagRegistry(false);
        }

        public static void CurrentModeApplyWallpaper(SetupWallpaperBehavior behavior)
        {
            switch (GlobalVariable.CurrentDisplayMode)
            {
                case DisplayMode.Single:
                    SingleMode.ApplyWallpaper(behavior);
                    break;
                case DisplayMode.MultiScreen:
                    MultiScreenMode.ApplyWallpaper(behavior);
                    break;
                case DisplayMode.Carousel:
                    CarouselMode.ApplyWallpaper();
                    break;
            }
        }

        /// <summary>
        /// Rescans the library and reloads the three modes from it; CurrentScreens must be set.
        /// </summary>
        public static void InitWallpaperItems()
        {
            Program.WallpaperVM = new WallpaperViewModel();
            SingleMode.InitSingleMode();
            MultiScreenMode.InitMultiScreen();
            CarouselMode.InitCarousel();
        }

        public static void SetCarStartTime(DateTime startTime)
        {
            IniHelper.SaveCarStartTime(startTime);
        }

        public static void SetCarPauseTime(bool saveToZero)
        {
            IniHelper.SaveCarPauseTime(saveToZero);
        }

        /// <summary>
        /// Shows the current wallpaper's aura_bg.png as the Windows wallpaper. The user's own
        /// wallpaper is backed up to the ini first, unless the Windows wallpaper is already one of
        /// ours.
        /// </summary>
        public static void SetAWP_to_MSWP(DisplayMode mode)
        {
            try
            {
                WallpaperModel item;
                if (mode == DisplayMode.Single)
                    item = SingleMode.CurrentWallpaper;
                else if (mode == DisplayMode.MultiScreen)
                    item = GlobalVariable.CurrentScreens.FirstOrDefault(screen => screen.Apply)?.WallpaperItem;
                else
                    item = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title == CarouselMode.PlayList[GlobalVariable.CurrentScreens[0].CarIndex % CarouselMode.PlayList.Count].WallpaperName);
                if (item == null)
                    return;
                string auraBG = Directory.EnumerateFiles(item.AWPInfoFolderPath, "*.*", SearchOption.AllDirectories).FirstOrDefault(s => s.EndsWith("aura_bg.png"));
                if (auraBG == null)
                    return;

                using (RegistryKey desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                using (RegistryKey wallpapers = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers"))
                {
                    string msWallpaper = desktop?.GetValue("WallPaper", "") as string ?? "";
                    if (!msWallpaper.EndsWith("aura_bg.png"))
                    {
                        IniHelper.SaveMSWallpaperInfo(new string[] {
                            msWallpaper,
                            desktop?.GetValue("TileWallpaper", "0").ToString(),
                            desktop?.GetValue("WallpaperStyle", "10").ToString(),
                            wallpapers?.GetValue("BackgroundType", "0").ToString() });
                        IniHelper.SaveMSSlideShowPath(new IniManager(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Themes\slideshow.ini").ReadIniFile("Slideshow", "ImagesRootPath", ""));
                    }
                }
                WinAPI.SystemParametersInfo(WinAPI.SPI_SETDESKWALLPAPER, 0, auraBG, WinAPI.SPIF_UPDATEINIFILE | WinAPI.SPIF_SENDWININICHANGE);
                Logger.Info("[SetAWP_to_MSWP] Windows wallpaper -> " + auraBG);
            }
            catch (Exception ex)
            {
                Logger.Error("[SetAWP_to_MSWP] Fail Ex: {0}", ex.ToString());
            }
        }
        #endregion

        #region ---files and layout---
        /// <summary>
        /// The package family name of the vendor app, taken from the user-content path the vendor
        /// service reported (ini CPpath), else from the installed package that holds user content.
        /// </summary>
        public static string GetCurrentACPFN()
        {
            string cpPath = IniHelper.IniManager.ReadIniFile("Settings", "CPpath", "");
            int start = cpPath.IndexOf(@"\Packages\");
            if (start >= 0)
                return cpPath.Substring(start + 10).Split('\\')[0];
            string packages = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages";
            string package = Directory.Exists(packages) ? Directory.EnumerateDirectories(packages).FirstOrDefault(dir => Directory.Exists(dir + @"\LocalState\UserContent")) : null;
            return package == null ? "" : Path.GetFileName(package);
        }

        /// <summary>
        /// A file of the settings page's data folder.
        /// </summary>
        public static string CreateACProfilePath(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\" + GetCurrentACPFN() + @"\LocalState\AuraWallpaperData", fileName);
        }

        public static void Mkdir(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Copies the installed previews (AWContentSetup puts them beside the Wallpaper folder) into
        /// the settings page's data folder.
        /// </summary>
        public static void CopyPreviewToHtml()
        {
            string previewDir = Path.GetPathRoot(Environment.SystemDirectory) + @"Program Files\BRIVERIA\Aura Wallpaper Service\Preview";
            try
            {
                foreach (string file in Directory.EnumerateFiles(previewDir))
                    File.Copy(file, CreateACProfilePath(Path.GetFileName(file)), true);
            }
            catch (Exception ex)
            {
                Logger.Error("[CopyPreviewToHtml] Fail Ex: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The screens' layout moved to the origin and scaled to the preview width: the total
        /// width and height, and one rectangle per screen in the screens' order.
        /// </summary>
        public static (double width, double height, List<Rect> positions) DrawScreenLayout(IEnumerable<AWPScreen> screens)
        {
            List<AWPScreen> list = screens.ToList();
            int left = list.Min(s => s.Bounds.Left);
            int top = list.Min(s => s.Bounds.Top);
            double scale = LayoutWidth / (list.Max(s => s.Bounds.Right) - left);
            List<Rect> positions = list.Select(s => new Rect((s.Bounds.Left - left) * scale, (s.Bounds.Top - top) * scale, s.Bounds.Width * scale, s.Bounds.Height * scale)).ToList();
            return (LayoutWidth, (list.Max(s => s.Bounds.Bottom) - top) * scale, positions);
        }

        /// <summary>
        /// One bitmap per SubImageInfo entry, null where its file is missing.
        /// </summary>
        public static Bitmap[] ConfigSubImages(string wallpaperPath, ConfigJsonModel config)
        {
            return config.SubImageInfo.Select(info => LoadSubImage(wallpaperPath, info.SubFileName)).ToArray();
        }

        /// <summary>
        /// One bitmap per Group entry, null where its file is missing.
        /// </summary>
        public static Bitmap[] ConfigSubGroupImages(string wallpaperPath, SubImageInfoModel subImageInfo)
        {
            return subImageInfo.Group.Select(group => LoadSubImage(wallpaperPath, group.SubFileName)).ToArray();
        }

        private static Bitmap LoadSubImage(string wallpaperPath, string fileName)
        {
            string path = Path.Combine(wallpaperPath, fileName ?? "");
            return File.Exists(path) ? new Bitmap(path) : null;
        }

        /// <summary>
        /// The built-in wallpapers, whose lit areas form one 16-area bar.
        /// </summary>
        public static bool IsTypical16AreasWallPaper(string wallpaperName)
        {
            return wallpaperName == "Underground Hideout" || wallpaperName == "ROG City Lights" || wallpaperName == "TUF GAMING";
        }

        /// <summary>
        /// Projects target onto the line through center with the given slope.
        /// </summary>
        public static void GetProjectivePoint(System.Windows.Point center, double slope, System.Windows.Point target, ref System.Windows.Point projected)
        {
            double t = ((target.X - center.X) + (target.Y - center.Y) * slope) / (1 + slope * slope);
            projected = new System.Windows.Point(center.X + t, center.Y + t * slope);
        }
        #endregion
    }
}
