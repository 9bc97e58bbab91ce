using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace AuraWallpaper.Core
{
    /// <summary>
    /// Extern Color Mode Player
    /// </summary>
    public class ECmodePlayer : IWallpaper
    {

        /// <summary>
        /// Window Initialized Event.
        /// </summary>
        public event EventHandler<WindowInitializedArgs> WindowInitialized;

        /// <summary>
        /// Zero until Show or SetHWND assigns it.
        /// </summary>
        private IntPtr HWND { get; set; }
        private ECmode Player { get; set; }

        private WallpaperModel WallpaperItem { get; set; }
        private ScreenModel Display { get; set; }


        /// <summary>
        /// Wallpaper, scaler and effect all come from the screen itself.
        /// </summary>
        public ECmodePlayer(ScreenModel display)
        {
            WallpaperItem = display.WallpaperItem;
            Display = display;
            
            Player = new ECmode(display.Scaler, Display.DeviceName, display.WallpaperItem, display.Effect);
        }

        public ECmodePlayer(ScreenModel display, WallpaperModel WallpaperItem)
        {
            this.WallpaperItem = WallpaperItem;
            Display = display;

            // Scaler and effect come from the given item, not from the screen, so the item can
            // differ from what the screen holds.
            Player = new ECmode(WallpaperItem.Scaler, Display.DeviceName, WallpaperItem, WallpaperItem.Effect);
        }

        /// <summary>
        /// Init EC mode wallpaper 
        /// </summary>
        /// <param name="display">ScreenModel Object</param>
        /// <param name="WallpaperItem">WallpaperModel Object</param>
        /// <param name="carEffect">Override EffectType</param>
        public ECmodePlayer(ScreenModel display, WallpaperModel WallpaperItem, EffectType carEffect)
        {
            this.WallpaperItem = WallpaperItem;
            Display = display;

            // carEffect replaces WallpaperItem.Effect; the scaler still comes from the item.
            Player = new ECmode(WallpaperItem.Scaler, Display.DeviceName, WallpaperItem, carEffect);
        }

        /// <summary>
        /// Close Player
        /// </summary>
        public void Close()
        {
            // In Carousel mode the window closes synchronously on the calling thread. Otherwise
            // the close is queued on the UI dispatcher at Background priority, so Close returns
            // before the window is gone.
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
            // Handle from the last Show or SetHWND; zero before either.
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
            // WallpaperItem.ConfigJson must be non-null here.
            return WallpaperItem.ConfigJson.FileType;
        }

        /// <summary>
        /// Resume Player.
        /// </summary>
        public void Resume()
        {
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
                // The handle is read after Show, so it belongs to the shown window.
                // WindowInitialized then fires synchronously on the caller's thread, each time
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
        /// Terminate ECmodePlayer.
        /// </summary>
        public void Terminate()
        {
            // Goes through Close, so the same Carousel and dispatcher rule applies.
            Close();
        }
    }
}
