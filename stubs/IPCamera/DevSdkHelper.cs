// Stand-in for the IP-camera SDK (DevSdkHelper and the structs the wrapper lacks), compiled with ValreDex; not the vendor's library.
// It speaks to the stand-in camera (camera_device.py) at the given address over TCP, one JSON object per line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IPCamera_DevSdkByCS
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NET_SDK_DEVICEINFO
    {
        /// <summary>
        /// Login only fills this with 64 zero bytes, so no device details reach the caller, unlike
        /// the vendor SDK, whose login reports on the device it reached.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] reserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NET_SDK_CLIENTINFO
    {
        public int lChannel;
        public int streamType;
        public IntPtr hPlayWnd;
        public int bNoDecode;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NET_DVR_SUBSCRIBE_REPLY
    {
        public int result;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NET_SDK_IVE_VEHICE_HEAD_INFO
    {
        public uint item_cnt;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NET_SDK_IVE_VEHICE_ITEM_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] plate;
        public uint jpeg_len;
        public uint jpeg_vir_len;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct DECODE_FRAME_INFO
    {
        public int width;
        public int height;
    }

    public delegate void LIVE_DATA_CALLBACK(int lLiveHandle, IntPtr pBuffer, uint dwBufSize, IntPtr pUser);

    /// <summary>Login, live view, snapshot and plate subscription against one camera per login.</summary>
    public static class DevSdkHelper
    {
        /// <summary>One TCP link to the camera; requests on it run one at a time.</summary>
        private sealed class Link : IDisposable
        {
            private readonly TcpClient client = new TcpClient();
            private readonly Stream stream;
            internal readonly string Address, User, Password;
            internal readonly ushort Port;

            internal Link(string address, ushort port, string user, string password)
            {
                Address = address; Port = port; User = user; Password = password;
                try
                {
                    if (!client.ConnectAsync(address, port).Wait(connectWait)) throw new TimeoutException();
                    client.ReceiveTimeout = client.SendTimeout = 5000;
                    stream = client.GetStream();
                    JObject login = Call(new JObject { ["op"] = "login", ["user"] = user, ["password"] = password }, out _);
                    if ((bool?)login["ok"] != true) throw new CameraRefused((uint?)login["error"] ?? 6);
                }
                catch { client.Close(); throw; }
            }

            /// <summary>Sends one request; a reply with "length" is followed by that many bytes.</summary>
            internal JObject Call(JObject request, out byte[] data)
            {
                lock (this)
                {
                    byte[] line = Encoding.UTF8.GetBytes(request.ToString(Formatting.None) + "\n");
                    stream.Write(line, 0, line.Length);
                    JObject reply = JObject.Parse(ReadLine());
                    data = new byte[(int?)reply["length"] ?? 0];
                    for (int read = 0, count; read < data.Length; read += count)
                        if ((count = stream.Read(data, read, data.Length - read)) <= 0) throw new EndOfStreamException();
                    return reply;
                }
            }

            internal string ReadLine()
            {
                var line = new MemoryStream();
                for (int next; (next = stream.ReadByte()) != '\n'; line.WriteByte((byte)next))
                    if (next < 0) throw new EndOfStreamException();
                return Encoding.UTF8.GetString(line.ToArray());
            }

            internal void Endless() { client.ReceiveTimeout = 0; }

            public void Dispose() { client.Close(); }
        }

        private sealed class CameraRefused : Exception { internal readonly uint Code; internal CameraRefused(uint code) { Code = code; } }

        private sealed class Live
        {
            internal Link Link;
            internal Control Window;
            internal byte[] Frame;
            internal System.Threading.Timer Timer;
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<int, Link> Users = new Dictionary<int, Link>(), Feeds = new Dictionary<int, Link>();
        private static readonly Dictionary<int, Live> Lives = new Dictionary<int, Live>();
        private static int next, connectWait = 3000;
        private static uint lastError;
        private static SUBSCRIBE_CALLBACK subscriber;
        private static IntPtr subscriberContext;

        public static bool NET_SDK_Init() { lastError = 0; return true; }

        /// <summary>
        /// The tries count is ignored and each connect is attempted once, with waits below 500 ms
        /// raised to 500, whereas the vendor SDK uses tries as a retry count.
        /// </summary>
        public static bool NET_SDK_SetConnectTime(uint waitMs, uint tries) { connectWait = (int)Math.Max(waitMs, 500); return true; }

        public static uint NET_SDK_GetLastError() => lastError;

        public static int NET_SDK_Login(string ip, ushort port, string user, string password, ref NET_SDK_DEVICEINFO info)
        {
            try
            {
                var link = new Link(ip, port, user, password);
                info.reserved = new byte[64];
                lock (Gate) { Users[++next] = link; return next; }
            }
            catch (Exception error) { lastError = Code(error); return -1; }
        }

        public static bool NET_SDK_Logout(int user)
        {
            Link link, feed;
            lock (Gate)
            {
                if (Users.TryGetValue(user, out link)) Users.Remove(user);
                if (Feeds.TryGetValue(user, out feed)) Feeds.Remove(user);
            }
            feed?.Dispose();
            link?.Dispose();
            return link != null;
        }

        public static bool NET_SDK_SetSubscribCallBack(SUBSCRIBE_CALLBACK callback, IntPtr user)
        {
            subscriber = callback; subscriberContext = user;
            return true;
        }

        /// <summary>Plates arrive on a second link of their own, read by a background thread.</summary>
        public static bool NET_SDK_SmartSubscrib(int user, int command, int channel, ref NET_DVR_SUBSCRIBE_REPLY reply)
        {
            Link link, feed = null;
            lock (Gate) Users.TryGetValue(user, out link);
            if (link == null) { lastError = 3; return false; }
            try
            {
                feed = new Link(link.Address, link.Port, link.User, link.Password);
                if ((bool?)feed.Call(new JObject { ["op"] = "subscribe" }, out _)["ok"] != true) throw new CameraRefused(2);
                feed.Endless();
                lock (Gate) { if (Feeds.TryGetValue(user, out Link old)) old.Dispose(); Feeds[user] = feed; }
                new Thread(() => Receive(user, feed)) { IsBackground = true, Name = "Camera plates" }.Start();
                reply.result = 0;
                return true;
            }
            catch (Exception error) { feed?.Dispose(); lastError = Code(error); return false; }
        }

        private static void Receive(int user, Link feed)
        {
            try
            {
                while (true)
                {
                    var plate = (string)JObject.Parse(feed.ReadLine())["plate"] ?? "";
                    // Layout: a head, then per item the item record and its JPEG bytes (none here).
                    int head = Marshal.SizeOf(typeof(NET_SDK_IVE_VEHICE_HEAD_INFO)), item = Marshal.SizeOf(typeof(NET_SDK_IVE_VEHICE_ITEM_INFO));
                    var text = new byte[32];
                    Encoding.UTF8.GetBytes(plate, 0, Math.Min(plate.Length, 31), text, 0);
                    IntPtr buffer = Marshal.AllocHGlobal(head + item);
                    try
                    {
                        Marshal.StructureToPtr(new NET_SDK_IVE_VEHICE_HEAD_INFO { item_cnt = 1 }, buffer, false);
                        Marshal.StructureToPtr(new NET_SDK_IVE_VEHICE_ITEM_INFO { plate = text }, IntPtr.Add(buffer, head), false);
                        subscriber?.Invoke(user, 20, buffer, (uint)(head + item), subscriberContext);
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
            }
            catch { }
        }

        /// <summary>Shows the camera's frames in the given window, refreshed twice a second.</summary>
        public static int NET_SDK_LivePlay(int user, ref NET_SDK_CLIENTINFO info, LIVE_DATA_CALLBACK callback, IntPtr userData)
        {
            // The channel, stream type, decode flag, callback and userData are all ignored, and
            // the callback is never invoked. The window only gets a still frame, fetched again
            // every 500 ms, as its background image, unlike the vendor SDK, which plays the
            // decoded video stream in the window.
            Link link;
            lock (Gate) Users.TryGetValue(user, out link);
            if (link == null) { lastError = 3; return -1; }
            var live = new Live { Link = link, Window = Control.FromHandle(info.hPlayWnd) };
            try { live.Frame = Frame(link); }
            catch (Exception error) { lastError = Code(error); return -1; }
            Show(live);
            int id;
            lock (Gate) { id = ++next; Lives[id] = live; }
            live.Timer = new System.Threading.Timer(delegate
            {
                try { live.Frame = Frame(live.Link); Show(live); } catch { }
                lock (Gate) if (Lives.ContainsKey(id)) live.Timer.Change(500, Timeout.Infinite);
            }, null, 500, Timeout.Infinite);
            return id;
        }

        public static bool NET_SDK_StopLivePlay(int live)
        {
            Live view;
            lock (Gate) { if (!Lives.TryGetValue(live, out view)) return false; Lives.Remove(live); view.Timer?.Dispose(); }
            Paint(view.Window, null);
            return true;
        }

        /// <summary>Writes the frame on screen as a BMP file.</summary>
        public static bool NET_SDK_CapturePicture(int live, string bmpPath)
        {
            Live view;
            lock (Gate) Lives.TryGetValue(live, out view);
            if (view == null) { lastError = 3; return false; }
            File.WriteAllBytes(bmpPath, view.Frame);
            return true;
        }

        private static byte[] Frame(Link link)
        {
            JObject reply = link.Call(new JObject { ["op"] = "frame", ["format"] = "bmp" }, out byte[] data);
            if ((bool?)reply["ok"] != true) throw new CameraRefused((uint?)reply["error"] ?? 2);
            return data;
        }

        private static void Show(Live live)
        {
            using (var stream = new MemoryStream(live.Frame))
            using (var image = Image.FromStream(stream))
                Paint(live.Window, new Bitmap(image));
        }

        private static void Paint(Control window, Image frame)
        {
            try
            {
                window.BeginInvoke(new Action(() =>
                {
                    Image old = window.BackgroundImage;
                    window.BackgroundImageLayout = ImageLayout.Zoom;
                    window.BackgroundImage = frame;
                    old?.Dispose();
                }));
            }
            catch { frame?.Dispose(); }
        }

        /// <summary>SDK error codes: 1 wrong login, 8 port refused, 9 unreachable, 10 timed out, 11 link lost.</summary>
        private static uint Code(Exception error)
        {
            if (error is AggregateException) error = error.GetBaseException();
            if (error is CameraRefused refused) return refused.Code;
            if (error is TimeoutException) return 10;
            if (error is SocketException socket) return socket.SocketErrorCode == SocketError.ConnectionRefused ? 8u : 9u;
            return 11;
        }
    }
}
