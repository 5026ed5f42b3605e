using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace ValreDex.Hardware
{
    /// <summary>Saved LED board settings.</summary>
    internal class TrafficLedOptions
    {
        public bool Enabled { get; set; }
        public bool ScrollWelcome { get; set; }
        public string ParkingName { get; set; }
        public List<TrafficLedEndpoint> Displays { get; set; } = new List<TrafficLedEndpoint>();

        /// <summary>
        /// At most two boards, each an IPv4 address with port 1–65535 and lane IN, OUT or BOTH,
        /// and no address and port twice.
        /// </summary>
        public void Validate()
        {
            if (Displays == null || Displays.Count > 2) throw new InvalidOperationException("Save at most two LED boards.");
            foreach (var d in Displays)
                if (d == null || !IPAddress.TryParse(d.IP, out IPAddress ip) || ip.AddressFamily != AddressFamily.InterNetwork
                    || d.Port < 1 || d.Port > 65535 || !new[] { "IN", "OUT", "BOTH" }.Contains(d.Lane))
                    throw new InvalidOperationException("Enter a valid IPv4 address, port 1–65535 and lane for every LED board.");
            if (Displays.Select(d => d.Key).Distinct().Count() != Displays.Count) throw new InvalidOperationException("An LED board IP and port can only be saved once.");
        }
    }

    /// <summary>Reads and writes the LED board settings file.</summary>
    internal class TrafficLedStore
    {
        /// <summary>Per-user file beside readers.json.</summary>
        public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "traffic-led.json");

        readonly string path;
        public TrafficLedStore(string path = null) { this.path = path ?? DefaultPath; }

        /// <summary>The saved options, or disabled defaults when nothing is saved yet.</summary>
        public TrafficLedOptions Load()
        {
            if (!File.Exists(path)) return new TrafficLedOptions();
            return JsonConvert.DeserializeObject<TrafficLedOptions>(File.ReadAllText(path)) ?? new TrafficLedOptions();
        }

        /// <summary>Written to a side file then swapped in.</summary>
        public void Save(TrafficLedOptions options)
        {
            options.Validate();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".new";
            File.WriteAllText(temp, JsonConvert.SerializeObject(options, Formatting.Indented));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
}
