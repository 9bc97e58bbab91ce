using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace AWContentSetup
{
    public class IniManager {
        // Constructor      
        public IniManager(string iniPath) {
            filePath = iniPath;
            // The buffer holds at most 512 characters including the terminator, and longer values
            // come back cut short.
            bufferSize = 512;
            lpReturnedString = new StringBuilder(bufferSize);
            DirectoryPath = Path.GetDirectoryName(filePath);
        }
        // Declare external functions                                                                                                    
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern long WritePrivateProfileString(
            string section, 
            string key,
            string lpString, 
            string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(
                  string section, 
                  string key,
                  string lpDefault, 
                  StringBuilder lpReturnedString,
                  int nSize, 
                  string lpFileName);

        // Declare string
        private string filePath;
        private StringBuilder lpReturnedString;
        private int bufferSize;
        public string DirectoryPath;

        // Read ini file
        public string ReadIniFile(
            string section, 
            string key, 
            string defaultValue) {
            // The one buffer is reused on every call, so it has to be cleared before each read.
            lpReturnedString.Clear();
            GetPrivateProfileString(
                section, // NULL : Get All section, it will return string which include section name and separated by '\0'             
                key, // NULL : Read all Key Value under specify section, it will return string which include key name and separated by '\0'                  
                defaultValue, // Default string
                lpReturnedString, 
                bufferSize, 
                filePath);

            // The API copies the default into the buffer when the key is missing, so an empty
            // result also stands for a stored empty value.
            if (lpReturnedString.ToString() == "") {
                return defaultValue;
            } else {
                return lpReturnedString.ToString();
            }
        }
        // Write ini file
        public void WriteIniFile(
            string section, 
            string key, 
            object value) {
            // A null value throws here, since ToString is called on it.
            WritePrivateProfileString(section, key, value.ToString(), filePath);
        }
        // Check the file is exist or not.
        public bool IsIniFileExist() {
            return File.Exists(filePath);
        }
    }

    class Program
    {
        private static string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// This is the system drive root with its trailing separator, e.g. "C:\", so the paths
        /// below can be joined by plain concatenation.
        /// </summary>
        private static string SystemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        /// <summary>
        /// The first file that failed to copy or delete. The other files are still handled, and
        /// CopyContent or DeleteContent then throws it to Main's catch before the registry update.
        /// </summary>
        private static Exception fileError = null;

        static void Main(string[] args)
        {
            WriteLog("-------------------------- AWContentSetup Begin --------------------------");

            try
            {
                string WallpaperPath    = SystemRoot + "Program Files\\BRIVERIA\\Aura Wallpaper Service\\Wallpaper";
                string PreviewPath      = SystemRoot + "Program Files\\BRIVERIA\\Aura Wallpaper Service\\Preview";

                // With no argument the tool installs. Any argument other than /i or /x does
                // nothing between the Begin and End lines.
                if (args.Length == 0 || args[0] == "/i") {
                    WriteLog("/i: Install AWContentSetup.");

                    CopyContent(WallpaperPath, PreviewPath);
                } else if (args.Length != 0 && args[0] == "/x") {
                    WriteLog("/x: Uninstall AWContentSetup.");
                    DeleteContent(WallpaperPath, PreviewPath);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Main returns void, so the exit code stays 0 even
                // after a failure.
                WriteLog("[Exception] " + ex.Message);
            }

            WriteLog("-------------------------- AWContentSetup End --------------------------\n");
        }

        /// <summary>
        /// Copy the content files, 1) from Content\Wallpaper to Wallpaper path 2) Content\Preview to Preview path
        /// </summary>
        /// <param name="WallpaperPath"></param>
        /// <param name="PreviewPath"></param>
        public static void CopyContent(string WallpaperPath, string PreviewPath)
        {
            // The source is the whole content folder. Its top-level files and every subfolder
            // except Preview go into WallpaperPath, and existing files are overwritten.
            DirectoryCopy(path + "\\content\\", WallpaperPath, true);
            WriteLog("Copy Content Flies.");

            DirectoryCopy(path + "\\content\\Preview", PreviewPath, true);
            WriteLog("Copy Preview Flies.");

            if (fileError != null) {
                throw fileError;
            }
            UpdateContentRegistry(true);
        }

        /// <summary>
        /// Delete the files, behind wallpaper path and preview path
        /// </summary>
        /// <param name="WallpaperPath"></param>
        /// <param name="PreviewPath"></param>
        public static void DeleteContent(string WallpaperPath, string PreviewPath)
        {
            // Only WallpaperPath subfolders whose names match a content subfolder are removed,
            // each with all it contains. Top-level files are left in place.
            DirectoryDelete(path + "\\content\\", WallpaperPath);
            WriteLog("Delete Content Flies.");

            // Only files named like those in content\Preview are deleted. Subfolders of
            // PreviewPath are not touched.
            FilesDelete(path + "\\content\\Preview", PreviewPath);
            WriteLog("Delete Preview Flies.");

            if (fileError != null) {
                throw fileError;
            }
            UpdateContentRegistry(false);
        }

        /// <summary>
        /// Update the content registry : create/delete registory key with content version.
        /// </summary>
        /// <param name="isEnable"></param>
        public static void UpdateContentRegistry(bool isEnable)
        {
            RegistryKey baseKey = null, parentKey = null, regKey = null;
            try {
                // The 64-bit view makes a 32-bit process write the same key a 64-bit reader sees,
                // not the WOW6432Node copy.
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                regKey = baseKey.OpenSubKey("SOFTWARE\\BRIVERIA", true);
                if (regKey == null) {
                    regKey = baseKey.CreateSubKey("SOFTWARE\\BRIVERIA", true);
                }

                IniManager iniManager = new IniManager(path + "version.ini");
                if (isEnable) {
                    regKey.CreateSubKey("Aura Wallpaper Content\\").Close();
                    parentKey = regKey;
                    regKey = regKey.OpenSubKey("Aura Wallpaper Content", true);
                    // A missing file, section or key gives an empty string, and that is still
                    // stored as Version.
                    string version = iniManager.ReadIniFile("Aura Wallpaper Content", "version", "");
                    regKey.SetValue("Version", version, RegistryValueKind.String);
                    WriteLog("Write RegKey <SOFTWARE\\BRIVERIA\\Aura Wallpaper Content>, Version: " + version);
                } else {
                    string[] subKeyNames = regKey.GetSubKeyNames();
                    // DeleteSubKeyTree throws when the key is absent, so it runs only after a
                    // subkey with a matching name prefix is found.
                    string contentKey = Array.Find(subKeyNames, ele => ele.StartsWith("Aura Wallpaper Content", StringComparison.Ordinal));
                    if (contentKey != null) {
                        regKey.DeleteSubKeyTree("Aura Wallpaper Content");
                    }
                    WriteLog("Delete RegKey <SOFTWARE\\BRIVERIA\\Aura Wallpaper Content>");
                }
			} catch (Exception ex) {
				WriteLog("[UpdateContentRegistry] [exception] " + ex.ToString());
            } finally {
                // The content key, the BRIVERIA key it was opened from and the base key are
                // released on success and on an exception alike.
                regKey?.Close();
                parentKey?.Close();
                baseKey?.Close();
            }
        }

        public static void WriteLog(string strLog)
        {
            string logName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"BRIVERIA\ARMOURY CRATE Diagnosis\Aura Wallpaper Service\InstallLog\") +
                    DateTime.Today.ToString("yyyy-MM-dd") +
                    ".txt";

            FileInfo fileInfo = new FileInfo(logName);
            DirectoryInfo dirInfo = new DirectoryInfo(fileInfo.DirectoryName);

            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }

            // The file is opened and closed on every call, so each line is on disk before the next
            // step runs. Append creates the file when it is new.
            using (FileStream fs = new FileStream(logName, FileMode.Append))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // The timestamp carries five fraction digits (fffff), i.e. tens of
                    // microseconds.
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff") + " [AWContentSetup] " +  strLog);
                }
            }
        }

        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            // This throws if the source folder is missing. The exception reaches Main's catch, so
            // the later copy and the registry update are skipped.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.       
            Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();

            // A failed copy is kept in fileError and the loop goes on with the other files; the
            // subfolders below are still copied.
            foreach (FileInfo file in files)
            {
                try
                {
                    string temppath = Path.Combine(destDirName, file.Name);
                    file.CopyTo(temppath, true);
                }
                catch (Exception ex)
                {
                    fileError = fileError ?? ex;
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    // Preview is copied on its own into PreviewPath, so skipping it here keeps a
                    // second copy from landing in Wallpaper\Preview. DirectoryDelete skips it by
                    // the same rule.
                    if (subdir.Name != "Preview")
                    {
                        string temppath = Path.Combine(destDirName, subdir.Name);
                        DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                    }
                }
            }
        }

        private static void FilesDelete(string sourceDirName, string destDirName)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.       
            Directory.CreateDirectory(destDirName);

            // Get the files in the directory and delete them from the destination.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                try
                {
                    string temppath = Path.Combine(destDirName, file.Name);
                    if (File.Exists(temppath)) {
                        File.Delete(temppath);
                    }
                }
                catch (Exception ex)
                {
                    fileError = fileError ?? ex;
                }
            }
        }

        private static void DirectoryDelete(string sourceDirName, string destDirName)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.       
            Directory.CreateDirectory(destDirName);

            foreach (DirectoryInfo subdir in dirs)
            {
                if (subdir.Name != "Preview")
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryInfo contentDir = new DirectoryInfo(temppath);

                    if (contentDir.Exists)
                    {
                        contentDir.Delete(true);
                    }
                }
            }
        }

    }
}
