/*
 * Shows one day's camera plate observations in a grid, each with an audit status worked out
 * against a wider set of nearby days, plus photo evidence and a review note for the selected row.
 * Render loads the day's rows and context, counts the statuses and rebuilds the grid. Selecting a
 * row runs Selection, which fills the details and loads the photo asynchronously. The drawing flag
 * and selectionVersion keep grid rebuilds and late photo results from overwriting the current
 * selection. SaveNote writes a note back to the store and re-renders. Export writes the last
 * rendered rows as a CSV report, with a coverage log beside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValreDex.Utils;
using DrabeVio.Utils;

namespace ValreDex.Hardware
{
    internal sealed class CameraAuditForm : Form
    {
        /// <summary>
        /// May be null; the form then shows only preview or empty data, and every refresh, save and
        /// evidence path skips it.
        /// </summary>
        private readonly CameraAuditMonitor monitor;
        /// <summary>
        /// When non-null, Render uses these samples for both rows and context, ignoring the date
        /// and authorization.
        /// </summary>
        private readonly List<AuditObservation> preview;
        private readonly DateTimePicker date = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd MMM yyyy", Width = 160 };
        private readonly ComboBox filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly DataGridView grid = new DataGridView();
        private readonly Label summary = Label("Camera audit", 18, true), coverage = Label("", 10, false), verification = Label("", 10, false);
        private readonly Label details = Label("Select a vehicle for evidence and booking details.", 11, false);
        private readonly PictureBox photo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(233, 240, 249) };
        private readonly TextBox note = new TextBox { Dock = DockStyle.Fill, MaxLength = 500 };
        /// <summary>
        /// rows holds the selected day's observations from the last Render, and context the wider
        /// set used for status matching. Export reuses both lists as they are, so a report reflects
        /// the last Render rather than a fresh read.
        /// </summary>
        private List<AuditObservation> rows = new List<AuditObservation>(), context = new List<AuditObservation>();
        /// <summary>
        /// True while Render rebuilds the grid. Rows.Clear and setting CurrentCell raise
        /// SelectionChanged, and Selection must ignore those events.
        /// </summary>
        private bool drawing;
        /// <summary>
        /// Bumped by every Selection call and on close. A pending photo load compares its captured
        /// value with this one and drops its result if a newer selection or closing has happened.
        /// </summary>
        private int selectionVersion;

        internal CameraAuditForm(CameraAuditMonitor value) : this(value, null) { }
        internal CameraAuditForm(CameraAuditMonitor value, List<AuditObservation> samples)
        {
            monitor = value;
            preview = samples;
            Text = "ValreDex · Camera audit"; StartPosition = FormStartPosition.CenterParent; Size = new Size(1120, 760); MinimumSize = new Size(850, 600);
            BackColor = Color.FromArgb(245, 248, 253); Font = new Font("Segoe UI", 10);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 7 };
            // Rows 0–3 have fixed heights (summary, coverage, toolbar, verification), row 4 gives
            // the grid the remaining space, and rows 5 and 6 hold the photo/details strip and the
            // note bar.
            foreach (int height in new[] { 48, 38, 50, 42 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 135)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            Controls.Add(layout);
            layout.Controls.Add(summary, 0, 0); layout.Controls.Add(coverage, 0, 1);
            var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            filter.Items.AddRange(new object[] { "All observations", "Needs review", "Matched", "Pending" }); filter.SelectedIndex = 0;
            var refresh = Button("Refresh", 100); var export = Button("Daily CSV", 115);
            tools.Controls.Add(date); tools.Controls.Add(filter); tools.Controls.Add(refresh); tools.Controls.Add(export);
            layout.Controls.Add(tools, 0, 2);
            layout.Controls.Add(verification, 0, 3);
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false; grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None; grid.GridColor = Color.FromArgb(226, 233, 243); grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersHeight = 42;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells; grid.RowTemplate.MinimumHeight = 58;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(232, 240, 252), ForeColor = LightTheme.Ink, Font = new Font("Segoe UI", 10, FontStyle.Bold), Padding = new Padding(8) };
            grid.DefaultCellStyle = new DataGridViewCellStyle { Font = Font, ForeColor = LightTheme.Ink, BackColor = Color.White, SelectionBackColor = Color.FromArgb(220, 234, 255), SelectionForeColor = LightTheme.Ink, Padding = new Padding(8), WrapMode = DataGridViewTriState.True };
            // Render fills cells by position and colours Cells[3] as the status, so this column
            // order must match the values it passes.
            Column("Vehicle", 160, 120); Column("Lane", 60, 55); Column("Camera time · IST", 160, 115); Column("Audit result", 210, 150); Column("Booking", 95, 75);
            grid.Columns[0].DefaultCellStyle.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            layout.Controls.Add(grid, 0, 4);
            var lower = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(0, 10, 0, 0) };
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240)); lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lower.Controls.Add(photo, 0, 0); lower.Controls.Add(details, 1, 0); details.Padding = new Padding(14, 0, 0, 0);
            layout.Controls.Add(lower, 0, 5);
            var review = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(0, 6, 0, 0) };
            review.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            review.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            review.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            review.Controls.Add(Label("Review note", 10, false), 0, 0);
            review.Controls.Add(note, 1, 0);
            var save = Button("Save note", 100);
            save.Dock = DockStyle.Fill;
            review.Controls.Add(save, 2, 0);
            layout.Controls.Add(review, 0, 6);
            // The yyyy-MM-dd date string is the day key that both the monitor and the store use.
            refresh.Click += (s, e) => { if (monitor != null) { monitor.SelectedDay = date.Value.ToString("yyyy-MM-dd"); monitor.Refresh(); } Render(); };
            date.ValueChanged += (s, e) => { if (monitor != null) { monitor.SelectedDay = date.Value.ToString("yyyy-MM-dd"); monitor.Refresh(); } Render(); };
            filter.SelectedIndexChanged += (s, e) => Render();
            export.Click += (s, e) => Export(); save.Click += (s, e) => SaveNote();
            grid.SelectionChanged += async (s, e) => await Selection();
            Shown += (s, e) => Render();
            // Removed again in FormClosed, so the monitor stops calling Render on a closed form.
            if (monitor != null) monitor.Changed += Render;
            // Incrementing the version makes any in-flight photo load drop its result before it
            // touches the disposed form.
            FormClosed += (s, e) => { selectionVersion++; if (monitor != null) monitor.Changed -= Render; photo.Image?.Dispose(); };
            Render();
        }
        private static Label Label(string text, float size, bool bold) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = LightTheme.Ink }; }
        private static Button Button(string text, int width) { return new Button { Text = text, Width = width, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(27, 99, 217), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } }; }
        private void Column(string title, int weight, int min) { grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = title, FillWeight = weight, MinimumWidth = min, SortMode = DataGridViewColumnSortMode.NotSortable }); }
        /// <summary>
        /// Reads the observation stored in the current row's Tag by Render; null when nothing is
        /// selected.
        /// </summary>
        private AuditObservation Selected { get { return grid.CurrentRow?.Tag as AuditObservation; } }

        internal void Render()
        {
            if (IsDisposed) return;
            try
            {
                // Preview samples win. Otherwise the store is read only when the monitor is
                // authorized, and any other case gives an empty day.
                rows = preview ?? (monitor?.Authorized == true ? monitor.Store.Read(date.Value.ToString("yyyy-MM-dd")) : new List<AuditObservation>());
                // When authorized, every day from AuditRules.ContextDays is read and concatenated.
                // Otherwise context falls back to rows.
                context = preview ?? (monitor?.Authorized == true ? AuditRules.ContextDays(date.Value.ToString("yyyy-MM-dd")).SelectMany(monitor.Store.Read).ToList() : rows);
                // ToDictionary throws on a duplicate Key, which lands in the catch below and shows
                // the "Audit file unavailable" message.
                var statuses = rows.ToDictionary(r => r.Key, r => AuditRules.Status(r, context, AuditRules.Now));
                // A status counts as review if it contains "review" or starts with "Review", and
                // pending is the remainder; for example, 10 seen, 6 matched and 3 review gives 1
                // pending. These totals ignore the filter.
                int matched = statuses.Values.Count(s => s == "Matched"), review = statuses.Values.Count(s => s.Contains("review") || s.StartsWith("Review"));
                summary.Text = "CAMERA AUDIT     " + rows.Count + " seen    ·    " + matched + " matched    ·    " + review + " review    ·    " + (rows.Count - matched - review) + " pending";
                coverage.Text = monitor?.CoverageText ?? "PREVIEW · IN recording · OUT stopped — no exit coverage";
                verification.Text = monitor?.Error ?? (monitor != null ? monitor.Verification + " · " + monitor.CloudStatus : "Sample data · A visible plate does not prove a gate crossing. Match window: ±5 min.");
                // The selected key and the typed note are saved first, because clearing the grid
                // resets the selection and Selection would overwrite the note.
                string selected = Selected?.Key, typed = note.Text; drawing = true; grid.Rows.Clear();
                foreach (AuditObservation r in rows.OrderByDescending(r => r.FirstSeen))
                {
                    string status = statuses[r.Key];
                    bool attention = status.Contains("review") || status.StartsWith("Review");
                    // The filter indexes mean 0 all, 1 review only, 2 Matched only, and 3
                    // everything else (pending). Because && binds tighter than ||, each index
                    // tests only its own clause.
                    if (filter.SelectedIndex == 1 && !attention || filter.SelectedIndex == 2 && status != "Matched" || filter.SelectedIndex == 3 && (attention || status == "Matched")) continue;
                    int row = grid.Rows.Add(r.Plate, r.Lane, AuditRules.India(r.FirstSeen).ToString("HH:mm:ss"), status, string.Join(" / ", r.Bookings.Select(b => b.Id)));
                    grid.Rows[row].Tag = r;
                    grid.Rows[row].Cells[3].Style.ForeColor = status == "Matched" ? Color.FromArgb(12, 132, 86) : attention ? Color.FromArgb(183, 72, 25) : Color.FromArgb(48, 99, 170);
                    // Restores the previous selection if that observation still passes the filter.
                    if (r.Key == selected) grid.CurrentCell = grid.Rows[row].Cells[0];
                }
                drawing = false;
                // If nothing was selected, or the old row was filtered out, Selection reloads the
                // details without being awaited. Otherwise the details are kept and the unsaved
                // note text is put back.
                if (selected == null || Selected?.Key != selected) Selection(); else note.Text = typed;
                if (rows.Count == 0) details.Text = "No camera observations for this date.\nAudit starts with the updated Studio while this parking is signed in.\nCamera offline time is not counted as zero vehicles.";
            }
            catch { drawing = false; verification.Text = "Audit file unavailable. Check local storage; no records were changed."; }
        }

        /// <summary>
        /// Fills the details and note for the current row, then fetches the plate photo from the
        /// monitor, if there is one.
        /// </summary>
        private async System.Threading.Tasks.Task Selection()
        {
            if (drawing || IsDisposed) return;
            // The version is captured before the await. The previous photo is disposed, and the
            // note box is reloaded from the record, which discards any unsaved text.
            int version = ++selectionVersion; var item = Selected; photo.Image?.Dispose(); photo.Image = null; note.Text = item?.Note ?? "";
            if (item == null) { details.Text = "Select a vehicle to see its evidence. Observations require review; they do not prove a gate crossing."; return; }
            // P0 shows confidence as a whole percentage; for example, 0.874 shows as about 87
            // percent.
            details.Text = item.Plate + "  ·  " + item.Lane + "  ·  OCR " + item.Confidence.ToString("P0") + "\n" + item.Reads + " repeated confirmations grouped · last seen "
                + AuditRules.India(item.LastSeen).ToString("HH:mm:ss") + " IST\n" + (item.Bookings.Count == 0 ? "No matched booking in the ±5 minute window."
                : "Booking time: " + string.Join(" / ", item.Bookings.Select(b => AuditRules.India(b.Time).ToString("HH:mm:ss")))) + "\nCamera observation only — verify the plate and actual passage.";
            try
            {
                byte[] bytes = monitor == null ? null : await monitor.Evidence(item);
                // Rechecked after the await, because closing or a newer selection may have
                // happened while the photo loaded.
                if (IsDisposed || version != selectionVersion) return;
                if (bytes == null) return;
                // Image.FromStream needs its stream kept open, so the image is copied into a new
                // Bitmap and then both the stream and the source image can be disposed.
                using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream)) photo.Image = new Bitmap(image);
            }
            catch { if (!IsDisposed && version == selectionVersion) details.Text += "\nPlate photo unavailable while Studio is offline."; }
        }
        /// <summary>
        /// Rereads the day from the store instead of using rows, then sets the trimmed note on the
        /// record with the matching key. Single throws when that key is missing or duplicated, and
        /// the catch reports the failure without saving.
        /// </summary>
        private void SaveNote() { if (Selected == null || monitor == null || !monitor.Authorized) return; try { string day = date.Value.ToString("yyyy-MM-dd"); var all = monitor.Store.Read(day); all.Single(r => r.Key == Selected.Key).Note = note.Text.Trim(); monitor.Store.Save(day, all); Render(); } catch { verification.Text = "Review note could not be saved. Please retry."; } }
        private void Export()
        {
            using (var dialog = new SaveFileDialog { Filter = "CSV report (*.csv)|*.csv", FileName = "ValreDex-camera-audit-" + date.Value.ToString("yyyy-MM-dd") + ".csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Statuses in the report are computed against the cached context at the
                    // current time.
                    CameraAuditStore.Write(dialog.FileName, AuditRules.Csv(rows, GlobalData.ParkingName, AuditRules.Now, context));
                    if (monitor != null)
                    {
                        // The day's coverage file in the store folder is copied next to the report
                        // under a "-coverage" suffix with a header line added. If the file is
                        // absent, a placeholder row is written instead.
                        string source = Path.Combine(monitor.Store.Folder, date.Value.ToString("yyyy-MM-dd") + "-coverage.csv");
                        CameraAuditStore.Write(Path.Combine(Path.GetDirectoryName(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName) + "-coverage.csv"),
                            "Camera heartbeat time IST,Lane,Coverage state\r\n" + (File.Exists(source) ? File.ReadAllText(source) : "\"No camera coverage recorded for this date\"\r\n"));
                    }
                    verification.Text = "Daily report + coverage log saved. Gaps between heartbeats indicate unmonitored time.";
                }
                catch { verification.Text = "Report could not be saved. Choose another location."; }
            }
        }
    }
}
