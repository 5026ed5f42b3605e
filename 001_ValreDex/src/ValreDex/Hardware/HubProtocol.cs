using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    /// <summary>Address, ticket and framing rules of the shared hardware hub.</summary>
    internal static class HubProtocol
    {
        const string Pending = "Shared hardware is not available yet.";
        internal static bool Local(string ip) => throw new NotSupportedException(Pending);
        internal static string Hash(byte[] data) => throw new NotSupportedException(Pending);
        internal static JObject Claims(string ticket, string secret, string vendor, string lease, double now) => throw new NotSupportedException(Pending);
        internal static HubPacket Read(Stream stream, int limit) => throw new NotSupportedException(Pending);
        internal static void Write(Stream stream, HubPacket packet) => throw new NotSupportedException(Pending);
    }

    /// <summary>Client of the lease holder's hardware relay on the LAN.</summary>
    internal sealed class HubWire : IDisposable
    {
        internal HubWire(string address, string pin) => throw new NotSupportedException("Shared hardware is not available yet.");
        internal HubPacket Exchange(JObject request) => throw new NotSupportedException("Shared hardware is not available yet.");
        public void Dispose() { }
    }
}
