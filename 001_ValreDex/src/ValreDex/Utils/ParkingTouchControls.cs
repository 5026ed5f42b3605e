/*
 * Provides the WinForms pieces of a parking counter: embedded vehicle pictures scaled to fit, a
 * receipt model built from raw lane and payment strings, a self-dismissing confirmation panel, a
 * rounded field surface, and a staff history page built around a grid the caller supplies. For a
 * receipt, Create cleans the inputs and works out the paid, pending, status and reference text,
 * and Visit adds the serial and times. Show then looks through the page's control tree for a
 * ConfirmationCard and also sends the receipt to the customer display. The card lays itself out
 * again on every resize and shrinks each label's font until the text fits. HistoryPage expects
 * Loading before the grid is bound and Ready or Error afterwards, and its empty and count text
 * depend on both its loading and loaded flags.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ValreDex.Utils
{
    /// <summary>Embedded 3D vehicle pictures and their aspect-preserving fit.</summary>
    internal static class VehicleImages
    {
        /// <summary>
        /// Lazy loads each picture once, on first use, and then shares it. Load copies the decoded
        /// image into a new Bitmap, so the picture stays usable after its resource stream and
        /// source image are disposed.
        /// </summary>
        static readonly Lazy<Image> Car=new Lazy<Image>(()=>Load("ValreDex.VehicleCar3D"));
        static readonly Lazy<Image> Bike=new Lazy<Image>(()=>Load("ValreDex.VehicleBike3D"));

        static Image Load(string name)
        {
            using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using(var source=Image.FromStream(stream)) return new Bitmap(source);
        }

        /// <summary>
        /// The match is case-sensitive. "bike" gives the bike picture, and both "car" and "welcome"
        /// give the car picture. Any other value, including null, gives null, so callers must cope
        /// with having no picture.
        /// </summary>
        internal static Image ForKind(string kind)
        {
            return kind=="bike"?Bike.Value:kind=="car"||kind=="welcome"?Car.Value:null;
        }

        /// <summary>
        /// Converts a vehicle type to an icon kind through VehicleIcon, then picks the picture for
        /// that kind.
        /// </summary>
        internal static Image ForType(string type)
        {
            return ForKind(Payments.CustomerPaymentScreen.VehicleIcon(type));
        }

        /// <summary>
        /// Uses the smaller of the two scale ratios, so the whole image fits with its proportions
        /// kept, then centres it. Example: a 400x200 image in a 100x100 area gives ratios 0.25 and
        /// 0.5. It uses 0.25, so the image is drawn at 100x50, offset 25 down from the area's top.
        /// </summary>
        internal static RectangleF Fit(Image image,RectangleF area)
        {
            float ratio=Math.Min(area.Width/image.Width,area.Height/image.Height);
            float width=image.Width*ratio,height=image.Height*ratio;
            return new RectangleF(area.X+(area.Width-width)/2,area.Y+(area.Height-height)/2,width,height);
        }
    }

    /// <summary>A customer's receipt, shown on the counter card and the customer display.</summary>
    internal sealed class ParkingConfirmation
    {
        /// <summary>
        /// These are filled by Create and hold text that is ready to display, not raw values.
        /// </summary>
        internal string Direction;internal string Plate;internal string VehicleType;internal string Amount;
        internal string Method;internal string Status;internal string Reference;
        internal string ReferenceLabel;
        /// <summary>
        /// Serial and the two times show a dash until Visit fills them. VisitText joins them into
        /// three lines for the card's visit label.
        /// </summary>
        internal string Serial="—";internal string InTime="—";internal string OutTime="—";internal string VisitText
        {get{return "Serial: "+Serial+"\nIN: "+InTime+"\nOUT: "+OutTime;}}
        /// <summary>
        /// Changes the receipt it is given and returns that same instance, so it can wrap a Create
        /// call directly.
        /// </summary>
        internal static ParkingConfirmation Visit(ParkingConfirmation receipt,string serial,
            string arrival,string departure)
        {
            receipt.Serial=Display(serial);receipt.InTime=Display(arrival);receipt.OutTime=Display(departure);
            return receipt;
        }
        /// <summary>
        /// Blank or whitespace input becomes a dash. Any other value is put on one line and cut to
        /// 80 characters.
        /// </summary>
        static string Display(string value)
        {
            return string.IsNullOrWhiteSpace(value)?"—":Clean(value,80);
        }

        /// <summary>
        /// Create sets these flags. Both stay false when the amount is missing or nothing is due.
        /// The card reads Pending to choose its warning colours.
        /// </summary>
        internal bool Paid;internal bool Pending;
        internal string Heading {get {return "Vehicle "+Direction+" recorded";}}
        internal string PaymentCaption {get {return (Paid?"Paid by ":"Payment · ")+Method;}}
        internal string ReferenceText {get {return ReferenceLabel+": "+Reference;}}
        /// <summary>
        /// Null becomes empty, and carriage returns and line feeds become spaces, so the text fits
        /// one label line. Trimming happens before the length cut, so surrounding spaces don't use
        /// up the limit.
        /// </summary>
        internal static string Clean(string value,int limit=120)
        {
            value=(value??"").Replace('\r',' ').Replace('\n',' ').Trim();
            return value.Length>limit?value.Substring(0,limit):value;
        }
        internal static ParkingConfirmation Create(string lane,string plate,string type,string amount,
            string method,bool verified,string transaction,string booking)
        {
            // The amount is parsed in invariant culture with NumberStyles.Number, so "1,250.50"
            // parses as 1250.50. Text that doesn't parse and negative amounts are both treated as
            // "no amount".
            decimal due; bool hasAmount=decimal.TryParse(amount,NumberStyles.Number,
                CultureInfo.InvariantCulture,out due)&&due>=0m;
            // The method is cut to 24 characters and then mapped without regard to case to a
            // display name. "staff" is shown as "Pass", and any other text is kept as typed.
            string selected=Clean(method,24);
            selected=selected.Equals("upi",StringComparison.OrdinalIgnoreCase)?"UPI"
                :selected.Equals("fastag",StringComparison.OrdinalIgnoreCase)?"FASTag"
                :selected.Equals("cash",StringComparison.OrdinalIgnoreCase)?"Cash"
                :selected.Equals("staff",StringComparison.OrdinalIgnoreCase)?"Pass":selected;
            // Only the exact string "OUT" gives OUT; anything else is shown as IN. The amount uses
            // en-IN N2 formatting, which groups digits the Indian way, so 125000 becomes "₹
            // 1,25,000.00".
            var result=new ParkingConfirmation{Direction=lane=="OUT"?"OUT":"IN",Plate=Clean(plate,40).ToUpperInvariant(),
                VehicleType=Clean(type,48),Method=string.IsNullOrEmpty(selected)?"Not specified":selected,
                Amount=hasAmount?"₹ "+due.ToString("N2",CultureInfo.GetCultureInfo("en-IN")):"—"};
            // Cash counts as paid without verification, while any other method needs verified.
            // Example: UPI for 50 without verification gives Paid false, Pending true and "Payment
            // confirmation pending". FASTag in the same case gives "Bank confirmation pending".
            result.Paid=hasAmount&&due>0m&&(selected=="Cash"||verified);
            result.Pending=hasAmount&&due>0m&&!result.Paid;
            result.Status=!hasAmount?"Amount not available":due==0m?"No payment due":
                result.Paid?"Payment received":selected=="FASTag"?"Bank confirmation pending":"Payment confirmation pending";
            // A transaction of "0" counts as none. When there is no transaction, the booking is
            // used, unless it is empty or "0", in which case the reference reads "Not available".
            // An unverified FASTag transaction is labelled as a bank request ID instead of a
            // transaction ID.
            transaction=Clean(transaction,120);booking=Clean(booking,80);
            bool tx=!string.IsNullOrEmpty(transaction)&&transaction!="0";
            result.ReferenceLabel=tx?(selected=="FASTag"&&!verified?"Bank request ID":"Transaction ID"):"Receipt / booking";
            result.Reference=tx?transaction:(string.IsNullOrEmpty(booking)||booking=="0"?"Not available":booking);
            return result;
        }

        /// <summary>Shows the receipt on the page's confirmation card and on the customer display.</summary>
        internal static void Show(Control page,ParkingConfirmation receipt,bool showLed=true)
        {
            try{var card=Find(page);if(card!=null)card.Present(receipt);}catch{}
            try{Payments.CustomerDisplay.Completed(receipt,showLed);}catch{}
        }

        /// <summary>
        /// Searches depth-first, checking the root before its children, and returns the first card
        /// found, or null if there is none.
        /// </summary>
        static ConfirmationCard Find(Control root)
        {
            var card=root as ConfirmationCard;if(card!=null)return card;
            foreach(Control child in root.Controls){var found=Find(child);if(found!=null)return found;}
            return null;
        }
    }

    /// <summary>Large, sunlight-readable journey completion that dismisses itself.</summary>
    internal sealed class ConfirmationCard : Panel
    {
        private readonly Label title,plate,amount,method,status,reference,visit,thanks;private readonly Button next;
        /// <summary>
        /// Hides the card 18 seconds after it is presented unless the timer is restarted.
        /// </summary>
        private readonly System.Windows.Forms.Timer dismiss=new System.Windows.Forms.Timer{Interval=18000};
        internal ConfirmationCard()
        {
            // Starts hidden with the green "settled" background. Present shows it and may switch
            // it to the amber pending colour.
            Name="ParkingConfirmation";Tag="modern-ui";BackColor=Color.FromArgb(235,249,244);Visible=false;
            title=Label("",12f,LightTheme.MenuColor("vehiclein"));plate=Label("",26f,LightTheme.Ink);
            amount=Label("",30f,LightTheme.Ink);method=Label("",14f,LightTheme.MenuColor("upi"));
            status=Label("",11f,LightTheme.Muted);reference=Label("",10f,LightTheme.Muted);
            thanks=Label("Thank you!",23f,LightTheme.MenuColor("vehiclein"));
            visit=Label("",11f,LightTheme.Ink);visit.Name="ConfirmationVisit";
            next=new Button{Text="Next vehicle",Name="DismissConfirmation",FlatStyle=FlatStyle.Flat,
                BackColor=Color.White,ForeColor=LightTheme.Ink,Font=new Font("Segoe UI",11f,FontStyle.Bold),
                Cursor=Cursors.Hand};next.FlatAppearance.BorderColor=LightTheme.Border;Controls.Add(next);
            // The button and the timer both call HideReceipt. Resizing repeats the whole layout,
            // including the font fitting.
            next.Click+=(s,e)=>HideReceipt();dismiss.Tick+=(s,e)=>HideReceipt();SizeChanged+=(s,e)=>Fit();
        }

        /// <summary>
        /// Adds each label to Controls in creation order, so all eight labels belong to the panel
        /// before Fit positions them.
        /// </summary>
        private Label Label(string text,float size,Color color)
        {
            var item=new Label{Text=text,Font=new Font("Segoe UI",size,FontStyle.Bold),ForeColor=color,
                BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleCenter,AutoSize=false};
            Controls.Add(item);return item;
        }

        internal void Present(ParkingConfirmation receipt)
        {
            title.Text="✓  "+receipt.Heading;plate.Text=receipt.Plate;amount.Text=receipt.Amount;method.Text=receipt.PaymentCaption;
            status.Text=receipt.Status;reference.Text=receipt.ReferenceText;visit.Text=receipt.VisitText;
            thanks.Text="Thank you!";
            // Pending receipts get an amber background and a brown status line, and all others get
            // green tones, so an unconfirmed payment stands out.
            BackColor=receipt.Pending?Color.FromArgb(255,247,231):Color.FromArgb(235,249,244);
            status.ForeColor=receipt.Pending?Color.FromArgb(151,91,16):Color.FromArgb(12,117,83);
            // Stopping before starting resets the countdown, so each new receipt gets the full 18
            // seconds even if an older one was still showing.
            Visible=true;BringToFront();Fit();dismiss.Stop();dismiss.Start();
        }

        internal void HideReceipt(){dismiss.Stop();Visible=false;}

        /// <summary>
        /// Leaves a 14-pixel margin on each side, keeps the width at least 1, then shrinks the font
        /// from max toward 9 points.
        /// </summary>
        private void Box(Label label,int top,int height,float max)
        {
            label.SetBounds(14,top,Math.Max(1,Width-28),height);FitText(label,max,9f);
        }

        /// <summary>
        /// Tries sizes from maximum down in 0.5-point steps, measuring the wrapped text at the
        /// label's width minus 4, and stops at the first size that fits both height and width. If
        /// no size fits, the loop ends at the minimum without measuring it. Example: max 13 and min
        /// 9 tries 13, 12.5 and so on down to 9.5. The font family is always set to Segoe UI, the
        /// style is kept, and the old font is disposed only when the size changes by more than 0.1.
        /// </summary>
        internal static void FitText(Label label,float maximum,float minimum)
        {
            float size=maximum;
            while(size>minimum)
            {
                using(var probe=new Font("Segoe UI",size,label.Font.Style))
                {
                    var measured=TextRenderer.MeasureText(label.Text,probe,new Size(Math.Max(1,label.Width-4),
                        int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
                    if(measured.Height<=label.Height&&measured.Width<=label.Width)break;
                }
                size-=.5f;
            }
            if(Math.Abs(label.Font.Size-size)>.1f)
            {var old=label.Font;label.Font=new Font("Segoe UI",size,old.Style);old.Dispose();}
        }

        /// <summary>
        /// Leaves 62 pixels at the bottom for the 36-pixel button placed 48 pixels above the bottom
        /// edge. The height fractions add up to 1.00 of the rest. Example: a Height of 462 gives
        /// h=400 and rows of 32, 48, 48, 32, 32, 60, 88 and 60. The three arrays are matched by
        /// index, so their order must stay the same.
        /// </summary>
        private void Fit()
        {
            int y=9,h=Math.Max(1,Height-62);
            int[] heights={(int)(h*.08),(int)(h*.12),(int)(h*.12),(int)(h*.08),(int)(h*.08),(int)(h*.15),(int)(h*.22),(int)(h*.15)};
            Label[] labels={title,plate,amount,method,status,reference,visit,thanks};
            float[] sizes={13f,26f,32f,15f,12f,11f,11f,22f};
            for(int index=0;index<labels.Length;index++){int height=heights[index];Box(labels[index],y,height,sizes[index]);y+=height;}
            next.SetBounds(18,Math.Max(0,Height-48),Math.Max(1,Width-36),36);
        }

        /// <summary>
        /// The timer is owned by the card and is disposed with it.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)dismiss.Dispose();base.Dispose(disposing);}
    }

    /// <summary>A premium field surface with visible edge and calm focus emphasis.</summary>
    internal sealed class ParkingFieldSurface:Panel
    {
        /// <summary>
        /// Callers set FocusedInput and Fill. Focus replaces the edge with a 2-pixel accent pen.
        /// </summary>
        internal bool FocusedInput;
        internal Color Fill=LightTheme.Canvas;
        internal Color Edge=LightTheme.Border;
        internal ParkingFieldSurface()
        {
            DoubleBuffered=true;ResizeRedraw=true;BackColor=Color.White;Tag="modern-ui";
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Skips the rounded drawing when the panel is too small to hold an 8-pixel corner
            // shape.
            if(Width<20||Height<16)return;
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // The rectangle is inset by 1 and shrunk by 3, so a 2-pixel pen still draws inside the
            // client area.
            using(var path=SurfaceCard.Shape(new Rectangle(1,1,Width-3,Height-3),8))
            using(var fill=new SolidBrush(Fill))
            using(var edge=new Pen(FocusedInput?LightTheme.Accent:Edge,FocusedInput?2f:1f))
            {
                e.Graphics.FillPath(fill,path);e.Graphics.DrawPath(edge,path);
            }
        }
    }

    /// <summary>Native staff history with decisive, always-visible states.</summary>
    internal sealed class HistoryPage:TableLayoutPanel
    {
        private readonly DataGridView grid;private readonly Label count,empty,detail,feedback;
        /// <summary>
        /// loading is true from Loading until Ready or Error. loaded becomes true at the first
        /// finished data binding and is never reset.
        /// </summary>
        private bool loading;private bool loaded;

        /// <summary>
        /// Takes over the controls it is given: the grid, date pickers, search button and loader
        /// are moved into this layout, and the page adds itself to root on top of the other
        /// controls.
        /// </summary>
        internal HistoryPage(Control root,DataGridView records,DateTimePicker from,DateTimePicker to,
            Button search,PictureBox loader)
        {
            Name="HistoryFitPage";Tag="modern-ui";Dock=DockStyle.Fill;
            // Five rows: a 58-pixel header, a 92-pixel filter card, a 40-pixel feedback line, the
            // grid filling the remaining space, and a 95-pixel details strip.
            Padding=new Padding(18,12,18,14);BackColor=LightTheme.Canvas;ColumnCount=1;RowCount=5;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            foreach(int height in new[]{58,92,40})RowStyles.Add(new RowStyle(SizeType.Absolute,height));
            RowStyles.Add(new RowStyle(SizeType.Percent,100));RowStyles.Add(new RowStyle(SizeType.Absolute,95));

            var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));
            header.Controls.Add(Text("Vehicle history",24,true,LightTheme.Ink),0,0);
            count=Text("Parking records",11,true,LightTheme.MenuColor("history"));
            count.TextAlign=ContentAlignment.MiddleRight;header.Controls.Add(count,1,0);Controls.Add(header,0,0);

            var controls=new SurfaceCard{Dock=DockStyle.Fill,Padding=new Padding(16,10,16,10),
                Margin=new Padding(0,0,0,8)};
            var fields=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty,
                BackColor=Color.White};
            fields.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,28));
            DateField(fields,from,"From date",0);DateField(fields,to,"To date",1);
            // The caller's search button is moved into the third column and restyled, so its
            // existing click handlers are kept.
            search.Parent=fields;fields.SetCellPosition(search,new TableLayoutPanelCellPosition(2,0));
            search.Visible=true;search.Dock=DockStyle.Fill;search.Margin=new Padding(12,21,0,3);
            search.Text="View records";search.Font=new Font("Segoe UI",11f,FontStyle.Bold);
            search.FlatStyle=FlatStyle.Flat;search.FlatAppearance.BorderSize=0;
            search.BackColor=LightTheme.MenuColor("history");search.ForeColor=Color.White;search.UseVisualStyleBackColor=false;
            controls.Controls.Add(fields);Controls.Add(controls,0,1);

            feedback=Text("Choose a date range, then select View records.",11f,false,LightTheme.Muted);
            feedback.Name="HistoryFeedback";Controls.Add(feedback,0,2);
            var content=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=Padding.Empty};
            Controls.Add(content,0,3);
            // Clears the grid's existing columns and turns off column generation, so only the
            // columns added below appear, each bound through DataPropertyName.
            grid=records;grid.Parent=content;grid.Dock=DockStyle.Fill;grid.Visible=true;grid.Tag="modern-ui";
            grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.ReadOnly=true;
            grid.MultiSelect=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
            grid.RowHeadersVisible=false;grid.AutoGenerateColumns=false;grid.Columns.Clear();
            grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;grid.AllowUserToResizeRows=false;
            grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;
            grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.GridColor=LightTheme.Border;
            grid.EnableHeadersVisualStyles=false;grid.Font=new Font("Segoe UI",11f);
            grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",10f,FontStyle.Bold),
                ForeColor=LightTheme.Muted,BackColor=Color.FromArgb(235,241,250),Padding=new Padding(8),
                WrapMode=DataGridViewTriState.True};
            grid.ColumnHeadersHeight=46;grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // The header's selection colours match its normal colours, so a header cell never
            // looks selected.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=grid.ColumnHeadersDefaultCellStyle.BackColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor=LightTheme.Ink;
            grid.DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",11f),ForeColor=LightTheme.Ink,
                BackColor=Color.White,SelectionBackColor=Color.FromArgb(230,237,255),SelectionForeColor=LightTheme.Ink,
                Padding=new Padding(8,10,8,10),WrapMode=DataGridViewTriState.True,NullValue="—"};
            grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(248,250,254);grid.RowTemplate.MinimumHeight=54;
            // Fill weights are relative widths in Fill mode, and the minimum widths stop columns
            // from collapsing on narrow screens.
            Column("vehicle_number","Vehicle",235,145);Column("vehicle_status","Status",95,75);
            Column("base_fare_amount","Amount",110,85);Column("Duration","Duration",120,80);
            Column("qr_type","Booking type",150,100);Column("id","Receipt",95,65);
            grid.Columns.Add(new DataGridViewButtonColumn{Name="camera_photos",HeaderText="IN / OUT",Text="Photos",
                UseColumnTextForButtonValue=true,FillWeight=95,MinimumWidth=75});
            // Ignores the header row and all columns except the photos column. It makes the
            // clicked row current first, so Value reads that row's receipt and plate, not the row
            // selected before.
            grid.CellContentClick+=(s,e)=>{
                if(e.RowIndex<0||grid.Columns[e.ColumnIndex].Name!="camera_photos")return;
                grid.CurrentCell=grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
                using(var viewer=new Hardware.BookingPhotosForm(Value("id"),Value("vehicle_number")))
                    viewer.ShowDialog(FindForm());
            };
            grid.Columns["vehicle_number"].DefaultCellStyle.Font=new Font("Segoe UI",12f,FontStyle.Bold);
            // The currency pattern applies when the bound amount is numeric; a string value is
            // shown as it is.
            grid.Columns["base_fare_amount"].DefaultCellStyle.Format="₹ #,##0.00";
            grid.Columns["base_fare_amount"].DefaultCellStyle.Font=new Font("Segoe UI",12f,FontStyle.Bold);
            grid.Columns["base_fare_amount"].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;
            grid.Columns["vehicle_status"].DefaultCellStyle.Font=new Font("Segoe UI",11f,FontStyle.Bold);
            // "Out" is shown in amber and "In" in green, ignoring case. Any other status is muted.
            // Selected rows keep ink-coloured text so it stays readable on the selection colour.
            grid.CellFormatting+=(s,e)=>{
                if(e.RowIndex<0||grid.Columns[e.ColumnIndex].Name!="vehicle_status")return;
                string state=Convert.ToString(e.Value);
                Color color=state.Equals("Out",StringComparison.OrdinalIgnoreCase)?Color.FromArgb(175,87,22):
                    state.Equals("In",StringComparison.OrdinalIgnoreCase)?Color.FromArgb(10,125,91):LightTheme.Muted;
                e.CellStyle.ForeColor=color;e.CellStyle.SelectionForeColor=LightTheme.Ink;
            };
            // The placeholder sits on top of the grid in the same panel and hides it while it is
            // visible.
            empty=Text("Your parking records appear here\nSelect a date range to get started.",
                15f,false,LightTheme.Muted);empty.Name="HistoryEmpty";empty.TextAlign=ContentAlignment.MiddleCenter;
            content.Controls.Add(empty);empty.BringToFront();
            detail=Text("Select a record to see customer, staff and visit details.",11f,false,LightTheme.Muted);
            detail.Name="HistoryDetail";detail.Padding=new Padding(12,8,12,4);
            detail.BackColor=Color.FromArgb(235,241,250);detail.Margin=new Padding(0,10,0,0);
            Controls.Add(detail,0,4);
            loader.Parent=content;loader.Size=new Size(48,48);loader.SizeMode=PictureBoxSizeMode.Zoom;loader.Visible=false;
            // Keeps the 48x48 loader centred and never places it at a negative position when the
            // panel is smaller than the loader.
            content.Resize+=(s,e)=>loader.Location=new Point(Math.Max(0,(content.Width-48)/2),Math.Max(0,(content.Height-48)/2));
            grid.DataBindingComplete+=(s,e)=>{loaded=true;UpdateRows();};
            grid.SelectionChanged+=(s,e)=>Details();
            root.Controls.Add(this);BringToFront();
        }

        /// <summary>
        /// Only builds the label. Callers decide where to add it.
        /// </summary>
        private Label Text(string value,float size,bool bold,Color color)
        {
            return new Label{Text=value,Dock=DockStyle.Fill,AutoSize=false,
                Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color,
                TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
        }

        /// <summary>
        /// A 22-pixel caption row sits above the picker, which is docked to the top and shows day,
        /// short month name and year.
        /// </summary>
        private void DateField(TableLayoutPanel fields,DateTimePicker input,string caption,int col)
        {
            var block=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,BackColor=Color.White,
                Margin=new Padding(0,0,12,0)};
            block.RowStyles.Add(new RowStyle(SizeType.Absolute,22));block.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            block.Controls.Add(Text(caption,10f,true,LightTheme.Muted),0,0);
            input.Parent=block;block.SetCellPosition(input,new TableLayoutPanelCellPosition(0,1));
            input.Visible=true;input.Dock=DockStyle.Top;input.Font=new Font("Segoe UI",12f);
            input.Format=DateTimePickerFormat.Custom;input.CustomFormat="dd MMM yyyy";input.Margin=new Padding(0,2,0,0);
            fields.Controls.Add(block,col,0);
        }

        private void Column(string name,string title,float weight,int minimum)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name=name,DataPropertyName=name,HeaderText=title,
                FillWeight=weight,MinimumWidth=minimum,SortMode=DataGridViewColumnSortMode.Automatic});
        }

        /// <summary>
        /// Looks up the property by name through TypeDescriptor, so it works for any bound row type
        /// that exposes that name. A missing row, a missing property or a blank value all give a
        /// dash.
        /// </summary>
        private string Value(string property)
        {
            object item=grid.CurrentRow==null?null:grid.CurrentRow.DataBoundItem;if(item==null)return "—";
            var descriptor=System.ComponentModel.TypeDescriptor.GetProperties(item)[property];
            object value=descriptor==null?null:descriptor.GetValue(item);
            return string.IsNullOrWhiteSpace(Convert.ToString(value))?"—":Convert.ToString(value);
        }

        private void Details()
        {
            detail.Text=grid.CurrentRow==null?"Select a record to see customer, staff and visit details.":
                "Receipt "+Value("id")+"  ·  "+Value("vehicle_number")+"\nIN: "+Value("vehicle_in_date_time")
                +"    OUT: "+Value("vehicle_out_date_time")+"\nCustomer: "+Value("customer")
                +"    Staff: "+Value("staff_name");
        }

        /// <summary>
        /// The placeholder appears only when no load is running and the grid has no rows. Its "no
        /// records" wording and the record count replace the starting text only after the first
        /// binding has finished.
        /// </summary>
        private void UpdateRows()
        {
            empty.Visible=!loading&&grid.Rows.Count==0;
            empty.Text=loaded?"No records for this date range\nChoose another range and try again.":empty.Text;
            count.Text=loaded?grid.Rows.Count+" records":"Parking records";Details();
        }

        /// <summary>
        /// Hides the placeholder so it can't flash "no records" while the data is still loading.
        /// </summary>
        internal void Loading()
        {loading=true;empty.Visible=false;feedback.Text="Loading parking records…";feedback.ForeColor=LightTheme.Muted;}

        /// <summary>
        /// Reads the row count when it is called, so it belongs after binding has finished.
        /// </summary>
        internal void Ready()
        {
            loading=false;feedback.Text=grid.Rows.Count+" records · Select a row for visit details";
            feedback.ForeColor=LightTheme.Muted;UpdateRows();
        }

        /// <summary>
        /// Shows the message in a warning colour and ends the loading state, so the placeholder can
        /// appear again over an empty grid.
        /// </summary>
        internal void Error(string message)
        {loading=false;feedback.Text=message;feedback.ForeColor=Color.FromArgb(173,71,32);UpdateRows();}
    }

}
