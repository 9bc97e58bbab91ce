/*
 * Detects user inactivity by polling the time since the last input with two 500 ms timers that
 * take turns. While the idle timer runs, idle time above the threshold pauses the wallpapers on
 * applied screens, terminates those on other screens, and hands control to the resume timer. The
 * resume timer does the reverse: on fresh input it plays the wallpapers again and restarts the
 * idle timer. Nothing polls until IdleDectionBegin is called, and IdleDectionStop halts both
 * timers. The threshold is in milliseconds, the same unit as GetIdleTime.
 */
using AuraWallpaper.Core;
using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace AuraWallpaper.Helpers
{
    public sealed class IdleDetection
    {
        /// <summary>
        /// Idle threshold in milliseconds. It is compared against GetIdleTime on every tick.
        /// </summary>
        double _idleTime;

        
        // GetLastError kernel32.dll
        [DllImport("Kernel32.dll")]
        private static extern uint GetLastError();

        // GetLastInputInfo user32.dll
        [DllImport("User32.dll")]
        private static extern bool GetLastInputInfo(ref WinAPI.LASTINPUTINFO plii);

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, which is why the wallpaper
        /// work below is queued to the WPF Dispatcher.
        /// </summary>
        private readonly Timer _IdleTimer = new Timer();
        private readonly Timer _ResumeTimer = new Timer();

        public IdleDetection()
        {
            // The default threshold comes from global settings. IdleDectionBegin reads it again.
            _idleTime = GlobalVariable.DefaultIdletime;
            Initialize();
        }

        public IdleDetection(double idletime)
        {
            _idleTime = idletime;
            Initialize();
        }

        /// <summary>
        /// Initialize IdleDection timer
        /// </summary>
        public void Initialize()
        {
            GlobalFunction.Logger.Info("[IdleDection] Init, IdleTime is: " + _idleTime + " ms");

            // Both timers poll every 500 ms, so a change of state is noticed up to half a second
            // late.
            _IdleTimer.Interval = 500;
            _IdleTimer.Elapsed += IdleTimerElasped;

            _ResumeTimer.Interval = 500;
            _ResumeTimer.Elapsed += ResumeTimerElapsed;
        }

        /// <summary>
        /// Use to detect system if it's Idle.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IdleTimerElasped(object sender, ElapsedEventArgs e)
        {
            // The comparison is strict: with a 60000 ms threshold, an idle time of 60200 ms
            // triggers the pause, but exactly 60000 does not.
            if (GetIdleTime() > _idleTime)
            {
                WallpaperToNone();
            }
        }

        /// <summary>
        /// Use to detect system if it's Resume.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResumeTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Any input resets the idle time to near zero, which falls below the threshold on the
            // next tick and restores playback.
            if (GetIdleTime() < _idleTime)
            {
                WallpaperToEffect();
            }
        }

        /// <summary>
        /// Start IdleDection GlobalTimer
        /// </summary>
        public void IdleDectionBegin()
        {
            // Starting reloads the global default, replacing any threshold given to the
            // constructor.
            _idleTime = GlobalVariable.DefaultIdletime;

            // Only the idle timer starts here. The resume timer is started by WallpaperToNone.
            _IdleTimer.Start();

            GlobalFunction.Logger.Info("[IdleDection] Start, IdleTime is: " + _idleTime + " ms");
        }

        /// <summary>
        /// Stop IdleDection GlobalTimer
        /// </summary>
        public void IdleDectionStop()
        {
            // Both timers are stopped because either one may be running, depending on the current
            // idle state.
            _IdleTimer.Stop();
            _ResumeTimer.Stop();

            GlobalFunction.Logger.Info("[IdleDection] Stop, IdleTime is: " + _idleTime + " ms");
        }

        /// <summary>
        /// When system is idle, set wallpaper to none.
        /// </summary>
        public void WallpaperToNone()
        {
            // BeginInvoke only queues the work and returns at once, so the timer swap at the end
            // of this method takes effect before the screens are processed.
            Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new System.Threading.ThreadStart(() => {

                for (int screenIndex = 0; screenIndex < GlobalVariable.CurrentScreens.Count; screenIndex++)
                {
                    // Applied screens keep their wallpaper objects and are only paused. Wallpapers
                    // are matched to the screen by device id. Screens that are not applied have
                    // their wallpaper terminated.
                    if (GlobalVariable.CurrentScreens[screenIndex].Apply)
                    {
                        SetupWallpaper.Wallpapers.ForEach(x =>
                        {
                            if (ScreenHelper.ScreenCompare(
                                x.GetScreen(),
                                GlobalVariable.CurrentScreens[screenIndex],
                                DisplayIdentificationMode.deviceId))
                            {
                                x.Pause();
                            }
                        });
                    }
                    else
                    {
                        SetupWallpaper.TerminateWallpaper(GlobalVariable.CurrentScreens[screenIndex]);
                    }
                }

                GlobalFunction.Logger.Info("[IdleDection] Idle Trigger, Turn Wallpaper to None.");
            }));

            // Swapping timers means the pause runs once per idle period instead of on every 500 ms
            // tick.
            _IdleTimer.Stop();
            _ResumeTimer.Start();
        }

        /// <summary>
        /// When system is Resume, set wallpaper to last effect.
        /// </summary>
        public void WallpaperToEffect()
        {
            Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new System.Threading.ThreadStart(() => {

                for (int screenIndex = 0; screenIndex < GlobalVariable.CurrentScreens.Count; screenIndex++)
                {
                    if (GlobalVariable.CurrentScreens[screenIndex].Apply)
                    {
                        SetupWallpaper.Wallpapers.ForEach(x =>
                        {
                            if (ScreenHelper.ScreenCompare(
                                x.GetScreen(),
                                GlobalVariable.CurrentScreens[screenIndex],
                                DisplayIdentificationMode.deviceId))
                            {
                                x.Play();
                            }
                        });
                    }
                    else
                    {
                        SetupWallpaper.TerminateWallpaper(GlobalVariable.CurrentScreens[screenIndex]);
                    }
                }

                GlobalFunction.Logger.Info("[IdleDection] Resume Trigger, Turn Wallpaper to Last effect.");
            }));

            // The reverse swap: the resume check stops and idle polling starts again.
            _ResumeTimer.Stop();
            _IdleTimer.Start();
        }

        /// <summary>
        /// Get System current Idle Time.
        /// </summary>
        /// <returns></returns>
        public static uint GetIdleTime() 
        { 
            WinAPI.LASTINPUTINFO LastUserAction = new WinAPI.LASTINPUTINFO()
            {
                cbSize = (uint)Marshal.SizeOf(typeof(WinAPI.LASTINPUTINFO))
            };

            GetLastInputInfo(ref LastUserAction);

            // The subtraction is done in uint, so it wraps correctly when the tick count rolls
            // over. For example, a tick count of 1000 against a dwTime of 4294967000 gives 1296
            // ms.
            return ((uint)Environment.TickCount - LastUserAction.dwTime);
        }

        /// <summary>
        /// Return Last Input Time
        /// </summary>
        /// <returns></returns> 
        public static long GetLastInputTime()
        {
            WinAPI.LASTINPUTINFO LastUserAction = new WinAPI.LASTINPUTINFO();
            // GetLastInputInfo needs cbSize set to the struct size before the call.
            LastUserAction.cbSize = (uint)Marshal.SizeOf(LastUserAction);

            if (!GetLastInputInfo(ref LastUserAction))
            {
                // On failure, the Win32 error code becomes the exception message.
                throw new Exception(GetLastError().ToString());
            }

            // dwTime is the tick count at the last input, not a duration.
            return LastUserAction.dwTime;
        }
    }

}
