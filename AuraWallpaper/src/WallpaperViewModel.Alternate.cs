/*
 * Builds the wallpaper library. The constructor blocks, retrying once a second, until initWVM
 * finds either a "Wallpaper" folder beside the application or a per-user content folder. It then
 * scans each immediate subfolder of these roots; every folder holding a config.json becomes a
 * WallpaperModel, with effect, scaler and new-flag read from INI sections named by the config's
 * Name. The models are ordered by folder creation time, some hard-coded titles are moved to the
 * front, and the result fills WallpaperItems. SortLibraryItem later repositions a single item by
 * title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;

using AuraWallpaper.Helpers;
using Microsoft.Toolkit.Mvvm.ComponentModel;
using System.Threading;
using System.Windows;
using System.Management;

namespace AuraWallpaper
{
    public class WallpaperViewModel : ObservableObject
    {
        /// <summary>
        /// Roots to scan, appended by initWVM. The constructor replaces the list before each retry,
        /// so only paths from the successful attempt remain.
        /// </summary>
        List<string> wallpaperScanFolders = new List<string>();

        private ObservableCollection<WallpaperModel> _wallpaperItems = new ObservableCollection<WallpaperModel>();

        /// <summary>
        /// There is no retry limit: this constructor blocks its thread for as long as neither root
        /// exists.
        /// </summary>
        public WallpaperViewModel()
        {
            // 使用迴圈，直到有內容（檔案或資料夾）才離開迴圈執行。
            while (!initWVM())
            {
                GlobalFunction.Logger.Warn("There is no content......");

                Thread.Sleep(1000);
                wallpaperScanFolders = new List<string>();
            }

            initWallpaperItem();
        }

        // 檢查 Content 是否存在。
        private bool initWVM()
        {
            // BriveriaUserId decides which user subfolder is scanned.
            var accountID = ACSSocketClient.BriveriaUserId;
            var contentFolder = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Wallpaper");
            bool isContentFolderExist = Directory.Exists(contentFolder);

            wallpaperScanFolders.Add(contentFolder);
            string ACContentFolder = string.Empty;
            bool isACContentFolderExist = false;

            // 根據當前是否登入使用者帳號，以決定從哪個資料夾載入桌布。
            try
            {
                if (accountID != string.Empty)
                {
                    ACContentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\B9ECED6F.ArmouryCrate_qmba6cd70vzyy\\LocalState\\UserContent\\" + accountID + "\\aura_wallpaper");
                    wallpaperScanFolders.Add(ACContentFolder);
                }
                else
                {
                    // Without an account id, the first enumerated subfolder of UserContent is
                    // used. A missing UserContent folder or one with no subfolders throws, which
                    // lands in the catch below.
                    ACContentFolder = Directory.EnumerateDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\B9ECED6F.ArmouryCrate_qmba6cd70vzyy\\LocalState\\UserContent")).Select(dir => dir).ElementAt(0) + "\\aura_wallpaper";
                    wallpaperScanFolders.Add(ACContentFolder);
                }

                // Lists the content folder's subfolders; this throws when that folder is missing,
                // so reaching the next lines means the folder exists.
                GlobalVariable.ACContentDirs = new List<string>(Directory.EnumerateDirectories(ACContentFolder));
                GlobalVariable.ACContentDirCount = GlobalVariable.ACContentDirs.Count;
                isACContentFolderExist = true;
            }
            catch (Exception)
            {
                // After a failure, the folder still counts as present if its path was built and
                // exists. When the failure came before the path was set, ACContentFolder is empty
                // and this yields false.
                isACContentFolderExist = Directory.Exists(ACContentFolder);
                GlobalFunction.Logger.Info("[WallpaperViewModel] ContentFolder 不存在");
            }

            // The bundled folder was already added to the scan list even when missing;
            // ScanWallpaperFolders logs and skips roots it cannot read.
            return isContentFolderExist || isACContentFolderExist;
        }

        // 初始化桌布資料。
        private void initWallpaperItem()
        {
            // Items are added one at a time, so the collection raises a change notification per
            // item.
            foreach (var item in ScanWallpaperFolders(wallpaperScanFolders))
            {
                WallpaperItems.Add(item);
            }
        }

        /// <summary>
        /// The setter notifies only when a different collection instance is assigned; adding or
        /// removing items is reported by the collection itself.
        /// </summary>
        public ObservableCollection<WallpaperModel> WallpaperItems
        {
            get => _wallpaperItems;

            set
            {
                if (value != _wallpaperItems)
                {
                    _wallpaperItems = value;
                    OnPropertyChanged(nameof(WallpaperItems));
                }
            }
        }

        // 讀取桌布圖(可能被系統拿掉了)
        public List<WallpaperModel> ScanWallpaperFolders(List<string> folderPaths)
        {
            List<string[]> wallpaperDirectories = new List<string[]>();
            for (int folderCount = 0; folderCount < folderPaths.Count; folderCount++)
            {
                try
                {
                    // Only immediate subfolders are taken; each one is a candidate wallpaper. A
                    // root that cannot be read is logged and skipped, and the other roots are
                    // still scanned.
                    wallpaperDirectories.Add(Directory.GetDirectories(folderPaths[folderCount], "*", SearchOption.TopDirectoryOnly));
                    Directory.GetCreationTime(folderPaths[folderCount]);
                }
                catch (Exception ex)
                {
                    GlobalFunction.Logger.Error("Skipping wp folder-scan:" + ex.ToString());
                }
            }

            List<WallpaperModel> WallpaperData = new List<WallpaperModel>();
            for (int dirCount = 0; dirCount < wallpaperDirectories.Count; dirCount++)
            {
                for (int wpacount = 0; wpacount < wallpaperDirectories[dirCount].Length; wpacount++)
                {
                    string wpItemDirPath = wallpaperDirectories[dirCount][wpacount];
                    // The folder's creation time is kept on the model and becomes the base sort
                    // key in SortWallpapers.
                    DateTime wpItemCreatetime = Directory.GetCreationTime(wpItemDirPath);
                    var model = ScanWallpaperFolder(wpItemDirPath, wpItemCreatetime);
                    if (model != null)
                    {
                        WallpaperData.Add(model);
                    }
                }
            }
            return SortWallpapers(WallpaperData);
        }

        // 讀取config 初始化桌布項目。
        public static WallpaperModel ScanWallpaperFolder(string folderPath, DateTime dt, bool isShowNew = false)
        {
            // Only a folder with config.json can become a wallpaper. If a step after the config
            // load fails, the defaults set here (Rainbow, Rainbow, UniformToFill) stay. Note that
            // a missing Scaler key instead reads as "Fill".
            if (File.Exists(Path.Combine(folderPath, "config.json")))
            {
                ConfigJsonModel ConfigModel = null;
                string MP4VideoPath = null;
                EffectType PreEffect = EffectType.Rainbow;
                EffectType Effect = EffectType.Rainbow;
                WallpaperScaler Scaler = WallpaperScaler.UniformToFill;

                try
                {
                    ConfigModel = JsonStorage<ConfigJsonModel>.LoadData(Path.Combine(folderPath, "config.json"));
                    // Searches all nested folders for files ending in ".mp4" and uses the first
                    // one found, or null if there is none.
                    var mp4Video = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith(".mp4"));

                    if (mp4Video != null && mp4Video.FirstOrDefault() != null)
                    {
                        MP4VideoPath = mp4Video.ToList()[0];
                    }

                    // 讀取.ini檔記錄的Effect名稱，轉成列舉並綁上 Effect enum 成員。
                    Effect = (EffectType)GlobalFunction.Effect_conversion(Program.IniManager.ReadIniFile(ConfigModel.Name, "effect", "Rainbow"), ConvertOptions.EnToEnum);
                    PreEffect = (EffectType)GlobalFunction.Effect_conversion(Program.IniManager.ReadIniFile(ConfigModel.Name, "PreEffect", "Rainbow"), ConvertOptions.EnToEnum);

                    // 從影片來的佈景，會依據原本 ISN 的值
                    if (!isShowNew) isShowNew = Convert.ToBoolean(Program.IniManager.ReadIniFile(ConfigModel.Name, "IsShowNew", "false"));
                    Scaler = GlobalFunction.StrScaler_En2WPF(Program.IniManager.ReadIniFile(ConfigModel.Name, "Scaler", "Fill"));

                }
                catch (Exception ex)
                {
                    GlobalFunction.Logger.Error(ex.ToString());
                }

                // A model is returned only if config.json parsed; every other failure path returns
                // null and the caller drops the folder.
                if (ConfigModel != null)
                {
                    return new WallpaperModel(ConfigModel, folderPath, MP4VideoPath, PreEffect, Effect, isShowNew, Scaler, dt);

                }
            }
            else
            {
                GlobalFunction.Logger.Info("Not a wallpaper folder, skipping:- " + folderPath);
            }
            return null;
        }

        // 按照預設排序出現桌布項目(Underground Hideout, ROG City Lights, TUF GAMING, Gameskeleton, Zephyrus S 15)。
        private List<WallpaperModel> SortWallpapers(List<WallpaperModel> data)
        {
            bool isROG = data.Exists(x => new DirectoryInfo(x.AWPInfoFolderPath).Name == "ROG_01_Underground Hideout");
            bool isTUF = data.Exists(x => new DirectoryInfo(x.AWPInfoFolderPath).Name == "TUF_01_TUF GAMING");
            bool isGS = data.Exists(x => x.Title == "Gameskeleton");
            bool isZP = data.Exists(x => x.Title == "Zephyrus S 15");

            try
            {
                // OrderBy is stable, so folders with equal creation times keep their scan order.
                List<WallpaperModel> SortData = data.OrderBy(x => x.DirCreatTime).ToList();

                // The check is on the folder name but the search is by title; if no title matches,
                // FindIndex returns -1 and the item is not moved.
                if (isROG)
                {
                    int UndergroundIndex = SortData.FindIndex(x => x.Title == "Underground Hideout");
                    if (UndergroundIndex != -1) Move(SortData, UndergroundIndex, 0);

                    int RCLIndex = SortData.FindIndex(x => x.Title == "ROG City Lights");
                    if (RCLIndex != -1) Move(SortData, RCLIndex, 1);
                }
                else if (isTUF)
                {
                    int tufIndex = SortData.FindIndex(x => x.Title == "TUF GAMING");
                    if (tufIndex != -1) Move(SortData, tufIndex, 0);
                }

                if (isGS)
                {
                    int gsIndex = SortData.FindIndex(x => x.Title == "Gameskeleton");
                    // With isROG the two titles above occupy indexes 0 and 1, so this item goes to
                    // 2; otherwise it goes to 1.
                    Move(SortData, gsIndex,isROG ? 2 : 1);
                }

                if (isZP)
                {
                    int zpIndex = SortData.FindIndex(x => x.Title == "Zephyrus S 15");
                    // The target follows the items already placed. isROG with isGS gives 3, isROG
                    // alone gives 2, isGS alone gives 2, and neither gives 1.
                    Move(SortData, zpIndex, isROG? (isGS? 3 : 2) : (isGS? 2 : 1));
                }

                return SortData;
            }
            catch (ArgumentNullException)
            {
                return null;
            }
        }

        /// <summary>
        /// For example, moving index 0 to 2 in [A,B,C,D] removes A to give [B,C,D], lowers newIndex
        /// to 1 and inserts to give [B,A,C,D].
        /// </summary>
        public static void Move<T>(List<T> list, int oldIndex, int newIndex)
        {
            T item = list[oldIndex];

            // remove the item from the list
            list.RemoveAt(oldIndex);

            // we should check to using the newIndex here in case the element is removed from e.g. a higher index to a lower index
            // then the total amount of items is now less than when we got the newIndex from the UI
            if (newIndex > oldIndex) newIndex--;

            // insert
            list.Insert(newIndex, item);
        }

        /// <summary>
        /// Finds the item with IndexOf; a null item or one not in the list leaves the list
        /// unchanged.
        /// </summary>
        public static void Move<T>(List<T> list, T item, int newIndex)
        {
            if (item != null)
            {
                int oldIndex = list.IndexOf(item);

                if (oldIndex > -1)
                {
                    // remove the item from the list
                    list.RemoveAt(oldIndex);

                    // we should check to using the newIndex here in case the element is removed from e.g. a higher index to a lower index
                    // then the total amount of items is now less than when we got the newIndex from the UI
                    if (newIndex > oldIndex) newIndex--;

                    // insert
                    list.Insert(newIndex, item);
                }
            }
        }


        /// <summary>
        /// Removes the item and reinserts it where BinarySearch places its title. The position is
        /// meaningful only when the remaining items are already ordered by title under
        /// string.Compare.
        /// </summary>
        public void SortLibraryItem(WallpaperModel item)
        {
            WallpaperItems.Remove(item);
            var newIndex = BinarySearch(WallpaperItems, item.Title);
            WallpaperItems.Insert(newIndex, item);
        }

        /// <summary>
        /// Returns the index of an equal title, or otherwise the insertion point left. For example,
        /// with titles [A,C,E] and x "D": index 1 ("C") moves left to 2, index 2 ("E") moves right
        /// to 1, and the loop ends returning 2. An empty collection returns 0.
        /// </summary>
        private int BinarySearch(ObservableCollection<WallpaperModel> items, string x)
        {
            if (x == null)
                throw new ArgumentNullException(nameof(x));
            int left = 0;
            int right = items.Count - 1;

            while (left <= right)
            {
                int index = (left + right) / 2;
                int res = string.Compare(x, items[index].Title);
                if (res == 0)
                    return index;
                if (res > 0)
                    left = index + 1;
                else
                    right = index - 1;
            }
            return left;
        }
    }
}
