using System;
using System.Collections.Concurrent;
using System.Drawing.Text;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    internal sealed class DisplayCandidate
    {
        internal string IP, Mac; internal int Port = 4001; internal TorreRia.LanAdapter Adapter; internal bool Verified;
        public override string ToString() { return IP + ":" + Port + "  ·  " + (Verified ? "SE-1050 verified" : "LAN setup needed"); }
    }

    internal static class TrafficLedDiscovery
    {
        internal static async Task<System.Collections.Generic.List<DisplayCandidate>> Find(TrafficLedOptions saved, CancellationToken cancel)
        {
            var adapters = TorreRia.DisplayNetwork.Adapters();
            var ips = new System.Collections.Generic.Dictionary<string, int>();
            // Saved boards on private addresses go in first so their saved port wins; the sweep
            // below only adds addresses not already present, at port 4001.
            foreach (var display in saved.Displays.Where(x => TorreRia.DisplayNetwork.Private(x.IP))) ips[display.IP] = display.Port;
            // Only the first four distinct subnets are swept, each over hosts 1 to 254, so a PC
            // with many adapters probes at most 1016 scanned addresses plus any saved or common
            // ones.
            foreach (var subnet in adapters.SelectMany(x => x.Addresses).Select(TorreRia.DisplayNetwork.Subnet).Distinct().Take(4))
                for (int host = 1; host < 255; host++) if (!ips.ContainsKey(subnet + host)) ips[subnet + host] = 4001;
            foreach (var commonSingle in new[] { "192.168.0.7", "192.168.0.8" }) if (!ips.ContainsKey(commonSingle)) ips[commonSingle] = 4001;

            var found = new System.Collections.Generic.List<DisplayCandidate>();
            // At most 32 probes run at once; each probe is pushed to the thread pool so a slow
            // address does not hold up the rest.
            using (var limit = new SemaphoreSlim(32))
                await Task.WhenAll(ips.Select(async item =>
                {
                    await limit.WaitAsync(cancel); try
                    {
                        cancel.ThrowIfCancellationRequested();
                        // The lock is needed because several probe continuations can add to the
                        // list at the same time.
                        if (await Task.Run(() => TorreRia.DisplayNetwork.IsDisplay(item.Key, item.Value))) lock (found) found.Add(new DisplayCandidate { IP = item.Key, Port = item.Value, Verified = true });
                    }
                    finally { limit.Release(); }
                }));

            // Offer an unverified display only when exactly one adapter outside its subnet answers ARP; otherwise LAN setup is ambiguous.
            foreach (var unverified in ips.Where(x => saved.Displays.Any(d => d.IP == x.Key) || x.Key == "192.168.0.7" || x.Key == "192.168.0.8"))
            {
                // An address already verified by the probe is never offered a second time as an
                // unverified board.
                cancel.ThrowIfCancellationRequested(); if (found.Any(x => x.IP == unverified.Key)) continue;
                var candidates = new System.Collections.Generic.List<DisplayCandidate>();
                // Only adapters that do not share the address's subnet are asked, because a board
                // on an adapter's own subnet would already have been reached by the sweep.
                foreach (var adapter in adapters.Where(a => !a.Addresses.Any(ip => TorreRia.DisplayNetwork.Subnet(ip) == TorreRia.DisplayNetwork.Subnet(unverified.Key))))
                {
                    var mac = await Task.Run(() => TorreRia.DisplayNetwork.Arp(unverified.Key, adapter.Source));
                    if (mac != null) candidates.Add(new DisplayCandidate { IP = unverified.Key, Port = unverified.Value, Adapter = adapter, Mac = mac });
                }
                if (candidates.Count == 1) found.Add(candidates[0]);
            }
            // Verified boards are listed before unverified ones, each group in IP string order.
            return found.OrderBy(x => !x.Verified).ThenBy(x => x.IP).ToList();
        }

        internal static TrafficLedOptions Merge(TrafficLedOptions current, DisplayCandidate selected, string lane)
        {
            // Only a verified board with one of the three lane values can be merged; anything else
            // throws before the options are touched.
            if (!selected.Verified || !new[] { "IN", "OUT", "BOTH" }.Contains(lane)) throw new InvalidOperationException("Verify the display and choose its lane.");
            // The saved displays are copied into new endpoints, so changing a lane here leaves the
            // caller's options unchanged until the result is saved.
            var next = new TrafficLedOptions { Enabled = true, ScrollWelcome = false, ParkingName = current.ParkingName, Displays = current.Displays.Select(x => new TrafficLedEndpoint { IP = x.IP, Port = x.Port, Lane = x.Lane }).ToList() };
            var existing = next.Displays.SingleOrDefault(x => x.IP == selected.IP && x.Port == selected.Port);
            // A board with the same address and port only has its lane replaced; a new board is
            // added only while fewer than two are saved.
            if (existing != null) existing.Lane = lane; else if (next.Displays.Count < 2) next.Displays.Add(new TrafficLedEndpoint { IP = selected.IP, Port = selected.Port, Lane = lane }); else throw new InvalidOperationException("Two boards are already saved. Remove the unused board in LED settings first.");
            next.Validate(); return next;
        }
    }
}
