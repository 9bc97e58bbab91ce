using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace AuraWallpaper.Core
{
    /// <summary>
    /// Software Mode Player
    /// </summary>
    public class SoftwareModePlayer : IWallpaper
    {
        /// <summary>
        /// Window Initialized Event.
        /// </summary>
        public event EventHandler<WindowInitializedArgs> WindowInitialized;

        private IntPtr HWND { get; set; }
        private SoftwareMode Player { get; set; }

        private WallpaperModel WallpaperItem { get; set; }
        private ScreenModel Display { get; set; }

        public SoftwareModePlayer(ScreenModel display)
        {
            WallpaperItem = display.WallpaperItem;
            Display = display;
            
            // Uses DeviceNumber where the EC players use DeviceName.
            Player = new SoftwareMode(display.Scaler, Display.DeviceNumber, display.WallpaperItem);
        }

        public SoftwareModePlayer(ScreenModel display, WallpaperModel WallpaperItem)
        {
            this.WallpaperItem = WallpaperItem;
            Display = display;

            // The scaler comes from the given item, not from the screen.
            Player = new SoftwareMode(WallpaperItem.Scaler, Display.DeviceNumber, WallpaperItem);
        }
        
        /// <summary>
        /// Close Player
        /// </summary>
        public void Close()
        {
            // Unlike the EC players, closing is always queued at Background priority, whatever the
            // display mode; Close returns before the window is gone.
            Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new System.Threading.ThreadStart(() =>
            {
                Player.Close();
                // After the queued close runs, Show does nothing. Pause, Play, Hide and Stop
                // require that the close has not run yet.
                Player = null;

            }));
        }

        /// <summary>
        /// Get WallpaperWindow HWND
        /// </summary>
        /// <returns>Specify WallpaperWindow HWND</returns>
        public IntPtr GetHWND()
        {
            return HWND;
        }

        public bool GetIsInitialize()
        {
            return true;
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
                // The handle is read after Show. WindowInitialized fires synchronously each time
                // Show runs.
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
        /// Handle stop the player in the efficiency mode.
        /// </summary>
        public void Stop()
        {
            Player.Stop();
        }

        /// <summary>
        /// Terminate SoftwareModePlayer.
        /// </summary>
        public void Terminate()
        {
            // Goes through Close, so it is queued the same way.
            Close();
        }
    }
}
