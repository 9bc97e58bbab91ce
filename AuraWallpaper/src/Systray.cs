using AuraWallpaper.Helpers;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace AuraWallpaper
{
    /// <summary>
    /// The tray icon and its menu: one item per wallpaper (applied in Single mode) up to the first
    /// separator, then the display modes, Aura Sync, the on/off switch and the vendor app.
    /// </summary>
    public static class Systray
    {
        public static NotifyIcon NotifyIcon;
        public static ToolStripMenuItem ModeMenu;
        public static ToolStripMenuItem AuraSyncBtn;
        public static ToolStripMenuItem DisableServiceBtn;
        public static ToolStripMenuItem OpenAc;
        public static int TsmiWidth;
        public static int TsmiEffectWidth;
        private static int TsmiHeight;
        private static Size ImageSize;
        /// <summary>
        /// Checks the lighting service while the wallpapers are on; Operations.Turn_ONorOFF starts
        /// and stops it.
        /// </summary>
        public static System.Windows.Forms.Timer WatchHandleTimer;
        /// <summary>
        /// While true, idle detection is not started.
        /// </summary>
        public static bool UserPowerStatus;

        /// <summary>
        /// The vendor's lighting service: without it the Aura Sync wallpapers get no colours.
        /// </summary>
        private const string CrucialServiceName = "ArmouryCrateService";
        /// <summary>
        /// Set when the watch made the modes fall back, so only that is undone when the service
        /// returns.
        /// </summary>
        private static bool ServiceLost = false;
        private static ToolStripSeparator WallpaperSeparator;
        /// <summary>
        /// The library the wallpaper items were built from; a rescan elsewhere replaces it.
        /// </summary>
        private static WallpaperViewModel MenuLibrary;

        public static void Init()
        {
            // Sized like MyRenderer, which takes 120 DPI as 1.0.
            float scaling;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                scaling = g.DpiX / 120;
            TsmiWidth = Convert.ToInt32(300 * scaling);
            TsmiEffectWidth = Convert.ToInt32(200 * scaling);
            TsmiHeight = Convert.ToInt32(40 * scaling);
            ImageSize = new Size(Convert.ToInt32(32 * scaling), Convert.ToInt32(32 * scaling));

            ContextMenuStrip menu = new ContextMenuStrip
            {
                Renderer = new MyRenderer(),
                BackColor = Color.Black,
                Font = new Font("Segoe UI", 14 * scaling, FontStyle.Bold, GraphicsUnit.Pixel),
                ImageScalingSize = ImageSize
            };
            menu.Opening += Menu_Opening;

            // The mode items are in DisplayMode order, so an item's index is its mode, as SETMODE
            // from the settings page expects.
            ModeMenu = SettingToolStripMenuItem("Display mode", TsmiWidth, "", "");
            ModeMenu.DropDown.Renderer = menu.Renderer;
            ModeMenu.DropDown.BackColor = Color.Black;
            foreach (DisplayMode mode in Enum.GetValues(typeof(DisplayMode)))
            {
                ToolStripMenuItem modeItem = SettingToolStripMenuItem(mode.ToString(), TsmiEffectWidth, "", "");
                modeItem.Click += Mode_Click;
                ModeMenu.DropDownItems.Add(modeItem);
            }
            AuraSyncBtn = SettingToolStripMenuItem(Properties.Resources.AURA_SYNC, TsmiWidth, "", "");
            AuraSyncBtn.Click += AuraSyncBtn_Click;
            DisableServiceBtn = SettingToolStripMenuItem("Disable", TsmiWidth, "", "");
            DisableServiceBtn.Click += DisableServiceBtn_Click;
            OpenAc = SettingToolStripMenuItem("Open settings", TsmiWidth, "", "");
            OpenAc.Click += OpenAc_Click;
            WallpaperSeparator = new ToolStripSeparator();
            menu.Items.AddRange(new ToolStripItem[] { WallpaperSeparator, ModeMenu, AuraSyncBtn, DisableServiceBtn, OpenAc });

            NotifyIcon = new NotifyIcon
            {
                Icon = Properties.Resources.AppIcon,
                Text = System.Windows.Forms.Application.ProductName,
                ContextMenuStrip = menu,
                Visible = true
            };
            SetWallpaperItems();

            WatchHandleTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            WatchHandleTimer.Tick += WatchHandleTimer_Tick;
        }

        /// <summary>
        /// The image is the first file below folderPath whose name ends with imageName, found as the
        /// library scan finds aura_bg.png. An empty or missing folder gives an item without image.
        /// </summary>
        public static ToolStripMenuItem SettingToolStripMenuItem(string text, int width, string folderPath, string imageName)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text) { AutoSize = false, Size = new Size(width, TsmiHeight) };
            string imagePath = Directory.Exists(folderPath) ? Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories).FirstOrDefault(s => s.EndsWith(imageName)) : null;
            if (imagePath != null)
            {
                // Read from memory so the wallpaper's file stays unlocked.
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(imagePath)))
                using (Image image = Image.FromStream(stream))
                    item.Image = new Bitmap(image, ImageSize);
            }
            return item;
        }

        /// <summary>
        /// Replaces the wallpaper items, the menu's first items, with one per library item.
        /// </summary>
        private static void SetWallpaperItems()
        {
            ToolStripItemCollection items = NotifyIcon.ContextMenuStrip.Items;
            while (items[0] != WallpaperSeparator)
                items.RemoveAt(0);
            for (int i = 0; i < Program.WallpaperVM.WallpaperItems.Count; i++)
            {
                WallpaperModel wallpaper = Program.WallpaperVM.WallpaperItems[i];
                ToolStripMenuItem item = SettingToolStripMenuItem(wallpaper.Title, TsmiWidth, wallpaper.AWPInfoFolderPath, "aura_bg.png");
                item.Click += Wp_Click;
                items.Insert(i, item);
            }
            MenuLibrary = Program.WallpaperVM;
        }

        public static void RescanWallpaperItems()
        {
            GlobalFunction.InitWallpaperItems();
            SetWallpaperItems();
        }

        /// <summary>
        /// Check marks and enabled states follow the current state each time the menu opens; while
        /// off, only the switch and the vendor app are enabled, as Turn_ONorOFF leaves them.
        /// </summary>
        private static void Menu_Opening(object sender, CancelEventArgs e)
        {
            if (MenuLibrary != Program.WallpaperVM)
                SetWallpaperItems();

            bool single = GlobalVariable.CurrentDisplayMode == DisplayMode.Single;
            ToolStripItemCollection items = NotifyIcon.ContextMenuStrip.Items;
            foreach (ToolStripItem item in items)
                item.Enabled = Program.ServiceStatus || item == DisableServiceBtn || item == OpenAc;
            for (int i = 0; i < items.IndexOf(WallpaperSeparator); i++)
                ((ToolStripMenuItem)items[i]).Checked = single && items[i].Text == SingleMode.CurrentWallpaper?.Title;
            foreach (ToolStripMenuItem modeItem in ModeMenu.DropDownItems)
                modeItem.Checked = ModeMenu.DropDownItems.IndexOf(modeItem) == (int)GlobalVariable.CurrentDisplayMode;
            AuraSyncBtn.Checked = single && SingleMode.CurrentWallpaper?.Effect == EffectType.AuraSync;
            AuraSyncBtn.Enabled = Program.ServiceStatus && GlobalVariable.IsExistCrucialService;
            DisableServiceBtn.Checked = !Program.ServiceStatus;
        }

        public static void Wp_Click(object sender, EventArgs e)
        {
            WallpaperModel wallpaper = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(((ToolStripMenuItem)sender).Text));
            if (wallpaper != null)
                SingleMode.WV_Single_Apply(wallpaper.Title, wallpaper.Effect, wallpaper.Scaler);
        }

        /// <summary>
        /// Applies the mode through the settings page's SETMODE. The slideshow has no Aura Sync,
        /// so leaving Aura Sync for it is confirmed first.
        /// </summary>
        private static void Mode_Click(object sender, EventArgs e)
        {
            DisplayMode mode = (DisplayMode)ModeMenu.DropDownItems.IndexOf((ToolStripItem)sender);
            if (mode == DisplayMode.Carousel && IsAuraSyncOn())
            {
                new AuraSyncDialog().ShowDialog();
                if (!GlobalVariable.isSetCustom)
                    return;
            }
            WebviewRequest.BehaviorIdentify(new[] { "This", WVMSG_TYPE.SETMODE.ToString(), ((int)mode).ToString() });
        }

        /// <summary>
        /// The same test the modes use to start Aura Sync: the single wallpaper's effect, or the
        /// first screen's in MultiScreen.
        /// </summary>
        private static bool IsAuraSyncOn()
        {
            switch (GlobalVariable.CurrentDisplayMode)
            {
                case DisplayMode.Single:
                    return SingleMode.CurrentWallpaper.Effect == EffectType.AuraSync;
                case DisplayMode.MultiScreen:
                    return GlobalVariable.CurrentScreens[0].Effect == EffectType.AuraSync;
                default:
                    return false;
            }
        }

        public static void Effect_Click(object sender, EventArgs e)
        {
            StartECmode(((ToolStripMenuItem)sender).Text);
        }

        /// <summary>
        /// A second click while Aura Sync is on goes back to the previous effect.
        /// </summary>
        public static void AuraSyncBtn_Click(object sender, EventArgs e)
        {
            if (AuraSyncBtn.Checked)
                StartECmode(SingleMode.CurrentWallpaper.PreEffect);
            else
                StartAuraSyncMode();
        }

        public static void StartAuraSyncMode()
        {
            StartECmode(EffectType.AuraSync);
        }

        /// <summary>
        /// effect is an effect name, as shown in the menu or in English.
        /// </summary>
        public static void StartECmode(string effect)
        {
            StartECmode((EffectType)GlobalFunction.Effect_conversion(GlobalFunction.Effect_conversion(effect, ConvertOptions.i18nToEn), ConvertOptions.EnToEnum));
        }

        /// <summary>
        /// The current single wallpaper gets the effect and is applied in Single mode.
        /// </summary>
        public static void StartECmode(EffectType effect)
        {
            SingleMode.WV_Single_Apply(SingleMode.CurrentWallpaper.Title, effect, SingleMode.CurrentWallpaper.Scaler);
        }

        /// <summary>
        /// The LED stream from the lighting service is wanted only in Aura Sync.
        /// </summary>
        public static void SetModeFlag(ModeFlag flag)
        {
            GlobalFunction.RegHelper.UpdateRegistrySocketFlag(flag == ModeFlag.AuraSync);
        }

        /// <summary>
        /// Turn_ONorOFF brings back only the older tray's wallpaper, so the current mode is applied
        /// again after it has switched on.
        /// </summary>
        private static void DisableServiceBtn_Click(object sender, EventArgs e)
        {
            if (Program.ServiceStatus)
            {
                Operations.Turn_ONorOFF("0");
            }
            else
            {
                Operations.Turn_ONorOFF("1");
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    GlobalFunction.CurrentModeApplyWallpaper(SetupWallpaperBehavior.Normal);
                }));
            }
        }

        private static void OpenAc_Click(object sender, EventArgs e)
        {
            GlobalFunction.Logger.Info("[Systray] Open the vendor app.");
            ACSSocketClient.GetInstance().SendToServer(ACSSocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_LAUNCHAC);
        }

        /// <summary>
        /// A new detector replaces the old one; it starts only while on, with an idle time other
        /// than -1 (never) and UserPowerStatus false.
        /// </summary>
        public static void IdleDectionRestart()
        {
            GlobalVariable.IdleDetector.IdleDectionStop();
            GlobalVariable.IdleDetector = new IdleDetection();
            if (Program.ServiceStatus && GlobalVariable.DefaultIdletime != -1 && !UserPowerStatus)
            {
                GlobalFunction.Logger.Info("[Systray][Init] Startup -> IdleDectionBegin.");
                GlobalVariable.IdleDetector.IdleDectionBegin();
            }
        }

        /// <summary>
        /// On loss of the lighting service the current mode's Aura Sync wallpapers fall back to their
        /// previous effect; on its return they get Aura Sync back. The slideshow has no Aura Sync.
        /// </summary>
        private static void WatchHandleTimer_Tick(object sender, EventArgs e)
        {
            GlobalVariable.IsExistCrucialService = IsServiceRunning(CrucialServiceName);
            if (!GlobalVariable.IsExistCrucialService && !ServiceLost)
            {
                GlobalFunction.Logger.Warn("[Systray][WatchHandle] {0} is gone.", CrucialServiceName);
                ServiceLost = true;
                if (GlobalVariable.CurrentDisplayMode == DisplayMode.Single)
                    SingleMode.ErrorHandle();
                else if (GlobalVariable.CurrentDisplayMode == DisplayMode.MultiScreen)
                    MultiScreenMode.ErrorHandle();
            }
            else if (GlobalVariable.IsExistCrucialService && ServiceLost)
            {
                GlobalFunction.Logger.Info("[Systray][WatchHandle] {0} is back.", CrucialServiceName);
                ServiceLost = false;
                if (GlobalVariable.CurrentDisplayMode == DisplayMode.Single)
                    SingleMode.ErrorEliminate();
                else if (GlobalVariable.CurrentDisplayMode == DisplayMode.MultiScreen)
                    MultiScreenMode.ErrorEliminate();
            }
        }

        /// <summary>
        /// A service that is not installed counts as not running.
        /// </summary>
        private static bool IsServiceRunning(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
