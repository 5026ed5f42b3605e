using System;
using System.Collections.Generic;

namespace TorreRia
{
    /// <summary>One network adapter of this PC with its IPv4 addresses.</summary>
    public class LanAdapter
    {
        public IEnumerable<string> Addresses { get; set; }
        public string Source { get; set; }
        public int Index { get; set; }
        public string Mac { get; set; }
    }

    /// <summary>LAN helpers for finding LED display boards.</summary>
    public static class DisplayNetwork
    {
        const string Pending = "LED board discovery is not available yet.";
        public static IEnumerable<LanAdapter> Adapters() => throw new NotSupportedException(Pending);
        public static bool Private(string ip) => throw new NotSupportedException(Pending);
        public static string Subnet(string ip) => throw new NotSupportedException(Pending);
        public static bool IsDisplay(string ip, int port) => throw new NotSupportedException(Pending);
        public static string Arp(string ip, string sourceIp) => throw new NotSupportedException(Pending);
    }
}
