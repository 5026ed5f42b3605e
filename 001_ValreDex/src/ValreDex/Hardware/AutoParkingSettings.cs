/*
 * Shows a modal form for one account's automatic parking options. The stored options are read once
 * to fill the checkboxes and number boxes, and they are written back through the same store when
 * Save is clicked. A local helper stacks each control into a single-column table and gives it a
 * fixed-height row. Three buttons open related dialogs or clear earlier attempts. Only a
 * successful save closes the form with an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DrabeVio;

namespace ValreDex.Hardware
{
    internal sealed class AutoParkingSettings : Form
    {
        /// <summary>
        /// The store and scope passed in are used for loading, saving, clearing attempts and the
        /// receipt printer dialog. The barrier dialog instead takes BarrierControl's own store and
        /// scope.
        /// </summary>
        internal AutoParkingSettings(AutoParkingStore store, string scope, string account,
            bool separateCameras = false)
        {
            Text = "ValreDex · Automatic car IN / OUT";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(650, 610);
            MinimumSize = new Size(570, 600);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(245, 248, 253);
            AutoScaleMode = AutoScaleMode.Dpi;

            TableLayoutPanel rows = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, AutoScroll = true
            };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(rows);
            // Each call appends one row. RowCount is post-incremented to pick the new row index,
            // and a matching absolute RowStyle gives the row exactly that height. For example,
            // add(label, 44) makes a 44-pixel row that the control fills apart from its 8-pixel
            // bottom margin. Rows appear in call order.
            Action<Control, int> add = delegate(Control control, int height)
            {
                int row = rows.RowCount++;
                rows.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                control.Dock = DockStyle.Fill;
                control.Margin = new Padding(0, 0, 0, 8);
                rows.Controls.Add(control, 0, row);
            };
            add(new Label
            {
                Text = "AUTOMATIC PARKING",
                Font = new Font(Font.FontFamily, 17F, FontStyle.Bold),
                ForeColor = Color.FromArgb(24, 70, 150)
            }, 44);
            add(new Label { Text = account, AutoEllipsis = true }, 33);
            // These values only seed the controls. Save loads the options again instead of reusing
            // this object.
            AutoParkingOptions current = store.Load(scope);
            CheckBox enabled = new CheckBox
            {
                Text = "Enable automatic parking for this account",
                Checked = current.Enabled, AutoSize = false
            };
            CheckBox entry = new CheckBox
            {
                Text = "Auto-IN · read plate → Car / 4W → confirm entry",
                Checked = current.Entry
            };
            CheckBox exit = new CheckBox
            {
                Text = "Auto-OUT · only after the payment is clear",
                Checked = current.PaidExit
            };
            add(enabled, 39);
            add(entry, 39);
            add(exit, 39);
            // With separate cameras this box is disabled and forced unchecked, so a save then
            // stores SingleCamera as false whatever was stored before.
            CheckBox single = new CheckBox
            {
                Text = separateCameras ? "Separate IN and OUT cameras configured" : "Single camera · active IN / OUT screen decides direction",
                Checked = !separateCameras && current.SingleCamera,
                Enabled = !separateCameras
            };
            add(single, 36);
            add(new Label
            {
                Text = "CAR-ONLY LANE\nEvery ANPR entry uses the configured Car / 4W rate. No bike/car selection is needed. This setting does not detect vehicle type from video.",
                ForeColor = Color.FromArgb(32, 96, 75)
            }, 80);
            FlowLayoutPanel timing = new FlowLayoutPanel { WrapContents = false };
            // The initializers set Minimum and Maximum before Value, so the stored delay is
            // checked against 1–10 seconds and the cooldown against 60–600. NumericUpDown throws
            // when a stored value lies outside its range, and the form is then not built.
            NumericUpDown delay = new NumericUpDown
            {
                Minimum = 1, Maximum = 10, Value = current.DelaySeconds, Width = 65
            };
            NumericUpDown cooldown = new NumericUpDown
            {
                Minimum = 60, Maximum = 600, Value = current.CooldownSeconds,
                Increment = 30, Width = 75
            };
            timing.Controls.Add(new Label { Text = "Confirm delay (sec)", Width = 135, Height = 30 });
            timing.Controls.Add(delay);
            timing.Controls.Add(new Label
            {
                Text = "Repeat guard (sec)", Width = 135, Height = 30, Margin = new Padding(15, 0, 0, 0)
            });
            timing.Controls.Add(cooldown);
            add(timing, 43);
            add(new Label
            {
                Text = "Cash: operator confirms receipt. UPI: bank-confirmed payment completes OUT. Pending UPI / FASTag blocks automatic exit. Zero-due car bookings can exit after the countdown. Entry advances require manual confirmation.",
                ForeColor = Color.FromArgb(65, 78, 98)
            }, 85);
            Button clear = new Button
            {
                Text = "Clear reviewed automatic attempts", FlatStyle = FlatStyle.Flat
            };
            clear.Click += delegate
            {
                // Nothing is cleared unless the operator answers Yes. A failure from the store is
                // reported in a message box and the form stays open.
                if (MessageBox.Show(this,
                    "Check History and pending payments first. Clear only attempts whose booking outcome you have verified?",
                    "Review interrupted attempts", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                try
                {
                    store.ClearReviewed(scope);
                    MessageBox.Show(this, "Reviewed attempts cleared. Rescan to start a new attempt.");
                }
                catch
                {
                    MessageBox.Show(this, "Could not clear attempts. Keep automatic parking off and check the local settings file.");
                }
            };
            add(clear, 39);
            Button printer = new Button
            {
                Text = "Receipt printer…", FlatStyle = FlatStyle.Flat
            };
            printer.Click += delegate
            {
                // The printer dialog saves through the same store and scope, which is why Save
                // below reloads the options before writing.
                using (ReceiptPrinterSettings dialog = new ReceiptPrinterSettings(store, scope))
                    dialog.ShowDialog(this);
            };
            add(printer, 39);
            Button barrier = new Button { Name="BarrierSettings", Text="Boom barrier settings…", FlatStyle=FlatStyle.Flat };
            barrier.Click += delegate {
                // If Owner is not a Dashboard, null is passed. Any exception while building or
                // showing the barrier dialog is turned into the message below.
                try { using (BarrierSettings dialog = new BarrierSettings(Owner as Dashboard, BarrierControl.Store, BarrierControl.Scope)) dialog.ShowDialog(this); }
                catch { MessageBox.Show(this, "Barrier settings unavailable. Sign in and check Door Setup."); }
            };
            add(barrier, 39);
            Button save = new Button
            {
                Text = "Save settings",
                BackColor = Color.FromArgb(28, 98, 215), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            save.Click += delegate
            {
                try
                {
                    // Reloading here keeps fields this form does not show, such as the receipt
                    // printer chosen in the printer dialog. Only the six values below are
                    // overwritten.
                    AutoParkingOptions values = store.Load(scope);
                    values.Enabled = enabled.Checked;
                    values.Entry = entry.Checked;
                    values.PaidExit = exit.Checked;
                    values.SingleCamera = single.Checked;
                    values.DelaySeconds = (int)delay.Value;
                    values.CooldownSeconds = (int)cooldown.Value;
                    store.Save(scope, values);
                    // The form gets its result and closes only after Save returns. If Save throws,
                    // the catch shows a message and the form stays open with its edits.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch
                {
                    MessageBox.Show(this, "Settings could not be saved. Automatic parking remains unchanged.");
                }
            };
            add(save, 44);
        }
    }
}
