using System;
using System.Diagnostics;

namespace AuraWallpaper.Core
{
    /// <summary>
    /// One wallpaper window on one screen. GetHWND is zero until Show or SetHWND.
    /// </summary>
    public interface IWallpaper
    {
        event EventHandler<WindowInitializedArgs> WindowInitialized;
        void Close();
        nint GetHWND();
        string GetAuraWallpaperPropertyCopyPath();
        Process GetProcess();
        ScreenModel GetScreen();
        WallpaperModel GetWallpaperItem();
        WallpaperType GetWallpaperType();
        void Resume();
        bool GetIsInitialize();
        void Pause();
        void Play();
        void SetHWND(nint hwnd);
        void SetScreen(ScreenModel display);
        void Show();
        void Stop();
        void Terminate();
        void Hide();
    }
}
