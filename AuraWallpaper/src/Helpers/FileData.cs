using AuraWallpaper.Core;
using System;

namespace AuraWallpaper.Helpers
{
    /// <summary>
    /// Store a paired value of WallpaperType and its extensions.
    /// </summary>
    public class FileData
    {
        public WallpaperType Type { get; set; }
        public string[] Extentions { get; set; }

        public FileData(WallpaperType type, string[] extensions)
        {
            Type = type;
            // The array reference is kept as given, so later changes to that array show through.
            Extentions = extensions;
        }
    }

}
