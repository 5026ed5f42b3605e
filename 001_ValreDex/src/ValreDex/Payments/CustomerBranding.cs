using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ValreDex.Payments
{
    /// <summary>The operator's logo and tariff card for the idle customer screens.</summary>
    internal static class CustomerBranding
    {
        const string Pending = "Customer branding is not available yet.";
        internal static void Initialize(Form owner) => throw new NotSupportedException(Pending);
        internal static Image Resource(string file) => throw new NotSupportedException(Pending);
        internal static JObject Snapshot(bool idle) => throw new NotSupportedException(Pending);
        internal static Image Decode(string encoded) => throw new NotSupportedException(Pending);
    }
}
