// Stand-in for the TorreRia LAN helpers (outside library, not available): written from their callers here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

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
        [DllImport("iphlpapi.dll")] static extern int SendARP(uint destination, uint source, byte[] mac, ref int length);

        /// <summary>Up, non-loopback adapters with their private IPv4 addresses; the first is the ARP source.</summary>
        public static IEnumerable<LanAdapter> Adapters()
        {
            var list = new List<LanAdapter>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var ips = adapter.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).Where(Private).ToArray();
                if (ips.Length > 0) list.Add(new LanAdapter { Addresses = ips, Source = ips[0], Index = adapter.GetIPProperties().GetIPv4Properties().Index, Mac = Mac(adapter.GetPhysicalAddress().GetAddressBytes()) });
            }
            return list;
        }

        /// <summary>10/8, 172.16/12 or 192.168/16.</summary>
        public static bool Private(string ip)
        {
            if (!IPAddress.TryParse(ip, out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
            var octets = address.GetAddressBytes();
            return octets[0] == 10 || octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31 || octets[0] == 192 && octets[1] == 168;
        }

        /// <summary>The /24 prefix with its trailing dot, e.g. "192.168.1.".</summary>
        public static string Subnet(string ip) => ip.Substring(0, ip.LastIndexOf('.') + 1);

        /// <summary>True when an SE-1050 answers "HELLO" at the address (see TrafficLed).</summary>
        public static bool IsDisplay(string ip, int port)
        {
            try
            {
                // A non-blocking connect polled here, so a sweep of many silent addresses does not
                // wait on the thread pool.
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false })
                {
                    try { socket.Connect(IPAddress.Parse(ip), port); } catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.InProgress) { }
                    if (!socket.Poll(700000, SelectMode.SelectWrite) || (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) != 0) return false;
                    socket.Blocking = true; socket.ReceiveTimeout = socket.SendTimeout = 1000;
                    var stream = new NetworkStream(socket); var hello = Encoding.ASCII.GetBytes("HELLO\n"); stream.Write(hello, 0, hello.Length);
                    return (new StreamReader(stream, Encoding.ASCII).ReadLine() ?? "").StartsWith("SE-1050");
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The MAC that answers for ip on the adapter holding sourceIp, or null. Windows asks by
        /// ARP; elsewhere the adapter's neighbour table (/proc/net/arp) answers.
        /// </summary>
        public static string Arp(string ip, string sourceIp)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var mac = new byte[6]; int length = 6;
                    return SendARP(BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0), BitConverter.ToUInt32(IPAddress.Parse(sourceIp).GetAddressBytes(), 0), mac, ref length) == 0 && length == 6 ? Mac(mac) : null;
                }
                string device = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == sourceIp))?.Name;
                foreach (var line in File.ReadAllLines("/proc/net/arp").Skip(1))
                {
                    var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length >= 6 && fields[0] == ip && fields[5] == device && (Convert.ToInt32(fields[2], 16) & 2) != 0) return fields[3].ToUpperInvariant().Replace(':', '-');
                }
                return null;
            }
            catch { return null; }
        }

        static string Mac(byte[] bytes) => BitConverter.ToString(bytes);
    }
}
