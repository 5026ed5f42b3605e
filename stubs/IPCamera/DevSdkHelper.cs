// Stand-in for the IP-camera SDK (DevSdkHelper and the structs the wrapper lacks), compiled with ValreDex; not the vendor's library.
using System;
using System.Runtime.InteropServices;

namespace IPCamera_DevSdkByCS
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NET_SDK_DEVICEINFO
    {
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

    public static class DevSdkHelper
    {
        const string Pending = "The camera SDK is not available yet.";
        public static bool NET_SDK_Init() => throw new NotSupportedException(Pending);
        public static bool NET_SDK_SetConnectTime(uint waitMs, uint tries) => throw new NotSupportedException(Pending);
        public static int NET_SDK_Login(string ip, ushort port, string user, string password, ref NET_SDK_DEVICEINFO info) => throw new NotSupportedException(Pending);
        public static uint NET_SDK_GetLastError() => throw new NotSupportedException(Pending);
        public static bool NET_SDK_Logout(int user) => throw new NotSupportedException(Pending);
        public static bool NET_SDK_SmartSubscrib(int user, int command, int channel, ref NET_DVR_SUBSCRIBE_REPLY reply) => throw new NotSupportedException(Pending);
        public static bool NET_SDK_SetSubscribCallBack(SUBSCRIBE_CALLBACK callback, IntPtr user) => throw new NotSupportedException(Pending);
        public static int NET_SDK_LivePlay(int user, ref NET_SDK_CLIENTINFO info, LIVE_DATA_CALLBACK callback, IntPtr userData) => throw new NotSupportedException(Pending);
        public static bool NET_SDK_StopLivePlay(int live) => throw new NotSupportedException(Pending);
        public static bool NET_SDK_CapturePicture(int live, string bmpPath) => throw new NotSupportedException(Pending);
    }
}
