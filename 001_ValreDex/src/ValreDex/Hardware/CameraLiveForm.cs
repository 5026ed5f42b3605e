/*
 * A window that shows live camera previews in a two-by-two grid, fed by a CameraLiveBridge. Shown
 * runs Open, which sends an init request, then draws the first page and starts a LAN scan through
 * Catalog. ShowPage rebuilds the tiles for the current page and calls Watch, which tells the
 * bridge which camera keys to stream under a new generation number. A 100 ms timer runs
 * RenderFrames, which pulls frames from the bridge and shows only those matching the current
 * generation and a tile on screen. A shared busy flag makes Catalog, Watch and Configure return
 * early while a request is running, and ControlsState derives button enablement from busy, bridge,
 * page and the device count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DrabeVio.Utils;

namespace ValreDex.Hardware
{
    internal sealed class CameraLiveForm : Form
    {
        private readonly Label summary = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(90, 105, 125), Text = "Loading saved cameras…" };
        private readonly TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(4) };
        private readonly Button scan = new Button { Text = "Scan LAN", Width = 110 };
        private readonly Button add = new Button { Text = "Add camera", Width = 120 };
        private readonly Button retry = new Button { Text = "Reconnect previews", Width = 165 };
        private readonly Button previous = new Button { Text = "Previous", Width = 100 };
        private readonly Button next = new Button { Text = "Next", Width = 90 };
        private readonly Label pages = new Label { AutoSize = true, Padding = new Padding(12, 9, 12, 0) };
        private readonly Timer render = new Timer { Interval = 100 };
        /// <summary>
        /// Holds only the tiles of the current page, keyed by each device's "key"; ShowPage refills
        /// it and RenderFrames uses it to route frames.
        /// </summary>
        private readonly Dictionary<string, Tile> tiles = new Dictionary<string, Tile>();
        /// <summary>
        /// The signed-in vendor and staff are captured once here, so RenderFrames can close the
        /// window if the account changes later.
        /// </summary>
        private readonly int vendor = GlobalData.VendorId;
        private readonly int staff = GlobalData.StaffId;
        private CameraLiveBridge bridge;
        private JArray devices = new JArray();
        /// <summary>
        /// Zero-based page index; four devices per page.
        /// </summary>
        private int page;
        /// <summary>
        /// Bumped by every Watch call; frames tagged with an older generation are ignored.
        /// </summary>
        private int generation;
        private bool busy;

        private sealed class Tile : Panel
        {
            internal readonly PictureBox picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(22, 31, 46) };
            internal readonly Label state = new Label { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(9), ForeColor = Color.FromArgb(91, 106, 127) };
            /// <summary>
            /// The captured_at seconds of the frame on screen; 0 means no frame is shown, which
            /// makes the freshness sweep skip this tile.
            /// </summary>
            internal double captured;

            /// <summary>
            /// The setup action is wired only to the connect button, which appears just for devices
            /// not marked saved.
            /// </summary>
            internal Tile(JObject device, Action setup)
            {
                Dock = DockStyle.Fill;
                Margin = new Padding(7);
                BackColor = Color.White;
                Padding = new Padding(1);
                BorderStyle = BorderStyle.FixedSingle;
                var title = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(9, 5, 9, 5) };
                title.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    ForeColor = Color.FromArgb(91, 106, 127),
                    Font = new Font("Segoe UI", 9F),
                    Text = (string)device["host"] + " · " + ((string)device["lane"] ?? "Camera"),
                    TextAlign = ContentAlignment.MiddleLeft
                });
                // The name label docks at the top of the title panel, and the host and lane line
                // fills what is left; the lane falls back to "Camera".
                title.Controls.Add(new Label
                {
                    Dock = DockStyle.Top,
                    Height = 27,
                    Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                    Text = (string)device["name"],
                    AutoEllipsis = true
                });
                // The Fill picture is added first, so the bottom state label and the top title are
                // docked around it and the picture takes the remaining space.
                Controls.Add(picture);
                Controls.Add(state);
                Controls.Add(title);
                state.Text = (string)device["status"];
                // A missing or null "saved" value counts as not saved.
                if (!((bool?)device["saved"] ?? false))
                {
                    var connect = new Button { Text = "Connect camera", Dock = DockStyle.Bottom, Height = 34 };
                    connect.Click += (sender, e) => setup();
                    Controls.Add(connect);
                }
            }

            /// <summary>
            /// The image is detached from the PictureBox before it is disposed, so the box never
            /// paints a disposed bitmap; resetting captured stops the freshness sweep from clearing
            /// this tile again.
            /// </summary>
            internal void Clear(string text)
            {
                var old = picture.Image;
                picture.Image = null;
                old?.Dispose();
                captured = 0;
                state.Text = text;
                state.ForeColor = Color.FromArgb(160, 91, 28);
            }

            protected override void Dispose(bool disposing)
            {
                // The frame bitmap belongs to the tile, so it goes with the tile when ShowPage
                // disposes it.
                if (disposing) picture.Image?.Dispose();
                base.Dispose(disposing);
            }
        }

        internal CameraLiveForm()
        {
            Text = "ValreDex · Camera Live";
            Name = "CameraLive";
            Size = new Size(1150, 800);
            MinimumSize = new Size(820, 600);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(243, 247, 252);
            Font = new Font("Segoe UI", 10F);
            Tag = "modern-ui";
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            Controls.Add(layout);
            layout.Controls.Add(new Label
            {
                Text = "Camera Live",
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(27, 45, 70)
            }, 0, 0);
            layout.Controls.Add(summary, 0, 1);
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            toolbar.Controls.AddRange(new Control[] { scan, add, retry });
            layout.Controls.Add(toolbar, 0, 2);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.Controls.Add(grid, 0, 3);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            footer.Controls.AddRange(new Control[] { previous, pages, next });
            layout.Controls.Add(footer, 0, 4);
            foreach (var button in new[] { scan, add, retry, previous, next })
            {
                button.Height = 34;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.FromArgb(205, 220, 239);
                button.BackColor = Color.White;
                button.ForeColor = Color.FromArgb(38, 92, 165);
            }
            scan.Click += async (sender, e) => await Catalog(true);
            add.Click += async (sender, e) => await Configure("");
            retry.Click += async (sender, e) => await Watch(true);
            // Paging is refused while a request runs; ShowPage redraws the grid and starts a new
            // watch for the new page.
            previous.Click += async (sender, e) => { if (!busy) { page--; await ShowPage(); } };
            next.Click += async (sender, e) => { if (!busy) { page++; await ShowPage(); } };
            render.Tick += (sender, e) => RenderFrames();
            // The timer stops before the bridge is disposed, because its Tick handler reads the
            // bridge.
            FormClosed += (sender, e) =>
            {
                render.Stop();
                render.Dispose();
                bridge?.Dispose();
            };
            // Open runs once the form is visible, so its status messages show in the summary
            // label.
            Shown += async (sender, e) => await Open();
            // The bridge is still null at this point, so Scan, Add and Reconnect start disabled.
            ControlsState();
        }

        private void ControlsState()
        {
            scan.Enabled = add.Enabled = retry.Enabled = !busy && bridge != null;
            previous.Enabled = !busy && page > 0;
            // Next stays enabled while a later page holds a device: with 5 devices, page 0 gives 4
            // < 5 (enabled) and page 1 gives 8 < 5 (disabled).
            next.Enabled = !busy && (page + 1) * 4 < devices.Count;
        }

        private async Task Open()
        {
            // Preview mode shows two fixed demo cameras without creating a bridge, so the buttons
            // stay off, Watch returns at once and RenderFrames does nothing.
            if (GlobalData.PreviewOnly)
            {
                summary.Text = "Design preview · Cameras connect on the parking LAN";
                devices = new JArray(
                    new JObject { { "key", "demo-in" }, { "name", "IN camera" }, { "host", "192.168.1.103" }, { "lane", "IN" }, { "saved", true }, { "status", "Preview · No live connection" } },
                    new JObject { { "key", "demo-out" }, { "name", "OUT camera" }, { "host", "192.168.1.242" }, { "lane", "OUT" }, { "saved", true }, { "status", "Preview · No live connection" } });
                await ShowPage();
                return;
            }
            if (vendor <= 0 || staff <= 0)
            {
                summary.Text = "Sign in to your parking staff account first.";
                return;
            }
            busy = true;
            ControlsState();
            try
            {
                bridge = new CameraLiveBridge();
                // The set ignores case, so the same folder written in a different case is kept
                // only once.
                var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                candidates.Add(LocalAnprConnection.RuntimeFolder(LocalAnprStartup.BundledFolder));
                foreach (var slot in new[] { "IN", "OUT" })
                {
                    var settings = LocalAnprConnection.ReadSettings(LocalAnprConnection.SettingsPath, slot);
                    var stored = (string)settings?["studio_folder"];
                    // A slot's stored studio_folder is added only when LocalPath accepts it.
                    if (LocalAnprConnection.LocalPath(stored)) candidates.Add(LocalAnprConnection.RuntimeFolder(stored));
                }
                // Each candidate folder is offered with its IN and OUT subfolders, and at most 12
                // roots are sent; two candidate folders give six roots.
                var roots = candidates.SelectMany(folder => new[] { folder, Path.Combine(folder, "IN"), Path.Combine(folder, "OUT") })
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(12);
                // Watch data is kept in a separate folder for each vendor under local application
                // data.
                var watchRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "CameraLive", vendor.ToString());
                var initialized = await bridge.Request(new JObject
                {
                    { "action", "init" },
                    { "roots", new JArray(roots) },
                    { "watch_root", watchRoot }
                });
                // If the form closed meanwhile, abandon this branch.
                if (IsDisposed) return;
                devices = (JArray)initialized["cameras"];
                // The frame timer starts only after init succeeds.
                render.Start();
            }
            // A failed init drops the bridge, so the buttons stay off and its error stays shown.
            catch (Exception error) { bridge?.Dispose(); bridge = null; summary.Text = error.Message; }
            finally { if (!IsDisposed) { busy = false; ControlsState(); } }

            // Draw stored cameras before any discovery cycle.
            if (!IsDisposed && bridge != null)
            {
                // busy was cleared in the finally block above, which ShowPage's Watch and Catalog
                // both need, since each returns early while busy is set.
                await ShowPage();
                await Catalog(true);
            }
        }

        /// <summary>
        /// discover is sent as the catalog request's "scan" flag.
        /// </summary>
        private async Task Catalog(bool discover)
        {
            if (busy || bridge == null) return;
            busy = true;
            ControlsState();
            summary.Text = discover ? "Finding cameras on this PC's private LAN… Saved previews keep running." : "Refreshing saved cameras…";
            try
            {
                var listed = await bridge.Request(new JObject { { "action", "catalog" }, { "scan", discover } });
                if (IsDisposed) return;
                devices = (JArray)listed["cameras"];
                // Pulls the page back inside the new list: on page 2 with 5 devices the last page
                // is (5-1)/4 = 1; with 0 devices, (0-1)/4 truncates to 0.
                page = Math.Min(page, Math.Max(0, (devices.Count - 1) / 4));
                summary.Text = devices.Count + " cameras / candidates · " + devices.OfType<JObject>().Count(x => (bool?)x["reachable"] == true) + " responding on LAN · Four previews per page";
                var issues = (JArray)listed["issues"];
                // Only the first reported issue is added to the summary.
                if (issues.Count > 0) summary.Text += " · " + (string)issues[0];
            }
            catch (Exception error) { if (!IsDisposed) summary.Text = error.Message; }
            finally { if (!IsDisposed) { busy = false; ControlsState(); } }
            // Redrawing after busy is released lets ShowPage's Watch run.
            if (!IsDisposed) await ShowPage();
        }

        private async Task ShowPage()
        {
            // Old tiles are disposed, which also releases their bitmaps, because Controls.Clear on
            // its own only removes them from the grid.
            foreach (var control in grid.Controls.Cast<Control>().ToArray()) control.Dispose();
            grid.Controls.Clear();
            tiles.Clear();
            var visible = CameraLiveRules.Page(devices, page);
            var index = 0;
            foreach (var device in visible)
            {
                // Each tile's connect button opens setup with that device's host filled in.
                var tile = new Tile(device, async () => await Configure((string)device["host"]));
                tiles[(string)device["key"]] = tile;
                // Tiles fill the grid left to right and then top to bottom: index 2 goes to column
                // 0, row 1.
                grid.Controls.Add(tile, index % 2, index / 2);
                index++;
            }
            if (index == 0) grid.Controls.Add(new Label { Text = "No saved camera found. Scan LAN or add a camera IP.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter }, 0, 0);
            // Two or fewer tiles use one full-height row; three or four split the height into two
            // 50% rows.
            grid.RowStyles[0].Height = index <= 2 ? 100 : 50;
            grid.RowStyles[1].Height = index <= 2 ? 0 : 50;
            // Page count rounds up: 5 devices give (5+3)/4 = 2, and an empty list still shows "1 /
            // 1".
            pages.Text = "Page " + (page + 1) + " / " + Math.Max(1, (devices.Count + 3) / 4);
            ControlsState();
            await Watch(false);
        }

        private async Task Watch(bool reconnect)
        {
            if (busy || bridge == null) return;
            busy = true;
            ControlsState();
            generation++;
            // Every tile is cleared before the request, so no frame from an earlier watch stays
            // visible.
            foreach (var tile in tiles.Values) tile.Clear("Connecting preview…");
            try
            {
                // A reconnect first sends an empty key list, so the bridge is told to stop all
                // watches before the current page is requested again.
                if (reconnect) await bridge.Request(new JObject { { "action", "watch" }, { "keys", new JArray() }, { "generation", generation } });
                // Only saved cameras with a non-empty host are streamed.
                var keys = CameraLiveRules.Page(devices, page).Where(x => (bool?)x["saved"] == true && !string.IsNullOrEmpty((string)x["host"])).Select(x => (string)x["key"]);
                await bridge.Request(new JObject { { "action", "watch" }, { "keys", new JArray(keys) }, { "generation", generation } });
                foreach (var device in CameraLiveRules.Page(devices, page))
                    if (!((bool?)device["saved"] ?? false)) tiles[(string)device["key"]].Clear("Add this camera's login to verify its preview");
            }
            catch (Exception error) { if (!IsDisposed) summary.Text = error.Message; }
            finally { if (!IsDisposed) { busy = false; ControlsState(); } }
        }

        private void RenderFrames()
        {
            if (bridge == null) return;
            // Nothing from a previous account may remain on screen.
            if (GlobalData.VendorId != vendor || GlobalData.StaffId != staff) { Close(); return; }
            // Current time in Unix seconds, the same scale as captured_at, which Decode and Fresh
            // compare against.
            var now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            foreach (var item in bridge.TakeFrames())
            {
                // Frames for cameras off this page, or tagged with an older generation, are
                // dropped.
                if (!tiles.TryGetValue(item.Key, out var tile) || (int?)item.Value["generation"] != generation) continue;
                try
                {
                    var bitmap = CameraLiveRules.Decode(item.Value, generation, now);
                    // When Decode returns null, the bridge's status is shown, or a waiting message
                    // when there is none.
                    if (bitmap == null) { tile.Clear((string)item.Value["status"] ?? "Waiting for a fresh frame"); continue; }
                    // The new bitmap goes in before the old one is disposed, so the box never
                    // holds a disposed image.
                    var old = tile.picture.Image;
                    tile.picture.Image = bitmap;
                    old?.Dispose();
                    tile.captured = (double)item.Value["captured_at"];
                    tile.state.Text = "● LIVE · " + DateTime.Now.ToString("HH:mm:ss");
                    tile.state.ForeColor = Color.FromArgb(22, 133, 94);
                }
                catch { tile.Clear("Preview unavailable. Reconnect this camera."); }
            }
            // Only tiles that have shown a frame are checked; a stale one is cleared, which also
            // stops further checks on it until a new frame arrives.
            foreach (var tile in tiles.Values)
                if (tile.captured > 0 && !CameraLiveRules.Fresh(tile.captured, now)) tile.Clear("Offline · waiting for a fresh frame");
            // A bridge error replaces the summary text.
            if (bridge.Error != null) summary.Text = bridge.Error;
        }

        /// <summary>
        /// An empty host opens setup for a new camera; a tile's connect button passes that device's
        /// host.
        /// </summary>
        private async Task Configure(string host)
        {
            if (busy || bridge == null) return;
            string selected;
            using (var setup = new CameraLiveSetup(bridge, host))
            {
                // Cancelling the dialog changes nothing; the using block disposes the dialog
                // either way.
                if (setup.ShowDialog(this) != DialogResult.OK) return;
                selected = setup.SavedKey;
            }
            // The rescan redraws the current page, then the saved camera's page is found: position
            // 5 gives page 1.
            await Catalog(true);
            var position = devices.OfType<JObject>().ToList().FindIndex(x => (string)x["key"] == selected);
            // A second redraw happens only when the saved camera is on a different page from the
            // one already drawn.
            if (!IsDisposed && position >= 0 && page != position / 4) { page = position / 4; await ShowPage(); }
        }
    }
}
