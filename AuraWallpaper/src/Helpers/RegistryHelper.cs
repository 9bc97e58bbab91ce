/*
 * Writes string values under HKLM registry keys. It sets a socket flag and a set of device
 * properties under an AacGmAccHal key, Enable and CarouselFlag values under an "Aura Wallpaper"
 * device key, and one subkey per connected screen that describes its light grid. The flag methods
 * catch and log every exception. DeleteMultiScreenKey and UpdateMultiScreenRegistry do not, so
 * their exceptions reach the caller of SetScreenRegistry. Writing under HKLM needs write access to
 * that hive.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace AuraWallpaper.Helpers
{
    public class RegistryHelper
    {
        public RegistryHelper()
        {
        }

        /// <summary>
        /// Change if service can read directly from scripts
        /// </summary>
        public void UpdateRegistrySocketFlag(bool isEnable)
        {
            GlobalFunction.Logger.Info("[UpdateRegistrySocketFlag] Update SocketFlag -> " + isEnable.ToString());

            try
            {
                // Opening the 64-bit view with an explicit WOW6432Node path reaches the same
                // location whether the process runs as 32-bit or 64-bit.
                var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey("Software\\WOW6432Node\\BRIVERIA", true);

                // CreateSubKey opens the subkey if it exists or creates it if not. The returned
                // key is discarded and the subkey is reopened writable on the next line.
                key.CreateSubKey("AacGmAccHal\\");
                key = key.OpenSubKey("AacGmAccHal", true);

                if (isEnable == true)
                {
                    // The flag is stored as the string "1" or "0", not as a DWORD.
                    key.SetValue("SocketFlag", "1", RegistryValueKind.String);
                }
                else
                {
                    key.SetValue("SocketFlag", "0", RegistryValueKind.String);
                }
                key.Close();
            }
            catch (Exception ex)
            {
                GlobalFunction.Logger.Info("[CustomActions][UpdateRegistrySocketFlag] " + ex);
            }
        }

        /// <summary>
        /// Register the wallpaper device and set its Enable flag.
        /// </summary>
        public void UpdateEnableWallpaperRegistry(bool isEnable)
        {
            GlobalFunction.Logger.Info("[UpdateEnableWallpaperRegistry] Update UpdateEnableWallpaperRegistry -> " + isEnable.ToString());

            try
            {
                // The Device key is opened for writing and created with its full path if it is
                // missing.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\RLSinfo\Device", true);

                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BRIVERIA\RLSinfo\Device", true);
                }

                key.CreateSubKey("Aura Wallpaper\\");
                key = key.OpenSubKey("Aura Wallpaper", true);

                key.SetValue("Model", "Aura Wallpaper", RegistryValueKind.String);
                key.SetValue("GUID", "A78E52FB-5921-0A22-5D0B-212641047CF4", RegistryValueKind.String);
                // Integer values passed with RegistryValueKind.String are stored as their decimal
                // text, so this value becomes a string.
                key.SetValue("CategoryId", 10000006, RegistryValueKind.String);

                if (isEnable == true)
                {
                    key.SetValue("Enable", "1", RegistryValueKind.String);
                }
                else
                {
                    key.SetValue("Enable", "0", RegistryValueKind.String);
                }
                key.Close();

            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error("[UpdateEnableWallpaperRegistry] " + e.ToString());
            }
        }

        /// <summary>
        /// Set the CarouselFlag value.
        /// </summary>
        public void SetCarouselFlagRegistry(bool isEnable)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\RLSinfo\Device", true);

                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BRIVERIA\RLSinfo\Device", true);
                }

                key.CreateSubKey("Aura Wallpaper\\");
                key = key.OpenSubKey("Aura Wallpaper", true);

                // GetValue returns null when CarouselFlag is absent. Null differs from both "1"
                // and "0", so the first call always writes. A value that is not a string makes the
                // cast throw, and the catch below logs it.
                var carouselFlag = (string)key.GetValue("CarouselFlag");

                // The value is written only when it differs from the stored one, which avoids
                // rewriting an unchanged flag.
                if (isEnable == true && carouselFlag != "1")
                {
                    key.SetValue("CarouselFlag", "1", RegistryValueKind.String);
                }
                else if (isEnable == false && carouselFlag != "0")
                {
                    key.SetValue("CarouselFlag", "0", RegistryValueKind.String);
                }

                key.Close();

            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error("[SetCarouselFlagRegistry] " + e.ToString());
            }
        }

        /// <summary>
        /// UpdateGmACCHalRegistry Desc: For Setup Aura to Driver [GmAccHal]
        /// </summary>
        /// <param name="isEnable"></param>
        public void UpdateGmACCHalRegistry(bool isEnable)
        {
            GlobalFunction.Logger.Info("[UpdateGmACCHalRegistry] Update UpdateGmACCHalRegistry -> " + isEnable.ToString());

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\BRIVERIA", true);

                key.CreateSubKey("AacGmAccHal\\");
                key = key.OpenSubKey("AacGmAccHal", true);

                if (isEnable == true)
                {
                    // Enabling also writes a fixed hardware description. Disabling only clears the
                    // two enable flags and leaves those description values in place.
                    key.SetValue("EnableVirtualDevice", "0", RegistryValueKind.String);
                    key.SetValue("EnableWallPaper", "1", RegistryValueKind.String);

                    // 硬體基本資訊設定
                    key.SetValue("ModelName", "Aura Wallpaper", RegistryValueKind.String);
                    key.SetValue("ACTemperature", "50", RegistryValueKind.String);
                    key.SetValue("Height", 1, RegistryValueKind.String);
                    key.SetValue("Weight", 16, RegistryValueKind.String);
                    key.SetValue("KBBackLightType", "0", RegistryValueKind.String);
                    key.SetValue("KBLanguage", "0", RegistryValueKind.String);
                    key.SetValue("LED_Config", "0000", RegistryValueKind.String);
                    key.SetValue("SupportACTemperature", "1", RegistryValueKind.String);
                    // Ledcount 16 matches a 16 by 1 grid, the same figures as Weight and Height
                    // above.
                    key.SetValue("Ledcount", 16, RegistryValueKind.String);
                }
                else
                {
                    key.SetValue("EnableVirtualDevice", "0", RegistryValueKind.String);
                    key.SetValue("EnableWallPaper", "0", RegistryValueKind.String);
                }
                key.Close();
            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error("[UpdateGmACCHalRegistry] " + e.ToString());
            }
        }

        /// <summary>
        /// Delete Registry Key Of Every Subkey
        /// </summary>
        public void DeleteMultiScreenKey()
        {
            // There is no try/catch here. A missing key or a failed delete throws to the caller.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\BRIVERIA\RLSinfo\Device\Aura Wallpaper", true);

            // DeleteSubKey throws InvalidOperationException if a screen subkey has child subkeys
            // of its own.
            foreach (var subKey in key.GetSubKeyNames())
                key.DeleteSubKey(subKey);

            key.Close();
        }

        public void UpdateMultiScreenRegistry(string modelName, string displayName, int LedCount, int weight, int height)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\BRIVERIA\RLSinfo\Device\Aura Wallpaper", true);

            // The key returned by CreateSubKey is closed at once. A writable handle is opened on
            // the next line.
            key.CreateSubKey($@"{modelName}\").Close();
            RegistryKey subKey = key.OpenSubKey($@"{modelName}", true);

            subKey.SetValue("ModelName", modelName, RegistryValueKind.String);
            subKey.SetValue("DisplayName", displayName, RegistryValueKind.String);
            // Numbers are stored as strings. SetScreenRegistry passes the grid width into the
            // weight parameter, so a 16 by 1 grid stores LedCount "16", Weight "16" and Height
            // "1".
            subKey.SetValue("LedCount", LedCount, RegistryValueKind.String);
            subKey.SetValue("Height", height, RegistryValueKind.String);
            subKey.SetValue("Weight", weight, RegistryValueKind.String);

            subKey.Close();
            key.Close();
        }

        /// <summary>
        /// Rewrite the per-screen registry keys for the given display mode.
        /// </summary>
        public void SetScreenRegistry(DisplayMode dpmode, WallpaperModel singleModeItem = null)
        {
            GlobalFunction.Logger.Info("[SetScreenRegistry_and_Rescan] DisplayMode :{0}", (int)dpmode);

            // Clearing every existing screen subkey first ensures that screens disconnected since
            // the last call leave no stale entries.
            DeleteMultiScreenKey();

            foreach (var item in GlobalVariable.CurrentScreens)
            {
                ConfigJsonModel cfg;

                // Only MultiScreen uses each screen's own wallpaper configuration. Single and
                // every other mode use singleModeItem for all screens, so singleModeItem must be
                // non-null in those modes.
                if (dpmode == DisplayMode.Single)
                {
                    cfg = singleModeItem.ConfigJson;
                }
                else
                {
                    if (dpmode == DisplayMode.MultiScreen)
                        cfg = item.WallpaperItem.ConfigJson;
                    else
                        cfg = singleModeItem.ConfigJson;
                }

                var width = cfg.Light_Width;
                var height = cfg.Light_Height;
                // The LED count is the grid area: for example, a 10 by 6 grid gives 60.
                var ledcount = width * height;

                // Subkeys are named after DeviceNumber. Two screens with the same number share one
                // subkey, and the later screen's values overwrite the earlier ones.
                var model = $"DISPLAY {item.DeviceNumber}";
                var displayName = item.FriendlyName;

                UpdateMultiScreenRegistry(model, displayName, ledcount, width, height);

            }
        }
    }
}
