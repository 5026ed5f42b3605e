/*
 * Lets the operator pick a physical receipt printer and paper width for one account, and decides
 * at print time which printer name to use. ReceiptPrinterPolicy rejects names that look like file
 * or virtual printers and checks a saved choice against the installed list. The settings form
 * filters its list by the same rule and runs Select against a fresh list before saving, so a name
 * Select would reject is not stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    internal static class ReceiptPrinterPolicy
    {
        internal static bool Virtual(string name)
        {
            // A case-insensitive substring test against four markers, so any name containing one
            // of them counts as virtual. Null or empty returns false.
            string upper = (name ?? "").ToUpperInvariant();
            return new[] { "PDF", "XPS", "ONENOTE", "FAX" }.Any(upper.Contains);
        }
        internal static string Select(AutoParkingOptions options, string[] installed, string defaultPrinter)
        {
            // With no saved printer, enabled auto parking is an error; otherwise the caller's
            // default is returned, which may be null. A saved name must not look virtual and must
            // be installed, compared ignoring case. The installed spelling is returned: saved
            // "counter 1" with "COUNTER 1" installed returns "COUNTER 1".
            string saved = options.ReceiptPrinter;
            if (string.IsNullOrWhiteSpace(saved))
            {
                if (options.Enabled)
                    throw new InvalidOperationException("Select your thermal printer in Auto IN / OUT settings > Receipt printer.");
                return defaultPrinter;
            }
            if (Virtual(saved))
                throw new InvalidOperationException("Choose a physical receipt printer; PDF/file printers cannot print automatic slips.");
            if (!installed.Contains(saved, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("Saved receipt printer is unavailable. Connect it or select it again in Receipt printer settings.");
            return installed.First(item => string.Equals(item, saved, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class ReceiptPrinterSettings : Form
    {
        internal ReceiptPrinterSettings(AutoParkingStore store, string scope,
            Func<string[]> available = null)
        {
            // The printer list can be supplied by the caller. By default it reads the installed
            // Windows printers on every call, so Refresh and Save see current names.
            available = available ?? (() => PrinterSettings.InstalledPrinters.Cast<string>().ToArray());
            Text = "ValreDex · Receipt printer";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(590, 360);
            MinimumSize = new Size(520, 390);
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 7
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            Label title = new Label
            {
                Text = "THERMAL RECEIPT PRINTER",
                Font = new Font(Font.FontFamily, 15F, FontStyle.Bold), Dock = DockStyle.Fill
            };
            Label help = new Label
            {
                Text = "Select the installed printer used for IN / OUT slips. This choice is saved for this counter account.",
                Dock = DockStyle.Fill
            };
            ComboBox printers = new ComboBox
            {
                Name = "ReceiptPrinter", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill
            };
            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Button refresh = new Button { Name="RefreshReceiptPrinters", Text = "Refresh printers", Width = 130, Height = 31 };
            ComboBox paper = new ComboBox { Name="ReceiptPaperWidth", DropDownStyle=ComboBoxStyle.DropDownList, Width=145 };
            paper.Items.AddRange(new object[] { "Printer paper size", "58 mm roll", "80 mm roll" });
            AutoParkingOptions loaded = store.Load(scope);
            // 0 in the options means the printer's own paper size. Only 58 and 80 map to the roll
            // entries; any other stored width shows as the first entry and is saved back as 0.
            paper.SelectedIndex = loaded.ReceiptPaperMm == 58 ? 1 : loaded.ReceiptPaperMm == 80 ? 2 : 0;
            tools.Controls.Add(refresh);
            tools.Controls.Add(new Label { Text="Paper", Width=55, Height=28, TextAlign=ContentAlignment.MiddleRight });
            tools.Controls.Add(paper);
            Label status = new Label
            {
                Name = "ReceiptPrinterStatus", Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(135, 80, 20)
            };
            Label policy = new Label
            {
                Dock = DockStyle.Fill, Text = "If this printer is missing, the parking record stays saved and the app shows a print warning. It will not switch to PDF or another printer. Use Print receipt to retry the same booking."
            };
            Button save = new Button
            {
                Name = "SaveReceiptPrinter", Text = "Save receipt printer", Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 98, 215), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            Control[] rows = { title, help, printers, tools, status, policy, save };
            int[] heights = { 39, 46, 37, 42, 45, 64, 42 };
            for (int index = 0; index < rows.Length; index++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, heights[index]));
                layout.Controls.Add(rows[index], 0, index);
            }
            Action reload = delegate
            {
                // Keeps the current choice across refreshes. On the first call nothing is selected
                // yet, so the saved printer is used.
                string selected = printers.SelectedItem as string ?? loaded.ReceiptPrinter;
                try
                {
                    // Virtual printers are hidden and duplicates are dropped before sorting. If
                    // the remembered name is gone, nothing is selected and Save stays disabled.
                    string[] names = available()
                        .Where(name => !ReceiptPrinterPolicy.Virtual(name))
                        .Distinct().OrderBy(name => name).ToArray();
                    printers.Items.Clear();
                    printers.Items.AddRange(names);
                    printers.SelectedItem = names.FirstOrDefault(name =>
                        string.Equals(name, selected, StringComparison.OrdinalIgnoreCase));
                    status.Text = printers.SelectedItem == null
                        ? "Connect/install the thermal printer, click Refresh, then select its exact name."
                        : "Receipt printer selected. Save to use it for this account.";
                    save.Enabled = printers.SelectedItem != null;
                }
                catch
                {
                    // A failing printer query disables Save until a later refresh succeeds.
                    save.Enabled = false;
                    status.Text = "Windows printer list is unavailable. Check the printer connection and try Refresh.";
                }
            };
            refresh.Click += delegate { reload(); };
            printers.SelectedIndexChanged += delegate
            {
                save.Enabled = printers.SelectedItem != null;
                status.Text = save.Enabled
                    ? "Receipt printer selected. Save to use it for this account."
                    : "Connect/install the thermal printer, click Refresh, then select its exact name.";
            };
            save.Click += delegate
            {
                try
                {
                    // The options are reloaded so fields owned by the automatic parking form are
                    // kept; only the printer and paper width change.
                    AutoParkingOptions values = store.Load(scope);
                    values.ReceiptPrinter = printers.SelectedItem as string ?? "";
                    values.ReceiptPaperMm = paper.SelectedIndex == 1 ? 58 : paper.SelectedIndex == 2 ? 80 : 0;
                    // Select runs here only for its checks, against a fresh printer list. Any
                    // rejection skips the store write, and its message appears in the status
                    // label.
                    ReceiptPrinterPolicy.Select(values, available(), null);
                    store.Save(scope, values);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                }
            };
            // The initial load fills the list and sets whether Save is enabled before the form is
            // shown.
            reload();
        }
    }
}
