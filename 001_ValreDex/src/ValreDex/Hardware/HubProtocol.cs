using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    /// <summary>Address, ticket and framing rules of the shared hardware hub.</summary>
    internal static class HubProtocol
    {
        /// <summary>Largest packet Read accepts when its caller passes 0.</summary>
        const int DefaultLimit = 16 << 20;

        /// <summary>A dotted IPv4 address on a private LAN, by the same rule as the TV link's.</summary>
        internal static bool Local(string ip) => Payments.TvLanWire.LocalAddress(ip);

        /// <summary>Lowercase hex SHA-256 of the data.</summary>
        internal static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A ticket is "base64url(JSON claims).hex(HMAC-SHA256(secret, first part))". The claims
        /// must name this vendor and lease and not be expired; the caller reads lanes, device and
        /// configuration. Anything else throws UnauthorizedAccessException.
        /// </summary>
        internal static JObject Claims(string ticket, string secret, string vendor, string lease, double now)
        {
            string[] parts = (ticket ?? "").Split('.');
            if (string.IsNullOrEmpty(secret) || parts.Length != 2 || !Regex.IsMatch(parts[1], "^[a-f0-9]{64}$"))
                throw new UnauthorizedAccessException();
            byte[] expected, seen = Enumerable.Range(0, 32).Select(i => Convert.ToByte(parts[1].Substring(i * 2, 2), 16)).ToArray();
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret))) expected = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0]));
            int difference = 0;
            for (int i = 0; i < 32; i++) difference |= expected[i] ^ seen[i];
            if (difference != 0) throw new UnauthorizedAccessException();
            JObject claims;
            try
            {
                string body = parts[0].Replace('-', '+').Replace('_', '/');
                claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body.PadRight(body.Length + (4 - body.Length % 4) % 4, '='))));
            }
            catch (Exception) { throw new UnauthorizedAccessException(); }
            JToken expires = claims["expires_at"];
            if ((string)claims["vendor"] != vendor || (string)claims["lease"] != lease || expires == null || (expires.Type != JTokenType.Float && expires.Type != JTokenType.Integer)
                || (double)expires <= now || !(claims["lanes"] is JArray lanes) || lanes.Any(l => (string)l != "IN" && (string)l != "OUT")
                || !Regex.IsMatch((string)claims["device"] ?? "", "^[a-f0-9]{32}$") || claims["configuration"]?.Type != JTokenType.Boolean)
                throw new UnauthorizedAccessException();
            return claims;
        }

        /// <summary>
        /// One packet: JSON length and byte length (4 bytes each, big-endian), the UTF-8 JSON,
        /// then the bytes. limit caps the two lengths together; 0 means 16 MiB.
        /// </summary>
        internal static HubPacket Read(Stream stream, int limit)
        {
            byte[] header = Exactly(stream, 8);
            int jsonLength = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3], byteLength = header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7];
            if (limit <= 0) limit = DefaultLimit;
            if (jsonLength <= 0 || byteLength < 0 || (long)jsonLength + byteLength > limit) throw new InvalidDataException("Invalid shared hardware packet.");
            return new HubPacket(JObject.Parse(Encoding.UTF8.GetString(Exactly(stream, jsonLength))), Exactly(stream, byteLength));
        }

        internal static void Write(Stream stream, HubPacket packet)
        {
            byte[] json = Encoding.UTF8.GetBytes(packet.Data.ToString(Formatting.None));
            var frame = new byte[8 + json.Length + packet.Bytes.Length];
            for (int i = 0; i < 4; i++) { frame[i] = (byte)(json.Length >> (24 - 8 * i)); frame[4 + i] = (byte)(packet.Bytes.Length >> (24 - 8 * i)); }
            json.CopyTo(frame, 8); packet.Bytes.CopyTo(frame, 8 + json.Length);
            stream.Write(frame, 0, frame.Length); stream.Flush();
        }

        static byte[] Exactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException("Shared hardware connection closed.");
            return buffer;
        }
    }

    /// <summary>
    /// Client of the lease holder's hardware relay on the LAN: TLS to port 41835, where the relay's
    /// certificate must hash (HubProtocol.Hash) to the pin the hub service handed out. One request
    /// at a time; a failed link is reopened on the next Exchange.
    /// </summary>
    internal sealed class HubWire : IDisposable
    {
        const int Port = 41835;
        readonly string address, pin;
        readonly object gate = new object();
        TcpClient client; SslStream stream; bool disposed;

        internal HubWire(string address, string pin)
        {
            if (!HubProtocol.Local(address) || !Regex.IsMatch(pin ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid shared device address.");
            this.address = address; this.pin = pin;
        }

        internal HubPacket Exchange(JObject request)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(HubWire));
                try
                {
                    if (stream == null) Open();
                    HubProtocol.Write(stream, new HubPacket(request));
                    return HubProtocol.Read(stream, 0);
                }
                catch { Close(); throw; }
            }
        }

        void Open()
        {
            client = new TcpClient();
            if (!client.ConnectAsync(address, Port).Wait(3000)) throw new IOException("The shared hardware PC did not answer.");
            client.ReceiveTimeout = client.SendTimeout = 6000;
            stream = new SslStream(client.GetStream(), false, (s, certificate, chain, errors) =>
                certificate != null && HubProtocol.Hash(certificate.GetRawCertData()) == pin);
            stream.AuthenticateAsClient("ValreDex-Hardware-Hub");
        }

        void Close()
        {
            try { stream?.Dispose(); } catch { }
            try { client?.Close(); } catch { }
            stream = null; client = null;
        }

        public void Dispose()
        {
            lock (gate) { disposed = true; Close(); }
        }
    }
}
