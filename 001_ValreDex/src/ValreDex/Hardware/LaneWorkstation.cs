/*
 * Binds this Windows profile to one lane (IN or OUT) or to a development role for the signed-in
 * vendor, and drives that lane's hardware while the role is active. Start reads the saved JSON
 * role, showing the settings form if none exists. Run then takes an exclusive file lock, clears
 * the hub fence, stops saved cameras and loops over RFID, display, camera startup and controller
 * checks, while Renew rewrites a lease into the fence every two seconds. Every background task
 * captures its own CancellationTokenSource and acts only while that source still equals
 * `lifetime`, so a stale run cannot stop a newer one. Stop cancels the run, clears the fence and
 * stops RFID and displays.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    internal static class LaneWorkstation
    {
        /// <summary>
        /// Held by Renew while writing the lease and by Stop while clearing it, so a renewal cannot
        /// write a lease after Stop has reset `running`, `lifetime` and the fence.
        /// </summary>
        static readonly object fenceGate = new object();
        internal static string Status { get; private set; } = "Choose this PC's lane in Hardware settings";
        internal static string ControllerStatus { get; private set; } = "Not checked";
        /// <summary>
        /// Token source of the current run; null after Stop. Start, Run, Renew and the FormClosed
        /// handler compare their captured source with this field before acting.
        /// </summary>
        static System.Threading.CancellationTokenSource lifetime;
        /// <summary>
        /// `vendor` is captured at Start; Running compares it with the live vendor, so signing into
        /// another parking makes Running false and ends the loop and lease renewal.
        /// </summary>
        static string vendor, role, lease;
        /// <summary>
        /// `ownsFence` becomes true only after Run holds the station lock, so Stop clears the fence
        /// only when this process wrote it.
        /// </summary>
        static bool running, ownsFence;
        static DrabeVio.Dashboard dashboard;

        internal static bool Enabled => true;
        internal static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValreDex", "Desktop", "Workstation", "station.json");
        internal static string Role => role;
        internal static string Vendor => System.Convert.ToString(DrabeVio.Utils.GlobalData.VendorId);
        /// <summary>
        /// Requires the loop flag, the same vendor as at Start, and a signed-in (non-preview)
        /// session.
        /// </summary>
        internal static bool Running => running && vendor == Vendor && !DrabeVio.Utils.GlobalData.PreviewOnly;

        internal static bool IsLane(string value) => value == "IN" || value == "OUT";
        internal static bool AllowsRole(string selected, string lane) => IsLane(selected) && selected == lane;
        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`. Because Enabled is always true, this is `Running
        /// &amp;&amp; AllowsRole(role, lane)`: with role "IN", Allows("IN") is true and
        /// Allows("OUT") is false; with "DEVELOPMENT", both are false.
        /// </summary>
        internal static bool Allows(string lane) => !Enabled || Running && AllowsRole(role, lane);
        internal static string[] Lanes => Running && IsLane(role) ? new[] { role } : new string[0];

        /// <summary>
        /// Returns null when no file exists. It throws for a file over 4096 bytes, malformed JSON,
        /// schema other than 1, an unknown role, or a lane role saved for a different vendor. A
        /// DEVELOPMENT role is returned whatever vendor it was saved for.
        /// </summary>
        internal static string ReadRole(string path, string site)
        {
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 4096) throw new InvalidDataException("Review workstation settings.");
            var station = JObject.Parse(File.ReadAllText(path));
            // A missing or null schema casts to null, which also fails the `!= 1` test.
            if ((int?)station["schema"] != 1) throw new InvalidDataException("Review workstation settings.");
            var selected = (string)station["role"];
            if (!IsLane(selected) && selected != "DEVELOPMENT")
                throw new InvalidDataException("Choose IN, OUT or Development.");
            if (selected != "DEVELOPMENT" && (string)station["vendor"] != site)
                throw new InvalidDataException("This PC's hardware is saved for another parking. Use a separate Windows profile for a different site.");
            return selected;
        }

        internal static void SaveRole(string path, string site, string selected)
        {
            // The site must be a positive decimal integer of up to 32 digits with no leading zero:
            // "12" passes, while "0", "012" and null fail.
            if (!Regex.IsMatch(site ?? "", @"^[1-9][0-9]{0,31}$") || (!IsLane(selected) && selected != "DEVELOPMENT"))
                throw new InvalidDataException("Sign in and choose this PC's role.");
            // ReadRole skips the vendor check for a saved DEVELOPMENT file, so the explicit
            // comparison after it also blocks turning another vendor's development file into a
            // lane role.
            if (File.Exists(path) && selected != "DEVELOPMENT")
            {
                ReadRole(path, site);
                if ((string)JObject.Parse(File.ReadAllText(path))["vendor"] != site)
                    throw new InvalidDataException("Review the saved parking before enabling hardware.");
            }
            LocalAnprConnection.Write(path, new JObject {
                ["schema"] = 1, ["vendor"] = site, ["role"] = selected
            });
        }

        /// <summary>
        /// Persists the role but does not update the in-memory `role`; the new role is used only
        /// after a restart runs Start again.
        /// </summary>
        internal static void Save(string selected)
        {
            if (DrabeVio.Utils.GlobalData.PreviewOnly) throw new InvalidOperationException("Sign in before saving hardware settings.");
            var claim = Path.Combine(HardwareHub.Folder, "site-vendor.txt");
            // For lane roles, a claim file left by saved devices must name the current vendor.
            if (selected != "DEVELOPMENT" && File.Exists(claim) && File.ReadAllText(claim).Trim() != Vendor)
                throw new InvalidOperationException("Saved devices belong to another parking. Use that parking's Windows profile.");
            SaveRole(SettingsPath, Vendor, selected);
            if (role != selected)
            {
                Stop();
                Status = "Role saved. Restart ValreDex to use the " + selected + " setup.";
            }
        }

        /// <summary>
        /// Calls Stop first so any earlier run is cancelled and its fence released. Read errors
        /// become the Status text and leave hardware off.
        /// </summary>
        internal static void Start(Form owner)
        {
            Stop();
            vendor = Vendor;
            dashboard = owner as DrabeVio.Dashboard;
            try { role = ReadRole(SettingsPath, vendor); }
            catch (Exception x) { Status = x.Message; return; }
            if (role == null)
            {
                // Modal dialog; when it closes, the file is read again, so a role saved in the
                // dialog is picked up in the same call.
                using (var settings = new LaneWorkstationSettings(owner as DrabeVio.Dashboard))
                    settings.ShowDialog(owner);
                try { role = ReadRole(SettingsPath, vendor); }
                catch (Exception x) { Status = x.Message; return; }
            }
            if (role == null) { Status = "Hardware OFF · choose this PC's role"; return; }
            lifetime = new System.Threading.CancellationTokenSource();
            var source = lifetime;
            // The handler captures `source`, so closing the owner of an earlier Start cannot stop
            // a later run.
            owner.FormClosed += (s, e) => { if (lifetime == source) Stop(); };
            // Not awaited; Run handles its own exceptions and reports through Status.
            Run(source, vendor, role);
        }

        static async Task Run(System.Threading.CancellationTokenSource source, string site, string selected)
        {
            FileStream stationLock = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // FileShare.None makes this lock exclusive: a second ValreDex process in the same
                // Windows profile fails here and falls into the catch, so only one process drives
                // the lane hardware.
                stationLock = new FileStream(Path.Combine(Path.GetDirectoryName(SettingsPath), "active.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Stop or a newer Start may have happened while the lock was opening; returning
                // still lets the finally block release the lock.
                if (source.IsCancellationRequested || source != lifetime) return;
                // Before any async work, so an in-process predecessor cannot release later.
                ownsFence = true;
                HubLocal.WriteFence("", 0);
                await HubLocal.StopCameras(); // releases saved cameras before this station starts
                // Cancellable pause after the cameras are stopped. The vendor and lifetime are
                // checked again afterwards because they may have changed during the awaits.
                await Task.Delay(400, source.Token);
                if (source.IsCancellationRequested || site != Vendor || source != lifetime) return;
                // A development PC still holds the lock and has cleared the fence; the finally
                // block then calls Stop, which leaves Status unchanged.
                if (!IsLane(selected))
                {
                    Status = "Development PC · camera, RFID, controller and display are OFF";
                    return;
                }
                EnsureCameraSettings();
                running = true;
                // Each run gets a fresh lease id, so fence entries from different runs differ.
                lease = Guid.NewGuid().ToString("N");
                dashboard?.RestoreLaneController();
                Status = selected + " PC · direct connection · other lane runs on its own PC";
                // Started without awaiting so renewal runs alongside the loop. It ends once
                // Running is false or the lifetime changes, and is awaited after the loop.
                var fence = Renew(source);
                // MinValue makes the first pass start the camera and check the controller at once;
                // afterwards they repeat at most every 10 s and 30 s, on a 3 s loop.
                var camera = DateTime.MinValue;
                var controller = DateTime.MinValue;
                var displays = false;
                while (!source.IsCancellationRequested && site == Vendor)
                {
                    // RFID start is retried on every 3 s pass, and its failures are ignored.
                    try { RfidReaders.Start(RfidReaders.Load()); } catch { }
                    // Displays start once per run, not on every pass.
                    if (!displays)
                    {
                        TrafficLed.StartSaved(DrabeVio.Utils.GlobalData.ParkingName);
                        displays = true;
                    }
                    // Retry because CP Plus/ONVIF may take longer than one local scheduler pass.
                    if (DateTime.UtcNow >= camera)
                    {
                        camera = DateTime.UtcNow.AddSeconds(10);
                        LocalAnprStartup.Begin();
                    }
                    if (DateTime.UtcNow >= controller)
                    {
                        controller = DateTime.UtcNow.AddSeconds(30);
                        // Not awaited; CheckController catches its own errors and updates
                        // ControllerStatus when it completes.
                        CheckController(source, site);
                    }
                    // Cancellation makes this delay throw OperationCanceledException, which the
                    // first catch swallows.
                    await Task.Delay(3000, source.Token);
                }
                await fence;
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Other failures land here, including the lock being held by another process;
                // `ownsFence` is still false then, so Stop leaves the fence alone.
                if (source == lifetime) { Stop(); Status = "Hardware stopped · review workstation settings"; }
            }
            finally
            {
                if (source == lifetime) Stop(); // release fences on any exit path
                stationLock?.Dispose();
            }
        }

        static void EnsureCameraSettings()
        {
            EnsureCameraSettingsAt(LocalAnprConnection.SettingsPath, LocalAnprStartup.BundledFolder, role);
            LocalAnprStartup.InitializeBundled();
        }

        /// <summary>
        /// Moves camera settings into the dual-camera form, in which `lanes` holds IN and OUT
        /// objects, each with lane, studio_folder and connection_file. The folder is the top-level
        /// studio_folder if it is local, else the assigned lane's folder, else `bundled`. The file
        /// is written only when its text changed.
        /// </summary>
        internal static void EnsureCameraSettingsAt(string path, string bundled, string assigned)
        {
            if (!IsLane(assigned)) return;
            var settings = LocalAnprConnection.ReadFile(path);
            // ReadFile returning null for an existing file is treated as unreadable, not as
            // absent.
            if (settings == null && File.Exists(path)) throw new InvalidDataException("Review saved camera settings.");
            var before = settings == null ? null : settings.ToString();
            var dual = (bool?)settings?["dual_camera"] == true;
            var folder = (string)settings?["studio_folder"];
            if (!LocalAnprConnection.LocalPath(folder))
                folder = (string)settings?["lanes"]?[assigned]?["studio_folder"];
            if (!LocalAnprConnection.LocalPath(folder)) folder = bundled;
            // Non-dual data, or no file at all, is rebuilt. For example, with no file and role IN,
            // `lanes` starts empty and the loop below adds IN and OUT as disabled placeholders.
            if (!dual)
            {
                // Preserve a custom default only if this data was never dual.
                var legacy = settings == null ? null : (JObject)settings.DeepClone();
                settings = new JObject {
                    ["enabled"] = true, ["dual_camera"] = true, ["studio_folder"] = folder,
                    ["lanes"] = new JObject()
                };
                if (legacy != null)
                {
                    legacy.Remove("lanes");
                    legacy.Remove("dual_camera");
                    // A lane missing from legacy data is taken from the assigned role; either way
                    // it becomes the lane key, so the lane check below matches.
                    var lane = IsLane((string)legacy["lane"]) ? (string)legacy["lane"] : assigned;
                    legacy["lane"] = lane;
                    legacy["studio_folder"] = folder;
                    legacy["connection_file"] = LocalAnprConnection.Handshake(folder, lane);
                    settings["lanes"][lane] = legacy;
                }
            }
            // Dual data whose `lanes` is not an object is rejected rather than overwritten.
            if (!(settings["lanes"] is JObject)) throw new InvalidDataException("Review saved camera lanes.");
            foreach (var lane in new[] { "IN", "OUT" })
            {
                // A missing lane is added as disabled and not auto-started, so it can take the
                // default folder below.
                if (!(settings["lanes"][lane] is JObject cam))
                    settings["lanes"][lane] = cam = new JObject { ["enabled"] = false, ["auto_start"] = false };
                if (cam["lane"] != null && (string)cam["lane"] != lane)
                    throw new InvalidDataException("Saved camera lane does not match.");
                cam["lane"] = lane;
                // A lane that is enabled or set to auto-start must already have a local Studio
                // folder; only an inactive lane is given the default folder and handshake.
                if (!LocalAnprConnection.LocalPath((string)cam["studio_folder"]))
                {
                    if ((bool?)cam["enabled"] == true || (bool?)cam["auto_start"] == true)
                        throw new InvalidDataException("Choose the saved camera's Studio folder.");
                    cam["studio_folder"] = folder;
                    cam["connection_file"] = LocalAnprConnection.Handshake(folder, lane);
                }
            }
            if (settings.ToString() != before) LocalAnprConnection.Write(path, settings);
        }

        /// <summary>
        /// Every 2 s it writes the lease with a deadline 10 s ahead in Stopwatch ticks, which are
        /// monotonic; four renewals can be missed before the deadline passes.
        /// </summary>
        static async Task Renew(System.Threading.CancellationTokenSource source)
        {
            try
            {
                await KeepLeaseAlive(() =>
                {
                    lock (fenceGate)
                    {
                        if (source != lifetime || source.IsCancellationRequested || !Running) return;
                        HubLocal.WriteFence(lease, Stopwatch.GetTimestamp() + 10L * Stopwatch.Frequency);
                    }
                }, () => Running && source == lifetime, source.Token, 2000).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Any failure other than cancellation stops the hardware, so devices do not run
                // without a live lease.
                if (source == lifetime)
                {
                    Stop();
                    Status = "Hardware stopped · local connection watchdog could not renew";
                }
            }
        }

        /// <summary>
        /// `renew` runs before the first delay, and `active` is checked before each turn.
        /// Cancellation during a delay throws OperationCanceledException to the caller.
        /// </summary>
        internal static async Task KeepLeaseAlive(Action renew, Func<bool> active,
            System.Threading.CancellationToken token, int intervalMilliseconds)
        {
            while (!token.IsCancellationRequested && active())
            {
                renew();
                await Task.Delay(intervalMilliseconds, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uses the saved ZKT setup when present; otherwise it asks the dashboard, or reports not
        /// configured when there is none.
        /// </summary>
        static async Task CheckController(System.Threading.CancellationTokenSource source, string site)
        {
            try
            {
                var saved = ZktSetupStore.ForAccount(BarrierControl.Scope).Load();
                if (saved == null)
                {
                    ControllerStatus = dashboard == null ? "Not configured" : await dashboard.CheckLaneController();
                    return;
                }
                var current = await ZktConnection.Check(saved.Address);
                // The result is discarded if the run was cancelled or the vendor changed during
                // the network check.
                if (!source.IsCancellationRequested && site == Vendor)
                    ControllerStatus = saved.SameDevice(current)
                        ? "Connected · " + current.Address + ":4370"
                        : "Controller identity changed · review setup";
            }
            catch
            {
                if (!source.IsCancellationRequested)
                    ControllerStatus = "Offline / busy · checking again automatically";
            }
        }

        /// <summary>
        /// Can be called repeatedly: `lifetime` is null-checked, and the fence is cleared only
        /// while `ownsFence` is set. Errors from clearing the fence are ignored. RFID and displays
        /// are stopped outside the lock.
        /// </summary>
        internal static void Stop()
        {
            lock (fenceGate)
            {
                running = false;
                lifetime?.Cancel();
                lifetime = null;
                if (ownsFence) { ownsFence = false; try { HubLocal.WriteFence("", 0); } catch { } }
            }
            RfidReaders.Stop();
            TrafficLed.Stop();
        }
    }

    /// <summary>
    /// Modal setup form for this PC's role. Device dialogs open only while the workstation is
    /// running, and a label refreshes device health every 1.5 s.
    /// </summary>
    internal sealed class LaneWorkstationSettings : Form
    {
        internal LaneWorkstationSettings(DrabeVio.Dashboard dashboard)
        {
            var vendor = LaneWorkstation.Vendor;
            Text = "ValreDex · This PC and lane devices"; Name = "LaneWorkstationSetup";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 590);
                MinimumSize = new Size(620, 540);
                Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
                var rows = new TableLayoutPanel {
                    Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(22), AutoScroll = true
                };
                rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                Controls.Add(rows);
                Action<Control, int> add = (control, height) => {
                    int row = rows.RowCount++;
                    rows.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                    control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 0, 0, 8);
                    rows.Controls.Add(control, 0, row);
                };
                add(new Label { Text = "This PC's parking lane", Font = new Font(Font.FontFamily, 20, FontStyle.Bold) }, 50);
                add(new Label { Text = "Choose once on each gate PC. IN and OUT connect independently to their own camera, RFID reader, controller output and traffic display. Each site's IP addresses are saved on its PC." }, 68);
                var role = new ComboBox { Name = "WorkstationRole", DropDownStyle = ComboBoxStyle.DropDownList };
                role.Items.AddRange(new object[] { "IN PC", "OUT PC", "Development / hardware OFF" });
                string current = null;
                // An unreadable settings file leaves the role unselected (-1) instead of failing
                // the form.
                try { current = LaneWorkstation.ReadRole(LaneWorkstation.SettingsPath, vendor); } catch { }
                role.SelectedIndex = current == "IN" ? 0 : current == "OUT" ? 1 : current == "DEVELOPMENT" ? 2 : -1;
                add(role, 44);
                var note = new Label { Name = "WorkstationStatus", Text = LaneWorkstation.Status };
                var save = new Button { Name = "SaveWorkstationRole", Text = "Save this PC's role", FlatStyle = FlatStyle.Flat };
                save.Click += (s, e) => {
                    try {
                        if (role.SelectedIndex < 0) throw new InvalidOperationException("Choose this PC's role first.");
                        // Role is null when no role was loaded at Start, so the first save closes
                        // the dialog and lets Start read the new file.
                        bool first = LaneWorkstation.Role == null;
                        // Maps the combo index to the stored value in the same order as the items.
                        LaneWorkstation.Save(new[] { "IN", "OUT", "DEVELOPMENT" }[role.SelectedIndex]);
                        note.Text = LaneWorkstation.Status;
                        if (first) Close();
                    }
                    catch (Exception x) { note.Text = x.Message; }
                };
                add(save, 44); add(note, 62);
                Action<string, string, Action> button = (name, text, action) => {
                    var item = new Button { Name = name, Text = text, FlatStyle = FlatStyle.Flat };
                    item.Click += (s, e) => {
                        try {
                            // Device setup needs a running IN or OUT station, which exists only
                            // after saving and restarting.
                            if (!LaneWorkstation.Running)
                                throw new InvalidOperationException("Save IN or OUT, close setup and restart ValreDex before connecting devices.");
                            action();
                        }
                        catch (Exception x) { note.Text = x.Message; }
                    };
                    add(item, 43);
                };
                button("LaneCameraSetup", "Camera · CP Plus / ONVIF · IP, secure pairing and auto-start", () => {
                    using (var setup = new LocalAnprSettings(LocalAnprConnection.SettingsPath, LaneWorkstation.Role))
                        setup.ShowDialog(this);
                });
                button("LaneRfidSetup", "RFID reader · IP, port and protocol", () => {
                    using (var setup = new Form()) {
                        setup.Text = LaneWorkstation.Role + " RFID reader"; setup.Size = new Size(1000, 540);
                        setup.StartPosition = FormStartPosition.CenterParent;
                        setup.Controls.Add(new MultiReaderSettings());
                        setup.ShowDialog(this);
                    }
                });
                button("LaneControllerSetup", "Controller · ZKT / Door59 · connection and barrier settings", () => {
                    using (var setup = new BarrierSettings(dashboard, BarrierControl.Store, BarrierControl.Scope)) setup.ShowDialog(this);
                });
                button("LaneDisplaySetup", "Traffic display · SE-1050 · IP, port and parking name", () => {
                    using (var setup = new TrafficLedSettings(false)) setup.ShowDialog(this);
                });
                var health = new Label { Name = "LaneDeviceHealth" };
                add(health, 80);
                var timer = new Timer { Interval = 1500 };
                Action refresh = () => {
                    if (!LaneWorkstation.Running) { health.Text = LaneWorkstation.Status; return; }
                    try {
                        // Lists only RFID readers and displays whose lane matches this PC's role.
                        var rfid = RfidReaders.Load().Where(x => LaneWorkstation.Allows(x.Lane)).Select(x => x.IP + " · " + RfidReaders.Status(x));
                        var display = new TrafficLedStore(null).Load().Displays.Where(x => LaneWorkstation.Allows(x.Lane)).Select(x => x.IP + " · " + TrafficLed.Status(x));
                        health.Text = "RFID: " + string.Join(", ", rfid) + "\nDisplay: " + string.Join(", ", display) +
                            "\nController: " + LaneWorkstation.ControllerStatus;
                    } catch { health.Text = "Open device setup to review saved IP addresses."; }
                };
                timer.Tick += (s, e) => refresh();
                Shown += (s, e) => { refresh(); timer.Start(); };
                // The timer is disposed with the form so ticks stop after closing.
                FormClosed += (s, e) => timer.Dispose();
            ValreDex.Utils.LightTheme.Apply(this);
        }
    }
}
