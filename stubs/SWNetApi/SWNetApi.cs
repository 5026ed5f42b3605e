// Stand-in for the SWNet UHF reader API: the calls ValreDex makes, not the vendor's library.
using System;

public static class SWNetApi
{
    const string Pending = "The SWNet reader library is not available yet.";
    public static bool SWNet_OpenDevice(string ip, ushort port) => throw new NotSupportedException(Pending);
    public static void SWNet_CloseDevice() => throw new NotSupportedException(Pending);
    public static bool SWNet_GetDeviceSystemInfo(byte address, byte[] data) => throw new NotSupportedException(Pending);
    public static bool SWNet_ClearTagBuf() => throw new NotSupportedException(Pending);
    public static bool SWNet_StartRead(byte address) => throw new NotSupportedException(Pending);
    public static byte SWNet_GetTagBuf(byte[] buffer, out int length, out int count) => throw new NotSupportedException(Pending);
}
