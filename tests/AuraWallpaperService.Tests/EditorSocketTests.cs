/*
 * Drives the editor protocol end to end over a real TCP socket. One WallpaperService is started
 * through its non-public OnStart against a temporary ini file, and every test then rewrites that
 * file, connects, sends framed messages and checks the framed replies, the ini values afterwards,
 * or EditorSocketListener's static fields. Frames are four header bytes, a four-byte BitConverter
 * length and a UTF-16 body. Because the service, listener and ini path are static and shared, each
 * test first replaces the whole file, and Connect waits until the listener's current socket is its
 * own. The engine-on test hosts a fake IAuraWallpaper under EnginePipe.Name, so the service's call
 * arrives through the named pipe.
 */
using AuraWallpaper;
using AWSUninstall;
using CommonInterface;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace AuraWallpaperService.Tests
{
    /// <summary>
    /// The editor's jobs over a real socket to 127.0.0.1:11001, through the listener as
    /// WallpaperService.OnStart starts it, with the service's IniManager on a file each test writes.
    /// </summary>
    public class EditorSocketTests
    {
        /// <summary>
        /// Static initializers run in textual order, so IniPath must stay above Service, whose
        /// StartService writes to it.
        /// </summary>
        static readonly string IniPath = Path.Combine(Path.GetTempPath(), "aws-tests-" + Guid.NewGuid().ToString("N"), "WPinfo.ini");
        static readonly string Version = typeof(WallpaperService).Assembly.GetName().Version.ToString();
        /// <summary>
        /// Built on the class's first use; every test shares this one service and its listener.
        /// </summary>
        static readonly WallpaperService Service = StartService();

        static WallpaperService StartService()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
            Ini("[Settings]", "AWPSStatus=off");
            // IniManager is static, so it must be set before OnStart runs.
            WallpaperService.IniManager = new IniManager(IniPath);
            var service = new WallpaperService();
            // OnStart's string[] is wrapped in an object[] on purpose: passed bare, it would be
            // taken as the whole argument array with zero items, and the call would fail on the
            // parameter count.
            Invoke(service, "OnStart", new object[] { new string[0] });
            return service;
        }

        static void Invoke(WallpaperService service, string method, params object[] args)
        {
            // Only non-public instance methods are searched, so a public or misspelled name gives
            // null and a NullReferenceException.
            typeof(WallpaperService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        static void Ini(params string[] lines)
        {
            // Overwrites the whole file, so no key from an earlier test survives.
            File.WriteAllLines(IniPath, lines);
        }

        static string IniValue(string section, string key)
        {
            // A null default lets a test assert that a key was never written.
            return WallpaperService.IniManager.ReadIniFile(section, key, null);
        }

        static Socket Connect()
        {
            Socket socket = null;
            // The listener binds on its own thread, so the first connect may have to wait for it.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { socket = new TcpClient("127.0.0.1", 11001).Client; return true; }
                catch (SocketException) { return false; }
            }, 5000));
            // Without it, a reply that never comes would block the test forever; with it, Receive
            // throws after 5 s.
            socket.ReceiveTimeout = 5000;
            // Replies go to the latest accepted socket: wait until that is this one (the one before
            // is closed once its editor has gone).
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // ObjectDisposedException covers the listener closing its old socket while this
                // check reads it.
                try { return socket.LocalEndPoint.Equals(EditorSocketListener.EditorSocket?.RemoteEndPoint); }
                catch (ObjectDisposedException) { return false; }
            }, 5000));
            return socket;
        }

        static byte[] Message(byte type, string body)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(body);
            byte[] header = { 0xAC, 0x01, 0xB1, type };
            // Example: Message(0x01, "") is the 4 header bytes plus a length of 0, 8 bytes in all;
            // a body of "ab" gives a length of 4 and 12 bytes.
            return header.Concat(BitConverter.GetBytes(bytes.Length)).Concat(bytes).ToArray();
        }

        static void Send(Socket socket, byte type, string body)
        {
            socket.Send(Message(type, body));
            // Time for the listener to handle it before the test looks at what it did.
            Thread.Sleep(300);
        }

        static byte[] Receive(Socket socket, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
                Assert.True((n = socket.Receive(buffer, got, count - got, SocketFlags.None)) > 0);
            return buffer;
        }

        static string Read(Socket socket)
        {
            byte[] header = Receive(socket, 8);
            // Replies must start with these three bytes; the fourth is the reply type.
            Assert.Equal(new byte[] { 0xAC, 0x01, 0xB0 }, header.Take(3));
            // Returns "type:body", e.g. "3:Carousel|3".
            return header[3] + ":" + Encoding.Unicode.GetString(Receive(socket, BitConverter.ToInt32(header, 4)));
        }

        static string[] VersionReply(Socket socket)
        {
            Send(socket, 0x01, "");
            // A version request yields four replies, read in order.
            return Enumerable.Range(0, 4).Select(_ => Read(socket)).ToArray();
        }

        [Theory]
        [InlineData("Carousel", "Carousel|3", "[Settings]", "AWPSStatus=on", "True")]
        [InlineData("MultiScreen", "MultiScreen", "[Last Selected Wallpaper]", "Status=on", "True")]
        [InlineData("Single", "Single", "[Settings]", "AWPSStatus=off", "False")]
        public void VersionRequest_AnsweredWithVersionUserModeAndStatus(string mode, string modeReply, string section, string status, string statusReply)
        {
            // The section and status arguments follow the Settings keys, so the MultiScreen row
            // moves Status=on under its own section, while DisplayMode=Carousel with a count of 3
            // yields "Carousel|3".
            Ini("[Settings]", "ASUSID=abcdefgh", "DisplayMode=" + mode, "CarouselPlayListCount=3", section, status);
            using (var editor = Connect())
                Assert.Equal(new[] { "1:" + Version, "2:abcdefgh", "3:" + modeReply, "8:" + statusReply }, VersionReply(editor));
        }

        [Theory]
        [InlineData("Single", "{'WallpaperName':'Neon','ScreenList':[],'ApplyOrNot':true}", "Settings|SingleModeLastWallpaper|Neon")]
        [InlineData("MultiScreen", "{'WallpaperName':'Neon','ScreenList':[{'DeviceName':'D1','IsApply':true},{'DeviceName':'D2','IsApply':false}],'ApplyOrNot':true}",
            "D1|Apply|True", "D1|WallpaperName|Neon", "D2|Apply|False", "D2|WallpaperName|Neon")]
        [InlineData("Carousel", "{'WallpaperName':'Neon','ScreenList':[{'DeviceName':'D1','IsApply':true}],'ApplyOrNot':true}",
            "Settings|CarIndex|2", "D1|CarIndex|2", "Neon|CarIsSelected|true")]
        // An editor that leaves ApplyOrNot out means apply.
        [InlineData("Single", "{'WallpaperName':'Neon'}", "Settings|SingleModeLastWallpaper|Neon")]
        public void SaveApply_EngineOff_WritesModeKeysAndAnswersTrue(string mode, string json, params string[] keys)
        {
            Ini("[Settings]", "AWPSStatus=off", "DisplayMode=" + mode, "CarouselPlayListCount=3");
            using (var editor = Connect())
            {
                Send(editor, 0x04, json);
                Assert.Equal("8:true", Read(editor));
            }
            Assert.Equal("true", IniValue("Settings", "EditorSaveApplyFlag"));
            // Each expected key is "Section|Key|Value", e.g. "D1|CarIndex|2".
            foreach (string[] key in keys.Select(k => k.Split('|')))
                Assert.Equal(key[2], IniValue(key[0], key[1]));
        }

        class Engine : IAuraWallpaper
        {
            /// <summary>
            /// The call arrives on a thread-pool thread, so the test waits on this collection
            /// instead of reading a plain field.
            /// </summary>
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            public void SaveApply(string JsonText) { Calls.Add(JsonText); }
        }

        [Fact]
        public void SaveApply_EngineOn_ReachesEngineApiThroughThePipe()
        {
            Ini("[Settings]", "AWPSStatus=on", "DisplayMode=Single");
            var engine = new Engine();
            var server = new EasyPipes.Server(EnginePipe.Name);
            server.RegisterService<IAuraWallpaper>(engine);
            server.Start();
            // Double quotes and a "{1}" in the name check that the JSON reaches the engine
            // unchanged.
            const string json = "{\"WallpaperName\":\"Neon {1}\",\"ScreenList\":[],\"ApplyOrNot\":true}";
            using (var editor = Connect())
                Send(editor, 0x04, json);
            Assert.True(engine.Calls.TryTake(out string received, 5000));
            Assert.Equal(json, received);
            // With the engine on, the save flag is left unwritten.
            Assert.Null(IniValue("Settings", "EditorSaveApplyFlag"));
        }

        [Fact]
        public void SaveWithoutApply_EngineOff_WritesAndSendsNothing()
        {
            Ini("[Settings]", "ASUSID=abcdefgh", "AWPSStatus=off", "DisplayMode=Single");
            // Snapshot used to show that the file stays byte-for-byte the same.
            string before = File.ReadAllText(IniPath);
            using (var editor = Connect())
            {
                Send(editor, 0x04, "{'WallpaperName':'Neon','ScreenList':[],'ApplyOrNot':false}");
                // The first reply being the version shows the save queued nothing ahead of it.
                Assert.Equal("1:" + Version, VersionReply(editor)[0]);
            }
            Assert.Equal(before, File.ReadAllText(IniPath));
        }

        [Fact]
        public void WallpaperPath_IsStored()
        {
            const string path = @"C:\ProgramData\BRIVERIA\Aura Wallpaper Creator\Wallpaper\Neon";
            using (var editor = Connect())
                Send(editor, 0x05, path);
            Assert.Equal(path, EditorSocketListener.EditorPath);
        }

        [Fact]
        public void Messages_SplitJoinedOrLongerThanOneRead_AreEachHandled()
        {
            // 1500 characters are 3000 bytes, more than one 2048-byte read takes.
            string path = @"C:\Wallpaper\" + new string('P', 1500);
            byte[] message = Message(0x05, path);
            Ini("[Settings]", "ASUSID=abcdefgh");
            using (var editor = Connect())
            {
                // 20 bytes are the 8-byte header plus 12 bytes of body; the rest of the path
                // arrives joined to a whole version request.
                editor.Send(message.Take(20).ToArray());
                Thread.Sleep(300);
                editor.Send(message.Skip(20).Concat(Message(0x01, "")).ToArray());
                // Only the first of the four version replies is read.
                Assert.Equal("1:" + Version, Read(editor));
            }
            Assert.Equal(path, EditorSocketListener.EditorPath);
        }

        [Fact]
        public void CustomCommand_SendsCurrentModeToEditor()
        {
            Ini("[Settings]", "DisplayMode=Carousel", "CarouselPlayListCount=3");
            using (var editor = Connect())
            {
                // Sent as the service control code, not by the editor.
                Invoke(Service, "OnCustomCommand", (int)Session0.SendCurrentModeToEditor);
                Assert.Equal("3:Carousel|3", Read(editor));
            }
        }

        [Fact]
        public void UnknownMessage_GetsNoReplyAndKeepsTheConnection()
        {
            Ini("[Settings]", "ASUSID=abcdefgh");
            using (var editor = Connect())
            {
                Send(editor, 0x2A, "ignored");
                Assert.Equal("1:" + Version, VersionReply(editor)[0]);
            }
            // The unknown type's body must not be taken as a wallpaper path.
            Assert.NotEqual("ignored", EditorSocketListener.EditorPath);
        }
    }
}
