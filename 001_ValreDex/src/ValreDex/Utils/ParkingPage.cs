/*
 * Rebuilds a parking entry or exit screen at runtime: it collects the Designer controls under a
 * root by Name, hides them, then moves the ones it needs into a new table layout. The layout has a
 * header, a field card, a camera card, payment choices, action buttons and a response line. Resize
 * and text-change handlers keep fonts, row heights, column widths and the FASTag status badge
 * fitted. StyleAction and RoundAction colour and custom-paint the buttons. Build needs every
 * control name it looks up to exist somewhere under root, or the dictionary lookup throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValreDex.Utils
{
    static class ParkingPage
    {
        /// <summary>
        /// Builds the entry layout when exit is false and the exit layout when it is true; the flag
        /// picks control names, captions, row counts, colours and thresholds throughout.
        /// </summary>
        internal static void Build(Control root, bool exit)
        {
            // Name-to-control map of every named descendant of root, filled depth-first, so a
            // later control with a repeated Name overwrites the earlier one.
            var controls = new Dictionary<string,Control>();
            // Declared as null first so the anonymous delegate can call itself recursively through
            // the variable.
            Action<Control> collect=null;
            collect=delegate(Control c){ if(!string.IsNullOrEmpty(c.Name))controls[c.Name]=c; foreach(Control child in c.Controls)collect(child); };
            collect(root);
            // Hide Designer children before attaching the new page.
            foreach(Control hide in root.Controls) hide.Visible=false;
            // With AutoSize off, the root keeps its own size, and the scroll settings below decide
            // what happens when the page is taller than the host.
            root.AutoSize=false;
            if(root is ScrollableControl contentHost)
            {
                contentHost.AutoScroll=true;
                // The 550-pixel scroll minimum matches the page MinimumSize, so a host shorter
                // than 550 scrolls instead of squeezing the page; AddTagStatusBadge later raises
                // both together.
                contentHost.AutoScrollMinSize=new Size(0,550);
            }
            // Root of the new UI, two rows: a 52-pixel header and a body that takes the rest;
            // fitHeight can shrink the header to 46.
            var page=new TableLayoutPanel{Name=exit?"VehicleOutFitPage":"VehicleInFitPage",Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,MinimumSize=new Size(0,550),Padding=new Padding(16,6,16,10),Margin=Padding.Empty,BackColor=LightTheme.Canvas,Tag="modern-ui"};
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
            page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,BackColor=LightTheme.Canvas};
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));
            header.Controls.Add(new Label{Text=exit?"Vehicle OUT":"Vehicle IN",Dock=DockStyle.Fill,Font=new Font("Segoe UI",21,FontStyle.Bold),ForeColor=LightTheme.Ink,TextAlign=ContentAlignment.MiddleLeft},0,0);
            header.Controls.Add(new Label{Name="DetectionSource",Text="Source: Waiting for vehicle",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,AutoEllipsis=true,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=LightTheme.Muted,AccessibleName="Vehicle detection source"},1,0);
            // BringToFront puts the new page at the front of root's z-order, ahead of the hidden
            // Designer children.
            page.Controls.Add(header,0,0);root.Controls.Add(page);page.BringToFront();
            var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,BackColor=LightTheme.Canvas};
            // The 69/31 split is only a starting point; fitColumns replaces the second column with
            // an absolute camera width.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,69));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,31));body.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.Controls.Add(body,0,1);
            var card=new SurfaceCard{Dock=DockStyle.Fill,Padding=new Padding(16,10,12,10),Margin=new Padding(0,0,10,0)};
            // Exit has four form rows (fields, payments, actions, response); entry adds a fifth
            // 40-pixel row for the last-saved label.
            var form=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=exit?4:5,Margin=Padding.Empty,BackColor=Color.White};
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            form.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute,80));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
            if(!exit)form.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
            card.Controls.Add(form);body.Controls.Add(card,0,0);
            // Compacts the header, action and response rows when the page is short. For example,
            // an exit page 580 high is below 596, so it is tight: header 46, actions 72, response
            // 44 and card padding 8. An entry page at that height is above 556, so it keeps 52, 80
            // and 58.
            Action fitHeight=delegate{
                bool tight=page.ClientSize.Height<(exit?596:556);
                page.RowStyles[0].Height=tight?46:52;
                form.RowStyles[2].Height=tight?72:80;
                form.RowStyles[3].Height=tight?44:58;
                card.Padding=new Padding(16,tight?8:10,12,tight?8:10);
            };
            page.SizeChanged+=delegate{fitHeight();};fitHeight();
            // Exit uses five rows and entry four; in both the last row holds the FASTag status
            // badge.
            var fields=new TableLayoutPanel{Name="ParkingFields",Dock=DockStyle.Fill,ColumnCount=3,RowCount=exit?5:4,Margin=Padding.Empty};
            foreach(float percent in new[]{40,30,30})fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,percent));
            // Every row except the last shares the height equally: 25% each for exit (100/4) and
            // about 33.3% each for entry (100/3).
            for(int y=0;y<fields.RowCount-1;y++)fields.RowStyles.Add(new RowStyle(SizeType.Percent,100f/(fields.RowCount-1)));
            // The badge row starts at 72 pixels; AddTagStatusBadge grows it when the status text
            // wraps.
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
            form.Controls.Add(fields,0,0);
            // Adds a captioned cell at (col,row) of fields and moves the Designer control named by
            // name into it; the name must be in controls.
            Action<string,string,int,int> add = delegate(string label,string name,int col,int row)
            {
                var cell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0,1,8,1),BackColor=Color.White};
                // Each cell has a fixed 21-pixel caption row above an input row that fills the
                // remaining height.
                cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));cell.RowStyles.Add(new RowStyle(SizeType.Absolute,21));cell.RowStyles.Add(new RowStyle(SizeType.Percent,100));
                cell.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=LightTheme.Muted,Font=new Font("Segoe UI",10f,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty},0,0);
                // Adding the control to cell moves it out of its Designer parent, and it is made
                // visible again after the hide loop above.
                Control input=controls[name];cell.Controls.Add(input,0,1);input.Visible=true;input.Dock=DockStyle.Top;input.Margin=new Padding(0,2,0,0);
                input.Font=new Font("Segoe UI",12f);
                input.Height=32;
                // The plate and due-amount styles below are set after LightTheme.Apply, so Apply
                // cannot override them.
                LightTheme.Apply(input)
                    ;if(name=="txtVehicleNumber"||name=="txtVehicleNumber1")
                {
                    input.Font=new Font("Segoe UI",17,FontStyle.Bold);
                    input.ForeColor=exit?Color.FromArgb(183,88,22):Color.FromArgb(12,122,89);
                }
                // The combo's drop-down list is at least 280 pixels wide, even when the combo
                // itself is narrower.
                if(input is ComboBox vehicleChoices)vehicleChoices.DropDownWidth=Math.Max(280,vehicleChoices.Width);
                if(name=="cmbVehicleType" || name=="txtVehicleType")
                {
                    // The caption is the label added at (0,0) of this cell; the icon sits inside
                    // it, and the 38-pixel left padding moves the caption text past the 36-pixel
                    // icon.
                    var caption=(Label)cell.GetControlFromPosition(0,0);
                    caption.Padding=new Padding(38,0,0,0);
                    var symbol=new PictureBox{Name="VehicleTypeIcon",Size=new Size(36,23),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White,TabStop=false};
                    caption.Controls.Add(symbol);
                    // Builds the lookup text from the displayed text plus, for a combo, its
                    // SelectedValue; Convert.ToString turns a null value into an empty string.
                    // When VehicleImages returns no image, the icon is hidden and the padding goes
                    // back to 0.
                    Action refreshIcon = delegate{
                        string type=input.Text;
                        if(input is ComboBox typeChoices)type += " "+System.Convert.ToString(typeChoices.SelectedValue);
                        symbol.Image=VehicleImages.ForType(type);
                        symbol.Visible=symbol.Image!=null;
                        caption.Padding=new Padding(symbol.Visible?38:0,0,0,0);
                    };
                    input.TextChanged+=delegate{refreshIcon();};
                    if(input is ComboBox choices)choices.SelectedValueChanged+=delegate{refreshIcon();};
                    refreshIcon();
                }
                input.AccessibleName=label;
                // This BackColor is read again when the surrounding surface is created, so the
                // due-amount box is filled with this colour.
                if(name=="txtDueParkingAmount"){input.BackColor=Color.FromArgb(232,243,255);input.ForeColor=LightTheme.Accent;input.Font=new Font("Segoe UI",14,FontStyle.Bold);}
                fields.Controls.Add(cell,col,row);
                // txtInTime gets no boxed surface, because the exit branch later takes it out of
                // its cell and puts a label there instead.
                if(name!="txtInTime")
                {
                    bool plate=name=="txtVehicleNumber"||name=="txtVehicleNumber1";
                    // Plate fields get a light tint and a stronger edge in the entry or exit menu
                    // colour, the due amount keeps its own back colour, and the other fields use
                    // the canvas colour with the standard border.
                    var surface=new ParkingFieldSurface{Name=name+"Surface",Dock=DockStyle.Fill,Margin=new Padding(0,0,0,6),Fill=plate?LightTheme.Tint(exit?LightTheme.MenuColor("vehicleout"):LightTheme.MenuColor("vehiclein"),.96f):name=="txtDueParkingAmount"?input.BackColor:LightTheme.Canvas,Edge=plate?LightTheme.Tint(exit?LightTheme.MenuColor("vehicleout"):LightTheme.MenuColor("vehiclein"),.65f):LightTheme.Border};
                    cell.Controls.Remove(input);surface.Controls.Add(input);cell.Controls.Add(surface,0,1);
                    // The input is placed by hand with SetBounds in fitInput, so docking is
                    // cleared and its background matches the surface fill so the box looks
                    // seamless.
                    input.Dock=DockStyle.None;input.Margin=Padding.Empty;input.Tag="parking-field";input.BackColor=surface.Fill;
                    if(input is TextBox entry)entry.BorderStyle=BorderStyle.None;
                    Action fitInput=delegate{
                        // Re-apply font and vertical centre on every resize so the
                        // input stays centred inside its rounded box.
                        float fontSize=plate?surface.Height>=40?18:surface.Height>=30?14:12:surface.Height>=33?11.5f:10;
                        if(name=="txtTagId")fontSize=9.5f;
                        // The font is replaced only when the size changes by more than 0.1 or is
                        // not bold, and the old font is disposed after the new one is assigned.
                        if(Math.Abs(input.Font.Size-fontSize)>.1f || !input.Font.Bold)
                        {var font=input.Font;input.Font=new Font("Segoe UI",fontSize,FontStyle.Bold);font.Dispose();}
                        // Text boxes and combos use their PreferredHeight; any other control is
                        // capped at 28 pixels or the surface height.
                        int height=input is TextBox textInput?textInput.PreferredHeight:(input is ComboBox choice?choice.PreferredHeight:Math.Min(28,surface.Height));
                        // Centres vertically with a 9-pixel inset on each side. For example, a
                        // surface 40 high holding an input 26 high gives y = 7; the width never
                        // drops below 10.
                        input.SetBounds(9,Math.Max(0,(surface.Height-height)/2),Math.Max(10,surface.Width-18),height);
                    };
                    surface.SizeChanged+=delegate{fitInput();};fitInput();
                    // Mark the surrounding box while the input has focus.
                    input.GotFocus+=delegate{surface.FocusedInput=true;surface.Invalidate();};
                    input.LostFocus+=delegate{surface.FocusedInput=false;surface.Invalidate();};
                }
            };
            // Row 0 holds the vehicle number in column 0, the tag ID in column 1 and the two
            // lookup buttons in column 2.
            add(exit?"Vehicle no. / Ticket QR":"Vehicle Number",exit?"txtVehicleNumber1":"txtVehicleNumber",0,0);
            add("RFID / FASTag ID","txtTagId",1,0);
            // The 25-pixel top margin places the buttons below the level of the 21-pixel caption
            // rows in the cells beside them.
            var actionRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new Padding(0,25,4,4)};
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
            var find=(Button)controls[exit?"btnOutDetails":"btnGetDetail"];
            var scan=(Button)controls["btnScanAgain"];
            foreach(Button action in new[]{find,scan})
            {
                action.Visible=true;action.Dock=DockStyle.Top;action.Height=33;action.Font=new Font("Segoe UI",9,FontStyle.Bold);
                action.Margin=new Padding(0,0,4,0);
                // The find button is styled as primary. RoundAction then sets the border size to 0
                // and draws its own surface.
                StyleAction(action,LightTheme.Accent,action==find);
            }
            find.Text="Get details";scan.Text="Rescan";
            RoundAction(find,LightTheme.Accent,true,"search");RoundAction(scan,LightTheme.Accent,false,"");
            actionRow.Controls.Add(find,0,0);actionRow.Controls.Add(scan,1,0);fields.Controls.Add(actionRow,2,0);
            // The labels shorten on narrow buttons: find shows "Find" below 100 pixels and scan
            // shows "Scan" below 72.
            find.SizeChanged+=delegate{find.Text=find.Width<100?"Find":"Get details";};
            scan.SizeChanged+=delegate{scan.Text=scan.Width<72?"Scan":"Rescan";};
            add("Mobile Number","txtMobileNumber",0,1);add("Vehicle Type",exit?"txtVehicleType":"cmbVehicleType",1,1);add("Booking Type","ddnType",2,1);
            if(exit)
            {
                // The exit page uses txtVehicleNumber1, so the entry page's vehicle field is
                // hidden here.
                controls["txtVehicleNumber"].Visible=false;
                add("Total Parking (₹)","txtTotalParkingAmount",0,2);add("Advance (₹)","txtAdvanceParkingAmount",1,2);add("Due Parking (₹)","txtDueParkingAmount",2,2);
                add("IN time","txtInTime",0,3);add("Serial Number","txtSerialNumer",1,3);add("Company / Pass","txtCompanyName",2,3);
                Control source=controls["txtInTime"];
                // add() put txtInTime straight into its cell, with no surface, so its Parent is
                // that cell.
                TableLayoutPanel cell=(TableLayoutPanel)source.Parent;
                source.Visible=false;
                Label time=new Label{Name="VehicleEntryTime",Dock=DockStyle.Fill,AutoSize=false,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",10f,FontStyle.Bold),ForeColor=LightTheme.Ink,AccessibleName="Vehicle entry time",Margin=Padding.Empty};
                // The source field is kept on root, hidden, so text written to it still raises
                // TextChanged and updates the label.
                cell.Controls.Remove(source);root.Controls.Add(source);source.Visible=false;
                cell.Controls.Add(time,0,1);
                // The source field holds a full date and time, longer than the
                // tile. Display a compact form instead.
                Action showTime=delegate{DateTime parsed;
                    // Text that does not parse under the current culture is shown unchanged, and
                    // blank text is shown as a dash.
                    time.Text=DateTime.TryParse(source.Text,out parsed)?parsed.ToString("dd MMM, hh:mm tt"):(string.IsNullOrWhiteSpace(source.Text)?"—":source.Text);};
                source.TextChanged+=delegate{showTime();};showTime();
                // These Designer fields have no place on the exit page and are hidden explicitly.
                controls["txtParkingType"].Visible=false;controls["txtOutTime"].Visible=false;controls["txtVehicleInBy"].Visible=false;
            }
            else
            {
                add("Advance Amount (₹)","txtAmount",0,2);
                // On entry, the base-fare checkbox sits next to the advance amount in row 2; the
                // 20-pixel top margin lines it up with the inputs below the captions.
                Control baseFare=controls["chkBaseFare"];baseFare.Text="Base Fare";baseFare.Visible=true;baseFare.Dock=DockStyle.Fill;baseFare.Margin=new Padding(0,20,0,0);
                fields.Controls.Add(baseFare,1,2);
            }
            // Must run after fields has its final RowCount, because the badge goes into the last
            // row.
            AddTagStatusBadge(root,page,fields,(Label)controls["lblTagStatus"],exit);
            var cameraPanel=new Hardware.ParkingCameraPanel(exit?"out":"in"){Name="ParkingCamera",Dock=DockStyle.Fill,Margin=Padding.Empty};
            var cameraCard=new SurfaceCard{Dock=DockStyle.Fill,Padding=new Padding(10),Margin=Padding.Empty};
            cameraCard.Controls.Add(cameraPanel);body.Controls.Add(cameraCard,1,0);
            LightTheme.Apply(cameraPanel);
            var confirmation=new ConfirmationCard{Dock=DockStyle.Fill};
            cameraCard.Controls.Add(confirmation);
            // A non-blank vehicle number calls HideReceipt on the confirmation card; clearing the
            // field does not.
            controls[exit?"txtVehicleNumber1":"txtVehicleNumber"].TextChanged+=delegate{if(!string.IsNullOrWhiteSpace(controls[exit?"txtVehicleNumber1":"txtVehicleNumber"].Text))confirmation.HideReceipt();};
            Action fitColumns=delegate{
                // Clamps the camera column to between 270 and 420 pixels of 31% of the body width:
                // 1000 wide gives 310, 700 gives 270, 1500 gives 420. The first column takes what
                // is left.
                int bodyWidth=body.ClientSize.Width,cameraWidth=Math.Max(270,Math.Min(420,(int)(bodyWidth*0.31)));
                body.ColumnStyles[0].SizeType=SizeType.Percent;body.ColumnStyles[0].Width=100;
                body.ColumnStyles[1].SizeType=SizeType.Absolute;body.ColumnStyles[1].Width=cameraWidth;};
            body.SizeChanged+=delegate{fitColumns();};fitColumns();
            var payments=new FlowLayoutPanel{Name="PaymentChoices",Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};
            payments.Controls.Add(new Label{Text="Pay by",Width=56,Height=56,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=LightTheme.Muted});
            foreach(string choice in new[]{"rBtnCash","rBtnUPI","rBtnFastTag","rBtnStaff"})
            {
                var radio=(RadioButton)controls[choice];payments.Controls.Add(radio);
                radio.AutoSize=false;
                // Fixed preferred widths per option; fitPayments repeats the same table when it
                // shrinks them.
                radio.Size=new Size(choice=="rBtnFastTag"?148:choice=="rBtnCash"?100:choice=="rBtnStaff"?94:88,52);
                radio.Margin=new Padding(0,2,4,0);
                // The Pass option is shown only when DrabeVio.Utils.GlobalData.MonthlyPass equals
                // "1".
                radio.Text=choice=="rBtnCash"?"Cash":choice=="rBtnUPI"?"UPI":choice=="rBtnFastTag"?"FASTag":"Pass";radio.Visible=choice!="rBtnStaff"||DrabeVio.Utils.GlobalData.MonthlyPass=="1";
                LightTheme.PaymentIcon(radio,choice);
            }
            Action fitPayments=delegate{
                // Index 0 is always the "Pay by" label, because it was added before the radios.
                Control label=payments.Controls[0];
                label.Width=payments.ClientSize.Width<500?48:56;
                int available=Math.Max(0,payments.ClientSize.Width-label.Width),preferred=0;
                foreach(Control child in payments.Controls)if(child is RadioButton && child.Visible)preferred+=child.Name=="rBtnFastTag"?148:child.Name=="rBtnCash"?100:child.Name=="rBtnStaff"?94:88;
                foreach(Control child in payments.Controls)if(child is RadioButton && child.Visible)
                {
                    int preferredWidth=child.Name=="rBtnFastTag"?148:child.Name=="rBtnCash"?100:child.Name=="rBtnStaff"?94:88;
                    // Shares the available width in proportion to the visible radios' preferred
                    // widths, never above the preferred width and never below 1. Example: Cash,
                    // UPI and FASTag visible (336 total) in a 300-wide panel leave 252 after the
                    // 48-pixel label, so Cash gets 25200/336-4 = 71 pixels.
                    child.Width=Math.Max(1,Math.Min(preferredWidth,preferred==0?preferredWidth:available*preferredWidth/preferred-child.Margin.Horizontal));
                }
            };
            payments.SizeChanged+=delegate{fitPayments();};
            payments.VisibleChanged+=delegate{fitPayments();};
            // Showing or hiding a radio changes the preferred total, so the width is
            // redistributed.
            foreach(Control child in payments.Controls)if(child is RadioButton)child.VisibleChanged+=delegate{fitPayments();};
            form.Controls.Add(payments,0,1);
            var actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Margin=Padding.Empty};
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent,50));actions.RowStyles.Add(new RowStyle(SizeType.Percent,50));
            // Three parallel arrays indexed together; i%2 and i/2 place the buttons in a 2×2 grid:
            // 0 at (0,0), 1 at (1,0), 2 at (0,1), 3 at (1,1).
            string[] names={exit?"btnVehicleOut":"btnVehicleIn","btnOpenDoor","btnPrint",exit?"btnRefresh":"btnImageCapture"};
            string[] buttonTitles={exit?"Confirm OUT":"Confirm IN","Open barrier","Print receipt",exit?"Check FASTag":"Snapshot"};
            string[] icons={exit?"out":"vehiclein","door","print",exit?"refresh":"camera"};
            for(int i=0;i<names.Length;i++)
            {
                var action=(Button)controls[names[i]];actions.Controls.Add(action,i%2,i/2);
                action.Visible=true;action.Dock=DockStyle.Fill;action.Margin=new Padding(0,2,8,4);
                action.Font=new Font("Segoe UI",11,i==0?FontStyle.Bold:FontStyle.Regular);
                action.Text=buttonTitles[i];
                // Only the first, confirm, button is primary and bold; the others get a tinted
                // secondary style in their own tone.
                Color tone=i==0?LightTheme.MenuColor(exit?"vehicleout":"vehiclein"):i==1?LightTheme.MenuColor("door"):i==2?LightTheme.Muted:LightTheme.MenuColor("fasttag");
                StyleAction(action,tone,i==0);
                RoundAction(action,tone,i==0,icons[i]);
            }
            form.Controls.Add(actions,0,2);
            var response=new TableLayoutPanel{Name="PaymentResponse",Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new Padding(0,4,8,0),BackColor=LightTheme.Canvas,Padding=new Padding(4)};
            response.RowStyles.Add(new RowStyle(SizeType.Percent,100));response.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,30));response.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // The Designer signal image and message control move into the response row; the
            // message fills the column to the right of the 30-pixel icon column.
            var signal=(PictureBox)controls["picBoxSignal"];response.Controls.Add(signal,0,0);signal.Dock=DockStyle.Fill;signal.Visible=true;signal.SizeMode=PictureBoxSizeMode.Zoom;
            var message=controls["lblMessage"];response.Controls.Add(message,1,0);message.Dock=DockStyle.Fill;message.Visible=true;message.AutoSize=false;
            message.Font=new Font("Segoe UI",12,FontStyle.Bold);message.BackColor=LightTheme.Canvas;
            message.AccessibleName="Payment and vehicle response";
            // Turned into a read-only, scrollable multi-line log only when the message control is
            // a TextBox.
            if(message is TextBox log)
            {
                log.Multiline=true;log.ReadOnly=true;log.WordWrap=true;log.ScrollBars=ScrollBars.Vertical;log.BorderStyle=BorderStyle.None;
            }
            form.Controls.Add(response,0,3);
            if(!exit)
                form.Controls.Add(new Label{Name="LastSavedEntry",Dock=DockStyle.Fill,Margin=new Padding(0,4,8,0),AutoSize=false,AutoEllipsis=true,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Color.FromArgb(20,120,65),TextAlign=ContentAlignment.MiddleLeft,AccessibleName="Last successfully saved vehicle entry"},0,4);
            // Applied once the whole tree is in place, so the theme reaches every new and moved
            // control.
            LightTheme.Apply(root);
            Control loader=controls["imgLoader"];root.Controls.Add(loader);loader.BringToFront();loader.Visible=false;
            // Keeps the loader centred on each resize: root 800×600 with a 100×100 loader puts it
            // at (350,250), clamped at 0 when root is smaller.
            root.Resize+=delegate{loader.Location=new Point(Math.Max(0,(root.Width-loader.Width)/2),Math.Max(0,(root.Height-loader.Height)/2));};
        }

        /// <summary>
        /// Moves the Designer status label into a full-width badge in the last field row. It
        /// recolours and resizes the badge whenever the label's text, colour or the badge width
        /// changes.
        /// </summary>
        static void AddTagStatusBadge(Control root,Control page,TableLayoutPanel fields,Label status,bool exit)
        {
            var badge=new SurfaceCard{Name="TagStatusBadge",Dock=DockStyle.Fill,Padding=new Padding(14,6,14,6),Margin=new Padding(0,4,8,6),Tag="modern-ui"};
            var content=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty,Padding=Padding.Empty,BackColor=Color.Transparent};
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute,17f));
            content.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
            var caption=new Label{Text="FASTag status",Dock=DockStyle.Fill,Margin=Padding.Empty,Font=new Font("Segoe UI",9f,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,BackColor=Color.Transparent};
            var value=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,BackColor=Color.Transparent};
            status.AutoSize=false;status.Dock=DockStyle.Fill;status.Margin=Padding.Empty;status.Padding=Padding.Empty;
            status.TextAlign=ContentAlignment.MiddleLeft;status.AutoEllipsis=false;status.UseMnemonic=false;
            status.BackColor=Color.Transparent;
            status.AccessibleName="FASTag status";
            // A placeholder stacked in the same panel as status; visibility and z-order decide
            // which of the two shows.
            var waiting=new Label{Text="Waiting for tag",Dock=DockStyle.Fill,Margin=Padding.Empty,TextAlign=ContentAlignment.MiddleLeft,BackColor=Color.Transparent,AccessibleName="FASTag status"};
            value.Controls.Add(status);value.Controls.Add(waiting);
            content.Controls.Add(caption,0,0);content.Controls.Add(value,0,1);
            badge.Controls.Add(content);
            // The Designer label is kept for existing message code and shown
            // inside a prominent status badge spanning the last field row.
            fields.Controls.Add(badge,0,fields.RowCount-1);fields.SetColumnSpan(badge,3);

            // styling blocks re-entry, because refresh sets status.ForeColor, which raises
            // ForeColorChanged and would call refresh again.
            bool styling=false;Font badgeFont=null;Action refresh=null;
            refresh=delegate{
                if(styling || badge.IsDisposed)return;
                styling=true;
                try
                {
                    string text=(status.Text??"").Trim();
                    bool noTag=text.Length==0;
                    // Only an exact "Active" or "Annual Pass + Active" (case ignored) counts as
                    // ok; ok takes priority over stop, and stop over warning.
                    bool ok=string.Equals(text,"Active",StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(text,"Annual Pass + Active",StringComparison.OrdinalIgnoreCase);
                    string normalised=text.ToLowerInvariant();
                    bool stop=normalised.Contains("hotlist")||normalised.Contains("blacklist")||normalised.Contains("closed");
                    // Matched as substrings of the lowercased text, so "Low balance - top up"
                    // selects the warning tone. Text that matches nothing uses the muted tone.
                    bool warning=normalised.Contains("low balance")||normalised.Contains("blocked")||
                                 normalised.Contains("e-notice")||normalised.Contains("not confirmed");
                    Color tone=ok?Color.FromArgb(8,124,85):stop?Color.FromArgb(185,39,56):
                               warning?Color.FromArgb(155,91,10):LightTheme.Muted;
                    badge.Fill=LightTheme.Tint(tone,.94f);
                    badge.Edge=LightTheme.Tint(tone,.72f);
                    caption.ForeColor=tone;status.ForeColor=tone;
                    waiting.ForeColor=LightTheme.Muted;
                    // Uses 16 below a 460-pixel value width and 18 otherwise; the shared font is
                    // rebuilt only on a size change, and the old one is disposed after both labels
                    // switch.
                    float size=value.ClientSize.Width<460?16:18;
                    if(badgeFont==null || Math.Abs(badgeFont.Size-size)>.1f)
                    {
                        var old=badgeFont;badgeFont=new Font("Segoe UI",size,FontStyle.Bold);
                        status.Font=badgeFont;waiting.Font=badgeFont;
                        if(old!=null)old.Dispose();
                    }
                    status.Visible=!noTag;waiting.Visible=noTag;
                    // Keep the active label in front instead of depending on
                    // its Designer-time child order.
                    if(noTag)waiting.BringToFront();else status.BringToFront();
                    string shown=noTag?waiting.Text:text;
                    // Measures the shown text with word wrap at the panel width, at least 100, to
                    // find how tall the badge must be.
                    int textWidth=Math.Max(100,value.ClientSize.Width),textHeight=TextRenderer.MeasureText(
                        shown,status.Font,new Size(textWidth,int.MaxValue),
                        TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix).Height;
                    // Adds 39 pixels of caption and padding to the text height, with 72 as the
                    // floor. A 30-pixel text gives 69, so the row stays at 72.
                    int needed=Math.Max(72,textHeight+39);
                    if(Math.Abs(fields.RowStyles[fields.RowCount-1].Height-needed)>.1f)
                    {
                        fields.RowStyles[fields.RowCount-1].Height=needed;
                        // The page minimum grows by exactly the extra badge height over the base
                        // 550 (exit) or 510 (entry), never below the initial 550. With needed=89
                        // on exit this is 567, and the host scroll size follows so the page
                        // scrolls instead of squashing.
                        int minimum=Math.Max(550,(exit?550:510)+needed-72);
                        page.MinimumSize=new Size(0,minimum);
                        if(root is ScrollableControl host)host.AutoScrollMinSize=new Size(0,minimum);
                    }
                    badge.Invalidate();
                }
                finally{styling=false;}
            };
            status.TextChanged+=delegate{refresh();};status.ForeColorChanged+=delegate{refresh();};
            value.SizeChanged+=delegate{refresh();};
            // The shared badge font belongs to this method and is disposed together with the
            // badge.
            badge.Disposed+=delegate{if(badgeFont!=null)badgeFont.Dispose();};
            refresh();
        }

        /// <summary>
        /// Primary buttons are filled with the tone and use white text; secondary ones use a light
        /// tint with tone-coloured text and a 1-pixel border.
        /// </summary>
        static void StyleAction(Button button,Color tone,bool primary)
        {
            button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=primary?0:1;
            button.FlatAppearance.BorderColor=LightTheme.Tint(tone,.75f);
            button.BackColor=primary?tone:LightTheme.Tint(tone,.95f);
            button.ForeColor=primary?Color.White:tone;
            button.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(29,78,216):LightTheme.Tint(tone,.85f);
            button.FlatAppearance.MouseDownBackColor=primary?Color.FromArgb(30,64,175):LightTheme.Tint(tone,.75f);
            button.UseVisualStyleBackColor=false;button.Cursor=Cursors.Hand;
        }

        /// <summary>
        /// Replaces the button's look with an anti-aliased rounded shape drawn in its Paint
        /// handler, which runs after the standard painting and covers it.
        /// </summary>
        static void RoundAction(Button button,Color tone,bool primary,string icon)
        {
            button.FlatAppearance.BorderSize=0;
            button.Paint+=delegate(object s,PaintEventArgs e){
                // Buttons under 20×16 are not custom-drawn and keep the standard flat look.
                var bounds=button.ClientRectangle;if(bounds.Width<20||bounds.Height<16)return;
                // Anti-aliased rounded buttons keep the same border whether
                // or not they have focus.
                e.Graphics.Clear(button.Parent!=null?button.Parent.BackColor:Color.White);
                e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Disabled buttons use the canvas fill with muted ink, whatever their tone or
                // primary flag.
                Color fill=button.Enabled?(primary?tone:LightTheme.Tint(tone,.95f)):LightTheme.Canvas;
                Color ink=button.Enabled?(primary?Color.White:tone):LightTheme.Muted;
                // The shape from SurfaceCard.Shape is built on a rectangle inset from the edges; a
                // focused button gets a 2-pixel pen in the full tone.
                using(var path=SurfaceCard.Shape(new Rectangle(1,1,bounds.Width-3,bounds.Height-3),8))
                using(var brush=new SolidBrush(fill))using(var pen=new Pen(button.Focused?tone:LightTheme.Tint(tone,.75f),button.Focused?2:1))
                { e.Graphics.FillPath(brush,path);e.Graphics.DrawPath(pen,path); }
                var text=new Rectangle(8,0,bounds.Width-16,bounds.Height);
                // The icon is drawn only when it is named and the button is wider than 125. The
                // text then starts at 34, so a 200-wide button gets a 158-wide text box.
                if(!string.IsNullOrEmpty(icon) && bounds.Width>125)
                {
                    using(var glyph=LightTheme.Icon(icon,ink))
                        e.Graphics.DrawImage(glyph,10,(bounds.Height-19)/2,19,19);
                    text.X=34;text.Width=Math.Max(1,bounds.Width-42);
                }
                TextRenderer.DrawText(e.Graphics,button.Text,button.Font,text,ink,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            };
            // Focus changes repaint the button so the border width and colour follow Focused.
            button.GotFocus+=delegate{button.Invalidate();};button.LostFocus+=delegate{button.Invalidate();};
        }
    }
}
