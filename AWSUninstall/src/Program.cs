/*
 * Uninstalls the wallpaper service package while keeping its settings file and a registry content
 * version across the removal. Main stops the service and kills its processes, then marks the INI
 * and copies it next to the executable. It reads the version, runs a quiet MsiExec removal and
 * waits for it, then copies the INI back and rewrites the version. Each step logs through
 * WriteLog, which appends a timestamped line to a log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace AWSUninstall
{
    class Program
    {
        /// <summary>
        /// Used as a prefix by plain concatenation, so it must end with a directory separator.
        /// </summary>
        static string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// Built on the root of the drive that holds the system directory.
        /// </summary>
        static string WPinfoini = Path.GetPathRoot(Environment.SystemDirectory) + @"ProgramData\BRIVERIA\ARMOURY CRATE Diagnosis\Aura Wallpaper Service\WPinfo.ini";
        /// <summary>
        /// "0" means no version was read, and Main restores the registry only when the value
        /// differs from it.
        /// </summary>
        static string contentversion = "0";
        static void Main(string[] args)
        {
            try
            {
                WriteLog("[AWSUninstall] Uninstall Start...");

                // Makes up to four attempts, each waiting one second in total, and stops early
                // once neither process name is found.
                for (int i = 1; i <= 4; i++)
                {
                    StopAWS();
                    Thread.Sleep(500);
                    WriteLog("[AWSUninstall] Try count : " + i);
                    Thread.Sleep(500);
                    if (!CheckProcess("Aura Wallpaper Service").Equals("Running") && !CheckProcess("AuraWallpaperService").Equals("Running"))
                        break;
                }

                WriteLog("[AWSUninstall] Aura Wallpaper Service status : " + CheckProcess("Aura Wallpaper Service"));
                WriteLog("[AWSUninstall] AuraWallpaperService status : " + CheckProcess("AuraWallpaperService"));
                WriteLog("[AWSUninstall] Backup Setting file");
                if (File.Exists(WPinfoini))
                {
                    IniManager inimanager = new IniManager(WPinfoini);
                    // The flag is set in the live file before the copy, so the restored copy
                    // carries "No".
                    inimanager.WriteIniFile("Settings", "FirstInstallInitialize", "No");
                    File.Copy(WPinfoini, path + @"WPinfo.ini", true);
                }

                //Backup content
                contentversion = Getregversion();
                WriteLog("[AWSUninstall] Backup content verison : " + contentversion);
                WriteLog("[AWSUninstall] Uninstall AWS");
                Process myProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = "MsiExec.exe",
                        Arguments = "/q /x {A78E52FB-5921-0A22-5D0B-212641047CF4} /norestart",
                        UseShellExecute = false,
                        CreateNoWindow = false,
                        RedirectStandardOutput = true,
                    },
                    EnableRaisingEvents = true
                };

                // Frees the process handle once it exits; EnableRaisingEvents is what lets this
                // event fire.
                myProcess.Exited += (s, e) =>
                {
                    (s as Process).Close();
                };

                myProcess.Start();
                // Blocks until the uninstaller finishes, so the INI is restored only after it is
                // done.
                myProcess.WaitForExit();
                WriteLog("[AWSUninstall] Aura Wallpaper Service status : " + CheckProcess("Aura Wallpaper Service"));
                WriteLog("[AWSUninstall] Aura WallpaperServicestatus : " + CheckProcess("AuraWallpaperService"));
                WriteLog("[AWSUninstall] Uninstall End...");

                //Recover PU .ini
                if (File.Exists(path+ @"WPinfo.ini"))
                {
                    // Copies the backup over the original path, overwriting whatever the
                    // uninstaller left there.
                    File.Copy(path + @"WPinfo.ini", WPinfoini, true);
                }
            }
            catch (Exception e)
            {
                WriteLog("[AWSUninstall] Exception : " + e.ToString());
            }
            //recover content
            if (!contentversion.Equals("0"))
            {
                WriteLog("[AWSUninstall] Restore content verison");
                // This runs outside the try, so the version is written back even when an earlier
                // step threw. A version read as literally "0" is never restored.
                writeregversion(contentversion);
            }
            WriteLog("[AWSUninstall]");
        }
        /// <summary>
        /// Kill batch Exe
        /// </summary>
        public static void KillExe(string Name)
        {
            
            // /F forces termination and /IM matches by image name, which is quoted so names with
            // spaces work.
            Process myProcess = new Process
            {
                StartInfo =
                {
                    FileName = @"taskkill",
                    Arguments = "/F /IM \"" + Name + "\"",
                    UseShellExecute = false,
                    CreateNoWindow =  true,
                    RedirectStandardOutput = true,
                },
                EnableRaisingEvents = true
            };

            myProcess.Exited += (s, e) =>
            {
                (s as Process).Close();
            };

            myProcess.Start();
            myProcess.WaitForExit();
            WriteLog("[AWSUninstall] Shutdown " + Name);
        }
        /// <summary>
        /// Stop AWS
        /// </summary>
        public static void StopAWS()
        {
            // If Stop throws, for example because the service is missing or already stopped, the
            // error is ignored and the processes are still killed.
            try
            {
                ServiceController service = new ServiceController("Aura Wallpaper Service");
                try
                {
                    service.Stop();
                }
                catch (Exception)
                {

                }
                if (CheckProcess("AuraWallpaperService").Equals("Running"))
                {
                    KillExe("AuraWallpaperService.exe");
                }
                if (CheckProcess("Aura Wallpaper Service").Equals("Running"))
                {
                    KillExe("Aura Wallpaper Service.exe");
                }
                WriteLog("[AWSUninstall] Stop AWS");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns "Running" if at least one process has this name and "none" otherwise; the name
        /// is given without its extension.
        /// </summary>
        public static string CheckProcess(string processname)
        {
            Process[] sameProc = Process.GetProcessesByName(processname);
            if (sameProc.Length == 0)
                return "none";
            else
                return "Running";
        }
        /// <summary>
        /// Write AWSUninstall.log
        /// </summary>
        /// <param name="logstring">logstring</param>
        public static void WriteLog(string logstring)
        {
            // File.AppendText does not create folders, so the directory is created first.
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIVERIA\ARMOURY CRATE Diagnosis\Aura Wallpaper Service\");
            Directory.CreateDirectory(logPath);
            using (StreamWriter w = File.AppendText(logPath + "AWSUninstall.log"))
            {
                Log(logstring, w);
            }
        }

        public static void Log(string logMessage, TextWriter w)
        {
            // Each line is the local time as yyyy-MM-dd HH:mm:ss in brackets, followed by the
            // message.
            w.WriteLine("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), logMessage);
        }

        public static void writeregversion(string contentversion)
        {
            // Opens the 64-bit HKLM view explicitly, so the same key is used whether the process
            // runs as 32- or 64-bit.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(@"SOFTWARE\BRIVERIA\"))
            {
                // CreateSubKey opens or creates the subkey; it is closed and reopened writable
                // before Version is set.
                key.CreateSubKey("Aura Wallpaper Content").Close();
                var auracontentkey = key.OpenSubKey("Aura Wallpaper Content", true);
                // Stored as a string value.
                auracontentkey.SetValue("Version", contentversion);
                auracontentkey.Close();
            }
        }

        public static string Getregversion()
        {
            try
            {
                // The content key is opened writable, so lacking write access throws and the
                // method returns "0", as it does for a missing key.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var briveriaKey = baseKey.OpenSubKey(@"SOFTWARE\BRIVERIA\"))
                using (var key = briveriaKey.OpenSubKey("Aura Wallpaper Content", true))
                {
                    if (key != null)
                    {
                        // A missing parent key makes briveriaKey null, and a missing Version value
                        // makes GetValue return null. Both throw here or above and end in the
                        // catch, which gives "0".
                        return key.GetValue("Version").ToString();
                    }
                }
            }
            catch (Exception)
            {

            }
            return "0";
        }
    }
}
