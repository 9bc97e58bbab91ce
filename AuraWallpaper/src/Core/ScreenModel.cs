namespace AuraWallpaper.Core
{
    /// <summary>
    /// One monitor with the wallpaper, effects and carousel position it shows.
    /// </summary>
    public class ScreenModel : AWPScreen
    {
        public string FriendlyName { get; set; }
        public WallpaperModel WallpaperItem { get; set; }
        public EffectType Effect { get; set; }
        public EffectType PreEffect { get; set; }
        public int CarIndex { get; set; }

        public ScreenModel(DisplayMonitor display) : base(display)
        {
            FriendlyName = display.FriendlyName;
        }
    }
}
