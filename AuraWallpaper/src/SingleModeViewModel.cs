/*
 * Keeps the single-mode selection in static state and applies it. InitSingleMode restores the last
 * wallpaper and its effect from the INI file. WV_Single_Apply queues a request on the UI
 * dispatcher that sets wallpaper, effect and scaler, then calls ApplyWallpaper. ApplyWallpaper
 * switches the mode, saves settings, sends requests that depend on whether the effect is AuraSync,
 * draws on every screen and notifies the web view. ErrorHandle and ErrorEliminate form a pair: the
 * first moves AuraSync items to their previous effect and records their titles, and the second
 * swaps only those recorded items back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using System.Windows;
using AuraWallpaper.Properties;
using AuraWallpaper.Helpers;
using System.Windows.Threading;
using System.Threading;


namespace AuraWallpaper
{
    public class SingleModeViewModel
    {
        /// <summary>
        /// Shared by every method here and never null-checked, so InitSingleMode or WV_Single_Apply
        /// must assign it before SetEffect, SetScaler, ApplyWallpaper or the error handlers run.
        /// Both take it from WallpaperItems, so it is one of the library items.
        /// </summary>
        public static WallpaperModel CurrentWallpaper
        {
            set;
            get;
        }

        /// <summary>
        /// Set true only when ErrorHandle took the current wallpaper off AuraSync. ErrorEliminate
        /// acts only while it is true, then resets it.
        /// </summary>
        public static bool SwitchToECByErrorHandle = false;
        // Titles of the wallpapers ErrorHandle moved off AuraSync; only these are swapped back.
        private static List<string> SwitchedByErrorHandle = new List<string>();

        public static void InitSingleMode()
        {
            try
            {
                GlobalFunction.Logger.Info("[InitSingleMode] Start Init SingleMode. ");

                // Get Last-Used Wallpaper. If not available, assign the first wallpaper as Current_Wallpaper.
                var singleLastWallpaper = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(Program.IniManager.ReadIniFile("Settings", "SingleModeLastWallpaper", "Underground Hideout")));

                // The INI lookup falls back to the title "Underground Hideout", and an unmatched
                // title falls back to the first library item. With an empty library the indexer
                // throws, the catch below logs the error, and CurrentWallpaper is left unassigned.
                CurrentWallpaper = singleLastWallpaper ?? Program.WallpaperVM.WallpaperItems[0];
                GlobalFunction.Logger.Info("[InitSingleMode] Load Last Setting: Wallpaper -> " + CurrentWallpaper.Title);

                // Get Effect From the corresponding Wallpaper.
                SetEffect((EffectType)GlobalFunction.Effect_conversion(Program.IniManager.ReadIniFile(CurrentWallpaper.Title, "Effect", "Rainbow"), ConvertOptions.EnToEnum));
            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error("[InitSingleMode] Init SingleMode Fail, Error = {0}. ", e.Message);
            }
        }

        public static void WV_Single_Apply(string WallpaperName, EffectType effectType, WallpaperScaler scaler)
        {
            // BeginInvoke queues the work and returns at once, so this method returns before
            // anything is applied. All changes to CurrentWallpaper and the library then happen on
            // the UI thread.
            Application.Current.Dispatcher.BeginInvoke(
                   DispatcherPriority.Normal,
                   new ThreadStart(delegate
                   {
                       // An unknown title keeps the current wallpaper.
                       WallpaperModel targetWallpaper = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(WallpaperName));
                       if (targetWallpaper == null)
                       {
                           GlobalFunction.Logger.Warn("[WebviewRequest][SingleApplyEC] Wallpaper-> {0} not found, apply skipped.", WallpaperName);
                           return;
                       }
                       // The wallpaper is assigned first because SetEffect and SetScaler write to
                       // whatever CurrentWallpaper holds.
                       CurrentWallpaper = targetWallpaper;
                       SetEffect(effectType);
                       SetScaler(scaler);
                       string effectvalue = (string)GlobalFunction.Effect_conversion(effectType, ConvertOptions.EnumToEn);
                       GlobalFunction.Logger.Info("[WebviewRequest][SingleApplyEC] Wallpaper-> {0}, effect-> {1}", WallpaperName, effectvalue);

                       WebViewSocketListener.UpdateWallpapers(false);
                       ApplyWallpaper(); // 變更單模桌面桌布時處理ini設定及桌布和模式狀態的正確性。
                   }
               ));
        }

        /// <summary>
        /// PreEffect changes only when the effect actually changes. For example, going from Rainbow
        /// to AuraSync leaves Effect AuraSync and PreEffect Rainbow; applying AuraSync again keeps
        /// PreEffect at Rainbow instead of overwriting it with AuraSync.
        /// </summary>
        public static void SetEffect(EffectType effectType)
        {
            //Put current Wallpaper effect into preEffect Setting.
            if (CurrentWallpaper.Effect != effectType)
            {
                CurrentWallpaper.PreEffect = CurrentWallpaper.Effect;
            }
            CurrentWallpaper.Effect = effectType;
            CurrentWallpaper.IsShowNew = false;
        }

        public static void SetScaler(WallpaperScaler scaler)
        {
            CurrentWallpaper.Scaler = scaler;
        }

        /// <summary>
        /// IngroupFromAC skips the screen-registry write and both the Rescan and Ingroup requests.
        /// Every other behavior, including the SaveIni default and Normal, takes the full path.
        /// PrintandSaveIniSetting runs in all cases, so the INI is written even with Normal.
        /// </summary>
        public static void ApplyWallpaper(SetupWallpaperBehavior behavior = SetupWallpaperBehavior.SaveIni)
        {
            var isIngroupFromAC = behavior == SetupWallpaperBehavior.IngroupFromAC;

            //set
            GlobalFunction.SetCurrentMode(DisplayMode.Single);
            GlobalFunction.CheckPremodeIsCarousel(isIngroupFromAC);
            PrintandSaveIniSetting();

            // 只有非同步呼叫函式時須執行。
            if (!isIngroupFromAC)
            {
                GlobalFunction.RegHelper.SetScreenRegistry(DisplayMode.Single, CurrentWallpaper);
            }

            if (CurrentWallpaper.Effect == EffectType.AuraSync)
            {
                if (!isIngroupFromAC)
                {
                    GlobalFunction.ACS_SendRequest(ACSAuraRequest.Rescan);
                }
                GlobalFunction.Logger.Info("[SingleModeViewModel][ApplyWallpaper] StartAuraSyncMode.");
                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(true);
            }
            else
            {
                GlobalFunction.Logger.Info("[SingleModeViewModel][ApplyWallpaper] StartECmode.");
                // ErrorHandle sets SyncStatus to UNSYNC before calling here, so on that path no
                // Ingroup request is sent.
                if (GlobalVariable.SyncStatus != AuraSyncStatus.UNSYNC)
                {
                    // 只有非同步呼叫函式時須執行。
                    if (!isIngroupFromAC)
                    {
                        GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup);
                    }
                }

                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(false);
            }

            // Runs after the mode, INI and registry updates; the web view is told about the
            // wallpaper and mode only after it is drawn.
            SetWallpaper();

            // For webview
            DisableShowNew();
            GlobalFunction.SetAWP_to_MSWP(DisplayMode.Single);
            WebViewSocketListener.UpdateMode(DisplayMode.Single);
        }

        public static void SetWallpaper()
        {
            // Every screen in GlobalVariable.CurrentScreens gets the same wallpaper; with no
            // screens, nothing is drawn.
            for (var i = 0; i < GlobalVariable.CurrentScreens.Count; i++)
            {
                SetupWallpaper.SetWallpaper(DisplayMode.Single, GlobalVariable.CurrentScreens[i], CurrentWallpaper);
            }
        }

        /// <summary>
        /// Change back from the normal mode to Aurasync
        /// </summary>
        public static void ErrorEliminate()
        {
            GlobalFunction.Logger.Info("[SingleModeViewModel][ErrorEliminate] ErrorEliminate invoked .");

            // 條件判斷：前一設定是即時燈效 且 已暫時調整為EC
            if (CurrentWallpaper.PreEffect == EffectType.AuraSync && SwitchToECByErrorHandle == true)
            {
                // AWPs：即時燈效 -> AC異常退出 -> 開啟寵物會預設為EC(預期的設定是保持原樣(即時燈效))
                foreach (var libraryItem in Program.WallpaperVM.WallpaperItems)
                {
                    // The title check limits the swap to items ErrorHandle recorded, so items
                    // whose PreEffect is AuraSync for other reasons stay as they are. For example,
                    // ErrorHandle turned Effect AuraSync / PreEffect Rainbow into Rainbow /
                    // AuraSync, and this swap restores AuraSync / Rainbow.
                    if (libraryItem.PreEffect == EffectType.AuraSync && SwitchedByErrorHandle.Contains(libraryItem.Title))
                    {
                        //Put current Wallpaper effect into preEffect Setting.
                        EffectType tmpEffect = libraryItem.Effect;

                        libraryItem.Effect = libraryItem.PreEffect;
                        libraryItem.PreEffect = tmpEffect;
                    }
                }
                // The record is cleared and SyncStatus set to SYNC before ApplyWallpaper, which
                // then takes the AuraSync branch for the restored current wallpaper. If
                // ErrorHandle found the current wallpaper not on AuraSync, the flag stayed false
                // and the recorded titles are not restored here.
                SwitchedByErrorHandle.Clear();
                GlobalVariable.SyncStatus = AuraSyncStatus.SYNC;
                ApplyWallpaper();
                SwitchToECByErrorHandle = false;
            }

            // Update AC WebView Library
            // For first ROG Flow, skip the call if AC without WebView(UWP)
            if (GlobalVariable.IsACUWPExist == 1)
            {
                WebViewSocketListener.UpdateWallpapers(true);
                GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATEWALLPAPERS, true);
            }
        }


        public static void ErrorHandle()
        {
            GlobalFunction.Logger.Info("[SingleModeViewModel][ErrorHandle] ErrorHandle invoked .");

            // Captured before the loop, because the loop also swaps the current wallpaper's own
            // effect.
            bool is_effect_aurasync = CurrentWallpaper.Effect == EffectType.AuraSync;

            foreach (var libraryItem in Program.WallpaperVM.WallpaperItems)
            {
                if (libraryItem.Effect == EffectType.AuraSync)
                {
                    //Put current Wallpaper effect into preEffect Setting.
                    EffectType tmpEffect = libraryItem.Effect;

                    libraryItem.Effect = libraryItem.PreEffect;
                    libraryItem.PreEffect = tmpEffect;
                    // Titles are appended on every call, so repeated calls without ErrorEliminate
                    // can record a title more than once; the Contains check in ErrorEliminate is
                    // unaffected.
                    SwitchedByErrorHandle.Add(libraryItem.Title);
                }
            }

            // Only when the current wallpaper was on AuraSync is it redrawn, with SyncStatus
            // already UNSYNC and the Normal behavior, and the flag set for ErrorEliminate.
            if (is_effect_aurasync)
            {
                GlobalVariable.SyncStatus = AuraSyncStatus.UNSYNC;
                ApplyWallpaper(SetupWallpaperBehavior.Normal);
                // AWPs：即時燈效 -> AC異常退出 -> 開啟寵物會預設為EC(預期的設定是保持原樣(即時燈效))
                SwitchToECByErrorHandle = true;
            }
        }

        /// <summary>
        /// Print out Settings and write into INI.
        /// </summary>
        public static void PrintandSaveIniSetting()
        {
            // Logged under the ApplyWallpaper tag because ApplyWallpaper is the caller here.
            GlobalFunction.Logger.Info("[SingleModeViewModel][ApplyWallpaper] -----------------Settings----------------");
            GlobalFunction.Logger.Info("[SingleModeViewModel][ApplyWallpaper] CurrentWallpaper: {0}", CurrentWallpaper.Title);
            GlobalFunction.Logger.Info("[SingleModeViewModel][ApplyWallpaper] Effect: {0}", CurrentWallpaper.Effect);
            GlobalFunction.Logger.Info("[SingleModeViewModel][ApplyWallpaper] Scaler: {0}", GlobalFunction.StrScaler_WPF2En(CurrentWallpaper.Scaler));
            GlobalFunction.Logger.Info("[SingleModeViewModel][ApplyWallpaper] -----------------Settings----------------");
            //Save Setting.
            string currentEffect = (string)GlobalFunction.Effect_conversion(CurrentWallpaper.Effect, ConvertOptions.EnumToEn);
            string preEffect = (string)GlobalFunction.Effect_conversion(CurrentWallpaper.PreEffect, ConvertOptions.EnumToEn);
            // All keys go under a section named by the wallpaper title, which is also what
            // ScanWallpaperFolder and InitSingleMode read back. IsShowNew is always stored as
            // false, matching SetEffect clearing the flag.
            Program.IniManager.WriteIniFile(CurrentWallpaper.Title, "Effect", currentEffect);
            Program.IniManager.WriteIniFile(CurrentWallpaper.Title, "PreEffect", preEffect);
            Program.IniManager.WriteIniFile(CurrentWallpaper.Title, "IsShowNew", "false");
            Program.IniManager.WriteIniFile(CurrentWallpaper.Title, "Scaler", GlobalFunction.StrScaler_WPF2En(CurrentWallpaper.Scaler));
            Program.IniManager.WriteIniFile("Settings", "SingleModeLastWallpaper", CurrentWallpaper.Title);
            // AWPs：修正AC Web-View側邊列表未跟隨模式更改的問題。
            GlobalFunction.ACS_SendRequest(ACSAuraRequest.Data_Name_Effect, false, "Name," + CurrentWallpaper.Title + "|Effect," + currentEffect);
        }

        /// <summary>
        /// Sends the web view the current title and effect with isShowNew false, serialized as
        /// JSON, to match the INI value written by PrintandSaveIniSetting.
        /// </summary>
        private static void DisableShowNew()
        {
            string currentEffect = (string)GlobalFunction.Effect_conversion(CurrentWallpaper.Effect, ConvertOptions.EnumToEn);
            var json = new WVSetWallpaper() { WallpaperName = CurrentWallpaper.Title, effect = currentEffect, isShowNew = false };
            string str = JsonConvert.SerializeObject(json);
            GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.SETWALLPAPER, str);
        }
    }
}
