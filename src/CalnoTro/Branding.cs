using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CalnoTro
{
    /// <summary>
    /// The program's icon and header logo. The art is not part of these sources: the embedded
    /// elrador.ico and logo.png (src/Resources) are blank placeholders.
    /// </summary>
    public static class Branding
    {
        static Stream Art(string name) { return typeof(Branding).Assembly.GetManifestResourceStream(name); }
        public static void ApplyIcon(Form f) { using (var s = Art("elrador.ico")) f.Icon = new Icon(s); }
        /// <summary>
        /// Docked beside the title and as tall as the header inside its padding. Added last, it docks
        /// first, so the title labels take the width that is left.
        /// </summary>
        public static void AddHeaderLogo(Control header)
        {
            int side = header.Height - header.Padding.Vertical;
            using (var s = Art("logo.png")) using (var image = Image.FromStream(s))
                header.Controls.Add(new PictureBox { Name = "logo", Image = new Bitmap(image), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Right, Width = side, Height = side, AccessibleName = "شعار معيار" });
        }
    }
}
