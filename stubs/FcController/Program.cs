// Stand-in for a Door59/FC door controller on the LAN, not the real device: a TCP listener speaking the DoNetDrive stand-in's line protocol.
// Usage: mono FcController.exe <listen address> <port> <16-character serial> [password]
// Answers SEARCH with its serial and the address and port the request reached; OPEN pulses the relays
// of the doors flagged 1 and logs one line per pulse on stdout.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FcController
{
    static class Program
    {
        static string serial, password;

        static int Main(string[] args)
        {
            if (args.Length < 3) { Console.Error.WriteLine("usage: FcController <listen address> <port> <serial> [password]"); return 2; }
            serial = args[2];
            password = args.Length > 3 ? args[3] : "";
            var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("FC controller " + serial + " listening on " + listener.LocalEndpoint);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var local = (IPEndPoint)client.Client.LocalEndPoint;
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = reader.ReadLine()) != null) writer.WriteLine(Answer(line.Split(' '), local));
                }
                catch (IOException) { }
            }
        }

        /// <summary>Request: "&lt;serial|-&gt; &lt;password|-&gt; &lt;command&gt; &lt;argument&gt;".</summary>
        static string Answer(string[] request, IPEndPoint local)
        {
            if (request.Length != 4) return "ERR malformed request";
            if ((request[1] == "-" ? "" : request[1]) != password) return "ERR AUTH";
            switch (request[2])
            {
                case "SEARCH":
                    return "OK " + serial + " " + local.Address + " " + local.Port;
                case "OPEN":
                    if (request[0] != serial) return "ERR serial mismatch";
                    if (request[3].Length != 4 || request[3].Trim('0', '1').Length != 0) return "ERR door flags";
                    for (var door = 1; door <= 4; door++)
                        if (request[3][door - 1] == '1') Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " relay " + door + " pulse");
                    return "OK";
                default:
                    return "ERR unknown command";
            }
        }
    }
}
