/*
 * Runs a loopback TCP server on port 2000 that a web-view page connects to, and turns its
 * pipe-separated ASCII messages into wallpaper actions. StartListening posts one accept at a time.
 * AcceptCallback keeps the newest connection in HTMLConn, pushes a full state sync, then starts
 * the chain of ReadCallback calls, which hand each received chunk to
 * WebviewRequest.BehaviorIdentify. Most handlers are queued onto the WPF dispatcher before they
 * touch modes, the tray menu or idle settings. The Update methods write JSON profile files and
 * then send a sync message naming what changed, so the page reloads that file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using Point = System.Windows.Point;
using System.Collections.Generic;
using AuraWallpaper.Properties;
using System.Windows.Threading;
using System.Linq;
using System.Diagnostics;
using Newtonsoft.Json;

namespace AuraWallpaper.Helpers
{
    class WebviewRequest
    {
        /// <summary>
        /// Fields come from splitting one received chunk on '|': field 1 is the type, field 2 the
        /// main payload, and for wallpaper messages fields 4 and 6 are the effect and scaler.
        /// </summary>
        public static void BehaviorIdentify(string[] buffer)
        {
            // The parse ignores case; an unknown type name, or a chunk with no '|', throws here
            // and the exception reaches ReadCallback's catch.
            WVMSG_TYPE type = (WVMSG_TYPE)Enum.Parse(typeof(WVMSG_TYPE), buffer[1], true);

            switch (type)
            {
                case WVMSG_TYPE.SINGLEMODEAPPLY:
                case WVMSG_TYPE.SETWALLPAPER:
                    // BeginInvoke queues the work on the UI thread and returns at once, so the
                    // socket thread does not wait for the apply.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        // The items are refreshed first, the same call RESCAN makes, so the apply
                        // below looks up the name in a current list.
                        GlobalFunction.InitWallpaperItems();
                        string WallpaperName = buffer[2];
                        // Effect and scaler are optional: with only 5 fields the effect comes from
                        // field 4 and the scaler is passed as an empty string.
                        string Effect = buffer.Length > 4 ? buffer[4] : "";
                        string Scaler = buffer.Length > 6 ? buffer[6] : "";
                        SingleMode.WV_Single_Apply(WallpaperName, GlobalFunction.EffectIndexToEnum(Effect), GlobalFunction.StrScaler_En2WPF(Scaler));
                    }));
                    break;
                case WVMSG_TYPE.SETSCREEN:
                    // Send priority puts this ahead of Normal-priority work already queued, such
                    // as a pending single apply or rescan.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        MultiScreenMode.SetEffectScaler(buffer[2]);
                        MultiScreenMode.ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                    }));
                    break;
                case WVMSG_TYPE.SETCAROUSEL:
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        CarouselMode.SetCarousel(buffer[2]);
                        CarouselMode.ApplyWallpaper();
                    }));
                    break;
                case WVMSG_TYPE.SETMODE:
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(delegate
                    {
                        // Field 2 is a position in the tray's mode menu, which the switch below
                        // maps to 0 single, 1 multi-screen and 2 carousel. A bad value throws
                        // inside this dispatcher callback, so ReadCallback's catch never sees it.
                        int index = int.Parse(buffer[2]);
                        ((System.Windows.Forms.ToolStripMenuItem)Systray.ModeMenu.DropDownItems[index]).Checked = true;

                        switch (index)
                        {
                            case 0:
                                SingleMode.ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                                break;
                            case 1:
                                MultiScreenMode.ApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                                break;
                            case 2:
                                CarouselMode.ApplyWallpaper();
                                break;
                            default:
                                break;
                        }
                        // Every mode item is then unchecked except the chosen one, so the tray
                        // shows a single active mode.
                        foreach (var item in Systray.ModeMenu.DropDownItems)
                        {
                            var TSMenuItem = item as System.Windows.Forms.ToolStripMenuItem;
                            var cur_index = Systray.ModeMenu.DropDownItems.IndexOf(TSMenuItem);
                            TSMenuItem.Checked = (cur_index == index) ? true : false;
                        }
                        // A fresh detector replaces the old one whenever UserPowerStatus is false and
                        // the idle time is not never (-1).
                        if (!Systray.UserPowerStatus && GlobalVariable.DefaultIdletime != -1)
                        {
                            GlobalFunction.Logger.Info("[Systray][Init] Startup -> IdleDectionBegin.");
                            // The old detector is stopped before its reference is overwritten,
                            // since after the assignment it can no longer be reached.
                            GlobalVariable.IdleDetector.IdleDectionStop();
                            GlobalVariable.IdleDetector = new IdleDetection();
                            GlobalVariable.IdleDetector.IdleDectionBegin();
                        }
                    }));
                    break;
                case WVMSG_TYPE.SETIDLETIME:
                    // No dispatcher call here, because idle_behavior queues its own work.
                    SetIdleTime(buffer[2]);
                    break;
                case WVMSG_TYPE.RESCAN:
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        GlobalFunction.InitWallpaperItems();
                    }));
                    break;
                case WVMSG_TYPE.COMMANDARGS:
                    // Field 2 carries a CommandToHtml object as JSON, the same shape
                    // SendCommandToHtml sends outward. Its Command string is parsed
                    // case-insensitively, and only OpenEditor has an effect.
                    CommandToHtml Commandargs = JsonConvert.DeserializeObject<CommandToHtml>(buffer[2]);
                    CommandFromHTML command = (CommandFromHTML)Enum.Parse(typeof(CommandFromHTML), Commandargs.Command, true);

                    if (command == CommandFromHTML.OpenEditor)
                    {
                        // The path starts at the root of the system drive, for example C:\
                        // followed by Program Files; if the file is absent, Process.Start throws
                        // and ReadCallback treats it as a failed message.
                        Process.Start(Path.GetPathRoot(Environment.SystemDirectory) + "Program Files\\BRIVERIA\\Aura Wallpaper Creator\\aura-wallpaper-editor.exe");
                    }
                    break;
                // These types are accepted and ignored, so they parse without throwing and change
                // nothing.
                case WVMSG_TYPE.SWBTN:
                case WVMSG_TYPE.ADDWALLPAPER:
                case WVMSG_TYPE.SETEFFECT:
                case WVMSG_TYPE.SETSHOWNEW:
                    break;
            }
        }

        public static void WV_SingleModeApply(string WallpaperName, string Effect, string scalerstr)
        {
        }

        public static void SetIdleTime(string minutes)
        {
            idle_behavior(minutes);
        }

        /// <summary>
        /// Stores the idle time in milliseconds in DefaultIdletime on the UI thread, keeping "-1"
        /// as the never value. Example: "5" gives 5 * 60 * 1000 = 300000 and "0.5" gives 30000. The
        /// detector is stopped first. A string that fails to convert is swallowed by the empty
        /// catch, which leaves DefaultIdletime unchanged. The SETMODE handler checks this value
        /// before it starts a new detector.
        /// </summary>
        public static void idle_behavior(string minutes)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                try
                {
                    GlobalVariable.IdleDetector.IdleDectionStop();
                    if (minutes.Equals("-1"))
                    {
                        GlobalVariable.DefaultIdletime = -1;
                    }
                    else
                    {
                        GlobalVariable.DefaultIdletime = Convert.ToDouble(minutes) * 60 * 1000;
                    }
                }
                catch (Exception)
                {

                }
            }));
        }
    }

    /// <summary>
    /// All state is static, so the process holds one listening socket and one current page
    /// connection.
    /// </summary>
    public class WebViewSocketListener
    {
        /// <summary>
        /// Replaced on every pass of the outer retry loop.
        /// </summary>
        static public Socket listener;
        /// <summary>
        /// Reset before each BeginAccept and set by AcceptCallback; this keeps one pending accept
        /// at a time.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// False while SyncWebView runs, and true only after every sync step has finished.
        /// </summary>
        public static bool IsSyncDone = false;
        /// <summary>
        /// Set on each accept, so a newer connection replaces an older one. Nothing here resets it
        /// to null, so SendCommandToHtml also checks Connected.
        /// </summary>
        public static Socket HTMLConn;

        /// <summary>
        /// Never returns: each failure closes the socket, frees the port and binds again, so the
        /// caller's thread is blocked for good.
        /// </summary>
        public static void StartListening(object sender)
        {
            while (true)
            {
                try
                {
                    // Binding to loopback means only local processes can connect.
                    IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
                    IPEndPoint iPEndPoint = new IPEndPoint(ipAddress, 2000);
                    listener = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    listener.Bind(iPEndPoint);
                    // Up to 100 connections may wait in the queue before they are accepted.
                    listener.Listen(100);

                    while (true)
                    {
                        allDone.Reset();
                        GlobalFunction.Logger.Info("[WebView Socket] Waiting for a connection...");
                        // BeginAccept returns at once, and WaitOne holds the loop until
                        // AcceptCallback signals; only then is the next accept posted.
                        listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                        allDone.WaitOne();
                    }
                }
                catch (Exception e)
                {
                    // A bind failure, such as the port already being held by another process, also
                    // lands here.
                    GlobalFunction.Logger.Info("[WebView Socket] WebView Socket Exception: {0}. !!", e.ToString());
                    // Closes the failed listener and frees the port from whichever process holds
                    // it; the loop then retries from scratch.
                    listener?.Close();
                    KillProcessByPort.KillProcess(2000);
                }
            }
        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Signalled first, so the listening loop posts its next accept even if the steps
                // below throw.
                allDone.Set();

                GlobalFunction.Logger.Info("[WebView Socket] UWP connection successful ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
                Socket socket = (Socket)ar.AsyncState;
                Socket webViewSocket = socket.EndAccept(ar);
                // From here on all outgoing messages go to this socket.
                HTMLConn = webViewSocket;

                // The sync runs on this callback thread before the first receive is posted.
                // Anything the page sends meanwhile waits in the socket buffer, and if a sync step
                // throws, no receive is posted at all.
                SyncWebView();

                StateObject state = new StateObject();
                state.workSocket = webViewSocket;
                // Requests up to 2048 bytes into the state's buffer, which must be at least that
                // long.
                webViewSocket.BeginReceive(state.buffer, 0, 2048, 0, new AsyncCallback(ReadCallback), state);
            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Each completed receive is handled as one whole message, with no framing. A message over
        /// 2048 bytes, or one split by TCP, is handled in pieces, and two messages that arrive
        /// together are parsed as one.
        /// </summary>
        public static void ReadCallback(IAsyncResult ar)
        {
            string MSG = string.Empty;

            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            try
            {
                int bytesRead = handler.EndReceive(ar);

                // Zero bytes means the peer closed the connection; the socket is closed too.
                if (bytesRead > 0)
                {
                    // ASCII turns every byte above 127, such as part of a non-English wallpaper
                    // name, into '?'.
                    MSG = Encoding.ASCII.GetString(state.buffer, 0, bytesRead);
                    GlobalFunction.Logger.Info("[WebView Socket] Read {0} bytes from socket. \n Data : {1}", MSG.Length, MSG);

                    // The message is handled before the <EOF> check, so the final chunk is acted
                    // on too.
                    WebviewRequest.BehaviorIdentify(MSG.Split('|'));

                    // A chunk containing <EOF> is echoed back and no further receive is posted.
                    // Reading stops, but HTMLConn still accepts outgoing messages.
                    if (MSG.IndexOf("<EOF>") > -1)
                    {
                        Send(handler, MSG);
                    }
                    else
                    {
                        // Any other chunk posts the next receive, which keeps the read chain
                        // going.
                        handler.BeginReceive(state.buffer, 0, 2048, 0, new AsyncCallback(ReadCallback), state);
                    }
                }
                else
                {
                    handler.Close();
                }
            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error("[WebView Socket] Ex:{0}", e.ToString());
                GlobalFunction.Logger.Error("[WebView Socket] UWP Close the connection.");
                // A failed receive ends the connection. A message that fails to be handled only
                // ends reading: the page still gets the engine's messages through HTMLConn.
                if (e is SocketException)
                {
                    handler.Close();
                }
            }
        }

        /// <summary>
        /// Checks only for null, not Connected; a failed send is logged by Send or SendCallback,
        /// even though this line still logs it as sent.
        /// </summary>
        public static void WVSendMessage(string msg)
        {
            if (HTMLConn != null)
            {
                Send(HTMLConn, msg);
                GlobalFunction.Logger.Info("[WebView Socket] Send msg to ACUWP:" + msg);
            }
            else
            {
                GlobalFunction.Logger.Info("[WebView Socket] Fail to Send msg to ACUWP !!!");
            }
        }

        /// <summary>
        /// Encodes as ASCII and starts an asynchronous send, returning before the bytes go out.
        /// Errors thrown at once, such as on a disposed socket, are logged here, and later ones in
        /// SendCallback.
        /// </summary>
        private static void Send(Socket handler, String data)
        {
            try
            {
                byte[] byteData = Encoding.ASCII.GetBytes(data);

                handler.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), handler);
            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error("[WebView Socket][Send] " + e.ToString());
            }
        }

        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;
                // EndSend reports how many bytes went out, or throws if the send failed.
                int bytesSent = handler.EndSend(ar);
                GlobalFunction.Logger.Info("[WebView Socket] Sent {0} bytes to client.", bytesSent);
            }
            catch (Exception e)
            {
                GlobalFunction.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Brings the page up to date after every new connection: it sends the version, rewrites
        /// the settings, wallpaper, screen and carousel files, each with its own sync message, and
        /// ends with the editor update trigger.
        /// </summary>
        private static void SyncWebView()
        {
            IsSyncDone = false;
            GlobalFunction.Logger.Info("[WebView Socket] Start SyncWebView !!!!");
            string ACPFN = GlobalFunction.GetCurrentACPFN();
            // Path.Combine gets one string that is already joined, so the folder is
            // LocalApplicationData\Packages\<ACPFN>\LocalState\AuraWallpaperData, built by
            // concatenation.
            GlobalFunction.Mkdir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\" + ACPFN + @"\LocalState\AuraWallpaperData"));

            // The steps run in a fixed order. If one throws, the rest are skipped, IsSyncDone
            // stays false, and the exception goes to AcceptCallback's catch.
            UpdateACVersion();
            UpdateSettings();            
            UpdateWallpapers();
            UpdateScreens();
            UpdateCarouselWallpapers();
            TriggerAWCUpdate();
            GlobalFunction.Logger.Info("[WebView Socket] End SyncWebView !!!!");
            IsSyncDone = true;
        }

        /// <summary>
        /// Builds the mode, service status and idle index into one object, writes it to
        /// AuraWallpaperSettings.json, and only then sends UPDATESETTINGS so the page reads the new
        /// file.
        /// </summary>
        public static void UpdateSettings()
        {
            GlobalFunction.Logger.Info("[WebView Socket] UpdateSettings.");
            AuraWallpaperSettings settingsTemp = new AuraWallpaperSettings
            {
                LastMode = (int)GlobalVariable.CurrentDisplayMode,
                Status = Program.ServiceStatus,
                IdleTime = GlobalFunction.IdleTimeToWVindex(GlobalVariable.DefaultIdletime),
            };
            // 1 when IsExistCrucialService is true, otherwise 0.
            settingsTemp.ErrorHandle = GlobalVariable.IsExistCrucialService ? 1 : 0;

            string PATH = GlobalFunction.CreateACProfilePath("AuraWallpaperSettings.json");
            string settingsjson = JsonConvert.SerializeObject(settingsTemp);
            File.WriteAllText(PATH, settingsjson);

            GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATESETTINGS, true);
        }



        /// <summary>
        /// Rebuilds the page's wallpaper list from the library, with one entry per item and
        /// isSelected set for the title of the current single-mode wallpaper. It adds placeholders
        /// for two built-in titles the library lacks, writes AuraWallpaperProfile.json and copies
        /// previews; the UPDATEWALLPAPERS message is sent only when NotifyAC is true.
        /// </summary>
        public static void UpdateWallpapers(bool NotifyAC = true)
        {
            GlobalFunction.Logger.Info("[WebView Socket] UpdateWallpapers, notify AC :{0}", NotifyAC);

            // Which built-in set is present is judged only by the first item's title, so the
            // library must hold at least one item.
            bool HasShipingWP1 = Program.WallpaperVM.WallpaperItems[0].Title == "Underground Hideout";
            bool HasShipingWP2 = Program.WallpaperVM.WallpaperItems[0].Title == "TUF GAMING";

            List<Wallpaper> wallpapers = new List<Wallpaper>();
            foreach (WallpaperModel wp in Program.WallpaperVM.WallpaperItems)
            {
                wallpapers.Add(new Wallpaper
                {
                    WallpaperName = wp.Title,
                    isExist = 1,//1 is Exist
                    Effect = (string)GlobalFunction.Effect_conversion(wp.Effect, ConvertOptions.EnumToEn),
                    isShowNew = wp.IsShowNew,
                    isSelected = wp.Title == SingleMode.CurrentWallpaper.Title ? true : false,
                    Scaler = GlobalFunction.StrScaler_WPF2En(wp.Scaler),
                    isUserCreated = wp.IsUserCreated,
                    isDefault = wp.IsDefault,
                });

                // Thumbnails are copied for every item except the built-in titles of the detected
                // set; when neither set is detected, none are copied.
                if (HasShipingWP1)
                {
                    if (wp.Title != "Underground Hideout" && wp.Title != "Gameskeleton" && wp.Title != "ROG City Lights" && wp.Title != "Zephyrus S 15")
                    {
                        //Thumbnail Copy
                        FileOperations.CopyThumbnail(wp.AWPInfoFolderPath+"\\"+wp.Title);
                    }
                }
                else if (HasShipingWP2)
                {
                    if (wp.Title != "TUF GAMING" && wp.Title != "Gameskeleton" && wp.Title != "Zephyrus S 15")
                    {
                        //Thumbnail Copy
                        FileOperations.CopyThumbnail(wp.AWPInfoFolderPath + "\\" + wp.Title);
                    }
                }
            }

            // Example: if the first title is Underground Hideout, StartIndex is 2, so a missing
            // Gameskeleton goes to position 2 and a missing Zephyrus S 15 to 3. Otherwise they go
            // to 1 and 2. If Gameskeleton exists, Zephyrus still uses StartIndex+1. Placeholders
            // carry isExist 0.
            int StartIndex = HasShipingWP1 ? 2 : 1;
            if (!Program.WallpaperVM.WallpaperItems.Any(LibraryItem => LibraryItem.Title.Equals("Gameskeleton")))
                wallpapers.Insert(StartIndex, new Wallpaper { WallpaperName = "Gameskeleton", isExist = 0, Scaler = "Fill", Effect = (string)GlobalFunction.Effect_conversion(AuraWallpaper.Properties.Resources.Rainbow, ConvertOptions.i18nToEn), isShowNew = false, isUserCreated = false });
            if (!Program.WallpaperVM.WallpaperItems.Any(LibraryItem => LibraryItem.Title.Equals("Zephyrus S 15")))
                wallpapers.Insert(StartIndex+1, new Wallpaper { WallpaperName = "Zephyrus S 15", isExist = 0, Scaler = "Fill", Effect = (string)GlobalFunction.Effect_conversion(AuraWallpaper.Properties.Resources.Rainbow, ConvertOptions.i18nToEn), isShowNew = false, isUserCreated = false });
            
            string CurrentACDataFilePath = GlobalFunction.CreateACProfilePath("AuraWallpaperProfile.json");
            string wallpaperjson = JsonConvert.SerializeObject(wallpapers);
            File.WriteAllText(CurrentACDataFilePath, wallpaperjson);
            // Previews are copied after the file is written and before the page is notified.
            GlobalFunction.CopyPreviewToHtml();

            if (NotifyAC) 
                GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATEWALLPAPERS, true);
        }

        /// <summary>
        /// Writes one entry per connected screen, with its layout rectangle, canvas size, effect,
        /// scaler, assigned wallpaper and current carousel wallpaper, to
        /// AuraWallpaperScreenLayout.json, and sends UPDATESCREEN when NotifyAC is true.
        /// </summary>
        public static void UpdateScreens(bool NotifyAC = true)
        {
            GlobalFunction.Logger.Info("[WebView Socket] UpdateScreens. notify AC :{0}", NotifyAC);
            // Item1 and Item2 are used as total width and height, and Item3 as one rectangle per
            // screen in CurrentScreens order.
            var layout = GlobalFunction.DrawScreenLayout(GlobalVariable.CurrentScreens);
            List<ScreenTemp> screens = new List<ScreenTemp>();
            // With an empty playlist there is no carousel preview, and every screen falls back below.
            List<CarPreviewInfo> CurrentCarWP = CarouselMode.PlayList.Count > 0 ? CarouselMode.StartCarousel_And_RefreshPreviewInfos_OR_TriggerApply(false) : new List<CarPreviewInfo>();

            for (int i = 0 ; i<GlobalVariable.CurrentScreens.Count; i++)
            {
                // Screen i shows the i-th carousel preview's wallpaper. Example: 2 previews and 3
                // screens give the third screen Underground Hideout.
                var WPName = CurrentCarWP.ElementAtOrDefault(i) != null ? CurrentCarWP[i].WallpaperName : "Underground Hideout";
                // Convert.ToInt32 rounds the layout doubles to the nearest integer, with halves
                // going to even: 960.5 becomes 960 and 961.5 becomes 962.
                screens.Add(new ScreenTemp
                {
                    id = GlobalVariable.CurrentScreens[i].DeviceNumber,
                    Checked = GlobalVariable.CurrentScreens[i].Apply,
                    Scaler = GlobalFunction.StrScaler_WPF2En(GlobalVariable.CurrentScreens[i].Scaler),
                    x = Convert.ToInt32(layout.Item3[i].X),
                    y = Convert.ToInt32(layout.Item3[i].Y),
                    w = Convert.ToInt32(layout.Item3[i].Width),
                    h = Convert.ToInt32(layout.Item3[i].Height),
                    total_w = Convert.ToInt32(layout.Item1),
                    total_h = Convert.ToInt32(layout.Item2),
                    effect = (string)GlobalFunction.Effect_conversion(GlobalVariable.CurrentScreens[i].Effect, ConvertOptions.EnumToEn),
                    WallpaperName = GlobalVariable.CurrentScreens[i].WallpaperItem.Title,
                    CurrentCarWP = WPName
                });
            }
            string PATH = GlobalFunction.CreateACProfilePath("AuraWallpaperScreenLayout.json");
            string screenjson = JsonConvert.SerializeObject(screens);
            System.IO.File.WriteAllText(PATH, screenjson);

            if (NotifyAC)
                GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATESCREEN, true);
        }

        /// <summary>
        /// Writes no file: the version goes as a SetACSVersion command, and only if the page is
        /// connected. NotifyAC is only logged.
        /// </summary>
        public static void UpdateACVersion(bool NotifyAC = true)
        {
            GlobalFunction.Logger.Info("[WebView Socket] UpdateACVersion, notify AC :{0}", NotifyAC);
            SendCommandToHtml(new CommandToHtml { Command = "SetACSVersion", Args = ACSSocketClient.GetInstance().ACSVersion });
        }

        /// <summary>
        /// Sends TriggerAWCUpdate only while IsNeedUpdateAWCNow is set.
        /// </summary>
        public static void TriggerAWCUpdate()
        {
            if (!GlobalVariable.IsNeedUpdateAWCNow)
            {
                GlobalFunction.Logger.Info("[WebView Socket] No need to TriggerAWCUpdate. ");
                return;
            }

            GlobalFunction.Logger.Info("[WebView Socket] TriggerAWCUpdate");
            SendCommandToHtml(new CommandToHtml { Command = "TriggerAWCUpdate", Args = true});

            // Cleared even when SendCommandToHtml found no open connection, so each setting of the
            // flag triggers at most once.
            GlobalVariable.IsNeedUpdateAWCNow = false;
        }

        /// <summary>
        /// Writes the carousel setting and pool to AuraWallpaperCarousel.json as one JSON array put
        /// together by hand below, then sends UPDATECAROUSEL when NotifyAC is true.
        /// </summary>
        public static void UpdateCarouselWallpapers(bool NotifyAC = true)
        {
            GlobalFunction.Logger.Info("[WebView Socket] UpdateCarouselWallpapers, notify AC :{0}", NotifyAC);

            string PATH = GlobalFunction.CreateACProfilePath("AuraWallpaperCarousel.json");
            string PoolSV = JsonConvert.SerializeObject(CarouselMode.CarouselPool);
            string SettingSV = JsonConvert.SerializeObject(CarouselMode.CarSetting);
            // Merges setting and pool into one array. Example: pool "[a,b]" becomes " a,b]",
            // giving "[setting, a,b]"; an empty pool gives "[setting]". Only the pool's opening
            // '[' is replaced, so a '[' inside a wallpaper name stays.
            PoolSV = " " + PoolSV.Substring(1);
            string wallpaperjson = CarouselMode.CarouselPool.Count == 0 ? "[" + SettingSV + "]" : "[" + SettingSV + "," + PoolSV;
            File.WriteAllText(PATH, wallpaperjson);

            if (NotifyAC)
                GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATECAROUSEL, true);
        }

        /// <summary>
        /// Writes no file: it sends the mode as its integer value.
        /// </summary>
        public static void UpdateMode(DisplayMode mode)
        {
            GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.UPDATEMODE, (int)mode);
        }

        /// <summary>
        /// Wraps the command as JSON in a COMMANDARGS message, the same form BehaviorIdentify
        /// parses on the way in. It is dropped without a log when there is no open connection.
        /// </summary>
        public static void SendCommandToHtml(CommandToHtml Commandargs)
        {
            if (HTMLConn != null && HTMLConn.Connected == true)
            {
                GlobalFunction.Logger.Info("[WebView Socket] SendCommnadToAC, Command :{0}", Commandargs.Command);
                GlobalFunction.SendWebViewSyncMsg(WVMSG_TYPE.COMMANDARGS, JsonConvert.SerializeObject(Commandargs));
            }
        }
    }
}
