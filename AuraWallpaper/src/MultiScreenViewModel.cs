/*
 * Manages multi-screen mode, where each connected screen shows its own wallpaper with its own
 * effect and scaling. InitMultiScreen loads per-screen values from ini sections named after each
 * screen's DeviceName, and SetEffectScaler overwrites them from a JSON list. ApplyWallpaper then
 * saves them, sets up or leaves Aura Sync based on the first screen's effect, and renders or ends
 * each screen. Each screen's Effect and PreEffect form a pair: ErrorEliminate and ErrorHandle swap
 * the pair to turn Aura Sync back on or off, then apply again.
 */
using AuraWallpaper.Core;
using AuraWallpaper.Helpers;
using AuraWallpaper.Behaviors;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AuraWallpaper
{
    public class MultiScreenViewModel
    {
        // ================================ FUNCTIONS ================================
        #region -- Init Functions --
        // Init from ini setting
        public static void InitMultiScreen()
        {
            GlobalFunction.Logger.Info("[InitMultiScreen] Start Init MultiScreen. ");
            // Each screen falls back to applied, Fill scaling and the Rainbow effect when its ini
            // section lacks a value.
            for (int i = 0; i < GlobalVariable.CurrentScreens.Count; i++)
            {

                string apply = AuraWallpaper.Program.IniManager.ReadIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "Apply", "true");
                GlobalVariable.CurrentScreens[i].Apply = Convert.ToBoolean(apply);

                string scaler = AuraWallpaper.Program.IniManager.ReadIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "Scaler", "Fill");
                GlobalVariable.CurrentScreens[i].Scaler = GlobalFunction.StrScaler_En2WPF(scaler);

                // Get wallpaper title by convert id to title

                WallpaperModel wallpaperItem = AuraWallpaper.Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(AuraWallpaper.Program.IniManager.ReadIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "WallpaperName", "")));
                // When the saved wallpaper name matches no library title, the screens are spread
                // over the library by position. Example: with three screens and two wallpapers,
                // screens 0, 1 and 2 get wallpapers 0, 1 and 0.
                if (wallpaperItem == null)
                {
                    int wallpaperCount = AuraWallpaper.Program.WallpaperVM.WallpaperItems.Count;
                    GlobalVariable.CurrentScreens[i].WallpaperItem = AuraWallpaper.Program.WallpaperVM.WallpaperItems[i % wallpaperCount];
                }
                else
                {
                    GlobalVariable.CurrentScreens[i].WallpaperItem = wallpaperItem;
                }

                GlobalVariable.CurrentScreens[i].Effect = (EffectType)GlobalFunction.Effect_conversion(AuraWallpaper.Program.IniManager.ReadIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "Effect", EffectType.Rainbow.ToString()), ConvertOptions.EnToEnum);
                GlobalVariable.CurrentScreens[i].PreEffect = (EffectType)GlobalFunction.Effect_conversion(AuraWallpaper.Program.IniManager.ReadIniFile(GlobalVariable.CurrentScreens[i].DeviceName, "PreEffect", EffectType.Rainbow.ToString()), ConvertOptions.EnToEnum);
            }
			GlobalFunction.Logger.Info("[InitMultiScreen] Init MultiScreen End. ");
		}
        #endregion
        #region -- Set Functions --
        // Set screens effect and apply from saved setting.
        public static void SetEffectScaler(string ScreenPreference)
        {
            // Entries are matched to screens by list position, so entry i configures
            // CurrentScreens[i].
            List<ScreenTemp> ListScreenTemp = JsonConvert.DeserializeObject<List<ScreenTemp>>(ScreenPreference);
            for (int i = 0; i < ListScreenTemp.Count; i++)
            {
                GlobalVariable.CurrentScreens[i].WallpaperItem = AuraWallpaper.Program.WallpaperVM.WallpaperItems.FirstOrDefault(libraryItem => libraryItem.Title.Equals(ListScreenTemp[i].WallpaperName));
                GlobalVariable.CurrentScreens[i].Apply = ListScreenTemp[i].Checked;
                // preEffect trigger error situation Eliminate is the primary key.
                if (GlobalFunction.EffectIndexToEnum(ListScreenTemp[i].effect) != GlobalVariable.CurrentScreens[i].Effect)
                {
                    // PreEffect is only overwritten when the effect really changes, so it keeps
                    // the last different effect. Example: Rainbow then AuraSync leaves PreEffect
                    // as Rainbow, and applying AuraSync again keeps it.
                    GlobalVariable.CurrentScreens[i].PreEffect = GlobalVariable.CurrentScreens[i].Effect;
                }
                GlobalVariable.CurrentScreens[i].Effect = GlobalFunction.EffectIndexToEnum(ListScreenTemp[i].effect);
                GlobalVariable.CurrentScreens[i].Scaler = GlobalFunction.StrScaler_En2WPF(ListScreenTemp[i].Scaler);
            }
        }
        /// <summary>
        /// Applies the same rule as SetEffectScaler to one screen: the old effect moves to
        /// PreEffect only when the new one differs.
        /// </summary>
        public static void SetEffectByScreen(ScreenModel screen, EffectType effectType)
        {
            if (screen.Effect != effectType)
            {
                screen.PreEffect = screen.Effect;
            }
            screen.Effect = effectType;
        }

        // The Main function to start the MultiScreen Mode..
        public static void ApplyWallpaper(SetupWallpaperBehavior behavior = SetupWallpaperBehavior.SaveIni)
        {
            // With IngroupFromAC, the screen registry write, the Aura rescan and the Ingroup
            // request are all skipped.
            bool IsIngroupFromAc = behavior == SetupWallpaperBehavior.IngroupFromAC;
            // while switching from carousel mode, restart is required, due to carousel timer start rule change.
            GlobalFunction.SetCurrentMode(DisplayMode.MultiScreen);
            GlobalFunction.CheckPremodeIsCarousel(IsIngroupFromAc);

            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] -----------------Settings----------------");
            foreach (var screen in GlobalVariable.CurrentScreens)
            {
                // Each screen's settings are logged and written to the ini file before anything is
                // rendered.
                PrintandSaveIniSetting(screen);
            }
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] -----------------Settings----------------");


            // Set screen registry.
            if (!IsIngroupFromAc)
            {
                GlobalFunction.RegHelper.SetScreenRegistry(DisplayMode.MultiScreen, null);
            }

            // Start Aura Service
            if (GlobalVariable.CurrentScreens[0].Effect == EffectType.AuraSync)
            {
                if (!IsIngroupFromAc)
                {
                   GlobalFunction.ACS_SendRequest(ACSAuraRequest.Rescan, false);
                }
                GlobalFunction.Logger.Info("[MulitScreenModeViewModel][ApplyWallpaper] StartAuraSyncMode.");
                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(true);
            }
            else
            {
                GlobalFunction.Logger.Info("[MulitScreenModeViewModel][ApplyWallpaper] StartEC.");

                // Leaving sync sends an Ingroup request with false, but only when the status is
                // not UNSYNC.
                if (GlobalVariable.SyncStatus != AuraSyncStatus.UNSYNC 
                    && !IsIngroupFromAc)
                {
                    GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, false);
                }
                GlobalFunction.RegHelper.UpdateRegistrySocketFlag(false);
            }

            SetWallpaper();

            WebViewSocketListener.UpdateScreens(true);
            WebViewSocketListener.UpdateMode(DisplayMode.MultiScreen);

            GlobalFunction.SetAWP_to_MSWP(DisplayMode.MultiScreen);
        }

        // Set the MultiScreen Wallpaper. Control render process, effect ...
        public static void SetWallpaper()
        {
            // Screens that are not applied have their wallpaper ended instead of being left with
            // the old one.
            foreach (var screen in GlobalVariable.CurrentScreens)
            {
                if (screen.Apply)
                {
                    Behaviors.SetupWallpaper.SetWallpaper(DisplayMode.MultiScreen, screen, null);
                }
                else
                {
                    Behaviors.SetupWallpaper.TerminateWallpaper(screen);
                }
            }
        }
        #endregion
        #region -- Error handler --
        /// <summary>
        /// Turns Aura Sync back on for screens whose previous effect was AuraSync by swapping
        /// Effect and PreEffect. The check runs before the loop because the swap changes the
        /// PreEffect that the check looks at.
        /// </summary>
        public static void ErrorEliminate()
        {
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ErrorEliminate] ErrorEliminate invoked .");

            var originalHasAuraSync = GlobalVariable.CurrentScreens.Exists(screen => screen.PreEffect == EffectType.AuraSync);

            foreach (var screen in GlobalVariable.CurrentScreens)
            {
                if (screen.PreEffect == EffectType.AuraSync)
                {
                    var temp = screen.Effect;
                    screen.Effect = screen.PreEffect;
                    screen.PreEffect = temp;
                }
            }

            if (originalHasAuraSync)
            {
                // Marks the status as synced and reapplies with the default SaveIni behavior, so
                // the restored effects are also written to the ini file.
                GlobalVariable.SyncStatus = AuraSyncStatus.SYNC;

                ApplyWallpaper();
            }
        }
        /// <summary>
        /// Does the reverse of ErrorEliminate: screens now on AuraSync go back to their previous
        /// effect, and AuraSync moves into PreEffect so ErrorEliminate can restore it later.
        /// </summary>
        public static void ErrorHandle()
        {
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ErrorHandle] ErrorHandle invoked .");

            var originalHasAuraSync = GlobalVariable.CurrentScreens.Exists(screen => screen.Effect == EffectType.AuraSync);

            foreach (var screen in GlobalVariable.CurrentScreens)
            {
                if (screen.Effect == EffectType.AuraSync)
                {
                    var temp = screen.Effect;
                    screen.Effect = screen.PreEffect;
                    screen.PreEffect = temp;
                }
            }


            if (originalHasAuraSync)
            {
                // With the status set to UNSYNC, the reapply below skips the Ingroup request, and
                // the Normal behavior still updates the screen registry.
                GlobalVariable.SyncStatus = AuraSyncStatus.UNSYNC;

                ApplyWallpaper(SetupWallpaperBehavior.Normal);
            }

        }
        #endregion
        #region -- Other functions --

        // Print and Save Ini setting for a screen.
        public static void PrintandSaveIniSetting(Core.ScreenModel screen)
        {
            // Logs a screen's settings, then writes them under its DeviceName with the same key
            // names InitMultiScreen reads, effects stored as their English names.
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Name: {0}", screen.FriendlyName);
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Screen: {0}", "DISPLAY " + screen.DeviceNumber);
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Bounds: {0}", screen.Bounds);

            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Apply: {0}", screen.Apply);
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Wallpaper: {0}", screen.WallpaperItem.Title);
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Effect: {0}", screen.Effect);
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] preEffect: {0}", screen.PreEffect);
            GlobalFunction.Logger.Info("[MultiScreenViewModel][ApplyWallpaper] Scaler: {0}\n", GlobalFunction.StrScaler_WPF2En(screen.Scaler));

            string Effect_En = (string)GlobalFunction.Effect_conversion(screen.Effect, ConvertOptions.EnumToEn);
            string preEffect_En = (string)GlobalFunction.Effect_conversion(screen.PreEffect, ConvertOptions.EnumToEn);
            AuraWallpaper.Program.IniManager.WriteIniFile(screen.DeviceName, "Apply", screen.Apply);
            AuraWallpaper.Program.IniManager.WriteIniFile(screen.DeviceName, "Scaler", GlobalFunction.StrScaler_WPF2En(screen.Scaler));
            AuraWallpaper.Program.IniManager.WriteIniFile(screen.DeviceName, "Effect", Effect_En);
            AuraWallpaper.Program.IniManager.WriteIniFile(screen.DeviceName, "PreEffect", preEffect_En);
            AuraWallpaper.Program.IniManager.WriteIniFile(screen.DeviceName, "WallpaperName", screen.WallpaperItem.Title);
        }
		#endregion
	}
}
