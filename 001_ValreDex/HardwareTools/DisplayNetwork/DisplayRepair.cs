// ValreDex-Display-Network.exe: gives this PC a free address in an LED board's subnet and keeps its own. Only Windows serves its calls (iphlpapi AddIPAddress, DeleteIPAddress, SendARP and netsh interface ipv4); elsewhere it exits 1 before changing anything.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace TorreRia
{
    /// <summary>The adapter changes for one board, on the adapter with the given interface index.</summary>
    internal sealed class DisplayRepair : IDisplayRepair
    {
        [DllImport("iphlpapi.dll")] static extern int AddIPAddress(uint address, uint mask, int ifIndex, out uint context, out uint instance);
        [DllImport("iphlpapi.dll")] static extern int DeleteIPAddress(uint context);
        readonly int index, port; readonly string source, board;

        DisplayRepair(int index, string source, string board, int port) { this.index = index; this.source = source; this.board = board; this.port = port; }

        public LanAdapter Read() => DisplayNetwork.Adapters().FirstOrDefault(a => a.Index == index);
        /// <summary>The DHCP/static coexistence setting of the adapter in the "active" or "persistent" store.</summary>
        public string Coexist(string store) => Netsh("interface ipv4 show interface " + index + " store=" + store).Split('\n').Where(l => l.IndexOf("coexistence", StringComparison.OrdinalIgnoreCase) >= 0).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault();
        public string Arp(string ip) => DisplayNetwork.Arp(ip, source);
        public bool Probe() => DisplayNetwork.IsDisplay(board, port);
        public uint AddTemporary(string ip)
        {
            int error = AddIPAddress(Address(ip), Address("255.255.255.0"), index, out uint context, out uint _);
            if (error != 0) throw new Win32Exception(error);
            return context;
        }
        public void DeleteTemporary(uint context) => DeleteIPAddress(context);
        public void SetCoexist(string store, string value) => Netsh("interface ipv4 set interface " + index + " dhcpstaticipcoexistence=" + value + " store=" + store);
        public void AddPersistent(string ip) => Netsh("interface ipv4 add address " + index + " " + ip + " 255.255.255.0 store=persistent");
        public void RemoveAddress(string ip, string store) => Netsh("interface ipv4 delete address " + index + " " + ip + " store=" + store);
        /// <summary>Waits for a new address to finish duplicate detection.</summary>
        public void Settle() => Thread.Sleep(3000);
        public bool Persistent(string ip) => Netsh("interface ipv4 show ipaddresses interface=" + index + " store=persistent").Contains(ip);

        static uint Address(string ip) => BitConverter.ToUInt32(System.Net.IPAddress.Parse(ip).GetAddressBytes(), 0);
        static string Netsh(string arguments)
        {
            using (var netsh = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                string output = netsh.StandardOutput.ReadToEnd(); netsh.WaitForExit();
                if (netsh.ExitCode != 0) throw new InvalidOperationException(output);
                return output;
            }
        }

        /// <summary>
        /// &lt;ifIndex&gt; &lt;adapterMac&gt; &lt;sourceIp&gt; &lt;boardIp&gt; &lt;port&gt; &lt;boardMac&gt;; 0 when the board's
        /// subnet is reachable from the adapter, nonzero when nothing was (or remains) changed.
        /// </summary>
        static int Main(string[] args)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return 1;
            if (args.Length != 6 || !int.TryParse(args[0], out int index) || !int.TryParse(args[4], out int port) || !DisplayNetwork.Private(args[2]) || !DisplayNetwork.Private(args[3])) return 2;
            IDisplayRepair repair = new DisplayRepair(index, args[2], args[3], port);
            try
            {
                var adapter = repair.Read();
                // The adapter and the board must still be the ones the operator chose.
                if (adapter == null || adapter.Mac != args[1] || !adapter.Addresses.Contains(args[2]) || repair.Arp(args[3]) != args[5]) return 3;
                string subnet = DisplayNetwork.Subnet(args[3]);
                if (adapter.Addresses.Any(a => DisplayNetwork.Subnet(a) == subnet)) return repair.Probe() ? 0 : 4;
                string before = repair.Coexist("persistent");
                if (before != "enabled") { repair.SetCoexist("active", "enabled"); repair.SetCoexist("persistent", "enabled"); }
                // A free address high in the board's subnet is tried for a while before it is kept.
                string free = Enumerable.Range(200, 51).Reverse().Select(h => subnet + h).FirstOrDefault(ip => ip != args[3] && repair.Arp(ip) == null);
                bool reached = false;
                if (free != null) { uint context = repair.AddTemporary(free); repair.Settle(); reached = repair.Probe(); repair.DeleteTemporary(context); }
                if (reached) { repair.AddPersistent(free); repair.Settle(); if (repair.Persistent(free) && repair.Probe()) return 0; repair.RemoveAddress(free, "persistent"); repair.RemoveAddress(free, "active"); }
                if (before != "enabled" && before != null) { repair.SetCoexist("persistent", before); repair.SetCoexist("active", before); }
                return 5;
            }
            catch { return 6; }
        }
    }
}
