using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    /// <summary>
    /// Relay verification of the saved ZKT controller: the installer pulses Main / Lock 1 and
    /// AUX OUT 1 once each, confirms that each boom moved on its own, and the verified mapping is
    /// recorded. Until then ZKT opening stays held.
    /// </summary>
    internal sealed class ZktCommissioning : Form
    {
        internal ZktCommissioning(ZktSetupStore store, ZktIdentity saved)
        {
            Text = "ValreDex · ZKT relay verification";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 430); MinimumSize = new Size(560, 420);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(245, 248, 253);
            var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24), AutoScroll = true };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(rows);
            Action<Control, int> add = (control, height) =>
            {
                var row = rows.RowCount++;
                rows.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 0, 0, 8); rows.Controls.Add(control, 0, row);
            };
            add(new Label { Text = "Controller " + saved.Serial + " · " + saved.Address + ":4370\nPulse each output once and watch the booms: IN → Main / Lock relay 1, OUT → AUX OUT 1." }, 60);
            var main = new Button { Name = "PulseZktMain", Text = "Pulse Main / Lock 1 (IN boom) once", FlatStyle = FlatStyle.Flat };
            var auxiliary = new Button { Name = "PulseZktAux", Text = "Pulse AUX OUT 1 (OUT boom) once", FlatStyle = FlatStyle.Flat };
            var status = new Label { Name = "ZktCommissioningStatus", Text = "No pulse sent yet.", ForeColor = Color.FromArgb(45, 67, 93) };
            var confirm = new CheckBox { Name = "ConfirmZktRelays", Text = "The IN boom opened only on Main and the OUT boom only on AUX", Enabled = false };
            var record = new Button { Name = "RecordZktCommissioning", Text = "Record verified relays", Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 98, 215), ForeColor = Color.White };
            add(main, 42); add(auxiliary, 42); add(status, 60); add(confirm, 45); add(record, 45);
            // Confirmation is offered only after both outputs have had an acknowledged pulse.
            bool mainPulsed = false, auxiliaryPulsed = false;
            // One pulse per press on the saved controller only; nothing runs while a check or
            // another pulse holds the connection gate.
            Func<int, Task<bool>> pulse = async outputType =>
            {
                // WaitAsync(0) does not wait. A held gate reports busy at once, so no command is
                // queued behind a check.
                if (!await ZktConnection.Gate.WaitAsync(0)) { status.Text = "Controller busy · no command sent"; return false; }
                try
                {
                    string result = await Task.Run(() =>
                    {
                        // Each pulse opens its own session on the saved address and disposes it
                        // afterwards.
                        using (var session = new ZktNativePulseSession(saved.Address))
                        {
                            // The identity is compared before pulsing, so a different device at
                            // the same address is never pulsed.
                            if (!saved.SameDevice(session.Identity())) return "Controller identity changed · review ZKT setup";
                            // A negative result from Pulse counts as unacknowledged.
                            return session.Pulse(outputType) >= 0 ? null : "Pulse not acknowledged · check the controller";
                        }
                    });
                    status.Text = result ?? (outputType == 1 ? "Main / Lock 1 pulsed." : "AUX OUT 1 pulsed.") + " Watch the boom.";
                    return result == null;
                }
                catch (Exception ex) { status.Text = ex.Message; return false; }
                finally { ZktConnection.Gate.Release(); }
            };
            // |= keeps an earlier acknowledged pulse when a later press fails.
            main.Click += async (s, e) => { main.Enabled = false; mainPulsed |= await pulse(1); if (IsDisposed) return; main.Enabled = true; confirm.Enabled = mainPulsed && auxiliaryPulsed; };
            auxiliary.Click += async (s, e) => { auxiliary.Enabled = false; auxiliaryPulsed |= await pulse(2); if (IsDisposed) return; auxiliary.Enabled = true; confirm.Enabled = mainPulsed && auxiliaryPulsed; };
            // Unchecking the box disables recording again.
            confirm.CheckedChanged += (s, e) => record.Enabled = confirm.Checked;
            record.Click += async (s, e) =>
            {
                record.Enabled = false;
                try
                {
                    // The controller is checked again before the mapping is recorded. If the check
                    // throws, nothing is recorded.
                    store.RecordCommissioning(await ZktConnection.Check(saved.Address));
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { if (!IsDisposed) { status.Text = ex.Message; record.Enabled = confirm.Checked; } }
            };
        }
    }
}
