/*
 * Settings window for up to two LED boards: it loads saved options, shows a row per board with
 * address, port and lane, and on save stores the options, then calls TrafficLed.Apply off the UI
 * thread. A one-second timer polls TrafficLed.Status for each row. The busy flag stops the timer
 * refresh, the tests, auto setup and further saves while a save runs. Auto setup refills the rows
 * from the store after its dialog returns OK, and the test buttons send a demo vehicle through
 * TrafficLed.Completed.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValreDex.Utils;

namespace ValreDex.Hardware
{
    internal sealed class TrafficLedSettings : Form
    {
        /// <summary>
        /// busy is set only by Save and cleared in its finally block.
        /// </summary>
        private bool busy; private TrafficLedStore store = new TrafficLedStore(null);
        private TextBox[] addresses = new TextBox[2]; private NumericUpDown[] ports = new NumericUpDown[2]; private ComboBox[] lanes = new ComboBox[2]; private Label[] states = new Label[2];
        /// <summary>
        /// scroll starts unchecked and disabled, so options saved from this form have ScrollWelcome
        /// false.
        /// </summary>
        private CheckBox enabled = new CheckBox { Text = "Show welcome and Vehicle IN/OUT details", AutoSize = true }, scroll = new CheckBox { Text = "Running welcome — setup pending", AutoSize = true, Checked = false, Enabled = false };
        private Label message = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(65, 85, 110) }; private Timer refresh = new Timer { Interval = 1000 };
        private Button save = new Button { Text = "Save and apply", Name = "SaveLedSettings", Width = 155, Height = 40 };
        internal TrafficLedSettings(bool startSaved = false)
        {
            Text = "ValreDex · LED message boards"; Name = "TrafficLedSettings"; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(660, 600); MinimumSize = new Size(630, 630); Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 0 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Controls.Add(layout);
            // Appends a fixed-height row to the single-column table, so the order of add calls is
            // the on-screen order.
            Action<System.Windows.Forms.Control, int> add = (control, height) => { int r = layout.RowCount++; layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 0, 0, 8); layout.Controls.Add(control, 0, r); };
            add(new Label { Text = "LED message boards", Font = new Font("Segoe UI", 20, FontStyle.Bold) }, 50);
            add(new Label { Text = "Idle: saved parking name.\nOnly this PC lane sends vehicle details to its assigned display." }, 58);
            // A failed load falls back to empty defaults and shows the error; the default hint
            // later fills the label only if it is still empty, so the error stays visible.
            TrafficLedOptions loaded; try { loaded = store.Load(); } catch (Exception ex) { loaded = new TrafficLedOptions(); message.Text = ex.Message; }
            add(new Label { Text = "Parking: " + (string.IsNullOrWhiteSpace(loaded.ParkingName) ? "Sign in to ValreDex" : loaded.ParkingName), Name = "LedParkingName" }, 30);
            for (int i = 0; i < 2; i++)
            {
                var row = new FlowLayoutPanel { WrapContents = false }; row.Controls.Add(new Label { Text = "Display " + (i + 1), Width = 82, Height = 32, TextAlign = ContentAlignment.MiddleLeft });
                addresses[i] = new TextBox { Name = "LedIp" + (i + 1), Width = 150, Text = i < loaded.Displays.Count ? loaded.Displays[i].IP : "" };
                ports[i] = new NumericUpDown { Name = "LedPort" + (i + 1), Minimum = 1, Maximum = 65535, Value = i < loaded.Displays.Count ? loaded.Displays[i].Port : 4001, Width = 75 };
                // Only IN and OUT are offered; rows without a saved display default to IN for the
                // first and OUT for the second.
                lanes[i] = new ComboBox { Name = "LedLane" + (i + 1), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList }; lanes[i].Items.AddRange(new object[] { "IN", "OUT" }); lanes[i].SelectedItem = i < loaded.Displays.Count ? loaded.Displays[i].Lane : (i == 0 ? "IN" : "OUT");
                row.Controls.Add(addresses[i]); row.Controls.Add(ports[i]); row.Controls.Add(new Label { Text = "Lane", Width = 40, Height = 32, TextAlign = ContentAlignment.MiddleLeft }); row.Controls.Add(lanes[i]); add(row, 38);
                states[i] = new Label { Name = "LedStatus" + (i + 1), Text = "Not configured", AutoEllipsis = true }; add(states[i], 32);
            }
            enabled.Checked = loaded.Enabled; add(enabled, 35); add(scroll, 35);
            var buttons = new FlowLayoutPanel(); var stop = new Button { Text = "Stop messages", Name = "StopLedMessages", Width = 155, Height = 40 }; buttons.Controls.Add(save); buttons.Controls.Add(stop); add(buttons, 50);
            var setup = new Button { Text = "Auto setup", Name = "AutoLedSetup", Width = 130, Height = 40 }; buttons.Controls.Add(setup);
            // Only an OK result reloads the store and refills both rows from it; nothing is saved
            // or applied here.
            setup.Click += (s, e) => { if (busy) return; using (var dialog = new TrafficLedAutoSetup()) if (dialog.ShowDialog(this) == DialogResult.OK) { var updated = store.Load(); enabled.Checked = updated.Enabled; for (int i = 0; i < 2; i++) { addresses[i].Text = i < updated.Displays.Count ? updated.Displays[i].IP : ""; ports[i].Value = i < updated.Displays.Count ? updated.Displays[i].Port : 4001; lanes[i].SelectedItem = i < updated.Displays.Count ? updated.Displays[i].Lane : (i == 0 ? "IN" : "OUT"); } message.Text = "Auto-setup saved. Display acknowledged the parking name."; } };
            var tests = new FlowLayoutPanel { WrapContents = false };
            var inDemo = new Button { Text = "Test IN", Name = "TestLedIn", Width = 110, Height = 40 };
            var outDemo = new Button { Text = "Test OUT", Name = "TestLedOut", Width = 110, Height = 40 };
            var pendingDemo = new Button { Text = "Test PROCESSING", Name = "TestLedProcessing", Width = 175, Height = 40 };
            tests.Controls.Add(inDemo); tests.Controls.Add(outDemo); tests.Controls.Add(pendingDemo); add(tests, 50);
            Action<string, string, bool> demo = (lane, mode, paid) => { if (busy) return;
                if (!LaneWorkstation.Allows(lane)) { message.Text = "Use the " + lane + " PC for this display."; return; }
                // The paid tests pass pending false, and the PROCESSING test passes paid false and
                // pending true; the IN test shows "SHOW IN DEMO1234|50 CASH".
                TrafficLed.Completed(lane, "DEMO1234", "50", mode, paid, !paid);
                message.Text = "5-second test: DEMO1234 / " + (paid ? "50 " + mode.ToUpperInvariant() : "PROCESSING") + ". No booking or payment is created."; };
            inDemo.Click += (s, e) => demo("IN", "Cash", true);
            outDemo.Click += (s, e) => demo("OUT", "UPI", true);
            pendingDemo.Click += (s, e) => demo("OUT", "FASTag", false);
            add(message, 65); if (message.Text.Length == 0) message.Text = "New vehicles replace the screen immediately. After 5 seconds, welcome returns. Pending payments show PROCESSING.";
            // Stop unchecks Enabled and saves, so Apply blanks and closes every board.
            save.Click += async (s, e) => await Save(); stop.Click += async (s, e) => { enabled.Checked = false; await Save(); };
            // Status is built from the unsaved field values, so an edited address shows "Not
            // sending" until it is saved and applied.
            refresh.Tick += (s, e) => { if (busy) return; for (int i = 0; i < 2; i++) states[i].Text = string.IsNullOrWhiteSpace(addresses[i].Text) ? "Not configured" : TrafficLed.Status(new TrafficLedEndpoint { IP = addresses[i].Text.Trim(), Port = (int)ports[i].Value, Lane = (string)lanes[i].SelectedItem }); };
            FormClosed += (s, e) => refresh.Dispose();
            LightTheme.Apply(this);
            // With startSaved, the saved boards start once the form is first shown.
            if (startSaved) Shown += (s, e) => TrafficLed.StartSaved(null);
            refresh.Start();
        }
        private async Task Save()
        {
            if (busy) return; busy = true; save.Enabled = false;
            try
            {
                // The parking name is reread from the store because this form never edits it.
                var options = new TrafficLedOptions { Enabled = enabled.Checked, ScrollWelcome = scroll.Checked, ParkingName = store.Load().ParkingName };
                // Empty address rows are skipped, so clearing a row removes that board.
                for (int i = 0; i < 2; i++) if (!string.IsNullOrWhiteSpace(addresses[i].Text)) options.Displays.Add(new TrafficLedEndpoint { IP = addresses[i].Text.Trim(), Port = (int)ports[i].Value, Lane = (string)lanes[i].SelectedItem });
                // When the lane workstation is enabled but not running, this throws before
                // anything is saved and its status is shown.
                if (LaneWorkstation.Enabled && !LaneWorkstation.Running) throw new InvalidOperationException(LaneWorkstation.Status);
                // Options are stored before Apply, so they persist even if a board never answers;
                // send failures appear in the status labels, not as exceptions.
                options.Validate(); store.Save(options);
                // Apply blocks until each board answers or fails, so it runs off the UI thread.
                await Task.Run(() => TrafficLed.Apply(options));
                // The window may close during the await, hence the IsDisposed checks.
                if (!IsDisposed) message.Text = options.Enabled ? "Saved. Each board must acknowledge the text before its status shows success." : "Saved. LED messages are switched off.";
            }
            catch (Exception ex) { if (!IsDisposed) message.Text = ex.Message; }
            finally { if (!IsDisposed) { busy = false; save.Enabled = true; } }
        }
    }
}
