// Stand-in for the "ValreDex TV" receiver app (device): speaks TvLanWire's TLS link and answers its UDP discovery; prints what the TV would show.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// One receiver: its key is the SHA-256 of its certificate; "pair" with the shown 6-digit pin
/// issues a token; "frame" with a known token is shown when no other connection is showing.
/// </summary>
public sealed class TvReceiver : IDisposable
{
    readonly TcpListener listener; readonly UdpClient discovery; readonly X509Certificate2 certificate;
    readonly HashSet<string> tokens = new HashSet<string>(); readonly object gate = new object();
    object showing; DateTime showingSeen;
    public readonly string Key;
    public string Pin { get; private set; }
    /// <summary>"heading · client · vehicle" of each frame that changed the screen.</summary>
    public readonly BlockingCollection<string> Shown = new BlockingCollection<string>();

    public TvReceiver(IPAddress address, int port, X509Certificate2 certificate)
    {
        this.certificate = certificate; NewPin();
        using (var sha = SHA256.Create()) Key = BitConverter.ToString(sha.ComputeHash(certificate.RawData)).Replace("-", "").ToLowerInvariant();
        listener = new TcpListener(address, port); listener.Start();
        discovery = new UdpClient(new IPEndPoint(address, port));
        Task.Run(async () => { while (true) { TcpClient client; try { client = await listener.AcceptTcpClientAsync(); } catch { return; } _ = Task.Run(() => Serve(client)); } });
        Task.Run(async () =>
        {
            var answer = Encoding.UTF8.GetBytes(new JObject { ["product"] = "ValreDexTV", ["key"] = Key }.ToString(Formatting.None));
            while (true) { try { var probe = await discovery.ReceiveAsync(); if (Encoding.ASCII.GetString(probe.Buffer) == "ValreDexTV?") await discovery.SendAsync(answer, answer.Length, probe.RemoteEndPoint); } catch (ObjectDisposedException) { return; } catch { } }
        });
    }

    void NewPin() { var bytes = new byte[4]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); Pin = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6"); }

    void Serve(TcpClient client)
    {
        var connection = new object();
        using (client)
        try
        {
            var tls = new SslStream(client.GetStream()); tls.AuthenticateAsServer(certificate);
            var reader = new StreamReader(tls, new UTF8Encoding(false));
            for (string line; (line = reader.ReadLine()) != null;)
            {
                var reply = Answer(JObject.Parse(line), connection);
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None) + "\n"); tls.Write(bytes, 0, bytes.Length);
            }
        }
        catch { }
        finally { lock (gate) if (showing == connection) showing = null; }
    }

    JObject Answer(JObject request, object connection)
    {
        lock (gate)
            switch ((string)request["type"])
            {
                case "info": return new JObject { ["product"] = "ValreDexTV", ["version"] = 1, ["key"] = Key };
                case "pair":
                    if ((string)request["pin"] != Pin) return new JObject { ["ok"] = false, ["error"] = "Wrong pairing code. Use the code shown on the TV." };
                    var raw = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(raw);
                    var token = Convert.ToBase64String(raw); tokens.Add(token); NewPin();
                    Console.WriteLine("Paired with " + (string)request["machine"] + ". Next pairing code: " + Pin);
                    return new JObject { ["ok"] = true, ["token"] = token };
                case "frame":
                    if (!tokens.Contains((string)request["token"] ?? "")) return new JObject { ["ok"] = false, ["error"] = "Unknown display. Pair this PC again." };
                    if (showing != null && showing != connection && DateTime.UtcNow - showingSeen < TimeSpan.FromSeconds(5)) return new JObject { ["ok"] = false, ["error"] = "Another display connection is active." };
                    if (!(request["snapshot"] is JObject frame)) return new JObject { ["ok"] = false, ["error"] = "Invalid display frame." };
                    string text = (string)frame["heading"] + " · " + (string)frame["client"] + " · " + (string)frame["vehicle"];
                    if (last != text) { last = text; Shown.Add(text); }
                    showing = connection; showingSeen = DateTime.UtcNow;
                    return new JObject { ["ok"] = true };
                default: return new JObject { ["ok"] = false, ["error"] = "Unknown message." };
            }
    }
    string last;

    public void Dispose() { listener.Stop(); discovery.Dispose(); }

    /// <summary>A self-signed receiver certificate made once by openssl in folder.</summary>
    public static X509Certificate2 Certificate(string folder)
    {
        string pfx = Path.Combine(folder, "tv-receiver.pfx"), pem = Path.Combine(folder, "tv-receiver.pem");
        if (!File.Exists(pfx))
        {
            Directory.CreateDirectory(folder);
            foreach (var args in new[] { "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=ValreDex-TV -keyout \"" + pem + "\" -out \"" + pem + ".crt\"",
                "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:tv -inkey \"" + pem + "\" -in \"" + pem + ".crt\" -out \"" + pfx + "\"" })
                using (var openssl = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true })) { openssl.StandardError.ReadToEnd(); openssl.WaitForExit(); }
        }
        return new X509Certificate2(pfx, "tv");
    }

    /// <summary>TvReceiver.exe [address] [port]; default 0.0.0.0 41830. Prints the pairing code and each screen.</summary>
    static void Main(string[] args)
    {
        var receiver = new TvReceiver(IPAddress.Parse(args.Length > 0 ? args[0] : "0.0.0.0"), args.Length > 1 ? int.Parse(args[1]) : 41830,
            Certificate(Path.Combine(Path.GetTempPath(), "valredex-tv-receiver")));
        Console.WriteLine("ValreDex TV stand-in · key " + receiver.Key + " · pairing code " + receiver.Pin);
        foreach (var line in receiver.Shown.GetConsumingEnumerable()) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  TV shows: " + line);
    }
}
