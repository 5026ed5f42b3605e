/*
 * Finds Door59 / FC door controllers on one of this PC's IPv4 networks and sets which relay opens
 * each parking boom barrier. Door59Discovery first checks each address with a short TCP connect,
 * then sends a SearchControltor command through the DoNetDrive allocator; Scan runs those probes
 * eight at a time and reports finds and progress through callbacks. Door59DiscoveryForm lists the
 * PC's active IPv4 addresses, scans the chosen network and hands back the picked identity in
 * Selected. Door59Selection reduces four relay checkboxes to one channel and a door mask.
 * BarrierSettings builds either a ZKT page or a relay-channel page, and both save paths refuse to
 * save once the account scope has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DoNetDrive.Core;
using DoNetDrive.Core.Command;
using DoNetDrive.Protocol;
using DoNetDrive.Protocol.Door.Door8800;
using DoNetDrive.Protocol.Door.Door8800.Door;
using DoNetDrive.Protocol.Door.Door8800.SystemParameter.SearchControltor;
using ValreDex.Utils;

namespace ValreDex.Hardware
{
    /// <summary>
    /// Stateless helpers: Probe checks one address, and Scan fans Probe-style calls out over many
    /// addresses.
    /// </summary>
    internal static class Door59Discovery
    {
        /// <summary>
        /// Returns null when the address does not accept TCP, does not answer the search, reports
        /// an error or timeout, or gives data Door59Identity.Parse rejects. It throws
        /// OperationCanceledException only when the token is cancelled.
        /// </summary>
        internal static async Task<Door59Identity> Probe(string address, int port, string serial, string password, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // This socket only proves something listens on the port and is disposed before the
            // controller command runs; the command then goes over the connection DoNetDrive opens
            // itself.
            using (var socket = new TcpClient())
            {
                try
                {
                    var connect = socket.ConnectAsync(address, port);
                    // The 450 ms delay carries the token, so on cancellation the delay task ends
                    // first and the throw below fires; on a plain timeout the address counts as
                    // empty and null is returned.
                    if (await Task.WhenAny(connect, Task.Delay(450, cancellation)) != connect)
                    {
                        // The abandoned connect may still fault after the socket is disposed, so
                        // its exception is read here to keep it observed.
                        connect.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        cancellation.ThrowIfCancellationRequested();
                        return null;
                    }
                    // A refused connection surfaces here as SocketException and becomes null;
                    // other exception types propagate to the caller.
                    await connect;
                }
                catch (SocketException) { return null; }
            }
            cancellation.ThrowIfCancellationRequested();
            var allocator = ConnectorAllocator.GetAllocator();
            var detail = CommandDetailFactory.CreateDetail(CommandDetailFactory.ConnectType.TCP, address, port, CommandDetailFactory.ControllerType.FC, serial, password);
            // RestartCount 0 makes this a single attempt, so a silent address costs at most one
            // command timeout.
            detail.Timeout = 1800;
            detail.RestartCount = 0;
            // Continuations run asynchronously so that TrySetResult, called from library event
            // handlers, does not run the awaiting code inline on the library's thread.
            var complete = new TaskCompletionSource<Door59Identity>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Events without a SearchControltor_Result are ignored. The first usable result
            // settles the task, and a result that Parse rejects settles it as null instead of
            // throwing inside the library event.
            Action<CommandEventArgs> received = e =>
            {
                var result = e.Result as SearchControltor_Result;
                if (result == null) return;
                try { complete.TrySetResult(Door59Identity.Parse(address, port, result.TCP.mIP, result.TCP.mTCPPort, result.SN)); }
                catch { complete.TrySetResult(null); }
            };
            // Both the complete and the process events can carry the search result, so either one
            // may settle the task first.
            detail.CommandCompleteEvent += (s, e) => received(e);
            detail.CommandProcessEvent += (s, e) => received(e);
            // Timeout, error and authentication failure all yield null; because every handler uses
            // TrySetResult, whichever event fires first wins and later ones do nothing.
            detail.CommandTimeout += (s, e) => complete.TrySetResult(null);
            detail.CommandErrorEvent += (s, e) => complete.TrySetResult(null);
            detail.AuthenticationErrorEvent += (s, e) => complete.TrySetResult(null);
            try
            {
                allocator.AddCommand(new SearchControltor(detail, new SearchControltor_Parameter(58319)));
                // The 2500 ms wait is a backstop if no event ever fires. Cancellation is checked
                // after it, so a cancelled scan throws even when a result arrived in time.
                var finished = await Task.WhenAny(complete.Task, Task.Delay(2500, cancellation));
                cancellation.ThrowIfCancellationRequested();
                return finished == complete.Task ? await complete.Task : null;
            }
            finally { allocator.StopCommand(detail); }
        }

        /// <summary>
        /// At most eight probes run at once. No await here uses ConfigureAwait(false), so when Scan
        /// starts on the UI thread, found and progress run back on that thread. A probe that throws
        /// faults the WhenAll, but the other probes still finish.
        /// </summary>
        internal static async Task Scan(IEnumerable<string> addresses, Func<string, CancellationToken, Task<Door59Identity>> probe, Action<Door59Identity> found, Action<int> progress, CancellationToken cancellation)
        {
            using (var slots = new SemaphoreSlim(8))
            {
                // Counts finished probes, not addresses in order. For 254 targets the last
                // progress call reports 254 only if no probe was cancelled or threw.
                var checkedCount = 0;
                await Task.WhenAll(addresses.Select(async address =>
                {
                    // If cancellation arrives while waiting for a slot, WaitAsync throws before
                    // the try, so no slot that was never taken gets released.
                    await slots.WaitAsync(cancellation);
                    try
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var identity = await probe(address, cancellation);
                        cancellation.ThrowIfCancellationRequested();
                        // found runs before progress, so the status text written in progress
                        // already includes this identity.
                        if (identity != null) found(identity);
                        progress(Interlocked.Increment(ref checkedCount));
                    }
                    finally { slots.Release(); }
                }).ToArray());
            }
        }
    }

    /// <summary>
    /// Modal picker. It closes with DialogResult.OK only after a listed controller is chosen.
    /// </summary>
    internal sealed class Door59DiscoveryForm : Form
    {
        /// <summary>
        /// Stays null unless the select button is clicked with exactly one row selected.
        /// </summary>
        internal Door59Identity Selected;
        readonly ComboBox networks = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 205 };
        readonly Button scan = new Button { Text = "Find controllers", Width = 170 };
        readonly Button select = new Button { Text = "Use selected controller", Dock = DockStyle.Bottom, Height = 40, Enabled = false };
        readonly Label status = new Label { Text = "Choose this PC's parking LAN, then find controllers. The boom will not move.", Dock = DockStyle.Bottom, Height = 55 };
        readonly ListView devices = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill };
        /// <summary>
        /// Cancelled when the form closes so a running scan stops probing.
        /// </summary>
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

        internal Door59DiscoveryForm(string preferred, int port, string serial, string password)
        {
            Text = "Find Door59 / FC controller";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(640, 410);
            MinimumSize = new System.Drawing.Size(570, 360);
            Font = new System.Drawing.Font("Segoe UI", 10F);
            devices.Columns.Add("IP address", 160);
            devices.Columns.Add("Controller serial", 230);
            devices.Columns.Add("Port", 80);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10) };
            top.Controls.Add(networks); top.Controls.Add(scan);
            Controls.Add(devices); Controls.Add(status); Controls.Add(select); Controls.Add(top);
            // Keeps an address that appears on several adapters from being listed twice.
            var seen = new HashSet<string>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    try
                    {
                        var address = ZktIdentity.ValidateAddress(unicast.Address.ToString());
                        // ToArray forces the lazy target list here, so an address or mask that
                        // Targets rejects throws now and the empty catch skips that entry instead
                        // of failing later during a scan.
                        Door59Network.Targets(address, unicast.IPv4Mask.ToString()).ToArray();
                        if (seen.Add(address)) networks.Items.Add(new Door59Network { Address = address, Mask = unicast.IPv4Mask.ToString() });
                    }
                    catch { }
                }
            // The first network is the default; the loop below replaces it with the first network
            // whose target range contains the preferred address.
            if (networks.Items.Count > 0) networks.SelectedIndex = 0;
            for (var i = 0; i < networks.Items.Count; i++)
            {
                var option = (Door59Network)networks.Items[i];
                if (Door59Network.Targets(option.Address, option.Mask).Contains(preferred)) { networks.SelectedIndex = i; break; }
            }
            scan.Enabled = networks.Items.Count > 0;
            // select stays off while scan is disabled, which is the case during a running scan and
            // when no network exists.
            devices.SelectedIndexChanged += (s, e) => select.Enabled = scan.Enabled && devices.SelectedItems.Count == 1;
            select.Click += (s, e) =>
            {
                if (devices.SelectedItems.Count != 1) return;
                Selected = (Door59Identity)devices.SelectedItems[0].Tag;
                DialogResult = DialogResult.OK; Close();
            };
            scan.Click += async (s, e) =>
            {
                var selectedNetwork = networks.SelectedItem as Door59Network; if (selectedNetwork == null) return;
                // Disabling every input for the whole scan keeps a second scan from starting on
                // top of the first and keeps the list from being used while it fills.
                networks.Enabled = scan.Enabled = select.Enabled = false; devices.Items.Clear();
                try
                {
                    var targets = Door59Network.Targets(selectedNetwork.Address, selectedNetwork.Mask).ToArray();
                    // The IsDisposed checks matter because probes can still finish after the form
                    // has closed and been disposed.
                    await Door59Discovery.Scan(targets, (address, token) => Door59Discovery.Probe(address, port, serial, password, token), found => { if (!IsDisposed) devices.Items.Add(new ListViewItem(new[] { found.Address, found.Serial, found.Port.ToString() }) { Tag = found }); }, checkedCount => { if (!IsDisposed) status.Text = "Checked " + checkedCount + " / " + targets.Length + " addresses. Found " + devices.Items.Count + " controllers."; }, cancel.Token);
                    // Each row's Tag holds the Door59Identity that the select handler reads back.
                    if (!IsDisposed) status.Text = devices.Items.Count == 0 ? "No Door59 controller found. Check its power, LAN cable and communication port." : "Select the controller connected to this gate. Its identity will be checked again before saving.";
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
                finally { if (!IsDisposed) { networks.Enabled = scan.Enabled = true; select.Enabled = devices.SelectedItems.Count == 1; } }
            };
            // Closing the form stops the scan; the handler above then swallows the
            // OperationCanceledException.
            FormClosing += (s, e) => cancel.Cancel();
            ValreDex.Utils.LightTheme.Apply(this);
        }
    }

    /// <summary>
    /// Maps the four relay choices to a 1-based channel and a door mask for commands.
    /// </summary>
    internal static class Door59Selection
    {
        /// <summary>
        /// Exactly one of four flags must be set. For {false, false, true, false} the result is 3;
        /// with two flags set it throws on the second one, and with none set it throws after the
        /// loop.
        /// </summary>
        internal static int Selected(params bool[] selected)
        {
            if (selected == null || selected.Length != 4) throw new ArgumentException("Four relay selectors are required.");
            var channel = 0;
            for (var i = 0; i < selected.Length; i++)
                if (selected[i])
                {
                    if (channel != 0) throw new InvalidOperationException("Choose only one barrier relay. Opening several relays together is disabled.");
                    channel = i + 1;
                }
            if (channel == 0) throw new InvalidOperationException("Choose the relay wired to this barrier first.");
            return channel;
        }

        /// <summary>
        /// Builds a mask for doors 1 to 4 in which only the given channel is true, so a command can
        /// never open two relays at once.
        /// </summary>
        internal static DoorDetail<bool> Doors(int channel)
        {
            if (channel < 1 || channel > 4) throw new ArgumentOutOfRangeException("channel");
            var doors = new DoorDetail<bool>();
            for (var i = 1; i <= 4; i++) doors.SetDoor(i, i == channel);
            return doors;
        }

        /// <summary>
        /// Clears all four boxes, then makes checking one uncheck the rest. Unchecking fires the
        /// same handler, which returns early, so at most one box ends up checked, and none checked
        /// is allowed.
        /// </summary>
        internal static void BindSingleChoice(params CheckBox[] controls)
        {
            if (controls == null || controls.Length != 4) throw new ArgumentException("Four relay selectors are required.");
            foreach (var control in controls) control.Checked = false;
            foreach (var control in controls)
                control.CheckedChanged += (s, e) =>
                {
                    if (!control.Checked) return;
                    foreach (var other in controls) if (!ReferenceEquals(control, other)) other.Checked = false;
                };
        }
    }

    /// <summary>
    /// Settings dialog whose controls depend on the lane role and on whether a ZKT controller is
    /// configured.
    /// </summary>
    internal sealed class BarrierSettings : Form
    {
        internal BarrierSettings(DrabeVio.Dashboard dashboard, BarrierStore store, string scope)
        {
            Text = "ValreDex · Boom barriers";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(600, 500); MinimumSize = new System.Drawing.Size(570, 490);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Segoe UI", 10);
            BackColor = System.Drawing.Color.FromArgb(245, 248, 253);
            var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24), AutoScroll = true };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(rows);
            // Appends a fixed-height row, so controls appear in the order add is called.
            Action<Control, int> add = (control, height) =>
            {
                var row = rows.RowCount++;
                rows.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 0, 0, 8); rows.Controls.Add(control, 0, row);
            };
            add(new Label { Text = "BOOM BARRIERS", Font = new System.Drawing.Font(Font.FontFamily, 18, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(24, 70, 150) }, 46);
            // The page is lane-specific only when lane mode is on and the role is exactly IN or
            // OUT; any other role shows both barriers.
            var lane = LaneWorkstation.Role; var fixedLane = LaneWorkstation.Enabled && (lane == "IN" || lane == "OUT");
            add(new Label { Text = fixedLane ? "This " + lane + " PC · one controller and one boom" : "One controller · separate IN and OUT relays", AutoEllipsis = true }, 32);
            var options = store.Load(scope);
            var zktStore = ZktSetupStore.ForAccount(scope);
            var zktSetup = new Button { Name = "ZktControllerSetup", Text = "ZKT controller · LAN connection setup", FlatStyle = FlatStyle.Flat };
            // The predicate lets the setup dialog check that the same account is still active, and
            // this settings form closes when setup returns OK.
            zktSetup.Click += (s, e) => { using (var setup = new ZktControllerSetup(zktStore, () => scope == BarrierControl.Scope)) if (setup.ShowDialog(this) == DialogResult.OK) Close(); };
            add(zktSetup, 42);
            // The Door59 connection button appears only in lane mode, when no ZKT controller is
            // configured and a dashboard was passed in.
            if (LaneWorkstation.Enabled && !zktStore.Configured && dashboard != null)
            {
                var doorSetup = new Button { Name = "LaneControllerConnection", Text = "Door59 / FC controller · this PC's IP and connection", FlatStyle = FlatStyle.Flat };
                doorSetup.Click += (s, e) => dashboard.ConfigureLaneController(this);
                add(doorSetup, 42);
            }
            // A configured ZKT controller gets its own page, and the early return below skips
            // building the relay-channel controls.
            if (zktStore.Configured)
            {
                var profile = zktStore.LoadBarriers();
                add(new Label { Text = "IN → Main / Lock relay 1\nOUT → AUX OUT 1\nOpening pulse: 1 second", ForeColor = System.Drawing.Color.FromArgb(24, 70, 150) }, 85);
                add(new Label { Text = profile.Ready ? "Independent outputs physically verified. IN opens after entry is saved. OUT opens after the server confirms vehicle OUT, including FASTag awaiting settlement." : "Opening is OFF. Independent IN/Main and OUT/AUX pulses must be physically verified first.", ForeColor = System.Drawing.Color.FromArgb(60, 75, 95) }, 75);
                if (!profile.Ready)
                {
                    var verify = new Button { Name = "ZktCommissioning", Text = "Verify IN / OUT relays · pulse each once", FlatStyle = FlatStyle.Flat };
                    verify.Click += (s, e) => { using (var check = new ZktCommissioning(zktStore, profile.Identity)) if (check.ShowDialog(this) == DialogResult.OK) Close(); };
                    add(verify, 42);
                }
                // The automatic switch and its save button stay disabled until the relays have
                // been verified.
                var automatic = new CheckBox { Name = "EnableZktAutomatic", Text = "Automatically open IN / OUT after confirmation", Checked = profile.Automatic, Enabled = profile.Ready };
                add(automatic, 45);
                var save = new Button { Name = "SaveZktAutomatic", Text = "Save automatic opening", Enabled = profile.Ready, BackColor = System.Drawing.Color.FromArgb(28, 98, 215), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
                save.Click += (s, e) =>
                {
                    // Saving after an account switch would write the flag into another account's
                    // setup, so it is refused.
                    try { if (scope != BarrierControl.Scope) throw new InvalidOperationException("Account changed. Reopen these settings."); zktStore.SetAutomatic(automatic.Checked); DialogResult = DialogResult.OK; Close(); }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZKT barrier settings"); }
                };
                add(save, 45);
                return;
            }
            // Relay-channel page used when no ZKT controller is configured.
            var enabled = new CheckBox { Name = "EnableAutoBarriers", Text = fixedLane ? "Automatically open this " + lane + " barrier after confirmation" : "Automatically open the configured barriers", Checked = options.Enabled }; add(enabled, 42);
            var entry = Channel(options.InChannel); entry.Name = "InBarrierChannel";
            var exit = Channel(options.OutChannel); exit.Name = "OutBarrierChannel";
            // In a fixed lane only that lane's combo is shown, but both combos exist and both are
            // saved, so the hidden one keeps its loaded value.
            if (!fixedLane || lane == "IN") { add(new Label { Text = "IN barrier · opens after entry is saved" }, 27); add(entry, 42); }
            if (!fixedLane || lane == "OUT") { add(new Label { Text = "OUT barrier · opens after the server confirms vehicle OUT" }, 27); add(exit, 42); }
            add(new Label { Text = fixedLane ? "Choose the relay wired to this boom once. This PC controls only the " + lane + " gate. Repeated Open clicks are ignored while a command is running and for 5 seconds afterwards." : "Select the relay wired to each lane. Leave an unwired barrier as Not connected. The controller connection comes from Door Setup.", ForeColor = System.Drawing.Color.FromArgb(60, 75, 95) }, 65);
            add(new Label { Text = "Cash / UPI / FASTag: one opening after successful OUT. FASTag settlement may remain pending. Failed OUT does not open. Closing and safety sensors remain controlled by the barrier hardware; uncertain commands are not retried.", ForeColor = System.Drawing.Color.FromArgb(60, 75, 95) }, 70);
            var saveSettings = new Button { Name = "SaveBarrierSettings", Text = "Save barrier settings", BackColor = System.Drawing.Color.FromArgb(28, 98, 215), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
            saveSettings.Click += (s, e) =>
            {
                try
                {
                    if (scope != BarrierControl.Scope) throw new InvalidOperationException("Account changed. Reopen these settings.");
                    if (fixedLane && lane != LaneWorkstation.Role) throw new InvalidOperationException("This PC's lane changed. Reopen these settings.");
                    // Without a dashboard the target is null; it is required only when automatic
                    // opening is on, and it is stored as an empty string when absent.
                    string target = dashboard?.BarrierTarget();
                    if (enabled.Checked && string.IsNullOrEmpty(target)) throw new InvalidOperationException("Choose the working controller connection in Door Setup first.");
                    // Combo index is the stored channel: 0 means not connected, and 1 to 4 are the
                    // relay numbers.
                    store.Save(scope, new BarrierOptions { Enabled = enabled.Checked, InChannel = entry.SelectedIndex, OutChannel = exit.SelectedIndex, Target = target ?? "" });
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Barrier settings"); }
            };
            add(saveSettings, 45);
        }
        /// <summary>
        /// Item order makes index equal to relay number. A stored value outside 0 to 4 makes the
        /// SelectedIndex setter throw ArgumentOutOfRangeException, so the settings form fails to
        /// build.
        /// </summary>
        static ComboBox Channel(int value)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(new object[] { "Not connected · OFF", "Door 1 / Relay 1", "Door 2 / Relay 2", "Door 3 / Relay 3", "Door 4 / Relay 4" });
            combo.SelectedIndex = value;
            return combo;
        }
    }

    /// <summary>
    /// Network endpoint for a traffic LED display, with a lane label that defaults to BOTH.
    /// </summary>
    internal sealed class TrafficLedEndpoint
    {
        public string IP { get; set; } = "";
        public int Port { get; set; } = 4001;
        public string Lane { get; set; } = "BOTH";
        public string Key { get { return IP + ":" + Port; } }
    }
}
