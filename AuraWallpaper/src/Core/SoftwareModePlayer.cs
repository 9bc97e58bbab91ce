/*
 * Presents a SoftwareMode window as an IWallpaper. Unlike the EC players, it addresses the screen
 * by DeviceNumber and has no carousel constructor. Show displays the window, records its handle
 * and raises WindowInitialized. Close is always deferred to the UI dispatcher and drops the window
 * reference once it runs.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using static AuraWallpaper.Core.WindowOperations;

namespace AuraWallpaper.Core
{
    public class SoftwareModePlayer : IWallpaper
    {
        private nint HWND { get; set; }
        private SoftwareMode Player { get; set; }
        private WallpaperModel WallpaperItem { get; set; }
        private ScreenModel Display { get; set; }

        public event EventHandler<WindowInitializedArgs> WindowInitialized;

        public SoftwareModePlayer(ScreenModel display)
        {
            this.WallpaperItem = display.WallpaperItem;
            this.Display = display;
            // The scaler and wallpaper item come from the screen model. The final false is passed
            // unchanged by both constructors.
            this.Player = new SoftwareMode(display.Scaler, this.Display.DeviceNumber, display.WallpaperItem, false);
        }

        public SoftwareModePlayer(ScreenModel display, WallpaperModel WallpaperItem)
        {
            this.WallpaperItem = WallpaperItem;
            this.Display = display;
            this.Player = new SoftwareMode(WallpaperItem.Scaler, this.Display.DeviceNumber, WallpaperItem, false);
        }
        public void Close()
        {
            // Every close is queued at Background priority, whatever the display mode, so it
            // completes after higher-priority dispatcher work.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
            {
                Player.Close();
                // Clearing Player after closing turns any later Show into a no-op, because Show
                // checks for null first.
                Player = null;
            }));
        }

        public nint GetHWND()
        {
            return HWND;
        }

        public bool GetIsInitialize()
        {
            return true;
        }

        public string GetAuraWallpaperPropertyCopyPath()
        {
            return null;
        }

        public System.Diagnostics.Process GetProcess()
        {
            return null;
        }

        public ScreenModel GetScreen()
        {
            return Display;
        }

        public WallpaperModel GetWallpaperItem()
        {
            return WallpaperItem;
        }

        public WallpaperType GetWallpaperType()
        {
            return WallpaperItem.ConfigJson.FileType;
        }

        public void Resume()
        {
            
        }

        public void Pause()
        {
            // Pausing stops the window through the same call that Stop uses.
            Player.Stop();
        }

        public void Play()
        {
            Player.Play();
        }

        public void SetHWND(nint hwnd)
        {
            HWND = hwnd;
        }

        public void SetScreen(ScreenModel display)
        {
            Display = display;
        }

        public void Show()
        {
            if (Player != null)
            {
                Player.Show();
                // Read after Show, since WindowInteropHelper gives a zero handle until the native
                // window exists.
                HWND = new WindowInteropHelper(Player).Handle;
                WindowInitialized?.Invoke(this, new WindowInitializedArgs { Success = true, Error = null });
            }
        }

        public void Hide()
        {
            Player.Hide();
        }

        public void Stop()
        {
            Player.Stop();
        }

        public void Terminate()
        {
            Close();
        }
    }
}
