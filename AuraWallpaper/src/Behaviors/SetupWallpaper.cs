using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace AuraWallpaper.Behaviors
{
    /// <summary>
    /// The wallpaper engine: one player per screen, its window parented into the desktop layer
    /// behind the icons. Callers are on the UI thread.
    /// </summary>
    public static class SetupWallpaper
    {
        /// <summary>
        /// The live players, at most one per screen (DeviceName).
        /// </summary>
        public static List<IWallpaper> Wallpapers = new List<IWallpaper>();

        /// <summary>
        /// Single plays item with its own effect and scaler, MultiScreen plays the screen's
        /// WallpaperItem, Effect and Scaler, Carousel plays item with its CarEffect and the
        /// carousel scaler.
        /// </summary>
        public static void SetWallpaper(DisplayMode mode, ScreenModel screen, WallpaperModel item = null)
        {
            IWallpaper wallpaper = CreatePlayer(mode, screen, item);
            TerminateWallpaper(screen);
            wallpaper.Show();
            nint hwnd = wallpaper.GetHWND();
            if (!WindowOperations.SetParentWorkerW(hwnd))
            {
                GlobalFunction.Logger.Error("[SetupWallpaper][SetWallpaper] {0} could not be placed on the desktop.", screen.DeviceName);
                wallpaper.Close();
                return;
            }
            Wallpapers.Add(wallpaper);

            // The windows' Loaded handlers scale their content for the size they were shown at,
            // so the screen's bounds are given once those handlers have run.
            System.Drawing.Rectangle bounds = screen.Bounds;
            if (HwndSource.FromHwnd(hwnd)?.RootVisual is Window window && !window.IsLoaded)
                window.Loaded += (sender, e) => WindowOperations.SetWallpaperBounds(hwnd, bounds);
            else
                WindowOperations.SetWallpaperBounds(hwnd, bounds);
            GlobalFunction.Logger.Info("[SetupWallpaper][SetWallpaper] {0} mode: {1} on {2}.", mode, wallpaper.GetWallpaperItem()?.Title, screen.DeviceName);
        }

        /// <summary>
        /// The tray's form: item on the screen of CurrentScreens with the same device name.
        /// </summary>
        public static void SetWallpaper(WallpaperModel item, AWPScreen screen)
        {
            ScreenModel target = GlobalVariable.CurrentScreens.FirstOrDefault(x => x.DeviceName == screen.DeviceName);
            if (target == null)
            {
                GlobalFunction.Logger.Warn("[SetupWallpaper][SetWallpaper] Screen {0} not found.", screen.DeviceName);
                return;
            }
            SetWallpaper(DisplayMode.Single, target, item);
        }

        private static IWallpaper CreatePlayer(DisplayMode mode, ScreenModel screen, WallpaperModel item)
        {
            switch (mode)
            {
                case DisplayMode.Carousel:
                    // No SoftwareModePlayer takes the carousel settings, and the carousel leaves
                    // the lighting sync group, so a sync item plays the carousel's default Rainbow.
                    if (item.CarEffect == EffectType.Rainbow || item.CarEffect == EffectType.AuraSync)
                        return new ECRainbowModePlayer(screen, item, GlobalFunction.StrScaler_En2WPF(CarouselMode.CarSetting.Scaler));
                    return new ECmodePlayer(screen, item, item.CarEffect);
                case DisplayMode.MultiScreen:
                    if (screen.Effect == EffectType.AuraSync)
                        return new SoftwareModePlayer(screen);
                    if (screen.Effect == EffectType.Rainbow)
                        return new ECRainbowModePlayer(screen);
                    return new ECmodePlayer(screen);
                default:
                    if (item.Effect == EffectType.AuraSync)
                        return new SoftwareModePlayer(screen, item);
                    if (item.Effect == EffectType.Rainbow)
                        return new ECRainbowModePlayer(screen, item);
                    return new ECmodePlayer(screen, item);
            }
        }

        public static void TerminateWallpaper(AWPScreen screen)
        {
            List<IWallpaper> closing = Wallpapers.FindAll(x => x.GetScreen().DeviceName == screen.DeviceName);
            foreach (IWallpaper wallpaper in closing)
            {
                wallpaper.Close();
                Wallpapers.Remove(wallpaper);
            }
            if (closing.Count > 0)
                GlobalFunction.Logger.Info("[SetupWallpaper][TerminateWallpaper] {0} closed.", screen.DeviceName);
        }

        public static void TerminateAllWallpapers()
        {
            Wallpapers.ForEach(x => x.Close());
            Wallpapers.Clear();
            GlobalFunction.Logger.Info("[SetupWallpaper][TerminateAllWallpapers] All wallpapers closed.");
        }

        /// <summary>
        /// Sets the Windows wallpaper again, so the desktop layer repaints it where a wallpaper
        /// window was.
        /// </summary>
        public static void RefreshDesktop()
        {
            StringBuilder path = new StringBuilder(260);
            if (WinAPI.SystemParametersInfo(WinAPI.SPI_GETDESKWALLPAPER, (uint)path.Capacity, path, 0))
                WinAPI.SystemParametersInfo(WinAPI.SPI_SETDESKWALLPAPER, 0, path.ToString(), WinAPI.SPIF_UPDATEINIFILE);
            else
                GlobalFunction.Logger.Warn("[SetupWallpaper][RefreshDesktop] Reading the desktop wallpaper failed.");
        }

        /// <summary>
        /// Closes every wallpaper window before the application shuts down.
        /// </summary>
        public static void ShutDown()
        {
            GlobalFunction.Logger.Info("[SetupWallpaper][ShutDown] ShutDown.");
            TerminateAllWallpapers();
        }
    }
}
