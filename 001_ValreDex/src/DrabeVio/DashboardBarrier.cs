using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValreDex.Hardware;

namespace DrabeVio
{
    /// <summary>The main window's Door59/FC lane controller.</summary>
    public partial class Dashboard
    {
        private Door59Controller laneController;

        /// <summary>Identity of the connected controller (64 lowercase hex), or null when none.</summary>
        internal string BarrierTarget() => laneController?.Target;

        /// <summary>
        /// One opening pulse on relay channel (1-4). Only one command per controller runs at a time,
        /// with BarrierPulseGate's cooldown after it; a refused request sends nothing.
        /// </summary>
        internal async Task<string> SendBarrierPulse(int channel)
        {
            var controller = laneController;
            if (controller == null) throw new InvalidOperationException("Choose the controller in Door Setup first.");
            IDisposable request;
            if (!BarrierPulseGate.Shared.TryEnter(controller.Target, out request)) return BarrierPulseGate.BusyMessage;
            using (request) return await controller.Open(channel);
        }

        /// <summary>Door Setup for this PC's controller; a saved controller becomes the connected one.</summary>
        internal void ConfigureLaneController(Form owner)
        {
            try
            {
                string scope = BarrierControl.Scope;
                using (var setup = new Door59Setup(scope, Door59Controller.Load(scope)))
                    if (setup.ShowDialog(owner) == DialogResult.OK) laneController = setup.Saved;
            }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Door Setup"); }
        }

        /// <summary>Takes up the account's saved controller when the lane starts.</summary>
        internal void RestoreLaneController()
        {
            try { laneController = Door59Controller.Load(BarrierControl.Scope); }
            catch { laneController = null; }
        }

        /// <summary>Asks the connected controller for its identity; a different one is no longer used.</summary>
        internal async Task<string> CheckLaneController()
        {
            var controller = laneController;
            if (controller == null) return "Not configured";
            var found = await Door59Discovery.Probe(controller.Address, controller.Port, controller.Serial, controller.Password, CancellationToken.None);
            if (found == null) return "Offline / busy · checking again automatically";
            if (found.Serial != controller.Serial)
            {
                if (laneController == controller) laneController = null;
                return "Controller identity changed · review Door Setup";
            }
            return "Connected · " + found.Address + ":" + found.Port;
        }
    }
}
