// Stand-in for the UHFReader18 network reader API (ReaderB): the calls ValreDex makes, not the vendor's library.
using System;

namespace ReaderB
{
    public static class StaticClassReaderB
    {
        const string Pending = "The UHFReader18 library is not available yet.";
        public static int OpenNetPort(int port, string ip, ref byte address, ref int handle) => throw new NotSupportedException(Pending);
        public static int CloseNetPort(int handle) => throw new NotSupportedException(Pending);
        public static int GetReaderInformation(ref byte address, byte[] firmware, ref byte major, byte[] frequency, ref byte minor, ref byte strength, ref byte area, ref byte protocol, int handle) => throw new NotSupportedException(Pending);
        public static int Inventory_G2(ref byte address, byte qValue, byte session, byte target, byte[] buffer, ref int length, ref int count, int handle) => throw new NotSupportedException(Pending);
    }
}
