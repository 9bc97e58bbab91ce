using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;

namespace AuraWallpaper.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx. The images and the icon are stored as their file
    /// bytes, which the SDK embeds without a serializer, and are decoded here.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        /// <summary>
        /// The SDK names the embedded resx after its folder below the project, src\Properties.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("AuraWallpaper.src.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        private static MemoryStream GetStream(string name)
        {
            return new MemoryStream((byte[])ResourceManager.GetObject(name, Culture));
        }

        internal static Icon AppIcon => new Icon(GetStream("AppIcon"));
        internal static Bitmap briveria_sw_done2 => new Bitmap(GetStream("briveria_sw_done2"));
        internal static Bitmap trayArrow => new Bitmap(GetStream("trayArrow"));

        internal static string AURA_SYNC => ResourceManager.GetString("AURA_SYNC", Culture);
        internal static string Static => ResourceManager.GetString("Static", Culture);
        internal static string Breathing => ResourceManager.GetString("Breathing", Culture);
        internal static string Strobing => ResourceManager.GetString("Strobing", Culture);
        internal static string Color_Cycle => ResourceManager.GetString("Color_Cycle", Culture);
        internal static string Rainbow => ResourceManager.GetString("Rainbow", Culture);
        internal static string Button_Apply => ResourceManager.GetString("Button_Apply", Culture);
        internal static string Button_Cancel => ResourceManager.GetString("Button_Cancel", Culture);
        internal static string OK => ResourceManager.GetString("OK", Culture);
        internal static string CustomScreen_title => ResourceManager.GetString("CustomScreen_title", Culture);
        internal static string CustomScreen_display => ResourceManager.GetString("CustomScreen_display", Culture);
        internal static string Scaler_Fill => ResourceManager.GetString("Scaler_Fill", Culture);
        internal static string Scaler_Fit => ResourceManager.GetString("Scaler_Fit", Culture);
        internal static string Scaler_Stretch => ResourceManager.GetString("Scaler_Stretch", Culture);
        internal static string Scaler_Center => ResourceManager.GetString("Scaler_Center", Culture);
        internal static string i18n_SWToSlideshow_Title => ResourceManager.GetString("i18n_SWToSlideshow_Title", Culture);
        internal static string i18n_SWToSlideshow_Content => ResourceManager.GetString("i18n_SWToSlideshow_Content", Culture);
    }
}
