/*
 * Lists the RFID reader protocols and builds a connection for each, wrapping two native reader
 * SDKs behind IReaderConnection. Supported is true only for the two concrete ids, and Create
 * throws for "auto" or any unknown id. A connection is opened, identified, started and then polled
 * with Read; Dispose closes the device only after a successful Open. Reader18 tag buffers go
 * through Reader18Tags, which returns no tags unless the whole buffer decodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValreDex.Utils;

namespace ValreDex.Hardware
{
    internal sealed class ReaderProtocolOption { public string Id { get; set; } public string Label { get; set; } }

    internal static class ReaderProtocols
    {
        internal const string SWNet = "swnet", Reader18 = "reader18", Auto = "auto";
        /// <summary>
        /// Builds a new array on each access.
        /// </summary>
        internal static ReaderProtocolOption[] Options => new[]
        {
            new ReaderProtocolOption { Id = Auto, Label = "Auto detect / new reader" },
            new ReaderProtocolOption { Id = SWNet, Label = "SWNet compatible · TCP" },
            new ReaderProtocolOption { Id = Reader18, Label = "UHFReader18 / ReaderB · TCP" }
        };
        internal static bool Supported(string id) { return id == SWNet || id == Reader18; }
        internal static IReaderConnection Create(string id)
        {
            switch (id)
            {
                case SWNet: return new SWNetConnection();
                case Reader18: return new Reader18Connection();
                default: throw new InvalidOperationException("Check the reader protocol before enabling it. Other SDKs need a compatible adapter.");
            }
        }
    }

    sealed class SWNetConnection : IReaderConnection, IDisposable
    {
        private readonly byte[] buffer = new byte[262144];
        private bool open;
        /// <summary>
        /// The checked cast throws OverflowException for ports outside 0–65535 instead of wrapping
        /// them.
        /// </summary>
        public bool Open(string ip, int port) { return open = SWNetApi.SWNet_OpenDevice(ip, checked((ushort)port)); }
        public string Identify()
        {
            var data = new byte[64];
            // Identification fails when the call fails or the first nine info bytes are all 0x00
            // or all 0xFF. Bytes 0 and 1 are printed as numbers and bytes 2–8 as a 14-digit hex
            // ID.
            if (!SWNetApi.SWNet_GetDeviceSystemInfo(0xFF, data) || data.Take(9).All(x => x == 0) || data.Take(9).All(x => x == 0xFF)) return null;
            return "SWNet · firmware " + data[0] + " · hardware " + data[1] + " · ID " + BitConverter.ToString(data, 2, 7).Replace("-", "");
        }
        public void StartReading() { SWNetApi.SWNet_ClearTagBuf(); SWNetApi.SWNet_StartRead(0xFF); }
        public List<ReaderTag> Read() { int length, count; SWNetApi.SWNet_GetTagBuf(buffer, out length, out count); return TagParser.Parse(buffer, length, count).ToList(); }
        public void Dispose() { if (open) { open = false; SWNetApi.SWNet_CloseDevice(); } }
    }

    sealed class Reader18Connection : IReaderConnection, IDisposable
    {
        /// <summary>
        /// Starts at 255 and is passed by ref to every SDK call, so the SDK may change it.
        /// </summary>
        private byte address = 255;
        private int handle;
        private bool open;
        private readonly byte[] buffer = new byte[262144];
        public bool Open(string ip, int port) { return open = ReaderB.StaticClassReaderB.OpenNetPort(port, ip, ref address, ref handle) == 0; }
        public string Identify()
        {
            byte major = 0, minor = 0, strength = 0, area = 0, protocol = 0;
            var firmware = new byte[2]; var frequency = new byte[2];
            // A nonzero result or a type byte of 0x00 or 0xFF counts as no reader.
            if (ReaderB.StaticClassReaderB.GetReaderInformation(ref address, firmware, ref major, frequency, ref minor, ref strength, ref area, ref protocol, handle) != 0 || major == 0 || major == 0xFF) return null;
            return "UHFReader18 · type " + major.ToString("X2") + " · firmware " + firmware[0] + "." + firmware[1] + " · address " + address;
        }
        /// <summary>
        /// Nothing to start here, because each Read runs its own inventory call.
        /// </summary>
        public void StartReading() { }
        public List<ReaderTag> Read()
        {
            int length = 0, count = 0;
            var result = ReaderB.StaticClassReaderB.Inventory_G2(ref address, 0, 0, 0, buffer, ref length, ref count, handle);
            // Only result codes 1–4 are parsed; any other code gives an empty list.
            if (result < 1 || result > 4) return new List<ReaderTag>();
            return Reader18Tags.Parse(buffer, length, count);
        }
        public void Dispose() { if (open) { open = false; ReaderB.StaticClassReaderB.CloseNetPort(handle); } }
    }

    /// <summary>Bounded EPC parser: every record must fit and the reported byte length must be
    /// consumed exactly before callers receive any tag.</summary>
    internal static class Reader18Tags
    {
        internal static List<ReaderTag> Parse(byte[] buffer, int length, int count)
        {
            var result = new List<ReaderTag>();
            // Each record takes at least 3 bytes (a length byte plus 2 EPC bytes), so a count
            // above length/3 cannot fit.
            if (buffer == null || length < 0 || length > buffer.Length || count < 0 || count > length / 3) return result;
            int offset = 0;
            for (int i = 0; i < count; i++)
            {
                if (offset >= length) return new List<ReaderTag>();
                // Each record is a length byte followed by that many EPC bytes: 0x0C then 12
                // bytes, with length 13 and count 1, gives one tag of 24 hex characters and ends
                // with offset 13 equal to length.
                int epcBytes = buffer[offset++];
                // The EPC length must be even and between 2 and 62 bytes, and it must fit in what
                // remains of the buffer.
                if (epcBytes < 2 || epcBytes > 62 || epcBytes % 2 != 0 || offset + epcBytes > length) return new List<ReaderTag>();
                result.Add(new ReaderTag { EPC = BitConverter.ToString(buffer, offset, epcBytes).Replace("-", ""), TID = "", Signature = "" });
                offset += epcBytes;
            }
            return offset == length ? result : new List<ReaderTag>();
        }
    }

    internal sealed class ReaderProbeResult { public bool Success { get; set; } public string Protocol { get; set; } public string Message { get; set; } }
}
