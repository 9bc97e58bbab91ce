/*
 * Persists the application's settings in a single INI file, WPinfo.ini under Program.AppDataDir,
 * through one IniManager created in the constructor. Values live in three kinds of section: the
 * shared "Settings" section, a section named after each wallpaper, and a section named after each
 * screen's device name. Each Load method reads one key, supplying a default for when the key is
 * absent, and converts the text to a typed value. The matching Save method writes it back in the
 * form the loader expects. Effects and scalers are stored as English names and mapped to enums
 * through GlobalFunction helpers, so loading and saving must use the same conversion pair.
 */
using System;
using AuraWallpaper.Core;
namespace AuraWallpaper.Helpers
{
    class IniFileHelper
	{
		/// <summary>
		/// Public and shared by every method; replacing it redirects all later reads and writes to
		/// another file.
		/// </summary>
		public IniManager IniManager;
		public IniFileHelper()
        {
            IniManager = new IniManager(Program.AppDataDir + @"\WPinfo.ini");
        }

        /// <summary>
        /// The array is positional: index 0 is the path, 1 the tile value, 2 the style and 3 the
        /// background type. Any exception, including an index error for an array shorter than four,
        /// is logged and swallowed, and keys written before the failure stay written.
        /// </summary>
        public void SaveMSWallpaperInfo(string[] MSWallpaperInfo)
        {
            try
            {
                IniManager.WriteIniFile("Settings", "MSWallpaperPath", MSWallpaperInfo[0]);
                IniManager.WriteIniFile("Settings", "MSWallpaperTile", MSWallpaperInfo[1]);
                IniManager.WriteIniFile("Settings", "MSWallpaperStyle", MSWallpaperInfo[2]);
                IniManager.WriteIniFile("Settings", "MSBackgroundType", MSWallpaperInfo[3]);
            }
            catch (Exception ex)
            {
                GlobalFunction.Logger.Error("[SaveMSWallpaperInfo] Fail Ex: {0}", ex.ToString());
            }
        }

        public string LoadBRIVERIAUserId()
        {
            // A missing key yields the four-letter string "null", not a null reference.
            return IniManager.ReadIniFile("Settings", "ASUSID", "null");
        }

        public void SaveMSSlideShowPath(string SlideShowPath)
        {
            IniManager.WriteIniFile("Settings", "MSSlideShowPath", SlideShowPath);
        }

        

        public bool LoadIsAWCInstalled()
        {
            // Convert.ToBoolean accepts only "True" or "False" in any letter case and throws
            // FormatException on other text. The same holds for every boolean loader in this
            // class.
            return Convert.ToBoolean(IniManager.ReadIniFile("Settings", "IsAWCInstalled", "false"));
        }

        public bool LoadAWPSStatus()
        {
            // Reads both the older "Last Selected Wallpaper" Status key and the Settings
            // AWPSStatus key.
            var srcStatus = IniManager.ReadIniFile("Last Selected Wallpaper", "Status", "off");
            var settingsStatus = IniManager.ReadIniFile("Settings", "AWPSStatus", "off");

            //原本Status: off或on  -->  lastStatus避免被舊program app改到導致無法開啟, 使用新的參照
            bool status = (srcStatus == "on") ? true : false;
            // The comparisons are exact, so "On" counts as off. The result is true if either key
            // is "on": Status=off with AWPSStatus=on returns true.
            bool settingStatus = (settingsStatus == "on") ? true : false;

            return status || settingStatus;
        }
        public void SaveAWPSStatus(bool status)
        {
            //原本Status: off或on
            IniManager.WriteIniFile("Last Selected Wallpaper", "Status", status ? "on" : "off");
            // Writing both keys keeps them equal, so the OR in LoadAWPSStatus reflects this value
            // unless something else rewrites the older key.
            IniManager.WriteIniFile("Settings", "AWPSStatus", status ? "on" : "off");
        }

        public DisplayMode LoadDisplayMode()
        {
            DisplayMode displayMode;
            // Enum.TryParse is case-sensitive and also accepts numeric text such as "2". If the
            // text does not parse, displayMode is set to default(DisplayMode), the value 0, and
            // that is what is returned.
            Enum.TryParse(IniManager.ReadIniFile("Settings", "DisplayMode", "Single"), out displayMode);
            return displayMode;
        }
        public DisplayMode LoadPreDisplayMode()
        {
            DisplayMode preDisplayMode;
            // Same parsing rule and fallback as LoadDisplayMode, applied to the PreDisplayMode
            // key.
            Enum.TryParse(IniManager.ReadIniFile("Settings", "PreDisplayMode", "Single"), out preDisplayMode);
            return preDisplayMode;
        }
        public void SaveDisplayMode(DisplayMode dpmode)
        {
            // ToString writes the member name, which Enum.TryParse in the loader reads back.
            IniManager.WriteIniFile("Settings", "DisplayMode", dpmode.ToString());
        }

        public void SavePreDisplayMode(DisplayMode dpmode)
        {
            IniManager.WriteIniFile("Settings", "PreDisplayMode", dpmode.ToString());

        }

        public bool LoadFirstInstallInitializeFlag()
        {
            // Stored as "Yes" or "No" rather than True or False; only an exact "Yes" counts as
            // set.
            return (IniManager.ReadIniFile("Settings", "FirstInstallInitialize", "No") == "Yes");
        }

        public void SaveFirstInstallInitializeFlag(bool flag)
        {
            IniManager.WriteIniFile("Settings", "FirstInstallInitialize", flag ? "Yes" : "No");
        }

        public bool LoadEditorSaveApplyFlag()
        {
            return Convert.ToBoolean(IniManager.ReadIniFile("Settings", "EditorSaveApplyFlag", "false"));
        }

        public void SaveEditorSaveApplyFlag(bool flag)
        {
            // Written as a bool and read back through Convert.ToBoolean in
            // LoadEditorSaveApplyFlag.
            IniManager.WriteIniFile("Settings", "EditorSaveApplyFlag", flag);
        }

        public double LoadDefaultIdleTime()
        {
            //預設60000
            return Convert.ToDouble(IniManager.ReadIniFile("Settings", "IdleTime", "60000"));
        }

        /// <summary>
        /// 儲存閒置時間(only millisecond)
        /// </summary>
        /// <param name="milliseconds"></param>
        public void SaveIdletime(double milliseconds)
        {
            //Only write millisecond value
            IniManager.WriteIniFile("Settings", "IdleTime", milliseconds);
        }

        public AuraSyncStatus LoadSyncStatus()
        {
            AuraSyncStatus syncStatus;
            // The default "-1" is numeric text, which Enum.TryParse accepts even if no
            // AuraSyncStatus member has that value, so a missing key yields (AuraSyncStatus)(-1).
            Enum.TryParse(IniManager.ReadIniFile("Settings", "SyncStatus", "-1"), out syncStatus);
            return syncStatus;
        }

        public void SaveSyncStatus(AuraSyncStatus syncStatus)
        {
            // Saved as the integer value, which fits the numeric default above. TryParse reads
            // numbers and member names alike.
            IniManager.WriteIniFile("Settings", "SyncStatus", (int)syncStatus);

        }

        //載入輪播模式
        public bool LoadIsRandomShow()
        {
            return Convert.ToBoolean(IniManager.ReadIniFile("Settings", "isRandomShow", "false"));
        }

        public void SaveIsRandomShow(bool flag)
        {
            IniManager.WriteIniFile("Settings", "isRandomShow", flag);
        }

        public int LoadTimeIntervalIndex()
        {
            // int.Parse throws FormatException on non-numeric text. The default index 1 applies
            // only when the key is absent.
            return int.Parse(IniManager.ReadIniFile("Settings", "intervalIndex", "1"));
        }

        public void SaveTimeIntervalIndex(int index)
        {
            IniManager.WriteIniFile("Settings", "intervalIndex", index);
        }

        public bool LoadIsDifferentStart()
        {
            return Convert.ToBoolean(IniManager.ReadIniFile("Settings", "isDifferentStart", "true"));
        }

        public void SaveIsDifferentStart(bool flag)
        {
            IniManager.WriteIniFile("Settings", "isDifferentStart", flag);
        }

        /// <summary>
        /// 載入幻燈片比例
        /// </summary>
        /// <returns></returns>
        public string LoadCarScaler()
        {
            // Kept as English text here, whereas the per-wallpaper and per-screen scalers are
            // converted to WallpaperScaler on load.
            return IniManager.ReadIniFile("Settings", "CarScaler", "Fill");
        }

        /// <summary>
        /// 儲存幻燈片比例
        /// </summary>
        public void SaveCarScaler(string scaler)
        {
            IniManager.WriteIniFile("Settings", "CarScaler", scaler);
        }


        /// <summary>
        /// 載入幻燈片輪播時特效
        /// </summary>
        /// <param name="WallpaperName"></param>
        /// <returns></returns>
        public EffectType LoadCarEffectByWallpaperName(string WallpaperName)
        {
            // The "Rainbow" default goes through the same English-to-enum conversion as a stored
            // value.
            return (EffectType)GlobalFunction.Effect_conversion(IniManager.ReadIniFile(WallpaperName, "CarEffect", "Rainbow"), ConvertOptions.EnToEnum);
        }
        /// <summary>
        /// 儲存幻燈片輪播時特效
        /// </summary>
        public void SaveCarEffectByWallpaperName(string WallpaperName, EffectType effectType)
        {
            var effectValue = (string)GlobalFunction.Effect_conversion(effectType, ConvertOptions.EnumToEn);
            IniManager.WriteIniFile(WallpaperName, "CarEffect", effectValue);
        }



        /// <summary>
        /// 載入幻燈片是否挑選
        /// </summary>
        public bool LoadCarIsSelectedByWallpaperName(string WallpaperName)
        {
            // A wallpaper with no CarIsSelected key counts as selected.
            return Convert.ToBoolean(IniManager.ReadIniFile(WallpaperName, "CarIsSelected", "true"));
        }

        /// <summary>
        /// 儲存幻燈片是否挑選
        /// </summary>
        /// <param name="WallpaperName"></param>
        /// <param name="carIsSelected"></param>
        public void SaveCarIsSelectedByWallpaperName(string WallpaperName, bool carIsSelected)
        {
            IniManager.WriteIniFile(WallpaperName, "CarIsSelected", carIsSelected);
        }


        /// <summary>
        /// 儲存目前有選中於幻燈片桌布數量
        /// </summary>
        public void SaveCarPlayListCount(int count)
        {
            // Kept in Settings, not in a wallpaper's own section.
            IniManager.WriteIniFile("Settings", "CarouselPlayListCount", count);
        }

        /// <summary>
        /// 載入幻燈片池ID
        /// </summary>
        /// <param name="WallpaperName"></param>
        /// <returns></returns>
        public int LoadCarPoolIndexByWallpaperName(string WallpaperName)
        {
            // Returns -1 when the wallpaper's section has no CarPoolIndex. Non-numeric text makes
            // int.Parse throw.
            return int.Parse(IniManager.ReadIniFile(WallpaperName, "CarPoolIndex", "-1"));
        }

        /// <summary>
        /// 儲存幻燈片池ID
        /// </summary>
        public void SaveCarPoolIndexByWallpaperName(string WallpaperName, int CarPoolIndex)
        {
            IniManager.WriteIniFile(WallpaperName, "CarPoolIndex", CarPoolIndex);
        }


        /// <summary>
        /// 載入幻燈片索引
        /// </summary>
        /// <returns></returns>
        public int LoadCarIndex()
        {
            // Reads CarIndex from Settings. LoadCarIndexByScreenDeviceName reads the same key name
            // from a screen's own section, so the two values are independent.
            return int.Parse(IniManager.ReadIniFile("Settings", "CarIndex", "0"));
        }

        /// <summary>
        /// 儲存幻燈片索引
        /// </summary>
        /// <param name="Carindex"></param>
        public void SaveCarIndex(int Carindex)
        {
            IniManager.WriteIniFile("Settings", "CarIndex", Carindex);
        }

        public int LoadCarIndexByScreenDeviceName(string DeviceName)
        {
            return int.Parse(IniManager.ReadIniFile(DeviceName, "CarIndex", "0"));
        }

        public void SaveCarIndexByScreenDeviceName(string DeviceName, int Carindex)
        {
            // Per-screen counterpart of SaveCarIndex, written under the device-name section.
            IniManager.WriteIniFile(DeviceName, "CarIndex", Carindex);
        }

        /// <summary>
        /// 載入幻燈片開始時間()
        /// </summary>
        /// <returns></returns>
        public string LoadCarStartTime()
        {
            // Returned as raw text: "0" when absent, otherwise whatever SaveCarStartTime wrote, so
            // callers receive either form.
            return IniManager.ReadIniFile("Settings", "CarStartTime", "0");
        }

        /// <summary>
        /// 儲存幻燈片開始時間()
        /// </summary>
        public void SaveCarStartTime(DateTime NewStartTime)
        {
            // In a custom format string the "/" and ":" are replaced by the current culture's date
            // and time separators, so the stored text can vary by locale.
            IniManager.WriteIniFile("Settings", "CarStartTime", NewStartTime.ToString("yyyy/MM/dd HH:mm:ss"));
        }

        /// <summary>
        /// 儲存幻燈片結束時間
        /// </summary>
        public void SaveCarEndTime(DateTime EndTime)
        {
            IniManager.WriteIniFile("Settings", "CarEndTime", EndTime.ToString("yyyy/MM/dd HH:mm:ss"));
        }

        /// <summary>
        /// 載入幻燈片暫停時間(切換桌布可能會使用到)
        /// </summary>
        /// <returns></returns>
        public string LoadCarPauseTime()
        {
            return IniManager.ReadIniFile("Settings", "CarPauseTime", "0");
        }

        /// <summary>
        /// 儲存幻燈片暫停時間(切換桌布可能會使用到)
        /// </summary>
        public void SaveCarPauseTime(bool SaveToZero = false)
        {
            // Saving zero writes the same text LoadCarPauseTime returns for a missing key, so a
            // cleared value and an absent one read back alike. Otherwise the current local time is
            // written in the start-time format.
            if (SaveToZero)
                IniManager.WriteIniFile("Settings", "CarPauseTime", 0);
            else
                IniManager.WriteIniFile("Settings", "CarPauseTime", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
        }


        //Wallpaper

        public string LoadSingleModeLastWallpaper()
        {
            // When nothing has been saved, the wallpaper named "Underground Hideout" is returned.
            return IniManager.ReadIniFile("Settings", "SingleModeLastWallpaper", "Underground Hideout");
        }

        public void SaveSingleModeLastWallpaper(string WallpaperName)
        {
            IniManager.WriteIniFile("Settings", "SingleModeLastWallpaper", WallpaperName);
        }



        public EffectType LoadEffectByWallpaperName(string WallpaperName)
        {
            var storeStrLightEffect = IniManager.ReadIniFile(WallpaperName, "Effect", "Rainbow");

            //如果同步裝置未启动，但配置文件中儲存Aura sync, 就顯示彩虹特效
            if (GlobalVariable.SyncStatus == AuraSyncStatus.Fail && storeStrLightEffect == "Aura Sync")
            {
                // The override applies only to the returned value. The stored "Aura Sync" text
                // stays in the file and is used again once GlobalVariable.SyncStatus is no longer
                // Fail.
                return Core.EffectType.Rainbow; 
            }
            else
            {
                return (EffectType)GlobalFunction.Effect_conversion(storeStrLightEffect, ConvertOptions.EnToEnum);
            }
        }

        public void SaveEffectByWallpaperName(string WallpaperName, EffectType effectType)
        {
            // EnumToEn returns an object that is cast to string. That English name is what
            // EnToEnum expects when the value is loaded back.
            var effectValue = (string)GlobalFunction.Effect_conversion(effectType, ConvertOptions.EnumToEn);
            IniManager.WriteIniFile(WallpaperName, "Effect", effectValue);
        }

        public EffectType LoadPreEffectByWallpaperName(string WallpaperName)
        {
            // Unlike LoadEffectByWallpaperName, this applies no "Aura Sync" replacement when
            // syncing has failed.
            return (EffectType)GlobalFunction.Effect_conversion(IniManager.ReadIniFile(WallpaperName, "PreEffect", "Rainbow"), ConvertOptions.EnToEnum); 
        }

        public void SavePreEffectByWallpaperName(string WallpaperName, EffectType preEffectType)
        {
            var preEffectValue = (string)GlobalFunction.Effect_conversion(preEffectType, ConvertOptions.EnumToEn);
            IniManager.WriteIniFile(WallpaperName, "PreEffect", preEffectValue);
        }

        public bool LoadIsShowNewByWallpaperName(string WallpaperName)
        {
            return Convert.ToBoolean(IniManager.ReadIniFile(WallpaperName, "IsShowNew", "false"));
        }
        public void SaveIsShowNewByWallpaperName(string WallpaperName, bool isShowNew)
        {
            IniManager.WriteIniFile(WallpaperName, "IsShowNew", isShowNew);
        }

        public WallpaperScaler LoadScalerByWallpaperName(string WallpaperName)
        {
            // The scaler round-trips as English text through StrScaler_En2WPF and
            // StrScaler_WPF2En, with "Fill" as the default.
            return GlobalFunction.StrScaler_En2WPF(IniManager.ReadIniFile(WallpaperName, "Scaler", "Fill"));
        }

        public void SaveScalerByWallpaperName(string WallpaperName, WallpaperScaler scaler)
        {
            IniManager.WriteIniFile(WallpaperName, "Scaler", GlobalFunction.StrScaler_WPF2En(scaler));
        }


        public bool LoadIsApplyByScreenDeviceName(string DeviceName)
        {
            // A screen with no Apply key is treated as applied.
            return Convert.ToBoolean(IniManager.ReadIniFile(DeviceName, "Apply", "true"));
        }

        public void SaveIsApplyByScreenDeviceName(string DeviceName, bool isApply)
        {
            IniManager.WriteIniFile(DeviceName, "Apply", isApply);
        }

        public WallpaperScaler LoadScalerByScreenDeviceName(string DeviceName)
        {
            // Same text-to-scaler conversion as the per-wallpaper scaler, but keyed by device
            // name.
            return GlobalFunction.StrScaler_En2WPF(IniManager.ReadIniFile(DeviceName, "Scaler", "Fill"));
        }

        public void SaveScalerByScreenDeviceName(string DeviceName, WallpaperScaler scaler)
        {
            IniManager.WriteIniFile(DeviceName, "Scaler", GlobalFunction.StrScaler_WPF2En(scaler));
        }


        public string LoadWallpaperNameByScreenDeviceName(string DeviceName)
        {
            return IniManager.ReadIniFile(DeviceName, "WallpaperName", "");
        }

        public void SaveWallpaperNameByScreenDeviceName(string DeviceName, string WallpaperName)
        {
            IniManager.WriteIniFile(DeviceName, "WallpaperName", WallpaperName);
        }

        public EffectType LoadEffectByScreenDeviceName(string DeviceName)
        {
            var storeStrLightEffect = IniManager.ReadIniFile(DeviceName, "Effect", "Rainbow");
            //如果同步裝置未启动，但配置文件中儲存Aura sync, 就顯示彩虹特效
            if (GlobalVariable.SyncStatus == AuraSyncStatus.Fail && storeStrLightEffect == "Aura Sync")
            {
                // Same load-time replacement as LoadEffectByWallpaperName, here keyed by the
                // screen's device name; the file is left unchanged.
                return Core.EffectType.Rainbow;
            }
            else
            {
                return (EffectType)GlobalFunction.Effect_conversion(storeStrLightEffect, ConvertOptions.EnToEnum);
            }
        }
        public void SaveEffectByScreenDeviceName(string DeviceName, EffectType effectType)
        {
            var effectValue = (string)GlobalFunction.Effect_conversion(effectType, ConvertOptions.EnumToEn);
            IniManager.WriteIniFile(DeviceName, "Effect", effectValue);
        }

        public EffectType LoadPreEffectByScreenDeviceName(string DeviceName)
        {
            // As in the wallpaper version, the previous effect gets no "Aura Sync" replacement.
            return (EffectType)GlobalFunction.Effect_conversion(IniManager.ReadIniFile(DeviceName, "PreEffect", "Rainbow"), ConvertOptions.EnToEnum);

        }

        public void SavePreEffectByScreenDeviceName(string DeviceName, EffectType preEffectType)
        {
            var preEffectValue = (string)GlobalFunction.Effect_conversion(preEffectType, ConvertOptions.EnumToEn);
            IniManager.WriteIniFile(DeviceName, "PreEffect", preEffectValue);
        }




    }
}
