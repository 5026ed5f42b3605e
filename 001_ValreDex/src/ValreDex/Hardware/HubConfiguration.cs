/*
 * Exports and imports a parking site's shared hardware setup: two RFID readers, two traffic LED
 * displays, and one camera profile for each of the IN and OUT lanes. Export reads each lane's
 * saved settings and selected camera profile. It decrypts the stored camera URLs with user-scoped
 * DPAPI and bundles them with the matching certificate pins. Import validates such a bundle,
 * re-encrypts the URLs, merges the profiles and pins into the bundled runtime folder, and rewrites
 * the settings files. A site-vendor file ties the hardware folder to one vendor, and marker files
 * record an unfinished import, a failed sync and the last applied bundle. Export and Import share
 * one lock, and Ready reports through Error whether an export would succeed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DrabeVio.Utils;

namespace ValreDex.Hardware
{
    internal static class HubConfiguration
    {
        /// <summary>
        /// Protect and Unprotect must receive the same entropy bytes, or values stored earlier can
        /// no longer be decrypted.
        /// </summary>
        static readonly byte[] entropy = Encoding.UTF8.GetBytes("ValreDex.ANPR.CameraProfile.v1");
        /// <summary>
        /// Export and Import lock on this object. Import calls Ready, which calls Export, while
        /// already holding the lock; this works because Monitor locks are reentrant for the same
        /// thread.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Empty means the last check passed. Ready sets this, and a successful Import clears it.
        /// </summary>
        internal static string Error { get; private set; } = "";
        static string SiteFile { get { return Path.Combine(HardwareHub.Folder, "site-vendor.txt"); } }
        /// <summary>
        /// Only 1 to 32 ASCII digits are accepted. The first call writes the site file, and later
        /// calls compare the text exactly: with "42" saved, Bind("42") returns without writing and
        /// Bind("7") throws.
        /// </summary>
        internal static void Bind(string vendor)
        {
            if (!Regex.IsMatch(vendor ?? "", "^[0-9]{1,32}$")) throw new InvalidDataException("Sign in to this parking first.");
            if (File.Exists(SiteFile))
            {
                if (File.ReadAllText(SiteFile) != vendor) throw new InvalidDataException("Saved hardware belongs to another parking. Configure this parking before sharing.");
                return;
            }
            Directory.CreateDirectory(HardwareHub.Folder);
            File.WriteAllText(SiteFile, vendor);
        }
        static JObject Read(string file)
        {
            // A missing file and one over 128000 bytes fail with the same message, before any
            // parsing.
            if (!File.Exists(file) || new FileInfo(file).Length > 128000) throw new InvalidDataException("Saved hardware settings are unavailable.");
            return JObject.Parse(File.ReadAllText(file));
        }
        /// <summary>
        /// For decrypt, Base64 goes through Unprotect and comes out as UTF-8 text. Otherwise UTF-8
        /// bytes go through Protect and come out as Base64. CurrentUser scope means only the same
        /// Windows user can decrypt the result.
        /// </summary>
        static string Transform(string value, bool decrypt)
        {
            var input = decrypt ? Convert.FromBase64String(value) : Encoding.UTF8.GetBytes(value);
            byte[] output = null;
            try
            {
                output = decrypt
                    ? ProtectedData.Unprotect(input, entropy, DataProtectionScope.CurrentUser)
                    : ProtectedData.Protect(input, entropy, DataProtectionScope.CurrentUser);
                return decrypt ? Encoding.UTF8.GetString(output) : Convert.ToBase64String(output);
            }
            finally
            {
                // The finally block clears the plaintext and ciphertext buffers even when Protect
                // or Unprotect throws.
                Array.Clear(input, 0, input.Length);
                if (output != null) Array.Clear(output, 0, output.Length);
            }
        }
        static Uri CameraAddress(string value)
        {
            Uri url;
            // Accepts only an absolute rtsp or rtsps URL of at most 4096 characters, with a host
            // that passes HubProtocol.Local and no fragment.
            if (value == null || value.Length > 4096 || !Uri.TryCreate(value, UriKind.Absolute, out url) || (url.Scheme != "rtsp" && url.Scheme != "rtsps") || !HubProtocol.Local(url.Host) || !string.IsNullOrEmpty(url.Fragment))
                throw new InvalidDataException("Invalid camera LAN connection.");
            return url;
        }
        static void ValidateProfile(JObject profile, string lane)
        {
            // The profile's lane must equal the requested lane exactly. The id must be 32
            // lowercase hex characters, and the name must be non-blank, at most 60 characters,
            // with no character below 32.
            if (profile == null || (string)profile["lane"] != lane || !Regex.IsMatch((string)profile["id"] ?? "", "^[a-f0-9]{32}$")
                || string.IsNullOrWhiteSpace((string)profile["name"]) || ((string)profile["name"]).Length > 60 || ((string)profile["name"]).Any(c => c < 32))
                throw new InvalidDataException("Invalid saved camera.");
            var roi = profile["roi"];
            // An absent or JSON-null roi means no crop and is accepted.
            if (roi != null && roi.Type != JTokenType.Null)
            {
                var crop = roi as JArray;
                if (crop == null || crop.Count != 4 || crop.Any(x => x.Type != JTokenType.Float && x.Type != JTokenType.Integer)) throw new InvalidDataException("Invalid camera crop.");
                var bounds = crop.Values<double>().ToArray();
                // The first two values act as offsets and the last two as sizes, so each pair must
                // stay within 1. For example, [0.2, 0.1, 0.5, 0.8] passes (0.7 and 0.9), but [0.6,
                // 0, 0.5, 1] fails because 0.6 + 0.5 = 1.1.
                if (bounds.Any(x => double.IsNaN(x) || double.IsInfinity(x) || x < 0 || x > 1) || bounds[2] <= 0 || bounds[3] <= 0 || bounds[0] + bounds[2] > 1 || bounds[1] + bounds[3] > 1)
                    throw new InvalidDataException("Invalid camera crop.");
            }
        }
        /// <summary>
        /// Returns a copy of the lane's auto-start profile and, through folder, that lane's runtime
        /// directory. It requires enabled and auto_start to be true and the stored lane to match.
        /// </summary>
        static JObject Selected(string lane, out string folder)
        {
            var settings = LocalAnprConnection.ReadSettings(LocalAnprConnection.SettingsPath, lane);
            if (settings?["enabled"]?.ToObject<bool?>() != true || settings?["auto_start"]?.ToObject<bool?>() != true || (string)settings?["lane"] != lane)
                throw new InvalidDataException("Both camera lanes need saved automatic startup.");
            // The saved studio folder must resolve, compared case-insensitively as a full path, to
            // the bundled folder, and it must contain valredex_anpr/hub_fence.py.
            if (!string.Equals(Path.GetFullPath((string)settings["studio_folder"]), Path.GetFullPath(LocalAnprStartup.BundledFolder), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(Path.Combine((string)settings["studio_folder"], "valredex_anpr", "hub_fence.py")))
                throw new InvalidDataException("Connect both lanes to the bundled ANPR update before automatic handover.");
            folder = Path.Combine(LocalAnprConnection.RuntimeFolder((string)settings["studio_folder"]), lane);
            var data = Read(Path.Combine(folder, "camera-profiles.json"));
            // A missing schema casts to null and is rejected, just like any value other than 1.
            if ((int?)data["schema"] != 1) throw new InvalidDataException();
            // SingleOrDefault throws if two profiles share the selected id. Ready reports that
            // case with its generic message, because it is not an InvalidDataException.
            var profile = (data["profiles"] as JArray)?.OfType<JObject>().SingleOrDefault(x => (string)x["id"] == (string)settings["auto_start_profile"]);
            ValidateProfile(profile, lane);
            return (JObject)profile.DeepClone();
        }
        /// <summary>
        /// Returns the saved certificate pins keyed as "host|port", or an empty object when no
        /// trust file exists. There are at most 24 entries, each 64 lowercase hex characters.
        /// </summary>
        static JObject Pins(string folder)
        {
            string file = Path.Combine(folder, "camera-trust.json");
            if (!File.Exists(file)) return new JObject();
            var data = Read(file);
            var pins = data["pins"] as JObject;
            if ((int?)data["schema"] != 1 || pins == null || pins.Count > 24 || pins.Properties().Any(p => !Regex.IsMatch((string)p.Value ?? "", "^[a-f0-9]{64}$")))
                throw new InvalidDataException("Camera pairing could not be read.");
            return pins;
        }
        static JObject ExportCamera(string lane)
        {
            string folder;
            var profile = Selected(lane, out folder);
            var pins = Pins(folder);
            var cameraPins = new JObject();
            // Each stored URL is decrypted and validated. Its plaintext then replaces the
            // encrypted value in the copied profile.
            foreach (var name in new[] { "secret", "preview_secret" })
            {
                if (profile[name] == null) continue;
                string url = Transform((string)profile[name], true);
                var addr = CameraAddress(url);
                if (addr.Scheme == "rtsps")
                {
                    var key = addr.Host + "|" + (addr.Port > 0 ? addr.Port : 322);
                    if (pins[key] == null) throw new InvalidDataException("Pair both cameras before sharing.");
                    cameraPins[key] = pins[key].DeepClone();
                }
                profile[name] = url;
            }
            // If secret is absent, the null reaches CameraAddress and throws, so the main URL is
            // required.
            var main = CameraAddress((string)profile["secret"]);
            if (profile["preview_secret"] != null)
            {
                var preview = CameraAddress((string)profile["preview_secret"]);
                if (main.Scheme != preview.Scheme || main.Host != preview.Host || main.Port != preview.Port)
                    throw new InvalidDataException("Preview camera differs from lane camera.");
            }
            // forward is true only when the lane setting auto_start_forward is literally true. A
            // missing value or false gives false.
            return new JObject { ["profile"] = profile, ["pins"] = cameraPins,
                ["forward"] = LocalAnprConnection.ReadSettings(LocalAnprConnection.SettingsPath, lane)?["auto_start_forward"]
                    ?.ToObject<bool?>() == true };
        }
        internal static JObject Export(string vendor)
        {
            lock (gate)
            {
                // With "check", the site file is compared with GlobalData.VendorId. The returned
                // bundle still carries "check" as its vendor.
                string expected = vendor == "check" ? Convert.ToString(GlobalData.VendorId) : vendor;
                if (File.Exists(SiteFile) && File.ReadAllText(SiteFile) != expected)
                    throw new InvalidDataException("Saved hardware belongs to another parking. Configure this parking before sharing.");
                // Readers and displays are validated before either camera, and the first failure
                // throws.
                var readers = RfidReaders.Load();
                RfidReaders.Validate(readers);
                var led = new TrafficLedStore(null).Load();
                led.Validate();
                ValidateDevices(readers, led);
                var cameras = new JObject { ["IN"] = ExportCamera("IN"), ["OUT"] = ExportCamera("OUT") };
                return new JObject { ["schema"] = 1, ["vendor"] = vendor, ["cameras"] = cameras,
                    ["readers"] = JArray.FromObject(readers), ["displays"] = JObject.FromObject(led) };
            }
        }
        static void ValidateDevices(List<ReaderProfile> readers, TrafficLedOptions led)
        {
            // The lanes are sorted before comparison, so ["OUT", "IN"] passes but ["IN", "IN"]
            // fails. Each reader must be enabled and on a local IP. The LED options must be
            // enabled with exactly two local displays.
            if (readers.Count != 2 || readers.Any(p => !p.Enabled || !HubProtocol.Local(p.IP)) || !readers.Select(p => p.Lane).OrderBy(x => x).SequenceEqual(new[] { "IN", "OUT" })
                || !led.Enabled || led.Displays.Count != 2 || led.Displays.Any(p => !HubProtocol.Local(p.IP)) || !led.Displays.Select(p => p.Lane).OrderBy(x => x).SequenceEqual(new[] { "IN", "OUT" }))
                throw new InvalidDataException("Save both IN and OUT readers and displays before automatic handover.");
        }
        /// <summary>
        /// Performs a dry-run export. It returns false, with Error holding the reason, while an
        /// import is unfinished, a review is pending, or any export check fails.
        /// </summary>
        internal static bool Ready()
        {
            try
            {
                if (File.Exists(Path.Combine(HardwareHub.Folder, "configuration-in-progress"))) throw new InvalidDataException("Finishing shared hardware settings.");
                if (File.Exists(Path.Combine(HardwareHub.Folder, "configuration-needs-review"))) throw new InvalidDataException("Shared settings need review before this PC can take over. Existing camera pairing was preserved.");
                Export("check"); Error = ""; return true;
            }
            catch (Exception ex) { Error = ex is InvalidDataException ? ex.Message : "Hardware settings need attention."; return false; }
        }
        /// <summary>
        /// Ready keeps returning false after this, until a successful Import deletes the marker.
        /// </summary>
        internal static void SyncFailed()
        {
            Directory.CreateDirectory(HardwareHub.Folder);
            File.WriteAllText(Path.Combine(HardwareHub.Folder, "configuration-needs-review"), "1");
        }
        /// <summary>
        /// Returns false when this exact bundle was already applied and Ready still passes.
        /// Otherwise it validates everything in memory and then writes. It returns true when the
        /// write completes.
        /// </summary>
        internal static bool Import(JObject data, string vendor)
        {
            lock (gate)
            {
                // The 120000-character limit applies to the indented JSON text.
                if ((int?)data["schema"] != 1 || (string)data["vendor"] != vendor || data.ToString().Length > 120000) throw new InvalidDataException();
                if (File.Exists(SiteFile) && File.ReadAllText(SiteFile) != vendor) throw new InvalidDataException("Saved hardware belongs to another parking.");
                // The fingerprint is taken over the compact JSON, so formatting of the incoming
                // data does not change it.
                string fingerprint = HubProtocol.Hash(Encoding.UTF8.GetBytes(data.ToString(Formatting.None)));
                string marker = Path.Combine(HardwareHub.Folder, "configuration-" + vendor + ".txt");
                if (File.Exists(marker) && File.ReadAllText(marker) == fingerprint && Ready()) return false;
                var readers = data["readers"].ToObject<List<ReaderProfile>>();
                var led = data["displays"].ToObject<TrafficLedOptions>();
                RfidReaders.Validate(readers);
                led.Validate();
                ValidateDevices(readers, led);
                // The import always targets the bundled folder, whatever folder the old settings
                // named.
                string folder = LocalAnprStartup.BundledFolder;
                string runtime = LocalAnprConnection.RuntimeFolder(folder);
                var newSettings = new JObject();
                var files = new Dictionary<string, JObject>();
                foreach (var lane in new[] { "IN", "OUT" })
                {
                    var camera = data["cameras"]?[lane] as JObject;
                    var profile = camera?["profile"] as JObject;
                    ValidateProfile(profile, lane);
                    profile = (JObject)profile.DeepClone();
                    string cameraFolder = Path.Combine(runtime, lane);
                    var pins = Pins(cameraFolder);
                    var incoming = camera["pins"] as JObject;
                    // At most two incoming pins are allowed (main and preview), and forward must
                    // be a JSON boolean rather than a string or number.
                    if (incoming == null || incoming.Count > 2 || camera["forward"]?.Type != JTokenType.Boolean) throw new InvalidDataException();
                    string profilesFile = Path.Combine(cameraFolder, "camera-profiles.json");
                    var old = File.Exists(profilesFile) ? Read(profilesFile)["profiles"] as JArray : new JArray();
                    if (old == null || old.Count > 12) throw new InvalidDataException();
                    // The existing profile with the same id, if any, is used below to detect a
                    // switch away from rtsps.
                    var previous = old.OfType<JObject>().SingleOrDefault(x => (string)x["id"] == (string)profile["id"]);
                    Uri main = null;
                    foreach (var name in new[] { "secret", "preview_secret" })
                    {
                        if (profile[name] == null) continue;
                        string plain = (string)profile[name];
                        var addr = CameraAddress(plain);
                        if (name == "secret") main = addr;
                        else if (main == null || addr.Scheme != main.Scheme || addr.Host != main.Host || addr.Port != main.Port)
                            throw new InvalidDataException();
                        if (addr.Scheme == "rtsp")
                        {
                            // A plain rtsp address is refused if a pin already exists for its host
                            // and port (554 when no port is given), or if the previous profile's
                            // same field decrypted to rtsps.
                            if (pins[addr.Host + "|" + (addr.Port > 0 ? addr.Port : 554)] != null || (previous?[name] != null && CameraAddress(Transform((string)previous[name], true)).Scheme == "rtsps"))
                                throw new InvalidDataException("A paired camera cannot be changed to an unencrypted connection by automatic sync.");
                        }
                        if (addr.Scheme == "rtsps")
                        {
                            string key = addr.Host + "|" + (addr.Port > 0 ? addr.Port : 322);
                            string thumb = (string)incoming[key];
                            if (!Regex.IsMatch(thumb ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException();
                            // An existing pin must match the incoming thumbprint. A new host and
                            // port gains a pin here.
                            if (pins[key] != null && (string)pins[key] != thumb) throw new InvalidDataException("Saved camera certificate differs. Confirm this camera in ANPR setup before handover.");
                            pins[key] = thumb;
                        }
                        // The URL is re-encrypted under this PC's current user before being
                        // stored.
                        profile[name] = Transform(plain, false);
                    }
                    if (main == null) throw new InvalidDataException();
                    // Any profile with the same id is replaced and all others are kept. With 12
                    // unrelated saved profiles, adding this one makes 13, which is refused.
                    var ready = new JArray(old.OfType<JObject>().Where(x => (string)x["id"] != (string)profile["id"]).Select(x => x.DeepClone()));
                    ready.Add(profile);
                    if (ready.Count > 12) throw new InvalidDataException("Saved camera list is full.");
                    files[profilesFile] = new JObject { ["schema"] = 1, ["profiles"] = ready };
                    files[Path.Combine(cameraFolder, "camera-trust.json")] = new JObject { ["schema"] = 1, ["pins"] = pins };
                    newSettings[lane] = new JObject { ["enabled"] = true, ["lane"] = lane, ["studio_folder"] = folder,
                        ["connection_file"] = LocalAnprConnection.Handshake(folder, lane), ["auto_start"] = true,
                        ["auto_start_profile"] = (string)profile["id"], ["auto_start_forward"] = (bool)camera["forward"] };
                }
                Directory.CreateDirectory(HardwareHub.Folder);
                string pending = Path.Combine(HardwareHub.Folder, "configuration-in-progress");
                // All validation has finished before this point. The marker makes Ready refuse
                // until a later import completes, if writing stops midway.
                File.WriteAllText(pending, "1");
                foreach (var file in files) { Backup(file.Key); LocalAnprConnection.Write(file.Key, file.Value); }
                Backup(RfidReaders.PathName); RfidReaders.Save(readers);
                Backup(TrafficLedStore.DefaultPath); new TrafficLedStore(null).Save(led);
                Backup(LocalAnprConnection.SettingsPath);
                LocalAnprConnection.Write(LocalAnprConnection.SettingsPath, new JObject { ["enabled"] = true, ["dual_camera"] = true,
                    ["studio_folder"] = folder, ["lanes"] = newSettings });
                // Bind runs after the files are written. A different saved vendor was already
                // rejected at the start, so here it only creates the site file when none exists.
                Bind(vendor);
                // The fingerprint is recorded before the in-progress marker is removed, so the
                // next identical bundle can be skipped.
                File.WriteAllText(marker, fingerprint);
                File.Delete(pending);
                string review = Path.Combine(HardwareHub.Folder, "configuration-needs-review");
                if (File.Exists(review)) File.Delete(review);
                Error = ""; return true;
            }
        }
        /// <summary>
        /// Copies a file only once. The first pre-shared version is kept, and later imports never
        /// overwrite the backup.
        /// </summary>
        static void Backup(string path)
        {
            if (File.Exists(path) && !File.Exists(path + ".before-shared")) File.Copy(path, path + ".before-shared");
        }
    }
}
