/*
 * Declares managed counterparts of types exchanged with a video device SDK: enums of analytics
 * kinds, device capabilities and pan-tilt-zoom commands, callback signatures, and fixed-layout
 * structs for time periods, frame headers and login credentials. StructLayout and MarshalAs
 * attributes fix the sizes and offsets the interop marshaller uses when copying these structs to
 * and from unmanaged memory. Nothing here holds state or runs logic, so correctness rests entirely
 * on field order, array lengths and packing.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

namespace IPCamera_DevSdkByCS
{
    /// <summary>
    /// Members take implicit values 0 to 16 in declaration order, so inserting or reordering one
    /// renumbers every member after it.
    /// </summary>
    public enum intelist
    {
        intelist_enable,
        intelist_Perimeter,
        intelist_Tripwire,
        intelist_Osc,
        intelist_Avd,
        intelist_Cpc,
        intelist_Cdd,
        intelist_Ipd,
        intelist_Vfd,
        intelist_Vfd_Match,
        intelist_Vehice,
        intelist_AoiEntry,
        intelist_AoiLeave,
        intelist_PassLineCount,
        intelist_Vfd_Detect,
        intelist_Traffic,
        intelist_Thermal,
    }
    public enum devIntelist
    {
        supportThermometry,
        supportVfd,
        supportVfdMatch,
        supportThermal,
        supportPassLine,
    }

    ///云台控制命令
    public enum PTZ_CMD_TYPE
    {
        PTZ_CMD_STOP = 0,
        PTZ_CMD_LEFT,
        PTZ_CMD_RIGHT,
        PTZ_CMD_UP,
        PTZ_CMD_DOWN,
        PTZ_CMD_LEFT_UP,
        PTZ_CMD_LEFT_DOWN,
        PTZ_CMD_RIGHT_UP,
        PTZ_CMD_RIGHT_DOWN,
        PTZ_CMD_NEAR,
        PTZ_CMD_FAR,
        PTZ_CMD_ZOOM_OUT,
        PTZ_CMD_ZOOM_IN,
        PTZ_CMD_IRIS_OPEN,
        PTZ_CMD_IRIS_CLOSE,
        PTZ_CMD_PRESET_SET,
        PTZ_CMD_PRESET_GO,
        PTZ_CMD_PRESET_DEL,
        PTZ_CMD_CRUISE_CFG,
        PTZ_CMD_ENTER_CURISE_MODE,
        PTZ_CMD_CRUISE_SET,
        PTZ_CMD_LEAVE_CURISE_MODE,
        PTZ_CMD_CRUISE_RUN,
        PTZ_CMD_CRUISE_STOP,
        PTZ_CMD_CRUISE_DEL,
        PTZ_CMD_TRACK_START,
        PTZ_CMD_TRACK_STOP,
        PTZ_CMD_TRACK_START_RECORD,
        PTZ_CMD_TRACK_STOP_RECORD,
        PTZ_CMD_AUTO_SCAN_START,
        PTZ_CMD_AUTO_SCAN_STOP,
        /// <summary>
        /// Reset jumps to 240. The members before it count up from STOP at 0 and end with
        /// AUTO_SCAN_STOP at 30.
        /// </summary>
        PTZ_CMD_RESET = 240,
    }

    /// <summary>
    /// This struct has no StructLayout attribute, so C#'s default sequential struct layout applies:
    /// four 32-bit coordinates in 16 bytes.
    /// </summary>
    public struct RECTANGLE
    {
        public uint X1;
        public uint Y1;
        public uint X2;
        public uint Y2;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PeriodV1
    {
        public uint dwStartTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U4)]
        public uint[] dwReserve;
        public uint dwEndTime;
        /// <summary>
        /// Byte offsets are start time at 0, the three reserved words at 4 to 15 and end time at
        /// 16. These 11 reserved bytes then fill 20 to 30, which puts the content type at 31.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.U1)]
        public byte[] byReserve;
        public byte byContentType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PeriodV2
    {
        public uint byWeekOrDate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U4)]
        public uint[] dwReserve;
        public ushort wStartTime;
        public ushort wEndTime;
        /// <summary>
        /// Five reserved words, so the content type lands at byte 31 of this 32-byte layout, as in
        /// the other period layouts and PlaceHolder.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U2)]
        public ushort[] wReserve;
        public byte byMode;
        public byte byContentType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PlaceHolder
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31, ArraySubType = UnmanagedType.U1)]
        public byte[] dwReserve;
        public byte byContentType;
    }

    //订阅数据回调函数
    public delegate void SUBSCRIBE_CALLBACK(int lUserID,int dwCommand, IntPtr pBuf, uint dwBufLen,IntPtr pUser);
    
    public delegate void TALK_DATA_CALLBACK(int lVoiceComHandle, IntPtr pRecvDataBuffer, int dwBufSize, Byte byAudioFlag, IntPtr pUser);

    public delegate void YUV_DATA_CALLBACK(int lLiveHandle, DECODE_FRAME_INFO frameInfo, IntPtr pUser);



    #region 通用结构体
    /// <summary>
    /// 设备帧数据包
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
    public struct SDK_FRAME_INFO
    {
        public uint nLength;                ///< 数据帧长度
        public uint frameType;              ///< 帧数据类型
        public uint keyFrame;               ///< 关键帧
        public uint nWidth;                 ///< 视频帧宽 
        public uint nHeight;                ///< 视频帧高
        /// <summary>
        /// Pack = 4 places this 64-bit stamp at offset 20, right after the five uints, for 28 bytes
        /// in all. Default 8-byte alignment would push it to 24 and grow the struct to 32.
        /// </summary>
        public Int64 nStamp;                ///< 帧时间戳
    }
    //  登录信息
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct REG_LOGIN_INFO
    {
        public uint deviceId;                    ///< 设备类型
        /// <summary>
        /// Two fixed 36-byte buffers follow the 4-byte id, giving 76 bytes. Each text value goes in
        /// as raw bytes, with room for at most 36.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.U1)]
        public byte[] m_szUserName;  ///< 用户名
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.U1)]
        public byte[] m_szPasswd;    ///< 用户密码

    }
    /// <summary>
    /// 回调数据类型
    /// </summary>
    public struct Searched_IPC_FACE_INFO
    {
        public string snapTime;
        public string faceID;

    }
    #endregion
}
