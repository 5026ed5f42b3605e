/*
 * Shows a booking's IN and OUT vehicle photos side by side in a dialog. When the form is first
 * shown, it fetches a JSON metadata record for the booking and checks that the record matches the
 * booking and the captured vendor. It then downloads each lane's image by capture id and draws it
 * with a capture-time caption. The token, vendor and staff ids are captured at construction. After
 * every network await the code re-checks them against the global session and the form's state, so
 * a late response never paints a closed form or a changed session.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DrabeVio.Utils;
using ValreDex.Utils;

namespace ValreDex.Hardware
{
    internal sealed class BookingPhotosForm : Form
    {
        /// <summary>
        /// Session values are captured once; requests use this token, and Current compares all
        /// three against GlobalData after each await.
        /// </summary>
        private readonly string booking, token, vendor, staff;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Redirects are not followed, so a redirect reaches EnsureSuccessStatusCode as a non-2xx
        /// status and throws; bodies over 8 MB fail, and each request gives up after 15 seconds.
        /// </summary>
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 8 * 1024 * 1024 };
        private readonly Label message = new Label
        { Dock = DockStyle.Bottom, Height = 35, Padding = new Padding(12, 4, 12, 4) };
        /// <summary>
        /// Index 0 is the IN lane and index 1 the OUT lane, both in these arrays and in the layout
        /// columns.
        /// </summary>
        private readonly PictureBox[] pictures = new PictureBox[2];
        private readonly Label[] captions = new Label[2];

        internal BookingPhotosForm(string bookingId, string vehicle)
        {
            booking = bookingId;
            token = GlobalData.AuthToken;
            vendor = Convert.ToString(GlobalData.VendorId);
            staff = Convert.ToString(GlobalData.StaffId);
            Text = "Vehicle photos · " + vehicle + " · Booking " + booking;
            Size = new Size(1050, 650); MinimumSize = new Size(700, 450);
            StartPosition = FormStartPosition.CenterParent;
            var layout = new TableLayoutPanel
            { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < 2; i++)
            {
                var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = Color.FromArgb(235, 241, 250) };
                pictures[i] = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
                captions[i] = new Label
                { Dock = DockStyle.Top, Height = 62, Text = (i == 0 ? "IN" : "OUT") + " photo · loading…",
                  Font = new Font("Segoe UI", 12, FontStyle.Bold), Padding = new Padding(8) };
                // The picture is added before the caption because WinForms docks the last-added
                // control first, so the Top caption claims its strip and the Fill picture takes
                // the rest.
                panel.Controls.Add(pictures[i]); panel.Controls.Add(captions[i]); layout.Controls.Add(panel, i, 0);
            }
            Controls.Add(layout); Controls.Add(message);
            // Loading starts on Shown, so the window is already visible with its loading captions
            // while requests run; the async lambda depends on LoadPhotos catching its own
            // exceptions.
            Shown += async (s, e) => await LoadPhotos();
            FormClosed += (s, e) =>
            {
                // Cancelling first makes Current false and aborts any in-flight SendAsync, so the
                // running LoadPhotos stops before it touches the disposed images or client.
                cancel.Cancel();
                foreach (var picture in pictures) { picture.Image?.Dispose(); picture.Image = null; }
                http.Dispose();
            };
        }

        /// <summary>
        /// True only while the form is open and not cancelled, and the global token, vendor and
        /// staff still equal the values captured at construction.
        /// </summary>
        private bool Current
        {
            get { return !IsDisposed && !cancel.IsCancellationRequested
                && token == GlobalData.AuthToken && vendor == Convert.ToString(GlobalData.VendorId)
                && staff == Convert.ToString(GlobalData.StaffId); }
        }

        /// <summary>
        /// Sends an authenticated GET with the given query and returns the whole body; a non-2xx
        /// status, timeout or cancellation throws into LoadPhotos' catch.
        /// </summary>
        private async Task<byte[]> Get(string query)
        {
            using (var request = DesktopVersion.Request(HttpMethod.Get,
                "https://portal.example/staff/api/desktop_vehicle_photo.php?" + query))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var response = await http.SendAsync(request, cancel.Token))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
        }

        private async Task LoadPhotos()
        {
            try
            {
                // Nothing loads in preview mode or without a token, and the booking id must be 1
                // to 20 digits without a leading zero: '4521' passes, while '0452' and '45a'
                // return silently.
                if (GlobalData.PreviewOnly || !Regex.IsMatch(booking ?? "", "^[1-9][0-9]{0,19}$")
                    || string.IsNullOrEmpty(token)) return;
                var metadata = await Get("booking_id=" + booking);
                var data = JObject.Parse(Encoding.UTF8.GetString(metadata));
                if (!Current) return;
                // The reply must echo this booking id and the captured vendor id; a mismatch
                // throws, so the error message appears instead of another booking's photos.
                if ((string)data["booking_id"] != booking || (string)data["vendor_id"] != vendor)
                    throw new InvalidDataException();
                var photos = data["photos"] as JArray;
                // A missing photos array, or one with more than 100 entries, is treated as bad
                // data.
                if (photos == null || photos.Count > 100) throw new InvalidDataException();
                for (int i = 0; i < 2; i++)
                {
                    string lane = i == 0 ? "in" : "out";
                    // Uses the first JSON object whose direction is exactly 'in' or 'out'; entries
                    // that are not objects are skipped.
                    var row = photos.OfType<JObject>().FirstOrDefault(p => (string)p["direction"] == lane);
                    if (row == null) { captions[i].Text = lane.ToUpperInvariant() + " photo\nNo saved photo for this visit"; continue; }
                    Guid captureId;
                    // capture_id must be a hyphenated GUID ('D' format), and the re-formatted
                    // value, not the raw text, goes into the next query.
                    if (!Guid.TryParseExact((string)row["capture_id"], "D", out captureId))
                        throw new InvalidDataException();
                    var image = await Get("capture_id=" + captureId.ToString("D"));
                    if (!Current) return;
                    using (var stream = new MemoryStream(image))
                    using (var source = Image.FromStream(stream, false, true))
                    {
                        // Images over 12 million pixels are rejected: 4000×3000 passes exactly,
                        // while 4001×3000 throws. The long cast keeps the product from overflowing
                        // int.
                        if ((long)source.Width * source.Height > 12000000L) throw new InvalidDataException();
                        // The Bitmap copy owns its pixels, so the stream and the source image can
                        // be disposed when the using blocks end.
                        pictures[i].Image = new Bitmap(source);
                    }
                    // captured_at is read as Unix seconds, and the long cast drops any fraction; a
                    // missing, null or non-positive value shows 'Capture time unavailable'.
                    var captured = (double?)row["captured_at"];
                    captions[i].Text = lane.ToUpperInvariant() + " photo" + (captured.GetValueOrDefault() > 0
                        ? "\nCaptured " + DateTimeOffset.FromUnixTimeSeconds((long)captured.Value).LocalDateTime
                          .ToString("dd MMM yyyy, hh:mm:ss tt")
                        : "\nCapture time unavailable");
                }
                message.Text = "Saved on server · Booking " + booking;
            }
            catch
            {
                // Every failure shows the same message, but only while the form and session are
                // still current; a photo drawn before the failure stays in place.
                if (Current) message.Text = "Photos could not be loaded. Check your connection and reopen Photos.";
            }
        }
    }
}
