/*
 * Defines two serializable data models that raise change notifications through ObservableObject.
 * ApplicationRulesModel pairs an application name with a rule and a display text that Newtonsoft's
 * JsonIgnore keeps out of JSON. SettingsModel holds application-wide settings. Its constructor
 * fills in defaults, reading the assembly version and the primary screen when the instance is
 * created.
 */
using AuraWallpaper.Core;

namespace AuraWallpaper
{
    #region model
    [System.Serializable]
    public class ApplicationRulesModel : ObservableObject
    {
        private string _appName;
        private AppRulesEnum _rule;
        private string _ruleText;

        /// <summary>
        /// Goes through the property setters, so AppName raises a change notification during
        /// construction, while Rule's setter raises none.
        /// </summary>
        public ApplicationRulesModel(string appName, AppRulesEnum rule)
        {
            AppName = appName;
            Rule = rule;
        }

        public string AppName
        {
            get { return _appName; }
            set
            {
                _appName = value;
                OnPropertyChanged(nameof(AppName));
            }
        }

        public AppRulesEnum Rule
        {
            get { return _rule; }
            set
            {
                _rule = value;
            }
        }

        /// <summary>
        /// Not written to or read from JSON, so a deserialized instance has this null until
        /// something assigns it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string RuleText
        {
            get { return _ruleText; }
            set
            {
                _ruleText = value;
                OnPropertyChanged(nameof(RuleText));
            }
        }
    }

    [System.Serializable]
    public class SettingsModel : ObservableObject
    {
        public string AppVersion { get; set; }

        public AppRulesEnum AppFocusPause { get; set; }
        public AppRulesEnum AppFullscreenPause { get; set; }
        public AppRulesEnum BatteryPause { get; set; }

        public WallpaperArrangement WallpaperArrangement { get; set; }

        public int ProcessTimerInterval { get; set; }


        /// <summary>
        /// how mouse input is passed through to the wallpaper
        /// </summary>
        public InputForwardMode InputForward { get; set; }
        public bool MouseInputMovAlways { get; set; }
        public int TileSize { get; set; }
        public DisplayIdentificationMode DisplayIdentification { get; set; }

        /// <summary>
        /// auto save gif on desktop completed
        /// </summary>
        public bool GifCapture { get; set; }
        public AWPScreen SelectedDisplay { get; set; }

        public WallpaperScaler WallpaperScaling { get; set; }
        public bool DetectRemoteDesktop { get; set; }

        /// <summary>
        /// A deserializer that calls this constructor and then assigns properties overwrites these
        /// defaults, so stored values replace them.
        /// </summary>
        public SettingsModel()
        {
            WallpaperArrangement = WallpaperArrangement.per;
            // Taken from the executing assembly, so a fresh instance always reports the running
            // build's version.
            AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AppFocusPause = AppRulesEnum.ignore;
            AppFullscreenPause = AppRulesEnum.pause;
            BatteryPause = AppRulesEnum.ignore;
            ProcessTimerInterval = 1000;
            InputForward = InputForwardMode.off;
            MouseInputMovAlways = true;
            // Queried from ScreenHelper at construction, so a new settings object depends on the
            // displays present at that moment.
            SelectedDisplay = ScreenHelper.GetPrimaryScreen();
            WallpaperScaling = WallpaperScaler.UniformToFill;
            DetectRemoteDesktop = true;
        }
    }
    #endregion


}
