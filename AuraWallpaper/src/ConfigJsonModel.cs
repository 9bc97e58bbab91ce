/*
 * Serializable data classes that describe one wallpaper's configuration: its name, pixel and light
 * sizes, file type and name, theme, two colour strings, a mode string array and an optional list
 * of sub-images. A ConfigJsonModel holds SubImageInfoModel entries, and each of those holds
 * SubImageGroupInfoModel entries carrying a region, a file name and gradient start and end points.
 * SubImageInfoExModel is a separate record of an id and light coordinates that none of the other
 * classes here refers to. There is no logic or validation, so any value passes through as it was
 * set.
 */
using System;
using System.Collections.Generic;

namespace AuraWallpaper
{
    [Serializable]
    public class ConfigJsonModel
    {
        //共用資料
        public string Name { set; get; }
        public int Pixel_width { set; get; }
        public int Pixel_height { set; get; }
        public int Light_Width { set; get; }
        public int Light_Height { set; get; }
        public WallpaperType FileType { set; get; }
        public string FileName { set; get; }
        public string Theme { set; get; }

        //ec Mode Parameter
        public string ec_main_color { set; get; }
        public string ec_sub_color { set; get; }
        public string[] ECmode { set; get; }

        //音樂律動與鍵盤專用欄位
        public int SubImages_count { set; get; }
        public bool HasMultiGradientDirection { set; get; }    //是否含有多方向漸層，如果此欄位為True，就不能採用快速編譯
        /// <summary>
        /// No constructor sets this list, so it stays null unless it is assigned, and readers must
        /// check for null before iterating.
        /// </summary>
        public List<SubImageInfoModel> SubImageInfo { set; get; }
    }

    // 子圖片的共用資訊
    [Serializable]
    public class SubImageInfoModel
    {
        public int SubImageId { set; get; }
        public List<SubImageGroupInfoModel> Group { set; get; }

        // 鍵盤專用欄位
        public int Light_index { set; get; }

        public int SubPixel_width { set; get; }
        public int SubPixel_height { set; get; }
        public int SubPixel_X { set; get; }
        public int SubPixel_Y { set; get; }
        public int SubLight_Width { set; get; }
        public int SubLight_Height { set; get; }
        public string SubFileName { set; get; }
    }

    // 子圖片的共用資訊
    [Serializable]
    public class SubImageInfoExModel
    {
        public int Id { set; get; }
        public int Light_X { set; get; }
        public int Light_Y { set; get; }
    }

    [Serializable]
    public class SubImageGroupInfoModel
    {
        public int SubPixel_width { set; get; }
        public int SubPixel_height { set; get; }
        public int SubPixel_X { set; get; }
        public int SubPixel_Y { set; get; }
        public string SubFileName { set; get; }
        // 律動鍵盤專用欄位
        public int gradientStartPoint_X { set; get; }
        public int gradientStartPoint_Y { set; get; }
        public int gradientEndPoint_X { set; get; }
        public int gradientEndPoint_Y { set; get; }

    }
}
