/*
 * Routes text commands from the web view to the wallpaper view models, the tray menu and idle
 * detection. BehaviorIdentify reads the command name from buffer[1] and parses it
 * case-insensitively into a WVMSG_TYPE. Most commands are then queued on the WPF dispatcher, so UI
 * objects and view models run on the UI thread. Arguments sit at fixed positions after the
 * command. Idle-time changes go through SetIdleTime and idle_behavior, which stop the shared idle
 * detector and store GlobalVariable.DefaultIdletime in milliseconds.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace AuraWallpaper.Helpers;

internal class WebviewRequest
{
    public static void BehaviorIdentify(string[] buffer)
    {
        var command = buffer[1];
        if (buffer.Length > 3)
        {
            var action = buffer[2];
        }

        // Enum.Parse throws for a name that is not a WVMSG_TYPE member, so an unknown command
        // raises an exception on the calling thread.
        WVMSG_TYPE cmdType = (WVMSG_TYPE)Enum.Parse(typeof(WVMSG_TYPE), command, true);

        switch (cmdType)
        {
            // Both commands share this path, and the wallpaper list is rebuilt before the
            // wallpaper is applied.
            case WVMSG_TYPE.SINGLEMODEAPPLY:
            case WVMSG_TYPE.SETWALLPAPER:
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    GlobalFunction.InitWallpaperItems();

                    // [NOTICE] The first element is "This" keyword.
                    // Each _wv calling need to offset argument array by 1 element when analyzing.

                    // _wv.run("singlemodeapply", name, "effect", index, "scaler", value);
                    string name = buffer[2]; // WP_Name + "|" + WP_Effect + "|" + WP_Scaler;

                    // A missing index or scaler becomes an empty string before the conversion
                    // helpers see it; for example,
                    // ["this","singlemodeapply",name,"effect","2","scaler","fill"] gives indexStr
                    // "2" and scalerValue "fill".
                    string indexStr;
                    if (buffer.Length > 4) indexStr = buffer[4]; else indexStr = "";

                    string scalerValue;
                    if (buffer.Length > 6) scalerValue = buffer[6]; else scalerValue = "";

                    SingleModeViewModel.WV_Single_Apply(name, GlobalFunction.EffectIndexToEnum(indexStr), GlobalFunction.StrScaler_En2WPF(scalerValue));
                }));
                break;
            case WVMSG_TYPE.SETSCREEN:
                // Send is the highest dispatcher priority, so this runs ahead of work queued at
                // Normal priority.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(() =>
                {
                    MultiScreenViewModel.SetEffectScaler(buffer[2]);
                    MultiScreenViewModel.ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                }));
                break;
            case WVMSG_TYPE.SETCAROUSEL:
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(() =>
                {
                    CarouselViewModel.SetCarousel(buffer[2]);
                    CarouselViewModel.ApplyWallpaper();
                }));
                break;
            case WVMSG_TYPE.SETMODE:
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(() =>
                {
                    // buffer[2] holds a tray menu index; per the switch below, 0 is single mode, 1
                    // is multi-screen and 2 is carousel, and int.Parse throws inside the
                    // dispatcher callback on non-numeric text.
                    int modeIdx = int.Parse(buffer[2]);

                    ToolStripMenuItem MenuItem = (ToolStripMenuItem)Systray.ModeMenu.DropDownItems[modeIdx];
                    MenuItem.Checked = true;

                    switch (modeIdx)
                    {
                        case 0:
                            SingleModeViewModel.ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                            break;
                        case 1:
                            MultiScreenViewModel.ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                            break;
                        case 2:
                            CarouselViewModel.ApplyWallpaper();
                            break;
                    }
                    
                    // Checks only the item whose index matches modeIdx and clears every other mode
                    // entry.
                    foreach (var item in Systray.ModeMenu.DropDownItems)
                    {
                        ToolStripMenuItem? modeItem = item as ToolStripMenuItem;
                        int modeIndex = Systray.ModeMenu.DropDownItems.IndexOf(modeItem);
                        modeItem!.Checked = modeIndex == modeIdx;
                    }

                    // When UserPowerStatus is false and idle detection is enabled (not -1), the
                    // old detector is stopped and replaced with a new one that starts detection.
                    if (!Systray.UserPowerStatus && GlobalVariable.DefaultIdletime != -1)
                    {
                        GlobalFunction.Logger.Info("[Systray][Init] Startup -> IdleDectionBegin.");
                        GlobalVariable.IdleDetector.IdleDectionStop();
                        GlobalVariable.IdleDetector = new IdleDetection();
                        GlobalVariable.IdleDetector.IdleDectionBegin();
                    }
                }));
                break;
            case WVMSG_TYPE.SETIDLETIME:
                // Called directly without the dispatcher, because idle_behavior queues its own
                // work.
                SetIdleTime(buffer[2]);
                break;
            case WVMSG_TYPE.RESCAN:
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
                    {
                        GlobalFunction.InitWallpaperItems();
                    }));
                    break;
                }
        }
    }

    public static void WV_SingleModeApply(string WallpaperName, string Effect, string scalerstr)
    {
    }

    public static void SetIdleTime(string minutes)
    {
        idle_behavior(minutes);
    }

    public static void idle_behavior(String minutes)
    {
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
        {
            try
            {
                GlobalVariable.IdleDetector.IdleDectionStop();

                // "-1" turns idle detection off; any other value counts as minutes, so "5" becomes
                // 5 * 60 * 1000 = 300000 ms.
                if (minutes.Equals("-1"))
                {
                    GlobalVariable.DefaultIdletime = -1;
                }
                else
                {
                    GlobalVariable.DefaultIdletime = Convert.ToDouble(minutes) * 60 * 1000; // 1000 is 1s
                }
            }
            catch (Exception)
            {

            }
       }));
    }
}
