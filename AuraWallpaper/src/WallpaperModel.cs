/*
 * Holds one wallpaper entry: its parsed config, its folder and thumbnail paths, its effect and
 * scaling choices, its flags and its carousel settings. The second constructor runs the first and
 * then sets the user-created and default flags, which otherwise stay false.
 */
using System;

namespace AuraWallpaper
{
    [Serializable]
    public class WallpaperModel : ObservableObject
    {
        public ConfigJsonModel ConfigJson { set; get; }
        public EffectType PreEffect { set; get; }
        public EffectType Effect { set; get; }
        public bool IsShowNew { set; get; }
        public string AWPInfoFolderPath { set; get; }
        public string Title { set; get; }
        public string Theme { set; get; }
        public string Author { set; get; }
        public string ThumbnailPath { set; get; }
        public DateTime DirCreatTime { set; get; }
        public bool ItemStartup { set; get; }
        public WallpaperScaler Scaler { set; get; }

        public bool IsUserCreated { set; get; }
        public bool IsDefault { set; get; }

        //輪播用
        public int CarouselIndex { set; get; }
        public int CarPoolIndex { set; get; }
        public EffectType CarEffect { set; get; }
        public WallpaperScaler CarScaler { set; get; }
        public bool CarIsSelected { set; get; }

        public WallpaperModel(ConfigJsonModel data, string folderPath, string tnPath
            , EffectType preEffect, EffectType effect, bool isShowNew, WallpaperScaler scaler,
            DateTime dirCreatTime)
        {
            ConfigJson = data;
            // Title and Theme are copied from the config once, so later changes to ConfigJson do
            // not update them. A null data argument throws a NullReferenceException here.
            Title = data.Name;
            Theme = data.Theme;
            AWPInfoFolderPath = folderPath;
            ItemStartup = false;
            PreEffect = preEffect;
            Effect = effect;
            ThumbnailPath = tnPath;
            IsShowNew = isShowNew;
            DirCreatTime = dirCreatTime;
            Scaler = scaler;
            // The carousel fields start with index -1, the Rainbow effect, UniformToFill scaling
            // and selected set to true, while CarPoolIndex is left at 0.
            CarouselIndex = -1;
            CarEffect = EffectType.Rainbow;
            CarScaler = WallpaperScaler.UniformToFill;
            CarIsSelected = true;
        }

        public WallpaperModel(ConfigJsonModel data, string folderPath, string tnPath
            , EffectType preEffect, EffectType effect, bool isShowNew, WallpaperScaler scaler,
            DateTime dirCreatTime, bool isUserCreated, bool isDefault)
            : this(data, folderPath, tnPath, preEffect, effect, isShowNew, scaler, dirCreatTime)
        {
            IsUserCreated = isUserCreated;
            IsDefault = isDefault;
        }
    }
}
