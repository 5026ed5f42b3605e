/*
 * Builds a fixed-size modal question that shows the vehicle and the amount due. Each of its two
 * buttons closes the dialog, and the button's DialogResult (Yes or No) is the value ShowDialog
 * returns to the caller.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ValreDex.Utils
{
    /// <summary>
    /// Asks whether the cash due for a vehicle has been received: Yes only once the cash is in
    /// hand, No (or closing) keeps the vehicle IN.
    /// </summary>
    internal sealed class CashCollectionDialog : Form
    {
        internal CashCollectionDialog(string vehicle, decimal due)
        {
            Text = "Collect cash";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 250);
            Font = new Font("Segoe UI", 10F);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Rows of 34, 30, 44 and 46 pixels have fixed heights, and -1 marks the message row,
            // which takes the rest: 250 minus 32 of padding leaves 218, so that row gets 218 - 154
            // = 64.
            foreach (int height in new[] { 34, 30, 44, -1, 46 })
                layout.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
            Action<string, Font, int> line = (text, font, row) =>
            {
                // UseMnemonic is off so that an ampersand in the vehicle text is shown as typed,
                // not taken as a shortcut marker.
                var label = new Label { Text = text, Font = font, Dock = DockStyle.Fill, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
                layout.Controls.Add(label, 0, row); layout.SetColumnSpan(label, 2);
            };
            line("Have you collected the cash?", new Font("Segoe UI", 12F, FontStyle.Bold), 0);
            line("Vehicle: " + vehicle, Font, 1);
            // The format 0.## drops trailing zeros and rounds to two places, so 150 shows as 150
            // and 150.456 as 150.46, using the current culture's decimal separator.
            line("Cash to collect: ₹" + due.ToString("0.##", CultureInfo.CurrentCulture), new Font("Segoe UI", 16F, FontStyle.Bold), 2);
            line("Select Yes only after receiving the cash. No keeps the vehicle IN.", Font, 3);
            // Clicking a button that has a DialogResult closes the modal form and returns that
            // value.
            var yes = new Button { Name = "btnCashReceived", Text = "Yes, cash received", DialogResult = DialogResult.Yes, Dock = DockStyle.Fill };
            var no = new Button { Name = "btnCashNotReceived", Text = "No", DialogResult = DialogResult.No, Dock = DockStyle.Fill };
            layout.Controls.Add(yes, 0, 4); layout.Controls.Add(no, 1, 4);
            Controls.Add(layout);
            // No is the default so Enter or Esc never records cash that was not taken.
            AcceptButton = no;
            CancelButton = no;
            ActiveControl = no;
            LightTheme.Apply(this);
        }
    }
}
