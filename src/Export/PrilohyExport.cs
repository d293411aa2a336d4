/*
 * Saves file attachments from a folder, optionally with all its subfolders, into one flat target
 * directory and writes a CSV summary of what was saved. Uloz gathers folders through Seber, loads
 * each folder's message rows and filters them by the has-attachments flag and the delivery date
 * range. UlozZeZpravy then writes each accepted attachment under a free name from VolneJmeno. It
 * updates the Vysledek counters and the CSV text that Uloz passes to it. Failures in a folder,
 * message or attachment are appended to Chyby and the export goes on; only cancellation ends it
 * early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PstProhlizec.Pst;

namespace PstProhlizec.Export
{
    // Hromadné uložení příloh do jedné složky — celého PST i konkrétní složky/podstromu
    public static class PrilohyExport
    {
        // "pdf; docx, xls" → {pdf, docx, xls} (malými písmeny, bez tečky)
        public static List<string> Pripony(string text)
        {
            // E.g. "*.PDF; docx, .xls docx" gives pdf, docx, xls; repeats are dropped and null
            // text gives an empty list.
            List<string> l = new List<string>();
            foreach (string c in (text ?? "").Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = c.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant();
                if (p.Length > 0 && !l.Contains(p)) l.Add(p);
            }
            return l;
        }

        public class Nastaveni
        {
            public string Cil;
            public bool Podslozky = true;
            public bool DatumNaZacatek = true; // "2024-03-15 faktura.pdf" — řadí se chronologicky
            public DateTime? Od, Do;           // rozsah podle data doručení zprávy
            public List<string> Pripony;       // pdf, docx… (malými, bez tečky) — null/prázdné = všechno
            public bool ZVlozenychZprav = true; // i přílohy zpráv zabalených v jiné zprávě (Přeposlat jako příloha)
        }

        public class Vysledek
        {
            /// <summary>
            /// Zprav counts only messages from which at least one file was saved.
            /// </summary>
            public int Slozek, Zprav, Souboru, VynechanoAntivir;
            public long Bajtu;
            public string Prehled; // cesta k přehledovému CSV
            public List<string> Chyby = new List<string>();
        }

        // koren = kořenová složka archivu nebo libovolná složka
        public static Vysledek Uloz(Slozka koren, Nastaveni n, Action<string> oznac, CancellationToken stop, IProgress<string> prubeh)
        {
            Vysledek v = new Vysledek();
            Directory.CreateDirectory(n.Cil);
            StringBuilder csv = new StringBuilder();
            csv.Append("Datum;Od;Předmět;Složka;Příloha;Uložený soubor;Velikost (B)\r\n");
            List<Slozka> slozky = new List<Slozka>();
            Seber(koren, n.Podslozky, slozky, v);
            foreach (Slozka s in slozky)
            {
                // Cancellation throws, so no summary CSV is written for a cancelled run.
                stop.ThrowIfCancellationRequested();
                v.Slozek++;
                List<ZpravaRadek> zpravy;
                try { zpravy = s.NactiZpravy(v.Chyby, false); }
                catch (Exception e) { v.Chyby.Add(s.Cesta + ": " + e.Message); continue; }
                int i = 0;
                foreach (ZpravaRadek r in zpravy)
                {
                    stop.ThrowIfCancellationRequested();
                    i++;
                    // Reports on the first message and then every 20th.
                    if (prubeh != null && (i % 20 == 0 || i == 1))
                        prubeh.Report(s.Nazev + " – zpráva " + i.ToString("N0") + " z " + zpravy.Count.ToString("N0")
                            + "  ·  uloženo " + v.Souboru.ToString("N0") + " příloh");
                    if (!r.MaPrilohy) continue;
                    // Both bounds compare calendar days and are inclusive; undated messages are
                    // excluded whenever either bound is set.
                    if (n.Od.HasValue && (!r.Datum.HasValue || r.Datum.Value.Date < n.Od.Value.Date)) continue;
                    if (n.Do.HasValue && (!r.Datum.HasValue || r.Datum.Value.Date > n.Do.Value.Date)) continue;
                    Zprava z;
                    try { z = r.Nacti(); } catch (Exception e) { v.Chyby.Add(s.Cesta + " / " + r.Predmet + ": " + e.Message); continue; }
                    if (z.Zamcena) continue;
                    // Snapshot of the saved-file count so the message is counted only if it added
                    // a file.
                    int drive = v.Souboru;
                    UlozZeZpravy(z, r, s, n, oznac, csv, v, 0);
                    if (v.Souboru > drive) v.Zprav++;
                }
            }
            // přehled uložených příloh (CSV)
            string prehled = Path.Combine(n.Cil, "prehled-priloh.csv");
            // An existing summary leads to "prehled-priloh (2).csv", then "(3)" and so on.
            for (int k = 2; File.Exists(prehled); k++)
                prehled = Path.Combine(n.Cil, "prehled-priloh (" + k + ").csv");
            // Written as UTF-8 with a byte order mark.
            File.WriteAllText(prehled, csv.ToString(), new UTF8Encoding(true));
            v.Prehled = prehled;
            return v;
        }

        private static void Seber(Slozka s, bool podslozky, List<Slozka> l, Vysledek v)
        {
            // An antivirus folder is skipped together with its whole subtree and counted once.
            if (s.JeAntivirova) { v.VynechanoAntivir++; return; }
            l.Add(s);
            if (podslozky) foreach (Slozka p in s.Podslozky) Seber(p, true, l, v);
        }

        // Přílohy ze zprávy a z jejích vložených zpráv (Přeposlat jako příloha).
        private static void UlozZeZpravy(Zprava z, ZpravaRadek r, Slozka s, Nastaveni n, Action<string> oznac, StringBuilder csv, Vysledek v, int uroven)
        {
            // Loaded at most once per message, and only when an image with a content ID needs
            // checking.
            string html = null; // obrázky referencované v těle přes CID (např. podpisový obrázek) se neukládají
            foreach (Priloha p in z.Prilohy)
            {
                try
                {
                    if (p.Zamcena || p.Skryta || p.JeFotoKontaktu) continue;
                    if (p.JeZprava)
                    {
                        // Only one level is followed: attachments of a top-level embedded message
                        // are saved, deeper ones are not, and they reuse the outer message's date
                        // and subject.
                        if (n.ZVlozenychZprav && uroven == 0) UlozZeZpravy(p.VlozenaZprava(), r, s, n, oznac, csv, v, uroven + 1);
                        continue;
                    }
                    if (!p.JeSoubor) continue;
                    string nazev = p.Nazev ?? "priloha";
                    string pripona = Path.GetExtension(nazev).TrimStart('.').ToLowerInvariant();
                    // A name without an extension gives an empty extension, so it is excluded
                    // whenever a filter list is set.
                    if (n.Pripony != null && n.Pripony.Count > 0 && !n.Pripony.Contains(pripona)) continue;
                    if (!string.IsNullOrEmpty(p.ContentId) && JeObrazek(p, pripona))
                    {
                        if (html == null)
                        {
                            try { html = z.Html ?? ""; } catch { html = ""; }
                        }
                        string cid = p.ContentId.Trim('<', '>', ' ');
                        // An image is skipped only when its CID appears in the HTML body;
                        // unreferenced CID images are still saved, as they are when the body fails
                        // to load.
                        if (cid.Length > 0 && html.IndexOf("cid:" + cid, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    }
                    byte[] d = p.Data();
                    string soubor = Diag.BezpecnyNazev(nazev);
                    // E.g. "2024-03-15 faktura.pdf" when the message has a delivery date.
                    if (n.DatumNaZacatek && r.Datum.HasValue) soubor = r.Datum.Value.ToString("yyyy-MM-dd") + " " + soubor;
                    string cil = VolneJmeno(n.Cil, soubor);
                    File.WriteAllBytes(cil, d);
                    if (oznac != null) oznac(cil);
                    v.Souboru++; v.Bajtu += d.Length;
                    // Columns follow the header written in Uloz.
                    csv.Append(KontaktyExport.Pole(r.Datum.HasValue ? r.Datum.Value.ToString("d. M. yyyy H:mm") : "")).Append(';')
                       .Append(KontaktyExport.Pole(z.Od)).Append(';')
                       .Append(KontaktyExport.Pole(r.Predmet)).Append(';')
                       .Append(KontaktyExport.Pole(s.CestaVArchivu)).Append(';')
                       .Append(KontaktyExport.Pole(nazev)).Append(';')
                       .Append(KontaktyExport.Pole(Path.GetFileName(cil))).Append(';')
                       .Append(d.Length).Append("\r\n");
                }
                catch (Exception e) { v.Chyby.Add(r.Predmet + " / " + p.Nazev + ": " + e.Message); }
            }
        }

        private static bool JeObrazek(Priloha p, string pripona)
        {
            // A MIME type starting with "image/" decides first; otherwise the lowercase extension
            // list is checked.
            if ((p.MimeTyp ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return true;
            switch (pripona)
            {
                case "png": case "jpg": case "gif": case "bmp": case "tif":
                case "emz": case "wmz": case "jpeg": case "tiff": return true;
                default: return false;
            }
        }

        internal static string VolneJmeno(string slozka, string nazev)
        {
            string cil = Path.Combine(slozka, nazev);
            string kmen = Path.GetFileNameWithoutExtension(nazev), pripona = Path.GetExtension(nazev);
            // E.g. "a.pdf" taken gives "a (2).pdf", then "a (3).pdf", until a name does not exist.
            for (int k = 2; File.Exists(cil); k++) cil = Path.Combine(slozka, kmen + " (" + k + ")" + pripona);
            return cil;
        }
    }
}
