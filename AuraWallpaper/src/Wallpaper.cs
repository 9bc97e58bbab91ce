/*
 * Enums for wallpaper type, scaling and multi-display arrangement, some members carrying
 * Description attribute text.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Windows;

using Microsoft.Win32;

namespace AuraWallpaper
{
    public enum WallpaperType : int
    {        
        [Description("(Animated) png")] png,
    }

    public enum WallpaperScaler : int
    {
        None,
        Fill,
        Uniform,
        UniformToFill,
    }

    public enum WallpaperArrangement : int
    {
        /// <summary>
        /// Implicit values: per is 0, duplicate is 1.
        /// </summary>
        [Description("Per Display")] per,
        [Description("Same wp for all Display(s)")] duplicate,
    }
}
