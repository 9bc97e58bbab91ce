using System;
using System.Runtime.InteropServices;

namespace AuraWallpaperService
{
    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }

    /// <summary>
    /// Authenticode check of a file through WinVerifyTrust. Any failure counts as not trusted, and
    /// off Windows the answer is always false.
    /// </summary>
    internal static class AuthenticodeTools
    {
        [DllImport("wintrust.dll")]
        private static extern uint WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWVTData);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        internal static bool IsTrusted(string fileName)
        {
            // Off Windows any library named wintrust could answer, so only Windows's own check counts.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            try
            {
                using (var fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
                using (var guid = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
                using (var fileInfoPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))), AllocMethod.HGlobal))
                using (var data = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
                {
                    Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, guid, false);
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                    Marshal.StructureToPtr(new WINTRUST_DATA(fileInfoPtr), data, false);
                    try
                    {
                        // 0 is ERROR_SUCCESS: the signature is present, intact and trusted.
                        return WinVerifyTrust(IntPtr.Zero, guid, data) == 0;
                    }
                    finally
                    {
                        Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO));
                    }
                }
            }
            catch (Exception e)
            {
                CommonFunctions.Logger.Error("[AuthenticodeTools] WinVerifyTrust fail: {0}", e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// WINTRUST_DATA for one file: no UI, no revocation check, no state kept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;

        public WINTRUST_DATA(IntPtr fileInfo)
        {
            this = default(WINTRUST_DATA);
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            dwUIChoice = 2;           // WTD_UI_NONE
            fdwRevocationChecks = 0;  // WTD_REVOKE_NONE
            dwUnionChoice = 1;        // WTD_CHOICE_FILE
            pFile = fileInfo;
            dwProvFlags = 0x100;      // WTD_SAFER_FLAG
        }
    }
}
