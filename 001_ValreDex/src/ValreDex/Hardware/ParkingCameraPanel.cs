/*
 * Shows one lane's camera in a Windows Forms panel and produces plate reads and snapshots for that
 * lane. It runs in one of two modes. Direct mode logs into the camera SDK, subscribes to plate
 * events and plays live video into the panel's window handle. Local mode polls frames from the
 * saved local ANPR connection on a 40 ms timer and draws them in a PictureBox. Start chooses the
 * mode whenever the panel becomes visible, and Stop tears both modes down. Both paths share the
 * generation counter, so the result of an older connect or poll discards itself. CaptureAsync and
 * Capture save a JPEG to the capture folder and return its path, or null.
 */
namespace ValreDex.Hardware
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using IPCamera_DevSdkByCS;
    using Newtonsoft.Json.Linq;
    using DrabeVio.Utils;

    /// <summary>One lane's camera preview and RFID/plate detection.</summary>
    internal sealed class ParkingCameraPanel : UserControl
    {
        // Poll the prewarmed Studio camera; no separate ANPR session is opened.
        private bool localMode;
        /// <summary>
        /// Set while a poll request is in flight. A timer tick that arrives meanwhile returns early
        /// instead of starting a second request.
        /// </summary>
        private bool localPolling;
        /// <summary>
        /// True only after a poll has displayed or confirmed a frame. ClearLocal and WaitLocal
        /// reset it.
        /// </summary>
        private bool localFrameAvailable;
        /// <summary>
        /// DateTime.MinValue when no local frame is shown.
        /// </summary>
        private DateTime displayedCaptureUtc;
        private string localSourceLane;
        /// <summary>
        /// Records the connection that produced the shown frame. It is compared with freshly loaded
        /// settings to detect a changed session.
        /// </summary>
        private JObject displayedConnection;

        // Returns the ANPR side of a local pair.
        internal string ProposalLane => localFrameAvailable && LocalAnprPreview.Fresh(displayedCaptureUtc, DateTime.UtcNow) ? localSourceLane : null;

        /// <summary>
        /// The constructor argument upper-cased with the invariant culture, e.g. "in" becomes "IN".
        /// It is matched against settings and frame lanes.
        /// </summary>
        internal string Lane => this.direction.ToUpperInvariant();

        /// <summary>
        /// Raised on the UI thread, and only for plates from the direct-mode SDK subscription.
        /// </summary>
        internal event Action<string> PlateRead;

        /// <summary>
        /// Replaces only the second status line and keeps the current camera status.
        /// </summary>
        internal string DetectionStatus { set { this.detectionText = value; this.ShowStatus(this.cameraStatus); } }

        /// <summary>
        /// The status label always shows the camera status above the detection text. The title
        /// gains " · Live" in local mode only while a fresh local frame is shown, and in direct
        /// mode whenever a live handle exists.
        /// </summary>
        private void ShowStatus(string value)
        {
            this.cameraStatus = value;
            this.status.Text = value + "\n" + this.detectionText;
            this.title.Text = this.Lane + " camera" +
                ((this.localMode
                    ? this.localFrameAvailable && LocalAnprPreview.Fresh(this.displayedCaptureUtc, DateTime.UtcNow)
                    : CameraConnection.HasPreview(this.liveHandle))
                    ? " · Live" : "");
        }

        private readonly Panel live = new Panel {
            Name = "CameraLiveView", Dock = DockStyle.Fill, Tag = "camera-live",
            BackColor = Color.FromArgb(30, 40, 50)
        };
        private readonly Label status = new Label {
            Dock = DockStyle.Bottom, Height = 54, Text = "Camera offline", Padding = new Padding(6)
        };
        private readonly PictureBox last = new PictureBox {
            Dock = DockStyle.Bottom, Height = 80, Visible = false,
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.WhiteSmoke
        };
        private readonly PictureBox localView = new PictureBox {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.StretchImage, Visible = false
        };
        private readonly Label localEmpty = new Label {
            Dock = DockStyle.Fill, Tag = "modern-ui", TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.WhiteSmoke, Font = new Font("Segoe UI", 11F),
            Padding = new Padding(12), Visible = false
        };
        private readonly Label title = new Label {
            Dock = DockStyle.Top, Height = 27, Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };
        /// <summary>
        /// Overlapping ticks are dropped by the localPolling guard, so the real poll rate also
        /// depends on how long each request takes.
        /// </summary>
        private readonly System.Windows.Forms.Timer localTimer = new System.Windows.Forms.Timer { Interval = 40 };
        /// <summary>
        /// -1 means no login or no preview, the same value CameraConnection.Release writes back.
        /// </summary>
        private int userId = -1, liveHandle = -1;
        private string cameraStatus = "Camera offline", detectionText = "RFID first · ANPR fallback";
        private readonly string direction;
        /// <summary>
        /// Bumped by Stop and on entering local mode. Async work captures it as run and drops its
        /// result if the value changed meanwhile.
        /// </summary>
        private int generation;
        /// <summary>
        /// Stops a second Start from opening another login while one is still pending.
        /// </summary>
        private bool connecting;

        internal ParkingCameraPanel(string lane)
        {
            this.direction = lane;
            // The local view and its placeholder sit inside the live panel, so they cover the same
            // area where direct mode renders video.
            this.live.Controls.Add(this.localView);
            this.live.Controls.Add(this.localEmpty);
            // Exceptions from a poll's request are caught inside PollLocal.
            this.localTimer.Tick += async delegate { await this.PollLocal(); };
            this.Controls.Add(this.live);
            this.Controls.Add(this.last);
            this.Controls.Add(this.status);
            this.title.Text = this.Lane + " camera";
            this.Controls.Add(this.title);
            var reconnect = new Button {
                Dock = DockStyle.Bottom, Height = 30, Text = "Reconnect camera"
            };
            this.Controls.Add(reconnect);
            // Stop runs first; otherwise Start would return early because a live handle already
            // exists.
            reconnect.Click += async delegate { this.Stop(); await this.Start(); };
            // Hiding the panel releases the camera, and showing it connects again.
            this.VisibleChanged += async delegate { if (this.Visible) await this.Start(); else this.Stop(); };
        }

        private async Task Start()
        {
            if (this.IsDisposed || !this.Visible || GlobalData.PreviewOnly) return;
            // A lane assigned to another PC is never opened here; only the message is shown.
            if (!LaneWorkstation.Allows(this.Lane))
            {
                this.ClearLocal("This camera runs on the " + this.Lane + " PC. " + LaneWorkstation.Status);
                return;
            }
            // An IN/OUT pair is ANPR service. Keep settings and snapshots local so
            // a gate PC cannot stop the other gate's main RFID/event camera.
            if (LocalAnprPreview.Selected(LocalAnprConnection.SettingsPath))
            {
                if (!this.localMode)
                {
                    // Bumping the generation makes any pending direct login discard itself. Any
                    // open direct session is then released before local polling begins.
                    this.generation++;
                    CameraConnection.Release(ref this.userId, ref this.liveHandle,
                        CameraSubscriptions.Remove);
                    this.localMode = true;
                    this.ClearLocal("Connecting to local ANPR camera...");
                }
                this.localTimer.Start();
                // The immediate poll shows a frame without waiting for the first timer tick.
                await this.PollLocal();
                return;
            }
            if (this.connecting || CameraConnection.HasPreview(this.liveHandle)) return;
            var ip = Settings1.Default.camera_ipaddress;
            var portText = Settings1.Default.camera_port;
            // Any value from 0 to 65535 parses here. Port 0 is then rejected by Open with its own
            // message.
            if (!ushort.TryParse(portText, out ushort port) || string.IsNullOrWhiteSpace(ip))
            {
                this.ShowStatus("Configure the camera in Camera settings."); return;
            }
            this.connecting = true;
            int run = ++this.generation;
            // The window handle and credentials are read on the UI thread before the work moves to
            // the background.
            IntPtr playWindow = this.live.Handle;
            string username = Settings1.Default.camera_username;
            string password = Settings1.Default.camera_password;
            this.ShowStatus("Connecting camera…");
            int openedUser = -1;
            try
            {
                // Login runs off the UI thread. Open serializes it with other panels' logins.
                var login = await Task.Run(() => CameraConnection.Open(
                    ip, port, username, password));
                openedUser = login.UserId;
                // If the panel was stopped, hidden or restarted during login, this session is
                // logged out and never stored. The finally block restarts when needed.
                if (run != this.generation || this.IsDisposed || !this.Visible)
                {
                    if (openedUser >= 0) DevSdkHelper.NET_SDK_Logout(openedUser);
                    return;
                }
                this.userId = openedUser;
                if (!login.Success)
                {
                    this.ShowStatus(login.Message); return;
                }
                // The callback runs on an SDK thread. Only command 20 is handled, and each plate
                // is sent to the UI thread with BeginInvoke.
                bool subscribed = CameraSubscriptions.Register(this.userId,
                    (int id, int command, IntPtr buffer, uint length, IntPtr context) =>
                {
                    if (command != 20) return;
                    foreach (string plate in CameraSubscriptions.Plates(buffer, length))
                    {
                        try
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                // Ignore reads after the panel closes or its capture-time generation changes.
                                if (!this.IsDisposed && this.Visible && run == this.generation)
                                    this.PlateRead?.Invoke(plate);
                            }));
                        }
                        catch (InvalidOperationException) { }
                    }
                });
                var report = new NET_DVR_SUBSCRIBE_REPLY();
                // subscribed stays true only if both registration and the SDK subscription
                // succeed, and the status text reports which case occurred.
                subscribed &= DevSdkHelper.NET_SDK_SmartSubscrib(
                    this.userId, 8, 0, ref report);
                var preview = new NET_SDK_CLIENTINFO {
                    lChannel = 0,
                    streamType = 1,
                    hPlayWnd = playWindow,
                    bNoDecode = 0
                };
                // Video renders straight into the live panel through the handle captured before
                // the await.
                this.liveHandle = DevSdkHelper.NET_SDK_LivePlay(
                    this.userId, ref preview, null, IntPtr.Zero);
                this.ShowStatus(CameraConnection.HasPreview(this.liveHandle)
                    ? (subscribed ? "Live · ANPR ready" : "Live · ANPR unavailable")
                    : CameraConnection.Failure("Camera preview", DevSdkHelper.NET_SDK_GetLastError()));
                // Without a preview, the login and subscription are released so the next Start
                // begins clean. The status already shows the preview failure.
                if (!CameraConnection.HasPreview(this.liveHandle))
                    CameraConnection.Release(ref this.userId, ref this.liveHandle,
                        CameraSubscriptions.Remove);
            }
            catch (Exception error)
            {
                // Only the current run clears the fields; after a restart they may belong to a
                // newer session.
                if (run == this.generation)
                    CameraConnection.Release(ref this.userId, ref this.liveHandle,
                        CameraSubscriptions.Remove);
                if (!this.IsDisposed && run == this.generation)
                    this.ShowStatus(CameraConnection.ExceptionMessage(error));
            }
            finally
            {
                this.connecting = false;
                // A Start that arrived during this run returned early because connecting was set.
                // When the generation moved on and the panel is still visible, this restart
                // replaces it.
                if (run != this.generation && !this.IsDisposed && this.Visible)
                    await this.Start();
            }
        }

        /// <summary>
        /// The old image is detached before it is disposed. The placeholder shows only in local
        /// mode, so direct-mode video is not covered.
        /// </summary>
        private void ClearLocal(string message)
        {
            Image old = this.localView.Image;
            this.localView.Image = null;
            old?.Dispose();
            // Occupancy must not use a stale pixel copy when a local frame is
            // unavailable or belongs to an older ANPR connection.
            this.localFrameAvailable = false;
            this.displayedCaptureUtc = DateTime.MinValue;
            this.displayedConnection = null;
            this.localView.Visible = false;
            this.localEmpty.Text = message;
            this.localEmpty.Visible = this.localMode;
            this.ShowStatus(message);
        }

        /// <summary>
        /// Keeps the last frame only if it came from this connection, that connection still matches
        /// the saved settings, and the frame is still fresh. Otherwise the view is cleared.
        /// </summary>
        private void WaitLocal(string message, JObject connection)
        {
            this.localFrameAvailable = false;
            // One transient WebException is not a camera fault. Keep the last
            // fresh frame instead of clearing the view.
            if (this.localView.Image != null
                && LocalAnprPreview.Same(connection, this.displayedConnection)
                && LocalAnprPreview.Same(connection, LocalAnprConnection.Load(
                    LocalAnprConnection.SettingsPath, this.Lane))
                && LocalAnprPreview.Fresh(this.displayedCaptureUtc, DateTime.UtcNow))
            {
                this.ShowStatus("Reconnecting · last camera frame");
                return;
            }
            this.ClearLocal(message);
        }

        private async Task PollLocal()
        {
            // IN/OUT pairs are ANPR service. Use ANPR Studio's prewarmed
            // frames so a gate PC never opens a second camera SDK session.
            if (!this.localMode || this.IsDisposed || !this.Visible) return;
            if (!LaneWorkstation.Allows(this.Lane))
            {
                // Stop leaves local mode and stops the timer before the message is shown.
                this.Stop();
                this.ClearLocal("Camera is assigned to the " + this.Lane + " PC.");
                return;
            }
            if (!LocalAnprPreview.Selected(LocalAnprConnection.SettingsPath))
            {
                // Local preview was deselected, so the panel goes back through Start, which picks
                // direct mode.
                this.Stop();
                await this.Start();
                return;
            }
            // A stale frame is cleared even while a request is still outstanding, so a slow
            // request cannot leave an old image on screen.
            if (this.localView.Image != null && !LocalAnprPreview.Fresh(this.displayedCaptureUtc, DateTime.UtcNow))
                this.ClearLocal("Waiting for a fresh camera frame...");
            if (this.localPolling) return;
            var connection = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, this.Lane);
            if (connection == null)
            {
                this.ClearLocal("Open ANPR Setup and connect to Studio.");
                return;
            }
            // When the settings now point to another connection, the frame from the old one is
            // cleared before requesting.
            if (this.localView.Image != null && !LocalAnprPreview.Same(connection, this.displayedConnection))
                this.ClearLocal("ANPR session changed. Reconnecting...");
            this.localPolling = true;
            int run = this.generation;
            try
            {
                // Shared occupancy shows any pair's current frame.
                string previewLane = AutoParkingController.SharedCamera() ? "ANY" : this.Lane;
                // The previous capture time is sent only when the shown frame came from this
                // connection, which lets the reply be Unchanged. Null asks for a full frame.
                DateTime? previous = this.localView.Image != null
                    && LocalAnprPreview.Same(connection, this.displayedConnection)
                    ? this.displayedCaptureUtc : default(DateTime?);
                using (var frame = await Task.Run(() => LocalAnprPreview.Request(
                    connection, previewLane, false, previous)))
                {
                // Results are dropped if the panel stopped, was hidden or restarted during the
                // request. The using block still disposes the frame.
                if (this.IsDisposed || !this.Visible || !this.localMode || run != this.generation) return;
                if (!LocalAnprPreview.Same(connection, LocalAnprConnection.Load(
                    LocalAnprConnection.SettingsPath, this.Lane)))
                {
                    this.ClearLocal("ANPR connection changed. Reconnecting...");
                    return;
                }
                // For an Unchanged reply the current bitmap stays on screen, and freshness is
                // judged on the reply's capture time.
                if (frame.Unchanged && this.localView.Image != null
                    && LocalAnprPreview.Fresh(frame.CapturedUtc, DateTime.UtcNow))
                {
                    this.localSourceLane = frame.Lane;
                    this.localFrameAvailable = true;
                    this.localEmpty.Visible = false;
                    this.localView.Visible = true;
                    this.ShowStatus(frame.Message);
                    return;
                }
                if (frame.Image == null)
                {
                    this.ClearLocal(frame.Message);
                    return;
                }
                if (!LocalAnprPreview.Fresh(frame.CapturedUtc, DateTime.UtcNow))
                {
                    this.ClearLocal("Waiting for a fresh camera frame...");
                    return;
                }
                // Ownership of the image moves from the frame to the view. Setting frame.Image to
                // null keeps the frame's disposal from destroying the shown bitmap, and the old
                // bitmap is disposed after the swap.
                Image old = this.localView.Image;
                this.localView.Image = frame.Image;
                frame.Image = null;
                old?.Dispose();
                this.displayedCaptureUtc = frame.CapturedUtc;
                this.displayedConnection = connection;
                this.localSourceLane = frame.Lane;
                this.localFrameAvailable = true;
                this.localEmpty.Visible = false;
                this.localView.Visible = true;
                this.ShowStatus(frame.Message);
                }
            }
            catch (Exception error)
            {
                if (!this.IsDisposed && this.localMode && run == this.generation)
                {
                    // A web error may be transient, so WaitLocal can keep the last frame. An
                    // InvalidDataException shows its own message, and any other error shows
                    // generic text.
                    if (error is System.Net.WebException)
                        this.WaitLocal("Camera unavailable. Reconnecting...", connection);
                    else
                        this.ClearLocal(error is System.IO.InvalidDataException
                            ? error.Message : "Camera unavailable. Check ANPR Studio.");
                }
            }
            finally
            {
                this.localPolling = false;
            }
        }

        /// <summary>
        /// In local mode this requests a frame for this lane with the true flag, independent of the
        /// displayed preview. Otherwise it falls back to Capture. It returns null when there is no
        /// frame, the lane differs, the frame is over two seconds old (e.g. captured 2.5 s ago) or
        /// the settings changed.
        /// </summary>
        internal async Task<string> CaptureAsync()
        {
            if (GlobalData.PreviewOnly) return null;
            if (!LocalAnprPreview.Selected(LocalAnprConnection.SettingsPath))
                return this.Capture();
            var connection = LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, this.Lane);
            if (connection == null) return null;
            try
            {
                using (var frame = await Task.Run(() => LocalAnprPreview.Request(
                    connection, this.Lane, true)))
                {
                    // Transaction capture is independent of a currently open
                    // settings preview, but must still belong to this lane's
                    // freshly verified session at capture time.
                    if (this.IsDisposed || frame.Image == null || frame.Lane != this.Lane
                        || DateTime.UtcNow - frame.CapturedUtc > TimeSpan.FromSeconds(2)
                        || !LocalAnprPreview.Same(connection, LocalAnprConnection.Load(
                            LocalAnprConnection.SettingsPath, this.Lane))) return null;
                    var folder = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "ValreDex",
                        "Desktop", "Captures");
                    Directory.CreateDirectory(folder);
                    // A new GUID names each file, so FileMode.CreateNew is not expected to
                    // collide.
                    var file = Path.Combine(folder, Guid.NewGuid().ToString("D") + ".jpg");
                    using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        frame.Image.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
                        // Flush(true) asks the OS to write the data to disk before the path is
                        // returned.
                        output.Flush(true);
                    }
                    File.WriteAllText(file + ".json", new JObject
                    {
                        ["captured_at"] = new DateTimeOffset(frame.CapturedUtc).ToUnixTimeMilliseconds() / 1000d,
                        ["lane"] = this.Lane
                    }.ToString());
                    Image old = this.last.Image;
                    // Takes a copy because frame.Image is disposed when the using block ends.
                    this.last.Image = new Bitmap(frame.Image);
                    old?.Dispose();
                    this.last.Visible = true;
                    this.ShowStatus("Photo captured · " +
                        frame.CapturedUtc.ToLocalTime().ToString("HH:mm:ss"));
                    return file;
                }
            }
            catch
            {
                // Any failure, including file errors, returns null with a message saying the
                // vehicle record can still be saved.
                this.ShowStatus("Camera photo unavailable · vehicle IN/OUT can still be saved.");
                return null;
            }
        }

        internal string Capture()
        {
            if (GlobalData.PreviewOnly) return null;
            // Local mode copies the displayed bitmap only if it is available, fresh and from the
            // connection still in the settings. Direct mode needs a live handle.
            if (this.localMode)
            {
                if (!this.localFrameAvailable || this.localView.Image == null
                    || !LocalAnprPreview.Fresh(this.displayedCaptureUtc, DateTime.UtcNow)
                    || !LocalAnprPreview.Same(this.displayedConnection,
                        LocalAnprConnection.Load(LocalAnprConnection.SettingsPath, this.Lane)))
                    return null;
            }
            else if (!CameraConnection.HasPreview(this.liveHandle)) return null;
            string temporaryImage = null;
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "Captures");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, Guid.NewGuid().ToString("D") + ".jpg");
                if (!this.localMode)
                {
                    // The SDK writes a BMP next to the target. The finally block deletes it
                    // whether or not the conversion succeeded.
                    temporaryImage = file + ".bmp";
                    if (!DevSdkHelper.NET_SDK_CapturePicture(this.liveHandle, temporaryImage)
                        || !File.Exists(temporaryImage)) return null;
                }
                // The using blocks dispose the source image before finally runs, because an image
                // from Image.FromFile keeps its file locked until disposed and the delete would
                // otherwise fail.
                using (Image source = this.localMode
                    ? new Bitmap(this.localView.Image)
                    : Image.FromFile(temporaryImage))
                using (var copy = new Bitmap(source))
                {
                    copy.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
                    Image old = this.last.Image;
                    this.last.Image = new Bitmap(copy);
                    old?.Dispose();
                    this.last.Visible = true;
                }
                this.ShowStatus("Snapshot captured · " +
                    DateTime.Now.ToString("HH:mm:ss"));
                return file;
            }
            catch
            {
                this.ShowStatus("Snapshot failed. Parking details are retained.");
                return null;
            }
            finally
            {
                if (temporaryImage != null && File.Exists(temporaryImage))
                    File.Delete(temporaryImage);
            }
        }

        private void Stop()
        {
            // Bumping the generation first makes in-flight connects and polls discard their
            // results. The local view is cleared before the SDK session is released.
            this.generation++;
            this.localTimer.Stop();
            this.localMode = false;
            this.ClearLocal("Camera offline");
            CameraConnection.Release(ref this.userId, ref this.liveHandle,
                CameraSubscriptions.Remove);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stop releases the SDK session; then the timer and the last snapshot image are
                // disposed.
                this.Stop();
                this.localTimer.Dispose();
                this.last.Image?.Dispose();
            }
            base.Dispose(disposing);
        }

        internal static ParkingCameraPanel Find(Control root)
        {
            // A depth-first search that checks each child before its descendants and returns the
            // first panel in Controls order, or null if there is none.
            foreach (Control child in root.Controls)
            {
                if (child is ParkingCameraPanel panel) return panel;
                var nested = Find(child);
                if (nested != null) return nested;
            }
            return null;
        }
    }
}
