using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrabeVio
{
    /// <summary>The main window's Door59/FC lane controller.</summary>
    public partial class Dashboard
    {
        internal string BarrierTarget() => throw new NotSupportedException("The lane controller is not available yet.");
        internal Task<string> SendBarrierPulse(int channel) => throw new NotSupportedException("The lane controller is not available yet.");
        internal void ConfigureLaneController(Form owner) => throw new NotSupportedException("The lane controller is not available yet.");
        internal void RestoreLaneController() => throw new NotSupportedException("The lane controller is not available yet.");
        internal Task<string> CheckLaneController() => throw new NotSupportedException("The lane controller is not available yet.");
    }
}
