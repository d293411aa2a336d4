/*
 * Draws a round badge with a sender's initials. Nastav takes the initials from the name, or else
 * from the part of the address before "@". It picks a colour by hashing the name into a fixed
 * palette, and OnPaint fills the circle and centres the letters in it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PstProhlizec.Ui
{
    /// <summary>
    /// Kulatý obrázek s iniciálami odesílatele. Barva se odvodí ze jména, takže jeden
    /// odesílatel má vždy stejnou.
    /// </summary>
    public class Avatar : Control
    {
        /// <summary>
        /// The hash is reduced modulo the length of this array, so adding or reordering colours
        /// changes the colour every sender gets.
        /// </summary>
        private static readonly Color[] Barvy =
        {
            Brand.Cervena, Color.FromArgb(31, 95, 168), Color.FromArgb(106, 154, 79), Color.FromArgb(214, 137, 16),
            Color.FromArgb(120, 90, 170), Color.FromArgb(40, 140, 150), Color.FromArgb(160, 100, 60), Brand.Seda
        };

        private string inicialy = "";
        private Color barva = Barvy[0];

        public Avatar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        /// <summary>Iniciály ze jména, jinak z adresy; barva ze jména (bez jména z adresy).</summary>
        public void Nastav(string jmeno, string email)
        {
            inicialy = Inicialy(jmeno);
            // Dots, underscores and hyphens become spaces, so an address "petr.svoboda@…" gives
            // the words "petr" and "svoboda" and the initials "PS".
            if (inicialy.Length == 0) inicialy = Inicialy((email ?? "").Split('@')[0].Replace('.', ' ').Replace('_', ' ').Replace('-', ' '));
            // The key is trimmed and lowercased, so "Jana " and "jana" share a colour.
            string klic = (string.IsNullOrEmpty(jmeno) ? email ?? "" : jmeno).Trim().ToLowerInvariant();
            // Own hash rather than GetHashCode, whose value may differ between runs and platforms.
            int h = 0;
            foreach (char c in klic) h = unchecked(h * 31 + c);
            // Masking clears the sign bit so the index is never negative. For the key "ab" the
            // hash is 97, then 97*31+98 = 3105, and 3105 % 8 = 1 picks Barvy[1].
            barva = Barvy[(h & 0x7FFFFFFF) % Barvy.Length];
            Invalidate();
        }

        /// <summary>První písmeno prvního a posledního slova, velkými písmeny.</summary>
        private static string Inicialy(string text)
        {
            var slova = (text ?? "").Split(new[] { ' ', ',', '"', '\'', '(', ')', '<', '>' }, StringSplitOptions.RemoveEmptyEntries);
            // Words that start with punctuation are dropped, and a comma is a separator, so
            // "Nováková, Jana" gives "NJ".
            var slovaSPismenem = Array.FindAll(slova, w => char.IsLetterOrDigit(w[0]));
            if (slovaSPismenem.Length == 0) return "";
            string s = slovaSPismenem[0].Substring(0, 1);
            if (slovaSPismenem.Length > 1) s += slovaSPismenem[slovaSPismenem.Length - 1].Substring(0, 1);
            return s.ToUpperInvariant();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With no initials, only the background is painted.
            if (inicialy.Length == 0) return;
            // The diameter is the width minus 14, capped at 44 and never below 8: width 60 gives
            // 44 and width 20 gives 8. The font height is a third of the diameter.
            int prumer = Math.Max(8, Math.Min(Width - 14, 44));
            var kruh = new Rectangle((Width - prumer) / 2, 6, prumer, prumer);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(barva)) e.Graphics.FillEllipse(b, kruh);
            using (var f = new Font("Segoe UI", prumer / 3f, FontStyle.Bold, GraphicsUnit.Pixel))
                TextRenderer.DrawText(e.Graphics, inicialy, f, kruh, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
