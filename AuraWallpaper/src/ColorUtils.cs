using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace AuraWallpaper
{
    public static class ColorUtils
    {
        /// <summary>
        /// count colours at full saturation and brightness, evenly spaced round the hue wheel from
        /// red.
        /// </summary>
        public static List<Color> RainbowColorsGenerator(int count)
        {
            List<Color> colors = new List<Color>();
            for (int i = 0; i < count; i++)
            {
                double hue = 6.0 * i / count;
                // The rising or falling channel within the current sixth of the wheel.
                byte rise = (byte)Math.Round(255 * (hue - Math.Floor(hue)));
                byte fall = (byte)(255 - rise);
                switch ((int)hue)
                {
                    case 0: colors.Add(Color.FromRgb(255, rise, 0)); break;
                    case 1: colors.Add(Color.FromRgb(fall, 255, 0)); break;
                    case 2: colors.Add(Color.FromRgb(0, 255, rise)); break;
                    case 3: colors.Add(Color.FromRgb(0, fall, 255)); break;
                    case 4: colors.Add(Color.FromRgb(rise, 0, 255)); break;
                    default: colors.Add(Color.FromRgb(255, 0, fall)); break;
                }
            }
            return colors;
        }

        /// <summary>
        /// "#RRGGBB" or "#AARRGGBB"; the '#' may be left out.
        /// </summary>
        public static Color HexToColor(string hex)
        {
            string text = hex.Trim();
            return (Color)ColorConverter.ConvertFromString(text.StartsWith("#") ? text : "#" + text);
        }
    }
}
