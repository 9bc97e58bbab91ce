/*
 * Runs the carousel mode, which rotates the selected wallpapers across every screen on a one-shot
 * timer. InitCarousel rebuilds the pool and playlist from the ini file at startup, and SetCarousel
 * rebuilds them from editor JSON. ApplyWallpaper persists these settings and shows the first round
 * through SetWallpaper, then arms the timer. Each tick hops to the UI dispatcher, advances every
 * screen's CarIndex by one and re-arms the timer. CarouselPool, PlayList, CarSetting and CarTimer
 * are static fields shared by all these paths, so a playlist rebuild takes effect on the next
 * tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace AuraWallpaper
{
    public class CarouselMode
    {
        #region -----Parameter-----
        /// <summary>
        /// Created with only a callback, the timer has no due time and does not fire until
        /// SetNextRoundTask calls Change.
        /// </summary>
        public static Timer CarTimer = new Timer(TimerTask_Carplay);

        public static int intervalIndex { get; set; }
        public static bool isDifferentStart { get; set; }
        /// <summary>
        /// Every library wallpaper in pool order, selected or not; PlayList holds references to the
        /// selected items from this list.
        /// </summary>
        public static List<CarouselPoolItem> CarouselPool = new List<CarouselPoolItem>();
        public static List<CarouselPoolItem> PlayList = new List<CarouselPoolItem>();
        public static CarouselSetting CarSetting = new CarouselSetting();
        #endregion

        #region -----Internal Function-----
        //StartUp時 初始常用變數
        public static void InitCarousel()
        {
            GlobalFunction.Logger.Info("[InitCarousel] Start Init Carousel. ");

            #region ---read carousel setting from Ini---
            // Fresh instances replace the old ones, so a repeated init does not append to a
            // previous pool or playlist.
            CarSetting = new CarouselSetting();
            CarouselPool = new List<CarouselPoolItem>();
            PlayList = new List<CarouselPoolItem>();
            CarSetting.isRandomShow = GlobalFunction.IniHelper.LoadIsRandomShow();
            CarSetting.intervalIndex = GlobalFunction.IniHelper.LoadTimeIntervalIndex();
            CarSetting.isDifferentStart = GlobalFunction.IniHelper.LoadIsDifferentStart();
            CarSetting.Scaler = GlobalFunction.IniHelper.LoadCarScaler();
            var poolEntries = new List<KeyValuePair<int, CarouselPoolItem>>();
            for (int i = 0; i < Program.WallpaperVM.WallpaperItems.Count; i += 1)
            {
                WallpaperModel libraryItem = Program.WallpaperVM.WallpaperItems[i];
                libraryItem.CarIsSelected = GlobalFunction.IniHelper.LoadCarIsSelectedByWallpaperName(libraryItem.Title);
                libraryItem.CarEffect = GlobalFunction.IniHelper.LoadCarEffectByWallpaperName(libraryItem.Title);
                libraryItem.CarPoolIndex = GlobalFunction.IniHelper.LoadCarPoolIndexByWallpaperName(libraryItem.Title);
                // When no pool index is stored, the library position is used, so an unsaved
                // wallpaper sorts near its place in the library.
                if (libraryItem.CarPoolIndex == -1)
                    libraryItem.CarPoolIndex = i;
                CarouselPoolItem carItem = new CarouselPoolItem
                {
                    WallpaperName = libraryItem.Title,
                    IsSelected = libraryItem.CarIsSelected,
                    Effect = (string)GlobalFunction.Effect_conversion(libraryItem.CarEffect, ConvertOptions.EnumToEn)
                };
                poolEntries.Add(new KeyValuePair<int, CarouselPoolItem>(libraryItem.CarPoolIndex, carItem));
            }
            // Items go into the pool by their pool index; equal indexes keep library order.
            CarouselPool = poolEntries.OrderBy(entry => entry.Key).Select(entry => entry.Value).ToList();
            for (int i = 0; i < CarouselPool.Count; i += 1)
            {
                var carItem = CarouselPool[i];
                // PlayList keeps pool order here; the random order is only applied in SetCarousel.
                if (carItem.IsSelected == true)
                    PlayList.Add(carItem);
            }

            //撐底命中了 改成10個
            if (PlayList.Count > 10)
            {
                // The lowest pool positions are dropped: with 13 selected, excessCount is 3 and
                // the first three are removed, leaving the last 10. Because these are the same
                // objects as in CarouselPool, clearing IsSelected also shows in the pool.
                var excessCount = PlayList.Count - 10;
                for (var i = 0; i < excessCount; i++)
                {
                    PlayList[0].IsSelected = false;
                    PlayList.RemoveAt(0);

                }
            }
            GlobalFunction.IniHelper.SaveCarPlayListCount(PlayList.Count);
            #endregion
            GlobalFunction.Logger.Info("[InitCarousel]  Init Carousel End. ");
        }
        //EditMode更新輪播設定
        public static void SetCarousel(string CarouselJson)
        {
            GlobalFunction.Logger.Info("[SetCarousel] Start SetCarouselJson: {0}", CarouselJson);
            // Element 0 of the JSON array carries only the carousel settings, and elements 1
            // onward are the pool entries in display order.
            var CarouselJsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CarouselPoolItem>>(CarouselJson);
            #region ---Update carousel setting---
            CarSetting.isRandomShow = CarouselJsonObj[0].isRandomShow;
            CarSetting.intervalIndex = int.Parse(CarouselJsonObj[0].intervalIndex);
            CarSetting.isDifferentStart = CarouselJsonObj[0].isDifferentStart;
            CarSetting.Scaler = CarouselJsonObj[0].Scaler;
            CarouselPool = new List<CarouselPoolItem>();
            PlayList = new List<CarouselPoolItem>();
            for (int i = 1; i < CarouselJsonObj.Count; i++)
            {
                var caritem = CarouselJsonObj[i];
                // The editor's choices are copied back onto the library items so that
                // PrintandSaveIniSetting can later write them to the ini file.
                var libraryItem = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(caritem.WallpaperName));
                libraryItem.CarEffect = (EffectType)(GlobalFunction.Effect_conversion(caritem.Effect, ConvertOptions.EnToEnum));
                libraryItem.CarIsSelected = caritem.IsSelected;
                libraryItem.CarPoolIndex = i - 1; //因為第0個是Edit傳來C#專用的設定參數。
                CarouselPool.Add(caritem);
            }
            for (int i = 0; i < CarouselPool.Count; i += 1)
            {
                var carItem = CarouselPool[i];
                if (carItem.IsSelected == true)
                    PlayList.Add(carItem);
            }
            // With a different start, screen i begins at playlist slot i and saves it per device;
            // otherwise all screens begin at 0 and share one saved index.
            for (int i = 0; i < GlobalVariable.CurrentScreens.Count; i += 1)
            {
                if (CarSetting.isDifferentStart)
                {
                    GlobalVariable.CurrentScreens[i].CarIndex = i;
                    GlobalFunction.IniHelper.SaveCarIndexByScreenDeviceName(GlobalVariable.CurrentScreens[i].DeviceName, i);
                }
                else
                {
                    GlobalVariable.CurrentScreens[i].CarIndex = 0;
                    GlobalFunction.IniHelper.SaveCarIndex(0);
                }


            }
            if (CarSetting.isRandomShow)
            {
                // Sorting by one random key per item shuffles the playlist once; the timer then
                // walks this shuffled order.
                var rnd = new System.Random();
                PlayList = PlayList.OrderBy(x => rnd.Next()).ToList();
            }
            #endregion
            GlobalFunction.IniHelper.SaveCarPlayListCount(PlayList.Count);
            GlobalFunction.Logger.Info("[SetCarousel] SetCarousel Done.");
        }
        //套用輪播牆紙
        public static void ApplyWallpaper()
        {
            GlobalFunction.SetCurrentMode(DisplayMode.Carousel);
            PrintandSaveIniSetting();
            // Any active Aura sync group is left before the carousel starts, and the socket flag
            // is cleared.
            if (GlobalVariable.SyncStatus != AuraSyncStatus.UNSYNC)
            {
                GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] Ingroup off syncStatus.");
                GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, false);
                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(false);
            }
            SetWallpaper();
            Helpers.WebViewSocketListener.UpdateCarouselWallpapers(true);
            Helpers.WebViewSocketListener.UpdateMode(DisplayMode.Carousel);
            GlobalFunction.IniHelper.SaveCarPlayListCount(PlayList.Count);
            GlobalFunction.CollectUserbehavior(DisplayMode.Carousel);
            GlobalFunction.SendSCCommandToSession0(Session0.SendCurrentModeToEditor);
        }

        #region ---public---
        public static void SetWallpaper()
        {
            // Replacing the timer drops any round armed by an earlier apply, so two timers cannot
            // advance the screens at once.
            CarTimer.Dispose();
            CarTimer = new Timer(TimerTask_Carplay);
            GlobalFunction.RegHelper.SetCarouselFlagRegistry(true);
            // The start method divides by PlayList.Count, so it only runs when the playlist has
            // items; an empty playlist sends an empty preview.
            List<CarPreviewInfo> preview_info = PlayList.Count > 0 ? StartCarousel_And_RefreshPreviewInfos_OR_TriggerApply(true) : new List<CarPreviewInfo>();
            GlobalFunction.SetAWP_to_MSWP(DisplayMode.Carousel);
            Helpers.WebViewSocketListener.SendCommandToHtml(new CommandToHtml
            {
                Command = "SetCarPreview",
                Args = preview_info
            });
            // With one item there is nothing to rotate to, so no timer is armed.
            if (PlayList.Count > 1)
                SetNextRoundTask();
        }

        /// <summary>
        /// Sets each screen's start index from the saved ini value and returns the preview list;
        /// wallpapers are applied only when trigger is true.
        /// </summary>
        public static List<CarPreviewInfo> StartCarousel_And_RefreshPreviewInfos_OR_TriggerApply(bool trigger)
        {
            List<CarPreviewInfo> preview_info = new List<CarPreviewInfo>();
            int firstScreenCarIndex = 0;
            for (int i = 0; i < GlobalVariable.CurrentScreens.Count; i += 1)
            {
                if (i == 0 && CarSetting.isDifferentStart)
                {
                    // Only the first screen's saved index is read; every other screen is placed
                    // relative to it.
                    firstScreenCarIndex = GlobalFunction.IniHelper.LoadCarIndexByScreenDeviceName(GlobalVariable.CurrentScreens[i].DeviceName);
                }
                if (CarSetting.isDifferentStart)
                {
                    // For example, if the saved first index is 4, three screens get CarIndex 4, 5
                    // and 6; with 5 playlist items they show slots 4, 0 and 1.
                    GlobalVariable.CurrentScreens[i].CarIndex = firstScreenCarIndex + i;
                }
                else
                {
                    GlobalVariable.CurrentScreens[i].CarIndex = GlobalFunction.IniHelper.LoadCarIndex();
                }
                // The modulo wraps a saved index that is larger than the current playlist, which
                // can happen after items were deselected.
                int StartIndex = GlobalVariable.CurrentScreens[i].CarIndex % PlayList.Count;
                var libraryItem = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(PlayList[StartIndex].WallpaperName));
                if (trigger)
                    SetupWallpaper.SetWallpaper(DisplayMode.Carousel, GlobalVariable.CurrentScreens[i], libraryItem);
                CarPreviewInfo carPreviewInfo = new CarPreviewInfo
                {
                    WallpaperName = libraryItem.Title,
                    ScreenNum = i,
                };
                preview_info.Add(carPreviewInfo);
            }
            return preview_info;
        }
        #endregion

        #region ---private 產設timer時間、定時輪扳---
        /// <summary>
        /// Arms the next one-shot round. If a saved start and pause time exist, only the remaining
        /// part of the interval is waited; otherwise the full interval is waited.
        /// </summary>
        private static void SetNextRoundTask()
        {
            int intervalSecs = GlobalFunction.IntervalIndexToSeconds(CarSetting.intervalIndex); //設定秒數

            string startTimeStr = GlobalFunction.IniHelper.LoadCarStartTime();
            string pauseTimeStr = GlobalFunction.IniHelper.LoadCarPauseTime();

            // The string "0" marks a time that was not saved, and both times must be present to
            // resume.
            if (startTimeStr != "0" && pauseTimeStr != "0")
            {
                DateTime startTime = DateTime.ParseExact(startTimeStr, "yyyy/MM/dd HH:mm:ss", null);
                DateTime pauseTime = DateTime.ParseExact(pauseTimeStr, "yyyy/MM/dd HH:mm:ss", null);
                int passedTimeSec = (int)(pauseTime - startTime).TotalSeconds;
                // For example, an interval of 600 s paused after 450 s leaves 150 s; a result of
                // zero or less falls through to a full interval.
                int TimerTimeSec = intervalSecs - passedTimeSec;
                if (TimerTimeSec > 0)
                {
                    DateTime NewStartTime = DateTime.Now;
                    GlobalFunction.IniHelper.SaveCarStartTime(NewStartTime);
                    GlobalFunction.IniHelper.SaveCarPauseTime(true);
                    DateTime NextRoundTime = NewStartTime.AddSeconds(TimerTimeSec);
                    // If the target ends up earlier than now, it is moved one day later.
                    if (NewStartTime > NextRoundTime)
                        NextRoundTime = NextRoundTime.AddDays(1);
                    GlobalFunction.IniHelper.SaveCarEndTime(NextRoundTime);
                    int NextRoundTime_durationms = (int)(NextRoundTime - NewStartTime).TotalMilliseconds;
                    // A period of Timeout.Infinite makes the timer fire once; TimerTask_Carplay
                    // re-arms it after each round.
                    CarTimer.Change(NextRoundTime_durationms, Timeout.Infinite);
                    return;
                }
            }
            {
                DateTime NewStartTime = DateTime.Now;
                GlobalFunction.IniHelper.SaveCarStartTime(NewStartTime);
                GlobalFunction.IniHelper.SaveCarPauseTime(true);
                DateTime NextRoundTime = NewStartTime.AddSeconds(intervalSecs);
                if (NewStartTime > NextRoundTime)
                    NextRoundTime = NextRoundTime.AddDays(1);
                int NextRoundTime_durationms = (int)(NextRoundTime - NewStartTime).TotalMilliseconds;
                CarTimer.Change(NextRoundTime_durationms, Timeout.Infinite);
            }

        }
        /// <summary>
        /// Runs on a thread-pool thread, so the work is queued onto the WPF dispatcher at
        /// Background priority before it touches screens, the playlist or the UI.
        /// </summary>
        private static void TimerTask_Carplay(object state)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate
            {
                // A round armed before the playlist was emptied has nothing to play.
                if (PlayList.Count == 0)
                    return;
                PlayNextRoundCarousel();
                // Re-arming happens after the round is shown, so each interval counts from the
                // moment that round was applied.
                SetNextRoundTask();
            }));
        }
        private static void PlayNextRoundCarousel()
        {
            List<CarPreviewInfo> preview_info = new List<CarPreviewInfo>();
            for (int i = 0; i < GlobalVariable.CurrentScreens.Count; i += 1)
            {
                // The raw counter keeps growing; only the wrapped index is saved. For example,
                // CarIndex 4 with 5 items becomes 5, shows slot 0 and saves 0.
                GlobalVariable.CurrentScreens[i].CarIndex += 1;
                int StartIndex = GlobalVariable.CurrentScreens[i].CarIndex % PlayList.Count;
                if (CarSetting.isDifferentStart)
                {
                    GlobalFunction.IniHelper.SaveCarIndexByScreenDeviceName(GlobalVariable.CurrentScreens[i].DeviceName, StartIndex);
                }
                else
                {
                    // In shared mode, every screen writes the same key, so the last screen's index
                    // is the one stored.
                    GlobalFunction.IniHelper.SaveCarIndex(StartIndex);
                }
                var libraryItem = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(PlayList[StartIndex].WallpaperName));
                SetupWallpaper.SetWallpaper(DisplayMode.Carousel, GlobalVariable.CurrentScreens[i], libraryItem);
                CarPreviewInfo carPreviewInfo = new CarPreviewInfo
                {
                    WallpaperName = libraryItem.Title,
                    ScreenNum = i,
                };
                preview_info.Add(carPreviewInfo);
            }
            GlobalFunction.SetAWP_to_MSWP(DisplayMode.Carousel);
            Helpers.WebViewSocketListener.SendCommandToHtml(new CommandToHtml
            {
                Command = "SetCarPreview",
                Args = preview_info
            });
        }
        #endregion

        #region ---Print and Save---
        /// <summary>
        /// Logs the current settings and writes every wallpaper's selection, pool index and effect,
        /// plus the global carousel settings, to the ini file; InitCarousel reads these back at the
        /// next startup.
        /// </summary>
        public static void PrintandSaveIniSetting()
        {
            #region ---Print Carousel Setting---
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] -----------------Settings----------------");
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] Scaler: {0}", CarSetting.Scaler);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] RandowShow: {0}", CarSetting.isRandomShow);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] Interval: {0}", CarSetting.intervalIndex);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] isDifferentStart: {0}", CarSetting.isDifferentStart);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] -----------------Settings----------------");


            #endregion
            #region ---Save Carousel Setting---
            foreach (WallpaperModel libraryItem in Program.WallpaperVM.WallpaperItems)
            {
                GlobalFunction.IniHelper.SaveCarIsSelectedByWallpaperName(libraryItem.Title, libraryItem.CarIsSelected);
                GlobalFunction.IniHelper.SaveCarPoolIndexByWallpaperName(libraryItem.Title, libraryItem.CarPoolIndex);
                GlobalFunction.IniHelper.SaveCarEffectByWallpaperName(libraryItem.Title, libraryItem.CarEffect);
            }
            GlobalFunction.IniHelper.SaveIsRandomShow(CarSetting.isRandomShow);
            GlobalFunction.IniHelper.SaveTimeIntervalIndex(CarSetting.intervalIndex);
            GlobalFunction.IniHelper.SaveIsDifferentStart(CarSetting.isDifferentStart);
            GlobalFunction.IniHelper.SaveCarScaler(CarSetting.Scaler);
            #endregion

        }
        #endregion


        #endregion
    }
}
