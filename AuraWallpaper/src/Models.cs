using Newtonsoft.Json;
using System.Windows.Media;

namespace AuraWallpaper
{
    /// <summary>
    /// A struct, so every element of AuraDevice.ledProperties exists from the start.
    /// </summary>
    public struct LedProperty
    {
        public Color AuraColor;
    }

    /// <summary>
    /// A carousel entry of the settings page. The page's first entry carries the settings
    /// (isRandomShow, intervalIndex, isDifferentStart, Scaler) instead of a wallpaper.
    /// </summary>
    public class CarouselPoolItem
    {
        public string WallpaperName { get; set; }
        public bool IsSelected { get; set; }
        public string Effect { get; set; }
        public bool isRandomShow { get; set; }
        public string intervalIndex { get; set; }
        public bool isDifferentStart { get; set; }
        public string Scaler { get; set; }
    }

    public class CarouselSetting
    {
        public bool isRandomShow { get; set; }
        public int intervalIndex { get; set; }
        public bool isDifferentStart { get; set; }
        public string Scaler { get; set; }
    }

    public class CarPreviewInfo
    {
        public string WallpaperName { get; set; }
        public int ScreenNum { get; set; }
    }

    public class CommandToHtml
    {
        public string Command { get; set; }
        public object Args { get; set; }
    }

    /// <summary>
    /// One screen of the settings page's layout.
    /// </summary>
    public class ScreenTemp
    {
        public string id { get; set; }
        public bool Checked { get; set; }
        public string Scaler { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int w { get; set; }
        public int h { get; set; }
        public int total_w { get; set; }
        public int total_h { get; set; }
        public string effect { get; set; }
        public string WallpaperName { get; set; }
        public string CurrentCarWP { get; set; }
    }

    /// <summary>
    /// One wallpaper of the settings page's profile. name and eff are the older page's names,
    /// left out of the JSON when unset.
    /// </summary>
    public class Wallpaper
    {
        public string WallpaperName { get; set; }
        public int isExist { get; set; }
        public string Effect { get; set; }
        public bool isShowNew { get; set; }
        public bool isSelected { get; set; }
        public string Scaler { get; set; }
        public bool isUserCreated { get; set; }
        public bool isDefault { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string name { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string eff { get; set; }
    }

    public class WVSetWallpaper
    {
        public string WallpaperName { get; set; }
        public string effect { get; set; }
        public bool isShowNew { get; set; }
    }

    public class AuraWallpaperSettings
    {
        public int LastMode { get; set; }
        public bool Status { get; set; }
        public int IdleTime { get; set; }
        public int ErrorHandle { get; set; }
    }
}
