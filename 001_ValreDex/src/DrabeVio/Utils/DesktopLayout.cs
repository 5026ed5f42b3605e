/*
 * Hands each designer page to its builder. Parking passes the root control and the exit flag to
 * ParkingPage.Build. History finds the page's named controls and gives them to a new HistoryPage.
 */
using System.Windows.Forms;
using ValreDex.Utils;

namespace DrabeVio.Utils
{
    /// <summary>Lays out the designer pages with the existing page builders.</summary>
    public static class DesktopLayout
    {
        public static void Parking(UserControl root, bool exit)
        {
            ParkingPage.Build(root, exit);
        }

        public static void History(UserControl root)
        {
            // Each Find searches all nested controls and takes the first hit, so a missing name
            // throws IndexOutOfRangeException and a control of another type throws
            // InvalidCastException.
            new HistoryPage(root,
                (DataGridView)root.Controls.Find("dgView", true)[0],
                (DateTimePicker)root.Controls.Find("dtpicker_from", true)[0],
                (DateTimePicker)root.Controls.Find("dtpicker_to", true)[0],
                (Button)root.Controls.Find("btnSubmit", true)[0],
                (PictureBox)root.Controls.Find("pictureBox1", true)[0]);
        }
    }
}
