/*
 * Handles files around messages. Attachments open through a temp folder for this run, save one at
 * a time or all together, and whole messages save as .msg or .eml. Each file written to disk is
 * then passed to OznacZInternetu, which adds a Zone.Identifier stream so Windows treats the file
 * as coming from the Internet. Locked attachments and messages (Zamcena) are refused before any
 * dialog or write. Docasna creates the temp folder on first use and prunes old ones, and Uklid
 * deletes it. Attachment icons come from the shell by extension, are cached per extension and
 * size, and fall back to a drawn page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using PstProhlizec.Export;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui {

    /// Práce se soubory kolem zpráv: otevření a uložení příloh, uložení zpráv, označení souborů z internetu a ikony příloh.
    public static class Soubory {

        /// <summary>
        /// Path of this run's temp folder; null until Docasna is first read, and Uklid only acts
        /// once it is set.
        /// </summary>
        static string docasna;

        /// Jediný text všude – jinak by ho uživatel v každé složce četl jinak.
        public const string TextZamku = "Zpráva je ve složce antiviru. Přílohy jsou zamčené – mohou obsahovat škodlivý kód, proto je prohlížeč neotevře ani neuloží.";

        /// Složka pro dočasné soubory (otevřené přílohy). Patří tomuto běhu, po skončení se smaže.
        public static string Docasna {
            get {
                // Built on first access. Old sibling folders are pruned first, then a subfolder is
                // created whose name joins the process id and the local time to the second. For
                // example, process 4120 gets a name starting "4120-", so two instances running at
                // once get separate folders.
                if (docasna == null) {
                    string zaklad = Path.Combine(Path.GetTempPath(), "PstProhlizec");
                    // Pruning runs before this run's folder exists, so it cannot remove it.
                    UklidStare(zaklad);
                    docasna = Path.Combine(zaklad, Process.GetCurrentProcess().Id + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    Directory.CreateDirectory(docasna);
                }
                return docasna;
            }
        }

        /// <summary>
        /// Deletes subfolders of the base folder whose last write time is more than two days old,
        /// which removes folders left by earlier runs. Any error is swallowed, so a cleanup problem
        /// never stops an attachment from opening.
        /// </summary>
        static void UklidStare(string zaklad)
        {
            try {
                if (!Directory.Exists(zaklad)) return;
                foreach (string d in Directory.GetDirectories(zaklad))
                    if (Directory.GetLastWriteTime(d) < DateTime.Now.AddDays(-2)) SmazSlozku(d);
            } catch { }
        }

        public static void Uklid()
        {
            // Deletes this run's temp folder only if Docasna was ever read.
            if (docasna != null) SmazSlozku(docasna);
        }

        /// <summary>
        /// Attributes are reset to Normal before each delete because Otevri marks written
        /// attachments ReadOnly, which would make File.Delete fail. Errors on single files, such as
        /// one still open elsewhere, are ignored before the recursive Directory.Delete, whose
        /// failure is swallowed too.
        /// </summary>
        static void SmazSlozku(string d)
        {
            try {
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) {
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
                }
                Directory.Delete(d, true);
            } catch { }
        }

        /// Formát lidsky čitelné velikosti.
        public static string Velikost(long b)
        {
            // Thresholds use powers of 1024, e.g. 800 gives "800 B".
            if (b < 1024) return b + " B";
            // Rounded to whole kilobytes, e.g. 1536 is 1.5 and the "0" format makes it "2 kB"; the
            // decimal separator follows the current culture.
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0") + " kB";
            // One decimal place, e.g. 5 767 168 bytes is exactly 5.5 MB and gives "5.5 MB".
            if (b < 1024L * 1024 * 1024) return (b / 1024.0 / 1024.0).ToString("0.0") + " MB";
            return (b / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
        }

        static bool Zamceno(IWin32Window okno, Priloha p)
        {
            // An unlocked attachment passes silently; for a locked one the shared lock text is
            // shown and true tells the caller to return at once.
            if (!p.Zamcena) return false;
            MessageBox.Show(okno, TextZamku, "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return true;
        }

        /// Uloží přílohu do dočasné složky a otevře ji výchozí aplikací. Vložená zpráva se otevře v novém okně prohlížeče.
        public static void Otevri(IWin32Window okno, Priloha p)
        {
            if (Zamceno(okno, p)) return;
            // Embedded messages never go to disk here; they open in a new OknoZpravy window, and
            // the return skips the file path below.
            if (p.JeZprava) {
                try { new OknoZpravy(p.VlozenaZprava()).Show(); }
                catch (Exception ex) { Chyba(okno, "Vloženou zprávu nejde otevřít.", ex); }
                return;
            }
            // Anything that is neither an embedded message nor file data cannot be opened;
            // PopisMetody names its kind in the message.
            if (!p.JeSoubor) {
                MessageBox.Show(okno, "Tuto přílohu nejde otevřít (" + p.PopisMetody + ").", "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The sanitized name is used both for the extension check and as the file name inside
            // the temp folder.
            string jmeno = Diag.BezpecnyNazev(p.Nazev);
            string pripona = Path.GetExtension(jmeno);
            // Extensions in Nebezpecne, and names with no extension, need an explicit Yes, and the
            // default button is No. Only the last extension counts: "report.pdf.exe" gives ".exe",
            // which the case-insensitive set matches.
            if (Nebezpecne.Contains(pripona) || pripona.Length == 0) {
                string otazka = pripona.Length == 0
                    ? "Příloha „" + jmeno + "“ nemá příponu a Windows nemusí vědět, čím ji otevřít."
                    : "Příloha „" + jmeno + "“ je typ souboru, který může spustit program nebo makro (" + pripona + ").\r\n\r\nOtevírejte ji jen tehdy, když odesílateli věříte. Bezpečnější je přílohu uložit a nechat zkontrolovat antivirem.";
                if (MessageBox.Show(okno, otazka + "\r\n\r\nPřesto otevřít?", "PST Prohlížeč", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            try {
                // Each opening gets its own random folder of 8 hex characters. Two attachments
                // with the same name, or one attachment opened twice, therefore never collide with
                // an earlier read-only copy.
                string slozka = Path.Combine(Docasna, Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(slozka);
                string cesta = Path.Combine(slozka, jmeno);
                File.WriteAllBytes(cesta, p.Data());
                // The Zone.Identifier stream is written while the file is still writable; ReadOnly
                // is set afterwards, and SmazSlozku clears it again on cleanup.
                OznacZInternetu(cesta);
                File.SetAttributes(cesta, FileAttributes.ReadOnly);
                // UseShellExecute hands the file to its associated program; when none is
                // registered Process.Start throws Win32Exception, answered by the message below.
                Process.Start(new ProcessStartInfo(cesta) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception) {
                MessageBox.Show(okno, "Windows nemá pro soubory „" + pripona + "“ nastavený žádný program. Přílohu uložte a otevřete ji ručně.",
                    "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { Chyba(okno, "Přílohu nejde otevřít.", ex); }
        }

        /// Uloží přílohu na disk pod vybraným jménem; vložená zpráva se uloží jako zpráva.
        public static void Uloz(IWin32Window okno, Priloha p)
        {
            if (Zamceno(okno, p)) return;
            if (p.JeZprava) {
                // Embedded messages go through UlozZpravu, which asks for the format itself, with
                // the attachment name as the suggested file name.
                try { UlozZpravu(okno, p.VlozenaZprava(), p.Nazev); }
                catch (Exception ex) { Chyba(okno, "Vloženou zprávu nejde uložit.", ex); }
                return;
            }
            if (!p.JeSoubor) {
                MessageBox.Show(okno, "Tuto přílohu nejde uložit (" + p.PopisMetody + ").", "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog proposes the sanitized name and puts a filter for its own extension
            // first, e.g. "a.pdf" yields "Soubor .pdf|*.pdf|Všechny soubory|*.*"; without an
            // extension only the all-files filter remains.
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Uložit přílohu";
                dlg.FileName = Diag.BezpecnyNazev(p.Nazev);
                string pripona = Path.GetExtension(dlg.FileName);
                dlg.Filter = (pripona.Length > 0 ? "Soubor " + pripona + "|*" + pripona + "|" : "") + "Všechny soubory|*.*";
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog(okno) != DialogResult.OK) return;
                try {
                    File.WriteAllBytes(dlg.FileName, p.Data());
                    OznacZInternetu(dlg.FileName);
                }
                catch (Exception ex) { Chyba(okno, "Přílohu nejde uložit.", ex); }
            }
        }

        /// Uloží všechny přílohy do vybrané složky pod jejich názvy. Vložené zprávy se uloží v podobě .msg.
        public static void UlozVse(IWin32Window okno, IList<Priloha> prilohy)
        {
            // One locked attachment blocks the whole batch before any dialog, so nothing is ever
            // saved partially because of a lock.
            foreach (Priloha p in prilohy) {
                if (Zamceno(okno, p)) return;
            }
            List<Priloha> ulozitelne = new List<Priloha>();
            // Only file data and embedded messages can be saved; other kinds are dropped silently
            // and do not count in the totals.
            foreach (Priloha p in prilohy) if (p.JeSoubor || p.JeZprava) ulozitelne.Add(p);
            if (ulozitelne.Count == 0) {
                MessageBox.Show(okno, "Zpráva nemá žádné přílohy, které by šly uložit jako soubor.", "PST Prohlížeč");
                return;
            }
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                // Czech plural for the count: 1 gives "přílohu", 2 to 4 give "přílohy", 5 and more
                // give "příloh", e.g. 7 gives "Kam uložit 7 příloh?".
                dlg.Description = "Kam uložit " + ulozitelne.Count + (ulozitelne.Count == 1 ? " přílohu" : (ulozitelne.Count < 5 ? " přílohy" : " příloh")) + "?";
                dlg.ShowNewFolderButton = true;
                if (dlg.ShowDialog(okno) != DialogResult.OK) return;
                int ok = 0;
                StringBuilder chyby = new StringBuilder();
                // Each attachment is tried on its own. A failure is recorded with its name and the
                // loop goes on, so the summary reads e.g. "Uloženo 3 z 4" followed by the one that
                // failed.
                foreach (Priloha p in ulozitelne) {
                    try {
                        string cesta;
                        if (p.JeZprava) {
                            Zprava z = p.VlozenaZprava();
                            // Embedded messages are written as .msg by MsgZapis from the message's
                            // PST and node values; VolneJmeno keeps existing files in the chosen
                            // folder from being overwritten.
                            cesta = VolneJmeno(dlg.SelectedPath, Diag.BezpecnyNazev(p.Nazev) + ".msg");
                            MsgZapis.Uloz(z.Pst, z.BidData, z.BidSub, cesta);
                        } else {
                            cesta = VolneJmeno(dlg.SelectedPath, Diag.BezpecnyNazev(p.Nazev));
                            File.WriteAllBytes(cesta, p.Data());
                        }
                        OznacZInternetu(cesta);
                        ok++;
                    }
                    catch (Exception ex) { chyby.AppendLine(p.Nazev + ": " + ex.Message); }
                }
                string hlaska = "Uloženo " + ok + " z " + ulozitelne.Count + " do složky\r\n" + dlg.SelectedPath;
                if (chyby.Length > 0) hlaska += "\r\n\r\nNeuloženo:\r\n" + chyby;
                MessageBox.Show(okno, hlaska, "PST Prohlížeč", MessageBoxButtons.OK, chyby.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        /// Uloží zprávu (nebo jakoukoli položku ze složky) ve formátu Outlooku. Jako .eml jde uložit jen pošta.
        public static void UlozZpravu(IWin32Window okno, Zprava z, string navrhJmena)
        {
            if (z == null) return;
            // A locked message is refused because saving it would carry its locked attachments
            // along.
            if (z.Zamcena) {
                MessageBox.Show(okno, "Zpráva je ve složce antiviru – nejde uložit, protože by se s ní uložily i zamčené přílohy.",
                    "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // Only mail and journal items get the .eml choice; every other item kind can be saved
            // only as .msg.
            bool jePosta = z.DruhPolozky == DruhObsahu.Posta || z.DruhPolozky == DruhObsahu.Denik;
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = jePosta ? "Uložit zprávu" : "Uložit položku";
                string navrh = navrhJmena;
                // Name fallback order: the given suggestion, then the subject, then "zprava"; the
                // result is cut to 100 characters before sanitizing.
                if (string.IsNullOrEmpty(navrh)) navrh = string.IsNullOrEmpty(z.Predmet) ? "zprava" : z.Predmet;
                dlg.FileName = Diag.BezpecnyNazev(navrh.Length > 100 ? navrh.Substring(0, 100) : navrh);
                dlg.Filter = jePosta
                    ? "Zpráva Outlooku (*.msg)|*.msg|Internetová zpráva (*.eml) – otevře i Thunderbird a Pošta ve Windows|*.eml"
                    : "Položka Outlooku (*.msg)|*.msg";
                dlg.DefaultExt = "msg";
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog(okno) != DialogResult.OK) return;
                try {
                    // FilterIndex is 1-based, so 2 is the .eml filter, which exists only for mail;
                    // any other choice writes .msg.
                    if (jePosta && dlg.FilterIndex == 2)
                        EmlZapis.Uloz(z, dlg.FileName);
                    else
                        MsgZapis.Uloz(z.Pst, z.BidData, z.BidSub, dlg.FileName);
                    OznacZInternetu(dlg.FileName);
                }
                catch (Exception ex) { Chyba(okno, "Zprávu nejde uložit.", ex); }
            }
        }

        /// Cestu s jiným názvem, pokud už soubor existuje.
        static string VolneJmeno(string slozka, string nazev)
        {
            // Numbering starts at 2 and climbs until a free name is found: with "a.pdf" and "a
            // (2).pdf" present the result is "a (3).pdf". Only files are checked, not folders.
            string cesta = Path.Combine(slozka, nazev);
            string zaklad = Path.GetFileNameWithoutExtension(nazev);
            string pripona = Path.GetExtension(nazev);
            int c = 2;
            while (File.Exists(cesta)) {
                cesta = Path.Combine(slozka, zaklad + " (" + c + ")" + pripona);
                c++;
            }
            return cesta;
        }

        public static void Chyba(IWin32Window okno, string co, Exception ex)
        {
            // Shared error box used by both this class and Tisk: the context sentence, a blank
            // line, then the exception message.
            MessageBox.Show(okno, co + "\r\n\r\n" + ex.Message, "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// Označí soubor jako stažený z internetu (Zone.Identifier), aby Windows před jeho spuštěním varovaly. Když to nejde, přeskočí se.
        public static void OznacZInternetu(string cesta)
        {
            // Alternate data streams exist only on NT-family Windows, so other platforms skip
            // marking.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try {
                // Opening "path:Zone.Identifier" with CREATE_ALWAYS creates or replaces that
                // alternate stream and leaves the file contents untouched; share mode 0 asks for
                // exclusive access.
                using (SafeFileHandle h = CreateFile(cesta + ":Zone.Identifier", GENERIC_WRITE, 0, IntPtr.Zero,
                        CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero)) {
                    // Where streams are unsupported or access is refused, the handle is invalid
                    // and the file simply stays unmarked.
                    if (h.IsInvalid) return;
                    using (FileStream fs = new FileStream(h, FileAccess.Write)) {
                        // ZoneId=3 is the Internet zone, which makes Windows show its warnings for
                        // downloaded files.
                        byte[] data = System.Text.Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                        fs.Write(data, 0, data.Length);
                    }
                }
            } catch { }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string jmeno, uint pristup, uint sdileni, IntPtr bezpecnost, uint dispozice, uint priznaky, IntPtr sablona);

        // ---------- ikony příloh ----------

        static readonly Dictionary<string, Image> ikony = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        public static Image Ikona(string nazev, bool zprava) { return Ikona(nazev, zprava, false); }
        /// <summary>
        /// Cache keys join size and extension, e.g. "S.pdf" or "L.msg", and ignore case, so "X.PDF"
        /// and "y.pdf" share one image. Embedded messages use .msg, and names without an extension
        /// use .bin. Returned images are shared cache entries.
        /// </summary>
        public static Image Ikona(string nazev, bool zprava, bool velka)
        {
            string pripona = zprava ? ".msg" : Path.GetExtension(nazev ?? "");
            if (pripona.Length == 0) pripona = ".bin";
            string klic = (velka ? "L" : "S") + pripona;
            Image cached;
            if (ikony.TryGetValue(klic, out cached)) return cached;
            Image img = null;
            try {
                SHFILEINFO info = new SHFILEINFO();
                // SHGFI_USEFILEATTRIBUTES makes the shell answer from the extension alone, so the
                // dummy name "soubor" plus the extension need not exist.
                SHGetFileInfo("soubor" + pripona, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info),
                    SHGFI_ICON | (velka ? SHGFI_LARGEICON : SHGFI_SMALLICON) | SHGFI_USEFILEATTRIBUTES);
                if (info.hIcon != IntPtr.Zero) {
                    // ToBitmap copies the icon into a managed bitmap, so the native handle can be
                    // freed right after; Icon.FromHandle does not take ownership of it.
                    using (Icon ic = Icon.FromHandle(info.hIcon)) img = ic.ToBitmap();
                    DestroyIcon(info.hIcon);
                }
            } catch { }
            // When the shell gives no icon or throws, a drawn 16 or 32 px page is cached instead,
            // so the shell is asked about that extension only once.
            if (img == null) img = VychoziIkona(velka ? 32 : 16, pripona);
            ikony[klic] = img;
            return img;
        }

        static Image VychoziIkona(int v, string pripona)
        {
            // The page outline is laid out on a 16-unit grid scaled by v/16, so at 32 px every
            // coordinate and the pen width double.
            Bitmap bm = new Bitmap(v, v);
            using (Graphics g = Graphics.FromImage(bm)) {
                using (Pen pero = new Pen(Color.FromArgb(138, 132, 128), v / 16f)) {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    float s = v / 16f;
                    PointF[] pts = new PointF[] { new PointF(3 * s, 1 * s), new PointF(10 * s, 1 * s), new PointF(13 * s, 4 * s), new PointF(13 * s, 15 * s), new PointF(3 * s, 15 * s) };
                    g.FillPolygon(Brushes.White, pts);
                    g.DrawPolygon(pero, pts);
                    // Only the large size gets a red label with the extension, uppercased and cut
                    // to four letters, e.g. ".docx" gives "DOCX" and ".torrent" gives "TORR"; the
                    // label is at least 14 px wide.
                    if (v >= 32 && pripona.Length > 1) {
                        using (Font fo = new Font("Segoe UI", 7, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (SolidBrush brush = new SolidBrush(Brand.Cervena)) {
                            string t = pripona.Substring(1).ToUpperInvariant();
                            if (t.Length > 4) t = t.Substring(0, 4);
                            SizeF sz = g.MeasureString(t, fo);
                            g.FillRectangle(brush, 1, 17, Math.Max(sz.Width + 2, 14), 9);
                            g.DrawString(t, fo, Brushes.White, 2, 17);
                        }
                    }
                }
            }
            return bm;
        }

        /// Kancelářská příloha jako v internetové poště – kovová spona.
        public static Image Sponka(int vyska)
        {
            // The clip path is laid out for a 16×16 cell on a bitmap 16 px wide and as tall as
            // requested.
            Bitmap bm = new Bitmap(16, vyska);
            using (Graphics g = Graphics.FromImage(bm))
            using (Pen pero = new Pen(Brand.Seda, 1.3f))
            using (System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath()) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                p.AddLine(5f, 12.5f, 5f, 4.5f);
                p.AddArc(5f, 2f, 5f, 5f, 180, 180);
                p.AddLine(10f, 4.5f, 10f, 11.5f);
                p.AddArc(7f, 10f, 3f, 3f, 0, 180);
                p.AddLine(7f, 11.5f, 7f, 5.5f);
                // Centers the 16 px clip vertically by integer division, e.g. height 20 shifts it
                // down 2 px, plus a half-pixel offset for the 1.3 px antialiased line.
                g.TranslateTransform(0.5f, 0.5f + (vyska - 16) / 2);
                g.DrawPath(pero, p);
            }
            return bm;
        }

        // ---------- WinAPI ----------

        static readonly HashSet<string> Nebezpecne = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".exe", ".com", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse",
            ".wsf", ".wsh", ".msi", ".msp", ".mst", ".scr", ".pif", ".hta", ".lnk", ".url",
            ".reg", ".cpl", ".jar", ".dll", ".ocx", ".sys", ".inf",
            ".chm", ".application", ".appref-ms", ".gadget", ".msc", ".scf", ".iso", ".img", ".vhd", ".vhdx",
            ".docm", ".dotm", ".xlsm", ".xltm", ".xlam", ".pptm", ".potm", ".ppam", ".one", ".library-ms", ".settingcontent-ms",
            ".svg", ".html", ".htm", ".xhtml", ".mht", ".mhtml"
        };

        const uint SHGFI_ICON = 0x000000100;
        const uint SHGFI_SMALLICON = 0x000000001;
        /// <summary>
        /// SHGFI_LARGEICON is 0, so a large icon is requested simply by leaving out
        /// SHGFI_SMALLICON.
        /// </summary>
        const uint SHGFI_LARGEICON = 0x000000000;
        const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        const uint GENERIC_WRITE = 0x40000000;
        const uint CREATE_ALWAYS = 2;

        /// <summary>
        /// Must match the native Unicode SHFILEINFO layout with fixed 260 and 80 character strings,
        /// so that Marshal.SizeOf gives the size the shell expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEINFO {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(string cesta, uint atributy, ref SHFILEINFO info, uint velikost, uint priznaky);

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr h);
    }
}
