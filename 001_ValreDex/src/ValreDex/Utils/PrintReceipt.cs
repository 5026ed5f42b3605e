/*
 * Builds and prints a thermal parking slip from a string dictionary of booking fields, and holds
 * helpers that prepare those fields. printReceipt picks and checks the printer and sets the paper
 * width. It then runs Render once without drawing to measure the slip height in millimetres, and
 * fixes the paper length to that height before printing. The PrintPage handler runs the same
 * Render twice more, once to confirm the driver kept that length and once to draw, so measuring
 * and drawing share one path through Layout, whose Y cursor grows with every element.
 * ServerBookingTime marks and checks server-supplied times, ReceiptCopy keeps the last saved slip
 * data for one vendor and staff pair, and EntryTicket validates serials and turns fare rates into
 * the JSON rows the entry slip lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ValreDex.Hardware;
using DrabeVio.Utils;
using Zen.Barcode;

namespace ValreDex.Utils
{
    public class PrintReceipt
    {
        /// <summary>
        /// Mm is the number of millimetres in one hundredth of an inch, the printing API's unit;
        /// dividing by it converts millimetres back to hundredths. _printData holds the copy of the
        /// slip fields that pdoc_PrintPage reads, so it must be set before Print runs.
        /// </summary>
        const float Mm = 0.254f; Dictionary<string,string> _printData = new Dictionary<string,string>();
        public string PrinterName { get; private set; }

        public static string Send(Dictionary<string, string> data)
        {
            var receipt = new PrintReceipt();
            receipt.printReceipt(data);
            return " Slip sent to " + receipt.PrinterName + ".";
        }

        public void printReceipt(Dictionary<string, string> data)
        {
            // This check runs before any printer work, so a slip whose required server times are
            // missing never reaches the queue.
            if (data == null) throw new InvalidOperationException("Receipt data is unavailable.");
            ServerBookingTime.RequireReceiptTimes(data);
            // The copy keeps later changes to the caller's dictionary out of the pages rendered
            // during Print.
            _printData = new Dictionary<string, string>(data);
            using (var pdoc = new PrintDocument())
            {
                // Without a scope, a fresh AutoParkingOptions is used instead of loading stored
                // settings.
                string scope = AutoParkingController.Scope(); var autoParking = scope == null ? new AutoParkingOptions() : AutoParkingController.DefaultStore().Load(scope);
                // The policy gets the options, the installed queue names and the current default
                // printer; a blank result leaves the default in place.
                string selected = ReceiptPrinterPolicy.Select(autoParking, PrinterSettings.InstalledPrinters.Cast<string>().ToArray(), pdoc.PrinterSettings.PrinterName);
                if (!string.IsNullOrWhiteSpace(selected)) pdoc.PrinterSettings.PrinterName = selected;
                if (!pdoc.PrinterSettings.IsValid) throw new InvalidOperationException("No valid default printer. Select the receipt printer in Windows Printers & scanners.");
                // Print-to-file is rejected only when a receipt printer is configured in the
                // options.
                if (!string.IsNullOrWhiteSpace(autoParking.ReceiptPrinter) && pdoc.PrinterSettings.PrintToFile) throw new InvalidOperationException("The selected receipt printer is configured for file output. Choose the physical printer queue.");
                PrinterName = pdoc.PrinterSettings.PrinterName;
                // StandardPrintController prints without the status dialog that the default
                // controller shows.
                pdoc.PrintController = new StandardPrintController();
                pdoc.DocumentName = "ValreDex receipt " + Value(data, "booking_id");
                pdoc.OriginAtMargins = false;
                pdoc.DefaultPageSettings.Margins = new Margins(0,0,0,0);
                pdoc.DefaultPageSettings.Landscape = false;
                // Widths are in hundredths of an inch. A configured paper width wins: 80 mm gives
                // 80 / 0.254 = 314.96, rounded to 315, and 58 mm gives 228.
                int width = pdoc.DefaultPageSettings.PaperSize.Width;
                if (autoParking.ReceiptPaperMm > 0) width = (int)Math.Round(autoParking.ReceiptPaperMm / Mm);
                // Anything outside 180 to 400 hundredths (about 46 to 102 mm), including the
                // driver's own default, falls back to 315, the 80 mm width.
                if (width < 180 || width > 400) width = 315;
                // The length of 1200 (12 inches) is provisional and is used only while the slip is
                // measured.
                pdoc.DefaultPageSettings.PaperSize = new PaperSize("ValreDex thermal", width, 1200);
                float height;
                // A dry Render with draw false returns the bottom Y in millimetres, and 3 mm are
                // added as a tail. The probe gets the same millimetre transform as the page, so
                // its measurements match what is drawn later.
                using (var probe = MeasurementGraphics(pdoc)) { Millimetres(probe); height = Render(probe, _printData, ContentArea(width, pdoc.DefaultPageSettings.PrintableArea), false) + 3; }
                // Example: a slip ending at 150 mm gives 153 mm; 153 / 0.254 = 602.4, and the
                // ceiling is 603 hundredths.
                pdoc.DefaultPageSettings.PaperSize = new PaperSize("ValreDex thermal", width, (int)Math.Ceiling(height / Mm));
                pdoc.PrintPage += pdoc_PrintPage;
                pdoc.Print();
            }
        }

        /// <summary>The printer's measuring surface; Mono has none, so a bitmap's stands in there.</summary>
        static Graphics MeasurementGraphics(PrintDocument pdoc)
        {
            try { return pdoc.PrinterSettings.CreateMeasurementGraphics(pdoc.DefaultPageSettings); }
            catch (NotImplementedException) { return Graphics.FromImage(new Bitmap(1, 1)); }
        }

        /// <summary>
        /// Millimetre coordinates as points scaled by 72 / 25.4, read with the world-unit fonts of
        /// Layout.Arial: GDI+ takes them as GraphicsUnit.Millimeter, and Mono's libgdiplus, which
        /// places and sizes text in its surface's own units, then draws the text in millimetres too.
        /// </summary>
        static void Millimetres(Graphics g) { g.PageUnit = GraphicsUnit.Point; g.ScaleTransform(72f / 25.4f, 72f / 25.4f); }

        /// <summary>
        /// Turns an error into a one-line status. A null error or null message becomes generic
        /// text, line breaks become spaces, and the text is cut to 220 characters so a long driver
        /// message cannot crowd out the retry advice.
        /// </summary>
        internal static string Failure(Exception error)
        {
            string message = (error != null ? error.Message : null) ?? "Printer unavailable";
            string summary = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (summary.Length > 220) summary = summary.Substring(0, 220);
            return " Slip not printed: " + summary + " Parking remains saved. Use Print to retry; do not repeat IN/OUT.";
        }

        /// <summary>
        /// A missing key, a null value and a null dictionary all read as an empty trimmed string,
        /// so callers never see null.
        /// </summary>
        static string Value(IDictionary<string,string> data,string key) { string value; return data != null && data.TryGetValue(key,out value)?(value??"").Trim():""; }
        /// <summary>
        /// Accepts only a positive integer of 1 to 19 digits with no leading zero. Any other value,
        /// such as "0" or "007", gives an empty string, which callers treat as no pass.
        /// </summary>
        internal static string PassNumber(IDictionary<string,string> data) { string passId=Value(data,"pass_id"); return Regex.IsMatch(passId,"^[1-9][0-9]{0,18}$")?passId:""; }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a monthly_pass QR with a valid pass number
        /// gives VEHICLE PASS whatever the type, unless DisplayType already returned the direct
        /// variant. Direct and visitor types give VISITOR PARKING. Any other type gives an empty
        /// title, and Identity then draws nothing.
        /// </summary>
        internal static string SlipTitle(IDictionary<string,string> data) { string type=DisplayType(data); if (string.Equals(type,"Vehicle Pass / Direct",StringComparison.OrdinalIgnoreCase)) return "VEHICLE PASS / DIRECT"; if (string.Equals(type,"Vehicle Pass",StringComparison.OrdinalIgnoreCase) || Value(data,"qr_type")=="monthly_pass" && PassNumber(data).Length>0) return "VEHICLE PASS"; return new[]{"Direct","Visitor","Visitor Parking"}.Any(x=>string.Equals(x,type,StringComparison.OrdinalIgnoreCase))?"VISITOR PARKING":"";}
        internal static string DisplayType(IDictionary<string, string> data)
        {
            string type = Value(data, "parking_type");
            // A pass slip becomes "Vehicle Pass / Direct" when money was taken. Entry slips check
            // only the advance; exit and visit slips also check the due and collected amounts.
            // Example: an exit slip with parking_type "Vehicle Pass" and due_amount "Rs. 40" gets
            // "INR 40.00" from Money; with the prefix stripped, 40 > 0. Unparseable amounts come
            // back unchanged from Money and fail TryParse.
            if (type == "Vehicle Pass" || ((type == "Direct" || type == "") && Value(data, "qr_type") == "monthly_pass" && PassNumber(data).Length > 0))
                foreach (string key in SlipPhase(data) == "ENTRY SLIP" ? new[] { "advance_amount" } : new[] { "advance_amount", "due_amount", "collected_cash" })
                {
                    decimal amount;
                    if (decimal.TryParse(Money(Value(data, key)).Replace("INR ", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0)
                        return "Vehicle Pass / Direct";
                }
            // In every other case the raw parking_type is returned, which may be empty.
            return type;
        }
        internal static string SlipPhase(IDictionary<string, string> data)
        {
            // An explicit slip_direction of In or Out wins over the status text.
            string declared = Value(data, "slip_direction");
            if (declared == "In") return "ENTRY SLIP";
            if (declared == "Out") return "EXIT SLIP";
            string status = Value(data, "status");
            // Status is matched by prefix, ignoring case: "Out…" gives exit and "In…" gives entry.
            // Anything else, including an empty status, gives VISIT SLIP, which Render lays out
            // like an exit slip.
            if (status.StartsWith("Out", StringComparison.OrdinalIgnoreCase)) return "EXIT SLIP";
            if (!status.StartsWith("In", StringComparison.OrdinalIgnoreCase)) return "VISIT SLIP";
            return "ENTRY SLIP";
        }
        /// <summary>
        /// Strips "Rs.", "Rs", "INR" and the rupee sign, with "Rs." removed first so no dot is left
        /// behind. It then parses with invariant culture and thousands separators, so "Rs. 1,250"
        /// becomes "INR 1250.00". Text that still fails to parse is returned as given, which may be
        /// null.
        /// </summary>
        internal static string Money(string value) { decimal amount; string cleaned=(value??"").Replace("Rs.","").Replace("Rs","").Replace("INR","").Replace("₹","").Trim(); return decimal.TryParse(cleaned,NumberStyles.Number,CultureInfo.InvariantCulture,out amount)?"INR "+amount.ToString("0.00",CultureInfo.InvariantCulture):value; }
        /// <summary>
        /// Shifts to a fixed offset of 330 minutes (UTC+05:30). The checked cast throws
        /// OverflowException past the range of long, and FromUnixTimeSeconds throws
        /// ArgumentOutOfRangeException outside its range; ServerBookingTime.Format catches both.
        /// </summary>
        internal static string Timestamp(double unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(checked((long)unixSeconds)).ToOffset(TimeSpan.FromMinutes(330)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// Tries day-first and ISO layouts in 12- and 24-hour forms, including Timestamp's own
        /// output. A match is rewritten as dd/MM/yyyy HH:mm:ss, which is always 19 characters with
        /// a space at index 10; Render relies on that shape to split date from time. Unmatched text
        /// is returned as given.
        /// </summary>
        internal static string CompactTime(string value) { string[] formats={"yyyy-MM-dd hh:mm tt","yyyy-MM-dd h:mm tt","yyyy-MM-dd HH:mm:ss","dd-MM-yyyy HH:mm:ss","dd/MM/yyyy HH:mm:ss","dd/MM/yyyy hh:mm tt","dd/MM/yyyy h:mm tt","dd-MM-yyyy hh:mm tt","dd-MM-yyyy h:mm tt","dd-MM-yyyy hh:mm:ss tt","dd/MM/yyyy hh:mm:ss tt"}; DateTime at; return DateTime.TryParseExact(value,formats,CultureInfo.InvariantCulture,DateTimeStyles.AllowWhiteSpaces,out at)?at.ToString("dd/MM/yyyy HH:mm:ss",CultureInfo.InvariantCulture):value; }
        internal static RectangleF ContentArea(int paperWidth, RectangleF printable)
        {
            // Works in millimetres, while the printable bounds arrive in hundredths. Each side
            // keeps at least 2 mm from the paper edge and 1 mm inside the printable area, and a
            // zero printable width leaves only the paper limit. Example: width 315 is 80.01 mm;
            // with printable left 0 and width 0, left is 2 and right is 78.01, giving 76.01 mm.
            float paper = paperWidth * Mm, left = Math.Max(2f, printable.Left * Mm + 1f), right = Math.Min(paper - 2f, printable.Width > 0 ? printable.Right * Mm - 1f : paper - 2f);
            // Printing stops here when less than 30 mm of width is left.
            if (right - left < 30f) throw new InvalidOperationException("Printer printable width is too small. Select the correct 58mm or 80mm paper in Windows printer settings.");
            // Height is left at zero; Layout uses only X, Y and Width and grows downward without
            // limit.
            return new RectangleF(left, Math.Max(2f, printable.Top * Mm + 1f), right - left, 0);
        }
        /// <summary>
        /// Lays out the whole slip and returns the final Y in millimetres. With draw false nothing
        /// is painted, so the same call measures. Because measuring and drawing share this method,
        /// the computed paper length matches what is drawn.
        /// </summary>
        internal static float Render(Graphics g, IDictionary<string, string> data, RectangleF area, bool draw)
        {
            using (var layout = new Layout(g, area, draw))
            {
            // Entry slips show the pass header, fare table and QR code; exit and visit slips show
            // the boxed identity, the booking ids and the payment breakdown.
            bool entry = SlipPhase(data) == "ENTRY SLIP";
            layout.Logo(entry);
            layout.Line(GlobalData.ParkingName, true, true); layout.Line(GlobalData.ParkingAddress, false, true, true);
            if (entry) { layout.Line("ENTRY · " + SlipTitle(data) + (PassNumber(data).Length>0?" · Pass #"+PassNumber(data):""), false, true, true); }
            else { layout.Identity(data); layout.Rule(); layout.Line("PARKING RECEIPT · IST", false, true, true); }
            layout.Rule();
            // The first part of vehicle_number, split on " - ", is printed large. The last part,
            // when there is one, leads the line below: "X1 - Y" prints X1, then "Y · type · In".
            string[] plate = Value(data, "vehicle_number").Split(new[] { " - " }, StringSplitOptions.None);
            layout.Line(plate[0], true, true);
            layout.Line((plate.Length > 1 ? plate[plate.Length - 1] + " · " : "") + DisplayType(data) + " · " + (entry ? "In" : "Out"), false, true, true);
            if (!entry) layout.Line(Value(data, "status"), false, true, true);
            if (entry) layout.Pair("Serial no.", Value(data, "serial_number"), true);
            else layout.Ids(Value(data, "booking_id"), Value(data, "serial_number"));
            foreach (string key in new[] { "in_time", "out_time" })
            {
                if (entry && key == "out_time") continue;
                string stamp = Value(data, key); if (stamp.Length == 0) continue;
                string label = key == "in_time" ? "In" : "Out", display = CompactTime(stamp);
                // Date and time go on separate rows only when the setting is on and the text has
                // the normalized 19-character shape.
                if (GlobalData.ShowSeparateDateTime && display.Length == 19 && display[10] == ' ') { layout.Pair(label + " date", display.Substring(0,10)); layout.Pair(label + " time", display.Substring(11)); }
                else layout.Pair(label, display);
            }
            layout.Pair("Staff", Value(data, "book_by")); layout.Pair("Company", Value(data, "company_name"));
            layout.Rule(); string method = Value(data, "payType");
            if (!entry) layout.Line("PAYMENT · INR", false, false, true);
            // Entry slips show only the advance, with the pay method appended. Exit slips list the
            // advance, the due, the collected amount under the method name or "Collection", and
            // the reference, then a ruled total repeating the collected amount. Pair drops any row
            // whose value is blank.
            if (entry) layout.Pair("Advance", Money(Value(data, "advance_amount")) + (method.Length > 0 ? " · " + method : ""), true);
            else { layout.Pair("Advance", Money(Value(data, "advance_amount"))); layout.Pair("Due", Money(Value(data, "due_amount"))); layout.Pair(method.Length>0 ? method : "Collection", Money(Value(data, "collected_cash"))); layout.Pair("Ref.", Value(data, "transaction_id")); layout.Total("Collected (recorded)", Money(Value(data, "collected_cash"))); }
            if (entry)
            {
                layout.Rule();
                layout.Line("PARKING FARE" + (Value(data, "fare_vehicle_type").Length>0?" · "+Value(data,"fare_vehicle_type"):""),false,true);
                var fares = EntryTicket.ReadFare(Value(data,"fare_rows"));
                // Fare labels shorten " hours" to " hr" and get 65% of the width. Only the Pair
                // call is the loop body; the Count check runs once afterwards and falls back to
                // the price_list text, then to a fixed notice.
                foreach (var row in fares) layout.Pair(row.Label.Replace(" hours"," hr"), Money(row.Amount), true, .65f); if (fares.Count==0) layout.Line(Value(data,"price_list").Length>0?Value(data,"price_list"):"Fare unavailable. Please ask the operator.");
                layout.Line("Final fare at exit · pass rules apply.", false, false, true);
            }
            else layout.Line(Value(data, "price_list"), false, false, true);
            layout.Line(Value(data, "night_charges"), false, false, true);
            // The QR encodes serial_number, the same value printed as Serial no. above.
            if (entry) { layout.Qr(Value(data, "serial_number")); layout.Line("SCAN FOR VEHICLE OUT", false, true, true); }
            layout.Rule();
            layout.Line("Thank you · www.parking-slip.example", false, true, true);
            if (!entry) layout.Line("Computer-generated · Not a GST tax invoice.", false, true, true);
            return layout.Y;
            }
        }

        /// <summary>
        /// Runs inside Print. Before drawing, it measures again against the page length the driver
        /// actually reports. A null sender takes the whole page as printable and skips both the
        /// length check and the margin shift.
        /// </summary>
        void pdoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            // The graphics state is saved here and restored in finally, so the unit and transforms
            // set below do not leak, even when the length check throws.
            var saved = e.Graphics.Save();
            try
            {
                Millimetres(e.Graphics);
                RectangleF printable = sender == null ? new RectangleF(0,0,e.PageBounds.Width,e.PageBounds.Height) : e.PageSettings.PrintableArea;
                RectangleF content = ContentArea(e.PageBounds.Width, printable);
                // Example: a slip measured at 150 mm got 603 hundredths, or 153.16 mm, and 150 + 2
                // fits. A driver that keeps a fixed shorter length fails this check instead of
                // cutting the slip short.
                if (sender != null && Render(e.Graphics, _printData, content, false) + 2f > e.PageBounds.Height * Mm) throw new InvalidOperationException("Printer did not accept the receipt length. Enable variable receipt length in printer settings, then use Print to retry.");
                // Hardware margins offset the origin.
                if (sender != null) e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX * Mm, -e.PageSettings.HardMarginY * Mm);
                // With OriginAtMargins false, the page origin sits at the hard margin, so after
                // the shift, coordinates count from the paper edge, as ContentArea measured them.
                Render(e.Graphics, _printData, content, true);
                // The slip is always one page, because its length was fitted in advance.
                e.HasMorePages = false;
            }
            finally { e.Graphics.Restore(saved); }
        }

        /// <summary>
        /// A top-down cursor in millimetres: each element advances Y by its measured height plus a
        /// small gap, and paints only when draw is set. It owns its four fonts until Dispose.
        /// </summary>
        sealed class Layout : IDisposable
        {
            readonly Graphics g; readonly bool draw; readonly float x,w; readonly Font body,small,bold,heading; internal float Y;
            /// <summary>
            /// A content width under 60 mm, as on 58 mm rolls, gets smaller body and heading sizes;
            /// small is 0.75 point below body.
            /// </summary>
            internal Layout(Graphics graphics, RectangleF area, bool paint) { g=graphics; draw=paint; x=area.X; w=area.Width; Y=area.Y; float bodySize = w < 60 ? 7.5f : 8.25f; body=Arial(bodySize); small=Arial(bodySize-.75f); bold=Arial(bodySize); heading=Arial(w < 60 ? 12 : 15); }
            /// <summary>Bold Arial of the given points, sized in world units (millimetres).</summary>
            static Font Arial(float points) => new Font("Arial", points * 25.4f / 72f, FontStyle.Bold, GraphicsUnit.World);
            /// <summary>
            /// Measures at the column width with a height of 10000 mm so the text wraps. The height
            /// is rounded up to the next 0.1 mm and 0.2 mm is added: 3.43 becomes 3.5, then 3.7.
            /// The same height is returned whether or not anything is drawn, and blank text takes
            /// no space.
            /// </summary>
            float Text(string text,Font font,float left,float top,float width,StringAlignment alignment) { if (string.IsNullOrWhiteSpace(text)) return 0; using (var format=new StringFormat{Alignment=alignment,Trimming=StringTrimming.None}){ var size=g.MeasureString(text,font,new SizeF(width,10000),format); float height=(float)Math.Ceiling(size.Height*10)/10f+.2f; if(draw)g.DrawString(text,font,Brushes.Black,new RectangleF(left,top,width,height),format); return height;}}
            /// <summary>
            /// Compact wins over strong, so a compact strong line uses small; strong alone uses
            /// heading.
            /// </summary>
            internal void Line(string text, bool strong=false, bool center=false, bool compact=false) { if (!string.IsNullOrWhiteSpace(text)) Y += Text(text,compact?small:strong?heading:body,x,Y,w,center?StringAlignment.Center:StringAlignment.Near)+.2f; }
            /// <summary>
            /// A blank value drops the whole row, label included. The label gets labelFraction of
            /// the width and the value is right-aligned in the rest after a 1 mm gap. The row is as
            /// tall as the taller of the two.
            /// </summary>
            internal void Pair(string label,string value,bool strong=false,float labelFraction=.3f) { if (string.IsNullOrWhiteSpace(value)) return; float labelWidth=w*labelFraction; float labelHeight=Text(label,small,x,Y,labelWidth,StringAlignment.Near),valueHeight=Text(value,strong?bold:body,x+labelWidth+1f,Y,w-labelWidth-1f,StringAlignment.Far); Y += Math.Max(labelHeight,valueHeight)+.2f; }
            /// <summary>
            /// Draws a dashed rule 0.15 mm wide, with 0.7 mm of space above it and 0.9 mm below.
            /// </summary>
            internal void Rule(){Y+=.7f;if(draw)using(var pen=new Pen(Color.Black,.15f){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash})g.DrawLine(pen,x,Y,x+w,Y);Y+=.9f;}
            /// <summary>
            /// Two columns split the width around a 2 mm gutter, with the labels on one row and the
            /// values on the next.
            /// </summary>
            internal void Ids(string booking,string serial) { float colw=(w-2f)/2f,h; h=Math.Max(Text("Booking",small,x,Y,colw,StringAlignment.Near),Text("Serial no.",small,x+colw+2f,Y,colw,StringAlignment.Far)); Y+=h; h=Math.Max(Text(booking,body,x,Y,colw,StringAlignment.Near),Text(serial,body,x+colw+2f,Y,colw,StringAlignment.Far)); Y+=h+.6f; }
            /// <summary>
            /// Draws a rule, then the label and value in bold across a 53/47 split.
            /// </summary>
            internal void Total(string label,string value) { Rule(); float labelWidth=w*.53f,h=Math.Max(Text(label,bold,x,Y,labelWidth,StringAlignment.Near),Text(value,bold,x+labelWidth,Y,w-labelWidth,StringAlignment.Far)); Y+=h+.3f; }
            /// <summary>
            /// The logo is loaded from resources and disposed after each call. It is 22 mm wide on
            /// entry slips and 23 or 29 mm otherwise, depending on paper width, and its height
            /// keeps the aspect ratio.
            /// </summary>
            internal void Logo(bool compact=false) {using(Bitmap logo=ValreDex.Properties.Resources.logo_small){float size=compact?22:(w<60?23:29),height=size*logo.Height/logo.Width;if(draw)g.DrawImage(logo,x+(w-size)/2,Y,size,height);Y+=height+1;}}
            internal void Identity(IDictionary<string,string> data) { string title=PrintReceipt.SlipTitle(data); if(title.Length==0)return; bool pass=title.StartsWith("VEHICLE PASS",StringComparison.Ordinal); float titleTop=Y; Y+=1.5f; using(var font=Arial(title.Length>20?(w<60?9:13):(w<60?12:15))) Y+=Text(title,font,x+.5f,Y,w-1f,StringAlignment.Center)+.4f; Line(PrintReceipt.SlipPhase(data)+(pass && PrintReceipt.PassNumber(data).Length>0?" · Pass #"+PrintReceipt.PassNumber(data):""),false,true,true); Y+=1; if(draw)using(var pen=new Pen(Color.Black,pass?.4f:.2f)){g.DrawRectangle(pen,x,titleTop,w,Y-titleTop); if(pass){g.DrawLine(pen,x,titleTop+.7f,x+w,titleTop+.7f);g.DrawLine(pen,x,Y-.7f,x+w,Y-.7f);}} Y+=1; }
            /// <summary>
            /// Reserves a white square of 28 mm, or the width minus 6 mm when that is smaller. The
            /// code is drawn 2.5 mm inside each edge with nearest-neighbour scaling so its modules
            /// stay sharp, and the previous interpolation mode is put back.
            /// </summary>
            internal void Qr(string serial){if(serial.Length==0)return;float size=Math.Min(28f,w-6f);Y+=2;if(draw)using(var image=BarcodeDrawFactory.CodeQr.Draw(serial,180)){var mode=g.InterpolationMode;g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;g.FillRectangle(Brushes.White,x+(w-size)/2,Y,size,size);g.DrawImage(image,x+(w-size)/2+2.5f,Y+2.5f,size-5f,size-5f);g.InterpolationMode=mode;}Y+=size+2;}
            public void Dispose() { body.Dispose(); small.Dispose(); bold.Dispose(); heading.Dispose(); }
        }
    }
    internal static class ServerBookingTime
    {
        internal const string Header="X-ValreDex-Time"; internal const string Version="server-v1";
        /// <summary>
        /// Returns true only for https on one of the two fixed hosts with the staff API path
        /// prefix; a null URI gives false.
        /// </summary>
        internal static bool IsParkingApi(Uri uri) { return uri!=null&&uri.Scheme=="https"&&(uri.Host=="parking-api.example"||uri.Host=="www.parking-api.example")&&uri.AbsolutePath.StartsWith("/digital-parking/staff/api/",StringComparison.Ordinal); }
        /// <summary>
        /// A missing, zero or negative epoch, or one that Timestamp cannot convert, gives an empty
        /// string instead of an exception.
        /// </summary>
        internal static string Format(long? epoch) { if(!epoch.HasValue||epoch.Value<=0)return ""; try { return PrintReceipt.Timestamp(epoch.Value); } catch(ArgumentOutOfRangeException) { return ""; } catch(OverflowException) { return ""; } }
        /// <summary>
        /// Sets the server_time_required marker to the direction. On entry, in_time is always
        /// written; on exit it is written only when an arrival is given, so an existing value
        /// survives. out_time is cleared on entry. Example: In with a null arrival writes an empty
        /// in_time, which RequireReceiptTimes then rejects.
        /// </summary>
        internal static void Apply(Dictionary<string,string> data,long? arrival,long? departure,string direction) { if(direction!="In"&&direction!="Out")throw new ArgumentException("Invalid receipt direction."); data["server_time_required"]=direction; if(direction=="In"||arrival.HasValue)data["in_time"]=Format(arrival); data["out_time"]=direction=="Out"?Format(departure):""; }
        /// <summary>
        /// Data without the marker passes unchecked. With the marker, in_time must be non-blank,
        /// and for Out, out_time must be non-blank too.
        /// </summary>
        internal static void RequireReceiptTimes(IDictionary<string,string> data) { string direction,in_time,out_time; if(!data.TryGetValue("server_time_required",out direction))return; if(!data.TryGetValue("in_time",out in_time)||string.IsNullOrWhiteSpace(in_time)||(direction=="Out"&&(!data.TryGetValue("out_time",out out_time)||string.IsNullOrWhiteSpace(out_time))))throw new InvalidOperationException("Saved server time is unavailable. Check this booking in History; do not repeat IN/OUT."); }
    }

    /// <summary>
    /// Holds one copy of slip data, returned only for the same vendor and staff ids; each Save
    /// replaces it.
    /// </summary>
    internal sealed class ReceiptCopy
    {
        Dictionary<string, string> saved; int vendor, staff;
        internal void Save(Dictionary<string, string> data, int vendorId, int staffId)
        {
            // A missing or blank booking_id is refused before anything is stored.
            if (data == null || !data.ContainsKey("booking_id") || string.IsNullOrWhiteSpace(data["booking_id"])) throw new InvalidOperationException("Receipt booking reference is missing.");
            saved = new Dictionary<string, string>(data); vendor = vendorId; staff = staffId;
        }
        /// <summary>
        /// Returns a fresh copy each time, so callers cannot change the stored data. A mismatched
        /// id, or no saved data, gives null.
        /// </summary>
        internal Dictionary<string, string> Read(int vendorId, int staffId) { return saved != null && vendor == vendorId && staff == staffId ? new Dictionary<string, string>(saved) : null; }
    }
    static class EntryTicket
    {
    /// <summary>
    /// Accepts 1 to 20 digits after trimming, as long as they are not all zeros. Leading zeros are
    /// kept, so "0042" is valid but does not match "42" in Matches. Invalid input gives null.
    /// </summary>
    internal static string Serial(string input)=>(input??"").Trim() is string value && Regex.IsMatch(value,"^[0-9]{1,20}$") && value.Any(c=>c!='0')?value:null;
    /// <summary>
    /// Both values must be valid and equal, so two invalid values never match.
    /// </summary>
    internal static bool Matches(string requested,string returned)=>Serial(requested)!=null&&string.Equals(Serial(requested),Serial(returned),StringComparison.Ordinal);
    /// <summary>
    /// A missing JSON field casts to null and fails its check. The booking must be In, have a
    /// positive booking_id of up to 20 digits, have a non-blank vehicle number and type, and have
    /// non-negative total and due prices with due no greater than total.
    /// </summary>
    internal static bool ActiveBooking(string serial,Newtonsoft.Json.Linq.JObject data)=>data!=null&&Matches(serial,(string)data["serial_number"])&&string.Equals((string)data["vehicle_status"],"In",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch((string)data["booking_id"]??"","^[1-9][0-9]{0,19}$")&&!string.IsNullOrWhiteSpace((string)data["vehicle_number"])&&!string.IsNullOrWhiteSpace((string)data["vehicle_type"])&&Number((string)data["total_parking_price"],out decimal total)&&Number((string)data["due_parking_price"],out decimal due)&&due<=total;
    /// <summary>
    /// Parses with invariant culture and also rejects negative numbers.
    /// </summary>
    static bool Number(string value,out decimal number)=>decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out number)&&number>=0;
        internal sealed class FareRow{public string Label{get;set;} public string Amount{get;set;}}
        /// <summary>
        /// Keys that equal the vehicle type after trimming, ignoring case, all match, and their
        /// lists are merged in order. Each row needs a non-negative amount. A max row becomes a
        /// 24-hour charge unless it is zero, and bs_fare and per_hr rows need valid hours with end
        /// not before start. Example: per_hr from "1" to "3.50" at "20" gives "1-3.5 hours / hour"
        /// and "20.00". Other kinds are skipped.
        /// </summary>
        internal static string CaptureFare(Dictionary<string,List<FareInfo>> rates,string vehicleType)
        {
            var selectedRows=(rates??new Dictionary<string,List<FareInfo>>()).Where(pair=>string.Equals(pair.Key?.Trim(),vehicleType?.Trim(),StringComparison.OrdinalIgnoreCase)).SelectMany(pair=>pair.Value??new List<FareInfo>()).Where(rate=>rate!=null);
            var rows=new List<FareRow>();
            foreach(var rate in selectedRows)
            {
                decimal amount,start,end;if(!Number(rate.amount,out amount))continue;string kind=(rate.hr_status??"").Trim().ToLowerInvariant(),label;
                if(kind=="max"){if(amount==0)continue;label="24-hour charge";}
                else if((kind=="bs_fare"||kind=="per_hr")&&Number(rate.initial_hr,out start)&&Number(rate.ending_hr,out end)&&end>=start)label=start.ToString("0.##",CultureInfo.InvariantCulture)+"-"+end.ToString("0.##",CultureInfo.InvariantCulture)+" hours"+(kind=="per_hr"?" / hour":" (base)");
                else continue;rows.Add(new FareRow{Label=label,Amount=amount.ToString("0.00",CultureInfo.InvariantCulture)});
            }
            // This JSON list has the shape that ReadFare parses back.
            return Newtonsoft.Json.JsonConvert.SerializeObject(rows);
        }

        internal static List<FareRow> ReadFare(string snapshot)
        {
            // A blank snapshot, or one over 32000 characters, gives an empty list without parsing.
            if(string.IsNullOrWhiteSpace(snapshot)||snapshot.Length>32000) return new List<FareRow>();
            // A row is kept only with a non-blank label of at most 100 characters and a
            // non-negative invariant amount. Malformed JSON yields an empty list, so Render falls
            // back to price_list.
            try{return (Newtonsoft.Json.JsonConvert.DeserializeObject<List<FareRow>>(snapshot)??new List<FareRow>()).Where(row=>row!=null&&!string.IsNullOrWhiteSpace(row.Label)&&row.Label.Length<=100&&decimal.TryParse(row.Amount,NumberStyles.Number,CultureInfo.InvariantCulture,out decimal amount)&&amount>=0).ToList();}
            catch(Newtonsoft.Json.JsonException){return new List<FareRow>();}
        }
    }
}
