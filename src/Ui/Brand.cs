/*
 * Holds the shared colours and footer text, lazily loads an embedded logo, and builds a logo panel
 * and a status-bar label that open the web address when clicked. Every failure along the way is
 * swallowed, so missing resources or a failed launch leave the UI running.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PstProhlizec.Ui
{
    /// <summary>
    /// Barvy, logo a odkazy prohlížeče.
    /// </summary>
    public static class Brand
    {
        public static readonly Color Cervena = Color.FromArgb(0xE3, 0x06, 0x13);
        public static readonly Color Linka = Color.FromArgb(0xE5, 0xDF, 0xD9);
        public static readonly Color Seda = Color.FromArgb(0x6E, 0x6B, 0x68);

        public const string Firma = "PRIROTO s.r.o.";
        public const string Paticka = "PRIROTO s.r.o. · IČO 12345678 · Městys · www.priroto.example · kontakt@priroto.example";
        public const string Web = "https://www.priroto.example";

        private static Image logo;
        /// <summary>
        /// nacteno is set before loading is tried, so a failed or absent logo is looked up only
        /// once and stays null afterwards.
        /// </summary>
        private static bool nacteno;

        /// <summary>Logo zabalené v programu (prostředek končící na "logo.png").</summary>
        public static Image Logo
        {
            get
            {
                if (nacteno) return logo;
                nacteno = true;
                try
                {
                    Assembly a = Assembly.GetExecutingAssembly();
                    // Every resource ending in "logo.png" is loaded, so the last match wins. The
                    // Bitmap copy is made because an image from Image.FromStream needs its stream
                    // kept open.
                    foreach (string jmeno in a.GetManifestResourceNames())
                    {
                        if (!jmeno.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase)) continue;
                        using (Stream s = a.GetManifestResourceStream(jmeno))
                        using (Image temp = Image.FromStream(s))
                            logo = new Bitmap(temp);
                    }
                }
                catch { logo = null; }
                return logo;
            }
        }

        /// <summary>Ikona programu v titulku a na hlavním panelu = ikona spustitelného souboru.</summary>
        public static void NastavIkonu(Form f)
        {
            // If the icon cannot be extracted, the form keeps its default icon.
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        /// <summary>
        /// Logo do okna v zachovaném poměru stran, pod logem červená linka. Klik otevře web.
        /// </summary>
        public static Control LogoPanel(int vyska)
        {
            Image img = Logo;
            // Without a logo a 1×1 empty panel is returned, so callers can add the result without
            // a null check.
            if (img == null) return new Panel { Width = 1, Height = 1 };
            // The width keeps the aspect ratio: a 400×100 logo at vyska 40 gives 160, and the
            // panel is 162×46. The extra 6 pixels of height hold the red line.
            int sirka = img.Width * vyska / img.Height;
            var p = new Panel { Size = new Size(sirka + 2, vyska + 6), Margin = new Padding(6, 4, 14, 4) };
            p.Cursor = Cursors.Hand;
            p.Paint += (s, e) =>
            {
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Sizes are recomputed from the current panel height on each paint. The 3-pixel
                // red bar runs along the bottom at 90 % of the drawn logo width.
                int h = p.Height - 6;
                int w = img.Width * h / img.Height;
                e.Graphics.DrawImage(img, 0, 0, w, h);
                using (var b = new SolidBrush(Cervena))
                    e.Graphics.FillRectangle(b, 2, p.Height - 3, (int)(w * 0.9), 3);
            };
            new ToolTip().SetToolTip(p, "PRIROTO s.r.o. · www.priroto.example");
            p.Click += (a, b) =>
            {
                try { Process.Start(Web); } catch { }
            };
            return p;
        }

        /// <summary>Nenápadný šedý popisek ve stavovém řádku; klik otevře web.</summary>
        public static ToolStripStatusLabel StavovyPopisek()
        {
            // IsLink is false, so the label looks like plain grey text even though clicking it
            // opens the web address.
            var popisek = new ToolStripStatusLabel("PRIROTO s.r.o. · www.priroto.example") { ForeColor = Seda, IsLink = false };
            popisek.Click += (a, b) =>
            {
                try { Process.Start(Web); } catch { }
            };
            return popisek;
        }
    }
}
