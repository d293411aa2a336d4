/*
 * Builds a list of label/value rows that describe a PST archive, and JakoText turns those rows
 * into plain text. Spocitej first adds file and format rows and the dates stored in the
 * message-store node. It then walks the whole folder tree to count folders and items and find the
 * range of message dates, and on the same pass it collects items from outgoing-looking folders.
 * Finally it opens those items newest first, up to MaxPolozekProVerzi of them, and reads their
 * last-save date and the client-version named properties. Each version string it finds is tallied
 * into rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PstProhlizec.Pst
{
    /// <summary>
    /// Přehled o souboru: velikost, verze formátu, kdy vznikl a kdy byl změněn.
    ///
    /// Verze Outlooku je zvláštní kapitola. PST soubor ji nikde jako hodnotu neuchovává – žádná
    /// položka hlavičky, žádná vlastnost zprávy. Jediný údaj, který Outlook zapisuje do
    /// MAPI vlastností, je KLIENTSKÁ VERZE v oboru PSETID_Common, a to u položek, které
    /// Outlook sám uložil – odeslaná pošta, kontakty, schůzky, úkoly.
    /// Položky, které si Outlook nepamatuje (přijatá pošta), verzi nemají vůbec.
    /// </summary>
    public static class InfoArchivu
    {
        /// <summary>
        /// Strop prohledaných položek – archiv s desítkami tisíc zpráv nesmí čekat na postranní
        /// údaj. Seznam se prohlíží od nejnovějších položek.
        /// </summary>
        public const int MaxPolozekProVerzi = 5000;

        /// <summary>Marketingové názvy podle klientské verze.</summary>
        public static string NazevOutlooku(string verze)
        {
            // Null becomes "" and surrounding spaces are removed before matching. Anything
            // unmatched falls to the default, which appends the untrimmed argument, so "17.0"
            // becomes "verze 17.0".
            switch ((verze ?? "").Trim())
            {
                case "9.0":  return "Outlook 2000";
                case "10.0": return "Outlook 2002 (XP)";
                case "11.0": return "Outlook 2003";
                case "12.0": return "Outlook 2007";
                case "14.0": return "Outlook 2010";
                case "15.0": return "Outlook 2013";
                case "16.0": return "Outlook 2016 / 2019 / 2021 / Microsoft 365";
                default:     return "verze " + verze;
            }
        }

        /// <summary>
        /// Skládá řádky pro okno. Co nejde přečíst, vynechá a ukáže jen to, co šlo zjistit.
        /// </summary>
        public static List<KeyValuePair<string, string>> Spocitej(Archiv a, CancellationToken stop,
                                                                  IProgress<string> prubeh)
        {
            var r = new List<KeyValuePair<string, string>>();
            PstFile pst = a.Pst;
            // Rows follow a convention that JakoText relies on: a null value marks a section
            // heading, and an empty key with an empty value marks a blank separator line.
            Action<string, string> radek = (k, v) => r.Add(new KeyValuePair<string, string>(k, v));

            radek("Soubor", null);
            radek("Cesta", pst.Cesta);
            radek("Velikost", pst.Velikost.ToString("N0") + " B");
            // If the file's attributes cannot be read, the two Windows date rows are left out and
            // the rest of the report still builds.
            try
            {
                var fi = new System.IO.FileInfo(pst.Cesta);
                radek("Soubor vytvořen (Windows)", fi.CreationTime.ToString("d. M. yyyy H:mm"));
                radek("Soubor změněn (Windows)", fi.LastWriteTime.ToString("d. M. yyyy H:mm"));
            }
            catch { }

            radek("", "");
            radek("Formát", null);
            radek("Typ", pst.Unicode ? "Unicode – Outlook 2003 a novější" : "ANSI – Outlook 97–2002 (nejvýš 2 GB)");
            radek("Verze formátu", pst.VerzeFormatu.ToString());
            // Only 0 and 1 have their own labels, so any other value shows the third label.
            radek("Kódování dat", pst.Sifrovani == 0 ? "žádné" :
                                   pst.Sifrovani == 1 ? "compressible (běžné)" : "high (starší)");
            radek("Název v Outlooku", a.Nazev);
            radek("Heslo v Outlooku", a.MaHeslo ? "ano (jen kontrolní součet, data nešifruje)" : "ne");

            // kdy byl archiv vytvořen a naposledy změněn – údaje uložené v samotném PST
            var infoUzel = pst.Uzel(PstFile.NID_MESSAGE_STORE);
            // The node may be missing or unreadable. In that case the two stored-date rows are
            // omitted, and only the rows that were actually read are shown.
            DateTime? stvoren = null, zmenen = null;
            if (infoUzel != null)
            {
                try
                {
                    var ic = PropertyContext.Nacti(pst, infoUzel.BidData, infoUzel.BidSub);
                    stvoren = ic.Datum(0x3007);
                    zmenen = ic.Datum(0x3008);
                    if (stvoren.HasValue) radek("Archiv vytvořen (uloženo v PST)",
                                                stvoren.Value.ToString("d. M. yyyy H:mm"));
                    if (zmenen.HasValue) radek("Archiv změněn (uloženo v PST)",
                                               zmenen.Value.ToString("d. M. yyyy H:mm"));
                }
                catch { }
            }

            if (pst.Varovani.Count > 0)
                radek("Poškození", pst.Varovani.Count + " varování při čtení – co jde přečíst, je zobrazené");

            // obsah
            radek("", "");
            radek("Obsah", null);
            int slozek = 0, poloz = 0;
            var podleDruhu = new Dictionary<DruhObsahu, int>();
            DateTime? nejrannejsi = null, nejpozdejsi = null;
            var kandidati = new List<ZpravaRadek>(); // odchozí a vlastní položky – kandidáti na údaj o verzi Outlooku
            // The walk is depth-first and uses an explicit stack. The root is pushed but not
            // counted as a folder, which is why slozek counts only the folders below it.
            var zasobnik = new Stack<Slozka>(); zasobnik.Push(a.Koren);
            while (zasobnik.Count > 0)
            {
                stop.ThrowIfCancellationRequested();
                Slozka s = zasobnik.Pop();
                foreach (Slozka podslozka in s.Podslozky) zasobnik.Push(podslozka);
                if (!ReferenceEquals(s, a.Koren)) slozek++;
                // Folders with no messages are skipped before any loading, so they produce no
                // progress message.
                if (s.PocetZprav == 0) continue;
                if (prubeh != null) prubeh.Report("Procházím složku " + s.Nazev + "…");
                List<ZpravaRadek> z;
                // A folder whose messages fail to load adds nothing to the counts. Its subfolders
                // were already pushed above, so they are still visited.
                try { z = s.NactiZpravy(null, false); }
                catch { continue; }
                DruhObsahu druh = s.Obsah;
                // When the kind is not in the dictionary yet, TryGetValue leaves predtim at 0.
                int predtim; podleDruhu.TryGetValue(druh, out predtim);
                podleDruhu[druh] = predtim + z.Count;
                poloz += z.Count;
                string nazev = (s.Nazev ?? "").ToLowerInvariant();
                // Every folder that is not mail counts as outgoing. A mail folder counts only if
                // its lowercased name contains one of the substrings, so "Odeslaná pošta"
                // qualifies through "odeslan".
                bool odchozi = druh != DruhObsahu.Posta || nazev.Contains("odeslan") || nazev.Contains("sent")
                               || nazev.Contains("koncept") || nazev.Contains("draft");
                foreach (ZpravaRadek zr in z)
                {
                    // Only mail and Denik items with a date widen the range, and undated items are
                    // ignored.
                    if ((druh == DruhObsahu.Posta || druh == DruhObsahu.Denik) && zr.Datum != null)
                    {
                        if (nejrannejsi == null || zr.Datum < nejrannejsi) nejrannejsi = zr.Datum;
                        if (nejpozdejsi == null || zr.Datum > nejpozdejsi) nejpozdejsi = zr.Datum;
                    }
                    if (odchozi) kandidati.Add(zr);
                }
            }
            radek("Složek", slozek.ToString("N0"));
            radek("Položek celkem", poloz.ToString("N0"));
            foreach (KeyValuePair<DruhObsahu, int> d in podleDruhu)
            {
                string popis = d.Key == DruhObsahu.Posta ? "pošta" :
                               d.Key == DruhObsahu.Kontakty ? "kontakty" :
                               d.Key == DruhObsahu.Kalendar ? "schůzky" :
                               d.Key == DruhObsahu.Ukoly ? "úkoly" :
                               d.Key == DruhObsahu.Poznamky ? "poznámky" : "deník";
                radek("  " + popis, d.Value.ToString("N0"));
            }
            if (nejrannejsi != null) radek("Nejstarší zpráva", nejrannejsi.Value.ToString("d. M. yyyy H:mm"));
            if (nejpozdejsi != null) radek("Nejnovější zpráva", nejpozdejsi.Value.ToString("d. M. yyyy H:mm"));

            // verze Outlooku a data
            MapaJmen jmena = a.Jmena;
            // A result of zero is treated below as "no such property", and both ids are zero when
            // the archive has no name map.
            ushort idVerze = jmena == null ? (ushort)0 : jmena.Id(Psetid.Common, 0x8554);
            ushort idSestaveni = jmena == null ? (ushort)0 : jmena.Id(Psetid.Common, 0x8552);
            var verze = new Dictionary<string, int>();
            var posledni = new Dictionary<string, DateTime>(); // naposledy uložená změna
            DateTime? naposledyZmenenaPolozka = null;
            int prohledano = 0, sVerzi = 0;
            // The comparison puts y before x, so the order is descending. Nullable.Compare ranks
            // null below any date, which sends undated items to the end.
            kandidati.Sort(delegate(ZpravaRadek x, ZpravaRadek y) { return Nullable.Compare(y.Datum, x.Datum); });
            foreach (ZpravaRadek zr in kandidati)
            {
                stop.ThrowIfCancellationRequested();
                // prohledano counts every item that is attempted, including those that throw
                // below, so the cap limits attempts and not successful reads.
                if (prohledano >= MaxPolozekProVerzi) break;
                prohledano++;
                if (prubeh != null && prohledano % 200 == 0)
                    prubeh.Report("Zjišťuji verzi Outlooku… " + prohledano.ToString("N0") + " položek");
                try
                {
                    NbtEntry u = pst.Uzel(zr.Nid);
                    var ctx = PropertyContext.Nacti(pst, u.BidData, u.BidSub);
                    // The latest save date is taken from every scanned item, even from items that
                    // carry no version.
                    DateTime? ulozeno = ctx.Datum(0x3008); // naposledy uloženo v Outlooku
                    if (ulozeno != null && (naposledyZmenenaPolozka == null || ulozeno > naposledyZmenenaPolozka))
                        naposledyZmenenaPolozka = ulozeno;
                    if (idVerze == 0) continue;
                    string verzeKlienta = ctx.Text(idVerze);
                    if (string.IsNullOrEmpty(verzeKlienta)) continue;
                    long? sestaveni = idSestaveni == 0 ? null : ctx.Cislo(idSestaveni);
                    // The key combines the mapped name with the raw version and, if present, the
                    // build, for example "verze 17.0  (17.0, sestavení 1234)". Items that share a
                    // version but differ in build are tallied separately.
                    string klic = NazevOutlooku(verzeKlienta) + "  (" + verzeKlienta +
                                  (sestaveni != null ? ", sestavení " + sestaveni : "") + ")";
                    int n; verze.TryGetValue(klic, out n);
                    verze[klic] = n + 1;
                    sVerzi++;
                    // The date falls back to the row date and then to DateTime.MinValue, and the
                    // row text hides that value.
                    DateTime kdy = ulozeno ?? zr.Datum ?? DateTime.MinValue;
                    DateTime dosud;
                    if (!posledni.TryGetValue(klic, out dosud) || kdy > dosud) posledni[klic] = kdy;
                }
                catch { }
            }
            radek("", "");
            radek("Čím archiv vznikl (odhad z obsahu)", null);
            if (naposledyZmenenaPolozka != null)
                radek("Poslední změna položky", naposledyZmenenaPolozka.Value.ToString("d. M. yyyy H:mm"));
            if (verze.Count == 0)
            {
                radek("Verze Outlooku", "položky ji neuvádějí (přijatá pošta ji většinou nemá)");
            }
            else
            {
                var serazene = new List<KeyValuePair<string, int>>(verze);
                // Versions are listed from most to least frequent.
                serazene.Sort(delegate(KeyValuePair<string, int> x, KeyValuePair<string, int> y)
                              { return y.Value.CompareTo(x.Value); });
                foreach (KeyValuePair<string, int> v in serazene)
                {
                    DateTime kdyPosl;
                    string kdy = posledni.TryGetValue(v.Key, out kdyPosl) && kdyPosl > DateTime.MinValue
                                 ? ", naposledy " + kdyPosl.ToString("d. M. yyyy") : "";
                    // Czech plural agreement: 1 takes "položka", 2–4 take "položky" and 5 or more
                    // take "položek". A count here is never 0.
                    radek(v.Key, v.Value.ToString("N0") + " " + (v.Value == 1 ? "položka" :
                                                                 v.Value < 5 ? "položky" : "položek") + kdy);
                }
            }
            // The "vzorek z" note appears only when the cap stopped the scan before all candidates
            // were tried.
            radek("Prohledáno položek", prohledano.ToString("N0") + " (" + sVerzi.ToString("N0")
                                        + " s údajem o verzi" + (kandidati.Count > prohledano
                                        ? ", vzorek z " + kandidati.Count.ToString("N0") : "") + ")");
            radek("Poznámka", "PST neukládá verzi Outlooku ani datum exportu. Verze je z položek, "
                + "které si ji pamatují (kontakty, kalendář, odeslaná pošta…); datum exportu "
                + "odhadněte podle nejnovější zprávy a poslední změny.");
            return r;
        }

        /// <summary>Řádky jako text – pro schránku a uložení.</summary>
        public static string JakoText(List<KeyValuePair<string, string>> r)
        {
            var sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> x in r)
            {
                // The heading check comes first, so a row with a null value always prints in
                // brackets. Only rows that have a value can become blank lines or "key: value"
                // lines.
                if (x.Value == null) sb.AppendLine("[" + x.Key + "]");
                else if (x.Key.Length == 0) sb.AppendLine();
                else sb.AppendLine(x.Key + ": " + x.Value);
            }
            return sb.ToString();
        }
    }
}
