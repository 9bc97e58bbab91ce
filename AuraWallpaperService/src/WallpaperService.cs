/*
 * Runs the Windows service. On start it opens the editor socket listener. When the INI file
 * records the wallpaper as on, it also launches the engine executable into the console user's
 * session on a worker thread. The INI manager, the engine pipe proxy and the data folder are
 * static, so other classes reach them through the class name. Stop closes the listener and editor
 * sockets, and custom command 128 makes the listener send the current mode to the editor.
 */
using AuraWallpaper;
using AWSUninstall;
using CommonInterface;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace AuraWallpaperService
{
    /// <summary>
    /// The Windows service "Aura Wallpaper Service": the editor socket on 127.0.0.1:11001, the
    /// engine's start in the user's session, and the engine's pipe API for Save &amp; Apply.
    /// </summary>
    public class WallpaperService : ServiceBase
    {
        /// <summary>
        /// Logger builds its file path from this folder and creates the folder before each write,
        /// so it need not exist beforehand.
        /// </summary>
        public static string AppDataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIVERIA\ARMOURY CRATE Diagnosis\Aura Wallpaper Service");

        /// <summary>
        /// GetLastAWPSStatus reads both status keys through this manager and passes off as the
        /// default for a missing key.
        /// </summary>
        public static IniManager IniManager = new IniManager(AppDataDir + @"\WPinfo.ini");

        /// <summary>
        /// Creating the proxy opens no pipe. Each call connects on its own and throws if the engine
        /// is not up within 5 s, so calls made while the engine is off fail only when made.
        /// </summary>
        public static IAuraWallpaper EngineApi = new EasyPipes.Client(EnginePipe.Name).GetServiceProxy<IAuraWallpaper>();

        public WallpaperService()
        {
            ServiceName = "Aura Wallpaper Service";
        }

        /// <summary>
        /// On when either status key is "on", as the editor's status reply reads them.
        /// </summary>
        public static bool GetLastAWPSStatus()
        {
            return IniManager.ReadIniFile("Last Selected Wallpaper", "Status", "off") == "on"
                || IniManager.ReadIniFile("Settings", "AWPSStatus", "off") == "on";
        }

        /// <summary>
        /// Starts the engine on a BackgroundWorker and returns at once. A second engine ends by
        /// itself on its "AWPS" mutex.
        /// </summary>
        public static void BGW_RunWorker()
        {
            // StartEngine catches its own exceptions, because nothing handles RunWorkerCompleted,
            // where an uncaught one would otherwise land.
            var worker = new BackgroundWorker();
            worker.DoWork += StartEngine;
            worker.RunWorkerAsync();
        }

        private static void StartEngine(object sender, DoWorkEventArgs e)
        {
            string engine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Aura Wallpaper Service.exe");
            try
            {
                // This throws Win32Exception when no user is logged on at the console; the catch
                // below logs it and the engine is not started.
                IntPtr token = CommonFunctions.GetConsoleUserToken();
                try
                {
                    // The winsta0\default desktop puts the engine on the user's interactive
                    // desktop. cb must hold the struct size for the call to accept it.
                    var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                    PROCESS_INFORMATION process;
                    // With a null environment the engine inherits the service's environment block,
                    // and its working directory is the engine's own folder.
                    if (!CreateProcessAsUser(token, engine, null, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(engine), ref startupInfo, out process))
                        throw new Win32Exception();
                    // The service never waits on the engine, so both handles are closed at once;
                    // closing them does not end the process.
                    CommonFunctions.CloseHandle(process.hThread);
                    CommonFunctions.CloseHandle(process.hProcess);
                    CommonFunctions.Logger.Info("[BGW_RunWorker] Engine started, pid {0}", process.dwProcessId);
                }
                finally
                {
                    // The token is closed whether or not process creation succeeded.
                    CommonFunctions.CloseHandle(token);
                }
            }
            catch (Exception ex)
            {
                CommonFunctions.Logger.Error("[BGW_RunWorker] Start {0} fail: {1}: {2}", engine, ex.GetType().Name, ex.Message);
            }
        }

        protected override void OnStart(string[] args)
        {
            CommonFunctions.Logger.Info("[WallpaperService] OnStart");
            EditorSocketListener.GetInstance().Start();
            if (GetLastAWPSStatus())
                BGW_RunWorker();
        }

        /// <summary>
        /// Closing the listening socket ends the accept loop. The engine is left running: it has its
        /// own teardown, and the uninstaller ends it itself after stopping the service.
        /// </summary>
        protected override void OnStop()
        {
            CommonFunctions.Logger.Info("[WallpaperService] OnStop");
            EditorSocketListener.GetInstance().listener?.Close();
            EditorSocketListener.EditorSocket?.Close();
        }

        protected override void OnCustomCommand(int command)
        {
            // A code with no Session0 member is logged as its number.
            CommonFunctions.Logger.Info("[WallpaperService] OnCustomCommand {0}", (Session0)command);
            if (command == (int)Session0.SendCurrentModeToEditor)
                EditorSocketListener.GetInstance().SendCurrentMode();
        }

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// CharSet.Unicode on the import selects CreateProcessAsUserW, so the strings in this
        /// struct are marshalled as UTF-16 to match it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }
    }

    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new WallpaperService());
        }
    }
}
