/*
 * Runs the three exports from an archive folder: contacts, calendar and attachments. Each public
 * method first refuses an antivirus folder through Antivir, then asks for a target with a save
 * dialog or OknoPrilohSlozky. It then runs the reading and writing on a background thread through
 * OknoPrubehu.Spust. Results are written into captured locals and read only after Spust has
 * returned true. Hotovo then shows a summary and offers to open the result. OknoPrilohSlozky
 * checks the attachment settings, creates the target directory and only then returns a Nastaveni.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PstProhlizec.Export;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui {
    /// <summary>
    /// Exporty ze složky archivu. Všechny běží s oknem průběhu
    /// a složky antiviru nepouštějí.
    /// </summary>
    public static class Exporty {
        /// <summary>
        /// Returns true after showing an error when the folder is flagged as antivirus, and every
        /// export returns at once on true, so nothing is read or written from such a folder.
        /// </summary>
        private static bool Antivir(IWin32Window okno, Slozka s) {
            if (!s.JeAntivirova) return false;
            MessageBox.Show(okno, "Složka „" + s.Nazev + "“ je složka antiviru – z ní se nic neexportuje ani neukládá. " +
                                  "Rozhodl o tom antivirus, prohlížeč to respektuje.", "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return true;
        }

        /// <summary>Kontakty – vizitky vCard i tabulka CSV.</summary>
        public static void Kontakty(IWin32Window okno, Slozka s) {
            if (Antivir(okno, s)) return;
            int format;
            string cesta;
            using (var d = new SaveFileDialog()) {
                d.Title = "Exportovat kontakty – " + s.Nazev;
                d.FileName = Diag.BezpecnyNazev(s.Nazev);
                d.Filter = "Vizitky vCard (*.vcf) – telefon, Gmail, Outlook, Apple|*.vcf|Tabulka pro Excel (*.csv)|*.csv";
                d.DefaultExt = "vcf";
                d.AddExtension = true;
                d.OverwritePrompt = true;
                if (d.ShowDialog(okno) != DialogResult.OK) return;

                // FilterIndex is 1-based and follows the order in Filter, so 2 means the CSV
                // entry. It is copied into a local before the dialog is disposed because the
                // background lambda reads it later.
                format = d.FilterIndex;
                cesta = d.FileName;
            }
            // Filled on the worker thread and read only after Spust returns true, by which point
            // the task has finished; on cancel or failure Spust returns false and no summary
            // appears.
            int pocet = 0;
            if (!OknoPrubehu.Spust(okno, "Export kontaktů", (stop, p) => {
                    var kontakty = KontaktyExport.Nacti(s, stop, p);
                    p.Report("Zapisuji " + kontakty.Count + " kontaktů…");
                    // Any index other than 2 writes vCard, so the default filter and an unexpected
                    // value both end up as .vcf.
                    if (format == 2) KontaktyExport.UlozCsv(kontakty, cesta);
                    else KontaktyExport.UlozVcf(kontakty, cesta);
                    pocet = kontakty.Count;
                })) return;
            Hotovo(okno, "Exportováno " + pocet.ToString("N0") + " kontaktů do souboru\r\n" + cesta, cesta);
        }

        /// <summary>Schůzky – iCalendar .ics pro Outlook a další kalendáře.</summary>
        public static void Kalendar(IWin32Window okno, Slozka s, string archiv) {
            if (Antivir(okno, s)) return;
            string cesta;
            using (var d = new SaveFileDialog()) {
                d.Title = "Exportovat kalendář – " + s.Nazev;
                d.FileName = Diag.BezpecnyNazev(s.Nazev);
                d.Filter = "Kalendář iCalendar (*.ics) – Outlook, Google, Apple, Thunderbird|*.ics";
                d.DefaultExt = "ics";
                d.AddExtension = true;
                d.OverwritePrompt = true;
                if (d.ShowDialog(okno) != DialogResult.OK) return;

                cesta = d.FileName;
            }
            // The recurring count only adds a note to the summary: for 10 events with 3 recurring,
            // the text reads "Exportováno 10 schůzek (z toho 3 opakovaných)"; with 0 recurring the
            // bracket is left out.
            int pocet = 0, opak = 0;
            if (!OknoPrubehu.Spust(okno, "Export kalendáře", (stop, p) => {
                    var udalosti = IcsExport.Nacti(s, stop, p);
                    p.Report("Zapisuji " + udalosti.Count + " schůzek…");
                    IcsExport.Uloz(udalosti, cesta, archiv);
                    pocet = udalosti.Count;
                    foreach (var u in udalosti) if (u.S.Opakuje) opak++;
                })) return;
            Hotovo(okno, "Exportováno " + pocet.ToString("N0") + " schůzek" +
                         (opak > 0 ? " (z toho " + opak + " opakovaných)" : "") + " do souboru\r\n" + cesta +
                         "\r\n\r\nV Outlooku: Soubor › Otevřít a exportovat › Import/export › Importovat soubor iCalendar (.ics).", cesta);
        }

        /// <summary>Přílohy ze složky do adresáře s přehledem CSV.</summary>
        public static void Prilohy(IWin32Window okno, Slozka s) {
            if (Antivir(okno, s)) return;
            PrilohyExport.Nastaveni n;
            using (var dlg = new OknoPrilohSlozky(s)) {
                if (dlg.ShowDialog(okno) != DialogResult.OK) return;
                n = dlg.Vysledek;
            }
            // Stays null when Spust returns false, but the method returns before reading it in
            // that case.
            PrilohyExport.Vysledek v = null;
            if (!OknoPrubehu.Spust(okno, "Ukládání příloh – " + s.Nazev,
                    (stop, p) => v = PrilohyExport.Uloz(s, n, Soubory.OznacZInternetu, stop, p))) return;

            // Picks the Czech plural from the file count: 1 gives "příloha", 2 to 4 give
            // "přílohy", and 0 or 5 and more give "příloh", so 3 files read "Uloženo 3 přílohy".
            string text = "Uloženo " + v.Souboru.ToString("N0") + (v.Souboru == 1 ? " příloha" : v.Souboru <= 4 && v.Souboru >= 2 ? " přílohy" : " příloh") +
                          " (" + Soubory.Velikost(v.Bajtu) + ") z " + v.Zprav.ToString("N0") + " zpráv do složky\r\n" + n.Cil +
                          "\r\n\r\nPřehled: " + Path.GetFileName(v.Prehled) + " (otevře Excel)";
            if (v.VynechanoAntivir > 0) text += "\r\n\r\nSložky antiviru byly vynechány.";
            if (v.Chyby.Count > 0) {
                text += "\r\n\r\nNeuloženo (" + v.Chyby.Count + "):";
                // Shows at most the first 8 failures so the message box stays readable; with 12
                // failures, 8 lines are listed and a final "…" marks the rest.
                for (int i = 0; i < Math.Min(8, v.Chyby.Count); i++) text += "\r\n" + v.Chyby[i];
                if (v.Chyby.Count > 8) text += "\r\n…";
            }
            // Passes the target directory rather than a file, so Hotovo opens the folder itself
            // instead of selecting a file in it.
            Hotovo(okno, text, n.Cil);
        }

        /// <summary>
        /// Offers to open the result after a Yes answer. An existing directory is started directly
        /// through the shell. Any other path is handed to Explorer with /select so the exported
        /// file is highlighted. Errors from starting the process are swallowed, so an export that
        /// succeeded is never reported as failed.
        /// </summary>
        private static void Hotovo(IWin32Window okno, string text, string otevrit) {
            if (MessageBox.Show(okno, text + "\r\n\r\nOtevřít složku?", "PST Prohlížeč", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            try {
                var si = Directory.Exists(otevrit)
                    ? new ProcessStartInfo(otevrit)
                    : new ProcessStartInfo("explorer.exe", "/select,\"" + otevrit + "\"");
                // Shell execution is needed to open a directory path or to resolve explorer.exe
                // through the shell.
                si.UseShellExecute = true;
                Process.Start(si);
            } catch { }
        }
    }

    /// <summary>Výběr složky pro ukládání příloh: cíl, filtr podle data a typů.</summary>
    public class OknoPrilohSlozky : Form {
        /// <summary>
        /// Remains null unless Potvrd passes all its checks, so callers must read it only after the
        /// dialog returned OK.
        /// </summary>
        public PrilohyExport.Nastaveni Vysledek;
        private readonly TextBox tCil = new TextBox();
        private readonly TextBox tPripony = new TextBox();
        private readonly DateTimePicker dOd = new DateTimePicker(), dDo = new DateTimePicker();
        private readonly CheckBox cPodslozky = new CheckBox(), cDatum = new CheckBox(), cVlozene = new CheckBox();

        /// <summary>
        /// Lays the controls out from top to bottom, advancing the running y by each row's height
        /// plus spacing.
        /// </summary>
        public OknoPrilohSlozky(Slozka s) {
            Text = "Uložit přílohy ze složky – výběr";
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 346);
            BackColor = Color.White;
            Brand.NastavIkonu(this);

            int y = 14;
            var uvod = new Label {
                Text = "Složka: " + s.CestaVArchivu,
                Font = new Font(Font, FontStyle.Bold), AutoEllipsis = true
            };
            uvod.SetBounds(16, y, 528, 20);
            Controls.Add(uvod);

            y += 32;
            Controls.Add(Popis("Uložit do:", 16, y + 3));
            tCil.SetBounds(130, y, 320, 24);
            // The default target is a new folder in the user's Documents directory, named after
            // the archive folder.
            tCil.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Přílohy – " + Diag.BezpecnyNazev(s.Nazev));
            Controls.Add(tCil);
            var bProchazet = new Button { Text = "Procházet…" };
            bProchazet.SetBounds(456, y - 1, 88, 26);
            bProchazet.Click += (a, b) => {
                using (var f = new FolderBrowserDialog()) {
                    f.Description = "Kam uložit přílohy?";
                    f.ShowNewFolderButton = true;
                    // Preselects the current text only when it names an existing directory.
                    if (Directory.Exists(tCil.Text)) f.SelectedPath = tCil.Text;
                    if (f.ShowDialog(this) == DialogResult.OK) tCil.Text = f.SelectedPath;
                }
            };
            Controls.Add(bProchazet);

            y += 38;
            Controls.Add(Popis("Zprávy od:", 16, y + 3));
            // Both pickers default to the whole previous year: in year Y the range is 1 January to
            // 31 December of Y−1. They start unchecked, so no date limit applies until the user
            // ticks one.
            Datum(dOd, 130, y, new DateTime(DateTime.Today.Year - 1, 1, 1));
            var popDo = Popis("do:", 292, y + 3);
            popDo.Width = 26;
            Controls.Add(popDo);
            Datum(dDo, 320, y, new DateTime(DateTime.Today.Year - 1, 12, 31));
            y += 26;
            var nap = Popis("Zaškrtnutím zapnete omezení podle data zprávy (např. celý loňský rok).", 130, y);
            nap.ForeColor = Brand.Seda;
            nap.Width = 414;
            Controls.Add(nap);

            y += 30;
            Controls.Add(Popis("Jen přípony:", 16, y + 3));
            tPripony.SetBounds(130, y, 200, 24);
            Controls.Add(tPripony);
            var pripNap = Popis("např. pdf, isdoc, xml – prázdné = vše", 338, y + 3);
            pripNap.ForeColor = Brand.Seda;
            pripNap.Width = 210;
            Controls.Add(pripNap);

            y += 38;
            // All three options start checked.
            Zaskrtni(cPodslozky, "Včetně podsložek (složky antiviru se vynechají)", 130, y, true);
            y += 24;
            Zaskrtni(cDatum, "Datum zprávy na začátek názvu souboru („2025-03-14 faktura.pdf“)", 130, y, true);
            y += 24;
            Zaskrtni(cVlozene, "I přílohy přeposlaných zpráv", 130, y, true);
            y += 34;

            var vysvetleni = Popis("Obrázky vložené do textu (loga v podpisech) se vynechají. Ve složce vznikne i přehled\r\n" +
                                 "prehled-priloh.csv (datum, odesílatel, předmět, příloha) – otevře ho Excel.", 16, y);
            vysvetleni.ForeColor = Brand.Seda;
            vysvetleni.Width = 528;
            vysvetleni.Height = 36;
            Controls.Add(vysvetleni);

            var bOk = new Button {
                Text = "Uložit přílohy",
                Font = new Font(Font, FontStyle.Bold),
                BackColor = Color.FromArgb(0xCC, 0xE4, 0xF7),
                UseVisualStyleBackColor = false
            };
            // The buttons sit at a fixed height near the bottom of the 346-pixel client area,
            // independent of the running y.
            bOk.SetBounds(338, 304, 110, 28);
            var bZrusit = new Button { Text = "Zrušit", DialogResult = DialogResult.Cancel };
            bZrusit.SetBounds(454, 304, 90, 28);
            // The OK button has no DialogResult of its own. Potvrd sets it only after validation,
            // so Enter or a click on invalid input leaves the dialog open.
            bOk.Click += (a, b) => Potvrd();
            Controls.Add(bOk);
            Controls.Add(bZrusit);
            AcceptButton = bOk;
            CancelButton = bZrusit;
        }

        /// <summary>
        /// Checks run in order: the path must be non-empty and rooted, then the date bounds are
        /// compared, then the directory is created. Each failure shows a message and returns
        /// without closing. Creating a directory that already exists does not fail.
        /// </summary>
        private void Potvrd() {
            string cil = tCil.Text.Trim();
            if (cil.Length == 0 || !Path.IsPathRooted(cil)) {
                MessageBox.Show(this, "Zadejte celou cestu ke složce, kam se přílohy uloží.", "PST Prohlížeč");
                return;
            }
            // Compares only when both bounds are active, so a one-sided range is allowed. Time
            // parts are dropped, so equal days pass.
            if (dOd.Checked && dDo.Checked && dOd.Value.Date > dDo.Value.Date) {
                MessageBox.Show(this, "Datum „od“ je pozdější než „do“.", "PST Prohlížeč");
                return;
            }
            try { Directory.CreateDirectory(cil); }
            catch (Exception ex) { Soubory.Chyba(this, "Složku nejde vytvořit.", ex); return; }

            // An unchecked picker becomes a null bound. The extension text is turned into the
            // filter by PrilohyExport.Pripony.
            Vysledek = new PrilohyExport.Nastaveni {
                Cil = cil,
                Od = dOd.Checked ? (DateTime?)dOd.Value.Date : null,
                Do = dDo.Checked ? (DateTime?)dDo.Value.Date : null,
                Pripony = PrilohyExport.Pripony(tPripony.Text),
                Podslozky = cPodslozky.Checked,
                DatumNaZacatek = cDatum.Checked,
                ZVlozenychZprav = cVlozene.Checked
            };
            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK to
            // Exporty.Prilohy.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Labels get a fixed width of 110 with ellipsis; callers widen the longer hints
        /// afterwards.
        /// </summary>
        private static Label Popis(string t, int x, int y) {
            var l = new Label { Text = t };
            l.SetBounds(x, y, 110, 20);
            l.AutoEllipsis = true;
            return l;
        }
        /// <summary>
        /// Checked is cleared after the default date is assigned, so the picker shows the suggested
        /// date but stays inactive.
        /// </summary>
        private void Datum(DateTimePicker d, int x, int y, DateTime hodnota) {
            d.Format = DateTimePickerFormat.Short;
            d.ShowCheckBox = true;
            d.SetBounds(x, y, 150, 24);
            d.Value = hodnota;
            d.Checked = false;
            Controls.Add(d);
        }
        private void Zaskrtni(CheckBox c, string t, int x, int y, bool hodnota) {
            c.Text = t;
            c.SetBounds(x, y, 414, 22);
            c.Checked = hodnota;
            Controls.Add(c);
        }
    }
}
