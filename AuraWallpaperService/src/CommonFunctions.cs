using AuraWallpaperService;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CommonFunctions
{
    /// <summary>
    /// Appends one line per message to AuraWallpaperService.log in the service's ProgramData
    /// folder. A message without args is written as is, because callers pass text that holds
    /// braces (Save &amp; Apply JSON, exception text).
    /// </summary>
    public class Logger
    {
        private static readonly string LogFile = Path.Combine(WallpaperService.AppDataDir, "AuraWallpaperService.log");
        private static readonly object sync = new object();

        public static void Info(string format, params object[] args) { Write("INFO", format, args); }
        public static void Warn(string format, params object[] args) { Write("WARN", format, args); }
        public static void Error(string format, params object[] args) { Write("ERROR", format, args); }

        private static void Write(string level, string format, object[] args)
        {
            string text = format;
            try
            {
                if (args.Length > 0)
                    text = string.Format(format, args);
                lock (sync)
                {
                    Directory.CreateDirectory(WallpaperService.AppDataDir);
                    File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, text, Environment.NewLine));
                }
            }
            catch (Exception e)
            {
                // Logging must not break its caller; the debugger output still gets the line.
                Trace.WriteLine(level + " " + text + " (log file: " + e.Message + ")");
            }
        }
    }
}

namespace AuraWallpaperService
{
    public class CommonFunctions
    {
        /// <summary>
        /// The same logger as CommonFunctions.Logger, reached by that name from inside this
        /// namespace, where the class CommonFunctions hides the namespace.
        /// </summary>
        public class Logger : global::CommonFunctions.Logger { }

        [DllImport("kernel32")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The primary token of the user logged on at the console, for the caller to close. Throws
        /// when no user is logged on, and on Mono, where these Win32 calls are absent.
        /// </summary>
        internal static IntPtr GetConsoleUserToken()
        {
            IntPtr token;
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
                throw new Win32Exception();
            return token;
        }

        /// <summary>
        /// The SID (S-1-5-21-...) of the user logged on at the console, or null when there is none
        /// or it cannot be read.
        /// </summary>
        public static string GetLoggedOnUserSID()
        {
            try
            {
                IntPtr token = GetConsoleUserToken();
                try
                {
                    using (var identity = new WindowsIdentity(token))
                        return identity.User.Value;
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            catch (Exception e)
            {
                Logger.Warn("[GetLoggedOnUserSID] No console user: {0}: {1}", e.GetType().Name, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Save without apply while the engine is off. The service keeps no wallpaper list: the
        /// engine builds its list by scanning the wallpaper folders each time it starts, so the
        /// saved wallpaper is listed then, and nothing is written here, so that the engine's start
        /// applies nothing (EditorSaveApplyFlag stays as it was).
        /// </summary>
        public static void ReInitWallpaperItem()
        {
            Logger.Info("[ReInitWallpaperItem] Saved without apply while the engine is off; the engine lists it at its next start. Path: {0}", EditorSocketListener.EditorPath);
        }
    }
}
