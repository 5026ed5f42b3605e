/*
 * Shows a dialog for one camera lane where the user picks a local ANPR Studio folder, launches
 * Studio from it, links the desktop app to it, and starts or stops a saved camera through Studio.
 * The constructor builds the layout, loads the lane's saved settings and wires the handlers. After
 * the form is shown, a two-second timer and the Shown event call RefreshStatus, which resolves a
 * connection from the folder's handshake, asks Studio for "/api/state" and then
 * "/api/desktop/camera", and passes the reply to ApplyCameraSnapshot. UpdateCameraButtons rebuilds
 * every control's enabled state from the last snapshot, the saved link and the commanding flag. A
 * shared version counter lets user actions and Dispose make older async replies stale, and the
 * checking, opening and commanding flags stop overlapping calls.
 */
namespace ValreDex.Hardware
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// One instance serves one lane, or no lane, against one settings file; a nested instance can
    /// be opened for the other lane.
    /// </summary>
    internal sealed class LocalAnprSettings : Form
    {
        private readonly TextBox folder = new TextBox { Name = "StudioFolder", ReadOnly = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 12, 6) };
        private readonly Label status = new Label { Name = "StudioStatus", Text = "Select your ANPR Studio folder to get started.", AutoSize = true, ForeColor = Color.FromArgb(80, 100, 130), MaximumSize = new Size(600, 0) };
        private readonly Label connectionStatus = new Label { Name = "DesktopLinkStatus", AutoSize = true, ForeColor = Color.FromArgb(30, 100, 190), Text = "Desktop link is off" };
        private readonly Button open = Button("Open ANPR Studio", "OpenStudio");
        private readonly Button connect = Button("Connect to ValreDex", "ConnectDesktop");
        private readonly Button disconnect = Button("Disconnect", "DisconnectDesktop");
        private readonly Button browse = Button("Browse...", "BrowseStudio");
        private readonly Button startCamera = Button("Start camera", "StartCamera");
        private readonly Button stopCamera = Button("Stop camera", "StopCamera");
        private readonly ComboBox cameras = new ComboBox { Name = "SavedCamera", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Display", Margin = new Padding(0, 4, 0, 8) };
        private readonly CheckBox forward = new CheckBox { Name = "CameraForwarding", Text = "Send confirmed camera reads to ValreDex", AutoSize = true, Margin = new Padding(0, 4, 0, 8) };
        private readonly Label cameraStatus = new Label { Name = "CameraControlStatus", AutoSize = true, Text = "Open Studio to load saved cameras.", MaximumSize = new Size(650, 0), Margin = new Padding(0, 0, 0, 6) };
        private readonly Label cameraFeedback = new Label { Name = "CameraFeedback", AutoSize = true, ForeColor = Color.FromArgb(115, 75, 20), MaximumSize = new Size(650, 0), Margin = new Padding(0, 0, 0, 10) };
        private readonly CheckBox autoStart = new CheckBox { Name = "CameraAutoStart", Text = "Start selected camera when ValreDex opens", AutoSize = true, Margin = new Padding(0, 10, 0, 6) };
        private readonly CheckBox autoForward = new CheckBox { Name = "AutoStartForwarding", Text = "Send confirmed reads after auto-start", AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
        private readonly Button saveStartup = Button("Save auto-start", "SaveAutoStart");
        private readonly Label startupStatus = new Label { Name = "AutoStartStatus", AutoSize = true, MaximumSize = new Size(650, 0), ForeColor = Color.FromArgb(30, 100, 150), Margin = new Padding(0, 4, 0, 10) };
        /// <summary>
        /// A WinForms timer fires on the UI thread, so its handler can update controls directly; it
        /// starts in Shown and is stopped in Dispose.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 2000 };
        private readonly string settingsPath;
        /// <summary>
        /// Null when no lane applies. It is passed unchanged to every settings read and save, to
        /// the handshake lookup and to the Studio launch arguments.
        /// </summary>
        private readonly string lane;
        /// <summary>
        /// Holds the saved auto-start camera id; ApplyCameraSnapshot uses it to pick a selection
        /// when nothing is selected yet, and SaveStartup updates it.
        /// </summary>
        private string startupProfile;
        /// <summary>
        /// The last accepted camera snapshot and the connection it came from are set together and
        /// cleared together by CameraOffline; CameraCommand does nothing while either is null.
        /// </summary>
        private JObject cameraSnapshot;
        private JObject cameraConnection;
        /// <summary>
        /// Compact JSON of the last profiles array; the combo box is rebuilt only when this text
        /// changes, so the user's selection is not reset on every two-second refresh.
        /// </summary>
        private string profileSignature;
        /// <summary>
        /// Re-entrancy flags: checking covers RefreshStatus, opening covers OpenStudio, and
        /// commanding covers CameraCommand; while commanding, RefreshStatus is skipped and most
        /// controls are disabled.
        /// </summary>
        private bool checking;
        private bool opening;
        private bool commanding;
        /// <summary>
        /// Generation counter: each async operation copies it before awaiting and drops its result
        /// if it changed. Browse, Disconnect, Connect, CameraCommand and Dispose increment it. For
        /// example, a refresh that captured 5 is ignored once a browse has moved the counter to 6.
        /// </summary>
        private int version;

        /// <summary>
        /// Uses the shared settings path, and opens the IN lane first when dual-camera mode is on.
        /// </summary>
        internal LocalAnprSettings() : this(LocalAnprConnection.SettingsPath, LocalAnprConnection.DualCamera() ? "IN" : null) { }

        internal LocalAnprSettings(string path, string direction = null)
        {
            settingsPath = path;
            // When lane-workstation mode is on, this PC's role replaces the requested direction,
            // and a role that is not allowed throws before any control is built.
            lane = LaneWorkstation.Enabled ? LaneWorkstation.Role : direction;
            if (LaneWorkstation.Enabled && !LaneWorkstation.Allows(lane)) throw new InvalidOperationException("Choose this PC lane and restart before opening camera setup.");
            Text = "ValreDex - Local ANPR" + (lane == null ? "" : " · " + lane + " camera");
            Name = "LocalAnprSettings";
            ClientSize = new Size(760, 680);
            MinimumSize = new Size(580, 560);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(243, 247, 253);

            Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20) };
            TableLayoutPanel layout = new TableLayoutPanel { Tag = "modern-ui", Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 16 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label headline = new Label { Text = "Your camera. Local intelligence.", AutoSize = true, Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = Color.FromArgb(20, 45, 80), Margin = new Padding(0, 0, 0, 8) };
            layout.Controls.Add(headline);
            Button setup = Button("Set up IN + OUT cameras", "DualCameraSetup");
            // Launches the dual-camera setup tool from HardwareTools under the app folder; any
            // failure, including a missing file, only shows a reinstall hint.
            setup.Click += delegate
            {
                try
                {
                    string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HardwareTools", "ValreDex-Dual-Camera-Setup.exe");
                    if (!File.Exists(tool)) throw new FileNotFoundException();
                    Process.Start(new ProcessStartInfo(tool) { UseShellExecute = true });
                }
                catch { status.Text = "Reopen the latest ValreDex installer to restore camera setup tools."; }
            };
            // In lane-workstation mode the dual setup button is hidden, and the headline names
            // this PC's lane.
            if (!LaneWorkstation.Enabled) layout.Controls.Add(setup);
            else headline.Text = lane + " camera · this PC only";

            // With a lane but no lane-workstation mode, a button opens the other lane's dialog
            // modally with the same settings path. Any lane other than "IN" maps to "IN" here.
            if (lane != null && !LaneWorkstation.Enabled)
            {
                headline.Text = lane + " camera · separate lane";
                string otherLane = lane == "IN" ? "OUT" : "IN";
                Button otherLaneSetup = Button("Open " + otherLane + " camera setup", "OtherLaneSetup");
                // The nested dialog is disposed as soon as ShowDialog returns.
                otherLaneSetup.Click += delegate { using (LocalAnprSettings other = new LocalAnprSettings(settingsPath, otherLane)) other.ShowDialog(this); };
                layout.Controls.Add(otherLaneSetup);
            }
            layout.Controls.Add(new Label { AutoSize = true, Text = "VALREDEX ANPR  /  LOCAL PILOT", ForeColor = Color.FromArgb(30, 105, 215), Margin = new Padding(0, 0, 0, 14) });
            layout.Controls.Add(new Label { AutoSize = true, Text = "ANPR Studio folder", Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) });
            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 44, ColumnCount = 2, Margin = new Padding(0, 0, 0, 18) };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
            fields.Controls.Add(folder, 0, 0);
            fields.Controls.Add(browse, 1, 0);
            layout.Controls.Add(fields);
            status.Margin = new Padding(0, 0, 0, 8);
            layout.Controls.Add(status);
            connectionStatus.Margin = new Padding(0, 0, 0, 12);
            layout.Controls.Add(connectionStatus);

            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 0, 0, 12) };
            open.BackColor = Color.FromArgb(30, 108, 232);
            open.ForeColor = Color.White;
            buttons.Controls.AddRange(new Control[] { open, connect, disconnect });
            layout.Controls.Add(buttons);
            layout.Controls.Add(new Label { AutoSize = true, Text = "Saved camera", Font = new Font(Font, FontStyle.Bold) });
            layout.Controls.Add(cameras);
            layout.Controls.Add(cameraStatus);
            layout.Controls.Add(forward);
            FlowLayoutPanel cameraButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 0, 0, 6) };
            startCamera.BackColor = Color.FromArgb(15, 125, 90);
            startCamera.ForeColor = Color.White;
            cameraButtons.Controls.AddRange(new Control[] { startCamera, stopCamera });
            layout.Controls.Add(cameraButtons);
            layout.Controls.Add(cameraFeedback);
            cameraFeedback.Visible = false;
            // Keeps the feedback label hidden while its text is empty, so it takes no space until
            // a command reports something.
            cameraFeedback.TextChanged += delegate { cameraFeedback.Visible = !string.IsNullOrEmpty(cameraFeedback.Text); };
            layout.Controls.Add(autoStart);
            layout.Controls.Add(autoForward);
            layout.Controls.Add(saveStartup);
            layout.Controls.Add(startupStatus);
            layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(610, 0), ForeColor = Color.FromArgb(30, 125, 90), Text = "Use Studio to change cameras, lanes or scan areas. Recognition stays on this PC. Configure automatic car entry / paid exit from the IN / OUT camera panel." });
            page.Controls.Add(layout);
            Controls.Add(page);
            // Re-wraps every label to the layout width less 12, with 300 as the floor. For
            // example, a width of 612 gives labels a maximum width of 600, while a width of 250
            // still gives 300.
            layout.SizeChanged += delegate
            {
                int wrap = Math.Max(300, layout.ClientSize.Width - 12);
                foreach (Control item in layout.Controls) if (item is Label) ((Label)item).MaximumSize = new Size(wrap, 0);
            };

            // Missing settings leave the defaults through the null-conditional reads. Any read
            // error is swallowed so the dialog still opens with empty fields.
            try
            {
                JObject settings = LocalAnprConnection.ReadSettings(path, lane);
                folder.Text = (string)settings?["studio_folder"] ?? "";
                autoStart.Checked = (bool?)settings?["auto_start"] == true;
                autoForward.Checked = (bool?)settings?["auto_start_forward"] == true;
                startupProfile = (string)settings?["auto_start_profile"];
                startupStatus.Text = autoStart.Checked ? "Auto-start saved · uses the selected camera's saved lane and scan area." : "Auto-start is off.";
            }
            catch { }
            // When the saved folder has no Python runtime but the bundled folder does, the bundled
            // folder is shown instead.
            if (PythonFor(folder.Text) == null && PythonFor(LocalAnprStartup.BundledFolder) != null) folder.Text = LocalAnprStartup.BundledFolder;

            // Increments version before changing the folder, so a refresh still running for the
            // old folder is discarded; the new refresh is started without awaiting it.
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the ValreDex ANPR folder containing valredex_anpr and models", SelectedPath = folder.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { version++; folder.Text = dialog.SelectedPath; _ = RefreshStatus(); }
            };
            open.Click += async delegate { await OpenStudio(); };
            connect.Click += async delegate { await Connect(); };
            // Keeps the saved folder (or the current text if none is saved) and writes the link as
            // disabled. Version is incremented first so a pending refresh cannot overwrite the new
            // status.
            disconnect.Click += delegate
            {
                version++;
                try
                {
                    string savedFolder = (string)LocalAnprConnection.ReadSettings(settingsPath, lane)?["studio_folder"] ?? folder.Text;
                    LocalAnprConnection.Save(settingsPath, savedFolder, false, lane);
                    connectionStatus.Text = "Desktop link is off"; _ = RefreshStatus();
                }
                catch { status.Text = "Could not save this setting. Check the selected folder."; }
            };
            // Start, Save and forwarding rules depend on the selection and both check boxes, so
            // any change to them recomputes the buttons.
            cameras.SelectedIndexChanged += delegate { UpdateCameraButtons(); };
            forward.CheckedChanged += delegate { UpdateCameraButtons(); };
            autoStart.CheckedChanged += delegate { UpdateCameraButtons(); };
            saveStartup.Click += delegate { SaveStartup(); };
            startCamera.Click += async delegate { await CameraCommand("start"); };
            stopCamera.Click += async delegate { await CameraCommand("stop"); };
            UpdateCameraButtons();
            timer.Tick += async delegate { await RefreshStatus(); };
            // Polling begins only after the form is shown, so no refresh touches controls before
            // the window exists.
            Shown += async delegate { timer.Start(); await RefreshStatus(); };
        }

        /// <summary>
        /// Incrementing version here makes any pending continuation see a changed run, in addition
        /// to its IsDisposed check.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { version++; timer.Stop(); timer.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The method is named Button, like the type. Inside this class a call such as Button(text,
        /// name) binds to this method, while "new Button" still builds the control.
        /// </summary>
        private static Button Button(string text, string name)
        {
            return new Button { Text = text, Name = name, AutoSize = true, Height = 38, Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 0, 10, 6) };
        }

        /// <summary>
        /// Kept as an internal static pass-through so other code can use the same Python lookup.
        /// </summary>
        internal static string PythonFor(string directory) { return LocalAnprStartup.PythonFor(directory); }

        /// <summary>
        /// Wraps the folder's lane handshake in an enabled config and lets Resolve turn it into a
        /// connection. Callers treat a null result as Studio not running.
        /// </summary>
        private JObject ConnectionFor(string directory)
        {
            return LocalAnprConnection.Resolve(new JObject { ["enabled"] = true, ["connection_file"] = LocalAnprConnection.Handshake(directory, lane) });
        }

        /// <summary>
        /// Skips the whole run while another refresh or a camera command is in progress, or after
        /// disposal, so timer ticks never stack up.
        /// </summary>
        private async Task RefreshStatus()
        {
            if (checking || commanding || IsDisposed) return;
            // The folder text is captured now because the user may browse to another folder while
            // the requests are awaited.
            checking = true; int run = version; string selectedFolder = folder.Text;
            try
            {
                JObject saved;
                // Any failure below, whether a request error, a malformed reply or an
                // InvalidDataException from ApplyCameraSnapshot, marks Studio offline unless the
                // run is already stale.
                try
                {
                    saved = LocalAnprConnection.ReadSettings(settingsPath, lane);
                    bool enabled = (bool?)saved?["enabled"] == true;
                    // Folder paths are compared case-insensitively, so "C:\Studio" and "c:\studio"
                    // both count as the linked folder.
                    bool selectedLinked = enabled && string.Equals((string)saved?["studio_folder"], selectedFolder, StringComparison.OrdinalIgnoreCase);
                    connectionStatus.Text = enabled ? "Desktop link enabled - waiting for fresh camera reads" : "Desktop link is off";
                    if (enabled && !selectedLinked) connectionStatus.Text = "Desktop is linked to a different Studio folder";
                    JObject connection = ConnectionFor(selectedFolder);
                    // Returning here still runs the outer finally, so checking is cleared.
                    if (connection == null) { status.Text = string.IsNullOrWhiteSpace(selectedFolder) ? "Select your ANPR Studio folder to get started." : "Studio is not running. Use Open ANPR Studio."; connect.Enabled = false; CameraOffline(); return; }
                    JObject state = await Task.Run(() => LocalAnprConnection.Request(connection, "/api/state"));
                    // After each await, the result is dropped if the form closed or a user action
                    // bumped version.
                    if (IsDisposed || run != version) return;
                    // When Studio is not ready, its error text is shown, or a loading message if
                    // it gave none.
                    status.Text = (bool?)state["ready"] != true ? (string)state["error"] ?? "Studio is loading its local OCR models..." : "Studio ready - " + (string)state["status"];
                    connect.Enabled = (bool?)state["ready"] == true;
                    if (selectedLinked) connectionStatus.Text = "Desktop link enabled - " + ((bool?)state["export"] == true ? "camera forwarding on" : "camera forwarding off in Studio");
                    Version studioVersion;
                    // Camera control needs Studio 0.3.3 or later, and a missing or unparsable
                    // version counts as too old. For example, "0.3.2" stops here, while "0.3.10"
                    // parses as 0.3.10 and passes.
                    if (!Version.TryParse((string)state["version"], out studioVersion) || studioVersion < new Version(0, 3, 3)) { CameraOffline(); cameraStatus.Text = "Update ANPR Studio to 0.3.3 to start cameras here."; return; }
                    JObject snapshot = await Task.Run(() => LocalAnprConnection.Request(connection, "/api/desktop/camera"));
                    if (!IsDisposed && run == version) ApplyCameraSnapshot(connection, snapshot);
                }
                catch { if (!IsDisposed && run == version) { status.Text = "Studio is offline. Open it to reconnect."; connect.Enabled = false; CameraOffline(); } }
            }
            finally { checking = false; }
        }

        private void CameraOffline()
        {
            cameraSnapshot = cameraConnection = null;
            cameraStatus.Text = "Open Studio to load saved cameras.";
            UpdateCameraButtons();
        }

        /// <summary>
        /// Validates before changing anything. Profiles must be an array of at most 12 entries,
        /// state must be an object, and run_id must be present and not negative; otherwise it
        /// throws for the caller's catch to handle.
        /// </summary>
        private void ApplyCameraSnapshot(JObject connection, JObject snapshot)
        {
            JArray profiles = snapshot["profiles"] as JArray;
            JObject state = snapshot["state"] as JObject;
            if (profiles == null || profiles.Count > 12 || state == null || snapshot["run_id"] == null || (long?)snapshot["run_id"] < 0) throw new InvalidDataException("Invalid camera status.");
            // Formatting.None gives a stable compact string, so an unchanged profile list produces
            // the same signature.
            string incoming = profiles.ToString(Newtonsoft.Json.Formatting.None);
            if (incoming != profileSignature)
            {
                // Keeps the current selection by id across rebuilds, and falls back to the saved
                // auto-start profile.
                string selected = (cameras.SelectedItem as CameraChoice)?.Id ?? startupProfile;
                CameraChoice[] choices = profiles.Select(p => new CameraChoice { Id = (string)p["id"], Name = (string)p["name"], Lane = (string)p["lane"] }).ToArray();
                // Every id must be exactly 32 lowercase hex characters, every name must be
                // non-blank and at most 60 characters, and every lane must be IN or OUT. A single
                // bad entry rejects the whole snapshot before the list is touched.
                if (choices.Any(p => !System.Text.RegularExpressions.Regex.IsMatch(p.Id ?? "", "^[a-f0-9]{32}$") || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 60 || (p.Lane != "IN" && p.Lane != "OUT"))) throw new InvalidDataException("Invalid saved camera.");
                // Reselects the previous id if it is still listed, otherwise the only profile when
                // there is exactly one, otherwise nothing. For example, two profiles without the
                // old id leave no selection.
                cameras.Items.Clear(); cameras.Items.AddRange(choices); cameras.SelectedItem = choices.FirstOrDefault(p => p.Id == selected) ?? (choices.Length == 1 ? choices[0] : null);
                profileSignature = incoming;
            }
            cameraSnapshot = snapshot; cameraConnection = connection;
            bool active = (bool?)state["active"] == true;
            // In camera mode the forwarding box mirrors Studio's export flag; setting Checked
            // raises CheckedChanged, which updates the buttons. Any other active mode, or a
            // running probe, reports another source; with no profiles it asks the user to add one.
            if (active && (string)state["mode"] == "camera")
            {
                forward.Checked = (bool?)state["export"] == true;
                cameraStatus.Text = (string)state["lane"] + " camera · " + ((string)state["camera_health"] ?? "running") + (forward.Checked ? " · forwarding on" : " · forwarding off");
            }
            else cameraStatus.Text = active ? "Studio is using another source. Stop it in Studio first." : (bool?)state["probe_running"] == true ? "Studio is using another source. Stop it in Studio first." : profiles.Count == 0 ? "No saved camera. Add one in ANPR Studio first." : "Camera stopped. Select a saved camera to start.";
            UpdateCameraButtons();
        }

        /// <summary>
        /// Enabled states are derived from the last snapshot, the saved link for this folder and
        /// the commanding flag.
        /// </summary>
        private void UpdateCameraButtons()
        {
            JToken state = cameraSnapshot?["state"];
            bool active = (bool?)state?["active"] == true;
            // "Stopped" requires a snapshot whose state is neither active nor probing, so with no
            // snapshot the camera picker stays disabled.
            bool visibleStopped = state != null && !active && (bool?)state["probe_running"] != true;
            bool desktopLinked = false;
            // The link is read from disk on each call; a read failure counts as not linked.
            try { JObject settings = LocalAnprConnection.ReadSettings(settingsPath, lane); desktopLinked = (bool?)settings?["enabled"] == true && string.Equals((string)settings?["studio_folder"], folder.Text, StringComparison.OrdinalIgnoreCase); } catch { }
            cameras.Enabled = forward.Enabled = visibleStopped && !commanding;
            // Because the && chain short-circuits, state is indexed only when visibleStopped has
            // already proved it non-null. Forwarding is allowed only when the desktop is linked to
            // this exact folder.
            startCamera.Enabled = visibleStopped && (bool?)state["ready"] == true && cameras.SelectedItem != null && !commanding && (!forward.Checked || desktopLinked);
            stopCamera.Enabled = active && (string)state["mode"] == "camera" && !commanding;
            browse.Enabled = open.Enabled = disconnect.Enabled = !commanding;
            // Connect reads readiness from the camera snapshot's state, so it stays disabled while
            // no snapshot exists.
            connect.Enabled = state != null && (bool?)state["ready"] == true && !commanding;
            autoStart.Enabled = !commanding;
            autoForward.Enabled = autoStart.Checked && !commanding;
            // Turning auto-start off can always be saved; turning it on needs a linked folder and
            // a selected camera.
            saveStartup.Enabled = !commanding && (!autoStart.Checked || (desktopLinked && cameras.SelectedItem != null));
        }

        /// <summary>
        /// Saves the selected camera id, or null, with both auto-start choices for this lane. If
        /// saving fails, the status tells the user to connect the folder and pick a camera.
        /// </summary>
        private void SaveStartup()
        {
            try
            {
                CameraChoice camera = cameras.SelectedItem as CameraChoice;
                LocalAnprConnection.SaveStartup(settingsPath, folder.Text, camera != null ? camera.Id : null, autoStart.Checked, autoForward.Checked, lane);
                // The cached profile is cleared when auto-start is off, so a later list rebuild no
                // longer prefers it.
                startupProfile = autoStart.Checked ? camera.Id : null;
                startupStatus.Text = autoStart.Checked ? "Saved · " + camera.Name + " · " + camera.Lane + (autoForward.Checked ? " · forwarding on" : " · preview only") + "\nStarts next time ValreDex opens; an active source stays unchanged." : "Auto-start is off.";
            }
            catch { startupStatus.Text = "Could not save auto-start. Connect this Studio folder and select a saved camera first."; }
        }

        /// <summary>
        /// Re-checks the button states, so a click that reaches here after the state changed is
        /// ignored under the same rules.
        /// </summary>
        private async Task CameraCommand(string action)
        {
            if (commanding || cameraSnapshot == null || cameraConnection == null || (action == "start" && !startCamera.Enabled) || (action == "stop" && !stopCamera.Enabled)) return;
            JObject connection = cameraConnection; string selectedFolder = folder.Text;
            // Echoes the connection's session and the snapshot's run_id, tying the command to the
            // Studio run the user last saw.
            JObject command = new JObject { ["session"] = (string)connection["session"], ["run_id"] = (long)cameraSnapshot["run_id"], ["action"] = action };
            if (action == "start") { command["profile_id"] = (cameras.SelectedItem as CameraChoice).Id; command["forward"] = forward.Checked; }
            // The pre-increment invalidates any refresh in flight. Setting commanding first makes
            // UpdateCameraButtons disable the controls while the command runs.
            commanding = true; int run = ++version; UpdateCameraButtons(); cameraFeedback.Text = action == "start" ? "Starting saved camera..." : "Stopping camera...";
            // The finally block clears commanding and then forces a refresh, because timer
            // refreshes were skipped while the command ran.
            try
            {
                // Before sending, the command is aborted unless LocalAnprPreview.Same reports the
                // stored connection and one freshly resolved for the folder as the same.
                if (!LocalAnprPreview.Same(connection, ConnectionFor(selectedFolder))) throw new InvalidDataException();
                JObject result = await Task.Run(() => LocalAnprConnection.Request(connection, "/api/desktop/camera", command));
                if (IsDisposed || run != version) return;
                // The reply is treated as a new snapshot and goes through the same validation; a
                // rejected reply shows the "not confirmed" feedback.
                ApplyCameraSnapshot(connection, result);
                cameraFeedback.Text = action == "start" ? "Start accepted. Live status appears above when a frame arrives." : "Camera stopped. Waiting for the stream to close.";
            }
            catch { if (!IsDisposed && run == version) cameraFeedback.Text = "Action not confirmed. Check current status before trying again; it may have changed in Studio."; }
            finally { commanding = false; if (!IsDisposed) { UpdateCameraButtons(); await RefreshStatus(); } }
        }

        /// <summary>
        /// The opening flag and the disabled button block double launches; the finally block
        /// restores both on every exit path.
        /// </summary>
        private async Task OpenStudio()
        {
            if (opening) return;
            opening = true; open.Enabled = false;
            try
            {
                string directory = folder.Text;
                string python = PythonFor(directory);
                // Returning here still runs the finally block, which re-enables the Open button.
                if (python == null) { status.Text = "ANPR files are missing. Use Check for Update to repair the complete ValreDex installation."; return; }

                bool running = false;
                // Probes any instance the handshake already points at; if it answers, the launch
                // is skipped and only the polling below runs.
                JObject existing = ConnectionFor(directory);
                if (existing != null)
                {
                    try { await Task.Run(() => LocalAnprConnection.Request(existing, "/api/state")); running = true; }
                    catch { }
                }
                if (!running)
                {
                    // Starts Python with the lane's arguments from the chosen folder, with no
                    // window.
                    ProcessStartInfo start = new ProcessStartInfo(python, LocalAnprStartup.Arguments(lane));
                    start.WorkingDirectory = directory;
                    start.UseShellExecute = false;
                    start.CreateNoWindow = true;
                    start.WindowStyle = ProcessWindowStyle.Hidden;
                    // Only the Process handle is disposed here; the started process is not
                    // stopped.
                    using (Process.Start(start)) { }
                    status.Text = "Starting local ANPR Studio...";
                }

                // Polls up to 30 times, 500 ms apart (about 15 seconds plus request time), until a
                // handshake resolves and "/api/state" answers.
                for (int attempt = 0; attempt < 30 && !IsDisposed; attempt++)
                {
                    JObject connection = ConnectionFor(directory);
                    if (connection != null)
                    {
                        try
                        {
                            await Task.Run(() => LocalAnprConnection.Request(connection, "/api/state"));
                            if (IsDisposed) return;
                            // The link is saved automatically only for the bundled folder; other
                            // folders still need Connect.
                            if (string.Equals(directory, LocalAnprStartup.BundledFolder, StringComparison.OrdinalIgnoreCase)) LocalAnprConnection.Save(settingsPath, directory, true, lane);
                            // The browser window is shown with this form as its owner, using the
                            // port from the resolved connection.
                            LocalAnprBrowser browser = new LocalAnprBrowser((int)connection["port"]);
                            browser.Show(this);
                            await RefreshStatus();
                            return;
                        }
                        catch { }
                    }
                    await Task.Delay(500);
                }
                if (!IsDisposed) status.Text = "Camera service did not start. Use Check for Update to repair the app, then retry.";
            }
            catch { if (!IsDisposed) status.Text = "Could not open Studio. Check the local installation folder."; }
            finally { opening = false; if (!IsDisposed) open.Enabled = true; }
        }

        /// <summary>
        /// Item type for the camera combo box. Display must be a property because DisplayMember
        /// binds only to properties, not to the plain fields.
        /// </summary>
        private sealed class CameraChoice
        {
            internal string Id;
            internal string Name;
            internal string Lane;
            public string Display { get { return Name + " · " + Lane; } }
        }

        /// <summary>
        /// Unlike OpenStudio, this has no re-entrancy flag; the version check drops results
        /// overtaken by later actions.
        /// </summary>
        private async Task Connect()
        {
            string directory = folder.Text;
            int run = ++version;
            try
            {
                JObject connection = ConnectionFor(directory);
                // A missing connection throws into the catch, which shows the "Open Studio first"
                // message.
                if (connection == null) throw new InvalidDataException();
                JObject state = await Task.Run(() => LocalAnprConnection.Request(connection, "/api/state"));
                if (IsDisposed || run != version) return;
                if ((bool?)state["ready"] != true) { status.Text = "Wait for Studio to finish loading, then connect."; return; }
                // The link is saved as enabled only after Studio reports ready, and the status is
                // then refreshed.
                LocalAnprConnection.Save(settingsPath, directory, true, lane);
                connectionStatus.Text = "Connected - enable camera forwarding in Studio";
                await RefreshStatus();
            }
            catch { if (!IsDisposed && run == version) status.Text = "Open Studio first, then connect again."; }
        }
    }
}
