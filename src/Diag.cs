/*
 * Builds a plain-text report of a whole archive without any window and returns a process exit
 * code: 0 when clean, 1 when any error was counted, 3 when the password is missing or wrong. Spust
 * opens the archive, checks the password and writes the format header and statistics. It then
 * walks the folder tree through Vypis, which hands each message to VypisZpravu; VypisZpravu calls
 * itself for embedded messages. The three counters travel by ref through every level. When an
 * export folder is given, message bodies and attachment files are written under it. The finished
 * report goes to the output file and the console.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using PstProhlizec.Pst;
using PstProhlizec.Ui;

namespace PstProhlizec
{
    /// <summary>
    /// Diagnostický výstup: bez grafiky otevře archiv a vypíše celou strukturu i stav dekodéru.
    /// Spuštění: PstProhlizec.exe -diag archiv.pst [-vystup prehled.txt] [-export slozka] [-heslo HESLO]
    /// </summary>
    public static class Diag
    {
        /// <summary>
        /// Passes a null password, so a password-protected archive ends this run with code 3.
        /// </summary>
        public static int Spust(string pst, string vystup, string exportDo)
        {
            return Spust(pst, vystup, exportDo, null);
        }

        public static int Spust(string pst, string vystup, string exportDo, string heslo)
        {
            // The report is collected in memory and written only at the end. The early return 3
            // below therefore writes neither the file nor the console report; only the stderr
            // message appears.
            var sb = new StringBuilder();
            sb.AppendLine("PRIROTO s.r.o. - www.priroto.example");
            sb.AppendLine("Vytvořeno: " + Program.Nazev + " v" + Program.Verze + ", " + DateTime.Now.ToString("d. M. yyyy H:mm"));
            sb.AppendLine("Archiv: " + pst);
            // Counts every error line the report records, across folders, messages, attachments
            // and the outer catch. Any non-zero total turns the exit code into 1.
            int chyb = 0;
            try
            {
                using (var archiv = new Archiv(pst))
                {
                    if (archiv.MaHeslo && !archiv.HesloSedi(heslo))
                    {
                        string hlaska = heslo == null
                            ? "Archiv je chráněný heslem. Zadejte ho parametrem -heslo HESLO."
                            : "Zadané heslo nesouhlasí.";
                        Console.Error.WriteLine(hlaska);
                        return 3;
                    }
                    var p = archiv.Pst;
                    // Sifrovani 0 prints "žádné" and 1 prints "compressible"; every other value is
                    // reported as "high".
                    sb.AppendLine("Formát: " + (p.Unicode ? "Unicode (Outlook 2003 a novější)" : "ANSI (Outlook 97–2002)")
                        + ", verze " + p.VerzeFormatu + ", kódování " + (p.Sifrovani == 0 ? "žádné" : p.Sifrovani == 1 ? "compressible" : "high")
                        + ", velikost " + p.Velikost.ToString("N0") + " B");
                    sb.AppendLine("Název archivu: " + archiv.Nazev);
                    sb.AppendLine("Heslo k archivu: " + (archiv.MaHeslo ? "ANO (ověřeno zadaným heslem)" : "ne"));
                    sb.AppendLine("Uzlů v archivu: " + p.Uzly.Count.ToString("N0"));
                    // A failure while computing the statistics becomes a single report line and
                    // the listing continues. Unlike the errors below, it does not raise chyb.
                    try
                    {
                        sb.AppendLine();
                        sb.Append(InfoArchivu.JakoText(InfoArchivu.Spocitej(archiv, System.Threading.CancellationToken.None, null)));
                    }
                    catch (Exception e)
                    {
                        sb.AppendLine("Informace o archivu: " + e.Message);
                    }
                    sb.AppendLine();
                    int zprav = 0, priloh = 0;
                    // The walk starts at KorenVse. archiv.Koren is passed only so the folder that
                    // is the same object gets the "(kořen pošty)" marker.
                    Vypis(archiv.KorenVse, 0, sb, exportDo, ref zprav, ref priloh, ref chyb, archiv.Koren);
                    sb.AppendLine();
                    sb.AppendLine("Celkem zpráv: " + zprav + ", příloh: " + priloh + ", chyb: " + chyb);
                    foreach (string v in p.Varovani)
                        sb.AppendLine("VAROVÁNÍ: " + v);
                }
            }
            catch (Exception e)
            {
                // Any exception from opening or walking the archive ends the listing here. It is
                // counted, and the partial report is still written out.
                sb.AppendLine("CHYBA: " + e.Message);
                chyb++;
            }
            string text = sb.ToString();
            if (!string.IsNullOrEmpty(vystup))
                System.IO.File.WriteAllText(vystup, text, new UTF8Encoding(true));
            // If writing to the console fails, the exception is swallowed so it cannot change the
            // exit code.
            try { Console.Write(text); } catch { }
            return chyb > 0 ? 1 : 0;
        }

        /// <summary>
        /// Writes the folder line, indented two spaces per level, then its messages, then recurses
        /// depth-first into subfolders using the same counters.
        /// </summary>
        private static void Vypis(Slozka s, int uroven, StringBuilder sb, string exportDo, ref int zprav, ref int priloh, ref int chyb, Slozka ipm)
        {
            string odsaz = new string(' ', uroven * 2);
            sb.AppendLine(odsaz + "[" + s.Nazev + "]" + (ReferenceEquals(s, ipm) ? " (kořen pošty)" : "")
                + "  zpráv " + s.PocetZprav + ", nepřečtených " + s.PocetNeprectenych
                + (string.IsNullOrEmpty(s.Trida) ? "" : ", " + s.Trida)
                + (s.Chyba != null ? "  CHYBA: " + s.Chyba : ""));

            var chyby = new List<string>();
            // NactiZpravy collects per-row problems into chyby instead of throwing. Each one is
            // printed with "!" and counted.
            var rady = s.NactiZpravy(chyby);
            foreach (string ch in chyby)
            {
                sb.AppendLine(odsaz + "  ! " + ch);
                chyb++;
            }
            foreach (var r in rady)
            {
                zprav++;
                // The 16 dashes match the width of "yyyy-MM-dd HH:mm", so undated rows stay
                // aligned.
                sb.AppendLine(odsaz + "  - " + (r.Datum.HasValue ? r.Datum.Value.ToString("yyyy-MM-dd HH:mm") : "----------------")
                    + " | " + r.Od + " | " + r.Predmet);
                try
                {
                    var z = r.Nacti();
                    // zprav is already incremented and runs over the whole tree, so folder names
                    // are unique across folders. The first message exports to "zprava-0001", the
                    // 12th to "zprava-0012".
                    VypisZpravu(z, odsaz + "      ", sb, exportDo == null ? null : System.IO.Path.Combine(exportDo, "zprava-" + zprav.ToString("D4")),
                        ref priloh, ref chyb, 0);
                }
                catch (Exception e)
                {
                    // A message that fails to load is recorded and counted, and the loop moves on
                    // to the next row.
                    sb.AppendLine(odsaz + "      CHYBA: " + e.Message);
                    chyb++;
                }
            }
            foreach (Slozka podrizena in s.Podslozky)
                Vypis(podrizena, uroven + 1, sb, exportDo, ref zprav, ref priloh, ref chyb, ipm);
        }

        /// <summary>
        /// Prints the headers, the type-specific details and the body sizes, then exports the
        /// bodies. It then lists the attachments, recursing into embedded messages with hloubka
        /// raised by one.
        /// </summary>
        private static void VypisZpravu(Zprava z, string odsaz, StringBuilder sb, string slozka, ref int priloh, ref int chyb, int hloubka)
        {
            sb.AppendLine(odsaz + "Od: " + z.Od);
            sb.AppendLine(odsaz + "Komu: " + z.Komu + (z.Kopie.Length > 0 ? "  | Kopie: " + z.Kopie : ""));
            sb.AppendLine(odsaz + "Třída: " + z.Trida + ", odesláno " + z.Odeslano + ", doručeno " + z.Doruceno);
            if (z.Zamcena)
                sb.AppendLine(odsaz + "ZAMČENO – složka antiviru, přílohy se neukládají ani při -export");
            // Item kinds other than contacts, calendar and tasks add no extra line.
            switch (z.DruhPolozky)
            {
                case DruhObsahu.Kontakty:
                    var kontakt = z.NactiKontakt();
                    sb.AppendLine(odsaz + "Kontakt: " + kontakt.Jmeno + (kontakt.Firma != null ? ", " + kontakt.Firma : "")
                        + " | e-mailů " + kontakt.Emaily.Count + ", telefonů " + kontakt.Telefony.Count + ", adres " + kontakt.Adresy.Count
                        + (kontakt.Narozeniny.HasValue ? ", narozeniny " + kontakt.Narozeniny.Value.ToString("d. M. yyyy") : ""));
                    break;
                case DruhObsahu.Kalendar:
                    var schuzka = z.NactiSchuzku();
                    sb.AppendLine(odsaz + "Schůzka: " + schuzka.Kdy + (schuzka.Misto != null ? " | " + schuzka.Misto : "")
                        + (schuzka.Opakuje ? " | opakuje se: " + schuzka.Opakovani : ""));
                    break;
                case DruhObsahu.Ukoly:
                    var ukol = z.NactiUkol();
                    sb.AppendLine(odsaz + "Úkol: termín " + (ukol.Termin.HasValue ? ukol.Termin.Value.ToString("d. M. yyyy") : "–") + ", " + ukol.PopisStavu);
                    break;
            }
            if (z.Podepsana)
                sb.AppendLine(odsaz + "Elektronicky podepsaná (S/MIME) – přílohy vybalené z podpisu, podpis se neověřuje");
            if (z.Zasifrovana)
                sb.AppendLine(odsaz + "ZAŠIFROVANÁ (S/MIME) – obsah bez klíče příjemce nejde přečíst");
            sb.AppendLine(odsaz + "Tělo: " + z.Druh + " (text " + z.Text.Length + " zn., HTML " + (z.Html == null ? 0 : z.Html.Length) + " zn., RTF " + (z.RtfSurove == null ? 0 : z.RtfSurove.Length) + " zn.)");
            if (slozka != null)
            {
                // CreateDirectory does nothing when the folder already exists, so repeated exports
                // into it do not fail.
                System.IO.Directory.CreateDirectory(slozka);
                if (z.Html != null)
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(slozka, "telo.html"),
                        z.Zamcena ? HtmlBezpecne.ZacerniHtml(z.Html) : z.Html,
                        new UTF8Encoding(true));
                if (z.Text.Length > 0)
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(slozka, "telo.txt"),
                        z.Zamcena ? HtmlBezpecne.ZacerniText(z.Text) : z.Text,
                        new UTF8Encoding(true));
                if (z.RtfSurove != null)
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(slozka, "telo.rtf"),
                        z.RtfSurove, Encoding.GetEncoding(28591));
            }

            foreach (string ch in z.Chyby)
            {
                sb.AppendLine(odsaz + "! " + ch);
                chyb++;
            }
            foreach (Priloha pr in z.Prilohy)
            {
                priloh++;
                string popis = odsaz + "@ " + pr.Poradi + ". " + pr.Nazev + " (" + pr.PopisMetody
                    + (pr.Skryta ? ", skrytá" : "") + (pr.ZPodpisu ? ", z podpisu" : "")
                    + (string.IsNullOrEmpty(pr.ContentId) ? "" : ", cid " + pr.ContentId) + ")";
                try
                {
                    if (pr.JeZprava)
                    {
                        sb.AppendLine(popis);
                        // Embedded messages are expanded only while hloubka is below 5; deeper
                        // ones get just their description line. Each level exports into a
                        // "vlozena-N" subfolder of its parent.
                        if (hloubka < 5)
                            VypisZpravu(pr.VlozenaZprava(), odsaz + "    ",
                                sb, slozka == null ? null : System.IO.Path.Combine(slozka, "vlozena-" + pr.Poradi),
                                ref priloh, ref chyb, hloubka + 1);
                    }
                    else if (pr.JeSoubor)
                    {
                        byte[] d = pr.Data();
                        // The data is read and hashed even without an export, so the report alone
                        // shows the size and SHA-256.
                        sb.AppendLine(popis + " " + d.Length.ToString("N0") + " B, SHA-256 " + Sha(d));
                        if (slozka != null && !pr.Zamcena) // zamčená složka antiviru se nikdy neuloží
                            System.IO.File.WriteAllBytes(System.IO.Path.Combine(slozka, pr.Poradi + "-" + BezpecnyNazev(pr.Nazev)), d);
                    }
                    else
                    {
                        sb.AppendLine(popis + " – nejde uložit jako soubor");
                    }
                }
                catch (Exception e)
                {
                    // An attachment failure keeps the description, appends the message, is
                    // counted, and the loop continues.
                    sb.AppendLine(popis + " CHYBA: " + e.Message);
                    chyb++;
                }
            }
        }

        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters, two per byte.
        /// </summary>
        public static string Sha(byte[] d)
        {
            using (var h = SHA256.Create())
            {
                byte[] x = h.ComputeHash(d);
                var sb = new StringBuilder();
                foreach (byte b in x)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Turns any name into a usable file name. Null or empty becomes "priloha"; invalid
        /// characters become '_'. The explicit list also covers characters GetInvalidFileNameChars
        /// does not return on every platform. Spaces and trailing dots are trimmed, the name is cut
        /// to 150 characters, and an empty result falls back to "priloha". Example: " . " trims to
        /// an empty string, so "priloha" is returned.
        /// </summary>
        public static string BezpecnyNazev(string n)
        {
            if (string.IsNullOrEmpty(n))
                n = "priloha";
            foreach (char z in System.IO.Path.GetInvalidFileNameChars())
                n = n.Replace(z, '_');
            n = n.Replace('/', '_').Replace('\\', '_').Replace(':', '_')
                 .Replace('*', '_').Replace('?', '_').Replace('"', '_')
                 .Replace('<', '_').Replace('>', '_').Replace('|', '_');
            n = n.Trim().TrimEnd('.');
            if (n.Length > 150)
                n = n.Substring(0, 150);
            return n.Length > 0 ? n : "priloha";
        }
    }
}
