using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DoNetDrive.Core;
using DoNetDrive.Protocol;
using DoNetDrive.Protocol.Door.Door8800.Door;

namespace ValreDex.Hardware
{
    /// <summary>This PC's saved Door59/FC controller for one account and its opening command.</summary>
    internal sealed class Door59Controller
    {
        internal string Address;
        internal int Port;
        internal string Serial;
        internal string Password = "";

        /// <summary>Kept beside the account's barrier options, named by the same scope digest.</summary>
        internal static string PathFor(string scope)
        {
            // A blank scope throws before any path is built, so a signed-out session never reads
            // or writes a controller file.
            if (string.IsNullOrWhiteSpace(scope)) throw new InvalidOperationException("Sign in before configuring a controller.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValreDex", "Desktop", "Barriers", BarrierStore.Digest(scope) + ".door59.json");
        }

        /// <summary>64 lowercase hex naming this controller; BarrierOptions.Target is compared with it.</summary>
        internal string Target => BarrierStore.Digest("door59|" + Address + ":" + Port + "|" + Serial);

        /// <summary>Returns null when nothing is saved; a saved file that does not parse throws.</summary>
        internal static Door59Controller Load(string scope)
        {
            string path = PathFor(scope);
            if (!File.Exists(path)) return null;
            // Anything over 4096 bytes is treated like a file that does not parse, before any of
            // it is read.
            if (new FileInfo(path).Length > 4096) throw new InvalidDataException("Review Door Setup.");
            JObject root = JObject.Parse(File.ReadAllText(path));
            // A missing or different schema reads as null or another number and throws.
            if ((int?)root["schema"] != 1) throw new InvalidDataException("Review Door Setup.");
            // The controller keeps the values Door59Identity.Parse returns, not the raw JSON. A
            // missing port or address throws from its cast.
            Door59Identity saved = Door59Identity.Parse((string)root["address"], (int)root["port"],
                (string)root["address"], (int)root["port"], (string)root["serial"]);
            // A file without a password loads with a blank one.
            return new Door59Controller { Address = saved.Address, Port = saved.Port, Serial = saved.Serial, Password = (string)root["password"] ?? "" };
        }

        internal void Save(string scope)
        {
            // A fresh GUID names the temporary file, so two saves never write the same temporary
            // file.
            string path = PathFor(scope), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The account's Barriers folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(temp, new JObject { ["schema"] = 1, ["address"] = Address, ["port"] = Port, ["serial"] = Serial, ["password"] = Password }.ToString());
            // File.Replace needs an existing target and File.Move needs a missing one, hence the
            // branch. In both cases the file is written in full before it takes the saved name.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Sends one open command for the single relay of channel (1 to 4). Returns the result text
        /// once the controller confirms it; throws when it refuses or does not answer in time, so
        /// the caller reports the command as unconfirmed. The command is never repeated.
        /// </summary>
        internal async Task<string> Open(int channel)
        {
            var doors = Door59Selection.Doors(channel);
            var allocator = ConnectorAllocator.GetAllocator();
            var detail = CommandDetailFactory.CreateDetail(CommandDetailFactory.ConnectType.TCP, Address, Port, CommandDetailFactory.ControllerType.FC, Serial, Password);
            // No restarts, so a lost reply is reported and the open command is never sent twice.
            detail.Timeout = 1800;
            detail.RestartCount = 0;
            // Continuations run asynchronously, so the awaiting code does not run inline inside
            // the driver's event handler.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Several of these events can fire for one command. TrySetResult keeps the first
            // outcome and ignores the rest.
            detail.CommandCompleteEvent += (s, e) => done.TrySetResult(true);
            detail.CommandTimeout += (s, e) => done.TrySetResult(false);
            detail.CommandErrorEvent += (s, e) => done.TrySetResult(false);
            detail.AuthenticationErrorEvent += (s, e) => done.TrySetResult(false);
            try
            {
                allocator.AddCommand(new OpenDoor(detail, new OpenDoor_Parameter(doors)));
                // Two outcomes throw: no event within 2.5 seconds, or an event reporting timeout,
                // error or failed authentication. Only a completed command returns.
                if (await Task.WhenAny(done.Task, Task.Delay(2500)) != done.Task || !await done.Task)
                    throw new IOException("The controller did not confirm the opening command.");
                return "controller acknowledged opening command";
            }
            finally { allocator.StopCommand(detail); }
        }
    }

    /// <summary>
    /// Door Setup: checks the Door59/FC controller at an address (typed or found on this PC's LAN)
    /// and saves it for the account once its identity answers there. It never opens a barrier.
    /// </summary>
    internal sealed class Door59Setup : Form
    {
        internal Door59Controller Saved;

        internal Door59Setup(string scope, Door59Controller current)
        {
            Text = "ValreDex · Door Setup";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(560, 470); MinimumSize = new System.Drawing.Size(520, 460);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Segoe UI", 10);
            BackColor = System.Drawing.Color.FromArgb(245, 248, 253);
            var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24), AutoScroll = true };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(rows);
            Action<Control, int> add = (control, height) =>
            {
                // RowCount++ yields the previous count, which becomes the index of the new row.
                var row = rows.RowCount++;
                rows.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 0, 0, 8); rows.Controls.Add(control, 0, row);
            };
            add(new Label { Text = "DOOR SETUP", Font = new System.Drawing.Font(Font.FontFamily, 18, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(24, 70, 150) }, 46);
            var address = new TextBox { Name = "DoorAddress", Text = current?.Address ?? "" };
            // A new controller starts at port 8000.
            var port = new TextBox { Name = "DoorPort", Text = current == null ? "8000" : current.Port.ToString() };
            var password = new TextBox { Name = "DoorPassword", Text = current?.Password ?? "", UseSystemPasswordChar = true };
            var find = new Button { Name = "FindDoorControllers", Text = "Find controllers on this PC's LAN", FlatStyle = FlatStyle.Flat };
            var status = new Label { Name = "DoorStatus", Text = current == null ? "Enter the controller's IP address or find it on the LAN." : "Saved controller: " + current.Serial + " · " + current.Address + ":" + current.Port, ForeColor = System.Drawing.Color.FromArgb(45, 67, 93) };
            var save = new Button { Name = "SaveDoorSetup", Text = "Check connection and save", BackColor = System.Drawing.Color.FromArgb(28, 98, 215), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
            add(new Label { Text = "Controller IP address" }, 27); add(address, 36);
            add(new Label { Text = "TCP port" }, 27); add(port, 36);
            add(new Label { Text = "Communication password (blank when none is set)" }, 27); add(password, 36);
            add(find, 42); add(status, 60); add(save, 45);
            // The serial comes only from a controller that answered; a new address must answer
            // with its own.
            var serial = current?.Serial ?? "";
            // Any edit of the address forgets the serial. Save then accepts whichever controller
            // answers at the new address.
            address.TextChanged += (s, e) => serial = "";
            Func<int> portNumber = () =>
            {
                int value;
                // Both callers catch this exception and show its message in the status label.
                if (!int.TryParse(port.Text.Trim(), out value) || value < 1 || value > 65535) throw new InvalidDataException("Enter the controller's TCP port (1-65535).");
                return value;
            };
            find.Click += (s, e) =>
            {
                try
                {
                    // portNumber() can throw before the dialog opens, and the catch below reports
                    // that.
                    using (var discovery = new Door59DiscoveryForm(address.Text.Trim(), portNumber(), serial, password.Text))
                        if (discovery.ShowDialog(this) == DialogResult.OK && discovery.Selected != null)
                        {
                            address.Text = discovery.Selected.Address; port.Text = discovery.Selected.Port.ToString();
                            serial = discovery.Selected.Serial;
                            status.Text = "Selected " + serial + ". Check connection and save.";
                        }
                }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            save.Click += async (s, e) =>
            {
                // Both buttons stay disabled across the await, so no second probe or discovery
                // overlaps this one.
                save.Enabled = find.Enabled = false;
                try
                {
                    // Only a private LAN address is ever probed.
                    string ip = ZktIdentity.ValidateAddress(address.Text.Trim());
                    int tcpPort = portNumber();
                    status.Text = "Checking controller…";
                    Door59Identity found = await Door59Discovery.Probe(ip, tcpPort, serial, password.Text, CancellationToken.None);
                    // The form may have closed during the probe. Nothing is saved then.
                    if (IsDisposed) return;
                    if (found == null) throw new InvalidOperationException("No Door59 / FC controller answered at " + ip + ":" + tcpPort + ". Check its power, LAN cable, port and password.");
                    // With a known serial, a device that answers with another one is refused
                    // rather than saved under this address.
                    if (serial != "" && found.Serial != serial) throw new InvalidOperationException("A different controller answered at this address. Find the controller again.");
                    // The address and port saved are the ones the answering controller reported.
                    // The password is saved as typed.
                    var controller = new Door59Controller { Address = found.Address, Port = found.Port, Serial = found.Serial, Password = password.Text };
                    // Saved is set only after the file is written. If Save throws, Saved stays as
                    // it was and the dialog stays open.
                    controller.Save(scope);
                    Saved = controller;
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
                finally { if (!IsDisposed) save.Enabled = find.Enabled = true; }
            };
            ValreDex.Utils.LightTheme.Apply(this);
        }
    }
}
