/*
 * Dialog that edits the lane camera's address, SDK port, username and password stored in
 * Settings1. The constructor loads the saved values and lays out the fields. Test tries a camera
 * login with the typed values and shows the result's message. Save writes the fields back,
 * persists Settings1 and closes with OK.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    /// <summary>Camera settings: the lane camera's address, SDK port and login (Settings1).</summary>
    internal sealed class CameraSettingsForm : Form
    {
        private readonly TextBox address = new TextBox { Name = "CameraAddress" };
        private readonly NumericUpDown port = new NumericUpDown { Name = "CameraPort", Minimum = 1, Maximum = 65535 };
        private readonly TextBox username = new TextBox { Name = "CameraUsername" };
        private readonly TextBox password = new TextBox { Name = "CameraPassword", UseSystemPasswordChar = true };
        private readonly Label status = new Label { Name = "CameraStatus", AutoSize = false };

        internal CameraSettingsForm()
        {
            Text = "ValreDex · Camera settings";
            ClientSize = new Size(420, 300);
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            address.Text = Settings1.Default.camera_ipaddress;
            // A saved port that is empty, not a number, or outside 1–65535 falls back to 9008; for
            // example "0" parses but fails the check.
            port.Value = ushort.TryParse(Settings1.Default.camera_port, out ushort saved) && saved > 0 ? saved : 9008;
            username.Text = Settings1.Default.camera_username;
            password.Text = Settings1.Default.camera_password;
            int top = 16;
            // Each row puts its label at the left and its field at x 160, then moves down 40 px,
            // so after four rows the status label starts at 176.
            foreach (var field in new (string, Control)[] { ("Camera IP address", address), ("SDK port", port), ("Username", username), ("Password", password) })
            {
                Controls.Add(new Label { Text = field.Item1, Bounds = new Rectangle(16, top + 4, 140, 24) });
                field.Item2.Bounds = new Rectangle(160, top, 240, 28);
                Controls.Add(field.Item2);
                top += 40;
            }
            status.Bounds = new Rectangle(16, top, 388, 44);
            var test = new Button { Name = "CameraTest", Text = "Test", Bounds = new Rectangle(16, 250, 110, 34) };
            var save = new Button { Name = "CameraSave", Text = "Save", Bounds = new Rectangle(290, 250, 110, 34) };
            Controls.AddRange(new Control[] { status, test, save });
            test.Click += async (s, e) =>
            {
                test.Enabled = false;
                status.Text = "Connecting…";
                // The values are read on the UI thread before Task.Run, because the login runs on
                // a worker thread that must not touch the controls.
                string ip = address.Text, user = username.Text, secret = password.Text;
                ushort chosen = (ushort)port.Value;
                CameraLoginResult result = await Task.Run(() => CameraConnection.Open(ip, chosen, user, secret));
                int live = -1;
                // Only a successful login is released; the test keeps no handle afterwards.
                if (result.Success) CameraConnection.Release(ref result.UserId, ref live, CameraSubscriptions.Remove);
                // The dialog may have closed while the login ran, so the result is dropped rather
                // than written to disposed controls.
                if (IsDisposed) return;
                status.Text = result.Message;
                test.Enabled = true;
            };
            save.Click += (s, e) =>
            {
                Settings1.Default.camera_ipaddress = address.Text.Trim();
                // The port is stored as text, the form it is parsed back from above.
                Settings1.Default.camera_port = ((int)port.Value).ToString();
                Settings1.Default.camera_username = username.Text;
                Settings1.Default.camera_password = password.Text;
                Settings1.Default.Save();
                DialogResult = DialogResult.OK;
                Close();
            };
        }
    }
}
