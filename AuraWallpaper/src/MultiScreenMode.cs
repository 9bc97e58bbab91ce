/*
 * Manages multi-screen mode, where each screen has its own wallpaper, effect, scaler and apply
 * flag stored in the ini file under its device name. InitMultiScreen restores these at startup,
 * and SetEffectScaler or SetEffectByScreen change them. ApplyWallpaper saves them, sets the Aura
 * sync state from the first screen's effect and applies or ends each screen's wallpaper.
 * ErrorHandle and ErrorEliminate form a pair: the first moves screens off AuraSync by swapping
 * Effect and PreEffect, and it records those screens in SwitchedByErrorHandle. The second swaps
 * only those recorded screens back.
 */
using AuraWallpaper.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using static AuraWallpaper.GlobalFunction;

namespace AuraWallpaper
{
    public class MultiScreenMode
    {

        //MultiScreen Init Fun
        //StartUp時 重新設定上次結束時的全螢幕設定
        public static void InitMultiScreen()
        {
            GlobalFunction.Logger.Info("[InitMultiScreen] Start Init MultiScreen. ");
            int WallpaperCount = Program.WallpaperVM.WallpaperItems.Count;

            for (int index = 0; index < GlobalVariable.CurrentScreens.Count; index++)
            {
                //從ini檔載入是否要apply,
                GlobalVariable.CurrentScreens[index].Apply = IniHelper.LoadIsApplyByScreenDeviceName(GlobalVariable.CurrentScreens[index].DeviceName);
                //載入寬高比
                GlobalVariable.CurrentScreens[index].Scaler = IniHelper.LoadScalerByScreenDeviceName(GlobalVariable.CurrentScreens[index].DeviceName);
                //載入壁紙名
                var libraryItem = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(IniHelper.LoadWallpaperNameByScreenDeviceName(GlobalVariable.CurrentScreens[index].DeviceName)));
                // When the saved name matches no library item, screens cycle through the library:
                // with 3 screens and 2 wallpapers, screen 2 gets item 0.
                if (libraryItem == null)
                    GlobalVariable.CurrentScreens[index].WallpaperItem = Program.WallpaperVM.WallpaperItems[index % WallpaperCount];
                else
                    GlobalVariable.CurrentScreens[index].WallpaperItem = libraryItem;

                //載入特效
                GlobalVariable.CurrentScreens[index].Effect = IniHelper.LoadEffectByScreenDeviceName(GlobalVariable.CurrentScreens[index].DeviceName);
                GlobalVariable.CurrentScreens[index].PreEffect = IniHelper.LoadPreEffectByScreenDeviceName(GlobalVariable.CurrentScreens[index].DeviceName);

            }
            GlobalFunction.Logger.Info("[InitMultiScreen] Init MultiScreen End. ");
        }

        //MultiScreenMode SetEffect Fun
        public static void SetEffectScaler(string ScreenPreference)
        {
            // Entries are matched to CurrentScreens by list position, not by device name, so the
            // JSON order must follow the screen order.
            var ListScreenTemp = JsonConvert.DeserializeObject<List<ScreenTemp>>(ScreenPreference);
            for (int i = 0; i < ListScreenTemp.Count; i++)
            {
                //update Wallpaper設定
                GlobalVariable.CurrentScreens[i].WallpaperItem = Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(ListScreenTemp[i].WallpaperName));
                GlobalVariable.CurrentScreens[i].Apply = ListScreenTemp[i].Checked;
                //update Preeffect
                if (GlobalFunction.EffectIndexToEnum(ListScreenTemp[i].effect) != GlobalVariable.CurrentScreens[i].Effect)
                    GlobalVariable.CurrentScreens[i].PreEffect = GlobalVariable.CurrentScreens[i].Effect;
                GlobalVariable.CurrentScreens[i].Effect = GlobalFunction.EffectIndexToEnum(ListScreenTemp[i].effect);
                GlobalVariable.CurrentScreens[i].Scaler = GlobalFunction.StrScaler_En2WPF(ListScreenTemp[i].Scaler);
            }
        }
        //TRAY This Screen Effect
        public static void SetEffectByScreen(ScreenModel screen, EffectType newEffect)
        {
            // Follows the same rule as SetEffectScaler, so a repeated tray choice keeps the
            // earlier PreEffect.
            if (screen.Effect != newEffect)
                screen.PreEffect = screen.Effect;
            screen.Effect = newEffect;
        }

        //UPDATE WP
        public static void ApplyWallpaper(SetupWallpaperBehavior behavior = SetupWallpaperBehavior.SaveIni)
        {
            // A request that comes from the Aura group skips the registry write and the Rescan and
            // Ingroup requests that would go back to that group.
            bool ingroup = behavior == SetupWallpaperBehavior.IngroupFromAC;
            GlobalFunction.SetCurrentMode(DisplayMode.MultiScreen);
            GlobalFunction.CheckPremodeIsCarousel(ingroup);
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] -----------------Settings----------------");
            foreach (ScreenModel screen in GlobalVariable.CurrentScreens)
            {
                Print_and_SaveInI(screen);
            }
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] -----------------Settings----------------");
            if (!ingroup)
                GlobalFunction.RegHelper.SetScreenRegistry(DisplayMode.MultiScreen);

            // Only the first screen's effect decides whether the socket flag turns on Aura sync
            // for this apply.
            if (GlobalVariable.CurrentScreens[0].Effect == EffectType.AuraSync)
            {
                if (!ingroup)
                    GlobalFunction.ACS_SendRequest(ACSAuraRequest.Rescan, false); //就讓他失敗吧
                GlobalFunction.Logger.Info("[MulitScreenModeViewModel][ApplyWallpaper] StartAuraSyncMode.");
                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(true);
            }
            else
            {
                GlobalFunction.Logger.Info("[MulitScreenModeViewModel][ApplyWallpaper] StartEC.");
                if (GlobalVariable.SyncStatus != AuraSyncStatus.UNSYNC && !ingroup)
                    GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, false);
                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(false);
            }
            // The mode switch is finished before SetWallpaper runs, and the web view is told about
            // the new screens only after the wallpapers are set.
            GlobalFunction.SetAWP_to_MSWP(DisplayMode.MultiScreen);

            #region ---Set WP && Effect
            SetWallpaper();
            #endregion

            #region  ---update WebView

            Helpers.WebViewSocketListener.UpdateScreens(true);
            Helpers.WebViewSocketListener.UpdateMode(DisplayMode.MultiScreen);

            #endregion
            GlobalFunction.CollectUserbehavior(DisplayMode.MultiScreen);
            GlobalFunction.SendSCCommandToSession0(Session0.SendCurrentModeToEditor);
        }


        public static void SetWallpaper()
        {
            // A screen with Apply off has its wallpaper ended instead of being left showing a
            // wallpaper from an earlier mode.
            foreach (ScreenModel screen in GlobalVariable.CurrentScreens)
            {
                if (screen.Apply)
                {
                    SetupWallpaper.SetWallpaper(DisplayMode.MultiScreen, screen);
                }
                else
                {
                    SetupWallpaper.TerminateWallpaper(screen);
                }
            }
        }


        /// <summary>
        /// Restores AuraSync on every screen ErrorHandle moved off it by swapping Effect and
        /// PreEffect; a screen the user moved off AuraSync keeps its effect. If any screen was
        /// swapped, sync is marked SYNC and the mode is reapplied with the default SaveIni behavior.
        /// </summary>
        public static void ErrorEliminate()
        {
            Logger.Info("[MultiScreenViewModel][ErrorEliminate] ErrorEliminate invoked .");
            // This check runs before the swap loop because the swap clears PreEffect == AuraSync
            // on the screens it matches.
            bool ErrorHappen = GlobalVariable.CurrentScreens.Exists(screen => screen.PreEffect == EffectType.AuraSync && SwitchedByErrorHandle.Contains(screen.DeviceName));
            foreach (ScreenModel screen in GlobalVariable.CurrentScreens)
            {
                if (screen.PreEffect == EffectType.AuraSync && SwitchedByErrorHandle.Contains(screen.DeviceName))
                {
                    EffectType temp = screen.Effect;
                    screen.Effect = screen.PreEffect;
                    screen.PreEffect = temp;
                }
            }
            // The list is cleared even when nothing was swapped, so a later call cannot restore
            // screens from an older error.
            SwitchedByErrorHandle.Clear();
            if (ErrorHappen)
            {
                GlobalVariable.SyncStatus = AuraSyncStatus.SYNC;
                MultiScreenMode.ApplyWallpaper();
            }
        }
        // Device names of the screens ErrorHandle moved off AuraSync; only these are swapped back.
        private static List<string> SwitchedByErrorHandle = new List<string>();

        public static void ErrorHandle()
        {
            Logger.Info("[MultiScreenViewModel][ErrorHandle] ErrorHandle invoked .");
            // This check also runs before the loop, because the loop moves every AuraSync screen
            // to its PreEffect.
            bool ErrorHappen = GlobalVariable.CurrentScreens.Exists(screen => screen.Effect == EffectType.AuraSync);
            foreach (ScreenModel screen in GlobalVariable.CurrentScreens)
            {
                if (screen.Effect == EffectType.AuraSync)
                {
                    EffectType temp = screen.Effect;
                    screen.Effect = screen.PreEffect;
                    screen.PreEffect = temp;
                    // Recording the device name lets ErrorEliminate tell this automatic switch
                    // from a user's own change away from AuraSync.
                    SwitchedByErrorHandle.Add(screen.DeviceName);
                }
            }
            if (ErrorHappen)
            {
                GlobalVariable.SyncStatus = AuraSyncStatus.UNSYNC;
                // The Normal behavior reapplies without the SaveIni default; UNSYNC is set first
                // so the reapply sees sync as off.
                MultiScreenMode.ApplyWallpaper(SetupWallpaperBehavior.Normal);
            }
        }

        #region ---Print and save---
        /// <summary>
        /// Writes the five per-device keys that InitMultiScreen reads back, so the state saved here
        /// is what the next startup restores.
        /// </summary>
        public static void Print_and_SaveInI(ScreenModel screen)
        {
            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Name: {0}",  screen.FriendlyName);
            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Screen: {0}", "DISPLAY " + screen.DeviceNumber);
            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Bounds: {0}", screen.Bounds);
            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Apply: {0}", screen.Apply);
            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Wallpaper: {0}", screen.WallpaperItem.Title);
            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Effect: {0}", screen.Effect);
            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] preEffect: {0}", screen.PreEffect);

            Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Scaler: {0}\n", StrScaler_WPF2En(screen.Scaler));
            IniHelper.SaveIsApplyByScreenDeviceName(screen.DeviceName, screen.Apply);
            IniHelper.SaveScalerByScreenDeviceName(screen.DeviceName, screen.Scaler);
            IniHelper.SaveEffectByScreenDeviceName(screen.DeviceName, screen.Effect);
            IniHelper.SavePreEffectByScreenDeviceName(screen.DeviceName, screen.PreEffect);
            IniHelper.SaveWallpaperNameByScreenDeviceName(screen.DeviceName, screen.WallpaperItem.Title);
        }
        #endregion
    }
}
