// Stand-in for a LAN UHF RFID reader, not a vendor device: listens on 127.0.0.1 and hands the tags it is given to the SWNet and UHFReader18 stand-ins.
//
// Usage: mono RfidReaderStandIn.exe swnet|reader18 [port]   (port 0 or none picks a free one; SWNet's default is 60000)
// It prints "Listening on 127.0.0.1:<port>", then reads one tag per stdin line: "<EPC hex> [<TID hex> [<signature hex>]]".
//
// Link (ASCII lines, one reply per command):
//   INFO  -> "INFO <hex>"  swnet: firmware, hardware, 7-byte id; reader18: address, firmware (2), type,
//                          frequency band (2), minor, power, scan area, protocol
//   CLEAR -> "OK"          drops the tags not yet read
//   START -> "OK"
//   READ  -> "TAGS <count> <hex>"  the tags given since the last READ, in the reader's own records:
//            swnet    [length][type 01][antenna 01][EPC][TID][signature][RSSI], length counting what follows it
//            reader18 [EPC length][EPC]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RfidReaderStandIn
{
    public sealed class ReaderStandIn : IDisposable
    {
        readonly string protocol;
        readonly TcpListener listener;
        readonly List<byte[]> tags = new List<byte[]>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public ReaderStandIn(string protocol, int port)
        {
            if (protocol != "swnet" && protocol != "reader18") throw new ArgumentException("Protocol must be swnet or reader18.");
            this.protocol = protocol;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Queues one tag read; the next READ from any client returns it.</summary>
        public void Feed(string epc, string tid = "", string signature = "")
        {
            byte[] record = protocol == "reader18"
                ? new[] { (byte)(epc.Length / 2) }.Concat(Hex(epc)).ToArray()
                : Record(Hex(epc + tid + signature));
            lock (tags) tags.Add(record);
        }

        static byte[] Record(byte[] data)
        {
            // Type and antenna 01 before the data, an RSSI byte after it.
            var body = new byte[] { 0x01, 0x01 }.Concat(data).Concat(new byte[] { 0xC8 }).ToArray();
            return new[] { (byte)body.Length }.Concat(body).ToArray();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    for (string line; (line = reader.ReadLine()) != null;)
                        writer.WriteLine(Answer(line.Trim()));
                }
                catch (IOException) { }
            }
        }

        string Answer(string command)
        {
            switch (command)
            {
                case "INFO":
                    byte[] id = BitConverter.GetBytes(Port);
                    return "INFO " + (protocol == "swnet"
                        ? "0302" + "5357" + BitConverter.ToString(id).Replace("-", "") + "01"
                        : "FF" + "0318" + "08" + "3E00" + "01" + "1E" + "00" + "6C");
                case "CLEAR":
                    lock (tags) tags.Clear();
                    return "OK";
                case "START":
                    return "OK";
                case "READ":
                    byte[][] taken;
                    lock (tags) { taken = tags.ToArray(); tags.Clear(); }
                    return "TAGS " + taken.Length + (taken.Length > 0 ? " " + BitConverter.ToString(taken.SelectMany(x => x).ToArray()).Replace("-", "") : "");
                default:
                    return "ERROR unknown command";
            }
        }

        static byte[] Hex(string text)
        {
            var bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            return bytes;
        }

        public void Dispose() { listener.Stop(); }

        static void Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: RfidReaderStandIn swnet|reader18 [port]");
                Environment.Exit(2);
            }
            using (var reader = new ReaderStandIn(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                Console.WriteLine("Listening on 127.0.0.1:" + reader.Port);
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    reader.Feed(parts[0], parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "");
                    Console.WriteLine("Queued " + parts[0]);
                }
            }
        }
    }
}
