/*
 * Receives a JSON wallpaper setting and applies it on the WPF UI thread. SaveApply parses the
 * text, reloads the wallpaper library and assigns the named wallpaper according to the current
 * display mode. It then applies and saves the current mode's setup.
 */
using AuraWallpaper.Core;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AuraWallpaper
{
    internal class AuraWallpaperAPI : IAuraWallpaper
    {
        public AuraWallpaperAPI() { }

        public void SaveApply(string JsonText)
        {
            // BeginInvoke queues the work and returns at once, so errors from parsing or lookup
            // are raised on the UI thread, not to the caller.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,(ThreadStart)delegate ()
            {
                SaveApplySetting JsonSettings = JsonConvert.DeserializeObject<SaveApplySetting>(JsonText);
                GlobalFunction.InitWallpaperItems();
                switch (GlobalVariable.CurrentDisplayMode)
                {
                    case DisplayMode.Single:
                        // If no title matches, the first library item is used, and an empty
                        // library makes the indexer throw.
                        SingleMode.CurrentWallpaper = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(JsonSettings.WallpaperName)) ?? Program.WallpaperVM.WallpaperItems[0];
                        break;

                    case DisplayMode.MultiScreen:
                        foreach (ScreenSetting screenitem in JsonSettings.ScreenList)
                        {
                            ScreenModel SelectedScreen = GlobalVariable.CurrentScreens.FirstOrDefault(screen => screen.DeviceName == screenitem.DeviceName);
                            // Screens not marked IsApply, or whose device name is not among the
                            // current screens, keep their wallpaper.
                            if (screenitem.IsApply && SelectedScreen != null)
                            {
                                SelectedScreen.WallpaperItem = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(JsonSettings.WallpaperName));
                            }
                        }
                        break;

                    case DisplayMode.Carousel:
                        CarouselPoolItem carouselPoolItem = new CarouselPoolItem()
                        {
                            WallpaperName = JsonSettings.WallpaperName,
                            IsSelected = true,
                            Effect = "Rainbow"
                        };
                        // The same item is added to both the pool and the play list, even if an
                        // entry with that name already exists.
                        CarouselMode.CarouselPool.Add(carouselPoolItem);
                        CarouselMode.PlayList.Add(carouselPoolItem);
                        break;

                    default:
                        break;
                }
                GlobalFunction.CurrentModeApplyWallpaper(SetupWallpaperBehavior.SaveIni);
            });
        }
    }
}
