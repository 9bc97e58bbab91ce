/*
 * Builds the wallpaper library by scanning installed and user content folders for subfolders that
 * hold a config.json and a background image, turning each into a WallpaperModel and ordering the
 * list by folder creation time with some titles pinned to the front. WallpaperViewModel fills
 * WallpaperItems in its constructor, which blocks until at least one content folder is found.
 * SingleMode keeps the current wallpaper in static state and restores the last choice from the ini
 * store. It applies a choice by saving settings, writing registry values, sending requests and
 * setting each screen's wallpaper. ErrorHandle and ErrorEliminate move wallpapers off the sync
 * effect and back; they share SwitchedByErrorHandle and SwitchToECByErrorHandle, so ErrorEliminate
 * undoes only what ErrorHandle recorded.
 */
using EasyPipes;
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;

using Microsoft.Win32;
using static AuraWallpaper.GlobalFunction;
using AuraWallpaper.Helpers;
using AuraWallpaper.Properties;
using System.Windows.Threading;
using Newtonsoft.Json;
using static AuraWallpaper.GlobalVariable;

namespace AuraWallpaper
{
    public class WallpaperViewModel
    {
        #region --variable && function--
        /// <summary>
        /// Folders whose immediate subfolders are scanned. initWVM appends to it on every attempt,
        /// so the constructor recreates it before each retry to keep paths from being listed twice.
        /// </summary>
        private List<String> wallpaperScanFolders = new List<string>();
        #endregion

        #region --Constructor--
        /// <summary> Initialize WallpaperViewModel</summary>
        public WallpaperViewModel()
        {
            // Retries once a second until initWVM finds an installed or user content folder; the
            // constructing thread stays blocked until then.
            while (!initWVM())
            {
                Logger.Warn("There is no content......");
                Thread.Sleep(1000);
                wallpaperScanFolders = new List<string>();
            }
            // Runs only after a successful attempt, so the folder list holds just the paths from
            // that attempt.
            initWallpaperItem();
        }

        /// <summary> Initialize at least one Installed folder </summary>
        private bool initWVM()
        {
            string accountID = ACSSocketClient.BriveriaUserId;

            // Root of the system drive, e.g. "C:\" when the system directory is on drive C, so the
            // concatenations below need no separator after it.
            string systemDriveRoot = Path.GetPathRoot(System.Environment.SystemDirectory);
            string WPinstalleDir = systemDriveRoot + "Program Files\\BRIVERIA\\Aura Wallpaper Service\\Wallpaper"; // Original directory.
            bool isWPinstalleDirExist = Directory.Exists(WPinstalleDir);
            // Added even when absent; ScanWallpaperFolders logs and skips a folder it cannot list.
            wallpaperScanFolders.Add(WPinstalleDir);

            string allUserFolder = systemDriveRoot + "ProgramData\\BRIVERIA\\Aura Wallpaper Creator\\Wallpaper"; // All User directory.
            // Scanned like the others, but whether it exists has no effect on the return value.
            wallpaperScanFolders.Add(allUserFolder);

            string WPexDir = string.Empty;
            bool isWPexDirExist = false;
            //Find UserContent folder.
            try
            {
                // An account ID counts as set unless it is empty or the literal text "null". A set
                // ID picks that account's folder under the current package; otherwise the first
                // user folder under a fixed package path is taken.
                if(accountID != "" && accountID != "null")
                {
                    string ACpackageFamilyName = GetCurrentACPFN();
                    WPexDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\" + ACpackageFamilyName + @"\LocalState\UserContent\" + accountID + @"\aura_wallpaper");
                    wallpaperScanFolders.Add(WPexDir);
                }
                else
                {
                    // ElementAt(0) throws when UserContent has no subfolders, and the enumeration
                    // throws when UserContent is missing; either way the catch runs with WPexDir
                    // still empty.
                    WPexDir = Directory.EnumerateDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\B9ECED6F.ArmouryCrate_qmba6cd70vzyy\LocalState\UserContent")).Select(dir => dir).ElementAt(0) + @"\aura_wallpaper";
                    wallpaperScanFolders.Add(WPexDir);
                }

                // Listing the content folder also tests that it exists: a missing folder throws
                // before isWPexDirExist is set, and the catch rechecks with Directory.Exists. The
                // list and its count are shared through GlobalVariable.
                GlobalVariable.ACContentDirs = new List<string>(Directory.EnumerateDirectories(WPexDir));
                GlobalVariable.ACContentDirCount = GlobalVariable.ACContentDirs.Count;
                isWPexDirExist = true;
            }
            catch (Exception e)
            {
                isWPexDirExist = Directory.Exists(WPexDir);
                Logger.Info("[WallpaperViewModel] ContentFolder 不存在");
            }

            // True if either folder exists, e.g. a machine with only user content still succeeds.
            return (isWPinstalleDirExist || isWPexDirExist);
        }

        /// <summary> Initialize built-in wallpaper from installed folder</summary>
        private void initWallpaperItem()
        {
            // ScanWallpaperFolders returns the list already sorted, so items are appended in their
            // final order.
            foreach (WallpaperModel newitem in ScanWallpaperFolders(wallpaperScanFolders))
                WallpaperItems.Add(newitem);
            Logger.Info(String.Format("[initWallpaperItem] Wallpaper Counts: {0}",WallpaperItems.Count));
        }

        #endregion
        /// <summary>
        /// Assigning a different collection only swaps the stored reference; code that reads
        /// WallpaperItems later, such as SingleMode, sees whichever collection is current.
        /// </summary>
        public ObservableCollection<WallpaperModel> WallpaperItems
        {
            get
            {
                return _wallpaperItems;
            }
            set
            {
                if (value != _wallpaperItems)
                {
                    _wallpaperItems = value;
                }
            }
        }
        private ObservableCollection<WallpaperModel> _wallpaperItems = new ObservableCollection<WallpaperModel>();


        /// <summary>
        /// Collects each folder's immediate subfolders, scans each as a possible wallpaper and
        /// returns the sorted results. A folder that cannot be listed is logged and skipped instead
        /// of ending the scan.
        /// </summary>
        public List<WallpaperModel> ScanWallpaperFolders(List<String> folderPaths)
        {
            // Get all child folders
            var directories = new List<String[]>();
            for (int i = 0; i < folderPaths.Count; i++)
            {
                try
                {
                    directories.Add(Directory.GetDirectories(folderPaths[i], "*", SearchOption.TopDirectoryOnly));
                    Directory.GetCreationTime(folderPaths[i]);
                }
                catch (Exception e)
                {
                    GlobalFunction.Logger.Error("Skipping wp folder-scan:" + e.ToString());
                }
            }
            // Read wallpaper
            var wallpapers = new List<WallpaperModel>();
            for (int j = 0; j < directories.Count; j++)
            {
                for (int k = 0; k < directories[j].Length; k++)
                {
                    //Get folder creation time
                    string wallpaperFolder = directories[j][k];
                    // Becomes DirCreatTime on the model, the base sort key in SortWallpapers.
                    DateTime creationTime = Directory.GetCreationTime(wallpaperFolder);

                    // Passing false makes the new badge come from the ini store rather than being
                    // forced on.
                    WallpaperModel result = ScanWallpaperFolder(wallpaperFolder, creationTime, false);
                    if (result != null)
                        wallpapers.Add(result);
                }
            }
            return SortWallpapers(wallpapers);
        }

        /// <summary>
        /// Turns one folder into a WallpaperModel. The folder needs a config.json and, anywhere
        /// beneath it, a file whose path ends in aura_bg.png; otherwise null is returned.
        /// </summary>
        public static WallpaperModel ScanWallpaperFolder(string folderPath, DateTime dt, bool isShowNew = false)
        {
            if (File.Exists(Path.Combine(folderPath, "config.json")))
            {
                ConfigJsonModel aweConfig = null;
                String vPath = null;
                EffectType effectType = EffectType.Rainbow;
                EffectType preEffectType = EffectType.Rainbow;
                WallpaperScaler wallpaperScaler = WallpaperScaler.UniformToFill;
                // With isShowNew true the badge stays on and the stored value is never read.
                bool isHotWP = isShowNew;
                bool isExWP = false;
                bool isBuiltInWP = false;
                try
                {
                    string folderName = new DirectoryInfo(folderPath).Name;
                    // Exact, case-sensitive folder names mark built-in wallpapers.
                    if (folderName == "ROG_01_Underground Hideout" ||
                        folderName == "ROG_02_ROG City Light" ||
                        folderName == "TUF_01_TUF GAMING")
                        isBuiltInWP = true;

                    aweConfig = JsonStorage<ConfigJsonModel>.LoadData(Path.Combine(folderPath, "config.json"));
                    // EndsWith is case-sensitive and matches any file name that merely ends with
                    // aura_bg.png, in any subfolder.
                    string p_AuraBGPath = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith("aura_bg.png")).FirstOrDefault();
                    if (p_AuraBGPath == null)
                    {
                        return null;
                    }

                    var videoPaths = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith(".mp4"));
                    if (videoPaths != null && videoPaths.FirstOrDefault() != null)
                    {
                        // When several videos exist, enumeration order decides which one is used.
                        vPath = videoPaths.ToList()[0];
                    }

                    var backfillPath = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith("AWEBackFill.json"));
                    // A wallpaper counts as external when an AWEBackFill.json file lies beneath it
                    // or its path contains the all-user creator folder.
                    bool isInAllUserFolder = folderPath.Contains(Path.GetPathRoot(System.Environment.SystemDirectory) + @"ProgramData\BRIVERIA\Aura Wallpaper Creator");
                    if (backfillPath.FirstOrDefault() != null || isInAllUserFolder)
                    {
                        isExWP = true;
                    }

                    // The ini lookups are keyed by the config's Name, so two folders with the same
                    // name share effect, badge and scaler settings.
                    effectType = IniHelper.LoadEffectByWallpaperName(aweConfig.Name);
                    preEffectType = IniHelper.LoadPreEffectByWallpaperName(aweConfig.Name);
                    
                    if (!isShowNew)
                        isHotWP = IniHelper.LoadIsShowNewByWallpaperName(aweConfig.Name);

                    wallpaperScaler = IniHelper.LoadScalerByWallpaperName(aweConfig.Name);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }

                // An exception after the config loads still yields a model: fields not yet read
                // keep their defaults, e.g. Rainbow for both effects and UniformToFill for the
                // scaler.
                if (aweConfig != null)
                {
                    return new WallpaperModel(aweConfig, folderPath, vPath, preEffectType, effectType, isHotWP, wallpaperScaler, dt, isExWP, isBuiltInWP);
                }
            }
            else
            {
                Logger.Info("Not a wallpaper folder, skipping:- " + folderPath);
            }
            return null;
        }

        /// <summary>
        /// Orders by creation time, then pins known titles to the front. With the first folder
        /// present and both later titles found, the result starts with its two titles at 0 and 1,
        /// then the later two at 2 and 3; without it or the single-title group, the later two go to
        /// 1 and 2.
        /// </summary>
        private List<WallpaperModel> SortWallpapers(List<WallpaperModel> data)
        {
            // Presence is tested by folder name, but the items are then found by Title; a title
            // that is not found is left where it is.
            var isExistROG_Wallpaper = data.Exists(x => new DirectoryInfo(x.AWPInfoFolderPath).Name == "ROG_01_Underground Hideout");
            var isExistTUF_Wallpaper = data.Exists(x => new DirectoryInfo(x.AWPInfoFolderPath).Name == "TUF_01_TUF GAMING");
            var isExistGameskeleton = data.Exists(x => x.Title == "Gameskeleton");
            var isExistZephyrus = data.Exists(x => x.Title == "Zephyrus S 15");


            try
            {
                // OrderBy is stable, so folders with equal creation times keep their scan order.
                var tmpData = data.OrderBy(x => x.DirCreatTime).ToList();
                
                if (isExistROG_Wallpaper)
                {
                    int oldIndex = tmpData.FindIndex(x => x.Title == "Underground Hideout");
                    if (oldIndex != -1) Move(tmpData, oldIndex, 0);
                    int oldIndex2 = tmpData.FindIndex(x => x.Title == "ROG City Lights");
                    if (oldIndex2 != -1) Move(tmpData, oldIndex2, 1);
                }
                else if (isExistTUF_Wallpaper)
                {
                    int oldIndex = tmpData.FindIndex(x => x.Title == "TUF GAMING");
                    if (oldIndex != -1) Move(tmpData, oldIndex, 0);
                }
                //Modify Order
                if (isExistGameskeleton)
                {
                    int oldIndex = tmpData.FindIndex(x => x.Title == "Gameskeleton");
                    // The target is the first slot after the earlier pins: 2 after the two-title
                    // group, else 1. These moves go from a later index to an earlier one, so Move
                    // applies no adjustment.
                    Move(tmpData, oldIndex, (isExistROG_Wallpaper) ? 2 : 1);
                }
                if (isExistZephyrus)
                {
                    int oldIndex = tmpData.FindIndex(x => x.Title == "Zephyrus S 15");
                    Move(tmpData, oldIndex, (isExistROG_Wallpaper) ? (isExistGameskeleton ? 3 : 2) : (isExistGameskeleton ? 2 : 1));
                }
                return tmpData;
            }
            catch (ArgumentNullException)
            {
                return null;
            }
        }
        /// <summary>
        /// Removes the item and reinserts it; when moving forward the target drops by one because
        /// removal shifted later items. E.g. [A,B,C,D] with oldIndex 0 and newIndex 2 gives
        /// [B,A,C,D], with A at index 1. An out-of-range oldIndex throws.
        /// </summary>
        public static void Move<T>(List<T> list, int oldIndex, int newIndex)
        {
            // exchange positions:
            T tmp = list[oldIndex];
            list.RemoveAt(oldIndex);
            if (newIndex > oldIndex) newIndex--;
            // the actual index could have shifted due to the removal
            list.Insert(newIndex, tmp);
        }
        /// <summary>
        /// Same move located by value: IndexOf finds the first equal item, and a null item or one
        /// not in the list leaves the list unchanged.
        /// </summary>
        public static void Move<T>(List<T> list, T item, int newIndex)
        {
            if (item != null)
            {
                var oldIndex = list.IndexOf(item);
                if (oldIndex > -1)
                {
                    list.RemoveAt(oldIndex);
                    if (newIndex > oldIndex) newIndex--;
                    // the actual index could have shifted due to the removal
                    list.Insert(newIndex, item);
                }
            }

        } // end Move

        /// <summary>
        /// Repositions an item by title. Order holds only if the rest of the collection is already
        /// sorted with the comparison BinarySearch uses; an item that was not in the collection is
        /// still inserted.
        /// </summary>
        public void SortLibraryItem(WallpaperModel item)
        {
            WallpaperItems.Remove(item);
            int newIndex = BinarySearch(WallpaperItems, item.Title);
            WallpaperItems.Insert(newIndex, item);
        }

        /// <summary>
        /// Returns the index of an equal title, or where x would be inserted. E.g. titles [Alpha,
        /// Delta, Omega] and x "Beta": i=1 sorts below Delta so hi=0; i=0 sorts above Alpha so
        /// lo=1; the loop ends and returns 1. string.Compare uses the current culture.
        /// </summary>
        private int BinarySearch(ObservableCollection<WallpaperModel> items, string x)
        {
            if (x == null)
                throw new ArgumentNullException("x");

            int lo = 0;
            // An empty collection gives hi = -1, skips the loop and returns 0.
            int hi = items.Count - 1;
            while (lo <= hi)
            {
                int i = (lo + hi) / 2;
                int comparison = string.Compare(x, items[i].Title);
                if (comparison == 0) return i;
                if (comparison > 0)
                    lo = i + 1;
                else
                    hi = i - 1;
            }
            return lo;
        }

    }

    #region ---- SingleMode.cs ----
    public class SingleMode
    {
        /// <summary>
        /// The wallpaper every SingleMode method reads and changes. It is null until InitSingleMode
        /// or WV_Single_Apply sets it, and the other methods dereference it without a check.
        /// </summary>
        public static WallpaperModel CurrentWallpaper { get; set; }
        /// <summary>
        /// Set by ErrorHandle only when the current wallpaper was on the sync effect;
        /// ErrorEliminate requires it before swapping back and clears it afterwards.
        /// </summary>
        public static bool SwitchToECByErrorHandle = false;
        // Titles of the wallpapers ErrorHandle moved off AuraSync; only these are swapped back.
        private static List<string> SwitchedByErrorHandle = new List<string>();

        // Init SingleMode Current WP
        public static void InitSingleMode()
        {
            // An empty library makes the index-0 fallback throw; the catch logs it and
            // CurrentWallpaper keeps its earlier value.
            try
            {
                Logger.Info("[InitSingleMode] Start Init SingleMode. ");

                // Load last wallpaper title
                WallpaperModel targetWallpaper = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(IniHelper.LoadSingleModeLastWallpaper()));

                // Apply last wallpaper
                CurrentWallpaper = (targetWallpaper != null) ?
                                    targetWallpaper :
                                    Program.WallpaperVM.WallpaperItems[0];

                Logger.Info("[InitSingleMode] Load Last Setting: Wallpaper -> " + CurrentWallpaper.Title);
            }
            catch (Exception e)
            {
                Logger.Error("[InitSingleMode] Init SingleMode Fail, Error = {0}. ", e.Message);
            }
        }

        public static void WV_Single_Apply(string WallpaperName, EffectType effectType, WallpaperScaler scaler)
        {
            // Queued on the UI dispatcher, so the method returns before anything is applied and
            // the collection is read on the thread that owns it.
            Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Normal, (ThreadStart)delegate ()
            {
                // Exact, case-sensitive title match. An unknown title keeps the current wallpaper.
                WallpaperModel targetWallpaper = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(WallpaperName));
                if (targetWallpaper == null)
                {
                    Logger.Warn("[WebviewRequest][SingleApplyEC] Wallpaper-> {0} not found, apply skipped.", WallpaperName);
                    return;
                }
                CurrentWallpaper = targetWallpaper;

                // Effect and scaler are set before ApplyWallpaper, which saves them and branches
                // on the effect.
                SetEffect(effectType);
                SetScaler(scaler);
                string str_effect = (string)Effect_conversion(effectType, ConvertOptions.EnumToEn);

                Logger.Info("[WebviewRequest][SingleApplyEC] Wallpaper-> {0}, effect-> {1}",WallpaperName, str_effect);

                WebViewSocketListener.UpdateWallpapers(false);
                ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
            });
        }

        /// <summary>
        /// PreEffect is overwritten only on a real change, so applying the same effect twice keeps
        /// the effect to return to. E.g. Rainbow, then sync, then sync again leaves PreEffect at
        /// Rainbow.
        /// </summary>
        public static void SetEffect(EffectType effectType)
        {
            if (CurrentWallpaper.Effect != effectType) {
                CurrentWallpaper.PreEffect = CurrentWallpaper.Effect;
            }
            CurrentWallpaper.Effect = effectType;
            CurrentWallpaper.IsShowNew = false;
        }

        public static void SetScaler(WallpaperScaler scaler)
        {
            CurrentWallpaper.Scaler = scaler;
        }

        // Change SingleMode state
        public static void ApplyWallpaper(SetupWallpaperBehavior behavior = SetupWallpaperBehavior.SaveIni)
        {
            // IngroupFromAC skips the registry write and both ACS_SendRequest calls below; the
            // other steps still run.
            var isIngroupFromAC = (behavior == SetupWallpaperBehavior.IngroupFromAC);

            SetCurrentMode(DisplayMode.Single);
            CheckPremodeIsCarousel(isIngroupFromAC);
            // Saves this wallpaper's settings and its title, which InitSingleMode reads on the
            // next start.
            PrintandSaveIniSetting();

            // Set registries
            if(!isIngroupFromAC)
                RegHelper.SetScreenRegistry(DisplayMode.Single, CurrentWallpaper);

            if (CurrentWallpaper.Effect == EffectType.AuraSync)
            {
                if (!isIngroupFromAC)
                    ACS_SendRequest(ACSAuraRequest.Rescan, false, "");

                Logger.Info("[SingleModeViewModel][ApplyWallpaper] StartAuraSyncMode.");

                RegHelper.UpdateRegistrySocketFlag(true);
            }
            else
            {
                Logger.Info("[SingleModeViewModel][ApplyWallpaper] StartECmode.");

                // Leaving the sync effect sends Ingroup unless SyncStatus is already UNSYNC, which
                // ErrorHandle sets before it calls here.
                if (SyncStatus != AuraSyncStatus.UNSYNC && !isIngroupFromAC)
                    ACS_SendRequest(ACSAuraRequest.Ingroup, false, "");

                RegHelper.UpdateRegistrySocketFlag(false);
            }

            SetAWP_to_MSWP(DisplayMode.Single);

            SetWallpaper();
            DisableShowNew();

            CollectUserbehavior(DisplayMode.Single);

            WebViewSocketListener.UpdateMode(DisplayMode.Single);
            GlobalFunction.SendSCCommandToSession0(Session0.SendCurrentModeToEditor);

        }

        // Check every screen, then set wallpaper
        public static void SetWallpaper()
        {
            // Applies the same wallpaper to each screen in CurrentScreens; an empty list sets
            // nothing.
            for (int i = 0; i < CurrentScreens.Count; i++)
                SetupWallpaper.SetWallpaper(DisplayMode.Single, CurrentScreens[i], SingleMode.CurrentWallpaper);
        }

        /// <summary>
        /// Swapping Effect and PreEffect again restores each recorded pair, e.g. Rainbow/sync after
        /// the error becomes sync/Rainbow.
        /// </summary>
        public static void ErrorEliminate()
        {
            Logger.Info("[SingleModeViewModel][ErrorEliminate] ErrorEliminate invoked .");
            // Only the items ErrorHandle swapped are swapped back; one the user moved off AuraSync
            // through SetEffect keeps its effect.
            if (SingleMode.CurrentWallpaper.PreEffect == EffectType.AuraSync && SwitchToECByErrorHandle)
            {
                // Restore the sync effect on every wallpaper that was switched away from it.
                foreach (WallpaperModel item in Program.WallpaperVM.WallpaperItems)
                {
                    if (item.PreEffect == EffectType.AuraSync && SwitchedByErrorHandle.Contains(item.Title))
                    {
                        EffectType tmpEffect = item.Effect;
                        item.Effect = item.PreEffect;
                        item.PreEffect = tmpEffect;
                    }
                }
                // Clearing the record means a later call without a new ErrorHandle swaps nothing
                // back.
                SwitchedByErrorHandle.Clear();
                GlobalVariable.SyncStatus = AuraSyncStatus.SYNC;
                // SaveIni is not IngroupFromAC, so registry writes and requests run as for a user
                // apply; the flag is cleared only after the apply.
                SingleMode.ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                SwitchToECByErrorHandle = false;
            }
            // Runs whether or not anything was restored, whenever IsACUWPExist is 1.
            if (IsACUWPExist == 1)
            {
                WebViewSocketListener.UpdateWallpapers(true);
                SendWebViewSyncMsg(WVMSG_TYPE.UPDATEWALLPAPERS, true);
            }
        }
        /// <summary>
        /// Swaps Effect and PreEffect on every item on the sync effect and records its title, e.g.
        /// sync/Rainbow becomes Rainbow/sync. The current wallpaper is reapplied only if it was on
        /// sync; SyncStatus is set to UNSYNC first so ApplyWallpaper skips the Ingroup request.
        /// </summary>
        public static void ErrorHandle()
        {
            Logger.Info("[SingleModeViewModel][ErrorHandle] ErrorHandle invoked .");
            // Captured before the loop, because the loop changes the current wallpaper's Effect
            // when it is in the collection.
            bool isCurrentAuraSync = CurrentWallpaper.Effect == EffectType.AuraSync;
            //  Sync WP err, switch back to the previous effect.
            foreach (WallpaperModel item in Program.WallpaperVM.WallpaperItems)
            {
                if (item.Effect == EffectType.AuraSync)
                {
                    EffectType tmpEffect = item.Effect;
                    item.Effect = item.PreEffect;
                    item.PreEffect = tmpEffect;
                    SwitchedByErrorHandle.Add(item.Title);
                }
            }

            if (isCurrentAuraSync)
            {
                GlobalVariable.SyncStatus = AuraSyncStatus.UNSYNC;
                SingleMode.ApplyWallpaper(SetupWallpaperBehavior.Normal);
                SwitchToECByErrorHandle = true;
            }
        }

        /// <summary>
        /// Logs the current settings, stores effect, previous effect, a cleared new badge and
        /// scaler under the title, saves the title as the last wallpaper, and sends
        /// "Name,&lt;title&gt;|Effect,&lt;effect&gt;".
        /// </summary>
        public static void PrintandSaveIniSetting()
        {
            Logger.Info("[SingleModeViewModel][ApplyWallpaper] -----------------Settings----------------");
            Logger.Info("[SingleModeViewModel][ApplyWallpaper] CurrentWallpaper: {0}", CurrentWallpaper.Title);
            Logger.Info("[SingleModeViewModel][ApplyWallpaper] Effect: {0}", CurrentWallpaper.Effect);
            Logger.Info("[SingleModeViewModel][ApplyWallpaper] Scaler: {0}", StrScaler_WPF2En(CurrentWallpaper.Scaler));
            Logger.Info("[SingleModeViewModel][ApplyWallpaper] -----------------Settings----------------");

            // Save Ini
            IniHelper.SaveEffectByWallpaperName(SingleMode.CurrentWallpaper.Title, SingleMode.CurrentWallpaper.Effect);
            IniHelper.SavePreEffectByWallpaperName(SingleMode.CurrentWallpaper.Title, SingleMode.CurrentWallpaper.PreEffect);
            IniHelper.SaveIsShowNewByWallpaperName(SingleMode.CurrentWallpaper.Title, false);
            IniHelper.SaveScalerByWallpaperName(SingleMode.CurrentWallpaper.Title, SingleMode.CurrentWallpaper.Scaler);
            IniHelper.SaveSingleModeLastWallpaper(SingleMode.CurrentWallpaper.Title);
            string str_effect = (string)Effect_conversion(CurrentWallpaper.Effect, ConvertOptions.EnumToEn);
            ACS_SendRequest(ACSAuraRequest.Data_Name_Effect, false, $"Name,{CurrentWallpaper.Title}|Effect,{str_effect}");
        }
        /// <summary>
        /// Sends the web view a message that this wallpaper has no new badge; the model's own flag
        /// is cleared in SetEffect.
        /// </summary>
        private static void DisableShowNew()
        {
            string str_effect = (string)Effect_conversion(CurrentWallpaper.Effect, ConvertOptions.EnumToEn);
            string effs = JsonConvert.SerializeObject(new WVSetWallpaper { WallpaperName = CurrentWallpaper.Title, effect = str_effect, isShowNew = false });
            GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.SETWALLPAPER, effs);
        }

    }
    #endregion
}
