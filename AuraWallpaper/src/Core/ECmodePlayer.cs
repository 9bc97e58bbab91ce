/*
 * Adapts an ECmode window to the IWallpaper interface. The window is created in the constructor
 * with a scaler, the screen's device name, the wallpaper item and a light effect. Show makes it
 * visible, stores its handle and signals WindowInitialized with success. Playback calls pass
 * straight through to the window. Closing happens immediately in carousel mode and is deferred to
 * the UI dispatcher in other modes.
 */
using System;
using System.Threading;
using System.Windows.Interop;
using System.Windows;
using static AuraWallpaper.Core.WindowOperations;

namespace AuraWallpaper.Core
{
    public class ECmodePlayer : IWallpaper
    {
        private nint HWND { get; set; }
        private ECmode Player { get; set; }
        private WallpaperModel WallpaperItem { get; set; }
        private ScreenModel Display { get; set; }

        public event EventHandler<WindowInitializedArgs> WindowInitialized;

        public ECmodePlayer(ScreenModel display)
        {
            this.WallpaperItem = display.WallpaperItem;
            this.Display = display;
            // Here the screen model supplies the scaler and the effect. The trailing false is
            // passed unchanged by all three constructors.
            this.Player = new ECmode(display.Scaler, this.Display.DeviceName, display.WallpaperItem, display.Effect, false);
        }

        public ECmodePlayer(ScreenModel display, WallpaperModel WallpaperItem)
        {
            this.WallpaperItem = WallpaperItem;
            this.Display = display;
            this.Player = new ECmode(WallpaperItem.Scaler, this.Display.DeviceName, WallpaperItem, WallpaperItem.Effect, false);
        }

        public ECmodePlayer(ScreenModel display, WallpaperModel WallpaperItem, EffectType carEffect)
        {
            this.WallpaperItem = WallpaperItem;
            this.Display = display;
            // The carousel's scaler is stored as an English name and converted to a
            // WallpaperScaler, so the wallpaper item's own Scaler is not used here. Only the
            // effect comes from the caller.
            WallpaperScaler carScaler = GlobalFunction.StrScaler_En2WPF(CarouselMode.CarSetting.Scaler);
            this.Player = new ECmode(carScaler, this.Display.DeviceName, WallpaperItem, carEffect, false);
        }

        public void Close()
        {
            // The direct close assumes the caller is on the UI thread. Other modes queue the close
            // at Background priority, so it runs after higher-priority dispatcher work.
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

        public bool GetIsInitialize()
        {
            return true;
        }

        public void Pause()
        {
            // Pause and Stop make the same call, so a paused window is indistinguishable from a
            // stopped one.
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
            // Replacing Display does not rebuild the window, which keeps the device name it was
            // given at construction.
            Display = display;
        }

        public void Show()
        {
            if (Player != null)
            {
                Player.Show();
                // The handle is taken after Show, since it stays zero until the native window has
                // been created.
                HWND = new WindowInteropHelper(Player).Handle;
                WindowInitialized?.Invoke(this, new WindowInitializedArgs { Success = true, Error = null });
            }
        }

        public void Stop()
        {
            Player.Stop();
        }

        public void Terminate()
        {
            // Terminate goes through Close and so shares its mode-dependent, possibly deferred
            // behaviour.
            Close();
        }

        public void Hide()
        {
            Player.Hide();
        }
    }
}
