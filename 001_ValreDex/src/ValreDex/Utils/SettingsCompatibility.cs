/*
 * Keeps a copy of every property in both settings groups in an encrypted per-user file, and uses
 * it to refill settings when the per-user configuration file does not exist. Initialize restores
 * from that file, or else from the newest user.config under the app's local folder. It then tries
 * to refill blank camera settings from each available snapshot, applies built-in camera values as
 * a last resort, writes the encrypted copy, and hooks SettingsSaving so every later save rewrites
 * it. Values are stored as strings keyed "group type full name:property name" and converted with
 * the invariant culture. Each file step in Initialize swallows its own exceptions, so a bad file
 * cannot stop startup.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace ValreDex.Utils
{
    /// <summary>
    /// Mirrors the settings groups to a DPAPI-protected LocalAppData file.
    /// When the per-user settings file is missing, the values are restored
    /// from that file or imported from the newest older user.config.
    /// </summary>
    internal static class SettingsCompatibility
    {
        private static readonly string Store = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "ValreDex", "Desktop", "preferences.dat");
        /// <summary>
        /// Passed to both Protect and Unprotect. Changing this text makes existing files fail to
        /// decrypt, which the catch blocks turn into nothing being restored.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
            "ValreDex.Desktop.Preferences.v1");
        /// <summary>
        /// Both groups are saved, restored and watched. Keys include each group's type full name,
        /// so properties with the same name in the two groups do not collide.
        /// </summary>
        private static readonly ApplicationSettingsBase[] Groups =
        {
            Settings1.Default,
            ValreDex.Properties.Settings.Default
        };
        /// <summary>
        /// The order matters: RestoreCameraIfEmpty reads index 0 as the address and index 1 as the
        /// port.
        /// </summary>
        private static readonly string[] CameraKeys =
        {
            "camera_ipaddress", "camera_port", "camera_username",
            "camera_password"
        };

        internal static void Initialize()
        {
            try
            {
                // Import runs only when this per-user file is absent, so settings that already
                // exist are never overwritten by it.
                var path = ConfigurationManager.OpenExeConfiguration(
                    ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                Dictionary<string, string> loaded = null;
                if (!File.Exists(path))
                {
                    try
                    {
                        // The encrypted store takes precedence; old user.config files are read
                        // only when it does not exist.
                        if (File.Exists(Store))
                        {
                            loaded = JsonConvert.DeserializeObject
                                <Dictionary<string, string>>(Encoding.UTF8.GetString(
                                    ProtectedData.Unprotect(File.ReadAllBytes(Store),
                                        Entropy, DataProtectionScope.CurrentUser)));
                        }
                        else
                        {
                            var oldRoot = Path.Combine(Environment.GetFolderPath(
                                Environment.SpecialFolder.LocalApplicationData),
                                "ValreDex");
                            // The most recently written user.config under the ValreDex folder is
                            // imported.
                            var oldPath = Directory.Exists(oldRoot)
                                ? Directory.GetFiles(oldRoot, "user.config",
                                    SearchOption.AllDirectories)
                                    .OrderByDescending(File.GetLastWriteTimeUtc)
                                    .FirstOrDefault()
                                : null;
                            if (oldPath != null)
                            {
                                var document = new XmlDocument();
                                document.XmlResolver = null;
                                using (var reader = XmlReader.Create(oldPath,
                                    new XmlReaderSettings
                                    { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                                    document.Load(reader);
                                loaded = new Dictionary<string, string>();
                                // Each child of userSettings is named after its group's type full
                                // name, which produces the same key format that Save writes and
                                // the restore loop below looks up.
                                foreach (XmlNode group in document.SelectNodes(
                                    "/configuration/userSettings/*"))
                                    foreach (XmlNode setting in group.SelectNodes("setting"))
                                        loaded[group.Name + ":" + setting.Attributes["name"].Value] =
                                            setting.SelectSingleNode("value")?.InnerText ?? "";
                            }
                        }
                        // Properties with no loaded value keep their current values. Text converts
                        // with the invariant culture, so "9008" becomes an int. A value that fails
                        // to convert throws into the catch, which ends the loop and keeps the
                        // assignments already made.
                        if (loaded != null)
                            foreach (var group in Groups)
                                foreach (SettingsProperty property in group.Properties)
                                {
                                    if (!loaded.TryGetValue(group.GetType().FullName + ":" + property.Name,
                                        out var text)) continue;
                                    group[property.Name] = Convert.ChangeType(
                                        text, property.PropertyType, CultureInfo.InvariantCulture);
                                }
                    }
                    catch
                    {
                        // A corrupt compatibility import must never block the app.
                    }
                }
            }
            catch
            {
            }
            try
            {
                // Runs whether or not the config file existed. The restore changes nothing when
                // any camera field already has text.
                RestoreCameraIfEmpty(Settings1.Default,
                    CameraSnapshots(Store,
                        Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                        "ValreDex")));
            }
            catch { }
            // Applies the built-in values only if all four camera fields are still blank after the
            // snapshot restore.
            ApplyOriginalCameraDefaults(Settings1.Default);
            // Writes the store immediately, so it matches the values restored at startup before
            // any user save.
            try { Save(); } catch { }
            // Every later save of either group rewrites the encrypted copy, and failures are
            // ignored so the save itself proceeds.
            foreach (var group in Groups)
                group.SettingsSaving += delegate
                {
                    try { Save(); } catch { }
                };
        }

        /// <summary>
        /// Fills in the factory camera settings when all camera settings
        /// are blank.
        /// </summary>
        internal static bool ApplyOriginalCameraDefaults(
            ApplicationSettingsBase target)
        {
            // Passes one fixed snapshot through the same restore path. Keys use the Settings1
            // type-name prefix that RestoreCameraIfEmpty expects. Returns true only when the
            // values were applied.
            return RestoreCameraIfEmpty(target, new[]
            {
                new Dictionary<string, string>
                {
                    { "ValreDex.Settings1:camera_ipaddress", "192.168.1.201" },
                    { "ValreDex.Settings1:camera_port", "9008" },
                    { "ValreDex.Settings1:camera_username", "admin" },
                    { "ValreDex.Settings1:camera_password", "admin" }
                }
            });
        }

        /// <summary>
        /// All or nothing: returns false without changes if any camera field in target has
        /// non-blank text. Otherwise it copies the first snapshot whose address is non-blank and
        /// whose port parses as 1–65535, and sets missing fields to "". Port "0" or "70000" is
        /// skipped, while "9008" is accepted. Because snapshots are enumerated lazily, later files
        /// are not read once one matches.
        /// </summary>
        internal static bool RestoreCameraIfEmpty(
            ApplicationSettingsBase target,
            IEnumerable<Dictionary<string, string>> snapshots)
        {
            if (CameraKeys.Any(key => !string.IsNullOrWhiteSpace(
                Convert.ToString(target[key], CultureInfo.InvariantCulture))))
                return false;
            foreach (var snapshot in snapshots)
            {
                string ip, port;
                if (!snapshot.TryGetValue("ValreDex.Settings1:" + CameraKeys[0], out ip)
                    || string.IsNullOrWhiteSpace(ip)
                    || !snapshot.TryGetValue("ValreDex.Settings1:" + CameraKeys[1], out port)
                    || !ushort.TryParse(port, out var parsed) || parsed == 0) continue;
                foreach (var key in CameraKeys)
                    target[key] = snapshot.TryGetValue("ValreDex.Settings1:" + key, out var value)
                        ? value : "";
                return true;
            }
            return false;
        }

        /// <summary>
        /// A lazy iterator. It first yields the decrypted store if it reads, then each user.config
        /// newest first, reading only the Settings1 group. An unreadable store or a damaged XML
        /// file is skipped rather than yielded.
        /// </summary>
        internal static IEnumerable<Dictionary<string, string>> CameraSnapshots(
            string store, string oldRoot)
        {
            Dictionary<string, string> values = null;
            try
            {
                if (File.Exists(store))
                    values = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            File.ReadAllBytes(store), Entropy,
                            DataProtectionScope.CurrentUser)));
            }
            catch
            {
            }
            if (values != null) yield return values;
            foreach (var path in Directory.Exists(oldRoot)
                ? Directory.GetFiles(oldRoot, "user.config", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc).ToArray()
                : new string[0])
            {
                // Cleared so that a file that fails to parse does not yield the previous file's
                // values again.
                values = null;
                try
                {
                    var document = new XmlDocument();
                    document.XmlResolver = null;
                    using (var reader = XmlReader.Create(path,
                        new XmlReaderSettings
                        { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        document.Load(reader);
                    values = new Dictionary<string, string>();
                    foreach (XmlNode setting in document.SelectNodes(
                        "/configuration/userSettings/ValreDex.Settings1/setting"))
                        if (setting.Attributes["name"] != null)
                            values["ValreDex.Settings1:" + setting.Attributes["name"].Value]
                                = setting.SelectSingleNode("value")?.InnerText ?? "";
                }
                catch
                {
                    // One damaged historical file can be skipped safely.
                }
                if (values != null) yield return values;
            }
        }

        /// <summary>
        /// Converts every property of both groups to invariant-culture strings, where a null value
        /// becomes "". The result is encrypted for the current Windows user and written to a ".new"
        /// file first, so a failed write leaves the previous store intact.
        /// </summary>
        private static void Save()
        {
            var values = new Dictionary<string, string>();
            foreach (var group in Groups)
                foreach (SettingsProperty property in group.Properties)
                    values[group.GetType().FullName + ":" + property.Name] =
                        Convert.ToString(group[property.Name], CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(Store));
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(values)),
                Entropy, DataProtectionScope.CurrentUser);
            var replacement = Store + ".new";
            File.WriteAllBytes(replacement, encrypted);
            // File.Replace swaps in the new file when a store already exists, without keeping a
            // backup. The first save moves the file into place instead.
            if (File.Exists(Store)) File.Replace(replacement, Store, null);
            else File.Move(replacement, Store);
        }
    }

}
