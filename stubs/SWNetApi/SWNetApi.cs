// Stand-in for the SWNet UHF reader API: the calls ValreDex makes, not the vendor's library. It speaks the line protocol of stubs/RfidReaderStandIn over TCP.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

/// <summary>One reader per process, as the static API implies: INFO, CLEAR, START and READ lines, answered with one line each.</summary>
public static class SWNetApi
{
    static readonly object gate = new object();
    static TcpClient client;
    static StreamReader reader;
    static StreamWriter writer;

    /// <summary>Opens a TCP connection to the reader (2-second connect limit); false when nothing answers.</summary>
    public static bool SWNet_OpenDevice(string ip, ushort port)
    {
        lock (gate)
        {
            SWNet_CloseDevice();
            var tcp = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
            try
            {
                if (!tcp.ConnectAsync(ip, port).Wait(2000)) { tcp.Close(); return false; }
            }
            catch (AggregateException) { tcp.Close(); return false; }
            client = tcp;
            reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
            writer = new StreamWriter(tcp.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
            return true;
        }
    }

    public static void SWNet_CloseDevice()
    {
        lock (gate) { client?.Close(); client = null; reader = null; writer = null; }
    }

    /// <summary>Fills data with firmware, hardware and the 7-byte reader id.</summary>
    public static bool SWNet_GetDeviceSystemInfo(byte address, byte[] data)
    {
        string[] reply = Ask("INFO");
        if (reply == null || reply[0] != "INFO" || reply.Length < 2) return false;
        byte[] info = Hex(reply[1]);
        Array.Copy(info, data, Math.Min(info.Length, data.Length));
        return true;
    }

    public static bool SWNet_ClearTagBuf() => Ask("CLEAR")?[0] == "OK";

    public static bool SWNet_StartRead(byte address) => Ask("START")?[0] == "OK";

    /// <summary>Copies the reader's buffered tag records into buffer: 0 = no reader, 1 = no tags, 2 = tags.</summary>
    public static byte SWNet_GetTagBuf(byte[] buffer, out int length, out int count)
    {
        length = count = 0;
        string[] reply = Ask("READ");
        if (reply == null || reply[0] != "TAGS" || reply.Length < 2 || !int.TryParse(reply[1], out int records)) return 0;
        if (records == 0) return 1;
        byte[] data = Hex(reply[2]);
        if (data.Length > buffer.Length) return 0;
        Array.Copy(data, buffer, data.Length);
        length = data.Length; count = records;
        return 2;
    }

    /// <summary>Sends one command line and returns the words of the reply line; null when the link is down.</summary>
    static string[] Ask(string command)
    {
        lock (gate)
        {
            if (client == null) return null;
            try
            {
                writer.WriteLine(command);
                string line = reader.ReadLine();
                if (line != null) return line.Split(' ');
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            SWNet_CloseDevice();
            return null;
        }
    }

    static byte[] Hex(string text)
    {
        var bytes = new byte[text.Length / 2];
        for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
        return bytes;
    }
}
