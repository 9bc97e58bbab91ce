#pragma warning disable CA1416
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Windows.Media;

namespace AuraWallpaper
{
    /// <summary>
    /// Contains information about a socket client while the Asynchronous
    /// Socket Server is running.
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
    }

    public class SocketListener
    {
        // Thread signal.
        public static ManualResetEvent allDone = new ManualResetEvent(false);

        public SocketListener()
        {
        }

        public static void StartListening(object sender)
        {
            // Establish the local endpoint for the socket.
            // Dns.GetHostName returns the name of the
            // host running the application.
            IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
            IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, 11000);


            // Create a TCP/IP socket.
            Socket listener = new Socket(ipAddress.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);

            // Bind the socket to the local endpoint and listen for incoming connections.
            try
            {
                listener.Bind(localEndPoint);
                listener.Listen(100);

                while (true)
                {
                    // Set the event to nonsignaled state.
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    GlobalFunction.Logger.Info("[HAL Socket Listener] Aura Sync Waiting for a connection...");
                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    // Wait until a connection is made before continuing.
                    allDone.WaitOne();
                }
            }
            catch(Exception ex)
            {
                GlobalFunction.Logger.Error("[HAL Socket Listener] Aura Sync listener stopped: " + ex.ToString());
                listener.Close();
            }
        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.
            allDone.Set();

            GlobalFunction.Logger.Info("[HAL Socket Listener] Aura Sync Connection Success.");

            // Get the socket that handles the client request.
            Socket listener = (Socket)ar.AsyncState;
            Socket handler = listener.EndAccept(ar);

            // The receive loop blocks for the connection's life, so it gets its own thread
            // rather than the pool thread that runs this callback.
            new Thread(WaitForData) { IsBackground = true }.Start(handler);
        }

        public static void WaitForData(object obj)
        {
            StateObject state = new StateObject();
            
            Socket socket = (Socket)obj;
            state.workSocket = socket;
            socket.NoDelay = true; //Set Socket Send Polity for enormous data
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            string dev_name = "";
            try
            {
                while (true)
                {
                    // init to check syncing time
                    Stopwatch TimeRecord = Stopwatch.StartNew();

                    // A frame may come in several reads or share a read with the next one, so
                    // each part is read whole: header and name length, name and LED number, LEDs.
                    // A part that fails its check leaves the rest of the frame unread, and the
                    // stream cannot be followed past it: the connection ends.
                    int index = 0;
                    if (!ReceiveAll(socket, state.buffer, index, 12))
                    {
                        break;
                    }

                    try
                    {
                        UInt32 dev_name_len;
                        UInt32 led_num;

                        byte[] header = new byte[8];
                        Buffer.BlockCopy(state.buffer, 0, header, 0, 8);
                        index += 8;
                        if (Encoding.ASCII.GetString(header) != ("AURASYNC"))
                        {
                            Console.WriteLine("Wrong HEADER :" + Encoding.ASCII.GetString(header));
                            break;
                        }

                        dev_name_len = BitConverter.ToUInt32(state.buffer, index);
                        index += 4;
                        if (dev_name_len == 0)
                        {
                            Console.WriteLine("Dev name length = 0!");
                            break;
                        }
                        if (dev_name_len > (uint)(StateObject.BufferSize - index - 4))
                        {
                            Console.WriteLine("Dev name length too large: " + dev_name_len);
                            break;
                        }
                        if (!ReceiveAll(socket, state.buffer, index, (int)dev_name_len + 4))
                        {
                            break;
                        }

                        byte[] dev_name_data = new byte[dev_name_len];

                        Buffer.BlockCopy(state.buffer, index, dev_name_data, 0, (int)dev_name_len);
                        index += (int)dev_name_len;
                        dev_name = Encoding.UTF8.GetString(dev_name_data);

                        led_num = BitConverter.ToUInt32(state.buffer, index);
                        index += 4;
                        if (led_num > (uint)((StateObject.BufferSize - index) / 6))
                        {
                            Console.WriteLine("LED number too large: " + led_num);
                            break;
                        }
                        if (!ReceiveAll(socket, state.buffer, index, (int)led_num * 6))
                        {
                            break;
                        }

                        // The frame is read whole either way; its colours are taken only while synced.
                        if (GlobalVariable.SyncStatus == AuraSyncStatus.SYNC)
                        {
                            for (int i = 0; i < led_num; i++)
                            {
                                UInt16 led_index = BitConverter.ToUInt16(state.buffer, index);
                                index += 2;

                                if (led_index >= GlobalVariable.DevDict[dev_name].ledProperties.Length)
                                {
                                    index += 4;
                                    continue;
                                }

                                GlobalVariable.DevDict[dev_name].ledProperties[led_index].AuraColor = Color.FromArgb(
                                        state.buffer[index + 3],
                                        state.buffer[index],
                                        state.buffer[index + 1],
                                        state.buffer[index + 2]
                                );
                                index += 4;

                            }
                        }
                        TimeRecord.Stop();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Frame dropped: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Recv exceptiom: " + ex.ToString());
            }
            socket.Close();

        }

        // Fills count bytes of buffer from offset; false when the peer closes first.
        static bool ReceiveAll(Socket socket, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int recv_size = socket.Receive(buffer, offset, count, SocketFlags.None);
                if (recv_size <= 0)
                {
                    return false;
                }
                offset += recv_size;
                count -= recv_size;
            }
            return true;
        }

    } //public class SocketListener
} //namespace AuraWallpaper
