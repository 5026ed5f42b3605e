/*
 * Lets the user edit a draft list of RFID reader profiles in a grid, then save and start them. The
 * draft is a BindingList loaded from RfidReaders and limited to this PC's lane when lane
 * workstation mode is on; the reader list is stored only when Save & connect or Auto setup writes
 * it back. Every button goes through AddButton, which blocks changes on a PC that does not own the
 * shared settings and shows any error in the bottom message label. Long tasks also go through
 * RunBusy, so only one runs at a time. A one-second timer locks or unlocks editing, reloads the
 * list when the shared hardware generation changes, and refreshes each reader's status.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    sealed class MultiReaderSettings : UserControl
    {
        readonly BindingList<ReaderProfile> readers;
        readonly DataGridView grid;
        /// <summary>
        /// The single feedback area: status text, guidance and caught exception messages all land
        /// here.
        /// </summary>
        readonly Label message = new Label { Name = "ReaderSetupMessage", Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(8), AutoEllipsis = true };
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        readonly FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(0, 6, 0, 6) };
        readonly FlowLayoutPanel discovery = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 6, 0, 8) };
        readonly ComboBox subnet = new ComboBox { Name = "ReaderLanSubnet", Width = 124, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox candidates = new ComboBox { Name = "DiscoveredReaders", Width = 215, DropDownStyle = ComboBoxStyle.DropDownList };
        bool busy;
        /// <summary>
        /// -1 means nothing has been synced from the hub yet, so the first managed tick reloads the
        /// list unless the hub's generation is itself -1.
        /// </summary>
        int sharedGeneration = -1;

        internal MultiReaderSettings()
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(16);
            Font = new Font("Segoe UI", 10);
            try
            {
                // In lane workstation mode only readers whose lane this PC allows are shown; the
                // others stay stored and are merged back in on save.
                readers = new BindingList<ReaderProfile>(RfidReaders.Load()
                    .Where(x => !LaneWorkstation.Enabled || LaneWorkstation.Allows(x.Lane)).ToList());
            }
            catch
            {
                // On a load failure the grid starts empty and the message explains why.
                readers = new BindingList<ReaderProfile>();
                message.Text = "Reader settings could not be read. Original settings are retained.";
            }
            // AutoGenerateColumns is off, so only the columns added below show; rows are added and
            // removed only through the buttons.
            grid = new DataGridView
            {
                Name = "MultiBrandReaders", Dock = DockStyle.Fill, AutoGenerateColumns = false, DataSource = readers,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false
            };
            grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                DataPropertyName = "Enabled", HeaderText = "On", FillWeight = 35, MinimumWidth = 42
            });
            Column("Name", "Reader name", 100, 110, false);
            Column("Brand", "Brand / model", 95, 110, false);
            // Shows each protocol's Label and stores its Id in Protocol; a stored id missing from
            // the options raises the DataError handled below.
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                DataPropertyName = "Protocol", HeaderText = "Protocol", DataSource = ReaderProtocols.Options,
                DisplayMember = "Label", ValueMember = "Id", FillWeight = 140, MinimumWidth = 190
            });
            Column("IP", "IP address", 105, 124, false);
            Column("Port", "Port", 50, 65, false);
            // A lane workstation can pick only its own role, defaulting to IN; otherwise IN, OUT
            // and Both are offered.
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                DataPropertyName = "Lane", HeaderText = "Lane",
                DataSource = LaneWorkstation.Enabled ? new[] { LaneWorkstation.Role ?? "IN" } : new[] { "IN", "OUT", "Both" },
                FillWeight = 55, MinimumWidth = 70
            });
            // Status must stay the last column added, because the timer repaints
            // grid.Columns.Count - 1.
            Column("Status", "Connection", 125, 150, true);
            grid.DataError += (s, e) => { e.ThrowException = false; message.Text = "Select a supported protocol and enter valid connection details."; };
            // Commits checkbox and combo changes as soon as the cell turns dirty, so the bound
            // profile updates without leaving the cell.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // WinForms docks controls in reverse order of addition, so the Fill grid, added first,
            // takes whatever space the bottom and top panels added later leave.
            Controls.Add(grid);
            Controls.Add(message);
            Controls.Add(actions);
            AddButton(actions, "Add reader", "AddRfidReader", () =>
            {
                // New readers start Off with the auto protocol; the name counts rows, so with 3
                // readers it becomes Reader 4. Cells[1] is the Name column, after the On checkbox.
                readers.Add(new ReaderProfile { Name = "Reader " + (readers.Count + 1), Protocol = "auto", Lane = LaneWorkstation.Role ?? "IN", Enabled = false });
                grid.CurrentCell = grid.Rows[readers.Count - 1].Cells[1];
                message.Text = "Enter IP and port, then Check selected. Choose IN or OUT before switching the new reader On.";
            });
            AddButton(actions, "Check selected", "CheckRfidReader", async () => await RunBusy(CheckSelected));
            AddButton(actions, "Auto setup", "AutoRfidSetup", async () => await RunBusy(AutoSetup));
            AddButton(actions, "Save & connect", "SaveRfidReaders", () =>
            {
                // The exception is caught by AddButton and shown as the message, so nothing is
                // saved.
                if (LaneWorkstation.Enabled && readers.Any(x => !LaneWorkstation.Allows(x.Lane))) throw new InvalidOperationException("Assign readers only to this PC lane.");
                // On a lane workstation the stored readers of other lanes are kept and the draft
                // is appended: with role IN, stored OUT-B and IN-A plus draft IN-A2 saves OUT-B
                // and IN-A2.
                var save = LaneWorkstation.Enabled
                    ? RfidReaders.Load().Where(x => x.Lane != LaneWorkstation.Role).Concat(readers).ToList()
                    : readers.ToList();
                RfidReaders.Save(save);
                RfidReaders.Start(save);
                message.Text = "Saved. Each enabled reader uses its own protocol and reconnects automatically.";
            });
            AddButton(actions, "Disconnect all", "DisconnectRfidReaders", () =>
            {
                // Stops readers for this session only; saved Enabled flags are untouched.
                RfidReaders.Stop();
                message.Text = "Disconnected for this session. Turn a reader Off and Save to keep it disabled on restart.";
            });
            AddButton(actions, "Remove selected", "RemoveRfidReader", () =>
            {
                if (grid.CurrentRow?.DataBoundItem is ReaderProfile profile) { readers.Remove(profile); message.Text = "Removed from this draft. Save to apply."; }
            });
            var options = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(0, 6, 0, 6) };
            // These options bypass the draft: each change writes the setting, saves it and updates
            // the matching global at once.
            var auto = new CheckBox { Text = "Automatic IN / OUT", Checked = Properties.Settings.Default.auto_inout, AutoSize = true };
            var close = new CheckBox { Text = "Auto close", Checked = Properties.Settings.Default.auto_close, AutoSize = true };
            var dates = new CheckBox { Text = "Separate date / time", Checked = Properties.Settings.Default.date_separate, AutoSize = true };
            auto.CheckedChanged += (s, e) => { DrabeVio.Utils.GlobalData.AutoInOut = Properties.Settings.Default.auto_inout = auto.Checked; Properties.Settings.Default.Save(); };
            close.CheckedChanged += (s, e) => { DrabeVio.Utils.GlobalData.AutoClose = Properties.Settings.Default.auto_close = close.Checked; Properties.Settings.Default.Save(); };
            dates.CheckedChanged += (s, e) => { DrabeVio.Utils.GlobalData.ShowSeparateDateTime = Properties.Settings.Default.date_separate = dates.Checked; Properties.Settings.Default.Save(); };
            options.Controls.AddRange(new Control[] { auto, close, dates });
            Controls.Add(options);
            // If local prefixes cannot be read, the subnet list stays empty and no error is shown.
            try { subnet.Items.AddRange(RfidSetup.LocalPrefixes()); if (subnet.Items.Count > 0) subnet.SelectedIndex = 0; } catch { }
            discovery.Controls.Add(new Label { Text = "LAN", Width = 36, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            discovery.Controls.Add(subnet);
            AddButton(discovery, "Search LAN", "SearchRfidLan", async () => await RunBusy(async () =>
            {
                message.Text = "Searching RFID ports on " + subnet.Text + ".0/24. Active readers stay connected.";
                var found = await RfidSetup.DiscoverAsync(subnet.Text, readers.ToList(), cancellation.Token);
                // The control may have been closed during the await; its controls are then left
                // alone.
                if (IsDisposed) return;
                candidates.Items.Clear();
                candidates.Items.AddRange(found.ToArray());
                if (candidates.Items.Count > 0) candidates.SelectedIndex = 0;
                message.Text = found.Count == 0 ? "No new reader ports found. Check power and LAN cable; a different subnet or custom port needs manual setup." : found.Count + " candidate(s) found. Add one, then Check selected to identify the protocol.";
            }));
            discovery.Controls.Add(candidates);
            AddButton(discovery, "Add found reader", "AddFoundRfid", () =>
            {
                if (!(candidates.SelectedItem is string endpoint)) throw new InvalidOperationException("Search LAN and select a candidate first.");
                var parts = endpoint.Split(':');
                var port = int.Parse(parts[1]);
                if (readers.Any(p => p.IP == parts[0] && p.Port == port)) throw new InvalidOperationException("This endpoint is already in the list.");
                readers.Add(new ReaderProfile { Name = "Reader " + (readers.Count + 1), IP = parts[0], Port = port, Protocol = "auto", Lane = LaneWorkstation.Role ?? "IN", Enabled = false });
                grid.CurrentCell = grid.Rows[readers.Count - 1].Cells[1];
                message.Text = "Candidate added Off. Check selected, choose its lane, then switch On and Save.";
            });
            Controls.Add(discovery);
            // Top-docked controls also stack in reverse order of addition: the title added last
            // sits on top, then this help text, then the discovery row.
            Controls.Add(new Label
            {
                Name = "ReaderProtocolHelp",
                Text = "Mix compatible brands using SWNet or UHFReader18 over LAN. Check selected reads device information only.\nAn open port does not confirm the brand. Other protocols require their manufacturer's SDK.",
                Dock = DockStyle.Top, Height = 54, AutoEllipsis = true
            });
            Controls.Add(new Label { Text = "RFID readers  /  Multi-brand setup", Dock = DockStyle.Top, Height = 45, Font = new Font("Segoe UI", 18, FontStyle.Bold) });
            Utils.LightTheme.Apply(this);
            grid.RowTemplate.Height = 40;
            grid.ColumnHeadersHeight = 42;
            timer.Tick += (s, e) =>
            {
                // Skipped while hidden or while a RunBusy task runs, so a tick never reloads the
                // list under an async check or setup.
                if (Visible && !busy)
                {
                    // && binds tighter than ||: editing is locked on a hub-managed PC that is not
                    // the owner, or on a lane workstation that is not running.
                    bool managed = HardwareHub.Managed && !HardwareHub.IsOwner || LaneWorkstation.Enabled && !LaneWorkstation.Running;
                    if (grid.ReadOnly != managed) grid.ReadOnly = managed;
                    actions.Enabled = discovery.Enabled = !managed;
                    // Reloads only when the hub generation has moved and no cell is being edited,
                    // so an edit in progress is not replaced mid-typing.
                    if (HardwareHub.Managed && sharedGeneration != HardwareHub.Generation && !grid.IsCurrentCellInEditMode)
                    {
                        sharedGeneration = HardwareHub.Generation;
                        try
                        {
                            var loaded = RfidReaders.Load();
                            readers.Clear();
                            foreach (var item in loaded) readers.Add(item);
                        }
                        // A failed read is tried again on the next tick.
                        catch { sharedGeneration = -1; }
                    }
                    if (managed) message.Text = HardwareHub.Status + " · settings sync automatically";
                    // Status is refreshed for every reader each second, then the last column is
                    // repainted to show it.
                    foreach (var r in readers) r.Status = RfidReaders.Status(r);
                    grid.InvalidateColumn(grid.Columns.Count - 1);
                }
            };
            timer.Start();
        }

        void Column(string property, string title, int weight, int minimum, bool readOnly = false) =>
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = title, FillWeight = weight, MinimumWidth = minimum, ReadOnly = readOnly });

        /// <summary>
        /// Every button runs through these guards: a lane workstation that is not running, or a PC
        /// that does not own the shared settings, only gets a message. EndEdit commits a pending
        /// cell edit so the action sees it.
        /// </summary>
        void AddButton(FlowLayoutPanel panel, string text, string name, Action action)
        {
            var button = new Button { Name = name, Text = text, Width = 145, Height = 36 };
            panel.Controls.Add(button);
            button.Click += (s, e) =>
            {
                try
                {
                    if (LaneWorkstation.Enabled && !LaneWorkstation.Running) { message.Text = LaneWorkstation.Status; return; }
                    if (HardwareHub.Managed && !HardwareHub.IsOwner) { message.Text = "Shared settings sync automatically. Change devices on the owning PC."; return; }
                    grid.EndEdit();
                    // Async lambdas run here as an Action, so this catch covers only the part
                    // before their first await; RunBusy catches the rest.
                    action();
                }
                catch (Exception ex) { message.Text = ex.Message; }
            };
        }

        /// <summary>
        /// A second call while one is running returns at once. Panels and grid stay disabled for
        /// the whole run; cancellation from Dispose ends quietly, and after disposal no control is
        /// touched.
        /// </summary>
        async System.Threading.Tasks.Task RunBusy(Func<System.Threading.Tasks.Task> action)
        {
            if (busy) return;
            busy = true;
            actions.Enabled = discovery.Enabled = grid.Enabled = false;
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!IsDisposed) message.Text = ex.Message; }
            finally { if (!IsDisposed) { busy = false; actions.Enabled = discovery.Enabled = grid.Enabled = true; } }
        }

        /// <summary>
        /// Checks only the selected row; on success its Protocol takes the identified value and the
        /// grid is refreshed to show it.
        /// </summary>
        async System.Threading.Tasks.Task CheckSelected()
        {
            if (!(grid.CurrentRow?.DataBoundItem is ReaderProfile profile)) throw new InvalidOperationException("Select a reader first.");
            message.Text = "Checking " + profile.IP + ":" + profile.Port + " · no tag read, booking, payment or relay command.";
            var result = await RfidSetup.CheckAsync(profile);
            if (IsDisposed) return;
            if (result.Success) { profile.Protocol = result.Protocol; grid.Refresh(); }
            message.Text = result.Success ? result.Message + ". Select its lane, switch On and Save & connect." : result.Message;
        }

        /// <summary>
        /// Searches up to 4 local prefixes, skipping endpoints on port 4001 and ones already
        /// listed. The HashSet drops repeats across prefixes, and at most 12 endpoints are then
        /// identified one by one.
        /// </summary>
        async System.Threading.Tasks.Task AutoSetup()
        {
            message.Text = "Finding RFID readers and identifying their protocol. Existing readers stay connected.";
            var found = new System.Collections.Generic.HashSet<string>();
            foreach (var prefix in RfidSetup.LocalPrefixes().Take(4))
                foreach (var endpoint in await RfidSetup.DiscoverAsync(prefix, readers.ToList(), cancellation.Token))
                    if (!endpoint.EndsWith(":4001") && !readers.Any(p => p.IP + ":" + p.Port == endpoint)) found.Add(endpoint);
            int added = 0;
            foreach (var endpoint in found.Take(12))
            {
                // Dispose cancels this token, so setup stops between endpoints once the control
                // closes.
                cancellation.Token.ThrowIfCancellationRequested();
                var parts = endpoint.Split(':');
                var profile = new ReaderProfile { Name = "LAN reader " + parts[0], IP = parts[0], Port = int.Parse(parts[1]), Protocol = "auto", Enabled = false };
                message.Text = "Identifying " + endpoint + "...";
                var result = await RfidSetup.CheckAsync(profile);
                if (result.Success && !IsDisposed)
                {
                    profile.Protocol = result.Protocol;
                    // Each verified reader asks for a lane in a modal dialog; its OK button is
                    // enabled only once a lane is picked.
                    using (var dialog = new Form { Text = "RFID · Choose lane", ClientSize = new Size(420, 180), StartPosition = FormStartPosition.CenterParent, Font = Font })
                    {
                        var prompt = new Label { Text = "Verified reader " + endpoint + "\nChoose the lane this reader serves.", Location = new Point(20, 20), Size = new Size(380, 50) };
                        var direction = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 80), Width = 160 };
                        direction.Items.AddRange(LaneWorkstation.Enabled ? new object[] { LaneWorkstation.Role ?? "IN" } : new object[] { "IN", "OUT" });
                        var ok = new Button { Text = "Save & connect", Location = new Point(200, 80), Width = 180, Height = 36, Enabled = false, DialogResult = DialogResult.OK };
                        direction.SelectedIndexChanged += (s, e) => ok.Enabled = direction.SelectedIndex >= 0;
                        dialog.Controls.AddRange(new Control[] { prompt, direction, ok });
                        // Closing the dialog skips this reader: continue leaves the using,
                        // disposes the dialog and moves on without adding it.
                        if (dialog.ShowDialog(this) != DialogResult.OK) continue;
                        profile.Lane = (string)direction.SelectedItem;
                        // A reader confirmed here is switched On right away, unlike readers added
                        // by hand, which start Off.
                        profile.Enabled = true;
                    }
                    readers.Add(profile);
                    added++;
                }
            }
            // Save and start run only when at least one reader was added. On a lane workstation
            // the stored readers of other lanes are kept, as Save & connect does.
            if (added > 0)
            {
                var save = LaneWorkstation.Enabled
                    ? RfidReaders.Load().Where(x => x.Lane != LaneWorkstation.Role).Concat(readers).ToList()
                    : readers.ToList();
                RfidReaders.Save(save);
                RfidReaders.Start(save);
            }
            message.Text = added > 0 ? added + " verified reader(s) saved. They will connect and reconnect automatically when ValreDex opens." : "No new supported reader found. Saved readers keep their settings. Check power/LAN or use manual setup for a custom port.";
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelling stops auto setup at its next token check and is passed to any running LAN
            // search; RunBusy ignores the resulting OperationCanceledException.
            if (disposing) { timer.Dispose(); cancellation.Cancel(); cancellation.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
