/*
 * Manages this PC's readiness to take over shared parking hardware by checking and creating a
 * Windows Firewall rule and a network route to each saved display. MaybePrepare runs the setup
 * once in the background, raising elevated helper processes when the rule is missing or a display
 * sits on a subnet no local adapter shares. InstallFirewall is the elevated side that writes the
 * rule and reports through the process exit code. Status carries progress text from that
 * background work to the dialog that Show refreshes every second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorreRia;

namespace ValreDex.Hardware
{
    internal static class HubNetwork
    {
        /// <summary>
        /// preparing is an interlocked 0/1 flag that lets only one background run exist at a time;
        /// attempted blocks further runs after one try until a retry call clears it.
        /// </summary>
        static int preparing; static bool attempted;
        static string FirewallProgram
        {
            get
            {
                // Trimming the trailing separator lets the end-anchored pattern below match the
                // version folder name.
                string current = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
                // When the app runs from a versioned folder such as \ValreDex\Desktop\App\1.2.3,
                // the rule targets the shared host two levels up, so it does not depend on the
                // version folder.
                if (Regex.IsMatch(current, @"\\ValreDex\\Desktop\\App\\\d+\.\d+\.\d+$", RegexOptions.IgnoreCase))
                    return Path.GetFullPath(Path.Combine(current, "..", "..", "SharedHardware", "Host", "ValreDex-Hardware-Hub.exe"));
                // Outside a versioned folder, the rule targets the relay's executable.
                return HubRelay.ExecutablePath;
            }
        }
        /// <summary>
        /// The name hashes the uppercased program path and keeps 16 characters, so paths differing
        /// only in letter case share one rule name while different install locations get distinct
        /// rules.
        /// </summary>
        static string Rule { get { return "ValreDex shared parking hardware " + HubProtocol.Hash(System.Text.Encoding.UTF8.GetBytes(FirewallProgram.ToUpperInvariant())).Substring(0, 16); } }
        internal static bool FirewallReady()
        {
            try
            {
                // Returns true only if a rule matches the name and every setting exactly: enabled,
                // inbound (1), allow (1), TCP (6), the port, the program path ignoring case,
                // LocalSubnet and no edge traversal. Any COM or cast failure yields false.
                dynamic firewall = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                foreach (dynamic rule in firewall.Rules)
                {
                    if ((string)rule.Name == Rule && (bool)rule.Enabled && (int)rule.Direction == 1 && (int)rule.Action == 1 && (int)rule.Protocol == 6
                        && (string)rule.LocalPorts == "41835" && string.Equals((string)rule.ApplicationName, FirewallProgram, StringComparison.OrdinalIgnoreCase) && ((string)rule.RemoteAddresses).Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase)
                        && !(bool)rule.EdgeTraversal)
                        return true;
                }
            }
            catch { }
            return false;
        }

        internal static string Status { get; private set; } = "Waiting for shared parking settings";
        /// <summary>
        /// Also requires every saved display IP to share a subnet with some local adapter address;
        /// with no saved displays, All is true and only the firewall check counts.
        /// </summary>
        internal static bool Ready()
        {
            try
            {
                if (!FirewallReady()) return false;
                string[] addresses = DisplayNetwork.Adapters().SelectMany(a => a.Addresses).ToArray();
                return new TrafficLedStore(null).Load().Displays.All(d => addresses.Any(a => DisplayNetwork.Subnet(a) == DisplayNetwork.Subnet(d.IP)));
            }
            catch { return false; }
        }

        internal static void MaybePrepare(bool retry = false)
        {
            if (retry) attempted = false;
            // The compare-exchange claims the flag; if another run already holds it, this call
            // returns at once.
            if (attempted || Interlocked.CompareExchange(ref preparing, 1, 0) != 0) return;
            // Releases the flag without setting attempted, so a later call can try again once
            // configuration is ready.
            if (!HubConfiguration.Ready()) { Interlocked.Exchange(ref preparing, 0); return; }
            attempted = true;
            Task.Run(async () =>
            {
                // Any failure below lands in the catch, which sets a fallback status; the finally
                // always frees the flag, while attempted stays true until a retry.
                try
                {
                    if (!FirewallReady())
                    {
                        Status = "Approve Windows setup for shared hardware on this PC";
                        // Relaunches this executable elevated with the firewall argument; a
                        // timeout after 60 seconds, a nonzero exit code or a rule still not found
                        // afterwards all throw.
                        var process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--hardware-firewall") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
                        using (process)
                        {
                            if (!process.WaitForExit(60000) || process.ExitCode != 0 || !FirewallReady())
                                throw new IOException("Windows shared-device setup was not completed.");
                        }
                    }
                    foreach (var display in new TrafficLedStore(null).Load().Displays)
                    {
                        var adapters = DisplayNetwork.Adapters();
                        // A display is only routed when no local adapter address shares its
                        // subnet.
                        if (!adapters.Any(a => a.Addresses.Any(ip => DisplayNetwork.Subnet(ip) == DisplayNetwork.Subnet(display.IP))))
                        {
                            var bound = adapters.Select(a => new { Adapter = a, Mac = DisplayNetwork.Arp(display.IP, a.Source) })
                                .Where(x => x.Mac != null).ToArray();
                            // Exactly one adapter must get an ARP reply from the display; zero or
                            // several both count as a cabling or route problem.
                            if (bound.Length != 1) throw new IOException("Display LAN cable or route needs checking on this PC.");
                            var item = bound[0];
                            string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HardwareTools", "ValreDex-Display-Network.exe");
                            if (!File.Exists(helper)) throw new IOException("Reinstall the latest setup to restore display network tools.");
                            Status = "Approve Windows setup for this PC's display network";
                            // The helper gets adapter index, adapter MAC, adapter source address,
                            // display IP, port and display MAC, space-separated in that order, and
                            // is waited on with no time limit.
                            using (var process = Process.Start(new ProcessStartInfo(helper, item.Adapter.Index + " " + item.Adapter.Mac + " " + item.Adapter.Source + " " + display.IP + " " + display.Port + " " + item.Mac) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                            { await Task.Run(() => process.WaitForExit()); if (process.ExitCode != 0) throw new IOException("Display network setup was not completed."); }
                        }
                    }
                    // Readiness is checked again, so the final text reflects the firewall and
                    // routes as they stand after setup.
                    Status = Ready() ? "Ready for automatic handover" : "Shared viewing available; handover setup needs attention";
                }
                catch { Status = "Shared viewing available. Open Shared hardware and retry Windows setup for automatic handover."; }
                finally { Interlocked.Exchange(ref preparing, 0); }
            });
        }

        /// <summary>
        /// Refuses unless the target program exists and hashes the same as the bundled host under
        /// HardwareTools. Removes any same-named rule, ignoring failure, adds the new one, and sets
        /// exit code 0 only if verification then passes.
        /// </summary>
        internal static void InstallFirewall()
        {
            try
            {
                string installedHost = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HardwareTools", "ValreDex-Hardware-Hub.exe");
                if (!File.Exists(FirewallProgram) || !File.Exists(installedHost) || HubProtocol.Hash(File.ReadAllBytes(FirewallProgram)) != HubProtocol.Hash(File.ReadAllBytes(installedHost)))
                    throw new IOException("Shared hardware listener is not installed.");
                dynamic firewall = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                rule.Name = Rule; rule.Description = "Authenticated camera, RFID and display sharing on the parking LAN"; rule.ApplicationName = FirewallProgram;
                // Profiles 7 applies the rule to the domain, private and public profiles together.
                rule.Protocol = 6; rule.LocalPorts = "41835"; rule.RemoteAddresses = "LocalSubnet"; rule.Direction = 1; rule.Action = 1; rule.Profiles = 7; rule.Enabled = true; rule.EdgeTraversal = false;
                try { firewall.Rules.Remove(Rule); } catch { }
                firewall.Rules.Add(rule);
                Environment.ExitCode = FirewallReady() ? 0 : 1;
            }
            catch { Environment.ExitCode = 1; }
        }

        /// <summary>
        /// Shows a modal window whose text combines the hub status, this class's status and
        /// readiness; the retry button forces MaybePrepare to run again.
        /// </summary>
        internal static void Show(Form parent)
        {
            using (var dialog = new Form { Text = "ValreDex · Shared hardware", Width = 650, Height = 330, StartPosition = FormStartPosition.CenterParent })
            {
                var summary = new Label { Dock = DockStyle.Fill, Padding = new Padding(22), Font = new System.Drawing.Font("Segoe UI", 11) };
                var retry = new Button { Dock = DockStyle.Bottom, Height = 48, Text = "Complete / retry this PC's Windows setup" };
                dialog.Controls.Add(summary); dialog.Controls.Add(retry);
                // Each tick calls Ready, which enumerates firewall rules and adapters again, so
                // the text tracks changes while the dialog is open.
                Action refresh = () => summary.Text = HardwareHub.Status + (HardwareHub.IsOwner ? "\nOther PCs connected: " + HardwareHub.PeerCount : "") + "\n\n" + Status + "\n\n" + (Ready() ? "This PC can take over when the current shared PC closes." : HubConfiguration.Error) + "\n\nKeep ValreDex open on at least one prepared PC. All participating PCs need this update, internet and the same parking LAN.";
                retry.Click += (s, e) => MaybePrepare(true);
                using (var timer = new System.Windows.Forms.Timer { Interval = 1000 })
                {
                    timer.Tick += (s, e) => refresh();
                    refresh();
                    timer.Start();
                    dialog.ShowDialog(parent);
                }
            }
        }
    }
}
