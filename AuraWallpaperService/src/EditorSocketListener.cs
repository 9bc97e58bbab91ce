/*
 * Runs a loopback TCP server for the wallpaper editor and exchanges binary-framed messages with
 * it. Start puts StartListening on a background thread, which accepts connections one at a time.
 * AcceptCallback stores the newest socket in EditorSocket and starts a receive chain through
 * ReadCallback. ReadCallback cuts the byte stream into messages that each begin with an 8-byte
 * header, and ReadMessageFromClient dispatches each one by type through commandProcessTable to a
 * Process_ handler. Replies go out through SendToClient, which frames a UTF-16 string with a
 * Header, and only while IsConnection is set; the handlers read and write ini settings and call
 * into WallpaperService.
 */
using CommonInterface;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AuraWallpaperService
{
    public class EditorSocketListener
    {
        /// <summary>
        /// Single shared instance, created by GetInstance on its first call.
        /// </summary>
        private static EditorSocketListener self;
        public Socket listener;
        /// <summary>
        /// Last wallpaper path the editor sent, set by Process_GET_WALLPAPERPATH.
        /// </summary>
        public static string EditorPath;
        /// <summary>
        /// Target of every framed outgoing message; null until the first connection is accepted.
        /// </summary>
        public static Socket EditorSocket;
        public static EditorSocketListener GetInstance()
        {
            if (self == null)
                self = new EditorSocketListener();
            return self;
        }

        /// <summary>
        /// StartListening does not return while accepting keeps working, so it runs on a
        /// BackgroundWorker thread rather than on the caller's thread.
        /// </summary>
        public void Start()
        {
            var worker = new BackgroundWorker();
            worker.DoWork += StartListening;
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Set true on each accept and set false in this class only when the listening loop fails;
        /// SendBodyToClient sends nothing while it is false.
        /// </summary>
        public bool IsConnection = false;
        /// <summary>
        /// AcceptCallback signals this so the accept loop can post the next BeginAccept; the loop
        /// resets it before each post.
        /// </summary>
        public ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Maps each incoming message type to its handler. Types with no entry, such as
        /// WALLPAPER_RESCAN and AWS_STATUS, are logged as unsupported.
        /// </summary>
        private IDictionary<ACMSG_TYPE, MsgCallback> commandProcessTable = new Dictionary<ACMSG_TYPE, MsgCallback>();
        public EditorSocketListener()
        {
            commandProcessTable.Add(ACMSG_TYPE.AWS_VERSION, Process_AWS_Version);
            commandProcessTable.Add(ACMSG_TYPE.BRIVERIA_USERID, Process_BRIVERIA_ID);
            commandProcessTable.Add(ACMSG_TYPE.CURRENT_DPMODE, Process_GET_CURRENT_MODE);
            commandProcessTable.Add(ACMSG_TYPE.SAVE_APPLY, Process_GET_SAVE_APPLY);
            commandProcessTable.Add(ACMSG_TYPE.WALLPAPERPATH, Process_GET_WALLPAPERPATH);
            commandProcessTable.Add(ACMSG_TYPE.WALLPAPER_PREVIEW_UPDATE, Process_WALLPAPER_PREVIEW_UPDATE);
        }
        public void StartListening(object sender, DoWorkEventArgs args)
        {
            // Establish the local endpoint for the socket.  
            try
            {
                // Bound to loopback only, so only processes on this machine can connect; the port
                // is fixed here.
                IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
                int port = 11001;
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, port);

                // Create a TCP/IP socket.  
                listener = new Socket(ipAddress.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);
                // Bind the socket to the local endpoint and listen for incoming connections.  
                listener.Bind(localEndPoint);
                // Up to 100 pending connections can queue before they are accepted.
                listener.Listen(100);

                // Each turn posts one asynchronous accept and blocks until AcceptCallback signals
                // allDone, so at most one accept is pending at a time.
                while (true)
                {
                    // Set the event to nonsignaled state.  
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.  
                    CommonFunctions.Logger.Info("[Editor Socket] Waiting for a connection...");
                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    // Wait until a connection is made before continuing.  
                    allDone.WaitOne();
                }
            }
            catch (Exception e)
            {
                // Reached when setup or BeginAccept throws; the loop has ended by then and no more
                // editors are accepted.
                CommonFunctions.Logger.Info("[Editor Socket] " + e.Message);
                CommonFunctions.Logger.Info("[Editor Socket] Editor Close the connection. !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                IsConnection = false;
            }

        }

        /// <summary>
        /// Replies to the editor's version request with four messages in a fixed order: the service
        /// assembly version, the user ID, the current display mode through SendCurrentMode, and
        /// then the on/off status.
        /// </summary>
        private void Process_AWS_Version(Message msg)
        {
            string request = Encoding.Unicode.GetString(msg.Body);
            string awsVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            SendToClient(ACMSG_TYPE.AWS_VERSION, awsVer); // response ACC version

            // The ini value counts as missing when it is the default text "null" or shorter than 5
            // characters; only then is the registry tried.
            string briveriaID = WallpaperService.IniManager.ReadIniFile("Settings", "ASUSID", "null");
            if (briveriaID == "null" || briveriaID.Length < 5)
            {
                //Modified from option 2 and 3 on https://stackoverflow.com/questions/31116881/logged-on-user-sid-when-running-as-administrator
                RegistryKey acStoreKey = null;
                CommonFunctions.Logger.Info("[Process_AWS_Version] GetLoggedOnUserSID: " + CommonFunctions.GetLoggedOnUserSID());
                try
                {
                    // Looks in HKEY_USERS under the logged-on user's SID rather than in the
                    // process's own current-user hive.
                    acStoreKey = Registry.Users.OpenSubKey(CommonFunctions.GetLoggedOnUserSID() + @"\Software\BRIVERIA\ARMOURY CRATE Service\ACStore");
                    // If the subkey is absent, OpenSubKey returns null and this line throws. The
                    // catch logs it and briveriaID keeps the ini value, as it does when the value
                    // is absent.
                    briveriaID = (string)acStoreKey.GetValue("LogonUserUuid", briveriaID);
                    CommonFunctions.Logger.Info("[Process_AWS_Version] LogonUserUuid: " + briveriaID);
                }
                catch (Exception e)
                {
                    CommonFunctions.Logger.Info("[Process_AWS_Version] Get LogonUserUuid Fail, ex: {0}", e.ToString());
                }
                // Closed outside the try, so the key is released whether or not the read
                // succeeded.
                acStoreKey?.Close();
            }

            SendToClient(ACMSG_TYPE.BRIVERIA_USERID, briveriaID); // response ID

            SendCurrentMode();

            // Status is on when either the last-selected wallpaper status or the service setting
            // is "on". bool.ToString sends the text "True" or "False".
            bool IsLastSelectedOn = WallpaperService.IniManager.ReadIniFile("Last Selected Wallpaper", "Status", "off") == "on";
            bool IsAWPSEnable = WallpaperService.IniManager.ReadIniFile("Settings", "AWPSStatus", "off") == "on";
            bool IsAWPSOn = IsLastSelectedOn || IsAWPSEnable;
            SendToClient(ACMSG_TYPE.AWS_STATUS, IsAWPSOn.ToString());
        }

        /// <summary>
        /// The display mode message, also sent on its own when the engine asks the service
        /// (Session0.SendCurrentModeToEditor).
        /// </summary>
        public void SendCurrentMode()
        {
            string currentMode = WallpaperService.IniManager.ReadIniFile("Settings", "DisplayMode", "Single");
            string carCount = WallpaperService.IniManager.ReadIniFile("Settings", "CarouselPlayListCount", "0");
            // Carousel mode appends the playlist count: DisplayMode Carousel with a count of 3
            // gives "Carousel|3". Any other mode is sent unchanged, for example "Single".
            string editorModeMsg = (currentMode == "Carousel") ? (currentMode + "|" + carCount) : (currentMode);
            SendToClient(ACMSG_TYPE.CURRENT_DPMODE, editorModeMsg);
        }
        private void Process_BRIVERIA_ID(Message msg)
        {
            string request = Encoding.Unicode.GetString(msg.Body);
        }

        private void Process_GET_CURRENT_MODE(Message msg)
        {
            string request = Encoding.Unicode.GetString(msg.Body);
        }

        private void Process_GET_WALLPAPERPATH(Message msg)
        {
            string request = Encoding.Unicode.GetString(msg.Body);
            CommonFunctions.Logger.Info("[Editor Socket] Wallpaper Path: {0}", request);
            // Kept in a static field so it lasts beyond this message.
            EditorPath = request;
        }

        private void Process_WALLPAPER_PREVIEW_UPDATE(Message msg)
        {
            string request = Encoding.Unicode.GetString(msg.Body);
            CommonFunctions.Logger.Info("[Editor Socket][Process_WALLPAPER_PREVIEW_UPDATE]: {0}", request);
        }

        /// <summary>
        /// Handles Save &amp; Apply, where the body is the editor's JSON settings. If the last
        /// service status is on, the raw JSON goes straight to the engine. Otherwise ApplyOrNot
        /// decides between two paths: write the chosen wallpaper into the ini for the current mode
        /// and run the worker, or reinitialise the wallpaper items.
        /// </summary>
        private void Process_GET_SAVE_APPLY(Message msg)
        {
            CommonFunctions.Logger.Info("[Editor Socket][Process_GET_SAVE_APPLY] Editor invoke Save & Apply");
            string jsonSettingsString = Encoding.Unicode.GetString(msg.Body);
            SaveApplySetting jsonFormatSetting = JsonConvert.DeserializeObject<SaveApplySetting>(jsonSettingsString);
            // Solution to Editor not sending ApplyOrNot.
            // If the JSON does not contain "ApplyOrNot", it is an absent bool that defaulted to false,
            // thus we assume true if the bool is not there.
            if (!jsonSettingsString.Contains("ApplyOrNot"))
            {
                // The check is a plain substring search of the raw text, so the key counts as
                // present wherever it appears, even inside a value.
                CommonFunctions.Logger.Info("[Editor Socket][Process_GET_SAVE_APPLY] Absent of ApplyOrNot");
                jsonFormatSetting.ApplyOrNot = true;
            }
            CommonFunctions.Logger.Info("[Editor Socket][Process_GET_SAVE_APPLY] JsonSettings: {0}", JsonConvert.SerializeObject(jsonFormatSetting, Formatting.Indented));
            if (WallpaperService.GetLastAWPSStatus() == true)
            {
                // Passes the original JSON string, not the deserialised object, so the ApplyOrNot
                // default set above does not reach the engine.
                WallpaperService.EngineApi.SaveApply(jsonSettingsString);
            }
            else
            {
                if (jsonFormatSetting.ApplyOrNot)
                {
                    var iniManager = WallpaperService.IniManager;
                    string currentMode = iniManager.ReadIniFile("Settings", "DisplayMode", "Single");
                    // The flag is written before the per-mode settings and before the worker runs.
                    iniManager.WriteIniFile("Settings", "EditorSaveApplyFlag", "true");
                    switch (currentMode)
                    {
                        case "Single":
                            {
                                iniManager.WriteIniFile("Settings", "SingleModeLastWallpaper", jsonFormatSetting.WallpaperName);
                                break;
                            }
                        case "MultiScreen":
                            {
                                // Each listed screen gets its own ini section named by DeviceName,
                                // and every one of them gets the same wallpaper name.
                                foreach (var screenSetting in jsonFormatSetting.ScreenList)
                                {
                                    iniManager.WriteIniFile(screenSetting.DeviceName, "Apply", screenSetting.IsApply);
                                    iniManager.WriteIniFile(screenSetting.DeviceName, "WallpaperName", jsonFormatSetting.WallpaperName);
                                }
                                break;
                            }
                        case "Carousel":
                            {
                                // int.Parse throws on a non-numeric count; ReadMessageFromClient
                                // catches and logs the exception.
                                int carCount = int.Parse(WallpaperService.IniManager.ReadIniFile("Settings", "CarouselPlayListCount", "0"));
                                if (carCount != 0)
                                {
                                    // Points at the last playlist entry, so a count of 3 gives
                                    // CarIndex 2. It is stored in Settings and under the first
                                    // screen's section, which needs ScreenList to have at least
                                    // one entry.
                                    iniManager.WriteIniFile("Settings", "CarIndex", carCount - 1);
                                    iniManager.WriteIniFile(jsonFormatSetting.ScreenList[0].DeviceName, "CarIndex", carCount - 1);
                                }
                                // This ini section is named after the wallpaper itself.
                                iniManager.WriteIniFile(jsonFormatSetting.WallpaperName, "CarIsSelected", "true");
                                break;
                            }
                    }
                    // Started only after every ini write for this message is done; the editor is
                    // then told that the service is on.
                    WallpaperService.BGW_RunWorker();
                    SendToClient(ACMSG_TYPE.AWS_STATUS, "true");
                }
                else
                {
                    // When ApplyOrNot is false, nothing is written to the ini.
                    CommonFunctions.ReInitWallpaperItem();
                }
            }
        }


        /// <summary>
        /// Completes one accept. allDone is set first so the accept loop can post the next
        /// BeginAccept straight away.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.  
            try
            {
                allDone.Set();
                CommonFunctions.Logger.Info("[Editor Socket] Editor connection successful ~");
                IsConnection = true;
                // Get the socket that handles the client request.  
                Socket listener = (Socket)ar.AsyncState;
                // EndAccept throws if the listener has been closed, and the catch below only logs
                // it.
                Socket handler = listener.EndAccept(ar);
                // EditorSocket always refers to the most recently accepted socket, and every outgoing
                // message goes to it.
                EditorSocket = handler;

                // Create the state object.  
                StateObject state = new StateObject();
                // Each connection gets its own StateObject, so partial messages buffered for one
                // socket never mix with another's.
                state.workSocket = handler;
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(ReadCallback), state);
            }

            catch (Exception ex)
            {
                CommonFunctions.Logger.Info(ex.ToString());
            }
        }
        /// <summary>
        /// Per-connection receive state, passed through BeginReceive as the async state.
        /// </summary>
        public class StateObject
        {
            // Client  socket.  
            public Socket workSocket = null;
            // Size of receive buffer.  
            public const int BufferSize = 2048;
            // Receive buffer.  
            public byte[] buffer = new byte[BufferSize];
            // Received data string.  
            public StringBuilder sb = new StringBuilder();
            // Bytes received and not yet handled as a whole message.
            public List<byte> data = new List<byte>();
        }

        /// <summary>
        /// Receive loop for one connection. Each read is appended to state.data, every complete
        /// message is handed to ReadMessageFromClient, and then the next receive is posted with the
        /// same state.
        /// </summary>
        public void ReadCallback(IAsyncResult ar)
        {
            String content = String.Empty;

            // Retrieve the state object and the handler socket  
            // from the asynchronous state object.  
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;
            // Read data from the client socket.
            try
            {
                int bytesRead = handler.EndReceive(ar);
                // A zero-byte read means the peer closed the connection. No further receive is
                // posted for that socket, and it is closed.
                if (bytesRead > 0)
                {
                    // A read may hold part of a message or several: each whole message (header
                    // and ContentSize bytes of body) is handled once, the rest waits for more.
                    state.data.AddRange(state.buffer.Take(bytesRead));
                    while (state.data.Count >= HeaderSize)
                    {
                        // Message length is the 8-byte header plus the ContentSize at offset 4.
                        // Example: with 20 bytes buffered and ContentSize 10, size is 18, so one
                        // message is handled and 2 bytes stay. A negative ContentSize counts as 0,
                        // making the header alone one message.
                        int size = HeaderSize + Math.Max(BitConverter.ToInt32(state.data.GetRange(4, 4).ToArray(), 0), 0);
                        if (state.data.Count < size)
                            break;
                        ReadMessageFromClient(state.data.GetRange(0, size).ToArray());
                        // Removed only after handling, so the next turn of the loop starts at the
                        // following header.
                        state.data.RemoveRange(0, size);
                    }

                    // Check for end-of-file tag. If it is not there, read   
                    // more data.  
                    if (content.IndexOf("<EOF>") > -1)
                    {
                        // All the data has been read from the   
                        // client. Log it.  
                        CommonFunctions.Logger.Info("[Editor Socket] Read {0} bytes from socket. \n Data : {1}", content.Length, content);
                        // Echo the data back to the client.  
                        Send(handler, content);
                    }
                    else
                    {
                        // Not all data received. Get more.  
                        handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                        new AsyncCallback(ReadCallback), state);
                    }
                }
                else
                {
                    handler.Close();
                }
            }
            catch
            {
                CommonFunctions.Logger.Info("[Editor Socket] Editor Close the connection.");
                // Any failure in EndReceive or in posting the next receive closes this socket;
                // EditorSocket and IsConnection are left unchanged.
                handler.Close();
            }
        }

        /// <summary>
        /// The header is 8 bytes: signature, version, sender and type at one byte each, then a
        /// 4-byte ContentSize. This value has to match Marshal.SizeOf(Header).
        /// </summary>
        private static readonly int HeaderSize = 8;
        /// <summary>
        /// These three values are stamped into every outgoing header by Header(type, size).
        /// </summary>
        private static readonly byte SIGNATURE = 0xAC;
        private static readonly byte VERSION = 0x01;
        private static readonly byte SENDER_WALLPAPER = 0xB0;

        /// <summary>
        /// One-byte message type carried in the header's ContentType field; requests and replies
        /// use the same values.
        /// </summary>
        public enum ACMSG_TYPE : byte
        {
            UNKNOWN = 0x00,
            AWS_VERSION = 0x01,
            BRIVERIA_USERID = 0x02,
            CURRENT_DPMODE = 0x03,
            SAVE_APPLY = 0x04,
            WALLPAPERPATH = 0x05,
            WALLPAPER_RESCAN = 0x06,
            WALLPAPER_PREVIEW_UPDATE = 0x07,
            AWS_STATUS = 0x08
        };

        private delegate void MsgCallback(Message msg);

        /// <summary>
        /// A decoded message: its type plus the body bytes, which the handlers decode as UTF-16.
        /// </summary>
        public class Message
        {
            public ACMSG_TYPE What;
            public byte[] Body;

            public Message(ACMSG_TYPE what, byte[] body)
            {
                this.What = what;
                // A null body becomes an empty array, so a header-only message decodes to an empty
                // string.
                this.Body = (body != null) ? body : new byte[0];
            }
        }

        /// <summary>
        /// Parses one complete framed message (ReadCallback passes exactly header plus body),
        /// builds a Message and runs its handler.
        /// </summary>
        private void ReadMessageFromClient(byte[] buffer)
        {
            byte[] headerBuffer = new byte[HeaderSize];

            for (int i = 0; i < HeaderSize; i++)
            {
                headerBuffer[i] = buffer[i];
            }

            Header header = new Header(headerBuffer);

            byte[] contentBuffer = null;

            if (header.ContentSize > 0)
            {
                int size = header.ContentSize;
                // ContentSize comes from the client, so it is checked against what the buffer
                // holds after the header.
                if (size > buffer.Length - HeaderSize)
                {
                    CommonFunctions.Logger.Warn(String.Format("[Editor Socket] Content size {0} exceeds receive buffer, message ignored", size));
                    return;
                }
                contentBuffer = new byte[size];

                for (int i = 0; i < size; i++)
                {
                    contentBuffer[i] = buffer[i + HeaderSize];
                }
            }

            // Any byte value is cast to the enum; a value with no handler falls through to the
            // unsupported branch.
            Message msg = new Message((ACMSG_TYPE)header.ContentType, contentBuffer);

            // process the message
            MsgCallback callback;
            if (commandProcessTable.TryGetValue(msg.What, out callback))
            {
                // Handler exceptions are caught here, so a failing message is logged and the
                // receive loop carries on.
                try
                {
                    CommonFunctions.Logger.Info(String.Format("[Editor Socket] TYPE: {0} MSG: {1}", msg.What, (Encoding.Unicode.GetString(msg.Body))));
                    callback(msg);

                }
                catch (Exception e)
                {
                    CommonFunctions.Logger.Error(String.Format("[Editor Socket] Process command {0} fail: {1}", msg.What, e.Message));
                    CommonFunctions.Logger.Error("[Editor Socket]    " + e.StackTrace);
                }
            }
            else
            {
                CommonFunctions.Logger.Warn("[Editor Socket] ACS response unsupported command: " + msg.What);
            }

        }

        /// <summary>
        /// Pack = 1 keeps the four bytes and the int next to each other, giving a marshaled size of
        /// 8 with ContentSize at offset 4. ReadCallback and the byte[] constructor read the same
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class Header
        {
            public readonly byte Signature;
            public readonly byte Version;
            public readonly byte Sender;
            public readonly byte ContentType;
            public readonly int ContentSize;

            /// <summary>
            /// Builds an outgoing header with the fixed signature, version and sender, plus the
            /// message type and the body length in bytes.
            /// </summary>
            public Header(ACMSG_TYPE type, int size)
            {
                this.Signature = SIGNATURE;
                this.Version = VERSION;
                this.Sender = SENDER_WALLPAPER;
                this.ContentType = (byte)type;
                this.ContentSize = size;
            }

            // read from client
            public Header(byte[] bytes)
            {
                // Fields are read at the HEADER_STRUCT offsets. ContentSize goes through
                // BitConverter, which uses machine byte order, the same order the marshaled
                // outgoing int uses.
                this.Signature = bytes[(int)HEADER_STRUCT.Signature];
                this.Version = bytes[(int)HEADER_STRUCT.Version];
                this.Sender = bytes[(int)HEADER_STRUCT.Sender];
                this.ContentType = bytes[(int)HEADER_STRUCT.ContentType];
                this.ContentSize = BitConverter.ToInt32(bytes, (int)HEADER_STRUCT.ContentSize);
            }

            enum HEADER_STRUCT
            {
                Signature = 0,
                Version = 1,
                Sender = 2,
                ContentType = 3,
                ContentSize = 4,
                Zero = 6
            }
        }

        /// <summary>
        /// Sends raw ASCII text with no header through Send, unlike SendToClient, and does not
        /// check IsConnection.
        /// </summary>
        public void WVSendMessage(string msg)
        {
            if (EditorSocket != null)
            {
                Send(EditorSocket, msg);
                CommonFunctions.Logger.Info("[Editor Socket] Send msg to Editor:" + msg);
            }
            else
            {
                CommonFunctions.Logger.Info("[Editor Socket] Fail to Send msg to Editor !!!");
            }
        }
        /// <summary>
        /// Frames a UTF-16 string as a typed message; a send failure is logged and not rethrown.
        /// The success line is logged even when SendBodyToClient returned early because no editor
        /// is connected.
        /// </summary>
        public void SendToClient(ACMSG_TYPE type, string text)
        {
            try
            {
                byte[] body = Encoding.Unicode.GetBytes(text);
                SendBodyToClient(type, body);

                CommonFunctions.Logger.Info("[Editor Socket][SendToClient] Send msg to Editor, TYPE: {0}, MSG: {1}.", type.ToString(), text);
            }
            catch
            {
                CommonFunctions.Logger.Info("[Editor Socket][SendToClient] Fail to Send msg to Editor !!!");
            }
        }

        private void SendBodyToClient(ACMSG_TYPE type, byte[] body)
        {
            // With no connection the message is dropped without any log entry.
            if (IsConnection == false)
                return;

            Header header = new Header(type, body.Length);

            var headerBuf = ConvertStructToBuffer(ref header);
            // On the wire, the 8 header bytes are followed directly by the body.
            byte[] buffer = headerBuf.Concat(body).ToArray();
            SendMsgToClient(buffer);
        }

        private void SendMsgToClient(byte[] buffer)
        {
            // Blocking send on the most recently accepted socket.
            EditorSocket.Send(buffer);
        }

        /// <summary>
        /// Copies a structure's marshaled bytes out through a temporary HGlobal block, which is
        /// freed before returning.
        /// </summary>
        private byte[] ConvertStructToBuffer<T>(ref T obj)
        {
            int structSize = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[structSize];
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(structSize);
            Marshal.StructureToPtr(obj, unmanagedPointer, true);
            Marshal.Copy(unmanagedPointer, buffer, 0, structSize);
            Marshal.FreeHGlobal(unmanagedPointer);
            return buffer;
        }

        private void Send(Socket handler, String data)
        {
            // Convert the string data to byte data using ASCII encoding.  
            try
            {
                // Encoding.ASCII replaces characters outside ASCII with '?'.
                byte[] byteData = Encoding.ASCII.GetBytes(data);

                // Begin sending the data to the remote device.  
                handler.BeginSend(byteData, 0, byteData.Length, 0,
                    new AsyncCallback(SendCallback), handler);
            }
            catch (Exception e)
            {
                CommonFunctions.Logger.Info("[Editor Socket][Send] " + e.ToString());
            }
        }
        /// <summary>
        /// Completes an asynchronous Send and logs how many bytes went out; errors are only logged.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            // Retrieve the socket from the state object.  
            try
            {
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = handler.EndSend(ar);
                CommonFunctions.Logger.Info("[Editor Socket] Sent {0} bytes to client.", bytesSent);
            }
            catch (Exception e)
            {
                CommonFunctions.Logger.Info("[Editor Socket] " + e.ToString());
            }
        }
    }
}
