// Stand-in for an SE-1050 LED message board (device): speaks TrafficLed's line link on TCP, prints what it shows and acknowledges.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// One board: "HELLO" is answered "SE-1050 &lt;mac&gt;" on any connection; SHOW, SCROLL and CLEAR
/// are shown and answered "ACK" on the first connection that sends one (the controlling PC)
/// and "BUSY" on others until it closes.
/// </summary>
public sealed class LedBoard : IDisposable
{
    readonly TcpListener listener;
    readonly object gate = new object();
    TcpClient holder;
    public readonly string Mac;
    /// <summary>Every command shown, in order.</summary>
    public readonly BlockingCollection<string> Shown = new BlockingCollection<string>();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public LedBoard(IPAddress address, int port, string mac = "02-00-00-00-10-50")
    {
        Mac = mac; listener = new TcpListener(address, port); listener.Start();
        Task.Run(async () => { while (true) { TcpClient client; try { client = await listener.AcceptTcpClientAsync(); } catch { return; } _ = Task.Run(() => Serve(client)); } });
    }

    void Serve(TcpClient client)
    {
        using (client)
        try
        {
            var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
            for (string line; (line = reader.ReadLine()) != null;)
            {
                if (line == "HELLO") { writer.WriteLine("SE-1050 " + Mac); continue; }
                lock (gate) if (holder == null) holder = client;
                if (holder != client) writer.WriteLine("BUSY");
                else if (line == "CLEAR" || line.StartsWith("SHOW ") || line.StartsWith("SCROLL ")) { Shown.Add(line); writer.WriteLine("ACK"); }
                else writer.WriteLine("ERROR");
            }
        }
        catch { }
        finally { lock (gate) if (holder == client) holder = null; }
    }

    public void Dispose() => listener.Stop();

    /// <summary>LedBoard.exe [address] [port] [mac]; default 127.0.0.1 4001.</summary>
    static void Main(string[] args)
    {
        var board = new LedBoard(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"), args.Length > 1 ? int.Parse(args[1]) : 4001, args.Length > 2 ? args[2] : "02-00-00-00-10-50");
        Console.WriteLine("SE-1050 stand-in listening on port " + board.Port);
        foreach (var line in board.Shown.GetConsumingEnumerable()) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
    }
}
