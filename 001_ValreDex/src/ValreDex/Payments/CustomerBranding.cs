using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DrabeVio.Utils;
using ValreDex.Utils;

namespace ValreDex.Payments
{
    /// <summary>
    /// The operator's logo (the vendor profile image of the signed-in session) and the tariff
    /// card (the signed-in fares, one page per vehicle type, turning every 10 seconds) for the
    /// idle customer screens. Images travel as PNG data URIs.
    /// </summary>
    internal static class CustomerBranding
    {
        static readonly object gate = new object();
        static string logo = "";
        /// <summary>
        /// Every logo change bumps this, which lets stale fetches be discarded and changes the
        /// revision reported by Snapshot.
        /// </summary>
        static int logoRevision;
        static Dictionary<string, List<FareInfo>> fares;
        static string[] pages = new string[0], captions = new string[0];

        /// <summary>Fetches the vendor logo in the background; it is dropped when the owner closes.</summary>
        internal static void Initialize(Form owner)
        {
            // Each Initialize clears the logo and takes a new revision, so a fetch started earlier
            // can no longer store its result.
            int revision; lock (gate) { logo = ""; revision = ++logoRevision; }
            // Closing the owner bumps the revision, so a fetch still running for it is discarded.
            owner.FormClosed += (s, e) => { lock (gate) { logo = ""; logoRevision++; } };
            string address = RememberedGate.Current?.Profile?.vendor_details?.profile_image;
            // Only absolute http or https addresses are fetched. Anything else leaves the logo
            // empty.
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
            Task.Run(async () =>
            {
                try
                {
                    byte[] bytes;
                    // 2 << 20 is 2,097,152 bytes (2 MiB). A larger body or a fetch over 15 seconds
                    // throws and is swallowed below.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 2 << 20 }) bytes = await http.GetByteArrayAsync(uri);
                    string encoded;
                    using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream)) encoded = Encode(image, 480, 232);
                    // The logo is stored only if no Initialize or close happened meanwhile, and
                    // storing it bumps the revision.
                    lock (gate) if (logoRevision == revision) { logo = encoded; logoRevision++; }
                }
                catch { }
            });
        }

        /// <summary>An image embedded as "ValreDex.&lt;file&gt;", or null.</summary>
        internal static Image Resource(string file)
        {
            using (var stream = typeof(CustomerBranding).Assembly.GetManifestResourceStream("ValreDex." + file))
            {
                if (stream == null) return null;
                // The Bitmap copy is needed because an image from Image.FromStream depends on its
                // stream, which is disposed here.
                using (var image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }

        internal static JObject Snapshot(bool idle)
        {
            lock (gate)
            {
                // The tariff pages are drawn again only when sign-in replaced the fares.
                if (!ReferenceEquals(fares, GlobalData.fare_info_price)) Draw(GlobalData.fare_info_price);
                // Pages turn on 10-second wall-clock slots. For example, 1234 s gives slot 123,
                // which is page 0 of 3; ten seconds later slot 124 gives page 1.
                int page = pages.Length == 0 ? 0 : (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond / 10 % pages.Length);
                return new JObject
                {
                    ["clientLogo"] = logo,
                    ["tariff"] = idle && pages.Length > 0 ? pages[page] : "",
                    ["tariffPage"] = pages.Length > 0 ? captions[page] : "",
                    ["tariffStatus"] = pages.Length > 0 ? "" : "Ask the operator for parking charges",
                    ["revision"] = logoRevision + "." + (idle ? page : -1) + "." + pages.Length
                };
            }
        }

        /// <summary>A new image from a data URI (or bare base64), null for empty; the caller disposes it.</summary>
        internal static Image Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return null;
            // For bare base64, IndexOf returns -1, so the whole string is decoded. Text that is
            // not base64 throws FormatException.
            using (var stream = new MemoryStream(Convert.FromBase64String(encoded.Substring(encoded.IndexOf(',') + 1))))
            using (var image = Image.FromStream(stream)) return new Bitmap(image);
        }

        static void Draw(Dictionary<string, List<FareInfo>> value)
        {
            fares = value;
            // Vehicle types with a null or empty fare list get no page. A null dictionary yields
            // no pages, and Snapshot then shows the tariff status text.
            var types = (value ?? new Dictionary<string, List<FareInfo>>()).Where(x => x.Value != null && x.Value.Count > 0).ToList();
            pages = new string[types.Count]; captions = new string[types.Count];
            for (int i = 0; i < types.Count; i++)
            {
                // The page counter appears only when there is more than one page.
                captions[i] = "Parking charges · " + types[i].Key.ToUpperInvariant() + (types.Count > 1 ? "  ·  " + (i + 1) + " / " + types.Count : "");
                using (var card = new Bitmap(1184, 406))
                using (var g = Graphics.FromImage(card))
                using (var title = new Font("Segoe UI", 26, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var text = new Font("Segoe UI", 30, GraphicsUnit.Pixel))
                using (var ink = new SolidBrush(LightTheme.Ink))
                using (var accent = new SolidBrush(LightTheme.Accent))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.White);
                    g.DrawString("PARKING CHARGES  ·  " + types[i].Key.ToUpperInvariant(), title, accent, 40, 28);
                    float y = 90;
                    // At most six bands fit. The sixth starts at y 90 + 5 × 50 = 340 on the
                    // 406-pixel card.
                    foreach (var band in types[i].Value.Take(6))
                    {
                        g.DrawString(Band(band), text, ink, 40, y);
                        var amount = "₹ " + band.amount + (band.hr_status == "per_hr" ? " / hour" : "");
                        // The amount is right-aligned to x 1144, matching the 40-pixel left
                        // margin.
                        g.DrawString(amount, text, ink, 1144 - g.MeasureString(amount, text).Width, y);
                        y += 50;
                    }
                    pages[i] = Encode(card, 1184, 406);
                }
            }
        }

        static string Band(FareInfo band)
        {
            switch (band.hr_status)
            {
                case "bs_fare": return "First " + band.ending_hr + " hours";
                case "per_hr": return "After " + band.initial_hr + " hours";
                case "max": return "Maximum for " + band.ending_hr + " hours";
                default: return band.initial_hr + " – " + band.ending_hr + " hours";
            }
        }

        /// <summary>Scaled down to fit width x height, as a PNG data URI.</summary>
        static string Encode(Image image, int width, int height)
        {
            // The scale is capped at 1, so an image is never enlarged. For example, 1000×100 into
            // 480×232 gives min(0.48, 2.32) = 0.48, which is 480×48.
            float scale = Math.Min(1f, Math.Min((float)width / image.Width, (float)height / image.Height));
            // Math.Max keeps each side at least 1 pixel, because a zero-sized Bitmap throws.
            using (var fitted = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
            using (var png = new MemoryStream())
            {
                fitted.Save(png, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
            }
        }
    }
}
