/*
 * A dialog collects camera connection details, builds a stream URL with CameraLiveRules.CameraUrl
 * and sends a "save" request through the bridge. For the encrypted protocol it first sends an
 * "inspect" request. When the reply is not marked trusted, the user must confirm the certificate's
 * SHA-256 fingerprint, which is then attached to the save request as approved_pin. On success
 * SavedKey takes the key from the reply, the password box is cleared and the dialog closes with
 * DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    internal sealed class CameraLiveSetup : Form
    {
        private readonly CameraLiveBridge bridge;
        private readonly TextBox name = new TextBox { Text = "Parking camera" };
        private readonly TextBox ip = new TextBox();
        private readonly TextBox user = new TextBox { Text = "admin" };
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        /// <summary>
        /// The default of 322 matches the protocol that is selected first (index 0). The handler on
        /// protocol changes keeps the two in step afterwards.
        /// </summary>
        private readonly NumericUpDown port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 322 };
        private readonly NumericUpDown channel = new NumericUpDown { Minimum = 1, Maximum = 64, Value = 1 };
        private readonly ComboBox protocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox lane = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label status = new Label { AutoSize = false, Height = 74 };
        private readonly Button save = new Button { Text = "Save and connect", Height = 38 };
        internal string SavedKey { get; private set; }

        internal CameraLiveSetup(CameraLiveBridge value, string host)
        {
            bridge = value;
            ip.Text = host;
            Text = "Connect camera · Camera Live";
            Size = new Size(530, 590);
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10F);
            protocol.Items.AddRange(new object[] { "RTSPS · encrypted", "RTSP" });
            protocol.SelectedIndex = 0;
            lane.Items.AddRange(new object[] { "IN", "OUT" });
            lane.SelectedIndex = 0;
            // Choosing RTSPS (index 0) sets port 322 and choosing RTSP sets 554, replacing any
            // port the user typed.
            protocol.SelectedIndexChanged += delegate { port.Value = protocol.SelectedIndex == 0 ? 322M : 554M; };
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(20), AutoScroll = true };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(table);
            // Each call appends one row 43 px high, with the label in column 0 and the control in
            // column 1. RowCount++ returns the old count, so the first call fills row 0.
            Action<string, Control> add = delegate(string label, Control control)
            {
                int row = table.RowCount++;
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
                table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
                control.Dock = DockStyle.Fill;
                table.Controls.Add(control, 1, row);
            };
            add("Name", name);
            add("Camera IP", ip);
            add("Lane", lane);
            add("Stream protocol", protocol);
            add("Port", port);
            add("Camera username", user);
            add("Camera password", password);
            add("Channel", channel);
            // The note label goes in column 0 and is then fetched back by position so it can span
            // both columns.
            int noteRow = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            table.Controls.Add(new Label { Text = "CP Plus / Dahua stream · Preview uses the substream. Saved separately from vehicle IN/OUT camera settings.", Dock = DockStyle.Fill }, 0, noteRow);
            table.SetColumnSpan(table.GetControlFromPosition(0, noteRow), 2);
            int messageRow = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            table.Controls.Add(status, 0, messageRow);
            table.SetColumnSpan(status, 2);
            int buttonRow = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            table.Controls.Add(save, 1, buttonRow);
            save.Dock = DockStyle.Fill;
            // Any exception from Save is caught inside it, so this async handler does not surface
            // errors to the message loop.
            save.Click += async delegate { await Save(); };
        }

        private async Task Save()
        {
            // Disabling the button stops a second click from starting a parallel request while the
            // awaits below are pending.
            save.Enabled = false;
            try
            {
                // The last argument is true only for the encrypted protocol. The IP is trimmed,
                // but the username and password are passed as typed.
                string url = CameraLiveRules.CameraUrl(ip.Text.Trim(), (int)port.Value, user.Text, password.Text, (int)channel.Value, protocol.SelectedIndex == 0);
                var request = new JObject { { "action", "save" }, { "name", name.Text.Trim() }, { "lane", (string)lane.SelectedItem }, { "url", url } };
                if (protocol.SelectedIndex == 0)
                {
                    status.Text = "Checking camera certificate…";
                    // The reply is read for trusted, host, sha256 and changed.
                    var inspection = await bridge.Request(new JObject { { "action", "inspect" }, { "url", url } });
                    // The user can close the form while the request is pending. Returning here
                    // avoids touching disposed controls.
                    if (IsDisposed) return;
                    // A missing or false trusted value both require confirmation.
                    if ((bool?)inspection["trusted"] != true)
                    {
                        string detail = "Verify this is your camera before pairing.\nIP: " + (string)inspection["host"]
                            + "\nSHA-256:\n" + (string)inspection["sha256"]
                            + ((bool?)inspection["changed"] == true ? "\nThe saved certificate has changed." : string.Empty);
                        // No is the default button, so pressing Enter does not approve an
                        // unverified certificate.
                        if (MessageBox.Show(this, detail, "Confirm camera identity", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        {
                            status.Text = "Pairing was not saved.";
                            return;
                        }
                        // The fingerprint the user accepted goes with the save request. A trusted
                        // certificate sends no pin.
                        request["approved_pin"] = (string)inspection["sha256"];
                    }
                }
                var response = await bridge.Request(request);
                if (IsDisposed) return;
                // If the reply has no saved_key, SavedKey ends up null while the dialog still
                // closes with OK.
                SavedKey = (string)response["saved_key"];
                // The password is cleared from the box before the form closes.
                password.Clear();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                // Errors stay in the status label and the form remains open, so the user can
                // correct the details and retry.
                if (!IsDisposed) status.Text = exception.Message;
            }
            finally
            {
                // This also runs after the user declines pairing, so the button becomes usable
                // again.
                if (!IsDisposed) save.Enabled = true;
            }
        }
    }
}
