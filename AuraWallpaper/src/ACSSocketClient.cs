#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AuraWallpaper
{
    internal class ACSSocketClient
    {
        /// <summary>
        /// Matches the marshalled size of Header: four single bytes plus one int, packed to 1,
        /// gives 4 + 4 = 8 bytes.
        /// </summary>
        static readonly int HeaderSize = 8;

        /// <summary>
        /// SIGNATURE, VERSION and SENDER_WALLPAPER are written into every outgoing header. Received
        /// headers are parsed but these bytes are not compared.
        /// </summary>
        static readonly byte SIGNATURE = 0xAC;
        static readonly byte VERSION = 0x01;

        static readonly byte SENDER_WALLPAPER = 0xB0;

        /// <summary>
        /// Static and shared. Both Process_BRIVERIA_USERID and Process_WALLPAPER_CONTENT_CHANGE
        /// overwrite it with the text before the first '|'.
        /// </summary>
        static public string BriveriaUserId = "";
        
        /// <summary>
        /// Read by SendBodyToServer to decide whether to send. It is set true only by connectToACS,
        /// and set false at the start of each attempt, on failure and on close.
        /// </summary>
        public bool IsConnection = false;
        private Socket clientSocket;
        private volatile bool _isExit;
        private const int ConnectRetryDelay = 5000;
        static ACSSocketClient self;
        public string WP_SyncStatus;
        string WP_ShowNewBadge;
        public string ACSVersion;
        string WP_isIngroupSuccess;
        string WP_Launch;
        string WP_RequestSuccess;

        /// <summary>
        /// Creates the instance on the first call and returns the same one after that. The private
        /// constructor fills the handler table, so every caller shares one table and one socket.
        /// </summary>
        public static ACSSocketClient GetInstance()
        {
            if (self == null)
            {
                self = new ACSSocketClient();
            }
            return self;
        }

        /// <summary>
        /// Set to -1 while connecting and after the stream ends, 0 after an exception ends a
        /// connection, and 1 once connected.
        /// </summary>
        public int ConnectStatus = -1;

        /// <summary>
        /// A value is carried as the header's ContentType byte. A received byte with no listed
        /// member is still cast, and it reaches the "unsupported command" branch.
        /// </summary>
        public enum ACMSG_TYPE : byte
        {
            UNKNOWN       = 0,
            ACS_VERSION   = 1, // Read AC service version
            SAVE_APPLY    = 2, // Save and apply config
            SAVE_APPLY_END = 3,// Configuration updated
            XML_RENAME    = 4, // XML file renamed
            XML_DELETE    = 5, // XML file deleted
            GRID_PLUGIN_MESSAGE = 6, // Inter-plugins message
            TEMPERATURE_MESSAGE = 7, // Temperature from Data Monitoring plugin to UI
            AUDIO_DEVICE_CHANGE = 48,
            DISPLAY_CHANGE = 49,
            PERFORMANCE_MODE_CHANGE = 50,
            MSG_TYPE_HOTKEY_TRIGGER = 51,
            INIT_AURASERVICE_SOCKET = 0x50,
            DESTROY_AURASERVICE_SOCKET = 0x51,
            DEV_PREVIEW_INFO = 0x52,
            SET_LED_COLOR = 0x53,
            START_PREVIEW = 0x54,
            STOP_PREVIEW = 0x55,
            END_PREVIEW = 0x56,
            LS_CONNECTION_CLOSE = 0x57,
            DEVICE_PREVIEW_INFO_AC_GEN2_SUPPORT = 0x58,
            MATRIX_FW_SUPPORT = 0xA0,       // Check if device support fw matrix
            MATRIX_FW_STATUS = 0xA1,        // Read current fw matrix setting
            MATRIX_APPLY = 0xA2,            // Async message. Apply fw matrix setting to lightbar
            MATRIX_ENABLE_SWITCH = 0xA3,    // Async message. Notify lightbar to enable fw matrix setting
            MSG_TYPE_WALLPAPER_RESCAN = 0xB0, // Screen has changed. Re-scan to get correct avg RGBs
            MSG_TYPE_WALLPAPER_SYNCSTATUS = 0xB1,
            MSG_TYPE_WALLPAPER_REQUEST_SYNCSTATUS = 0xB2,
            MSG_TYPE_WALLPAPER_INGROUP = 0xB3,
            MSG_TYPE_WALLPAPER_LAUNCHAC = 0xB4,
            MSG_TYPE_WALLPAPER_ACTIVE = 0xB5,
            MSG_TYPE_WALLPAPER_NAME_EFFECT = 0xB6,
            BRIVERIA_USERID = 0xB7,
            MSG_TYPE_WALLPAPER_CONTENT_CHANGE = 0xB8,
            MSG_TYPE_WALLPAPER_SHOW_NEWBADGE = 0xB9,
            MATRIX_SWITCH_AUDIO_TEST = 0xF0, // enable/disable audio util
            TEST_SWITCH_SYNC_MODE = 0xF1, // lightbar --> SyncMode
            TEST_SWITCH_EC_MODE = 0xF2, // Switch ec mode
            LS_TIMEOUT = 0xFF,
        };

        public class Message
        {
            public ACMSG_TYPE What;
            public byte[] Body;

            public Message(ACMSG_TYPE what, byte[] body)
            {
                this.What = what;
                // A message with a zero or negative content size arrives with a null body, so
                // handlers always get an array, possibly empty.
                this.Body = body ?? new byte[0];
            }
        }

        private delegate void MsgCallback(Message msg);

        /// <summary>
        /// Sequential layout with Pack = 1 makes Marshal lay the fields out in declaration order
        /// with no padding. This is how ConvertStructToBuffer turns it into exactly HeaderSize
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class Header
        {
            /// <summary>
            /// Byte offsets into a received header; ContentSize takes the four bytes from offset 4.
            /// </summary>
            private enum HEADER_STRUCT
            {
                Signature = 0, // byte
                Version = 1, // byte

                Sender = 2, // byte
                ContentType = 3, // byte

                ContentSize = 4, // int
                
                Zero = 6, // two byte, don't keep data.
            };

            public readonly byte Signature;
            public readonly byte Version;

            public readonly byte Sender;
            public readonly byte ContentType;

            public readonly int ContentSize;

            public Header(ACMSG_TYPE type, int size)
            {
                this.Signature = SIGNATURE;
                this.Version = VERSION;

                this.Sender = SENDER_WALLPAPER;
                this.ContentType = (byte)type;
                this.ContentSize = size;
            }

            /// <summary>
            /// Example: the bytes AC 01 B0 B1 02 00 00 00 give ContentType 0xB1 and ContentSize 2.
            /// The int is read with BitConverter, so it uses the machine's byte order,
            /// little-endian on x86/x64.
            /// </summary>
            public Header(byte[] headerBytes)
            {
                this.Signature = headerBytes[(int)HEADER_STRUCT.Signature];
                this.Version = headerBytes[(int)HEADER_STRUCT.Version];
                this.Sender = headerBytes[(int)HEADER_STRUCT.Sender];
                this.ContentType = headerBytes[(int)HEADER_STRUCT.ContentType];
                this.ContentSize = BitConverter.ToInt32(headerBytes, (int)HEADER_STRUCT.ContentSize);
            }
        }

        private readonly MsgCallback EmptyMsgCallback = (_) => { };
        private IDictionary<ACMSG_TYPE, MsgCallback> commandProcessTable
                = new Dictionary<ACMSG_TYPE, MsgCallback>();

        /// <summary>
        /// Only the types registered here are dispatched; any other received type is logged as
        /// unsupported.
        /// </summary>
        private ACSSocketClient()
        {
            commandProcessTable.Add(ACMSG_TYPE.ACS_VERSION                     , Process_ACS_Version                    );
            commandProcessTable.Add(ACMSG_TYPE.BRIVERIA_USERID                     , Process_BRIVERIA_USERID                    );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_SYNCSTATUS   , Process_WALLPAPER_SYNCSTATUS          );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_REQUEST_SYNCSTATUS, Process_WALLPAPER_REQUEST_SYNCSTATUS  );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_INGROUP      , Process_WALLPAPER_INGROUP              );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_LAUNCHAC     , Process_WALLPAPER_LAUNCHAC             );
            // Two message types share one handler, so whichever of them arrives last sets
            // WP_RequestSuccess.
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_ACTIVE       , Process_WALLPAPER_DATACOLLECTION       );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_NAME_EFFECT  , Process_WALLPAPER_DATACOLLECTION       );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_CONTENT_CHANGE  , Process_WALLPAPER_CONTENT_CHANGE     );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_SHOW_NEWBADGE   , Process_WALLPAPER_SHOW_NEWBADGE      );
            commandProcessTable.Add(ACMSG_TYPE.MSG_TYPE_WALLPAPER_RESCAN       , Process_WALLPAPER_WALLPAPER_RESCAN     );
        }

        /// <summary>
        /// The loop runs on a thread-pool thread and blocks it for as long as _isExit stays false.
        /// </summary>
        public void Start()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(ACSConnnectionLoop);
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Each pass makes one connection attempt and serves one connection until it ends, then
        /// waits ConnectRetryDelay (5 s) before trying again.
        /// </summary>
        private void ACSConnnectionLoop(object sender, DoWorkEventArgs e)
        {
            while (!_isExit)
            {
                try
                {
                    // Wait blocks this worker until the connection ends. An exception comes
                    // wrapped in an AggregateException, which is why the log uses
                    // GetBaseException.
                    ConnectACService(null, null).Wait();
                }
                catch (Exception ex)
                {
                    GlobalFunction.Logger.Warn("[ACSConnnectionLoop] AC Service connection failed! Message: " + ex.GetBaseException().Message);
                    IsConnection = false;
                    ConnectStatus = 0;
                }
                finally
                {
                    // ConnectACService assigns a new socket before any await, so the socket
                    // disposed here belongs to this pass. The next pass creates a fresh one.
                    clientSocket.Dispose();
                }
                Thread.Sleep(ConnectRetryDelay);
            }
        }

        /// <summary>
        /// Returns normally when the connect attempts give up, when a read throws, or when the
        /// service closes the stream. Every exit leaves IsConnection false.
        /// </summary>
        async private Task ConnectACService(object sender, DoWorkEventArgs e)
        {
            IsConnection = false;
            ConnectStatus = -1;
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
	
			await connectToACS();

            if (!IsConnection)
            {
                GlobalFunction.Logger.Warn(string.Format("[ConnectACService] Fail to connect to ACS, app will not work properly."));
                return;
            }

            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Sent before any read. The version string goes out as UTF-16 through the string
            // overload, while incoming bodies are decoded as ASCII.
            SendToServer(ACMSG_TYPE.ACS_VERSION, version);
            while (true)
            {
                Message msg;
                try
                {
                    msg = await readMessageFromACS();
                }
                catch (Exception ex)
                {
                    GlobalFunction.Logger.Warn("[ConnectACService] AC Service Close! Message: " + ex.Message);
                    GlobalFunction.Logger.Warn("[ConnectACService]    " + ex.StackTrace);
                    IsConnection = false;
                    ConnectStatus = 0;
                    return;
                }

                MsgCallback callback;
                // A null message means ReceiveAll saw the peer close during a header or body. The
                // loop then leaves with ConnectStatus -1 instead of 0.
                if (msg != null)
                {
                    if (commandProcessTable.TryGetValue(msg.What, out callback))
                    {
                        try
                        {
                            // A handler exception, such as an unparsable number, is logged and the
                            // loop keeps reading on the same connection.
                            callback(msg);
                        }
                        catch (Exception ex)
                        {
                            GlobalFunction.Logger.Error(string.Format("[ConnectACService] Process command {0} fail: {1}", msg.What, ex.Message));
                            GlobalFunction.Logger.Error("[ConnectACService]    " + ex.StackTrace);
                        }
                    }
                    else
                    {
                        GlobalFunction.Logger.Warn("[ConnectACService] ACS response unsupported command: " + msg.What.ToString());
                    }
                }
                else
                {
                    break;
                }
            }
            IsConnection = false;
            ConnectStatus = -1;
        }

        /// <summary>
        /// Stops retrying once the stopwatch passes 5000 ms. The stopwatch runs during each attempt
        /// and its 2 s delay, so failed attempts add at least 2000 ms each.
        /// </summary>
        async private Task connectToACS()
        {
            int port = 13031;
            IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
            IPEndPoint endPoint = new IPEndPoint(ipAddress, port);
            int retryCount = 1;
            Stopwatch stopWatch = new Stopwatch();
            // Example: if Connect fails at once every time, the elapsed time is about 2000, 4000
            // and 6000 ms after three tries. The third check sees more than 5000 and exits with
            // IsConnection false.
            while (!IsConnection && stopWatch.ElapsedMilliseconds < 5000)
            {
                GlobalFunction.Logger.Info("[connectToACS] Connect to ACS... " + retryCount.ToString());
                stopWatch.Start();
                try
                {
                    clientSocket.Connect(endPoint);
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
                GlobalFunction.Logger.Info("[connectToACS] ACS connected !!!!!!!!!!!!!!");
                // Runs on every successful connect, including reconnects after the service
                // restarts.
                GlobalFunction.CheckCurrentSyncStatus("connectToACS");
                return;
            }
        }

        /// <summary>
        /// The body is ASCII digits, for example "1", cast to AuraSyncStatus. SyncPageStatus is
        /// assigned before int.Parse runs, so a non-numeric body still updates it, while SyncStatus
        /// and the ini value stay unchanged.
        /// </summary>
        private void Process_WALLPAPER_SYNCSTATUS(Message msg)
        {
            WP_SyncStatus = Encoding.ASCII.GetString(msg.Body);
            GlobalVariable.SyncPageStatus = WP_SyncStatus;
            GlobalVariable.SyncStatus = (AuraSyncStatus)int.Parse(WP_SyncStatus);

            GlobalFunction.Logger.Info("[ACSsocketClient] Receive AuraWallpaper's Sync status: " + WP_SyncStatus);

            Program.IniManager.WriteIniFile("Settings", "SyncStatus", (int)GlobalVariable.SyncStatus);
            return;
        }

        /// <summary>
        /// Same parse and ini write as Process_WALLPAPER_SYNCSTATUS, but it leaves
        /// GlobalVariable.SyncPageStatus untouched.
        /// </summary>
        private void Process_WALLPAPER_REQUEST_SYNCSTATUS(Message msg)
        {
            WP_SyncStatus = Encoding.ASCII.GetString(msg.Body);
            GlobalVariable.SyncStatus = (AuraSyncStatus)int.Parse(WP_SyncStatus);
           
            GlobalFunction.Logger.Info("[ACSsocketClient] (Request) Receive AuraWallpaper's Sync status: " + WP_SyncStatus);

            Program.IniManager.WriteIniFile("Settings", "SyncStatus", (int)GlobalVariable.SyncStatus);
            return;
        }

        /// <summary>
        /// This handler and the ones below for data collection, the new badge, the in-group result
        /// and the version keep the raw ASCII body in a field and do nothing else.
        /// </summary>
        private void Process_WALLPAPER_LAUNCHAC(Message msg)
        {
            WP_Launch = Encoding.ASCII.GetString(msg.Body);
        }
        private void Process_WALLPAPER_DATACOLLECTION(Message msg)
        {
            WP_RequestSuccess = Encoding.ASCII.GetString(msg.Body);
        }

        private void Process_WALLPAPER_SHOW_NEWBADGE(Message msg)
        {
            WP_ShowNewBadge = Encoding.ASCII.GetString(msg.Body);
        }

        /// <summary>
        /// The body text is only logged. The sync status is re-checked whatever the result says.
        /// </summary>
        private void Process_WALLPAPER_WALLPAPER_RESCAN(Message msg)
        {
            string scanResult = Encoding.ASCII.GetString(msg.Body);
            GlobalFunction.Logger.Info("[ACSsocketClient] Get RESCAN result : " + scanResult);

            GlobalFunction.CheckCurrentSyncStatus("Process_WALLPAPER_WALLPAPER_RESCAN");
            return;

        }

        private void Process_WALLPAPER_CONTENT_CHANGE(Message msg)
        {
            string replyString = Encoding.ASCII.GetString(msg.Body);
            // Expects "id|seconds". For example, "u1|120" sets BriveriaUserId to "u1" and
            // ContentChangeTime from 120 seconds Unix time. A body with no '|' throws after
            // BriveriaUserId has already been replaced.
            BriveriaUserId = replyString.Split('|')[0];
            // Convert.ToInt32 throws on non-numeric text or values beyond the int range; the
            // dispatcher then logs it.
            GlobalVariable.ContentChangeTime = GlobalFunction.UnixTimeStampToDateTime(Convert.ToInt32(replyString.Split('|')[1]));
            GlobalFunction.Logger.Info("[ACSsocketClient] Get Content Change Reply : " + replyString);

            return;
        }

        private void Process_WALLPAPER_INGROUP(Message msg)
        {
            WP_isIngroupSuccess = Encoding.ASCII.GetString(msg.Body);
        }

        private void Process_ACS_Version(Message msg)
        {
            ACSVersion = Encoding.ASCII.GetString(msg.Body);
        }

        private void Process_BRIVERIA_USERID(Message msg)
        {
            // Only the text before the first '|' is kept. A body without '|' is taken whole.
            BriveriaUserId = Encoding.ASCII.GetString(msg.Body).Split('|')[0];
            // The path is built by string concatenation, so Path.Combine receives a single
            // argument and adds no separators of its own.
            string CPpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                @"\Packages\B9ECED6F.ArmouryCrate_qmba6cd70vzyy\LocalState\UserContent\" + BriveriaUserId + @"\aura_wallpaper");

            Program.IniManager.WriteIniFile("Settings", "CPpath", CPpath);

            GlobalFunction.Logger.Info("[ACSsocketClient] Receive BRIVERIA User ID: " + BriveriaUserId);

            return;
        }

        /// <summary>
        /// These overloads differ only in how they build the body before the shared header is
        /// prepended.
        /// </summary>
        public void SendToServer(ACMSG_TYPE type)
        {
            SendBodyToServer(type, new byte[0]);
        }

        /// <summary>
        /// The int is sent as four bytes in machine byte order.
        /// </summary>
        public void SendToServer(ACMSG_TYPE type, int val)
        {
            byte[] body = BitConverter.GetBytes(val);
            SendBodyToServer(type, body);
        }

        public void SendToServer(ACMSG_TYPE type, string request)
        {
            // Encoding.Unicode is UTF-16 little-endian, so each character takes two bytes.
            byte[] body = System.Text.Encoding.Unicode.GetBytes(request);
            SendBodyToServer(type, body);
        }

        /// <summary>
        /// Example: val 1 and "ab" give the body 01 00 00 00 61 00 62 00, which is eight bytes. The
        /// header therefore says ContentSize 8, and sixteen bytes go out in total.
        /// </summary>
        public void SendToServer(ACMSG_TYPE type, int val, string request)
        {
            byte[] body_val = BitConverter.GetBytes(val);
            byte[] body_request = System.Text.Encoding.Unicode.GetBytes(request);
            byte[] body = body_val.Concat(body_request).ToArray();

            SendBodyToServer(type, body);
        }

        private void SendBodyToServer(ACMSG_TYPE type, byte[] body)
        {
            // While not connected the message is dropped without any error or queueing.
            if (!IsConnection)
            {
                return;
            }

            var header = new Header(type, body.Length);
            // The header is marshalled first and the body appended, so one Send carries the whole
            // message.
            byte[] buffer = ConvertStructToBuffer(ref header).Concat(body).ToArray();

            SendMsgToServer(buffer);
        }

        private void SendMsgToServer(byte[] buffer)
        {
            // Send runs on the caller's thread, separate from the worker thread that reads.
            clientSocket.Send(buffer);
        }

        /// <summary>
        /// Copies the object's marshalled layout into a managed array by way of unmanaged memory,
        /// which is freed before returning.
        /// </summary>
        static byte[] ConvertStructToBuffer<T>(ref T obj)
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);

            Marshal.StructureToPtr(obj, ptr, true);
            Marshal.Copy(ptr, buffer, 0, size);
            Marshal.FreeHGlobal(ptr);

            return buffer;
        }

        /// <summary>
        /// Reads one whole message with blocking calls. It returns null if the peer closes
        /// mid-header or mid-body, and throws if the socket fails.
        /// </summary>
        async private Task<Message> readMessageFromACS()
        {
            byte[] buffer = new byte[HeaderSize];
            if (!ReceiveAll(buffer))
            {
                return null;
            }

            byte[] headerBuffer = new byte[HeaderSize];
            for (int i = 0; i < HeaderSize; i++)
            {
                headerBuffer[i] = buffer[i];
            }
            Header header = new Header(headerBuffer);
            
            byte[] body = null;
            // A zero or negative size reads no body, so the next read starts at the next header.
            if (header.ContentSize > 0)
            {
                buffer = new byte[header.ContentSize];
                if (!ReceiveAll(buffer))
                {
                    return null;
                }

                body = new byte[header.ContentSize];
                for (int i = 0; i < header.ContentSize; i++)
                {
                    body[i] = buffer[i];
                }
            }

            // The type byte is cast without checking it against the enum; unknown values are
            // handled by the dispatcher.
            return new Message((ACMSG_TYPE)header.ContentType, body);
        }

        // A header or body may arrive in several segments: fills the whole buffer, or returns
        // false when the service closes the connection first.
        private bool ReceiveAll(byte[] buffer)
        {
            int received = 0;
            while (received < buffer.Length)
            {
                // Blocks until at least one byte arrives. A return of 0 means the service closed
                // its side.
                int size = clientSocket.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
                if (size == 0)
                {
                    return false;
                }
                received += size;
            }
            return true;
        }
    }
}
