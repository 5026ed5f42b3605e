// Stand-in for the UHFReader18 network reader API (ReaderB): the calls ValreDex makes, not the vendor's library. It speaks the line protocol of stubs/RfidReaderStandIn over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ReaderB
{
    /// <summary>Readers by handle; each call sends one command line (INFO or READ) and reads one reply line.</summary>
    public static class StaticClassReaderB
    {
        /// <summary>Returned when the reader does not answer.</summary>
        const int CommError = 0x30;
        static readonly Dictionary<int, TcpClient> open = new Dictionary<int, TcpClient>();
        static int next;

        /// <summary>0 and a new handle when the TCP connection opens within 2 seconds.</summary>
        public static int OpenNetPort(int port, string ip, ref byte address, ref int handle)
        {
            var tcp = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
            try
            {
                if (!tcp.ConnectAsync(ip, port).Wait(2000)) { tcp.Close(); return CommError; }
            }
            catch (AggregateException) { tcp.Close(); return CommError; }
            lock (open) { handle = ++next; open[handle] = tcp; }
            return 0;
        }

        public static int CloseNetPort(int handle)
        {
            lock (open) { if (!open.TryGetValue(handle, out TcpClient tcp)) return CommError; open.Remove(handle); tcp.Close(); }
            return 0;
        }

        /// <summary>Reader address, firmware, type, frequency band, power, area and protocol from the INFO reply, in that order.</summary>
        public static int GetReaderInformation(ref byte address, byte[] firmware, ref byte major, byte[] frequency, ref byte minor, ref byte strength, ref byte area, ref byte protocol, int handle)
        {
            string[] reply = Ask(handle, "INFO");
            if (reply == null || reply[0] != "INFO" || reply.Length < 2 || reply[1].Length < 20) return CommError;
            byte[] info = Hex(reply[1]);
            address = info[0]; firmware[0] = info[1]; firmware[1] = info[2]; major = info[3];
            frequency[0] = info[4]; frequency[1] = info[5]; minor = info[6]; strength = info[7]; area = info[8]; protocol = info[9];
            return 0;
        }

        /// <summary>1 with the EPC records ([length][EPC]) the reader holds, count 0 when none.</summary>
        public static int Inventory_G2(ref byte address, byte qValue, byte session, byte target, byte[] buffer, ref int length, ref int count, int handle)
        {
            length = count = 0;
            string[] reply = Ask(handle, "READ");
            if (reply == null || reply[0] != "TAGS" || reply.Length < 2 || !int.TryParse(reply[1], out int records)) return CommError;
            byte[] data = records == 0 ? new byte[0] : Hex(reply[2]);
            if (data.Length > buffer.Length) return CommError;
            Array.Copy(data, buffer, data.Length);
            length = data.Length; count = records;
            return 1;
        }

        static string[] Ask(int handle, string command)
        {
            TcpClient tcp;
            lock (open) if (!open.TryGetValue(handle, out tcp)) return null;
            try
            {
                var stream = tcp.GetStream();
                byte[] line = Encoding.ASCII.GetBytes(command + "\n");
                stream.Write(line, 0, line.Length);
                var reply = new StringBuilder();
                for (int b; (b = stream.ReadByte()) != '\n';)
                {
                    if (b < 0) return null;
                    reply.Append((char)b);
                }
                return reply.ToString().Split(' ');
            }
            catch (IOException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        static byte[] Hex(string text)
        {
            var bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
