/*
 * Reads and writes string values in one INI file through the Win32 profile-string functions, using
 * the path given at construction. All reads share one 512-character buffer that is cleared before
 * each call. A read that yields an empty string falls back to the caller's default.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace AWSUninstall
{
    public class IniManager
    {

        #region 引入引用
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern long WritePrivateProfileString(string section, string key, string lpString, string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);
        #endregion

        #region 变量
        string filePath;
        /// <summary>
        /// Every read reuses this buffer, so the API truncates values longer than 511 characters.
        /// </summary>
        StringBuilder lpReturnedString;
        int bufferSize;
        public string DirectoryPath;
        #endregion

        #region 结构函数
        public IniManager(string iniPath)
        {
            filePath = iniPath;
            bufferSize = 512;
            lpReturnedString = new StringBuilder(bufferSize);
            DirectoryPath = Path.GetDirectoryName(filePath);
        }
        #endregion

        #region 方法实现
        public string ReadIniFile(string section, string key, string defaultValue)
        {
            lpReturnedString.Clear();
            GetPrivateProfileString(section, key, defaultValue, lpReturnedString, bufferSize, filePath);
            // An existing key with an empty value also lands here and returns defaultValue.
            if (lpReturnedString.ToString() == "")
            {
                return defaultValue;
            }
            else
            {
                return lpReturnedString.ToString();
            }
        }

        public void WriteIniFile(string section, string key, object value)
        {

            // A null value throws here before the file is touched.
            WritePrivateProfileString(section, key, value.ToString(), filePath);
        }

        #endregion
        public bool IsIniFileExist()
        {
            return File.Exists(filePath);
        }
    }
}
