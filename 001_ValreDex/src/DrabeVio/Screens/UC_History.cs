/*
 * A user control that lists a staff member's vehicle parking history for a chosen date range in a
 * grid. Submit runs LoadHistory, which checks the dates and access, sends the range with staff and
 * vendor ids as a JSON query parameter on a worker thread, and maps the reply into display rows
 * bound to the grid. AccessChanged reacts to access updates by hiding the fare column or clearing
 * the grid. The loading flag, the grid's DataSource and the loader image are shared by these
 * paths. exportCSV and exportPDF write whatever the grid currently shows to a file picked in a
 * save dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrabeVio.Utils;
using ValreDex.Utils;

namespace DrabeVio.Screens
{
    public class UC_History : UserControl
    {
        private IContainer components;
        private Panel panelMain;
        private DataGridView dgView;
        private Button btnSubmit;
        private DateTimePicker dtpicker_to;
        private DateTimePicker dtpicker_from;
        private Button btnCSV;
        private Button btnPDF;
        private PictureBox imgLoader;

        public UC_History()
        {
            InitializeComponent();
            DesktopLayout.History(this);
            // The handler is removed on disposal so the event no longer refers to a control that
            // is gone.
            AppAccess.Changed += AccessChanged;
            Disposed += (s, e) => AppAccess.Changed -= AccessChanged;
            VisibleChanged += (s, e) =>
            {
                // Hiding the control drops the bound rows, so it shows an empty grid when it is
                // next shown, until Submit is pressed again.
                if (!Visible) dgView.DataSource = null;
            };
        }

        void AccessChanged()
        {
            // The event can still be raised after disposal, and touching the grid then would fail.
            if (IsDisposed) return;
            // The column exists only after rows have been bound, since the grid generates columns
            // from the row type's property names.
            if (dgView.Columns.Contains("base_fare_amount"))
                dgView.Columns["base_fare_amount"].Visible = AppAccess.Allows("payment_summary");
            if (!AppAccess.Allows("vehicle_history"))
            {
                dgView.DataSource = null;
                Page?.Error("Parking History access is unavailable.");
            }
        }

        bool loading;
        /// <summary>
        /// This is null when no HistoryPage is a direct child, which is why every use goes through
        /// ?. here.
        /// </summary>
        HistoryPage Page => Controls.OfType<HistoryPage>().FirstOrDefault();

        async void LoadHistory()
        {
            // The flag stops a second click from starting a parallel request while one is pending.
            // Preview mode never loads.
            if (loading || GlobalData.PreviewOnly) return;
            // Only the date parts are compared, so the time of day held by either picker does not
            // matter.
            if (dtpicker_from.Value.Date > dtpicker_to.Value.Date)
            {
                Page?.Error("From date must be on or before To date.");
                return;
            }
            loading = true;
            btnSubmit.Enabled = false;
            Page?.Loading();
            try
            {
                dgView.DataSource = null;
                // The access check is awaited before any request. Returning here still runs the
                // finally block, which re-enables Submit.
                if (!await AppAccess.Require("vehicle_history"))
                {
                    Page?.Error(AppAccess.Message);
                    return;
                }
                // The token is captured so the reply can be dropped if the session changes while
                // the request is in flight.
                var token = GlobalData.AuthToken;
                imgLoader.Visible = true;
                imgLoader.BringToFront();
                var request = new RequestModals.RM_History
                {
                    staff_id = Convert.ToString(GlobalData.StaffId),
                    vendor_id = Convert.ToString(GlobalData.VendorId),
                    start_date = dtpicker_from.Value.ToString("yyyy-MM-dd"),
                    end_date = dtpicker_from.Value.Date == dtpicker_to.Value.Date ? dtpicker_to.Value.AddDays(1).ToString("yyyy-MM-dd") : dtpicker_to.Value.ToString("yyyy-MM-dd")
                };
                var payload = JObject.FromObject(request);
                payload["resource"] = "desktop_history";
                string json = payload.ToString(Formatting.None);
                string param = "?request=" + json;
                string url = "https://www.vendor-host.example/app/staff/api/app_access.php";
                var client = new RestClient(url, HttpVerb.GET);
                string replyJson = "";
                // The blocking call runs on a worker thread so the UI stays responsive. replyJson is
                // read only after the await completes.
                await Task.Run(() => replyJson = client.MakeRequest(param));
                // The check runs after the await and discards the reply if the control was
                // disposed, the token was replaced or access was withdrawn meanwhile. The finally
                // block still resets the loader and the button.
                if (IsDisposed || token != GlobalData.AuthToken || !AppAccess.Allows("vehicle_history")) return;
                HistoryModal.HistoryResponse reply = JsonConvert.DeserializeObject<HistoryModal.HistoryResponse>(replyJson);
                imgLoader.Visible = false;
                // Only an error_code of 200 in the inner response counts as success. A null reply
                // or inner response takes the error branch.
                if (reply != null && reply.response != null && reply.response.error_code == 200)
                {
                    // A missing vehicle_history list becomes an empty grid, not an error.
                    var list = (reply.response.vehicle_history ?? new List<HistoryModal.VehicleHistory>()).Select(entry => new HistoryModal.VehicleHistoryModal()
                    {
                        id = entry.id,
                        vehicle_number = entry.vehicle_number + " (" + entry.vehicle_type + ")" + (entry.staff_vehicle_type == "yes" ? " (Staff)" : ""),
                        customer = entry.customer_details != null ? entry.customer_details.first_name + " " + entry.customer_details.mobile_number : "",
                        vehicle_in_date_time = entry.vehicle_in_date_time,
                        vehicle_out_date_time = entry.vehicle_out_date_time,
                        Duration = (entry.time_in_days != 0 ? entry.time_in_days.ToString() + " Days " : "") + (entry.time_in_hours != 0 ? entry.time_in_hours.ToString() + " Hrs " : "") + (entry.time_in_minutes != 0 ? entry.time_in_minutes.ToString() + " Mins " : ""),
                        base_fare_amount = entry.base_fare_amount,
                        staff_name = entry.staff_name,
                        vehicle_status = entry.vehicle_status,
                        qr_type = entry.staff_vehicle_type == "yes" ? "Staff/Free Vehicle" : (!string.IsNullOrEmpty(entry.qr_type) ? "Vehicle Pass (Pass)" : "Direct")
                    });
                    // The query is turned into a list because the grid binds only to list-like
                    // sources, not to a lazy sequence.
                    dgView.DataSource = list.ToList();
                    Page?.Ready();
                }
                else
                {
                    dgView.DataSource = null;
                    Page?.Error(reply?.response?.message ?? "Records could not be loaded. Please try again.");
                }
            }
            catch (Exception)
            {
                // Network failures and JSON parse errors both end here with one generic message.
                Page?.Error("Records unavailable. Check the connection and try again.");
            }
            finally
            {
                // This block runs on every path, including the early returns, so the control is
                // never left stuck in the loading state.
                loading = false; btnSubmit.Enabled = true; imgLoader.Visible = false;
            }
        }

        void exportCSV()
        {
            if (dgView.Rows.Count > 0)
            {
                SaveFileDialog fileDialog = new SaveFileDialog();
                fileDialog.Filter = "CSV (*.csv)|*.csv";
                fileDialog.FileName = "Output.csv";
                bool fileError = false;
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Deleting an existing file first lets a locked file be reported before any
                    // work is done. An IOException sets fileError, which skips writing.
                    if (File.Exists(fileDialog.FileName))
                    {
                        try
                        {
                            File.Delete(fileDialog.FileName);
                        }
                        catch (IOException ex)
                        {
                            fileError = true;
                            MessageBox.Show("It wasn't possible to write the data to the disk." + ex.Message);
                        }
                    }
                    if (!fileError)
                    {
                        try
                        {
                            int columnCount = dgView.Columns.Count;
                            string columnNames = "";
                            // The array holds one slot for the header plus one for each grid row.
                            string[] outputCsv = new string[dgView.Rows.Count + 1];
                            for (int i = 0; i < columnCount; i++)
                            {
                                // Each header and each value is followed by a comma, so every
                                // output line ends with one.
                                columnNames += Convert.ToString(dgView.Columns[i].HeaderText) + ",";
                            }
                            outputCsv[0] += columnNames;
                            for (int i = 1; (i - 1) < dgView.Rows.Count; i++)
                            {
                                for (int j = 0; j < columnCount; j++)
                                {
                                    outputCsv[i] += dgView.Rows[i - 1].Cells[j].Value != null ? Convert.ToString(dgView.Rows[i - 1].Cells[j].Value) + "," : "";
                                }
                            }
                            File.WriteAllLines(fileDialog.FileName, outputCsv, Encoding.UTF8);
                            MessageBox.Show("Data Exported Successfully !!!", "Info");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error :" + ex.Message);
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("No Record To Export !!!", "Info");
            }
        }

        void exportPDF()
        {
            if (dgView.Rows.Count > 0)
            {
                SaveFileDialog fileDialog = new SaveFileDialog();
                fileDialog.Filter = "PDF (*.pdf)|*.pdf";
                fileDialog.FileName = "Output.pdf";
                bool fileError = false;
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    if (File.Exists(fileDialog.FileName))
                    {
                        try
                        {
                            File.Delete(fileDialog.FileName);
                        }
                        catch (IOException ex)
                        {
                            fileError = true;
                            MessageBox.Show("It wasn't possible to write the data to the disk." + ex.Message);
                        }
                    }
                    if (!fileError)
                    {
                        try
                        {
                            // The table has as many columns as the grid. Cells added one after
                            // another fill each row, and a new row starts after Columns.Count
                            // cells.
                            iTextSharp.text.pdf.PdfPTable pdfTable = new iTextSharp.text.pdf.PdfPTable(dgView.Columns.Count);
                            pdfTable.DefaultCell.Padding = 3;
                            pdfTable.WidthPercentage = 100;
                            pdfTable.HorizontalAlignment = iTextSharp.text.Element.ALIGN_LEFT;

                            foreach (DataGridViewColumn column in dgView.Columns)
                            {
                                iTextSharp.text.pdf.PdfPCell cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(column.HeaderText));
                                pdfTable.AddCell(cell);
                            }

                            // Cells are added row by row in the grid's column order, so each PDF
                            // row lines up with the header cells added above.
                            foreach (DataGridViewRow row in dgView.Rows)
                            {
                                foreach (DataGridViewCell cell in row.Cells)
                                {
                                    pdfTable.AddCell(cell.Value != null ? Convert.ToString(cell.Value) : "");
                                }
                            }

                            using (FileStream stream = new FileStream(fileDialog.FileName, FileMode.Create))
                            {
                                // The A4 page margins are given in the order left, right, top and
                                // bottom.
                                iTextSharp.text.Document pdfDoc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10f, 20f, 20f, 10f);
                                // The writer must be bound to the stream before Open, and Close
                                // finishes and flushes the document before the stream is closed.
                                iTextSharp.text.pdf.PdfWriter.GetInstance(pdfDoc, stream);
                                pdfDoc.Open();
                                pdfDoc.Add(pdfTable);
                                pdfDoc.Close();
                                stream.Close();
                            }
                            MessageBox.Show("Data Exported Successfully !!!", "Info");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error :" + ex.Message);
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("No Record To Export !!!", "Info");
            }
        }

        private void btnSubmit_Click(object sender, EventArgs e)
        {
            // LoadHistory is async void, so the click handler returns at once. Its own try, catch
            // and finally handle every failure.
            LoadHistory();
        }

        private void btnCSV_Click(object sender, EventArgs e)
        {
            // Only a message is shown here. No file is written.
            MessageBox.Show("Coming soon");
        }

        private void btnPDF_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Coming soon");
        }

        private void panelMain_Paint(object sender, PaintEventArgs e)
        {
            // The panel's paint event draws its border through the shared customization helper.
            Customization.ColorBorder(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are disposed only on an explicit dispose. The base call then
            // disposes the child controls and raises Disposed, which removes the access handler.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout and init are suspended while the controls are set up, so the layout is calculated
        /// once at the end. imgLoader is added to the panel first, which puts it in front of the
        /// grid in the z-order.
        /// </summary>
        private void InitializeComponent()
        {
            panelMain = new Panel();
            dgView = new DataGridView();
            btnCSV = new Button();
            btnPDF = new Button();
            btnSubmit = new Button();
            dtpicker_to = new DateTimePicker();
            dtpicker_from = new DateTimePicker();
            imgLoader = new PictureBox();
            panelMain.SuspendLayout();
            ((ISupportInitialize)dgView).BeginInit();
            ((ISupportInitialize)imgLoader).BeginInit();
            SuspendLayout();
            // 
            // panelMain
            // 
            panelMain.Controls.Add(imgLoader);
            panelMain.Controls.Add(dgView);
            panelMain.Controls.Add(btnCSV);
            panelMain.Controls.Add(btnPDF);
            panelMain.Controls.Add(btnSubmit);
            panelMain.Controls.Add(dtpicker_to);
            panelMain.Controls.Add(dtpicker_from);
            panelMain.Dock = DockStyle.Fill;
            panelMain.Location = new Point(0, 0);
            panelMain.Name = "panel1";
            panelMain.Size = new Size(741, 535);
            panelMain.TabIndex = 0;
            panelMain.Paint += panelMain_Paint;
            // 
            // dgView
            // 
            dgView.BorderStyle = BorderStyle.None;
            dgView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgView.Location = new Point(42, 89);
            dgView.Name = "dgView";
            dgView.Size = new Size(653, 415);
            dgView.TabIndex = 6;
            // 
            // btnCSV
            // 
            btnCSV.BackColor = Color.FromArgb(4, 164, 252);
            btnCSV.FlatStyle = FlatStyle.Flat;
            btnCSV.Font = new Font("Verdana", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
            btnCSV.ForeColor = Color.White;
            btnCSV.Location = new Point(583, 40);
            btnCSV.Name = "btnCSV";
            btnCSV.Size = new Size(55, 32);
            btnCSV.TabIndex = 4;
            btnCSV.Text = "CSV";
            btnCSV.UseVisualStyleBackColor = false;
            btnCSV.Click += btnCSV_Click;
            // 
            // btnPDF
            // 
            btnPDF.BackColor = Color.FromArgb(4, 164, 252);
            btnPDF.FlatStyle = FlatStyle.Flat;
            btnPDF.Font = new Font("Verdana", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
            btnPDF.ForeColor = Color.White;
            btnPDF.Location = new Point(645, 40);
            btnPDF.Name = "btnPDF";
            btnPDF.Size = new Size(50, 32);
            btnPDF.TabIndex = 5;
            btnPDF.Text = "PDF";
            btnPDF.UseVisualStyleBackColor = false;
            btnPDF.Click += btnPDF_Click;
            // 
            // btnSubmit
            // 
            btnSubmit.BackColor = Color.FromArgb(4, 164, 252);
            btnSubmit.FlatStyle = FlatStyle.Flat;
            btnSubmit.Font = new Font("Verdana", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
            btnSubmit.ForeColor = Color.White;
            btnSubmit.Location = new Point(453, 39);
            btnSubmit.Name = "btnSubmit";
            btnSubmit.Size = new Size(123, 33);
            btnSubmit.TabIndex = 3;
            btnSubmit.Text = "Submit";
            btnSubmit.UseVisualStyleBackColor = false;
            btnSubmit.Click += btnSubmit_Click;
            // 
            // dtpicker_to
            // 
            dtpicker_to.Location = new Point(248, 40);
            dtpicker_to.Name = "dtpicker_to";
            dtpicker_to.Size = new Size(200, 20);
            dtpicker_to.TabIndex = 2;
            // 
            // dtpicker_from
            // 
            dtpicker_from.CalendarFont = new Font("Verdana", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            dtpicker_from.Location = new Point(42, 41);
            dtpicker_from.Name = "dtpicker_from";
            dtpicker_from.Size = new Size(200, 20);
            dtpicker_from.TabIndex = 1;
            // 
            // imgLoader
            // 
            imgLoader.Image = ValreDex.Properties.Resources.loading_gif;
            imgLoader.Location = new Point(298, 178);
            imgLoader.Name = "pictureBox1";
            imgLoader.Size = new Size(150, 150);
            imgLoader.SizeMode = PictureBoxSizeMode.StretchImage;
            imgLoader.TabIndex = 7;
            imgLoader.TabStop = false;
            imgLoader.Visible = false;
            // 
            // UC_History
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(panelMain);
            Name = "UC_History";
            Size = new Size(741, 535);
            panelMain.ResumeLayout(false);
            ((ISupportInitialize)dgView).EndInit();
            ((ISupportInitialize)imgLoader).EndInit();
            ResumeLayout(false);
        }
    }
}
