/*
 * Starts the wallpaper service as a single instance guarded by a named mutex, runs the WPF App,
 * and sends shutdown, logoff and duplicate-instance exits through ExitApplication, which tears the
 * wallpaper down before stopping WPF. Static state such as the view model, service flag, data
 * folder and INI manager is shared with the rest of the program.
 */
using AuraWallpaper.Helpers;
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace AuraWallpaper
{
    public class Program
    {
        public static WallpaperViewModel WallpaperVM;
        public static bool ServiceStatus;
        public static string AppDataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIVERIA\ARMOURY CRATE Diagnosis\Aura Wallpaper Service");

        /// <summary>
        /// Static initializers run in text order, so AppDataDir is already set when this path is
        /// built from it.
        /// </summary>
        public static IniManager IniManager = new IniManager(AppDataDir+@"\WPinfo.ini");

        [STAThread]
        public static void Main()
        {
            try
            {
                string MutexStr = "AWPS";
                Mutex mutex = new Mutex(true, MutexStr);
                // WaitOne with a zero timeout does not block: it returns true in the first
                // instance and false at once in any later one, which only logs and exits.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    App app = new App();
                    app.SessionEnding += new SessionEndingCancelEventHandler(App_SessionEnding);
                    app.Run();
                    mutex.ReleaseMutex();
                }
                else
                {
                    GlobalFunction.Logger.Error($"An application that is the same as this program is already running, please do not run more than one program at the same time.。\n\nThis program is about to exit .");
                    ExitApplication();
                }

            }
            catch (Exception ex)
            {
                GlobalFunction.Logger.Error( $"[Startup] Exception: {ex.Message}");
            }

        }

        private static void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Only shutdown and logoff are handled: the default session end is cancelled and
            // ExitApplication does the wallpaper teardown and WPF shutdown instead.
            if (e.ReasonSessionEnding == ReasonSessionEnding.Shutdown || e.ReasonSessionEnding == ReasonSessionEnding.Logoff)
            {
                // 被注销时要进行的操作
                e.Cancel = true;
                ExitApplication();
            }
        }

        public static void ExitApplication()
        {
            // Wallpaper teardown runs before the WPF application shuts down, while
            // Application.Current is still usable. A second instance has no App to shut down.
            SetupWallpaper.ShutDown();
            Application.Current?.Shutdown();
        }
    }
}
