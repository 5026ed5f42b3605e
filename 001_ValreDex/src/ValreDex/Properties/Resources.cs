using System.Drawing;
using System.IO;

namespace ValreDex.Properties
{
    /// <summary>Bitmaps embedded in ValreDex.exe (Resources folder of the project).</summary>
    internal static class Resources
    {
        internal static Bitmap signal_red => Load("signal_red.png");
        internal static Bitmap signal_green => Load("signal_green.png");
        internal static Bitmap loading_gif => Load("loading.gif");
        internal static Bitmap logo_small => Load("logo_small.png");

        /// <summary>
        /// Each call returns a new Bitmap on a stream that stays open with it, as GDI+ requires
        /// for animated images.
        /// </summary>
        private static Bitmap Load(string file)
        {
            Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("ValreDex.Properties.Resources." + file);
            return new Bitmap(stream);
        }
    }
}
