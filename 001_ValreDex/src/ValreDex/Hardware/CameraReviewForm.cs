/*
 * Shows one day's unresolved camera plate readings in a paged grid and lets an operator correct a
 * reading's plate and match it to a booking. Every server call goes through api.Request on a
 * worker thread. LoadQueue fills the grid, storing each row's JObject as its Tag. SelectRow
 * rebuilds the editor and fetches the photo for the current row, and Save posts the correction and
 * then reloads. The busy, drawing and editing flags are shared by these methods and the event
 * handlers, and the generation and selection counters let late responses be dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ValreDex.Hardware
{
    internal sealed class CameraReviewForm : Form
    {
        /// <summary>
        /// The combo box shows each suggestion through ToString, so plate KA01AB1234 with id 57
        /// reads "KA01AB1234 · Booking #57".
        /// </summary>
        private sealed class Candidate { internal string Plate; internal string Id; public override string ToString() => Plate + " · Booking #" + Id; }
        private readonly CameraReviewClient api = new CameraReviewClient();
        private readonly DateTimePicker day = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd MMM yyyy", Width = 160 };
        private readonly DataGridView grid = new DataGridView();
        /// <summary>
        /// Label here calls the static helper below rather than the control's constructor, so both
        /// labels get its font and colour.
        /// </summary>
        private readonly Label status = Label("Loading review queue…", 10F), detail = Label("Select a reading to inspect evidence.", 10F);
        private readonly PictureBox photo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(235, 241, 248) };
        private readonly TextBox plate = new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 12, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16F, FontStyle.Bold) };
        private readonly TextBox reason = new TextBox { MaxLength = 240, Dock = DockStyle.Fill };
        private readonly ComboBox candidates = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox confirm = new CheckBox { Text = "I checked the plate photo and booking details", AutoSize = true };
        private readonly Button save = Button("Save correction & match", 215), refresh = Button("Refresh", 95), previous = Button("Previous", 95), next = Button("Next", 85);
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// busy is set while a load or save is in flight. drawing is set while code fills controls,
        /// so their change handlers ignore those updates. editing records that the user changed the
        /// plate, reason, checkbox or booking choice, which holds back the timer reload and the
        /// reload after a save.
        /// </summary>
        private bool busy, drawing, editing;
        /// <summary>
        /// generation and selection are bumped by each load and each row selection, and an await
        /// that finds its counter moved discards its result. page starts at 1 and is sent to the
        /// server as is.
        /// </summary>
        private int generation, selection, page = 1;
        internal CameraReviewForm(CameraAuditMonitor monitor)
        {
            Text = "ValreDex · Camera review"; Size = new Size(1180, 820); MinimumSize = new Size(980, 720); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F); BackColor = Color.FromArgb(245, 248, 253);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 5, ColumnCount = 1 };
            foreach (var height in new[] { 48, 40, 48 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 240F));
            Controls.Add(root);
            root.Controls.Add(Label("Camera review", 22F), 0, 0);
            root.Controls.Add(Label("Only unresolved readings · Correct the camera plate and match the booking", 11F), 0, 1);
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false }; toolbar.Controls.AddRange(new Control[] { day, refresh, previous, next }); status.Dock = DockStyle.None; status.Width = 500; status.Height = 38; toolbar.Controls.Add(status); root.Controls.Add(toolbar, 0, 2);
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false; grid.MultiSelect = false; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersHeight = 42; grid.RowTemplate.Height = 55; grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(230, 239, 250), ForeColor = Color.FromArgb(35, 54, 78), Font = new Font("Segoe UI", 10F, FontStyle.Bold) }; grid.DefaultCellStyle = new DataGridViewCellStyle { Font = Font, BackColor = Color.White, ForeColor = Color.FromArgb(35, 54, 78), SelectionBackColor = Color.FromArgb(220, 235, 254), SelectionForeColor = Color.FromArgb(35, 54, 78), Padding = new Padding(6), WrapMode = DataGridViewTriState.True };
            foreach (var header in new[] { "Camera plate", "Lane", "Time · IST", "Needs review", "Possible booking" }) grid.Columns.Add(header, header);
            root.Controls.Add(grid, 0, 3);
            var details = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(0, 16, 0, 0) }; details.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280F)); details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); root.Controls.Add(details, 0, 4);
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 }; left.RowStyles.Add(new RowStyle(SizeType.Percent, 65F)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 35F)); left.Controls.Add(photo, 0, 0); left.Controls.Add(detail, 0, 1); details.Controls.Add(left, 0, 0);
            var form = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 0, 0), ColumnCount = 2, RowCount = 5 }; form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125F)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); foreach (var height in new[] { 40, 46, 40, 40, 44 }) form.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            form.Controls.Add(Label("Possible booking", 10F), 0, 0); form.Controls.Add(candidates, 1, 0); form.Controls.Add(Label("Correct plate", 10F), 0, 1); form.Controls.Add(plate, 1, 1); form.Controls.Add(Label("Reason", 10F), 0, 2); form.Controls.Add(reason, 1, 2); form.Controls.Add(confirm, 1, 3); form.Controls.Add(save, 1, 4); details.Controls.Add(form, 1, 0);
            // Text set under drawing, as SelectRow does, is not counted as an edit.
            plate.TextChanged += (s, e) => { if (!drawing) editing = true; };
            reason.TextChanged += (s, e) => { if (!drawing) editing = true; };
            confirm.CheckedChanged += (s, e) => { if (!drawing) editing = true; };
            // The placeholder at index 0 is a string, so choosing it changes nothing. Picking a
            // booking copies its plate and a default reason and clears the confirmation, so the
            // operator must tick it again. These changes also set editing through the handlers
            // above.
            candidates.SelectedIndexChanged += (s, e) => { if (!drawing && candidates.SelectedItem is Candidate candidate) { plate.Text = candidate.Plate; reason.Text = "Corrected OCR after checking camera evidence"; confirm.Checked = false; } };
            // Changing the day resets to page 1 before loading. Selection changes raised while the
            // grid is being filled are ignored, and LoadQueue calls SelectRow itself afterwards.
            grid.SelectionChanged += async (s, e) => { if (!drawing) await SelectRow(); }; refresh.Click += async (s, e) => await LoadQueue(); day.ValueChanged += async (s, e) => { page = 1; await LoadQueue(); };
            // Previous never goes below page 1, and Next is enabled only when the last load found
            // entries beyond this page.
            previous.Click += async (s, e) => { page = Math.Max(1, page - 1); await LoadQueue(); }; next.Click += async (s, e) => { page++; await LoadQueue(); }; save.Click += async (s, e) => await Save();
            // The tick is skipped while the user has unsaved edits or while a load or save is
            // running.
            timer.Tick += async (s, e) => { if (!editing && !busy) await LoadQueue(); };
            // The timer starts only after the first load ends. On close both counters are bumped,
            // so any pending load or photo request drops its result.
            Shown += async (s, e) => { await LoadQueue(); if (!IsDisposed) timer.Start(); }; FormClosed += (s, e) => { generation++; selection++; timer.Dispose(); photo.Image?.Dispose(); }; save.Enabled = false;
        }
        /// <summary>
        /// Sizes above 15 points are bold, so of the sizes used here only the 22-point title is.
        /// </summary>
        private static Label Label(string text, float size) => new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(35, 54, 78), Font = new Font("Segoe UI", size, size > 15F ? FontStyle.Bold : FontStyle.Regular) };
        /// <summary>
        /// UseMnemonic is off, so the ampersand in "Save correction &amp; match" is drawn as text
        /// instead of marking an access key.
        /// </summary>
        private static Button Button(string text, int width) => new Button { Text = text, UseMnemonic = false, Width = width, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(224, 238, 255), ForeColor = Color.FromArgb(26, 80, 151), Font = new Font("Segoe UI", 10F, FontStyle.Bold), FlatAppearance = { BorderSize = 0 } };
        /// <summary>
        /// This is the current row's Tag. It is null when the grid has no current row, which keeps
        /// saving off.
        /// </summary>
        private JObject Selected => grid.CurrentRow?.Tag as JObject;
        private async Task LoadQueue()
        {
            // A second call while one load is running returns at once without loading. The version
            // taken here lets a slower, older response see that a newer load or the closing form
            // has moved generation on, and drop its result. The day and paging stay locked
            // until it ends, so no page or day can change without its load.
            if (busy || IsDisposed) return; busy = true; var version = ++generation; save.Enabled = false; refresh.Enabled = day.Enabled = previous.Enabled = next.Enabled = false;
            try
            {
                var date = day.Value.ToString("yyyy-MM-dd");
                var report = await Task.Run(() => api.Request(new JObject { ["action"] = "queue", ["date"] = date, ["page"] = page }));
                // Rows are cleared and refilled under drawing so that SelectionChanged does not
                // start a SelectRow for each row added.
                if (IsDisposed || version != generation) return; drawing = true; grid.Rows.Clear();
                // Only rows whose status is review, ambiguous or clock are shown, and any other
                // row is skipped. A missing rows array gives an empty grid.
                foreach (var row in (report["rows"] as JArray ?? new JArray()).OfType<JObject>().Where(r => new[] { "review", "ambiguous", "clock" }.Contains((string)r["status"])))
                {
                    var suggestions = (row["suggestions"] as JArray ?? new JArray()).Select(x => (string)x["plate"]).ToArray();
                    // Suggestion plates are joined with " / " in the last column. first_seen goes
                    // through AuditRules.India and is shown as HH:mm:ss.
                    int index = grid.Rows.Add((string)row["match_plate"], (string)row["lane"], AuditRules.India((double)row["first_seen"]).ToString("HH:mm:ss"), (string)row["status"], string.Join(" / ", suggestions));
                    grid.Rows[index].Tag = row;
                }
                // A missing total counts as 0. When the report is not marked complete, the status
                // shows a warning instead of the count.
                int total = (int?)report["total"] ?? 0; status.Text = total + " review entries · Page " + page + " · Server verified"; if (!((bool?)report["complete"] ?? false)) status.Text = "Verification incomplete. Refresh before correcting.";
                // Pages hold 100 entries here. With total 250, page 2 gives 200 < 250 so Next is
                // on, and page 3 gives 300 so it is off. SelectRow runs while busy is still set,
                // so it leaves Save off and the finally block decides.
                previous.Enabled = page > 1; next.Enabled = page * 100 < total; drawing = false; editing = false; await SelectRow();
            }
            catch (Exception error)
            {
                if (!IsDisposed)
                {
                    // The grid is cleared under drawing so no selection handler fires. Previous
                    // and Next stay disabled until a load succeeds.
                    drawing = true;
                    grid.Rows.Clear();
                    status.Text = error.Message;
                    detail.Text = "Queue unavailable. Refresh to load verified entries.";
                }
            }
            finally { drawing = false; busy = false; if (!IsDisposed) { refresh.Enabled = day.Enabled = true; save.Enabled = Selected != null && api.Current; } }
        }
        /// <summary>
        /// Resets the editor for the current row before its first await, then fetches the photo. A
        /// newer selection bumps selection, so this call's photo or error is dropped.
        /// </summary>
        private async Task SelectRow()
        {
            // All resets happen under drawing so the change handlers do not flag editing, and the
            // old photo is disposed before it is replaced.
            if (IsDisposed) return; var version = ++selection; var row = Selected; drawing = true; photo.Image?.Dispose(); photo.Image = null; confirm.Checked = false; reason.Clear(); candidates.Items.Clear(); plate.Text = (string)row?["match_plate"] ?? ""; editing = false; save.Enabled = row != null && !busy && api.Current;
            if (row == null) { detail.Text = "Matched entries are removed from this review queue."; drawing = false; return; }
            // confidence is shown as a whole percent, so 0.874 displays as 87%.
            detail.Text = "Original: " + (string)row["plate"] + " · " + (string)row["lane"] + "\nOCR " + ((double)row["confidence"]).ToString("P0") + " · Booking data stays unchanged";
            // The placeholder stays selected, so the plate box keeps the camera's match_plate
            // until the operator picks a booking.
            candidates.Items.Add("Choose after checking the photo");
            foreach (var suggestion in (row["suggestions"] as JArray ?? new JArray()).OfType<JObject>()) candidates.Items.Add(new Candidate { Plate = (string)suggestion["plate"], Id = (string)suggestion["id"] });
            candidates.SelectedIndex = 0; drawing = false;
            try
            {
                // Only has_evidence equal to 1 leads to a photo request, and a missing value
                // counts as 0.
                if (((int?)row["has_evidence"] ?? 0) != 1) return;
                var result = await Task.Run(() => api.Request(new JObject { ["action"] = "photo", ["journal"] = row["journal"], ["event_id"] = row["event_id"] }));
                if (IsDisposed || version != selection) return; var encoded = (string)result["jpeg"];
                // The decoded JPEG is copied into a new Bitmap so the stream and the first image
                // can be disposed while the copy stays on screen.
                if (encoded != null) { using (var source = new MemoryStream(Convert.FromBase64String(encoded))) using (var loaded = Image.FromStream(source)) photo.Image = new Bitmap(loaded); }
            }
            catch { if (!IsDisposed && version == selection) detail.Text += "\nPhoto unavailable; refresh before correcting."; }
        }
        /// <summary>
        /// Sends the correction for the current row and then, if the user has not edited since,
        /// reloads the queue so matched entries drop out.
        /// </summary>
        private async Task Save()
        {
            var row = Selected; if (busy || row == null || !api.Current) return;
            // The trimmed plate must have at least 7 characters and the reason at least 5. A
            // 6-character plate, for example, is refused with this status message and nothing is
            // sent.
            if (!confirm.Checked || reason.Text.Trim().Length < 5 || plate.Text.Trim().Length < 7) { status.Text = "Check evidence, enter a reason and tick confirmation."; return; }
            // The grid is disabled too, so the selected row cannot change while the request is
            // out.
            busy = true; save.Enabled = false; grid.Enabled = day.Enabled = refresh.Enabled = false; string message;
            // review_version, defaulting to 0, is sent as a string along with the trimmed plate
            // and reason.
            var command = new JObject { ["action"] = "save", ["journal"] = row["journal"], ["event_id"] = row["event_id"], ["version"] = Convert.ToString((int?)row["review_version"] ?? 0), ["corrected_plate"] = plate.Text.Trim(), ["reason"] = reason.Text.Trim(), ["confirmed"] = "yes" };
            // Only a successful save clears editing. After a failure editing keeps its value, so
            // typed input is not wiped by a reload.
            try { var saved = await Task.Run(() => api.Request(command)); message = (string)saved["saved"]?["status"] == "matched" ? "Saved. Booking matched and removed from review." : "Correction saved. Entry still needs review."; editing = false; }
            catch (Exception error) { message = error.Message; } finally { busy = false; if (!IsDisposed) { grid.Enabled = day.Enabled = refresh.Enabled = true; save.Enabled = api.Current; } }
            // The status is written after the reload, so the save result replaces the page summary
            // that LoadQueue just set.
            if (!IsDisposed) { if (!editing) await LoadQueue(); status.Text = message; }
        }
    }
}
