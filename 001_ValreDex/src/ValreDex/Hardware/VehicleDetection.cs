/*
 * Connects a page's camera panel and local ANPR client to DetectionPriority and fills the vehicle
 * number from the camera read that wins. Panel reads and confirmed local reads are queued in the
 * priority object. A 200 ms timer, running while the page is visible, calls Poll. Poll takes a
 * ready plate, records the read time, lane and reading duration, and calls fill while Applying is
 * set so ManualEdit ignores that change. UpdateStatus mirrors the priority's Source into a label
 * named "DetectionSource" and into the camera panel's status text.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ValreDex.Hardware
{
    internal sealed class VehicleDetection : IDisposable
    {
        private readonly Control page;
        private readonly Func<bool> busy;
        private readonly Func<string> number;
        private readonly Action<string> fill;
        private readonly ParkingCameraPanel camera;
        private readonly LocalAnprClient localAnpr;
        private DateTime? localFirstSeen;
        private string localCandidateKey;
        private string localCandidateLane;
        private double? localReadingSeconds;
        /// <summary>
        /// Numbers from the camera or from manual entry need confirmation. RFID selections do not.
        /// </summary>
        internal bool RequiresConfirmation { get { return priority.Source == "ANPR" || priority.Source == "Manual"; } }
        internal bool RfidPending { get { return priority.Source == "RFID lookup"; } }
        internal bool Applying { get; private set; }
        /// <summary>
        /// The key is exposed only while the camera source holds the number.
        /// </summary>
        internal string LocalReadKey { get { return priority.Source == "ANPR" ? priority.ReadKey : null; } }
        internal DateTime LocalReadUtc { get; private set; }
        internal string LocalReadLane { get; private set; }
        private readonly DetectionPriority priority = new DetectionPriority();
        private readonly Timer timer = new Timer { Interval = 200 };

        internal VehicleDetection(Control owner, Func<bool> isBusy, Func<string> currentNumber,
            Action<string> fillNumber)
        {
            page = owner;
            busy = isBusy;
            number = currentNumber;
            fill = fillNumber;
            camera = ParkingCameraPanel.Find(page);
            if (camera != null) camera.PlateRead += Camera;
            // The local client exists only when a camera panel is found and PreviewOnly is off. It
            // loads settings by camera.Lane but filters events by camera.ProposalLane.
            if (camera != null && !DrabeVio.Utils.GlobalData.PreviewOnly)
                localAnpr = new LocalAnprClient(page, camera.Lane, ConfirmedCamera,
                    delegate { return camera.ProposalLane; });
            timer.Tick += delegate { Poll(); };
            page.VisibleChanged += delegate { if (page.Visible) timer.Start(); else timer.Stop(); };
            page.Disposed += delegate { Dispose(); };
            UpdateStatus();
            timer.Start();
        }

        internal void Camera(string plate)
        {
            // Reads are still queued during an RFID lookup. If the tag is found they are
            // discarded, and if it is not found they can be taken once the prior source is
            // restored.
            if (!page.Visible || !page.Enabled || (busy() && !RfidPending)) return;
            priority.Camera(plate, DateTime.UtcNow);
        }

        internal bool Rfid()
        {
            bool accepted = priority.Rfid(busy());
            UpdateStatus();
            return accepted;
        }

        private void ConfirmedCamera(string plate)
        {
            if (!page.Visible || !page.Enabled || (busy() && !RfidPending)) return;
            // The client's read details are copied now, because its next poll resets them.
            localFirstSeen = localAnpr == null ? null : localAnpr.FirstSeenUtc;
            localCandidateKey = localAnpr == null ? null : localAnpr.ReadKey;
            localCandidateLane = localAnpr == null ? null : localAnpr.ReadLane;
            priority.ConfirmedLocal(plate, DateTime.UtcNow, localAnpr == null ? null : localAnpr.ReadKey);
            // Confirmed reads have no grace period, so polling at once fills the number without
            // waiting for the next tick.
            Poll();
        }

        internal void RfidResult(bool found)
        {
            priority.RfidResult(found);
            UpdateStatus();
        }

        /// <summary>
        /// Applying stays true while Poll is filling the field, so that programmatic change is not
        /// recorded as manual entry.
        /// </summary>
        internal void ManualEdit() { if (!Applying && !busy()) { priority.Manual(number()); UpdateStatus(); } }
        internal void Reset()
        { priority.Reset(); localFirstSeen = null; localReadingSeconds = null; UpdateStatus(); }

        internal void Poll()
        {
            if (!page.Visible || !page.Enabled || page.IsDisposed) return;
            string proposal = priority.TakeCamera(DateTime.UtcNow, busy(), number());
            if (proposal == null) return;
            LocalReadUtc = DateTime.UtcNow;
            // The lane is kept only when the accepted read's key matches the snapshot from the
            // confirmed local read. Plain panel reads have no key, so their lane is null.
            LocalReadLane = !string.IsNullOrEmpty(priority.ReadKey) && priority.ReadKey == localCandidateKey
                ? localCandidateLane : null;
            // This is the time from first sighting to filling, floored at 0. A plate first seen
            // 1.25 s earlier gives 1.25.
            localReadingSeconds = localFirstSeen == null ? (double?)null
                : Math.Max(0D, (DateTime.UtcNow - localFirstSeen.Value).TotalSeconds);
            Applying = true;
            // The finally block clears Applying and refreshes the status even if fill throws.
            try { fill(proposal); }
            finally { Applying = false; UpdateStatus(); }
        }

        private void UpdateStatus()
        {
            // The label is searched for recursively through the page's child controls.
            var source = page.Controls.Find("DetectionSource", true).FirstOrDefault() as Label;
            if (source != null)
            {
                string value = priority.Source;
                source.Text = value == "RFID" ? "Source: RFID" : value == "RFID lookup" ? "Source: RFID · checking tag"
                    : value == "ANPR" ? "Source: Camera (ANPR)" : value == "Manual" ? "Source: Manual" : "Source: Waiting for vehicle";
                source.ForeColor = value == "RFID" ? System.Drawing.Color.FromArgb(20, 120, 65)
                    : value == "ANPR" ? System.Drawing.Color.FromArgb(0, 105, 160) : System.Drawing.Color.FromArgb(85, 100, 115);
            }
            // With Source "ANPR" and 1.25 s, this gives "ANPR number · 1.25 s · check vehicle
            // details". With "Manual" it gives "Manual number · check vehicle details".
            if (camera != null)
                camera.DetectionStatus = priority.Source == "" ? "RFID first · ANPR fallback" :
                    priority.Source == "RFID lookup" ? "RFID detected · loading vehicle details"
                    : priority.Source == "RFID" ? "RFID vehicle selected · camera cannot replace it"
                    : priority.Source + " number" + (priority.Source == "ANPR" && localReadingSeconds.HasValue
                        ? " · " + localReadingSeconds.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s" : "")
                        + " · check vehicle details";
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
            if (localAnpr != null) localAnpr.Dispose();
            // Unsubscribing releases the panel's reference to this object once the page is gone.
            if (camera != null) camera.PlateRead -= Camera;
        }
    }
}
