/*
 * A Windows form that finds compatible traffic display boards on the LAN, lets the user pick one
 * board and its lane, and then checks, applies and saves that board's settings. Find runs when the
 * form is first shown and when the scan button is pressed, and fills the device list from
 * TrafficLedDiscovery. Apply runs an elevated network helper for unverified candidates and checks
 * the TCP endpoint. It then applies the merged options and polls for an acknowledgement, saving
 * only after one arrives. The busy flag keeps the two operations from overlapping, and if Apply
 * fails after sending new options, the previous ones are re-applied.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    internal sealed class TrafficLedAutoSetup : Form
    {
        private readonly ComboBox devices = new ComboBox{Width=580,DropDownStyle=ComboBoxStyle.DropDownList};
        private readonly ComboBox lane = new ComboBox{Width=140,DropDownStyle=ComboBoxStyle.DropDownList};
        private readonly Button scan = new Button{Text="Find displays",Width=150,Height=38};
        private readonly Button apply = new Button{Text="Set up and save",Width=175,Height=38,Enabled=false};
        private readonly Label message = new Label{AutoSize=true,MaximumSize=new Size(590,0)};
        /// <summary>
        /// The store is read again on each use, so the selection handler, Find and Apply each see
        /// what is currently saved.
        /// </summary>
        private readonly TrafficLedStore store = new TrafficLedStore(null);
        /// <summary>
        /// Only discovery receives this token; it is cancelled when the form closes while no apply
        /// is running.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Set during both Find and Apply so that neither can start while the other runs.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True only inside Apply, where FormClosing reads it to keep the window open.
        /// </summary>
        private bool applying;

        internal TrafficLedAutoSetup()
        {
            Text="ValreDex · Automatic display setup";ClientSize=new Size(650,390);MinimumSize=new Size(650,390);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10F);BackColor=Color.White;
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};Controls.Add(panel);
            panel.Controls.Add(new Label{Text="Connect the traffic display",Font=new Font("Segoe UI",20F,FontStyle.Bold),AutoSize=true});
            panel.Controls.Add(new Label{Text="Finds SE-1050 boards on this parking's LAN. Choose the lane once.\nUse the PC operating that lane to send messages to its board.",AutoSize=true,Margin=new Padding(0,12,0,12)});
            panel.Controls.Add(devices);
            var laneRow=new FlowLayoutPanel{Width=580,Height=40};laneRow.Controls.Add(new Label{Text="Display lane",AutoSize=true,Padding=new Padding(0,6,12,0)});laneRow.Controls.Add(lane);panel.Controls.Add(laneRow);
            // A lane workstation is offered only its own role, with IN used when the role is null;
            // other PCs choose IN, OUT or BOTH.
            lane.Items.AddRange(LaneWorkstation.Enabled ? new object[] { LaneWorkstation.Role ?? "IN" } : new object[] { "IN", "OUT", "BOTH" });
            var buttons=new FlowLayoutPanel{Width=590,Height=50};buttons.Controls.Add(scan);buttons.Controls.Add(apply);panel.Controls.Add(buttons);panel.Controls.Add(message);
            scan.Click+=async (s,e)=>await Find();apply.Click+=async (s,e)=>await Apply();lane.SelectedIndexChanged+=(s,e)=>Ready();
            devices.SelectedIndexChanged += (s, e) => {
                // The lane is reset on every device change so that the previous board's lane is
                // not carried over.
                lane.SelectedIndex = LaneWorkstation.Enabled ? 0 : -1;
                try {
                    var selected = devices.SelectedItem as DisplayCandidate;
                    // If the store cannot be read, or holds more than one entry for this IP and
                    // port, the exception is swallowed and the lane stays as reset.
                    var saved = store.Load().Displays.SingleOrDefault(x => selected != null && x.IP == selected.IP && x.Port == selected.Port);
                    if (saved != null) lane.SelectedItem = saved.Lane;
                } catch { }
                Ready();
            };
            Shown+=async (s,e)=>await Find();
            // Closing is refused while the board check runs, so the rollback in Apply can finish.
            FormClosing+=(s,e)=>{if(applying){e.Cancel=true;message.Text="Finishing the display check. Please leave this window open.";}else cancel.Cancel();};
        }
        private void Ready() { apply.Enabled = !busy && devices.SelectedItem is DisplayCandidate && lane.SelectedIndex >= 0; }
        private async Task Find()
        {
            if(busy)return;busy=true;scan.Enabled=false;Ready();message.Text="Searching the connected LAN. Existing messages keep running...";
            try
            {
                var found=await TrafficLedDiscovery.Find(store.Load(),cancel.Token);
                // The form may have been closed and disposed while discovery was awaited.
                if(IsDisposed)return;
                devices.Items.Clear();devices.Items.AddRange(found.Cast<object>().ToArray());
                // A single result is selected automatically, which runs the selection handler and
                // may preselect its saved lane.
                if(found.Count==1)devices.SelectedIndex=0;
                message.Text=found.Count==0?"No compatible board responded. Check its LAN cable, power and IP. Saved IPs are also checked; other models can be configured manually.":"Select the display and its physical lane. If its subnet differs, Windows will request approval to add a free address on this PC.";
            }
            catch(OperationCanceledException){}catch(Exception error){if(!IsDisposed)message.Text=error.Message;}finally{busy=false;if(!IsDisposed){scan.Enabled=true;Ready();}}
        }
        private async Task Apply()
        {
            var selected=devices.SelectedItem as DisplayCandidate; if(busy||selected==null||lane.SelectedIndex<0)return;
            if(!LaneWorkstation.Allows((string)lane.SelectedItem)){message.Text=LaneWorkstation.Status;return;}
            // before stays null until the store is loaded; applied is true only while the new
            // options are on the board but not yet saved.
            busy=applying=true;scan.Enabled=devices.Enabled=lane.Enabled=false;Ready();TrafficLedOptions before=null;bool applied=false;
            try
            {
                if(!selected.Verified)
                {
                    string setup=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"HardwareTools","ValreDex-Display-Network.exe");
                    if(!File.Exists(setup))throw new FileNotFoundException("Reopen the latest ValreDex setup to restore its display tools.");
                    message.Text="Approve the Windows prompt to check and save this PC's display subnet. Your existing LAN address is retained.";
                    // The helper gets the adapter's index, MAC and source plus the display's IP,
                    // port and MAC. Declining the runas prompt raises a Win32Exception, and a
                    // nonzero exit stops the apply before any options change.
                    var adapter=selected.Adapter;using(var process=Process.Start(new ProcessStartInfo(setup,adapter.Index+" "+adapter.Mac+" "+adapter.Source+" "+selected.IP+" "+selected.Port+" "+selected.Mac){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden})){await Task.Run(()=>process.WaitForExit());if(process.ExitCode!=0)throw new InvalidOperationException("LAN setup was cancelled or did not finish. Display settings were not saved.");}
                }
                bool live=await Task.Run(()=>TorreRia.DisplayNetwork.IsDisplay(selected.IP,selected.Port));
                if(!live)throw new InvalidOperationException("The SE-1050 model and TCP connection could not be verified. No display settings saved.");
                // Marked as verified so that a retry after a later failure skips the elevated
                // helper.
                selected.Verified=true;
                before=store.Load();var next=TrafficLedDiscovery.Merge(before,selected,(string)lane.SelectedItem);message.Text="Checking the parking name acknowledgement...";applied=true;
                await Task.Run(()=>TrafficLed.Apply(next));
                var endpoint=next.Displays.Single(x=>x.IP==selected.IP&&x.Port==selected.Port);bool acknowledged=false;
                // Polls up to 12 times, 500 ms apart, so the board has about six seconds to report
                // an acknowledgement.
                for(int i=0;i<12;i++){await Task.Delay(500);if(TrafficLed.Status(endpoint).Contains("acknowledged")){acknowledged=true;break;}}
                if(!acknowledged)throw new InvalidOperationException("The board did not acknowledge the message. If another PC controls this board, configure it on that PC. Previous settings restored.");
                // applied is cleared only after Save, so a failing Save still restores the
                // previous options.
                store.Save(next);applied=false;DialogResult=DialogResult.OK;message.Text="Saved. Display acknowledged the parking name.";
            }
            catch(Exception error)
            {
                // Rollback runs only if the new options reached the board; failures before that
                // point leave the board untouched.
                if(applied&&before!=null)await Task.Run(()=>TrafficLed.Apply(before));
                message.Text=error is Win32Exception ? "Windows LAN approval was cancelled. You can run auto-setup again." : error.Message;
            }
            finally{busy=applying=false;scan.Enabled=devices.Enabled=lane.Enabled=true;Ready();if(DialogResult==DialogResult.OK)Close();}
        }
    }
}
