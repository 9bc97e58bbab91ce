using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace AuraWallpaper.Core
{
    /// <summary>
    /// Extern Color Rainbow Mode Player
    /// </summary>
    public class ECRainbowModePlayer : IWallpaper
    {
        /// <summary>
        /// Window Initialized Event.
        /// </summary>
        public event EventHandler<WindowInitializedArgs> WindowInitialized;

        /// <summary>
        /// Zero until Show or SetHWND assigns it.
        /// </summary>
        private IntPtr HWND { get; set; }
        private ECRainbowMode Player { get; set; }

        private WallpaperModel WallpaperItem { get; set; }
        private ScreenModel Display { get; set; }

        public ECRainbowModePlayer(ScreenModel display)
        {
            WallpaperItem = display.WallpaperItem;
            Display = display;

            // Unlike ECmode, no effect type is passed; scaler and item come from the screen.
            Player = new ECRainbowMode(display.Scaler, Display.DeviceName, display.WallpaperItem);
        }

        public ECRainbowModePlayer(ScreenModel display, WallpaperModel WallpaperItem)
        {
            this.WallpaperItem = WallpaperItem;
            Display = display;

            // The scaler comes from the given item, not from the screen.
            Player = new ECRainbowMode(WallpaperItem.Scaler, Display.DeviceName, WallpaperItem);
        }

        /// <summary>
        /// Close Player
        /// </summary>
        public void Close()
        {
            // In Carousel mode the window closes synchronously. Otherwise the close is queued at
            // Background priority and runs after Close has returned.
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel)
            {
                Player.Close();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Threading.ThreadStart(() =>
                {
                    Player.Close();

                }));
            }
        }

        /// <summary>
        /// Get WallpaperWindow HWND
        /// </summary>
        /// <returns>Specify WallpaperWindow HWND</returns>
        public IntPtr GetHWND()
        {
            return HWND;
        }

        /// <summary>
        /// <para> (This method is currently not in use.)</para> 
        /// Get copy AuraWallpaperProperty Path.
        /// </summary>
        public string GetAuraWallpaperPropertyCopyPath()
        {
            return null;
        }

        /// <summary>
        /// <para> (This method is currently not in use.)</para> 
        /// Get WallpaperProcess.
        /// </summary>
        public Process GetProcess()
        {
            return null;
        }

        /// <summary>
        /// Return if wallpaper is initialize done.
        /// </summary>
        public bool GetIsInitialize()
        {
            // Always reports initialized, because the player window is built in the constructor.
            return true;
        }
        /// <summary>
        ///  Return the specify screen object.
        /// </summary>
        public ScreenModel GetScreen()
        {
            return Display;
        }

        /// <summary>
        /// Get the playing WallpaperModel object.
        /// </summary>
        public WallpaperModel GetWallpaperItem()
        {
            return WallpaperItem;
        }

        /// <summary>
        /// Get WallpaperType.
        /// </summary>
        public WallpaperType GetWallpaperType()
        {
            return WallpaperItem.ConfigJson.FileType;
        }

        /// <summary>
        /// Resume Player.
        /// </summary>
        public void Resume()
        {
        }

        /// <summary>
        /// Pause Player.
        /// </summary>
        public void Pause()
        {
            // Pause and Stop both end in Player.Stop; no separate paused state is kept.
            Player.Stop();
        }

        /// <summary>
        /// Play Player.
        /// </summary>
        public void Play()
        {
            Player.Play();
        }

        /// <summary>
        /// Set WallpaperWindow HWND.
        /// </summary>
        /// <param name="hwnd">WallpaperWindow HWND.</param>
        public void SetHWND(IntPtr hwnd)
        {
            HWND = hwnd;
        }

        /// <summary>
        /// Set Screen.
        /// </summary>
        public void SetScreen(ScreenModel display)
        {
            Display = display;
        }

        /// <summary>
        /// Show Player.
        /// </summary>
        public void Show()
        {
            if (Player != null)
            {
                Player.Show();
                // The handle is read after Show. WindowInitialized fires synchronously on the
                // caller's thread each time Show runs.
                HWND = new WindowInteropHelper(Player).Handle;
                WindowInitialized?.Invoke(this, new WindowInitializedArgs() { Success = true, Error = null });
            }
        }

        /// <summary>
        /// Hide Player.
        /// </summary>
        public void Hide()
        {
            Player.Hide();
        }

        /// <summary>
        /// Handle stop the ECRainbowMode player in the efficiency mode.
        /// </summary>
        public void Stop()
        {
            Player.Stop();
        }
        
        /// <summary>
        /// Terminate ECRainbowModePlayer.
        /// </summary>
        public void Terminate()
        {
            // Goes through Close, so the same Carousel and dispatcher rule applies.
            Close();
        }
    }
}
