using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui
{
    /// <summary>
    /// Vzhled okna: barvy, druh složky pro její ikonu a místo ve stromu, ikony složek
    /// a vzhled seznamů jako v Průzkumníku.
    /// </summary>
    public static class Vzhled
    {
        public static readonly Color Bezova = Color.FromArgb(243, 238, 234);
        public static readonly Color Cervena = Brand.Cervena;
        public static readonly Color Seda = Brand.Seda;
        public static readonly Color Text = Color.FromArgb(29, 29, 27);
        public static readonly Color Vyber = Color.FromArgb(204, 228, 247);
        public static readonly Color VyberBezFokusu = Color.FromArgb(232, 228, 224);

        /// <summary>
        /// Druh složky. Kořen archivu je Archiv (koren = true to řekne rovnou); antivirová
        /// a nevyžádaná pošta mají přednost před obsahem, výchozí poštovní složky se poznají
        /// podle názvu v angličtině i češtině.
        /// </summary>
        public static DruhSlozky Druh(Slozka s, bool koren)
        {
            if (koren || s.Rodic == null || s == s.Archiv.Koren) return DruhSlozky.Archiv;
            if (s.JeAntivirova) return DruhSlozky.Antivir;
            if (s.JeNevyzadana) return DruhSlozky.Nevyzadana;
            switch (s.Obsah)
            {
                case DruhObsahu.Kalendar: return DruhSlozky.Kalendar;
                case DruhObsahu.Kontakty: return DruhSlozky.Kontakty;
                case DruhObsahu.Ukoly: return DruhSlozky.Ukoly;
                case DruhObsahu.Poznamky: return DruhSlozky.Poznamky;
                case DruhObsahu.Denik: return DruhSlozky.Denik;
            }
            switch ((s.Nazev ?? "").Trim().ToLowerInvariant())
            {
                case "inbox": case "doručená pošta": return DruhSlozky.Dorucena;
                case "sent items": case "odeslaná pošta": return DruhSlozky.Odeslana;
                case "drafts": case "koncepty": return DruhSlozky.Koncepty;
                case "deleted items": case "odstraněná pošta": return DruhSlozky.Odstranena;
                case "outbox": case "k odeslání": return DruhSlozky.KOdeslani;
                default: return DruhSlozky.Slozka;
            }
        }

        // Barva složky pro každý druh v pořadí výčtu DruhSlozky.
        private static readonly Color[] BarvySlozek =
        {
            Brand.Seda, Color.FromArgb(222, 184, 94), Color.FromArgb(31, 95, 168), Color.FromArgb(106, 154, 79),
            Color.FromArgb(150, 150, 150), Color.FromArgb(138, 132, 128), Color.FromArgb(214, 137, 16), Color.FromArgb(160, 100, 60),
            Brand.Cervena, Color.FromArgb(40, 140, 150), Color.FromArgb(120, 90, 170), Color.FromArgb(230, 200, 60),
            Color.FromArgb(90, 110, 130), Color.FromArgb(90, 20, 20)
        };

        /// <summary>Ikony stromu složek: index obrázku je (int)DruhSlozky.</summary>
        public static ImageList IkonySlozek()
        {
            var il = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            foreach (DruhSlozky d in Enum.GetValues(typeof(DruhSlozky)))
            {
                var bm = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(bm))
                using (var b = new SolidBrush(BarvySlozek[(int)d]))
                {
                    // Složka: ouško vlevo nahoře a tělo pod ním.
                    g.FillRectangle(b, 1, 3, 6, 2);
                    g.FillRectangle(b, 1, 5, 14, 9);
                }
                il.Images.Add(bm);
            }
            return il;
        }

        /// <summary>Seznam vypadá jako v Průzkumníku Windows; jinde se nic nemění.</summary>
        public static void StylPruzkumnika(ListView lv)
        {
            // Visual themes exist only on NT-family Windows; elsewhere the list keeps its look.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            lv.HandleCreated += (a, b) => { try { SetWindowTheme(lv.Handle, "explorer", null); } catch { } };
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr okno, string aplikace, string seznam);
    }
}
