using System.Drawing;
using System.Windows.Forms;
using ValreDex.Utils;

namespace DrabeVio.Utils
{
    /// <summary>Border painting for the designer layout of the pages.</summary>
    public static class Customization
    {
        public static void TextBoxColorBorder(TextBox box)
        {
            box.BorderStyle = BorderStyle.FixedSingle;
        }

        public static void ComboBoxColorBorder(ComboBox box)
        {
            box.FlatStyle = FlatStyle.Flat;
        }

        /// <summary>Paint handler that outlines the panel in the theme's border colour.</summary>
        public static void ColorBorder(object sender, PaintEventArgs e)
        {
            var control = (Control)sender;
            using (var pen = new Pen(LightTheme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, control.ClientSize.Width - 1, control.ClientSize.Height - 1);
        }
    }
}
