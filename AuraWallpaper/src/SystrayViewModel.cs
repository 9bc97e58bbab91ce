/*
 * Holds static, application-wide state for the tray menu and the wallpaper library, and reacts
 * when that state changes. Setting ContentChangeTime queues a dispatcher job that rescans a
 * per-user content folder and diffs its subfolders against ACContentDirs. From that diff,
 * AddContent_fn and RemoveContent_fn update the library list, the tray menu and the web view.
 * SyncPageStatus switches between sync and EC mode, defaultIdletime persists to the INI file and
 * restarts idle detection, and SetupDesktop_SetWallpaper applies NowPlayWallpaper to
 * remainingScreens. errorhandle and ServiceBack work as a pair: the first moves items off the sync
 * effect and records their titles, and the second swaps those back only if errorhandle ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using AuraWallpaper.Core;
using AuraWallpaper.Helpers;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;

namespace AuraWallpaper
{
    public class SystrayViewModel
    {
        public static WallpaperModel NowPlayWallpaper { get; set; }
        /// <summary>
        /// Backing field starts from a fixed Unix timestamp. Assigning it directly skips the rescan
        /// that the property setter triggers.
        /// </summary>
        public static DateTime _ContentChangeTime = GlobalFunction.UnixTimeStampToDateTime(1633440132.0000000);
        public static DateTime ContentChangeTime
        {
            get { return _ContentChangeTime; }
            set
            {
                _ContentChangeTime = value;
                // Every assignment, even one that repeats the current value, queues a rescan on
                // the WPF application dispatcher, so the library and the menu are changed on the
                // UI thread.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(async delegate
                {
                    try
                    {
                        string acUserId = ACSSocketClient.BriveriaUserId;
                        // Without a user id the folder path can't be built, so nothing is scanned
                        // and the snapshot fields stay as they were.
                        if (acUserId == "")
                        {
                            GlobalFunction.Logger.Warn("[ContentChangeEvent] BriveriaUserId is Empty, so return.");
                            return;
                        }

                        string contentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\B9ECED6F.ArmouryCrate_qmba6cd70vzyy\\LocalState\\UserContent\\" + acUserId + "\\aura_wallpaper");
                        await Task.Delay(1000);

                        // Only direct subfolders are listed, and each new or missing one is
                        // handled as one content item.
                        var newDirs = new List<string>(Directory.EnumerateDirectories(contentFolder));
                        var newCount = newDirs.Count;

                        // The branch is chosen by count alone, and equal counts return before the
                        // snapshot is replaced. Example: old count 5, new count 6 handles only
                        // newDirs.Except(ACContentDirs) as additions.
                        if (newCount == ACContentDirCount)
                        {
                            GlobalFunction.Logger.Warn("[ContentChangeEvent] same Directory counts, so return.");
                            return;
                        }
                        else if (newCount > ACContentDirCount)
                        {
                            var AddContents = newDirs.Except(ACContentDirs);
                            foreach (var AddContent in AddContents)
                            {
                                AddContent_fn(AddContent);
                            }
                        }
                        else if (newCount < ACContentDirCount)
                        {
                            var RemoveContents = ACContentDirs.Except(newDirs);
                            foreach (var RemoveContent in RemoveContents)
                            {
                                RemoveContent_fn(RemoveContent);
                            }
                        }

                        // The new listing becomes the baseline for the next rescan. Both fields
                        // are set together so the count matches the list.
                        ACContentDirs = newDirs;
                        ACContentDirCount = newCount;
                    }
                    catch (Exception)
                    {
                        GlobalFunction.Logger.Info("[ContentChangeEvent] ContentFolder 不存在");
                    }
                }));
            }
        }

        /// <summary>
        /// Scans the new folder into a WallpaperModel and inserts it into the library and the tray
        /// menu at matching positions. It then requests a thumbnail copy, flags the item as new in
        /// the INI file, and notifies the service and the web view. As async void, it isn't
        /// awaited, so the rescan loop starts each addition without waiting for its delays.
        /// </summary>
        private async static void AddContent_fn(string NewContentPath)
        {
            WallpaperModel NewWallpaperItem = WallpaperViewModel.ScanWallpaperFolder(NewContentPath, Directory.GetCreationTime(NewContentPath), true);
            // A null scan result leaves the library and the menu untouched.
            if (NewWallpaperItem == null)
                return;

            ToolStripMenuItem newItem = Systray.SettingToolStripMenuItem(NewWallpaperItem.Title, Systray.TsmiWidth, NewWallpaperItem.AWPInfoFolderPath, "aura_bg.png");
            newItem.Click += Systray.Wp_Click;

            // Reads index 0 directly, so the library must hold at least one item. A match against
            // this title shifts the fixed insertion slots below by one.
            bool bundled = Program.WallpaperVM.WallpaperItems[0].Title == "Underground Hideout";
            if (NewWallpaperItem.Title == "Gameskeleton")
            {
                Systray.NotifyIcon.ContextMenuStrip.Items.Insert(bundled ? 2 : 1, newItem);
                Program.WallpaperVM.WallpaperItems.Insert(bundled ? 2 : 1, NewWallpaperItem);
            }
            else if (NewWallpaperItem.Title == "Zephyrus S 15")
            {
                bool existGS = Program.WallpaperVM.WallpaperItems.Any(delegate (WallpaperModel LibraryItem) { return LibraryItem.Title.Equals("Gameskeleton"); });
                // Slot is 1, plus one when the bundled first item is present, plus one when the
                // earlier special title already exists. Example: bundled true and existGS true
                // gives 3, and both false gives 1.
                Systray.NotifyIcon.ContextMenuStrip.Items.Insert(bundled ? existGS ? 3 : 2 : existGS ? 2 : 1, newItem);
                Program.WallpaperVM.WallpaperItems.Insert(bundled ? existGS ? 3 : 2 : existGS ? 2 : 1, NewWallpaperItem);
            }
            else
            {
                // Other titles go last. The menu index is the library count before the Add, which
                // keeps both lists aligned only while menu item i corresponds to library item i.
                Systray.NotifyIcon.ContextMenuStrip.Items.Insert(Program.WallpaperVM.WallpaperItems.Count, newItem);
                Program.WallpaperVM.WallpaperItems.Add(NewWallpaperItem);
            }

            string thumbPath = NewWallpaperItem.ThumbnailPath;

            // The thumbnail copy is requested through AdminOperation, and the method waits one
            // second before announcing the item.
            GlobalFunction.AdminOperation(AdminOperations.CopyThumbnail, true, thumbPath);
            await Task.Delay(1000);

            // The name is the thumbnail file name up to the first ".mp4". Example:
            // "Forest.mp4.png" gives "Forest", while a name without ".mp4" is kept whole,
            // extension included.
            var contentName = Path.GetFileName(NewWallpaperItem.ThumbnailPath).Split(new[] { ".mp4" }, StringSplitOptions.None)[0];
            Wallpaper newWp = new Wallpaper();
            newWp.name = contentName;
            newWp.isExist = 1;
            // New entries start with the rainbow effect, translated to English before being
            // serialized.
            newWp.eff = GlobalFunction.TranslateToEnglish(Properties.Resources.Rainbow);
            newWp.isShowNew = true;
            // SetupDesktop_SetWallpaper with SaveIni writes IsShowNew false again under the
            // playing wallpaper's title section.
            Program.IniManager.WriteIniFile(contentName, "IsShowNew", true);
            var contentInfo = JsonConvert.SerializeObject(newWp);
            GlobalFunction.ACS_SendRequest(ACSAuraRequest.ShowNewBadge, true);
            GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.ADDWALLPAPER, contentInfo);
            GlobalFunction.Logger.Info("[ContentChangeEvent] Add new Content success.");
        }
        /// <summary>
        /// Finds the library entry whose folder path equals the deleted path exactly, and does
        /// nothing if none matches. Otherwise it deletes the thumbnail, moves playback off the item
        /// if needed, removes the menu item and library entry, and then tells the web view after
        /// one second.
        /// </summary>
        private async static void RemoveContent_fn(string deletedContentPath)
        {
            WallpaperModel deletedItem = Program.WallpaperVM.WallpaperItems.FirstOrDefault(delegate (WallpaperModel LibraryItem) { return LibraryItem.AWPInfoFolderPath.Equals(deletedContentPath); });
            if (deletedItem == null)
                return;

            var filename = Path.GetFileName(deletedItem.ThumbnailPath);
            GlobalFunction.AdminOperation(AdminOperations.DeleteThumbnail, true, filename);

            // If the removed item is playing, the first other list item becomes current before
            // removal. It is reapplied to screens only while the service is running.
            if (SingleMode.CurrentWallpaper == deletedItem)
            {
                // If the deleted item is the only one, the fallback keeps it as current even
                // though it is removed from the library below.
                WallpaperModel nextWallpaper = Program.WallpaperVM.WallpaperItems.FirstOrDefault(delegate (WallpaperModel LibraryItem) { return LibraryItem != deletedItem; }) ?? deletedItem;
                SingleMode.CurrentWallpaper = nextWallpaper;
                SingleMode.CurrentWallpaper.Effect = nextWallpaper.Effect;
                GlobalVariable.WallpaperPath = SingleMode.CurrentWallpaper.AWPInfoFolderPath;

                GlobalFunction.ConfirmWallpaperEffect(SingleMode.CurrentWallpaper.Effect);

                Systray.SetModeFlag(ModeFlag.EC);
                if (Program.ServiceStatus)
                {
                    GlobalFunction.CurrentModeApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                }
            }

            // Starts as an unattached item, so Remove gets a non-null argument when no menu text
            // matches. If several items match, the last one is removed.
            ToolStripMenuItem deletedMenuItem = new ToolStripMenuItem();
            foreach (var item in Systray.NotifyIcon.ContextMenuStrip.Items)
            {
                if (item is ToolStripMenuItem && ((ToolStripMenuItem)item).Text == deletedItem.Title)
                    deletedMenuItem = (ToolStripMenuItem)item;
            }
            Systray.NotifyIcon.ContextMenuStrip.Items.Remove(deletedMenuItem);
            Program.WallpaperVM.WallpaperItems.Remove(deletedItem);


            await Task.Delay(1000);

            // The web view is told which item went by title, not by folder path.
            GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.DELETEWALLPAPER, deletedItem.Title);
            GlobalFunction.Logger.Info("[ContentChangeEvent] Remove Content success.");
        }
        /// <summary>
        /// Snapshot from the last completed rescan. It starts at count 0 with an empty list, so the
        /// first rescan that finds folders handles all of them as additions.
        /// </summary>
        public static int ACContentDirCount = 0;
        public static List<string> ACContentDirs = new List<string>();

        public static string _SyncPageStatus = "";
        /// <summary>
        /// Only "1" and "0" trigger a mode switch, and only while the disable-service item is
        /// unchecked. Any value is stored either way. The switch itself is queued on the
        /// dispatcher.
        /// </summary>
        public static string SyncPageStatus
        {
            get { return _SyncPageStatus; }
            set
            {
                if (value == "1")
                {
                    if (!Systray.DisableServiceBtn.Checked)
                    {
                        GlobalFunction.Logger.Info("SystrayViewModel Do StartAuraSyncMode.");
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate { Systray.StartAuraSyncMode(); }));
                    }
                }
                else if (value == "0")
                {
                    if (!Systray.DisableServiceBtn.Checked)
                    {
                        // The EC effect name is read before queuing, so the mode started is the
                        // one current when the status was set.
                        string beforeEffect = GlobalFunction.ParseEcType(GlobalVariable.ecModeType);
                        GlobalFunction.Logger.Info("SystrayViewModel Do StartECmode.");
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                        {
                            Systray.StartECmode(beforeEffect);
                        }));
                    }
                }
                _SyncPageStatus = value;
            }
        }
        /// <summary>
        /// Read from the INI once, on first use of the class, with "-1" when absent. errorhandle
        /// and ServiceBack set it to "0" and "1" without writing it back.
        /// </summary>
        public static string SyncStatus = Program.IniManager.ReadIniFile("Last Selected Wallpaper", "SyncStatus", "-1");
        /// <summary>
        /// Defaults to 60000 when the key is absent. The setter treats -1 as turning idle detection
        /// off.
        /// </summary>
        private static double _defaultIdletime = Convert.ToDouble(Program.IniManager.ReadIniFile("Last Selected Wallpaper", "IdleTime", "60000"));
        public static double defaultIdletime
        {
            get { return _defaultIdletime; }
            set
            {
                _defaultIdletime = value;
                Program.IniManager.WriteIniFile("Last Selected Wallpaper", "IdleTime", value);
                // Detection restarts with a fresh IdleDetection only when something is playing,
                // the value isn't -1 and UserPowerStatus is false. The second condition is the
                // exact negation, so exactly one branch runs, stopping detection and leaving an
                // unstarted detector.
                if (NowPlayWallpaper != null && _defaultIdletime != -1 && !Systray.UserPowerStatus)
                {
                    IdleDetector.IdleDectionStop();
                    IdleDetector = new Helpers.IdleDetection();
                    IdleDetector.IdleDectionBegin();
                }
                if (NowPlayWallpaper == null || defaultIdletime == -1 || Systray.UserPowerStatus)
                {
                    IdleDetector.IdleDectionStop();
                    IdleDetector = new Helpers.IdleDetection();
                }
            }
        }
        /// <summary>
        /// True hides the tray icon and false shows it. Visibility changes only when the value
        /// differs from the stored one.
        /// </summary>
        public static bool Iconvisble
        {
            get { return _Iconvisble; }
            set
            {
                if (_Iconvisble != value)
                {
                    if (value)
                    {
                        Systray.NotifyIcon.Visible = false;
                    }
                    else
                    {
                        Systray.NotifyIcon.Visible = true;
                    }
                }
                _Iconvisble = value;
            }
        }
        public static bool _Iconvisble = false;


        /// <summary>
        /// Applies NowPlayWallpaper to each screen in remainingScreens marked Apply and terminates
        /// the wallpaper on the rest. With SaveIni, each screen's Apply and scaler go to the INI
        /// section named by its device name. The playing wallpaper's effects and name are also
        /// saved and sent to the service as "Name,&lt;title&gt;|Effect,&lt;effect&gt;", so
        /// NowPlayWallpaper must not be null.
        /// </summary>
        public static void SetupDesktop_SetWallpaper(SetupWallpaperBehavior behavior)
        {
            for (int i = 0; i < remainingScreens.Count; i++)
            {
                if (behavior == SetupWallpaperBehavior.SaveIni)
                {
                    Program.IniManager.WriteIniFile(remainingScreens[i].DeviceName, "Apply", remainingScreens[i].Apply);
                    Program.IniManager.WriteIniFile(remainingScreens[i].DeviceName, "Scaler", GlobalFunction.StrScaler_WPF2En(remainingScreens[i].Scaler));
                }
                if (remainingScreens[i].Apply)
                {
                    SetupWallpaper.SetWallpaper(NowPlayWallpaper, remainingScreens[i]);
                }
                else
                {
                    SetupWallpaper.TerminateWallpaper(remainingScreens[i]);
                }
            }

            if (behavior == SetupWallpaperBehavior.SaveIni)
            {
                Program.IniManager.WriteIniFile(NowPlayWallpaper.Title, "Effect", GlobalFunction.TranslateToEnglish(NowPlayWallpaper.Effect));
                Program.IniManager.WriteIniFile(NowPlayWallpaper.Title, "PreEffect", GlobalFunction.TranslateToEnglish(NowPlayWallpaper.PreEffect));
                Program.IniManager.WriteIniFile(NowPlayWallpaper.Title, "IsShowNew", "false");
                Program.IniManager.WriteIniFile("Last Selected Wallpaper", "Name", NowPlayWallpaper.Title);
                Program.IniManager.WriteIniFile("Last Selected Wallpaper", "PreEffect", GlobalFunction.TranslateToEnglish(NowPlayWallpaper.PreEffect));
                Program.IniManager.WriteIniFile("Last Selected Wallpaper", "Effect", GlobalFunction.TranslateToEnglish(NowPlayWallpaper.Effect));
                GlobalFunction.ACS_SendRequest(ACSAuraRequest.Data_Name_Effect, false, "Name," + NowPlayWallpaper.Title + "|Effect," + GlobalFunction.TranslateToEnglish(NowPlayWallpaper.Effect));
            }

            // Forces a full garbage collection after every call, whatever the behavior.
            GC.Collect();
        }
        /// <summary>
        /// Filled once from ScreenHelper when the class initializes and doesn't follow later
        /// display changes unless reassigned.
        /// </summary>
        public static List<AWPScreen> remainingScreens { get; set; } = ScreenHelper.GetScreen().ToList();

        public static IdleDetection IdleDetector = new IdleDetection();
        public static bool isSetCustom = true;
        /// <summary>
        /// Compared with 1 in errorhandle and ServiceBack to decide whether the web view wallpaper
        /// list is refreshed.
        /// </summary>
        public static int IsACUWPExist;
        public static void ServiceBack(string serviceName = "")
        {
            // Only the first call after errorhandle acts. Later calls return here until
            // errorhandle runs again.
            if (!errOccured) return;
            GlobalFunction.Logger.Info("Oh Ya ~~~~~~~~~~~ Service Back!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            // After errorhandle, a wallpaper that was playing on sync holds sync in PreEffect, and
            // that is what brings sync mode back here. NowPlayWallpaper is read directly, so it
            // must be set while the service runs.
            if (Program.ServiceStatus && NowPlayWallpaper.PreEffect == EffectType.AuraSync)
            {
                // The Ingroup request goes out only when the caller names this service.
                if (serviceName == "ArmouryCrateService")
                {
                    GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, true);
                }
                Systray.StartAuraSyncMode();
                SyncStatus = "1";
            }

            // Swaps back only the items errorhandle swapped whose PreEffect is still sync.
            foreach (WallpaperModel wpitem in Program.WallpaperVM.WallpaperItems)
            {
                if (wpitem.PreEffect == EffectType.AuraSync && errSwappedTitles.Contains(wpitem.Title))
                {
                    // Example: Effect sync and PreEffect rainbow become Effect rainbow and
                    // PreEffect sync in errorhandle, with the title recorded. This swap turns the
                    // item back to Effect sync.
                    EffectType EffectTemp = wpitem.Effect;
                    wpitem.Effect = wpitem.PreEffect;
                    wpitem.PreEffect = EffectTemp;
                }
            }
            if (IsACUWPExist == 1)
            {
                Helpers.WebViewSocketListener.UpdateWallpapers();
                GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATEWALLPAPERS, true);
            }

            // Clearing both resets the pair, so the next errorhandle starts a fresh record.
            errSwappedTitles.Clear();
            errOccured = false;
        }
        private static bool errOccured = false;
        // Titles of the items errorhandle moved off sync.
        private static List<string> errSwappedTitles = new List<string>();

        /// <summary>
        /// Marks the error and, if the service is running and the playing wallpaper is on sync,
        /// starts EC mode with its previous effect. It then swaps Effect and PreEffect on every
        /// item whose Effect is sync and records each title for ServiceBack. A second call before
        /// ServiceBack skips items already swapped, since their Effect is no longer sync.
        /// </summary>
        public static void errorhandle()
        {
            errOccured = true;
            if (Program.ServiceStatus && NowPlayWallpaper.Effect == EffectType.AuraSync)
            {
                Systray.StartECmode(NowPlayWallpaper.PreEffect);
                SyncStatus = "0";
            }

            foreach (WallpaperModel wpitem in Program.WallpaperVM.WallpaperItems)
            {
                if (wpitem.Effect == EffectType.AuraSync)
                {
                    EffectType EffectTemp = wpitem.Effect;
                    wpitem.Effect = wpitem.PreEffect;
                    wpitem.PreEffect = EffectTemp;
                    errSwappedTitles.Add(wpitem.Title);
                }
            }
            if (IsACUWPExist == 1)
            {
                Helpers.WebViewSocketListener.UpdateWallpapers();
                GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATEWALLPAPERS, true);
            }
        }
        public static bool ServiceNeeded;
    }

    /// <summary>
    /// Builds the WPF controls for one display: an apply checkbox, a disabled preview checkbox
    /// sized and positioned from screenRect, a label, and a scaler dropdown.
    /// </summary>
    public class ScreenPanel
    {
        public DockPanel dockPanel { get; set; }
        public CheckBox checkbox { get; set; }
        public CheckBox ScreenCheckbox { get; set; }
        public Label label { get; set; }
        public ComboBox combobox { get; set; }

        public ScreenPanel(Window mainwindow, bool apply, string devId, Rect screenRect, WallpaperScaler Scaler)
        {
            dockPanel = new DockPanel() { LastChildFill = false, Width = 376, Margin = new Thickness(0, 12, 0, 0) };
            checkbox = new CheckBox() { Style = mainwindow.FindResource("ROGCheckbox") as Style, IsChecked = apply, Width = 20, Height = 20, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            ScreenCheckbox = new CheckBox() { Style = mainwindow.FindResource("ROGScreen") as Style, IsChecked = apply, Width = screenRect.Width, Height = screenRect.Height, FontSize = 33, Content = devId, IsEnabled = false };

            // The small checkbox drives the preview. The preview is disabled, so user input only
            // flows from the small checkbox to it.
            checkbox.Checked += delegate (object s, RoutedEventArgs e) { ScreenCheckbox.IsChecked = true; };
            checkbox.Unchecked += delegate (object s, RoutedEventArgs e) { ScreenCheckbox.IsChecked = false; };

            // These positions take effect only if ScreenCheckbox is placed in a Canvas, and it
            // isn't added to dockPanel here.
            Canvas.SetLeft(ScreenCheckbox, screenRect.X);
            Canvas.SetTop(ScreenCheckbox, screenRect.Y);

            label = new Label() { FontSize = 15, FontFamily = new FontFamily("Segoe UI"), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White), Content = Properties.Resources.CustomScreen_display + " " + devId, Margin = new Thickness(6, 0, 0, 0) };
            combobox = new ComboBox()
            {
                Template = mainwindow.FindResource("Dropdownlist") as ControlTemplate,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
                FontFamily = new FontFamily("Segoe UI"),
                Width = 254,
                Height = 32,
                FontSize = 15,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
            };
            // Docked right with LastChildFill false, so the combo box keeps its 254 width at the
            // row's right edge.
            DockPanel.SetDock(combobox, Dock.Right);
            combobox.Items.Add(Properties.Resources.Scaler_Fill);
            combobox.Items.Add(Properties.Resources.Scaler_Fit);
            combobox.Items.Add(Properties.Resources.Scaler_Stretch);
            combobox.Items.Add(Properties.Resources.Scaler_Center);
            // Selection works only if StrScaler_WPF2i18n returns one of the four resource strings
            // added above; otherwise nothing is selected.
            combobox.SelectedItem = GlobalFunction.StrScaler_WPF2i18n(Scaler);

            dockPanel.Children.Add(checkbox);
            dockPanel.Children.Add(label);
            dockPanel.Children.Add(combobox);
        }
    }

}
