/*
 * Plain settings shape: a wallpaper name, an overall apply flag, and a per-display list pairing
 * each device name with its own apply flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AuraWallpaperService
{
    public class SaveApplySetting
    {
        public string WallpaperName { get; set; }

        public List<ScreenSetting> ScreenList { get; set; }

        public bool ApplyOrNot { get; set; }
    }

    public class ScreenSetting
    {
        public string DeviceName { get; set; }

        public bool IsApply { get; set; }
    }
}
