using System;
using System.Windows.Forms;

namespace ValreDex.Utils
{
    /// <summary>Asks whether the cash due for a vehicle has been received.</summary>
    internal sealed class CashCollectionDialog : Form
    {
        internal CashCollectionDialog(string vehicle, decimal due) => throw new NotSupportedException("Cash collection is not available yet.");
    }
}
