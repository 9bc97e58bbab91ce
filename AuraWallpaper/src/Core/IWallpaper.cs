namespace AuraWallpaper.Core
{
    /// <summary>
    /// One wallpaper window on one screen. GetHWND is zero until Show.
    /// </summary>
    public interface IWallpaper
    {
        void Close();
        nint GetHWND();
        ScreenModel GetScreen();
        WallpaperModel GetWallpaperItem();
        void Pause();
        void Play();
        void Show();
    }
}
