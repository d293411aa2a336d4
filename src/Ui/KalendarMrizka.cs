/*
 * Draws a six-week month grid, Monday to Sunday, and turns calendar items into per-day entries
 * that can be clicked. Callers fill Polozky, set Mesic and call Prepocitej, which expands the
 * items over the 42 visible days into udalosti. OnPaint then lays that list out day by day through
 * NaDen and records the rectangles it drew in oblasti and vice. The mouse handlers hit-test
 * against those recorded rectangles, so clicks and tooltips always match the last paint. Selection
 * is kept in vybrana and reported through Vybrano; a double click raises Otevrit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui
{
    /// <summary>
    /// Měsíční mřížka: sloupce Po–Ne, řádky týdnů. Akce, které trvají déle než den, se
    /// ukazují v každém dni, do kterého zasahují; celodenní jsou v každém dni nahoře.
    /// </summary>
    public class KalendarMrizka : Control
    {
        /// <summary>
        /// Column headers in grid order; index 0 is Monday, to match the Monday-based offset in
        /// PrvniDenMrizky.
        /// </summary>
        private static readonly string[] Dny = { "pondělí", "úterý", "středa", "čtvrtek", "pátek", "sobota", "neděle" };

        /// <summary>Položky kalendáře; opakující se akce se rozloží na jednotlivé výskyty.</summary>
        public List<ZpravaRadek> Polozky = new List<ZpravaRadek>();

        /// <summary>
        /// Defaults to the first day of the current month; the setter neither recomputes nor
        /// redraws, so Prepocitej must follow any change.
        /// </summary>
        private DateTime mesic = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        /// <summary>Měsíc, jehož dny se zobrazují — jeho první den.</summary>
        public DateTime Mesic { get { return mesic; } set { mesic = value; } }

        /// <summary>
        /// Occurrences for the whole visible grid, rebuilt only by Prepocitej; painting and the day
        /// menu both read it through NaDen.
        /// </summary>
        private List<UdalostVMesici> udalosti = new List<UdalostVMesici>();
        /// <summary>
        /// Highlighted entry, cleared on every Prepocitej because the list it came from is
        /// replaced.
        /// </summary>
        private UdalostVMesici vybrana;

        // Oblasti akcí a odkazů "další N" z posledního vykreslení, pro klikání.
        private readonly List<KeyValuePair<Rectangle, UdalostVMesici>> oblasti
            = new List<KeyValuePair<Rectangle, UdalostVMesici>>();

        /// <summary>
        /// Rectangles of the "+ N další" links with the day each one belongs to, rebuilt on every
        /// paint like oblasti.
        /// </summary>
        private readonly List<KeyValuePair<Rectangle, DateTime>> vice
            = new List<KeyValuePair<Rectangle, DateTime>>();

        /// <summary>
        /// pismo is used for entries and headers, tucne for today's number, den for the other day
        /// numbers.
        /// </summary>
        private readonly Font pismo = new Font("Segoe UI", 8.5f);
        private readonly Font tucne = new Font("Segoe UI", 9f, FontStyle.Bold);
        private readonly Font den = new Font("Segoe UI", 9.5f);

        /// <summary>
        /// Vybrano fires on a single-click selection, whether from the grid or the day menu;
        /// Otevrit fires on a double click over an entry.
        /// </summary>
        public event EventHandler<UdalostEventArgs> Vybrano;
        public event EventHandler<UdalostEventArgs> Otevrit;

        private readonly ToolTip tip = new ToolTip();
        private string posledniTip;

        public KalendarMrizka()
        {
            // Double buffering avoids flicker on full repaints; ResizeRedraw makes a resize
            // trigger relayout; Selectable lets the Focus call in OnMouseDown take effect.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Color.White;
        }

        /// <summary>Pondělí týdne, kde začíná mřížka.</summary>
        private DateTime PrvniDenMrizky
        {
            get
            {
                // DayOfWeek counts Sunday as 0, so adding 6 mod 7 gives days since Monday: a month
                // starting on Sunday goes back 6 days, one starting on Monday goes back 0.
                int posun = ((int)Mesic.DayOfWeek + 6) % 7;
                return Mesic.AddDays(-posun);
            }
        }

        /// <summary>
        /// Přepočítat obsah a překreslit. Volat po změně položek nebo měsíce.
        /// </summary>
        public void Prepocitej()
        {
            DateTime od = PrvniDenMrizky;
            // 42 days is six rows of seven, exactly the cells OnPaint draws.
            udalosti = Udalosti(Polozky, od, od.AddDays(42));
            vybrana = null;
            Invalidate();
        }

        /// <summary>Všechny akce v daném okně; celodenní před časovanými, jinak podle začátku.</summary>
        public static List<UdalostVMesici> Udalosti(List<ZpravaRadek> polozky, DateTime od, DateTime @do)
        {
            var vysledek = new List<UdalostVMesici>();
            if (polozky == null)
                return vysledek;

            foreach (var p in polozky)
            {
                // Recurring items are expanded into their occurrences for the window and skip the
                // overlap test used for single items below.
                if (p.Vzor != null)
                {
                    // Opakující se: každý výskyt zvlášť.
                    foreach (var v in p.Vzor.Vyskyty(od, @do))
                    {
                        var u = new UdalostVMesici();
                        u.Polozka = p;
                        u.Zacatek = v.Zacatek;
                        u.Konec = v.Konec;
                        u.Predmet = v.Predmet ?? p.Predmet;

                        // Výskyt od půlnoci do půlnoci trvající aspoň den se bere jako celodenní.
                        u.CelyDen = p.CelyDen || (v.Zacatek.TimeOfDay == TimeSpan.Zero
                            && (v.Konec - v.Zacatek).TotalMinutes >= 24 * 60
                            && v.Konec.TimeOfDay == TimeSpan.Zero);

                        vysledek.Add(u);
                    }
                    continue;
                }

                // Items with no start cannot be placed and are dropped.
                if (p.Zacatek == null)
                    continue;

                DateTime zac = p.Zacatek.Value;
                // A missing end makes the item zero-length, and an end before the start is clamped
                // to the start, so kon >= zac holds below.
                DateTime kon = p.Konec ?? zac;
                if (kon < zac)
                    kon = zac;

                // Do mřížky patří akce, které začínají před koncem okna a končí až po jeho začátku;
                // akce bez trvání stačí, když začíná v okně.
                if (zac >= @do)
                    continue;
                // With od at Monday 00:00, an item from Sunday 22:00 to Monday 00:00 is dropped
                // because its end is not after od, while a zero-length item exactly at Monday
                // 00:00 is kept.
                if (!(kon > od || (kon == zac && zac >= od)))
                    continue;

                var u2 = new UdalostVMesici();
                u2.Polozka = p;
                u2.Zacatek = zac;
                u2.Konec = kon;
                u2.Predmet = p.Predmet;
                u2.CelyDen = p.CelyDen;
                vysledek.Add(u2);
            }

            // Celodenní akce první.
            vysledek.Sort(delegate(UdalostVMesici a, UdalostVMesici b)
            {
                // All-day entries sort first; ties on start are broken by subject ignoring case,
                // which also handles null subjects.
                if (a.CelyDen != b.CelyDen)
                    return a.CelyDen ? -1 : 1;
                int porovnani = a.Zacatek.CompareTo(b.Zacatek);
                return porovnani != 0
                    ? porovnani
                    : string.Compare(a.Predmet, b.Predmet, StringComparison.CurrentCultureIgnoreCase);
            });

            return vysledek;
        }

        /// <summary>Akce, které do daného dne zasahují.</summary>
        private List<UdalostVMesici> NaDen(DateTime d)
        {
            var seznam = new List<UdalostVMesici>();
            // The day runs as a half-open span from d to the next midnight.
            DateTime zacatekDne = d;
            DateTime konecDne = d.AddDays(1);

            foreach (var u in udalosti)
            {
                // A zero-length entry is treated as one minute long, so a point at 10:00 falls on
                // its day; an entry ending exactly at midnight does not spill into the next day,
                // because the end must be strictly after the day start.
                DateTime konec = u.Konec > u.Zacatek ? u.Konec : u.Zacatek.AddMinutes(1);
                if (u.Zacatek < konecDne && konec > zacatekDne)
                    seznam.Add(u);
            }
            return seznam;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // Hit lists are emptied before drawing, so if the early return below fires, clicks and
            // tooltips find nothing.
            oblasti.Clear();
            vice.Clear();

            // Height in pixels of the weekday header strip above the grid.
            const int nadpis = 24;
            int sirka = Width - 1;
            int vyska = Height - nadpis - 1;
            if (sirka < 70 || vyska < 60)
                return;

            // Cell size is kept as a float and each cell position is truncated separately, so
            // rounding does not build up across columns and rows.
            float bunka = sirka / 7f;
            float radek = vyska / 6f;
            using (var carkaPen = new Pen(Brand.Linka))
            using (var pozadiBrush = new SolidBrush(Color.FromArgb(0xFB, 0xF9, 0xF7)))
            using (var dnesPozadi = new SolidBrush(Color.FromArgb(0xFD, 0xF0, 0xF0)))
            using (var celodennPozadi = new SolidBrush(Color.FromArgb(0xE6, 0xEF, 0xDC)))
            using (var celodennCara = new SolidBrush(Color.FromArgb(0x6A, 0x9A, 0x4F)))
            using (var vyberPozadi = new SolidBrush(Vzhled.Vyber))
            using (var cervenaCara = new SolidBrush(Vzhled.Cervena))
            {
                // Hlavička dnů.
                for (int i = 0; i < 7; i++)
                    TextRenderer.DrawText(g, Dny[i], pismo,
                        new Rectangle((int)(i * bunka) + 6, 0, (int)bunka - 6, nadpis),
                        Vzhled.Seda, TextFormatFlags.VerticalCenter);

                DateTime prvni = PrvniDenMrizky;
                // Entry row height is taken from a sample with an accent and a descender, plus 3
                // px of spacing.
                int radekVyska = TextRenderer.MeasureText("Ág", pismo).Height + 3;

                for (int r = 0; r < 6; r++)
                {
                    for (int c = 0; c < 7; c++)
                    {
                        DateTime d = prvni.AddDays(r * 7 + c);
                        var oblastDne = new Rectangle((int)(c * bunka), nadpis + (int)(r * radek),
                                                   (int)bunka, (int)radek);

                        // Today's tint wins over the out-of-month tint.
                        if (d == DateTime.Today)
                            g.FillRectangle(dnesPozadi, oblastDne);
                        else if (d.Month != Mesic.Month)
                            g.FillRectangle(pozadiBrush, oblastDne);

                        g.DrawRectangle(carkaPen, oblastDne);

                        // The first day of each month shows the month too, as in "1. IV", so month
                        // boundaries inside the grid stand out.
                        string cislo = d.Day == 1 ? d.Day.ToString() + ". " + Rimsky(d.Month) : d.Day.ToString();
                        TextRenderer.DrawText(g, cislo, d == DateTime.Today ? tucne : den,
                            new Point(oblastDne.X + 5, oblastDne.Y + 3),
                            d == DateTime.Today ? Vzhled.Cervena : d.Month == Mesic.Month ? Vzhled.Text : Vzhled.Seda,
                            TextFormatFlags.NoPrefix);

                        // Vykreslí se jen akce, které se do buňky vejdou; když se nevejdou všechny,
                        // poslední řádek nahradí odkaz "další N".
                        var akce = NaDen(d);
                        // Entries start 22 px below the cell top, under the day number.
                        int y0 = oblastDne.Y + 22;
                        // Example: a 100 px cell with 18 px rows gives (100 - 22 - 2) / 18 = 4
                        // rows; with 5 entries, 3 are drawn and the fourth row reads "+ 2 další".
                        // With no room at all, every entry goes into the link.
                        int kolik = Math.Max(0, (oblastDne.Bottom - y0 - 2) / radekVyska);
                        int ukazat = akce.Count > kolik ? Math.Max(0, kolik - 1) : akce.Count;

                        for (int i = 0; i < ukazat; i++)
                        {
                            UdalostVMesici u = akce[i];
                            var ur = new Rectangle(oblastDne.X + 3, y0, oblastDne.Width - 6, radekVyska - 2);

                            if (u == vybrana)
                                g.FillRectangle(vyberPozadi, ur);
                            else if (u.CelyDen)
                                g.FillRectangle(celodennPozadi, ur);

                            g.FillRectangle(u.CelyDen ? celodennCara : cervenaCara, ur.X, ur.Y, 3, ur.Height);
                            // A time is shown only for timed entries on the day they start, so a
                            // timed entry spanning several days shows its time on the first day
                            // only.
                            string text = (u.CelyDen ? "" : (u.Zacatek.Date == d ? u.Zacatek.ToString("H:mm") + " " : ""))
                                        + (string.IsNullOrEmpty(u.Predmet) ? "(bez předmětu)" : u.Predmet);
                            TextRenderer.DrawText(g, text, pismo,
                                new Rectangle(ur.X + 6, ur.Y, ur.Width - 7, ur.Height), Vzhled.Text,
                                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine
                                | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

                            // Rectangles are recorded in drawing order; the mouse handlers take
                            // the first one that contains the point.
                            oblasti.Add(new KeyValuePair<Rectangle, UdalostVMesici>(ur, u));
                            y0 += radekVyska;
                        }

                        if (akce.Count > ukazat)
                        {
                            var oblastVice = new Rectangle(oblastDne.X + 6, y0, oblastDne.Width - 9, radekVyska - 2);
                            TextRenderer.DrawText(g, "+ " + (akce.Count - ukazat).ToString() + " další", pismo, oblastVice,
                                Color.FromArgb(0x1F, 0x5F, 0xA8), TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                            vice.Add(new KeyValuePair<Rectangle, DateTime>(oblastVice, d));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects a month number from 1 to 12, as DateTime.Month gives.
        /// </summary>
        private static string Rimsky(int m)
        {
            string[] r = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII" };
            return r[m - 1];
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Entries are tested before the "more" links, and either match stops the search, so a
            // click acts at most once.
            Focus();

            // Klik na akci ji vybere; klik na "další N" rozbalí nabídku dne.
            foreach (var o in oblasti)
            {
                if (o.Key.Contains(e.Location))
                {
                    Vyber(o.Value);
                    return;
                }
            }
            foreach (var v in vice)
            {
                if (v.Key.Contains(e.Location))
                {
                    NabidkaDne(v.Value, e.Location);
                    return;
                }
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Only entries react to a double click, not the "more" links.
            foreach (var o in oblasti)
                if (o.Key.Contains(e.Location))
                {
                    if (Otevrit != null)
                        Otevrit(this, new UdalostEventArgs(o.Value));
                    return;
                }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string tip = null;
            foreach (var o in oblasti)
                if (o.Key.Contains(e.Location))
                {
                    UdalostVMesici u = o.Value;
                    // Tooltip shows subject, then the date and time range, with the end reduced to
                    // a time when it falls on the start date, then the place when set.
                    tip = u.Predmet + "\r\n"
                        + (u.CelyDen ? u.Zacatek.ToString("d. M. yyyy") + " (celý den)"
                            : u.Zacatek.ToString("d. M. yyyy H:mm") + " – "
                              + (u.Konec.Date == u.Zacatek.Date ? u.Konec.ToString("H:mm")
                                 : u.Konec.ToString("d. M. yyyy H:mm")))
                        + (string.IsNullOrEmpty(u.Polozka.Misto) ? "" : "\r\n" + u.Polozka.Misto);
                    break;
                }
            // Calling SetToolTip only when the text changes keeps the tip from being reset on
            // every mouse move.
            Cursor = tip != null ? Cursors.Hand : Cursors.Default;
            if (tip != posledniTip)
            {
                posledniTip = tip;
                this.tip.SetToolTip(this, tip);
            }
        }

        private void Vyber(UdalostVMesici u)
        {
            vybrana = u;
            Invalidate();
            if (Vybrano != null)
                Vybrano(this, new UdalostEventArgs(u));
        }

        /// <summary>Rozbalit vše, co se na dni nevešlo: jeden klik místo skoku mezi zobrazeními.</summary>
        private void NabidkaDne(DateTime d, Point kde)
        {
            var nabidka = new ContextMenuStrip();
            var nadpis = new ToolStripLabel(d.ToString("dddd d. M. yyyy", new CultureInfo("cs-CZ")));
            nadpis.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            nabidka.Items.Add(nadpis);

            // The menu lists every entry of the day, including those already visible in the cell.
            foreach (var u in NaDen(d))
            {
                // Each menu handler captures its own occurrence through this local copy.
                UdalostVMesici pro = u;
                nabidka.Items.Add(
                    (u.CelyDen ? "" : u.Zacatek.ToString("H:mm") + "  ") + u.Predmet,
                    null, delegate { Vyber(pro); });
            }

            // The menu and its title font are released once the menu has closed and a clicked
            // item has run.
            nabidka.Closed += (s, e) => BeginInvoke((Action)(() => { nadpis.Font.Dispose(); nabidka.Dispose(); }));
            nabidka.Show(this, kde);
        }
    }
}
