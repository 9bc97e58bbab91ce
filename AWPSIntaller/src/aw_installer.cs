/*
 * Installs a wallpaper service package silently, then reports to a local TCP service and logs each
 * step to a dated file. Main runs the install to completion and starts a background connection
 * loop. It waits briefly, reads status keys from an INI file, and sends messages through the
 * shared SocketClient instance. SocketClient frames each message as an 8-byte header followed by a
 * body and drops any send made while no connection exists. IniManager wraps the Win32
 * profile-string calls for reading and writing that INI file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AWPSIntaller
{



    class Program
    {
        /// <summary>
        /// Built from the root of the system drive, so on a system installed on C: this resolves
        /// under "C:\ProgramData\...". Main reads it only when the file exists.
        /// </summary>
        static string WPinfoini = Path.GetPathRoot(Environment.SystemDirectory) + "ProgramData\\BRIVERIA\\ARMOURY CRATE Diagnosis\\Aura Wallpaper Service\\WPinfo.ini";

        /// <summary>
        /// Base folder of the running executable; the MSI is looked up directly inside it.
        /// </summary>
        static string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        /// <summary>
        /// Root of the drive holding the system directory, e.g. "C:\", used to build the msiexec
        /// path.
        /// </summary>
        static string SystemRoot = Path.GetPathRoot(Environment.SystemDirectory);

        static void Main(string[] args)
        {



            WriteLog("\n-------------------------- AWPSIntaller Start --------------------------");


            install_AuraWallpaper();


            SocketClient.GetInstance().Start();

            // The connection loop runs on another thread and tries to connect immediately. The
            // one-second pause gives that first attempt time to finish before the sends below,
            // which are silently dropped if it has not succeeded.
            System.Threading.Thread.Sleep(1000);
            if (File.Exists(WPinfoini))
            {
                IniManager ini = new IniManager(WPinfoini);
                // Only the literal "on" counts as enabled; a missing key reads as "off" through
                // the defaults.
                bool is_lastSelected = (ini.ReadIniFile("Last Selected Wallpaper", "Status", "off") == "on");
                bool IsEnable = (ini.ReadIniFile("Settings", "AWPSStatus", "off") == "on");
                if (!is_lastSelected && !IsEnable)
                {
                    WriteLog("[INI] Last status is OFF !!!");
                    // A missing key reads as "-1", so a file without SyncStatus also triggers the
                    // unsync message and the write of 0. Both wait for a connection, since
                    // SendToServer drops the message while there is none.
                    if (ini.ReadIniFile("Settings", "SyncStatus", "-1") != "0" && SocketClient.GetInstance().IsConnection)
                    {
                        SocketClient.GetInstance().SendToServer(SocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_INGROUP, "0");
                        ini.WriteIniFile("Settings", "SyncStatus", 0);
                        WriteLog("[INI] Unsync Aura Wallpaper !!!");
                    }
                }
            }

            // Sent whether or not the INI branch ran. Without a connection it is dropped, yet the
            // log still records the call.
            SocketClient.GetInstance().SendToServer(SocketClient.ACMSG_TYPE.MSG_TYPE_WALLPAPER_RESCAN, "Rescan");
            WriteLog("[rescan] Call ACS Rescan !!!");
            WriteLog("-------------------------- AWPSIntaller End --------------------------\n");

        }




        /// <summary>
        /// Runs msiexec on the bundled MSI in quiet mode without a restart, and blocks until it
        /// exits. Any exception from starting the process is caught and logged, so Main carries on
        /// with the messaging steps.
        /// </summary>
        public static void install_AuraWallpaper()
        {
            try
            {


                Process proc = new Process();
                proc.StartInfo.FileName = SystemRoot + "WINDOWS\\SysWOW64\\msiexec.exe ";
                // With path "D:\App\" this gives: /i "D:\App\AuraWallpaperService.msi" /norestart
                // /q. The quotes keep paths with spaces intact.
                proc.StartInfo.Arguments = @"/i " + '"'.ToString() + path + "AuraWallpaperService.msi" + '"'.ToString() + " /norestart /q";
                proc.EnableRaisingEvents = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.Exited += new EventHandler((s, e) =>
                {
                    proc.Close();
                });
                proc.Start();
                // This blocks until msiexec finishes, so the install is done before the connection
                // attempts; a failure is logged and the run continues.
                proc.WaitForExit();


            }
            catch (Exception ex)
            {
                WriteLog("[install_AuraWallpaper] [exception] " + ex.ToString());
            }

        }



        /// <summary>
        /// Appends one timestamped line to a per-day log under the common application data folder,
        /// creating the directory on first use. It opens and closes the file on every call, so each
        /// line is flushed before the method returns.
        /// </summary>
        public static void WriteLog(string strLog)
        {

            string ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string logPath = Path.Combine(ProgramDataPath, @"BRIVERIA\ARMOURY CRATE Diagnosis\Aura Wallpaper Service\InstallLog\");
            // One file per calendar day, e.g. "2024-01-31.log"; calls on the same day append to
            // the same file.
            string filePath = logPath + DateTime.Today.ToString("yyyy-MM-dd") + ".log";
            FileInfo fileInfo = new FileInfo(filePath);
            DirectoryInfo directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);

            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }


            // FileMode.Append creates the file if it is missing, so no separate existence check is
            // needed.
            using (FileStream fs = new FileStream(filePath, FileMode.Append))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // The "fffff" format gives five fractional-second digits, for example
                    // "12:00:01.12345".
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff") + " [AWPSIntaller] " + strLog);
                }
            }
        }

    }



    /// <summary>
    /// Reads and writes keys of one INI file through the kernel32 profile-string API. A single
    /// StringBuilder is reused for every read, so one instance should not be read from two threads
    /// at once.
    /// </summary>
    public class IniManager
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern long WritePrivateProfileString(string section, string key, string lpString, string lpFileName);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        string filePath;
        StringBuilder lpReturnedString;
        int bufferSize;
        public string DirectoryPath;
        public IniManager(String iniPath)
        {
            filePath = iniPath;
            //設定讀取檔案之緩衝區
            bufferSize = 512;
            // Capacity matches the nSize passed to GetPrivateProfileString, so reads are limited
            // to this 512-character buffer.
            lpReturnedString = new System.Text.StringBuilder(bufferSize);
            DirectoryPath = Path.GetDirectoryName(filePath);
        }

        /// <summary>
        /// 讀取ini檔案
        /// </summary>
        public string ReadIniFile(string section, string key, string defaultValue)
        {
            lpReturnedString.Clear();
            GetPrivateProfileString(section, key, defaultValue, lpReturnedString, bufferSize, filePath);

            // Both a missing key and a key present with an empty value yield defaultValue.
            if (lpReturnedString.ToString() == "")
                return defaultValue;
            else
                return lpReturnedString.ToString();

        }
        /// <summary>
        /// 寫入ini檔案
        /// </summary>
        public void WriteIniFile(string section, string key, object value)
        {
            // The value is stored as its ToString text, so the int 0 written by Main becomes "0".
            WritePrivateProfileString(section, key, value.ToString(), filePath);
        }

        /// <summary>
        /// 確認ini檔是否存在
        /// </summary>
        public bool IsIniFileExist()
        {
            if (File.Exists(filePath))
                return true;

            return false;
        }
    }



    class SocketClient
    {
        /// <summary>
        /// Equals the marshalled size of Header: four single bytes plus a 4-byte int at Pack = 1.
        /// </summary>
        static readonly int HeaderSize = 8;

        static readonly Byte SIGNATURE = 0xAC;
        static readonly Byte VERSION = 0x01;
        static readonly Byte SENDER_WALLPAPER = 0xB1;

        public bool IsConnection = false;

        Socket clientSocket;
        volatile bool _isExit = false;
        const int ConnectRetryDelay = 5000;

        /// <summary>
        /// Created lazily by GetInstance, so every caller shares the same socket and connection
        /// state.
        /// </summary>
        static SocketClient self;
        private string acsVersion;
        public string WP_syncStatus;
        private string WP_isIngroupSuccess;

        public static SocketClient GetInstance()
        {
            if (self == null)
            {
                self = new SocketClient();
            }
            return self;
        }


        /// <summary>
        /// Marshalled as the wire header: signature, version, sender, content type, then a 4-byte
        /// content size, with no padding because of Pack = 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class Header
        {
            /// <summary>
            /// Byte offsets inside the received header: Signature 0, Version 1, Sender 2,
            /// ContentType 3, ContentSize 4.
            /// </summary>
            private enum HEADER_STRUCT
            {
                Signature = 0,
                Version = sizeof(Byte) * Signature + sizeof(Byte),
                Sender = sizeof(Byte) * Version + sizeof(Byte),
                ContentType = sizeof(Byte) * Sender + sizeof(Byte),
                ContentSize = sizeof(Byte) * ContentType + sizeof(Byte),
                Zero = sizeof(Byte) * ContentSize + sizeof(short),
            };

            public readonly Byte Signature;
            public readonly Byte Version;
            public readonly Byte Sender;
            public readonly Byte ContentType;
            public readonly int ContentSize;

            public Header(ACMSG_TYPE type, int size)
            {
                Signature = SIGNATURE;
                Version = VERSION;
                Sender = SENDER_WALLPAPER;
                ContentType = (Byte)type;
                ContentSize = size;
            }

            public Header(Byte[] b_arr)
            {
                Signature = b_arr[(int)HEADER_STRUCT.Signature];
                Version = b_arr[(int)HEADER_STRUCT.Version];
                Sender = b_arr[(int)HEADER_STRUCT.Sender];
                ContentType = b_arr[(int)HEADER_STRUCT.ContentType];
                // Read in the machine's byte order, which matches how ConvertStructToBuffer lays
                // out the outgoing header.
                ContentSize = BitConverter.ToInt32(b_arr, (int)HEADER_STRUCT.ContentSize);
            }
        }

        private SocketClient() { }

        /// <summary>
        /// BackgroundWorker runs the loop on a thread-pool thread. Such threads do not keep the
        /// process alive, so the loop ends when Main returns.
        /// </summary>
        public void Start()
        {
            BackgroundWorker bkgThread = new BackgroundWorker();
            bkgThread.DoWork += new DoWorkEventHandler(ACSConnnectionLoop);
            bkgThread.RunWorkerAsync();
        }

        /// <summary>
        /// Each round uses a fresh socket from ConnectACService, disposes it when the session or
        /// connect attempt ends, then waits 5 seconds before the next round.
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

        public int ConnectStatus = -1; //-1:disconnect; 0:connecting; 1:connected
        /// <summary>
        /// Resets the connection flags, connects, then announces a version and dispatches incoming
        /// messages until a read throws. Handler exceptions are swallowed so one bad message does
        /// not end the session. Types with no table entry are ignored.
        /// </summary>
        private async Task ConnectACService(object sender, DoWorkEventArgs e)
        {
            IsConnection = false;
            ConnectStatus = -1;
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            await connectToACS();
            if (!IsConnection)
            {
                return;
            }

            // Body is "0.0.1" in UTF-16, i.e. 10 bytes, giving an 18-byte frame.
            SendToServer(ACMSG_TYPE.ACS_VERSION, "0.0.1"); //send version to ACS
            while (true)
            {
                Message msg;
                try
                {
                    msg = await readMessageFromACS();
                }
                catch (Exception)
                {
                    break;
                }


                if (msg != null)
                {
                    MsgCallback func;
                    if (commandProcessTable.TryGetValue(msg.What, out func))
                    {
                        try
                        {
                            func(msg);
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
            }
            IsConnection = false;
            ConnectStatus = -1;
        }

        /// <summary>
        /// The stopwatch runs only during attempts and their 2-second waits. If each connect fails
        /// at once, elapsed time reaches 2000, 4000 and then 6000 ms, so about three attempts are
        /// made before returning with IsConnection still false.
        /// </summary>
        private async Task connectToACS()
        {
            int aSyncPort_instance0 = 13031;
            IPAddress ipaddr = IPAddress.Parse("127.0.0.1");
            IPEndPoint ipe = new IPEndPoint(ipaddr, aSyncPort_instance0);

            int retryCount = 1;
            // 計時5000 ms，每2000 ms做一次ACS端Polling 
            Stopwatch stopWatch = new Stopwatch();
            while (!IsConnection && stopWatch.ElapsedMilliseconds < ConnectRetryDelay)
            {
                stopWatch.Start();
                try
                {
                    clientSocket.Connect(ipe);  //由新建立的Socket進行連線

                }
                catch (Exception)
                {
                    await Task.Delay(2000);
                    stopWatch.Stop();
                    retryCount++;

                    continue;
                }

                IsConnection = true;
                ConnectStatus = 1;

                return;
            }
        }




        public void SendToServer(ACMSG_TYPE type)
        {
            Byte[] body = new Byte[0];
            SendBodyToServer(type, body);
        }
        public void SendToServer(ACMSG_TYPE type, int val)
        {
            byte[] bVal = BitConverter.GetBytes(val);
            SendBodyToServer(type, bVal);
        }
        public void SendToServer(ACMSG_TYPE type, string request)
        {
            // Encoding.Unicode is UTF-16 little-endian with no BOM or terminator. "Rescan" becomes
            // 12 body bytes and a 20-byte frame, and "0" becomes 2 bytes.
            byte[] body = Encoding.Unicode.GetBytes(request);
            SendBodyToServer(type, body);
        }
        public void SendToServer(ACMSG_TYPE type, int val, string request)
        {
            byte[] bVal = BitConverter.GetBytes(val);
            byte[] Req = Encoding.Unicode.GetBytes(request);
            // Body layout is the 4-byte integer followed directly by the UTF-16 text.
            byte[] body = bVal.Concat(Req).ToArray();
            SendBodyToServer(type, body);
        }

        /// <summary>
        /// Returns without sending or raising an error when not connected; callers cannot tell a
        /// message was dropped.
        /// </summary>
        private void SendBodyToServer(ACMSG_TYPE type, byte[] body)
        {
            if (!IsConnection)
            {
                return;
            }

            Header header = new Header(type, body.Length);
            byte[] header_arr = ConvertStructToBuffer(ref header);
            byte[] buffer = header_arr.Concat(body).ToArray();
            SendMsgToServer(buffer);
        }

        private void SendMsgToServer(byte[] buffer)
        {
            clientSocket.Send(buffer);
        }

        /// <summary>
        /// Copies a marshalable object's layout into a byte array by way of a temporary unmanaged
        /// block, freed before returning.
        /// </summary>
        private static byte[] ConvertStructToBuffer<T>(ref T obj)
        {
            int structSize = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[structSize];

            IntPtr pStruct = Marshal.AllocHGlobal(structSize);
            Marshal.StructureToPtr(obj, pStruct, true);
            Marshal.Copy(pStruct, buffer, 0, structSize);
            Marshal.FreeHGlobal(pStruct);

            return buffer;
        }

        /// <summary>
        /// Stored as a byte, so each value fits the single ContentType header byte. Entries without
        /// an explicit value continue from 0, making ACS_VERSION equal to 1.
        /// </summary>
        public enum ACMSG_TYPE : byte
        {
            // 0x00 ~ 0x0F: AURA Creator
            UNKNOWN,
            ACS_VERSION,
            SAVE_APPLY,
            SAVE_APPLY_END,
            XML_RENAME,
            XML_DELETE,
            GRID_PLUGIN_MESSAGE,
            TEMPERATURE_MESSAGE,
            // 0x30 ~ 0x4f: Aura property panel information message.
            AUDIO_DEVICE_CHANGE = 0x30,
            DISPLAY_CHANGE = 0x31,
            PERFORMANCE_MODE_CHANGE = 0x32,
            // 0x50 ~ 0x6f: Aura Command center information message.
            INIT_AURASERVICE_SOCKET = 0x50,
            DESTROY_AURASERVICE_SOCKET = 0x51,
            DEV_PREVIEW_INFO = 0x52,
            SET_LED_COLOR = 0x53,
            START_PREVIEW = 0x54,
            STOP_PREVIEW = 0x55,
            END_PREVIEW = 0x56,
            LS_CONNECTION_CLOSE = 0x57,
            DEVICE_PREVIEW_INFO_AC_GEN2_SUPPORT = 0x58,
            // 0xa0 ~ 0xff: Matrix Display
            MATRIX_FW_SUPPORT = 0xa0,
            MATRIX_FW_STATUS = 0xa1,
            MATRIX_APPLY = 0xa2,
            MATRIX_ENABLE_SWITCH = 0xa3,
            MSG_TYPE_WALLPAPER_RESCAN = 0xb0,
            MSG_TYPE_WALLPAPER_SYNCSTATUS = 0xb1,
            MSG_TYPE_WALLPAPER_REQUEST_SYNCSTATUS = 0xb2,
            MSG_TYPE_WALLPAPER_INGROUP = 0xb3,
            MSG_TYPE_WALLPAPER_LAUNCHAC = 0xb4,
            MATRIX_SWITCH_AUDIO_TEST = 0xf0,
            TEST_SWITCH_SYNC_MODE = 0xf1,
            TEST_SWITCH_EC_MODE = 0xf2,
            LS_TIMEOUT = 0xff
        }


        public class Message
        {
            public ACMSG_TYPE What;
            public byte[] Body;
            public Message(ACMSG_TYPE what, byte[] body)
            {
                this.What = what;
                // A null body becomes an empty array, so handlers can use Body.Length without a
                // null check.
                this.Body = body ?? new byte[] { };
            }
        }

        delegate void MsgCallback(Message msg);
        /// <summary>
        /// Maps message types to handlers; readMessageFromACS results whose type has no entry here
        /// are skipped by the dispatch loop.
        /// </summary>
        IDictionary<ACMSG_TYPE, MsgCallback> commandProcessTable = new Dictionary<ACMSG_TYPE, MsgCallback>();
        readonly MsgCallback EmptyMsgCallback = (Message _) => { };



        private void Process_ACS_Version(Message msg)
        {

            // Decoded as ASCII, unlike the UTF-16 strings this client sends.
            acsVersion = Encoding.ASCII.GetString(msg.Body);
        }

        // Receive returns what has arrived so far, so this reads until the buffer is full. A
        // zero-byte read means ACS closed the connection, and the exception ends the session.
        private void receiveFromACS(Byte[] buffer)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                int n = clientSocket.Receive(buffer, got, buffer.Length - got, SocketFlags.None);
                if (n == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                got += n;
            }
        }

        /// <summary>
        /// Reads one framed message: exactly 8 header bytes, then ContentSize body bytes. There is
        /// no await inside, so the blocking reads run on the caller's thread. A read failure is
        /// stored in the returned task and thrown where ConnectACService awaits it.
        /// </summary>
        private async Task<Message> readMessageFromACS()
        {
            Byte[] recv_header = new byte[HeaderSize];
            Byte[] h_arr = new Byte[HeaderSize];

            receiveFromACS(recv_header);
            for (int i = 0; i < HeaderSize; ++i)
            {
                h_arr[i] = recv_header[i];
            }



            var header = new Header(h_arr);

            Byte[] body = null;
            // A size of zero or less reads no body, leaving body null for Message to replace with
            // an empty array.
            if (header.ContentSize > 0)
            {
                recv_header = new Byte[header.ContentSize];

                receiveFromACS(recv_header);

                body = new Byte[header.ContentSize];

                for (int i = 0; i < header.ContentSize; ++i)
                {
                    body[i] = recv_header[i];
                }
            }

            // Any byte value casts to ACMSG_TYPE even if no named member matches it.
            return new Message((ACMSG_TYPE)header.ContentType, body);
        }
    }






}
