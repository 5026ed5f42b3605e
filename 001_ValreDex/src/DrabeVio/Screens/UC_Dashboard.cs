/*
 * The home page. It loads the vendor's dashboard from dashboard.php whenever it becomes visible or
 * Refresh is clicked, then shows five counts and three recent lists. LoadCounts sends the vendor
 * id as a JSON request in the query string on a worker thread, then fills labels and grids after
 * the await. The loading flag keeps one request at a time, and any failure only sets the message
 * line.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrabeVio.Utils;
using Newtonsoft.Json;
using ValreDex.Utils;

namespace DrabeVio.Screens
{
    /// <summary>Home page: today's counts and the recent IN, OUT and payment lists.</summary>
    public class UC_Dashboard : UserControl
    {
        private Label lblToday;
        private Label lblParkedIn;
        private Label lblParkedOut;
        private Label lblTotal;
        private Label lblPasses;
        private Label lblMessage;
        private Button btnRefresh;
        private DataGridView dgRecentIn;
        private DataGridView dgRecentOut;
        private DataGridView dgPayments;
        /// <summary>
        /// Set for the whole of a LoadCounts call, so a Refresh click and a visibility change
        /// cannot overlap.
        /// </summary>
        private bool loading;

        public UC_Dashboard()
        {
            InitializeComponent();
            // Hiding the page does nothing; each time it is shown again, it reloads.
            VisibleChanged += async (s, e) => { if (Visible) await LoadCounts(); };
        }

        /// <summary>Asks the staff API for the vendor's dashboard and shows it.</summary>
        internal async Task LoadCounts()
        {
            // In preview mode nothing is requested and the page keeps its last content.
            if (loading || GlobalData.PreviewOnly) return;
            loading = true;
            btnRefresh.Enabled = false;
            lblMessage.Text = "Loading…";
            try
            {
                var client = new RestClient(GlobalVariables.endpoint + "dashboard.php", HttpVerb.GET);
                // The vendor id is sent as a string, for example "12" for VendorId 12.
                string request = JsonConvert.SerializeObject(new RequestModals.RM_Dashboard { vendor_id = GlobalData.VendorId.ToString() });
                // MakeRequest runs on a worker thread so the window stays responsive while it
                // waits.
                string json = await Task.Run(() => client.MakeRequest("?request=" + request));
                if (IsDisposed) return;
                var reply = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<DashboardModal.DashboardResponse>(json);
                // Only error_code 200 with a result counts as success. An empty reply, other codes
                // and a missing result all end here.
                if (reply?.response?.error_code != 200 || reply.response.result == null)
                {
                    // The message falls back from the server's text, to the client's last failure,
                    // to a fixed line.
                    lblMessage.Text = reply?.response?.message ?? client.LastFailure ?? "Dashboard could not be loaded.";
                    return;
                }
                DashboardModal.Result result = reply.response.result;
                lblToday.Text = "Today\n" + result.today_parking;
                lblParkedIn.Text = "Parked now\n" + result.total_park_in_vehicle;
                lblParkedOut.Text = "Out\n" + result.total_park_out_vehicle;
                lblTotal.Text = "All vehicles\n" + result.total_parking_vehicle;
                // A missing pass count shows as 0.
                lblPasses.Text = "Active passes\n" + (result.total_active_pass ?? "0");
                // A missing list binds as an empty one, so the grid clears instead of keeping old
                // rows.
                dgRecentIn.DataSource = (result.recent_park_in ?? new System.Collections.Generic.List<DashboardModal.RecentParkIn>()).ToList();
                dgRecentOut.DataSource = (result.recent_park_out ?? new System.Collections.Generic.List<DashboardModal.RecentParkOut>()).ToList();
                dgPayments.DataSource = (result.recent_payment ?? new System.Collections.Generic.List<DashboardModal.RecentPayment>()).ToList();
                lblMessage.Text = "Updated " + DateTime.Now.ToString("HH:mm");
            }
            catch (Exception ex)
            {
                if (!IsDisposed) lblMessage.Text = ex.Message;
            }
            finally
            {
                // Reset in finally, so an error or a closed page never leaves loading stuck and
                // blocking later loads.
                loading = false;
                if (!IsDisposed) btnRefresh.Enabled = true;
            }
        }

        private static Label Count(string name)
        {
            return new Label
            {
                Name = name,
                Size = new Size(150, 72),
                Margin = new Padding(0, 0, 12, 0),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                BackColor = Color.White
            };
        }

        private static DataGridView Grid(string name)
        {
            return new DataGridView
            {
                Name = name,
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White
            };
        }

        /// <summary>
        /// The last added control docks first: the counts strip takes the top, the Refresh row sits
        /// under it and the lists fill the rest. In the lists, a 28-pixel title row sits above the
        /// grids, and the three columns share the width equally.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblToday = Count("lblToday");
            this.lblParkedIn = Count("lblParkedIn");
            this.lblParkedOut = Count("lblParkedOut");
            this.lblTotal = Count("lblTotal");
            this.lblPasses = Count("lblPasses");
            var counts = new FlowLayoutPanel { Name = "panelCounts", Dock = DockStyle.Top, Height = 88, Padding = new Padding(16, 12, 0, 0), WrapContents = false };
            counts.Controls.AddRange(new Control[] { this.lblToday, this.lblParkedIn, this.lblParkedOut, this.lblTotal, this.lblPasses });
            this.btnRefresh = new Button { Name = "btnRefresh", Text = "Refresh", Bounds = new Rectangle(16, 6, 110, 32) };
            this.btnRefresh.Click += async (s, e) => await LoadCounts();
            this.lblMessage = new Label { Name = "lblMessage", Bounds = new Rectangle(140, 6, 600, 32), TextAlign = ContentAlignment.MiddleLeft };
            var actions = new Panel { Name = "panelActions", Dock = DockStyle.Top, Height = 44 };
            actions.Controls.AddRange(new Control[] { this.btnRefresh, this.lblMessage });
            this.dgRecentIn = Grid("dgRecentIn");
            this.dgRecentOut = Grid("dgRecentOut");
            this.dgPayments = Grid("dgPayments");
            var lists = new TableLayoutPanel { Name = "panelLists", ColumnCount = 3, RowCount = 2, Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 12) };
            for (int i = 0; i < 3; i++) lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
            lists.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lists.Controls.Add(new Label { Text = "Recent IN", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F, FontStyle.Bold) }, 0, 0);
            lists.Controls.Add(new Label { Text = "Recent OUT", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F, FontStyle.Bold) }, 1, 0);
            lists.Controls.Add(new Label { Text = "Recent payments", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F, FontStyle.Bold) }, 2, 0);
            lists.Controls.Add(this.dgRecentIn, 0, 1);
            lists.Controls.Add(this.dgRecentOut, 1, 1);
            lists.Controls.Add(this.dgPayments, 2, 1);
            this.Controls.Add(lists);
            this.Controls.Add(actions);
            this.Controls.Add(counts);
            this.Name = "UC_Dashboard";
            this.Size = new Size(912, 560);
        }
    }
}
