/*
 * Installs or uninstalls a wallpaper service from the command line. Main logs its arguments and
 * stops early when the native isTxTheme check reports true. Otherwise it installs or uninstalls,
 * and with a second argument of /rescan it also writes registry settings and asks a local service
 * over TCP to rescan. Each install or removal step is a child process (a batch script, a content
 * setup program chosen by WMICheck, msiexec or taskkill) that runs to completion, with one-second
 * pauses between steps. Program's static fields are evaluated once before the class is first used,
 * so its installed and running checks describe the machine at startup and do not change after any
 * step. SocketClient is a singleton that connects on a background thread, frames every message
 * with an 8-byte header and dispatches incoming messages by type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using Microsoft.Win32;
using System.Linq;
namespace ConsoleApp1
{
    class Program
    {
        /// <summary>
        /// Taken from the process working directory, not from the executable's folder, so every
        /// package path below is resolved relative to wherever the setup was launched; the trailing
        /// backslash lets path + "package" form a child path.
        /// </summary>
        static string path = Directory.GetCurrentDirectory() + "\\";
        /// <summary>
        /// Root of the drive holding the system directory, for example C:\ when the system
        /// directory is C:\Windows\System32; the Program Files and msiexec paths are built by
        /// appending to it.
        /// </summary>
        static string SystemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        /// <summary>
        /// True when the service executable exists under the 64-bit Program Files folder; computed
        /// once, so after install_AuraWallpaper runs it still reports the state from before the
        /// install.
        /// </summary>
        static bool isInstallAuraWallpaper = File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"Program Files\BRIVERIA\Aura Wallpaper Service\Aura Wallpaper Service.exe");
        /// <summary>
        /// Looks for the web wallpaper view under the 32-bit Program Files folder; uninstallALL
        /// uses it to decide whether to run the web uninstall script.
        /// </summary>
        static bool isInstallWeb = Directory.Exists(SystemRoot + @"Program Files (x86)\BRIVERIA\ArmouryDevice\view\AC_Wallpaper\");
        /// <summary>
        /// True if some process with this name runs from the service's install folder, matched by a
        /// case-insensitive prefix on its module path, so a same-named process elsewhere does not
        /// count.
        /// </summary>
        static bool isRunning = Process.GetProcessesByName("Aura Wallpaper Service")
        .FirstOrDefault(p => p.MainModule.FileName.StartsWith(SystemRoot + @"Program Files\BRIVERIA\Aura Wallpaper Service", StringComparison.InvariantCultureIgnoreCase)) != null;
        /// <summary>
        /// A true result makes Main stop before any install or uninstall step; setContent calls it
        /// again to choose between two content folders.
        /// </summary>
        [DllImport("ProductLineCheck.dll", EntryPoint = "isTxTheme", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool isTxTheme();
        /// <summary>
        /// setContent compares the returned code with 4 to choose a content package; every other
        /// value is only logged and leads to the same folder.
        /// </summary>
        [DllImport("ProductLineCheck.dll", EntryPoint = "WMICheck", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WMICheck();
        /// <summary>
        /// Dispatches on the first argument: /x uninstalls, while /i, any other value or no
        /// argument at all installs. Only exactly two arguments with /rescan second also enable the
        /// registry values and notify the local service. For example, "/i /rescan" installs and
        /// then rescans, but "/rescan" alone only installs, because args.Length is then 1 and
        /// args[0] is not /x.
        /// </summary>
        static void Main(string[] args)
        {
            if(args != null)
            {
                WriteLog("args Length:" + args.Length);
                for (int i = 0; i < args.Length; i++)
                {
                    WriteLog(string.Format("arg[{0}]: {1}", i, args[i]));
                }
            }
            WriteLog("Begin Setup.");
            // The native check runs before any other work, so when it reports true nothing is
            // installed or removed and the log holds only the argument, begin and end lines.
            bool isUnsupportedTX = isTxTheme();
            if (isUnsupportedTX)
            {
                WriteLog("It didn't Support TX.");
                WriteLog("End Setup.");
                return;
            }
            if (args.Length != 0 && args[0] == "/i")
            {
                installALL();
            }
            else if (args.Length != 0 && args[0] == "/x")
            {
                uninstallALL();
            }
            else
            {
                installALL();
            }
            if (args.Length == 2 && args[1]=="/rescan")
            {
                UpdateGmACCHalRegistry(true);
                // Start only schedules the connection loop on a background worker and returns at
                // once. The one-second sleep gives connectToACS time to connect, and SendToServer
                // drops the message without error if IsConnection is still false by then. The
                // process exits when Main returns, which also ends the background loop.
                SocketClient.GetInstance().Start();
                Thread.Sleep(1000);
                SocketClient.GetInstance().SendToServer(SocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_RESCAN, "Rescan");
                WriteLog("[rescan] Call ACS Rescan !!!");
            }
        }
        /// <summary>
        /// The order of steps is fixed: kill the running service, install the web files, remove and
        /// reinstall the content package, then reinstall the service MSI. Because
        /// isInstallAuraWallpaper was set at startup, the existing MSI product is removed by its
        /// product code only if the executable existed then. Both branches end with the same fresh
        /// install.
        /// </summary>
        public static void installALL()
        {
            if(isRunning)
            {
                WriteLog("Detect Aura Wallpaepr Service is Running.");
                shotdownWallpaperEngine();
                Thread.Sleep(1000);
            }
            install_WallpaperWeb();
            Thread.Sleep(1000);
            // Running /x before /i replaces any existing content. Both calls repeat the same
            // WMICheck and isTxTheme choice, so they target the same package folder as long as the
            // native checks return the same answers.
            setContent("/x");
            Thread.Sleep(1000);
            setContent("/i");
            Thread.Sleep(1000);
            if (isInstallAuraWallpaper)
            {
                MsiUninstall("A78E52FB-5921-0A22-5D0B-212641047CF4");
                Thread.Sleep(1000);
                install_AuraWallpaper();
                Thread.Sleep(1000);
            }
            else
            {
                install_AuraWallpaper();
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Runs the install steps in reverse, but each step depends on a condition checked at
        /// startup. Content is removed only together with the service MSI, and only when the
        /// executable existed; the web script runs only if its folder existed. Unlike installALL,
        /// no pause follows the kill.
        /// </summary>
        public static void uninstallALL()
        {
            if (isRunning)
            {
                shotdownWallpaperEngine();
            }
            if (isInstallAuraWallpaper)
            {
                MsiUninstall("A78E52FB-5921-0A22-5D0B-212641047CF4");
                Thread.Sleep(1000);
                setContent("/x");
            }
            if (isInstallWeb)
            {
                uninstall_WallpaperWeb();
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Writes settings under the AacGmAccHal subkey in the 64-bit HKLM view. With isEnable true
        /// it writes the full set of values; with false it only sets EnableVirtualDevice and
        /// EnableWallPaper to "0" and leaves the other values as they were. Every value is stored
        /// as REG_SZ, so Height and Weight, passed as ints, are stored as text, e.g. 16 becomes
        /// "16". Failures such as missing access rights are logged, not thrown.
        /// </summary>
        public static void UpdateGmACCHalRegistry(bool isEnable)
        {
            try
            {
                RegistryKey rkl = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // This is the 32-bit node path opened through the 64-bit view. If BRIVERIA does
                // not exist there, rkl2 is null and the resulting exception is caught and only
                // logged.
                RegistryKey rkl2 = rkl.OpenSubKey(@"Software\WOW6432Node\BRIVERIA", true);
                // CreateSubKey opens the key, creating it if it does not exist; the handle it
                // returns is discarded, and the next line reopens the key with write access.
                rkl2.CreateSubKey(@"AacGmAccHal\");
                rkl2 = rkl2.OpenSubKey(@"AacGmAccHal", true);

                if (isEnable)
                {
                    rkl2.SetValue("EnableVirtualDevice", "0", RegistryValueKind.String);
                    rkl2.SetValue("EnableWallPaper", "1", RegistryValueKind.String);
                    rkl2.SetValue("ModelName", "WallPaper", RegistryValueKind.String);
                    rkl2.SetValue("ACTemperature", "50", RegistryValueKind.String);
                    rkl2.SetValue("Height", 1, RegistryValueKind.String);
                    rkl2.SetValue("Weight", 16, RegistryValueKind.String);
                    rkl2.SetValue("KBBackLightType", "0", RegistryValueKind.String);
                    rkl2.SetValue("KBLanguage", "0", RegistryValueKind.String);
                    rkl2.SetValue("LED_Config", "0000", RegistryValueKind.String);
                    rkl2.SetValue("SupportACTemperature", "1", RegistryValueKind.String);
                    rkl2.SetValue("Ledcount", "16", RegistryValueKind.String);
                }
                else
                {
                    rkl2.SetValue("EnableVirtualDevice", "0", RegistryValueKind.String);
                    rkl2.SetValue("EnableWallPaper", "0", RegistryValueKind.String);
                }
                WriteLog("[CustomActions][UpdateGmACCHalRegistry] Success");
                rkl2.Close();
            }
            catch (Exception e)
            {
                WriteLog("[CustomActions][UpdateGmACCHalRegistry] " + e.ToString());
            }
        }
        /// <summary>
        /// Chooses one of three content folders under package and runs that folder's
        /// AWContentSetup.exe with arg (/i or /x), blocking until it exits. When WMICheck returns
        /// 4, isTxTheme picks TX_content if true and TUF_content if false; any other code picks
        /// ROG_content. When reached from Main, which has already returned on a true isTxTheme, the
        /// 4 case gives TUF_content if the check answers the same again.
        /// </summary>
        public static void setContent(string arg)
        {
            int ProductCode = WMICheck();
            WriteLog("Product Code is:" + ProductCode);
            bool IsTxTheme = isTxTheme();
            string content_str = "";
            if (ProductCode == 4)
            {
                WriteLog("Is TX theme:" + IsTxTheme);
                if (IsTxTheme)
                {
                    content_str = "TX_content";
                }
                else
                {
                    content_str = "TUF_content";
                }
            }
            else
            {
                content_str = "ROG_content";
            }
            WriteLog("The Following Content is going to be Install -> " + content_str);
            // The working directory is set to the content folder itself, so the setup program
            // resolves its relative files from there and not from the launcher's directory.
            Process exe = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    WorkingDirectory = path + "\\package\\" + content_str + "\\",
                    FileName = path + "\\package\\" + content_str + "\\AWContentSetup.exe",
                    Arguments = arg,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                },
                EnableRaisingEvents = true
            };
            // Raised when the child exits, because EnableRaisingEvents is true; it closes the
            // Process object to release its resources. Every child process in this class uses the
            // same handler.
            exe.Exited += (s, e) =>
            {
                Process p = (Process)s;
                p.Close();
                return;
            };
            exe.Start();
            exe.WaitForExit();
            WriteLog((arg == "/x")? "Uninstall Content Done." : "Install Content Done.");
        }
        /// <summary>
        /// Uses taskkill /F /IM to force-terminate every process with the service's image name,
        /// wherever it was started from, and waits for taskkill to finish. If no such process runs,
        /// taskkill just ends with an error code, which is not inspected here.
        /// </summary>
        public static void shotdownWallpaperEngine()
        {
            Process exe = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "taskkill",
                    Arguments = "/F /IM \"Aura Wallpaper Service.exe\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                },
                EnableRaisingEvents = true
            };
            exe.Exited += (s, e) =>
            {
                Process p = (Process)s;
                p.Close();
                return;
            };
            exe.Start();
            exe.WaitForExit();
            WriteLog("Shutdown AWPS. ");
        }
        /// <summary>
        /// Starts the installed service executable without waiting for it. CloseMainWindow, called
        /// right after Start, sends a close request only if the process already has a main window
        /// and otherwise returns false.
        /// </summary>
        public static void ExecuteWallpaperEngine()
        {
            Process exe = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    WorkingDirectory = SystemRoot + @"Program Files\BRIVERIA\Aura Wallpaper Service",
                    FileName = SystemRoot + @"Program Files\BRIVERIA\Aura Wallpaper Service\Aura Wallpaper Service.exe",
                    Arguments = "",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                },
                EnableRaisingEvents = true
            };
            exe.Exited += (s, e) =>
            {
                Process p = (Process)s;
                p.Close();
                return;
            };
            exe.Start();
            exe.CloseMainWindow();
            WriteLog("Start AWPS. ");
        }
        /// <summary>
        /// Opens a GUID-named subkey under a fixed CLSID instance path in the 64-bit
        /// HKEY_CLASSES_ROOT view and returns its UninstallString. The literal "NULL" is returned
        /// when the subkey is missing and also when any lookup throws, for example when the parent
        /// path or the value is absent; uninstall_Hal treats that literal as nothing to uninstall.
        /// </summary>
        static string GetHalregistry(string GUID)
        {
            try
            {
                RegistryKey rkl = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
                RegistryKey rkl2 = rkl.OpenSubKey("CLSID" + @"\" + "{9C9E903E-BBC7-4A0E-8326-ED6AC85B9FCC}" + @"\" + "Instance" + @"\" + "{E9BBD754-6CF4-492E-BA89-782177A2771B}" + @"\" + "Instance" + @"\");
                rkl2 = rkl2.OpenSubKey(GUID, true);
                if (rkl2 == null)
                {
                    return "NULL";
                }
                return rkl2.GetValue("UninstallString").ToString();
            }
            catch (Exception)
            {
                return "NULL";
            }
        }
        /// <summary>
        /// Runs uninstall_x64.bat from the first subdirectory of package, in the order
        /// EnumerateDirectories returns them, which the file system decides and which is not
        /// sorted. An empty package folder makes ElementAt throw. No working directory is set, so
        /// the script runs in the setup's working directory.
        /// </summary>
        public static void uninstall_WallpaperWeb()
        {
            string webFolder = Directory.EnumerateDirectories(path + "package").Select(dir => dir).ElementAt(0);
            Process exe = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = webFolder+ "\\uninstall_x64.bat",
                    Arguments = "",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                },

                EnableRaisingEvents = true
            };
            exe.Exited += (s, e) =>
            {
                Process p = (Process)s;
                p.Close();
                return;
            };
            exe.Start();
            // The script's output is drained so that it cannot block on a full pipe.
            exe.BeginOutputReadLine();
            exe.WaitForExit();
            WriteLog("Uninstall Aura Wallpaper HTML. ");
        }
        /// <summary>
        /// Chooses the folder the same way as uninstall_WallpaperWeb but runs install_x64.bat;
        /// installALL calls it every time, before any content or service step.
        /// </summary>
        public static void install_WallpaperWeb()
        {
            string webFolder = Directory.EnumerateDirectories(path + "package").Select(dir => dir).ElementAt(0);
            Process exe = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = webFolder + "\\install_x64.bat",
                    Arguments = "",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                },

                EnableRaisingEvents = true
            };
            exe.Exited += (s, e) =>
            {
                Process p = (Process)s;
                p.Close();
                return;
            };
            exe.Start();
            // The script's output is drained so that it cannot block on a full pipe.
            exe.BeginOutputReadLine();
            exe.WaitForExit();
            WriteLog("Install Aura Wallpaper HTML. ");
        }
        /// <summary>
        /// Runs the SysWOW64 msiexec with /i on package\AWService\AuraWallpaperService.msi, quiet
        /// and with no restart, and waits for it to finish. The MSI path is quoted so that a
        /// working directory containing spaces still forms a single argument. The log line is
        /// written whatever exit code msiexec returns.
        /// </summary>
        public static void install_AuraWallpaper()
        {
            Process exe = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = SystemRoot + @"WINDOWS\SysWOW64\msiexec.exe ",
                    Arguments = "/i \"" + path + "package\\AWService\\AuraWallpaperService.msi\" /norestart /q",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                },

                EnableRaisingEvents = true
            };
            exe.Exited += (s, e) =>
            {
                Process p = (Process)s;
                p.Close();
                return;
            };
            exe.Start();
            exe.WaitForExit();
            WriteLog("Install AuraWallpaperService.msi. ");
        }
        /// <summary>
        /// Expects a command whose executable path is in double quotes and splits it on quotes. For
        /// example, "C:\x\setup.exe" -remove splits into ["", C:\x\setup.exe, " -remove"], which
        /// gives FileName C:\x\setup.exe and Arguments " -remove /norestart". Text after a third
        /// quote is dropped. The "NULL" literal is skipped, and a string with no quote makes index
        /// [1] throw before the try block is reached.
        /// </summary>
        public static void uninstall_Hal(string UString)
        {
            if (UString.Equals("NULL"))
            { }
            else
            {
                string part1, part2;
                part1 = UString.Split(new char[] { '\"' })[1];
                part2 = UString.Split(new char[] { '\"' })[2] + " /norestart";

                try
                {
                    Process exe = new Process()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = part1,
                            Arguments = part2,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true
                        },

                        EnableRaisingEvents = true
                    };
                    exe.Exited += (s, e) =>
                    {
                        Process p = (Process)s;
                        p.Close();
                        return;
                    };
                    exe.Start();
                    exe.WaitForExit();
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// Scans each direct subkey of HKLM\keyname for one whose value named data equals
        /// valueToFind, using a culture-aware, case-sensitive comparison, and returns that subkey's
        /// returnValue as a string. A missing data value compares as empty, so an empty valueToFind
        /// matches the first subkey that lacks it. No match returns empty; exceptions, such as a
        /// missing keyname or a matching subkey without returnValue, are logged and also return
        /// empty.
        /// </summary>
        static string SearchKey(string keyname, string data, string valueToFind, string returnValue)
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(keyname);
                string[] names = registryKey.GetSubKeyNames();
                foreach (string keyName in names)
                {
                    RegistryKey key = registryKey.OpenSubKey(keyName);
                    if (String.Equals(valueToFind, key.GetValue(data, string.Empty).ToString(), StringComparison.CurrentCulture))
                        return key.GetValue(returnValue).ToString();
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                WriteLog(e.ToString());
                return string.Empty;
            }
        }
        /// <summary>
        /// Removes an installed MSI product quietly by its code using the SysWOW64 msiexec;
        /// productid is passed without braces and wrapped here, so "ABC" becomes /x {ABC}. A
        /// failure to start msiexec is swallowed, and the log line is written in every case.
        /// </summary>
        public static void MsiUninstall(string productid)//product id is GUID
        {
            try
            {
                Process exe = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = SystemRoot + @"WINDOWS\SysWOW64\msiexec.exe ",
                        Arguments = "/quiet /x {" + productid + "}",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    },
                    EnableRaisingEvents = true
                };
                exe.Exited += (s, e) =>
                {
                    Process p = (Process)s;
                    p.Close();
                    return;
                };
                exe.Start();
                exe.WaitForExit();
            }
            catch (Exception)
            { }
            WriteLog("Uninstall {" + productid + "}");
        }
        /// <summary>
        /// Requests a stop, then waits up to timeoutMilliseconds for the Stopped status. Every
        /// exception is discarded, including a timeout, a missing service and a service that cannot
        /// be stopped, so the caller cannot tell whether the service stopped.
        /// </summary>
        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Appends one line to a per-day file named yyyy-MM-dd.log under the common application
        /// data folder, creating the folder first if it is missing. The file is opened and closed
        /// on every call, so each line is flushed to disk as it is written. The file name uses the
        /// current date, while each line is stamped with local time to five fractional digits.
        /// </summary>
        public static void WriteLog(string strLog)
        {
            string fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIVERIA\ARMOURY CRATE Diagnosis\Aura Wallpaper Service\InstallLog\") + DateTime.Today.ToString("yyyy-MM-dd") + ".log";
            FileInfo fileInfo = new FileInfo(fullPath);
            DirectoryInfo directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }

            using (FileStream fileStream = new FileStream(fullPath, FileMode.Append))
            {
                using (StreamWriter writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff") + " [Setup] " + strLog);
                }
            }
        }
    }
    class SocketClient
    {
        /// <summary>
        /// The one-byte message type carried in Header.ContentType; ConnectACService sends
        /// ACS_VERSION and Main sends MSG_TYPE_WALLPAPER_RESCAN.
        /// </summary>
        public enum ACMSG_TYPE : byte
        {
            UNKNOWN = 0x0,
            ACS_VERSION = 0x1,

            SAVE_APPLY = 0x02,
            SAVE_APPLY_END = 0x03,
            XML_RENAME = 0x04,
            XML_DELETE = 0x05,
            GRID_PLUGIN_MESSAGE = 0x6, // Grid plugin message for answering gridplugin's request
            TEMPERATURE_MESSAGE = 0x7, // Temperature plugin's message

            AUDIO_DEVICE_CHANGE = 0x30,   // Notice AWPS, audio device is change.
            DISPLAY_CHANGE = 0x31,   // Notice AWPS, display is change.
            PERFORMANCE_MODE_CHANGE = 0x32,   // Notice AWPS, We just used for detection notebook performance mode change.

            INIT_AURASERVICE_SOCKET = 0x50,
            DESTROY_AURASERVICE_SOCKET = 0x51,
            DEV_PREVIEW_INFO = 0x52,
            SET_LED_COLOR = 0x53,
            START_PREVIEW = 0x54,
            STOP_PREVIEW = 0x55,
            END_PREVIEW = 0x56,
            LS_CONNECTION_CLOSE = 0x57,

            /// <summary>
            /// Written in decimal: 88 is 0x58, the value just after LS_CONNECTION_CLOSE.
            /// </summary>
            DEVICE_PREVIEW_INFO_AC_GEN2_SUPPORT = 88,

            MATRIX_FW_SUPPORT = 0xA0,

            MATRIX_FW_STATUS = 0xA1,
            MATRIX_APPLY = 0xA2,
            MATRIX_ENABLE_SWITCH = 0xA3,
            MSG_TYPE_WALLPAPER_RESCAN = 0xB0,

            MATRIX_SWITCH_AUDIO_TEST = 0xF0,
            TEST_SWITCH_SYNC_MODE = 0xF1,
            TEST_SWITCH_EC_MODE = 0xF2,
            LS_TIMEOUT = 0xFF,

        }

        /// <summary>
        /// Matches the packed Header layout of four single bytes and one 4-byte int, 1+1+1+1+4 = 8;
        /// readMessageFromACS reads exactly this many bytes before each body.
        /// </summary>
        static readonly int HeaderSize = 8;
        /// <summary>
        /// The outgoing Header constructor writes these three bytes into every header this client
        /// sends.
        /// </summary>
        static readonly byte SIGNATURE = 0xAC;
        static readonly byte VERSION = 0x01;
        static readonly byte SENDER_WALLPAPER = 0xB1;
        /// <summary>
        /// Sequential layout with Pack = 1 keeps the fields in declared order with no padding, so
        /// Marshal.SizeOf returns 8 and ConvertStructToBuffer yields the wire bytes directly.
        /// ContentSize travels in the machine's byte order both ways, through marshalling on send
        /// and BitConverter on receive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        class Header
        {
            public readonly byte Signature;
            public readonly byte Version;
            public readonly byte Sender;
            public readonly byte ContentType;
            public readonly int ContentSize;

            public Header(ACMSG_TYPE type, int size)
            {
                Signature = SIGNATURE;
                Version = VERSION;
                Sender = SENDER_WALLPAPER;
                ContentType = (byte)type;
                ContentSize = size;
            }
            /// <summary>
            /// Reads each field at its HEADER_STRUCT offset, and the four bytes starting at offset
            /// 4 form ContentSize; for example, bytes 0C 00 00 00 there give 12 on a little-endian
            /// machine. b_arr must hold at least 8 bytes.
            /// </summary>
            public Header(byte[] b_arr)
            {
                Signature = b_arr[(int)HEADER_STRUCT.Signature];
                Version = b_arr[(int)HEADER_STRUCT.Version];
                Sender = b_arr[(int)HEADER_STRUCT.Sender];
                ContentType = b_arr[(int)HEADER_STRUCT.ContentType];
                ContentSize = BitConverter.ToInt32(b_arr, (int)HEADER_STRUCT.ContentSize);
            }
            /// <summary>
            /// Byte offsets of the header fields, used by the byte-array constructor above.
            /// </summary>
            private enum HEADER_STRUCT
            {
                Signature = 0,
                Version = 1,
                Sender = 2,
                ContentType = 3,
                ContentSize = 4,
                Zero = 6,
            }
        }
        /// <summary>
        /// A decoded message handed to callbacks. Body is never null, because a null body becomes
        /// an empty array; readMessageFromACS passes null when ContentSize is not positive.
        /// </summary>
        public class Message
        {
            public ACMSG_TYPE What;
            public byte[] Body;
            public Message(ACMSG_TYPE what, byte[] body)
            {
                What = what;
                Body = body ?? new byte[0];
            }
        }
        /// <summary>
        /// Set to true only by connectToACS after Connect succeeds, and reset at the start and end
        /// of each session; while it is false, SendBodyToServer drops outgoing messages.
        /// </summary>
        public bool IsConnection = false;
        private System.Net.Sockets.Socket clientSocket = null;
        /// <summary>
        /// Loop guard for ACSConnnectionLoop; volatile so that the background thread sees a change
        /// made on another thread.
        /// </summary>
        private volatile bool _isExit = false;
        /// <summary>
        /// Used in two places: as the pause between sessions in ACSConnnectionLoop and as the time
        /// budget for connection attempts in connectToACS.
        /// </summary>
        private const int ConnectRetryDelay = 5000;
        private static SocketClient self = null;
        /// <summary>
        /// Filled by Process_ACS_Version with ASCII text, whereas outgoing strings are encoded as
        /// UTF-16, so the two directions use different text encodings.
        /// </summary>
        private string acsVersion;
        public string WP_syncStatus = null;
        private string WP_isIngroupSuccess = null;
        private delegate void MsgCallback(Message msg);
        /// <summary>
        /// Creates the single instance on the first call and returns that same instance afterwards,
        /// so Main's Start and SendToServer calls share one socket and one set of connection flags.
        /// </summary>
        public static SocketClient GetInstance()
        {
            if (self == null)
            {
                self = new SocketClient();
            }
            return self;
        }
        /// <summary>
        /// -1 while disconnected or connecting and 1 once connectToACS succeeds; it changes
        /// together with IsConnection.
        /// </summary>
        public int ConnectStatus = -1;

        /// <summary>
        /// ConnectACService looks up each received message type here and ignores any type that has
        /// no entry.
        /// </summary>
        private IDictionary<ACMSG_TYPE, MsgCallback> commandProcessTable = new Dictionary<ACMSG_TYPE, MsgCallback>();

        private readonly MsgCallback EmptyMsgCallback = _ => { };
     
        private SocketClient()
        {
        }
        /// <summary>
        /// Decodes the body as ASCII, so any byte above 127 becomes '?'.
        /// </summary>
        void Process_ACS_Version(Message msg)
        {
            acsVersion = System.Text.Encoding.ASCII.GetString(msg.Body);
        }
        /// <summary>
        /// Runs ACSConnnectionLoop on a BackgroundWorker thread-pool thread and returns at once,
        /// before any connection exists.
        /// </summary>
        public void Start()
        {
            var bw = new BackgroundWorker();
            bw.DoWork += ACSConnnectionLoop;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Each pass waits synchronously for a whole session, disposes that session's socket in
        /// finally even if the session threw, then sleeps 5000 ms; ConnectACService creates a new
        /// socket on the next pass, because a disposed socket cannot be reused. An exception that
        /// escapes a session is not caught here, so it ends the loop, and BackgroundWorker captures
        /// it instead of letting it crash the process.
        /// </summary>
        private void ACSConnnectionLoop(object sender, DoWorkEventArgs e)
        {
            while (!_isExit)
            {
                try
                {
                    ConnectACService(null, null).Wait();
                }
                finally
                {
                    clientSocket.Dispose();
                }


                Thread.Sleep(ConnectRetryDelay);
            }
        }

        /// <summary>
        /// Runs one session: it resets the flags, creates a new IPv4 TCP socket and tries to
        /// connect, returning at once if that fails. Once connected, it sends the version string
        /// "0.0.1", then reads messages until a read throws, for example when ACS closes the
        /// connection. Exceptions from handlers are swallowed, so one bad message does not end the
        /// session. The flags are cleared again on the way out.
        /// </summary>
        async System.Threading.Tasks.Task ConnectACService(object sender, DoWorkEventArgs e)
        {
            IsConnection = false;
            ConnectStatus = -1;
            clientSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            await connectToACS();
            if (!IsConnection)
            {
                return;
            }

            SendToServer(ACMSG_TYPE.ACS_VERSION, "0.0.1");

            while (true)
            {
                Message msg;
                MsgCallback callback;
                try
                {
                    msg = await readMessageFromACS();
                }
                catch (Exception)
                {
                    break;
                }

                if (msg is null)
                    continue;

                if (commandProcessTable.TryGetValue(msg.What, out callback))
                {
                    try
                    {
                        callback(msg);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
 
            IsConnection = false;
            ConnectStatus = -1;
        }

        /// <summary>
        /// Retries a blocking Connect with a 2000 ms pause after each failure. The stopwatch runs
        /// during each attempt and its pause and accumulates across them, so the 5000 ms budget
        /// counts both. For example, after three failed attempts with their 2000 ms delays the
        /// elapsed time passes 5000, and the loop ends with IsConnection still false.
        /// </summary>
        async System.Threading.Tasks.Task connectToACS()
        {
            int port = 13031; //port 
            string ip = "127.0.0.1"; //server ip

            System.Net.IPAddress Ip = System.Net.IPAddress.Parse(ip);
            System.Net.IPEndPoint ipe = new System.Net.IPEndPoint(Ip, port);

            //Connect to the server
            int retryCount = 1;
            var stopWatch = new System.Diagnostics.Stopwatch();
            while (!IsConnection && stopWatch.ElapsedMilliseconds < ConnectRetryDelay)
            {
                stopWatch.Start();
                try
                {
                    clientSocket.Connect(ipe);
                }
                catch (Exception)
                {
                    await System.Threading.Tasks.Task.Delay(2000);
                    stopWatch.Stop();
                    retryCount++;
                    continue;
                }

                IsConnection = true;
                ConnectStatus = 1;
                break;
            }
        }

        /// <summary>
        /// Body encodings: an int becomes BitConverter's 4 bytes in machine order, and a string
        /// becomes UTF-16LE through Encoding.Unicode with no terminator or length prefix. The
        /// int-and-string overload concatenates the two, giving 4 + 2n bytes for an n-character
        /// string.
        /// </summary>
        public void SendToServer(ACMSG_TYPE type)
        {
            SendBodyToServer(type, new byte[0]);
        }
        public void SendToServer(ACMSG_TYPE type, int val)
        {
            byte[] value = BitConverter.GetBytes(val);
            SendBodyToServer(type, value);
        }
        /// <summary>
        /// For example, Main's "Rescan" becomes a 12-byte body, 2 bytes for each of its 6
        /// characters.
        /// </summary>
        public void SendToServer(ACMSG_TYPE type, string request)
        {
            byte[] value = System.Text.Encoding.Unicode.GetBytes(request);
            SendBodyToServer(type, value);
        }
        public void SendToServer(ACMSG_TYPE type, int val, string request)
        {
            byte[] valueint = BitConverter.GetBytes(val);
            byte[] valuestring = System.Text.Encoding.Unicode.GetBytes(request);
            byte[] value = valueint.Concat(valuestring).ToArray();
            SendBodyToServer(type, value);
        }
        /// <summary>
        /// Returns without sending when not connected. Otherwise it prepends an 8-byte header whose
        /// ContentSize is the body length and sends header and body as one buffer, so a 12-byte
        /// body puts 20 bytes on the wire.
        /// </summary>
        private void SendBodyToServer(ACMSG_TYPE type, byte[] body)
        {
            if (!IsConnection)
            {
                return;
            }
            Header header = new Header(type, body.Length);
            byte[] headerBytes = ConvertStructToBuffer(ref header);
            byte[] buffer = headerBytes.Concat(body).ToArray();
            SendMsgToServer(buffer);
        }

        void SendMsgToServer(byte[] buffer)
        {
            clientSocket.Send(buffer);
        }
        /// <summary>
        /// Marshals obj into a block of unmanaged memory and copies it back out as bytes, so the
        /// result follows the type's declared layout; for Header that is 8 bytes. The block is
        /// freed before returning.
        /// </summary>
        static byte[] ConvertStructToBuffer<T>(ref T obj)
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] data = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(obj, buffer, true);
            Marshal.Copy(buffer, data, 0, size);
            Marshal.FreeHGlobal(buffer);
            return data;
        }
        // Receive returns what has arrived so far, so this reads until the buffer is full. A
        // zero-byte read means ACS closed the connection, and the exception ends the session.
        void receiveFromACS(byte[] buffer)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                // Each call fills only the part of the buffer still empty; for example, a 12-byte
                // body that arrives as 5 and then 7 bytes takes two calls, at offsets 0 and 5.
                int n = clientSocket.Receive(buffer, got, buffer.Length - got, System.Net.Sockets.SocketFlags.None);
                if (n == 0)
                {
                    throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionReset);
                }
                got += n;
            }
        }
        /// <summary>
        /// Reads exactly one framed message: 8 header bytes, then ContentSize body bytes when that
        /// size is positive; a zero or negative size gives an empty body. Despite the async
        /// signature it blocks on the socket, because receiveFromACS uses synchronous Receive and
        /// nothing here is awaited. The type byte is cast without a range check, so an unknown type
        /// is passed through and finds no handler.
        /// </summary>
        async System.Threading.Tasks.Task<Message> readMessageFromACS()
        {
            byte[] b_to_Head = new byte[HeaderSize];
            receiveFromACS(b_to_Head);
            byte[] b_to_HCustValue = new byte[HeaderSize];
            for (int i = 0; i < HeaderSize; i++)
            {
                b_to_HCustValue[i] = b_to_Head[i];
            }
            var headerinfo = new Header(b_to_HCustValue);
            byte[] sBuffer = null;
            if (headerinfo.ContentSize > 0)
            {
                b_to_Head = new byte[headerinfo.ContentSize];
                receiveFromACS(b_to_Head);
                sBuffer = new byte[headerinfo.ContentSize];
                for (int i = 0; i < headerinfo.ContentSize; i++)
                {
                    sBuffer[i] = b_to_Head[i];
                }
            }
            return new Message((ACMSG_TYPE)headerinfo.ContentType, sBuffer);
        }
    }
}
