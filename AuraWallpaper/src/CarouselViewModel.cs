/*
 * Builds and runs the wallpaper carousel. InitCarousel fills CarouselPool and PlayList from the
 * ini file, and SetCarousel rebuilds them from a JSON list. ApplyWallpaper saves the settings and
 * calls SetWallpaper. SetWallpaper shows each screen's current playlist entry through
 * StartCarousel_And_RefreshPreviewInfos and arms CarTimer. Each timer tick moves to the UI
 * dispatcher, advances every screen one entry in PlayNextRoundCarousel, then re-arms through
 * SetNextRoundTask, so rotation runs as a chain of one-shot timer runs. Screen positions
 * (CarIndex) and round start and pause times are kept in the ini file, so a later start can finish
 * a partly elapsed round.
 */
using AuraWallpaper.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AuraWallpaper
{
    /// <summary>
    /// Holds only static state, so every caller shares one pool, one playlist, one settings object
    /// and one timer.
    /// </summary>
    public class CarouselViewModel
    {
        // ============================================== PROPERTY ==============================================
        #region -- Properties --
        public static Timer CarTimer = new Timer(TimerTask_Carplay);
        /// <summary>
        /// Every wallpaper's carousel entry in display order, selected or not; PlayList is built
        /// from it.
        /// </summary>
        public static List<CarouselPoolItem> CarouselPool = new List<CarouselPoolItem>();
        /// <summary>
        /// The selected entries that are actually rotated; screens index into it modulo its Count,
        /// so it must be non-empty before any index is taken.
        /// </summary>
        public static List<CarouselPoolItem> PlayList = new List<CarouselPoolItem>();
        public static CarouselSetting CarSetting = new CarouselSetting();

        public static int intervalIndex { get; set; }
        public static bool isDifferentStart { get; set; }
        // ============================================== FUNCTIONS ==============================================
        #endregion

        #region -- Init Functions --
        // Init from ini setting
        public static void InitCarousel()
        {
            // Reads everything from the ini file with defaults: not random, interval index 1, same
            // start for all screens, Fill scaling, and every wallpaper selected with the Rainbow
            // effect.
            GlobalFunction.Logger.Info("[InitCarousel] Start Init Carousel. ");

            // Carousel init
            CarouselPool = new List<CarouselPoolItem>();
            CarSetting = new CarouselSetting();
            PlayList = new List<CarouselPoolItem>();

            #region Set timeSet Value
            CarSetting.isRandomShow = Convert.ToBoolean(AuraWallpaper.Program.IniManager.ReadIniFile("Settings", "isRandomShow", "false"));
            CarSetting.intervalIndex = int.Parse(AuraWallpaper.Program.IniManager.ReadIniFile("Settings", "intervalIndex", "1"));
            CarSetting.isDifferentStart = Convert.ToBoolean(AuraWallpaper.Program.IniManager.ReadIniFile("Settings", "isDifferentStart", "false"));
            CarSetting.Scaler = AuraWallpaper.Program.IniManager.ReadIniFile("Settings", "CarScaler", "Fill");
            #endregion
            #region Set CarouselPool
            // Each wallpaper is inserted at its saved CarouselIndex to rebuild the saved order.
            // List.Insert throws when the index is beyond the current Count, and the catch then
            // appends the item. Example: with two items in the pool, a wallpaper with index 5
            // lands at position 2.
            for (int idx = 0; idx < AuraWallpaper.Program.WallpaperVM.WallpaperItems.Count; idx++)
            {
                WallpaperModel wallpaper = AuraWallpaper.Program.WallpaperVM.WallpaperItems[idx];

                // The selection and effect are written back to the wallpaper model as well, so
                // PrintandSaveIniSetting later saves the same values.
                wallpaper.CarIsSelected = Convert.ToBoolean(AuraWallpaper.Program.IniManager.ReadIniFile(wallpaper.Title, "CarIsSelected", "true"));
                wallpaper.CarEffect = (EffectType)GlobalFunction.Effect_conversion(AuraWallpaper.Program.IniManager.ReadIniFile(wallpaper.Title, "CarEffect", EffectType.Rainbow.ToString()), ConvertOptions.EnToEnum);

                CarouselPoolItem carouselItem = new CarouselPoolItem()
                {
                    WallpaperName = wallpaper.Title,
                    IsSelected = wallpaper.CarIsSelected,
                    Effect = (string)GlobalFunction.Effect_conversion(wallpaper.CarEffect, ConvertOptions.EnumToEn)
                };


                try
                {
                    CarouselPool.Insert(wallpaper.CarouselIndex, carouselItem);
                }
                catch
                {
                    CarouselPool.Add(carouselItem);
                }
            }
            #endregion
            #region Set PlayList from CarouselPool
            // The playlist keeps pool order and is not shuffled here, unlike SetCarousel when
            // isRandomShow is set.
            for (int idx = 0; idx < CarouselPool.Count; idx++)
            {
                CarouselPoolItem carItem = CarouselPool[idx];
                if (carItem.IsSelected)
                {
                    PlayList.Add(carItem);
                }
            }
            // Caps PlayList at 10. With 13 selected, i is 3: the first 3 PlayList entries are
            // marked unselected and removed.
            if (PlayList.Count > 10)
            {
                for (int i = PlayList.Count - 10, j = 0; j < i; j++)
                {
                    // Index 0 is used each pass because RemoveAt(0) shifts the next entry into the
                    // front.
                    PlayList[0].IsSelected = false;
                    PlayList.RemoveAt(0);
                }
            }
            #endregion
            // The final playlist size is stored in the ini file as CarouselPlayListCount.
            AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "CarouselPlayListCount", PlayList.Count.ToString());

            GlobalFunction.Logger.Info("[InitCarousel]  Init Carousel End. ");
        }
        #endregion
        #region -- Set Functions --
        // Get from website/settings/savedSetting. Set CarouselPool and PlayList.
        public static void SetCarousel(string CarouselJson)
        {
            // The JSON array has a fixed layout: element 0 carries only the settings fields
            // (intervalIndex arrives as a string and is parsed), and elements 1 onward are the
            // pool items in display order.
            GlobalFunction.Logger.Info("[SetCarousel] Start SetCarouselJson: {0}", CarouselJson);
            // Desrialized the carouselJson
            List<CarouselPoolItem> CarouselData = JsonConvert.DeserializeObject<List<CarouselPoolItem>>(CarouselJson);

            // Set settings
            CarSetting.isRandomShow = CarouselData[0].isRandomShow;
            CarSetting.intervalIndex = int.Parse(CarouselData[0].intervalIndex);
            CarSetting.isDifferentStart = CarouselData[0].isDifferentStart;
            CarSetting.Scaler = CarouselData[0].Scaler;

            // Iterate save
            CarouselPool = new List<CarouselPoolItem>();
            PlayList = new List<CarouselPoolItem>();
            for (int i = 1; i < CarouselData.Count; i++)
            {
                CarouselPoolItem caritem = CarouselData[i];

                // Pool items are matched to library wallpapers by exact title, so the effect,
                // selection and position reach the models that PrintandSaveIniSetting saves.
                WallpaperModel wallpaperItem = AuraWallpaper.Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(caritem.WallpaperName));

                wallpaperItem.CarEffect = (EffectType)GlobalFunction.Effect_conversion(caritem.Effect, ConvertOptions.EnToEnum);
                wallpaperItem.CarIsSelected = caritem.IsSelected;

                // CarouselIndex is the 0-based pool position; element 0 is the settings record.
                wallpaperItem.CarouselIndex = i - 1;

                CarouselPool.Add(caritem);
            }
            #region Set PlayList from CarouselPool
            // All pool entries that are selected go into the playlist, with no cap of 10 as in
            // InitCarousel.
            for (int idx = 0; idx < CarouselPool.Count; idx++)
            {
                CarouselPoolItem carItem = CarouselPool[idx];
                if (carItem.IsSelected)
                {
                    PlayList.Add(carItem);
                }
            }
            #endregion

            // Reinit carIndex
            // For setting isDifferentStart
            for (int i = 0; i < GlobalVariable.CurrentScreens.Count; i++)
            {
                // Rotation restarts from the beginning. With different starts, screen i begins at
                // entry i and stores it under its own device section. Otherwise every screen
                // shares the single Settings CarIndex, reset to 0.
                if (CarSetting.isDifferentStart)
                {
                    GlobalVariable.CurrentScreens[i].CarIndex = i;
                    AuraWallpaper.Program.IniManager.WriteIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "CarIndex", GlobalVariable.CurrentScreens[i].CarIndex);
                }
                else
                {
                    GlobalVariable.CurrentScreens[i].CarIndex = 0;
                    AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "CarIndex", GlobalVariable.CurrentScreens[i].CarIndex);
                }
            }

            // Shuffle PlayList
            if (CarSetting.isRandomShow)
            {
                // Sorting by a fresh random key per entry shuffles the playlist once; the rounds
                // then step through the shuffled order.
                var rnd = new Random();
                PlayList = PlayList.OrderBy(x => rnd.Next()).ToList();
            }

            AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "CarouselPlayListCount", PlayList.Count.ToString());
            GlobalFunction.Logger.Info("[SetCarousel] SetCarousel Done.");
        }
        /// <summary>
        /// The order matters: settings are saved before rendering, any Aura Sync grouping is left
        /// before SetWallpaper, and the page is told of the new wallpapers and mode last.
        /// </summary>
        public static void ApplyWallpaper()
        {
            // Set display mode
            GlobalFunction.SetCurrentMode(DisplayMode.Carousel);

            PrintandSaveIniSetting();

            // Set other wallpaper mode when using Aura Sync.
            if (GlobalVariable.SyncStatus != AuraSyncStatus.UNSYNC)
            {
                GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] Ingroup off syncStatus.");
                GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, false);
                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(false);
            }

            SetWallpaper();

            WebViewSocketListener.UpdateCarouselWallpapers(true);
            WebViewSocketListener.UpdateMode(DisplayMode.Carousel);
        }
        public static void SetWallpaper()
        {
            // Disposing and recreating the timer drops any round the previous timer had scheduled,
            // so only the round armed below runs.
            CarTimer.Dispose();
            CarTimer = new Timer(TimerTask_Carplay);

            GlobalFunction.RegHelper.SetCarouselFlagRegistry(true);

            // With an empty playlist nothing is rendered and an empty preview list is sent, which
            // also keeps StartCarousel_And_RefreshPreviewInfos from taking an index modulo zero.
            var carPreviewInfos = PlayList.Count > 0 ? StartCarousel_And_RefreshPreviewInfos(true) : new List<CarPreviewInfo>();
            GlobalFunction.SetAWP_to_MSWP(DisplayMode.Carousel);

            WebViewSocketListener.SendCommandToHtml(new CommandToHtml { Command = "SetCarPreview", Args = carPreviewInfos });

            // A single entry has nothing to rotate to, so no timer round is armed.
            if (PlayList.Count > 1)
            {
                SetNextRoundTask();
            }
        }
        /// <summary>
        /// Works out each screen's starting playlist entry from the saved CarIndex, renders it only
        /// when triggerStart is true, and always returns the preview list for the page. It needs a
        /// non-empty PlayList.
        /// </summary>
        public static List<CarPreviewInfo> StartCarousel_And_RefreshPreviewInfos(bool triggerStart)
        {
            List<CarPreviewInfo> carPreviewInfos = new List<CarPreviewInfo>();
            int firstScreenCarIndex = 0;
            for (int i = 0; i < GlobalVariable.CurrentScreens.Count; i++)
            {
                // First DisPlay read ini and different start
                if (i == 0 && CarSetting.isDifferentStart)
                {
                    // With different starts, only the first screen's saved index is read; later
                    // screens follow it by offset. Example: first screen saved 2, three screens
                    // and four entries give positions 2, 3 and 4, which map to entries 2, 3 and 0.
                    firstScreenCarIndex = int.Parse(AuraWallpaper.Program.IniManager.ReadIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "CarIndex", "0"));
                }

                if (CarSetting.isDifferentStart)
                {
                    GlobalVariable.CurrentScreens[i].CarIndex = firstScreenCarIndex + i;
                }
                else
                {
                    // Without different starts, every screen reads the same shared index and so
                    // shows the same entry.
                    GlobalVariable.CurrentScreens[i].CarIndex = int.Parse(AuraWallpaper.Program.IniManager.ReadIniFile("Settings", "CarIndex", "0"));
                }

                // The modulo keeps the stored index in range after the playlist shrinks. Example:
                // CarIndex 7 with 5 entries starts at entry 2.
                int StartIndex = GlobalVariable.CurrentScreens[i].CarIndex % PlayList.Count;
                WallpaperModel carWallpaper = AuraWallpaper.Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(PlayList[StartIndex].WallpaperName));

                if (triggerStart)
                {
                    // Render Wallpaper
                    AuraWallpaper.Behaviors.SetupWallpaper.SetWallpaper(DisplayMode.Carousel, GlobalVariable.CurrentScreens[i], carWallpaper);
                }
                ////// show preview wallpaper
                CarPreviewInfo carPreviewInfo = new CarPreviewInfo
                {
                    WallpaperName = carWallpaper.Title,
                    ScreenNum = i
                };
                carPreviewInfos.Add(carPreviewInfo);
            }
            return carPreviewInfos;
        }
        #endregion

        #region -- CaroPlay Functions --
        private static void SetNextRoundTask()
        {
            // Arms CarTimer for one round. If a saved start and pause time pair exists and the
            // paused round still has time left, only that remainder is waited. Otherwise a full
            // interval starts now. The value "0" marks a time as absent.
            int intervalSecs = GlobalFunction.IntervalIndexToSeconds(CarSetting.intervalIndex);
            string startTimeStr = AuraWallpaper.Program.IniManager.ReadIniFile("Settings", "CarStartTime", "0");
            string pausedTimeStr = AuraWallpaper.Program.IniManager.ReadIniFile("Settings", "CarPauseTime", "0");
            if (startTimeStr != "0" && pausedTimeStr != "0")
            {
                // Times are stored in the fixed format yyyy/MM/dd HH:mm:ss. ParseExact with a null
                // provider uses the current culture for the separators.
                var startTime = DateTime.ParseExact(startTimeStr, "yyyy/MM/dd HH:mm:ss", null);
                var pausedTime = DateTime.ParseExact(pausedTimeStr, "yyyy/MM/dd HH:mm:ss", null);
                // Both this value and the next are seconds. Example:
                // interval 600, started 10:00:00, paused 10:04:00, so 240 have passed and the
                // timer fires 360 seconds from now.
                var passedTimeSec = (int)(pausedTime - startTime).TotalSeconds;
                var remainingTimeSec = intervalSecs - passedTimeSec;
                if (remainingTimeSec > 0)
                {
                    var startTimeNow = DateTime.Now;
                    // The resumed round is stamped as starting now, so a later resume measures
                    // from this point.
                    GlobalFunction.SetCarStartTime(startTimeNow);
                    GlobalFunction.SetCarPauseTime(true);
                    var endTime = startTimeNow.AddSeconds(remainingTimeSec);
                    // when timer BOOT is slow, and the end time become legacy date time
                    if (startTimeNow > endTime)
                    {
                        endTime = endTime.AddDays(1);
                    }
                    AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "CarEndTime", endTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    // Converts the remaining time to milliseconds for the timer. Example: 360
                    // seconds becomes a due time of 360000.
                    int dueTime = (int)(endTime - startTimeNow).TotalMilliseconds;
                    // A period of Timeout.Infinite makes the timer fire once; TimerTask_Carplay
                    // re-arms it after each round.
                    CarTimer.Change(dueTime, Timeout.Infinite);
                    return;
                }
            }
            {
                var startTime = DateTime.Now;
                // A full round is stamped with the current start time and ends one whole interval
                // later.
                AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "CarStartTime", startTime.ToString("yyyy/MM/dd HH:mm:ss"));
                GlobalFunction.SetCarPauseTime(true);
                var endTime = startTime.AddSeconds(intervalSecs);
                // when timer BOOT is slow, and the end time become legacy date time
                if (startTime > endTime)
                {
                    endTime = endTime.AddDays(1);
                }
                var dueTime = (int)(endTime - startTime).TotalMilliseconds;
                CarTimer.Change(dueTime, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread, so the work is posted to the WPF dispatcher, where
        /// rendering and the shared lists are handled, at Background priority.
        /// </summary>
        private static void TimerTask_Carplay(object state)
        {
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new ThreadStart(() => {
                        // A round armed before the playlist was emptied has nothing to play.
                        if (PlayList.Count == 0)
                            return;
                        // The next round is armed only after the current one has rendered, so
                        // intervals are measured from the end of each switch.
                        PlayNextRoundCarousel();
                        SetNextRoundTask();
                }));
        }
        /// <summary>
        /// Advances every screen one entry, saves the new positions, renders them and sends the
        /// previews to the page.
        /// </summary>
        private static void PlayNextRoundCarousel()
        {
            List<CarPreviewInfo> carPreviewInfos = new List<CarPreviewInfo>();
            for (int i = 0; i < GlobalVariable.CurrentScreens.Count; i++)
            {
                // The in-memory CarIndex keeps growing while the value saved to the ini file is
                // reduced modulo the playlist size. Example: CarIndex 4 with 3 entries shows entry
                // 1 and saves 1.
                GlobalVariable.CurrentScreens[i].CarIndex++;

                int StartIndex = (GlobalVariable.CurrentScreens[i].CarIndex) % PlayList.Count;
                if (CarSetting.isDifferentStart)
                {
                    // With different starts each screen keeps its own saved index. Otherwise all
                    // screens overwrite the single shared Settings value, which holds the last
                    // screen's index.
                    AuraWallpaper.Program.IniManager.WriteIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "CarIndex", StartIndex);
                }
                else
                {
                    AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "CarIndex", StartIndex);
                }

                WallpaperModel carWallpaper = AuraWallpaper.Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(PlayList[StartIndex].WallpaperName));

                AuraWallpaper.Behaviors.SetupWallpaper.SetWallpaper(DisplayMode.Carousel, GlobalVariable.CurrentScreens[i], carWallpaper);
                CarPreviewInfo carPreviewInfo = new CarPreviewInfo
                {
                    WallpaperName = carWallpaper.Title,
                    ScreenNum = i
                };
                carPreviewInfos.Add(carPreviewInfo);
            }
            GlobalFunction.SetAWP_to_MSWP(DisplayMode.Carousel);
            WebViewSocketListener.SendCommandToHtml(new CommandToHtml { Command = "SetCarPreview", Args = carPreviewInfos });
        }
        /// <summary>
        /// Logs the carousel settings and writes each wallpaper's selection, position and effect,
        /// plus the shared settings, under the ini keys that InitCarousel reads back.
        /// </summary>
        public static void PrintandSaveIniSetting()
        {
            // INFO OUT
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] -----------------Settings----------------");
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] Scaler: {0}", CarSetting.Scaler);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] RandowShow: {0}", CarSetting.isRandomShow);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] Interval: {0}", CarSetting.intervalIndex);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] isDifferentStart: {0}", CarSetting.isDifferentStart);
            GlobalFunction.Logger.Info("[CarouselViewModel][ApplyWallpaper] -----------------Settings----------------");

            // INI SAVE
            #region Ini save
            foreach (WallpaperModel wallpaper in AuraWallpaper.Program.WallpaperVM.WallpaperItems)
            {
                string CarEffect_En = (string)GlobalFunction.Effect_conversion(wallpaper.CarEffect, ConvertOptions.EnumToEn);

                // The selection flag is written as lower-case true or false, a form
                // Convert.ToBoolean accepts when InitCarousel reads it.
                AuraWallpaper.Program.IniManager.WriteIniFile(wallpaper.Title, "CarIsSelected", wallpaper.CarIsSelected.ToString().ToLowerInvariant());
                AuraWallpaper.Program.IniManager.WriteIniFile(wallpaper.Title, "CarouselIndex", wallpaper.CarouselIndex);
                AuraWallpaper.Program.IniManager.WriteIniFile(wallpaper.Title, "CarEffect", CarEffect_En);
            }
            AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "isRandomShow", CarSetting.isRandomShow);
            AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "intervalIndex", CarSetting.intervalIndex);
            AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "isDifferentStart", CarSetting.isDifferentStart);
            AuraWallpaper.Program.IniManager.WriteIniFile("Settings", "CarScaler", CarSetting.Scaler);
            #endregion
        }
        #endregion
    }
}
