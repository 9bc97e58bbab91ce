/*
 * Wraps an ECRainbowMode window as an IWallpaper, so the rest of the program can drive it like any
 * other wallpaper. Each constructor builds the window immediately and takes its scaler from the
 * screen, from the wallpaper item, or from a carousel-supplied value. Show displays the window,
 * records its native handle and raises WindowInitialized. Play, Pause, Stop and Hide forward to
 * the window. Close and Terminate shut it down at once in carousel mode, or later through the
 * application dispatcher otherwise.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using static AuraWallpaper.Core.WindowOperations;

namespace AuraWallpaper.Core
{
    public class ECRainbowModePlayer : IWallpaper
    {
        private nint HWND { get; set; }
        private ECRainbowMode Player { get; set; }
        private WallpaperModel WallpaperItem { get; set; }
        private ScreenModel Display { get; set; }

        public event EventHandler<WindowInitializedArgs> WindowInitialized;

        /// <summary>
        /// Both the wallpaper item and the scaler come from the screen model itself.
        /// </summary>
        public ECRainbowModePlayer(ScreenModel display)
        {
            this.WallpaperItem = display.WallpaperItem;
            this.Display = display;
            this.Player = new ECRainbowMode(display.Scaler, this.Display.DeviceName, display.WallpaperItem);
        }

        public ECRainbowModePlayer(ScreenModel display, WallpaperModel WallpaperItem)
        {
            this.WallpaperItem = WallpaperItem;
            this.Display = display;
            this.Player = new ECRainbowMode(WallpaperItem.Scaler, this.Display.DeviceName, WallpaperItem);
        }

        /// <summary>
        /// Used when a carousel scaler overrides the scaler saved with the wallpaper item.
        /// </summary>
        public ECRainbowModePlayer(ScreenModel display, WallpaperModel WallpaperItem, WallpaperScaler CarScaler)
        {
            this.WallpaperItem = WallpaperItem;
            this.Display = display;
            this.Player = new ECRainbowMode(CarScaler, this.Display.DeviceName, WallpaperItem);
        }

        public void Close()
        {
            // In carousel mode the window is closed synchronously, so the caller must already be
            // on the window's UI thread. In any other mode the close is queued at Background
            // priority and runs after the dispatcher's higher-priority pending work.
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel)
            {
                Player.Close();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
                {
                    Player.Close();
                }));
            }
        }

        public nint GetHWND()
        {
            return HWND;
        }

        public string GetAuraWallpaperPropertyCopyPath()
        {
            return null;
        }


        public System.Diagnostics.Process GetProcess()
        {
            return null;
        }

        public bool GetIsInitialize()
        {
            return true;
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
            // Pause keeps no separate state: it stops the window exactly as Stop does.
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
            // Only the stored screen changes; the window keeps the device name it was constructed
            // with.
            Display = display;
        }

        public void Show()
        {
            if (Player != null)
            {
                Player.Show();
                // The handle is read only after Show, because WindowInteropHelper reports a zero
                // handle until the window's native source exists.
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
