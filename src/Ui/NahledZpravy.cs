/*
 * Shows one selected mailbox item in a Windows Forms control: a beige header band with subject,
 * sender, recipients and date, an optional notice strip, a tile list of attachments, and a body
 * area holding either a RichTextBox or a WebBrowser that is created on first use. A caller passes
 * an item to Zobraz, which fills the header and then calls ZobrazTelo; ZobrazTelo renders the
 * body, rebuilds the shared viditelne list and the attachment tiles, and composes the notice text.
 * Vycisti resets everything to a placeholder label. The zprava field is the state that every
 * button, menu, link and navigation handler reads, and its Zamcena flag turns off the attachment
 * buttons, header viewing, message saving and link opening.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui
{
    public class NahledZpravy : UserControl
    {
        /// <summary>
        /// Shared beige used by the header panel, the avatar and every value box, so the read-only
        /// boxes blend into the band.
        /// </summary>
        private static readonly Color Bezova = Color.FromArgb(243, 238, 234);
        private static readonly Color BarvaTextu = Color.FromArgb(29, 29, 27);

        private readonly Panel hlavicka = new Panel();
        /// <summary>
        /// These initializers call static helpers that read Bezova and BarvaTextu; static fields
        /// are set before any instance exists, so the colours are ready.
        /// </summary>
        private readonly TextBox tPredmet = PoleHodnoty(true);
        private readonly TextBox tOd = PoleHodnoty(false);
        private readonly TextBox tKomu = PoleHodnoty(false);
        private readonly TextBox tKopie = PoleHodnoty(false);
        private readonly TextBox tDatum = PoleHodnoty(false);
        /// <summary>
        /// Kept as a field, unlike the other labels' roles, because Zobraz shows or hides the copy
        /// row per item.
        /// </summary>
        private readonly Label lKopie = Popisek("Kopie:");
        private readonly Label lOdP = Popisek("Od:");
        private readonly Label lKomuP = Popisek("Komu:");
        private readonly Label lDatumP = Popisek("Datum:");
        private readonly Button bHlavicky = new Button();
        private readonly Button bUlozitZpravu = new Button();
        private readonly Button bTisk = new Button();

        private readonly Panel lista = new Panel();
        private readonly Label lInfo = new Label();
        private readonly LinkLabel lNacist = new LinkLabel();

        private readonly Panel prilohyPanel = new Panel();
        private readonly ListView lvPrilohy = new ListView();
        private readonly ImageList ikony = new ImageList();
        private readonly Avatar avatar = new Avatar();
        private readonly Label lPrilohy = new Label();
        private readonly Button bOtevrit = new Button();
        private readonly Button bUlozit = new Button();
        private readonly Button bUlozitVse = new Button();

        private readonly Panel telo = new Panel();
        /// <summary>
        /// Not readonly: it stays null until the Web property first builds it, so items with RTF
        /// bodies never create a browser.
        /// </summary>
        private WebBrowser web;
        private readonly RichTextBox rtf = new RichTextBox();
        private readonly Label lPrazdno = new Label();
        private readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// The item on screen, or null after Vycisti; handlers check it before acting.
        /// </summary>
        private Zprava zprava;
        /// <summary>
        /// Reset to false by each Zobraz and set to true only by the "load images" link, so
        /// permission never carries over to the next item.
        /// </summary>
        private bool povolitInternet;
        /// <summary>
        /// Replaced with a new list instead of cleared, so a list already handed to Soubory.UlozVse
        /// is not changed by this class when the view is redrawn.
        /// </summary>
        private List<Priloha> viditelne = new List<Priloha>();

        public NahledZpravy()
        {
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);

            // hlavička zprávy
            hlavicka.Dock = DockStyle.Top;
            hlavicka.BackColor = Bezova;
            hlavicka.Padding = new Padding(12, 10, 12, 8);

            // Column 0 sizes to the labels, column 1 takes the remaining width and column 2 sizes
            // to the button strip.
            var policka = new TableLayoutPanel();
            policka.Dock = DockStyle.Fill;
            policka.ColumnCount = 3;
            policka.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            policka.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            policka.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            policka.RowCount = 5;

            policka.Controls.Add(tPredmet, 0, 0);
            // The subject spans columns 0 and 1 so it starts at the left edge, leaving column 2 of
            // row 0 for the buttons.
            policka.SetColumnSpan(tPredmet, 2);

            bHlavicky.Text = "Hlavičky…";
            bHlavicky.AutoSize = true;
            bHlavicky.Margin = new Padding(6, 0, 0, 0);
            tip.SetToolTip(bHlavicky, "Technické hlavičky internetové zprávy (cesta zprávy přes servery, odesílající systém).");
            bHlavicky.Click += (a, b) => UkazHlavicky();

            bUlozitZpravu.Text = "Uložit zprávu…";
            bUlozitZpravu.AutoSize = true;
            bUlozitZpravu.Margin = new Padding(6, 0, 0, 0);
            tip.SetToolTip(bUlozitZpravu, "Uložit celou zprávu i s přílohami jako .msg (Outlook) nebo .eml (Thunderbird, Pošta ve Windows).");
            bUlozitZpravu.Click += (a, b) => { if (zprava != null) Soubory.UlozZpravu(FindForm(), zprava, null); };

            bTisk.Text = "Tisk…";
            bTisk.AutoSize = true;
            bTisk.Margin = new Padding(6, 0, 0, 0);
            tip.SetToolTip(bTisk, "Náhled tisku zprávy s hlavičkou (od, komu, datum, seznam příloh) – tisk bez Outlooku.");
            bTisk.Click += (a, b) => Tiskni();

            var tlacitka = new FlowLayoutPanel();
            tlacitka.AutoSize = true;
            tlacitka.WrapContents = false;
            tlacitka.Margin = new Padding(0);
            tlacitka.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // A left-to-right flow, so the buttons appear in the order Tisk, Uložit zprávu,
            // Hlavičky.
            tlacitka.Controls.Add(bTisk);
            tlacitka.Controls.Add(bUlozitZpravu);
            tlacitka.Controls.Add(bHlavicky);
            policka.Controls.Add(tlacitka, 2, 0);

            // Each value spans columns 1 and 2, so below row 0 the button column is taken over by
            // the values.
            policka.Controls.Add(lOdP, 0, 1); policka.Controls.Add(tOd, 1, 1); policka.SetColumnSpan(tOd, 2);
            policka.Controls.Add(lKomuP, 0, 2); policka.Controls.Add(tKomu, 1, 2); policka.SetColumnSpan(tKomu, 2);
            policka.Controls.Add(lKopie, 0, 3); policka.Controls.Add(tKopie, 1, 3); policka.SetColumnSpan(tKopie, 2);
            policka.Controls.Add(lDatumP, 0, 4); policka.Controls.Add(tDatum, 1, 4); policka.SetColumnSpan(tDatum, 2);
            // One auto-size style per row, matching RowCount 5.
            for (int i = 0; i < 5; i++) policka.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            avatar.Dock = DockStyle.Left;
            avatar.Width = 58;
            avatar.BackColor = Bezova;

            var spodniLinka = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Brand.Linka };
            // The Fill table is added first because WinForms docks from the last added control
            // backwards, so the bottom line and the left avatar claim their edges before the table
            // fills what remains.
            hlavicka.Controls.Add(policka);
            hlavicka.Controls.Add(avatar);
            hlavicka.Controls.Add(spodniLinka);
            // Starting height for the full header with the copy row; Zobraz switches between 122,
            // 100 and 56.
            hlavicka.Height = 122;

            // upozornění a tlačítko pro načtení obrázků
            lista.Dock = DockStyle.Top;
            // Default yellow; ZobrazTelo switches this strip to a pink shade for locked items.
            lista.BackColor = Color.FromArgb(255, 244, 206);
            lista.Padding = new Padding(10, 4, 10, 4);
            lInfo.Dock = DockStyle.Fill;
            lInfo.ForeColor = BarvaTextu;
            lInfo.TextAlign = ContentAlignment.MiddleLeft;
            lNacist.Dock = DockStyle.Right;
            lNacist.AutoSize = true;
            lNacist.Text = "Načíst obrázky z internetu";
            lNacist.Padding = new Padding(0, 4, 0, 0);
            // Sets the flag and re-renders only the body and attachment list; the flag stays set
            // until the next Zobraz.
            lNacist.LinkClicked += (a, b) => { povolitInternet = true; ZobrazTelo(); };
            tip.SetToolTip(lNacist, "Načte obrázky a styly ze serverů odesílatele. Odesílatel se tím může dozvědět, že jste zprávu otevřeli.");
            // Same docking rule: the Fill label goes in before the right-docked link.
            lista.Controls.Add(lInfo);
            lista.Controls.Add(lNacist);
            lista.Visible = false;

            // panel příloh
            prilohyPanel.Dock = DockStyle.Top;
            // Placeholder height; once tiles exist UpravVyskuPriloh replaces it with a value of at
            // least 90.
            prilohyPanel.Height = 76;
            prilohyPanel.Padding = new Padding(12, 4, 12, 6);
            prilohyPanel.BackColor = Color.White;

            lPrilohy.Dock = DockStyle.Top;
            lPrilohy.Height = 18;
            lPrilohy.ForeColor = Brand.Seda;
            lPrilohy.TextAlign = ContentAlignment.MiddleLeft;

            ikony.ColorDepth = ColorDepth.Depth32Bit;
            ikony.ImageSize = new Size(32, 32);

            lvPrilohy.Dock = DockStyle.Fill;
            lvPrilohy.View = View.Tile;
            lvPrilohy.LargeImageList = ikony;
            // Each tile is 250×42 pixels; UpravVyskuPriloh uses these numbers to work out columns
            // and rows.
            lvPrilohy.TileSize = new Size(250, 42);
            lvPrilohy.Columns.Add("Název", 200);
            lvPrilohy.Columns.Add("Velikost", 80);
            lvPrilohy.BorderStyle = BorderStyle.None;
            Vzhled.StylPruzkumnika(lvPrilohy);
            // Resizing changes how many tiles fit per row, so the panel height is recomputed.
            lvPrilohy.Resize += (a, b) => UpravVyskuPriloh();
            lvPrilohy.MultiSelect = true;
            lvPrilohy.HideSelection = false;
            lvPrilohy.DoubleClick += (a, b) => Otevri();
            lvPrilohy.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) Otevri(); };

            var menu = new ContextMenuStrip();
            menu.Items.Add("Otevřít", null, (a, b) => Otevri());
            menu.Items.Add("Uložit jako…", null, (a, b) => Uloz());
            // Hands over the current viditelne list, which is the same list the "Uložit vše…"
            // button uses.
            menu.Items.Add("Uložit všechny přílohy…", null, (a, b) => Soubory.UlozVse(FindForm(), viditelne));
            lvPrilohy.ContextMenuStrip = menu;

            var vpravo = new FlowLayoutPanel();
            vpravo.Dock = DockStyle.Right;
            vpravo.FlowDirection = FlowDirection.TopDown;
            vpravo.AutoSize = true;
            vpravo.WrapContents = false;
            vpravo.Padding = new Padding(6, 0, 0, 0);

            NastavTlacitko(bOtevrit, "Otevřít", (a, b) => Otevri());
            NastavTlacitko(bUlozit, "Uložit…", (a, b) => Uloz());
            NastavTlacitko(bUlozitVse, "Uložit vše…", (a, b) => Soubory.UlozVse(FindForm(), viditelne));
            // First bold font; ZobrazTelo later swaps it and disposes the old one.
            bUlozitVse.Font = new Font(Font, FontStyle.Bold);
            bUlozitVse.BackColor = Color.FromArgb(204, 228, 247);
            bUlozitVse.UseVisualStyleBackColor = false;

            var radek = new FlowLayoutPanel();
            radek.AutoSize = true;
            radek.WrapContents = false;
            radek.Margin = new Padding(0);
            radek.Controls.Add(bOtevrit);
            radek.Controls.Add(bUlozit);
            vpravo.Controls.Add(radek);
            vpravo.Controls.Add(bUlozitVse);

            var spodek = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Brand.Linka };
            // Fill list first, then right, top and bottom docked parts, for the same reverse
            // docking order.
            prilohyPanel.Controls.Add(lvPrilohy);
            prilohyPanel.Controls.Add(vpravo);
            prilohyPanel.Controls.Add(lPrilohy);
            prilohyPanel.Controls.Add(spodek);
            prilohyPanel.Visible = false;

            // tělo zprávy
            telo.Dock = DockStyle.Fill;
            rtf.Dock = DockStyle.Fill;
            rtf.ReadOnly = true;
            rtf.BorderStyle = BorderStyle.None;
            rtf.BackColor = Color.White;
            rtf.Visible = false;
            // Otevřít odkaz z RTF těla – stejná bezpečnostní hláška jako u HTML.
            rtf.LinkClicked += (s, e) => OtevriOdkaz(e.LinkText);

            // Shares the Fill area with rtf; visibility decides which of them is seen.
            lPrazdno.Dock = DockStyle.Fill;
            lPrazdno.TextAlign = ContentAlignment.MiddleCenter;
            lPrazdno.ForeColor = Brand.Seda;
            lPrazdno.Font = new Font("Segoe UI", 11f);
            lPrazdno.Text = "Vyberte zprávu ze seznamu.";

            telo.Controls.Add(rtf);
            telo.Controls.Add(lPrazdno);

            // pořadí přidání odpovídá DockStyle.Top – horní je to, co se má vidět nahoře
            Controls.Add(telo);
            Controls.Add(prilohyPanel);
            Controls.Add(lista);
            Controls.Add(hlavicka);
            // Hidden until Zobraz fills it.
            hlavicka.Visible = false;
        }

        /// <summary>
        /// Builds a read-only, borderless box that looks like a label but still lets the user
        /// select and copy text; TabStop off keeps it out of keyboard tabbing. With predmet true it
        /// gets a larger bold font and a wider bottom margin.
        /// </summary>
        private static TextBox PoleHodnoty(bool predmet)
        {
            var t = new TextBox();
            t.ReadOnly = true;
            t.BorderStyle = BorderStyle.None;
            t.BackColor = Bezova;
            t.ForeColor = BarvaTextu;
            t.TabStop = false;
            t.Dock = DockStyle.Fill;
            t.Margin = new Padding(0, 2, 0, 2);
            if (predmet)
            {
                t.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
                t.Margin = new Padding(0, 0, 0, 4);
            }
            return t;
        }

        private static Label Popisek(string s)
        {
            return new Label { Text = s, AutoSize = true, ForeColor = Brand.Seda, Margin = new Padding(0, 2, 8, 2) };
        }

        /// <summary>
        /// Minimum width 80 keeps short captions such as "Otevřít" the same width as longer ones.
        /// </summary>
        private static void NastavTlacitko(Button b, string text, EventHandler h)
        {
            b.Text = text;
            b.AutoSize = true;
            b.MinimumSize = new Size(80, 0);
            b.Margin = new Padding(0, 0, 4, 2);
            b.Click += h;
        }

        /// <summary>
        /// Creates the browser once, on the first HTML body, adds it to telo and brings it in front
        /// of the RTF box and placeholder. Every navigation except about: pages is cancelled and
        /// routed through OtevriOdkaz, and new windows are cancelled.
        /// </summary>
        private WebBrowser Web
        {
            get
            {
                if (web == null)
                {
                    web = new WebBrowser();
                    web.Dock = DockStyle.Fill;
                    web.ScriptErrorsSuppressed = true;
                    web.AllowWebBrowserDrop = false;
                    web.IsWebBrowserContextMenuEnabled = true;
                    web.WebBrowserShortcutsEnabled = true;
                    web.Navigating += (s, e) =>
                    {
                        // A null Url becomes an empty string, which does not start with about:, so
                        // it is cancelled and OtevriOdkaz then ignores it.
                        string u = e.Url == null ? "" : e.Url.ToString();
                        // Setting DocumentText navigates to an about: page, so this early return
                        // is what lets the rendered body load at all.
                        if (u.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                            return;
                        // Cancelling comes before the lock check, so a locked item's links never
                        // navigate even inside the control.
                        e.Cancel = true;
                        if (zprava != null && zprava.Zamcena)
                            return; // "zamknutá" zpráva: odkazy nejdou vůbec
                        OtevriOdkaz(u);
                    };
                    // Blocks pop-up windows that a body could otherwise open outside this control.
                    web.NewWindow += (s, e) => { e.Cancel = true; };
                    telo.Controls.Add(web);
                    web.BringToFront();
                }
                return web;
            }
        }

        // Bezpečnostní hláška před otevřením odkazu z těla – u staré zprávy
        // (a tím spíš u nevyžádané) může být odkaz podvodný a vést na
        // phishingový web.
        private void OtevriOdkaz(string u)
        {
            if (string.IsNullOrEmpty(u)) return;
            string malym = u.ToLowerInvariant();
            if (!malym.StartsWith("http://") && !malym.StartsWith("https://")
                && !malym.StartsWith("mailto:"))
                return;
            if (zprava != null && zprava.Zamcena)
                return; // jistota, v HTML jsou stejně skryté
            // A 450-character URL is shown as its first 300 characters plus an ellipsis in the
            // question, but the full URL is what gets opened.
            string ukazka = u.Length > 300 ? u.Substring(0, 300) + "…" : u;
            bool nevyzadana = zprava != null && zprava.ZNevyzadane;
            string otazka = nevyzadana
                ? "Zpráva je ze složky Nevyžádaná pošta – odkaz může vést na podvodný web.\r\n\r\n"
                  + ukazka + "\r\n\r\nOpravdu ho otevřít v prohlížeči?"
                : "Otevřít tento odkaz v prohlížeči?\r\n\r\n" + ukazka
                  + "\r\n\r\nZkontrolujte adresu – u starých zpráv může odkaz vést na podvodný web.";
            // Button2 (No) is the default, so pressing Enter declines; junk-folder items get the
            // warning icon.
            if (MessageBox.Show(FindForm(), otazka, "PST Prohlížeč",
                    MessageBoxButtons.YesNo,
                    nevyzadana ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // UseShellExecute hands the URL to the system's default handler; any exception is
            // swallowed and nothing happens.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Clears the current item and shows the given text in the placeholder. With zprava null,
        /// MaZpravu is false and Tiskni and the save button do nothing; an existing browser is only
        /// hidden, not destroyed.
        /// </summary>
        public void Vycisti(string text)
        {
            zprava = null;
            viditelne = new List<Priloha>();
            hlavicka.Visible = false;
            lista.Visible = false;
            prilohyPanel.Visible = false;
            if (web != null) web.Visible = false;
            rtf.Visible = false;
            lPrazdno.Text = text;
            lPrazdno.Visible = true;
        }

        /// <summary>
        /// Expects a non-null item whose Kopie and SkrytaKopie are non-null, since their Length is
        /// read. Resets image permission, then fills the header before rendering the body.
        /// </summary>
        public void Zobraz(Zprava z)
        {
            zprava = z;
            povolitInternet = false;

            // Předmět zamčených zpráv se zobrazuje začerněný.
            tPredmet.Text = string.IsNullOrEmpty(z.Predmet) ? "(bez předmětu)" :
                            z.Zamcena ? HtmlBezpecne.ZacerniText(z.Predmet) : z.Predmet;
            tOd.Text = z.Od;
            tKomu.Text = z.Komu;
            tKopie.Text = z.Kopie;

            // Example: Kopie "a" and SkrytaKopie "b" give "a   |   skrytá: b"; only SkrytaKopie
            // "b" gives "skrytá: b"; the row is shown if either is non-empty.
            bool maKopii = z.Kopie.Length > 0 || z.SkrytaKopie.Length > 0;
            if (z.SkrytaKopie.Length > 0)
                tKopie.Text = (z.Kopie.Length > 0 ? z.Kopie + "   |   skrytá: " : "skrytá: ") + z.SkrytaKopie;
            lKopie.Visible = maKopii;
            tKopie.Visible = maKopii;

            string datum = "";
            if (z.Odeslano != null) datum = "odesláno " + z.Odeslano.Value.ToString("d. M. yyyy H:mm");
            // Delivery time is added only when there is no sent time or it differs by at least a
            // minute; sent 10:00:00 and delivered 10:00:40 differ by about 0.67 minutes, so only
            // the sent time appears.
            if (z.Doruceno != null &&
                (z.Odeslano == null || Math.Abs((z.Doruceno.Value - z.Odeslano.Value).TotalMinutes) >= 1))
                datum = datum + (datum.Length > 0 ? ", " : "") + "doručeno " + z.Doruceno.Value.ToString("d. M. yyyy H:mm");
            // A Dulezitost value of 2 appends the high-importance marker; other values add
            // nothing.
            if (z.Dulezitost == 2) datum += "   ·   vysoká důležitost";
            tDatum.Text = datum;

            // Clears any selection left from the previous item so no box shows highlighted text.
            foreach (var t in new[] { tPredmet, tOd, tKomu, tKopie, tDatum })
            { t.SelectionStart = 0; t.SelectionLength = 0; }

            // Tooltips carry the full text, because long address lists get cut off in the boxes.
            foreach (var t in new[] { tOd, tKomu, tKopie })
                tip.SetToolTip(t, t.Text);

            // Enabled only when headers exist and the item is not locked; the tooltip changes to
            // explain the locked case.
            bHlavicky.Enabled = !string.IsNullOrEmpty(z.Hlavicky) && !z.Zamcena;
            tip.SetToolTip(bHlavicky, z.Zamcena
                ? "U zpráv zachycených antivirem se hlavičky nezobrazují."
                : "Technické hlavičky internetové zprávy (cesta zprávy přes servery, odesílající systém).");
            // These controls are reset on every call because the previous item may have been a
            // contact or task that hid them.
            bHlavicky.Visible = true;
            bUlozitZpravu.Text = "Uložit zprávu…";
            bUlozitZpravu.Enabled = !z.Zamcena;
            avatar.Nastav(z.OdJmeno, z.OdAdresa);
            avatar.Visible = true;

            foreach (var c in new Control[] { lOdP, tOd, lKomuP, tKomu, lDatumP, tDatum })
                c.Visible = true;
            // 122 pixels fits five rows with the copy row, 100 fits four.
            hlavicka.Height = (maKopii) ? 122 : 100;

            var druh = z.DruhPolozky;
            // Contacts, calendar items, tasks and notes show only the subject line: address and
            // date rows and the header button are hidden and the band shrinks to 56.
            if (druh == DruhObsahu.Kontakty || druh == DruhObsahu.Kalendar
                || druh == DruhObsahu.Ukoly || druh == DruhObsahu.Poznamky)
            {
                foreach (var c in new Control[] { lOdP, tOd, lKomuP, tKomu, lKopie, tKopie, lDatumP, tDatum })
                    c.Visible = false;
                bHlavicky.Visible = false;
                bUlozitZpravu.Text = "Uložit…";
                avatar.Visible = (druh == DruhObsahu.Kontakty);
                if (druh == DruhObsahu.Kontakty)
                {
                    try
                    {
                        // If reading the contact fails, the exception is ignored and the subject
                        // text set earlier is kept.
                        Kontakt k = z.NactiKontakt();
                        tPredmet.Text = k.Jmeno;
                        avatar.Nastav(k.Jmeno, k.PrvniEmail);
                    }
                    catch { }
                }
                // Prefixes the kind: a task with subject "X" shows "Úkol  ·  X".
                tPredmet.Text = (druh == DruhObsahu.Ukoly ? "Úkol"
                              : druh == DruhObsahu.Kalendar ? "Schůzka"
                              : druh == DruhObsahu.Kontakty ? "Kontakt" : "Poznámka")
                              + "  ·  " + tPredmet.Text;
                tPredmet.SelectionLength = 0;
                hlavicka.Height = 56;
            }

            // Header is shown and the placeholder hidden before the body is rendered.
            hlavicka.Visible = true;
            lPrazdno.Visible = false;
            ZobrazTelo();
        }

        // Přípravu těla HTML a výpis příloh lze kdykoli zopakovat (po povolení
        // načtení obrázků), aniž by se znovu sháněly přílohy ze souboru.
        private void ZobrazTelo()
        {
            // Works only from the stored zprava, which is why the image link can call it again
            // without arguments.
            Zprava z = zprava;
            if (z == null) return;

            HtmlVysledek html = null;
            if (z.Druh == DruhTela.Rtf)
            {
                if (web != null) web.Visible = false;
                // If the RichTextBox rejects the raw RTF with an exception, the plain text body is
                // shown instead.
                try { rtf.Rtf = z.RtfSurove; }
                catch { rtf.Text = z.Text; }
                rtf.Visible = true;
                rtf.BringToFront();
            }
            else
            {
                rtf.Visible = false;
                // Tisk.TeloHtml builds the body HTML, and HtmlBezpecne.Priprav takes it with the
                // attachments, the image permission and the lock flag; its Html, PouziteVlozene
                // and ZablokovanoZInternetu results are used below.
                html = HtmlBezpecne.Priprav(Tisk.TeloHtml(z, false), z.Prilohy, povolitInternet, z.Zamcena);
                var prohlizec = Web;
                prohlizec.Visible = true;
                prohlizec.DocumentText = html.Html;
            }

            // Attachments whose Poradi appears in PouziteVlozene are already shown inside the HTML
            // and are left out; a contact's photo is left out for contacts. For RTF bodies html is
            // null, so no attachment is skipped for the first reason.
            viditelne = new List<Priloha>();
            foreach (var p in z.Prilohy)
            {
                if (html != null && html.PouziteVlozene.Contains(p.Poradi)) continue;
                if (p.JeFotoKontaktu && z.DruhPolozky == DruhObsahu.Kontakty) continue;
                viditelne.Add(p);
            }

            // Zamčená zpráva (antiviry) neumožňuje otevírat, měnit ani ukládat její přílohy.
            bOtevrit.Enabled = bUlozit.Enabled = bUlozitVse.Enabled = !z.Zamcena;
            bUlozitVse.BackColor = z.Zamcena ? SystemColors.Control : Color.FromArgb(204, 228, 247);
            bUlozitVse.UseVisualStyleBackColor = z.Zamcena;
            // A new Font is made on every call and the previous one, also made here or in the
            // constructor, is released. The bold look matches the highlighted colour set just above.
            var staryFont = bUlozitVse.Font;
            bUlozitVse.Font = new Font(Font, z.Zamcena ? FontStyle.Regular : FontStyle.Bold);
            staryFont.Dispose();

            // Sums sizes of file attachments only; embedded messages and other kinds add nothing.
            long celkem = 0;
            lvPrilohy.BeginUpdate();
            lvPrilohy.Items.Clear();
            // Images are cleared together with the items, so Images.Count - 1 right after each Add
            // is the index of that item's own icon.
            ikony.Images.Clear();
            foreach (var p in viditelne)
            {
                ikony.Images.Add(Soubory.Ikona(p.Nazev, p.JeZprava, true));
                string velikost = p.JeSoubor ? Soubory.Velikost(p.Velikost)
                                : (p.JeZprava ? "vložená zpráva" : p.PopisMetody);
                var radek = new ListViewItem(z.Zamcena
                    ? HtmlBezpecne.ZacerniText(p.Nazev) : p.Nazev,
                    ikony.Images.Count - 1);
                radek.SubItems.Add(velikost);
                if (p.JeSoubor) celkem += p.Velikost;
                // The Priloha is kept in Tag so Vybrane can read it back from the selection.
                radek.Tag = p;
                radek.ToolTipText = radek.Text;
                lvPrilohy.Items.Add(radek);
            }
            lvPrilohy.EndUpdate();
            lvPrilohy.ShowItemToolTips = true;

            // Czech plurals: 1 gives "1 příloha", 2 to 4 give "přílohy", 5 and more give "příloh".
            // Example: three files totalling some size give "3 přílohy  ·  <size>  ·  dvojklikem
            // otevřete".
            lPrilohy.Text = (z.Zamcena ? "ZAMČENO  ·  " : "") +
                (viditelne.Count == 1 ? "1 příloha" : viditelne.Count + (viditelne.Count < 5 ? " přílohy" : " příloh"))
                + (celkem > 0 ? "  ·  " + Soubory.Velikost(celkem) : "")
                + (z.Zamcena ? "" : "  ·  dvojklikem otevřete");
            // With no visible attachments the whole panel is hidden.
            prilohyPanel.Visible = viditelne.Count > 0;
            UpravVyskuPriloh();

            var info = new List<string>();
            // The locked notice replaces the junk-folder notice; the junk warning appears only
            // when there are attachments to warn about.
            if (z.Zamcena)
                info.Add("Složka antiviru – přílohy jsou zamčené a odkazy skryté. Rozhodl o tom antivirus, prohlížeč to respektuje.");
            else if (z.ZNevyzadane && viditelne.Count > 0)
                info.Add("Zpráva ze složky Nevyžádaná pošta – přílohy otevírejte opatrně.");
            if (z.Zasifrovana) info.Add("Zpráva je zašifrovaná – bez certifikátu příjemce ji nejde přečíst.");
            if (z.Podepsana) info.Add("Zpráva je elektronicky podepsaná. Přílohy jsou vybalené z podpisu, platnost podpisu se neověřuje.");
            if (html != null && html.ZablokovanoZInternetu > 0 && !z.Zamcena)
                info.Add("Obrázky z internetu jsou zablokované (ochrana proti sledování).");
            if (z.Chyby.Count > 0)
                info.Add("Část zprávy nejde přečíst: " + z.Chyby[0]);

            // The link appears only when something was blocked and the item is not locked.
            lNacist.Visible = html != null && html.ZablokovanoZInternetu > 0 && !z.Zamcena;
            lInfo.Text = string.Join("  ", info.ToArray());
            // More than one notice gets a 40-pixel strip, one notice 26; with none the strip is
            // hidden.
            lista.Height = info.Count > 1 ? 40 : 26;
            lista.BackColor = z.Zamcena ? Color.FromArgb(253, 232, 233) : Color.FromArgb(255, 244, 206);
            lista.Visible = info.Count > 0;
        }

        // Počet sloupců se s šířkou panelu mění – výška se musí vejít na 1 nebo 2 řady,
        // jinak by stačily jen 2 viditelné kartičky.
        private void UpravVyskuPriloh()
        {
            int pocet = lvPrilohy.Items.Count;
            if (pocet == 0) return;
            // Example: client width 530 gives (530 − 4) / 254 = 2 columns; five items give (5 + 2
            // − 1) / 2 = 3 rows, capped at 2.
            int sloupcu = Math.Max(1, (lvPrilohy.ClientSize.Width - 4) / (lvPrilohy.TileSize.Width + 4));
            int radku = Math.Min(2, (pocet + sloupcu - 1) / sloupcu);
            // Each row takes 42 + 6 pixels plus 28 for the caption; the two-row case above gives
            // 28 + 96 + 4 = 128, the extra 4 being added because 5 items exceed 2 × 2 tiles.
            int vyska = 28 + radku * (lvPrilohy.TileSize.Height + 6) + (radku == 2 && pocet > 2 * sloupcu ? 4 : 0);
            // One row gives 28 + 48 = 76, raised here to the 90-pixel minimum.
            vyska = Math.Max(vyska, 90);
            if (prilohyPanel.Height != vyska)
                prilohyPanel.Height = vyska;
        }

        /// <summary>
        /// Returns the selected attachments; when nothing is selected but exactly one attachment is
        /// listed, that one is used so a single attachment needs no selection.
        /// </summary>
        private List<Priloha> Vybrane()
        {
            var v = new List<Priloha>();
            foreach (ListViewItem radek in lvPrilohy.SelectedItems)
                v.Add((Priloha)radek.Tag);
            if (v.Count == 0 && viditelne.Count == 1) v.Add(viditelne[0]);
            return v;
        }

        private void Otevri()
        {
            var vybrane = Vybrane();
            // An empty result means several attachments are listed and none is selected, so the
            // user is asked to pick one.
            if (vybrane.Count == 0)
            { MessageBox.Show(FindForm(), "Nejdřív vyberte přílohu.", "PST Prohlížeč"); return; }
            foreach (var p in vybrane)
                Soubory.Otevri(FindForm(), p);
        }

        private void Uloz()
        {
            var vybrane = Vybrane();
            if (vybrane.Count == 0)
            { MessageBox.Show(FindForm(), "Nejdřív vyberte přílohu.", "PST Prohlížeč"); return; }
            // Several selected go through the save-all dialog with just the selected ones; one
            // goes through the single-file save.
            if (vybrane.Count > 1)
                Soubory.UlozVse(FindForm(), vybrane);
            else
                Soubory.Uloz(FindForm(), vybrane[0]);
        }

        /// <summary>Tiskne zobrazenou položku (zprávu, kontakt, úkol, schůzku…).</summary>
        public void Tiskni()
        {
            // Passes the current image permission along with the item; does nothing when no item
            // is shown.
            if (zprava != null) Tisk.Zprava(FindForm(), zprava, povolitInternet);
        }

        public bool MaZpravu { get { return zprava != null; } }

        private void UkazHlavicky()
        {
            // Opens nothing for an empty item or an item without header text.
            if (zprava == null || string.IsNullOrEmpty(zprava.Hlavicky)) return;
            var okno = new Form();
            okno.Text = "Hlavičky zprávy – " + zprava.Predmet;
            okno.Size = new Size(820, 560);
            okno.StartPosition = FormStartPosition.CenterParent;
            Brand.NastavIkonu(okno);

            var pole = new TextBox();
            pole.Multiline = true;
            pole.ReadOnly = true;
            pole.ScrollBars = ScrollBars.Both;
            pole.WordWrap = false;
            pole.Dock = DockStyle.Fill;
            pole.Font = new Font("Consolas", 9f);
            pole.BackColor = Color.White;
            // Turns every line ending into CRLF, which a multiline TextBox needs to break lines:
            // "a\nb\r\nc" becomes "a\r\nb\r\nc" without doubling the existing CRLF.
            pole.Text = zprava.Hlavicky.Replace("\r\n", "\n").Replace("\n", "\r\n");
            okno.Controls.Add(pole);
            // After the window appears, the caret is moved to the start and scrolled there so the
            // text opens at the top with nothing highlighted.
            okno.Shown += (a, b) => { pole.SelectionStart = 0; pole.SelectionLength = 0; pole.ScrollToCaret(); };
            // A non-modal window owned by the form, so several header windows can be open at once.
            okno.Show(FindForm());
        }
    }
}
