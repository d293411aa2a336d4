/*
 * Builds standalone HTML pages for contact, meeting, task and note items. Every page starts with
 * Zacatek, which supplies the document head, the shared stylesheet and the opening card div, and
 * is closed by Konec. Table rows go through Radek, which drops the whole row when its value is
 * null or empty, so missing fields simply leave no trace. All text taken from items is escaped
 * with E before it is placed in markup, and free text goes through Text, which also turns web
 * addresses into links.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui
{
    /// <summary>Karty aktivit — vlastní HTML, aby kontakt nebyl nastylovaný jako e-mail.</summary>
    public static class Karty
    {
        /// <summary>
        /// The class names defined here (karta, pod, foto, sekce, datum, text, pozn, stav, hotovo,
        /// k) are the ones the builders below emit; sekce also clears the floating photo so
        /// sections start below it.
        /// </summary>
        private const string Styl =
            "<style>"
            + "body{font-family:'Segoe UI',Arial,sans-serif;font-size:10pt;color:#1D1D1B;margin:0;padding:18px 22px;background:#fff}"
            + ".karta{max-width:760px}"
            + "h1{font-size:17pt;font-weight:600;margin:0 0 2px 0}"
            + ".pod{color:#6E6B68;font-size:10.5pt;margin-bottom:14px}"
            + ".foto{float:right;margin:0 0 12px 18px;width:110px;height:110px;border-radius:55px;background-size:cover;background-position:center;background-repeat:no-repeat;border:1px solid #E5DFD9}"
            + "table{border-collapse:collapse;margin:4px 0 14px 0}"
            + "td{padding:4px 14px 4px 0;vertical-align:top}"
            + "td.k{color:#6E6B68;white-space:nowrap;width:110px}"
            + ".sekce{font-size:8.5pt;font-weight:600;letter-spacing:.06em;text-transform:uppercase;color:#E30613;"
            + "border-bottom:1px solid #E5DFD9;padding-bottom:3px;margin:16px 0 4px 0;clear:right}"
            + ".datum{display:inline-block;background:#F3EEEA;border-left:3px solid #E30613;padding:8px 14px;margin:2px 0 12px 0;font-size:12pt}"
            + ".text{white-space:pre-wrap;word-wrap:break-word;font-family:'Segoe UI',Arial,sans-serif;font-size:10pt;margin-top:6px}"
            + ".pozn{background:#FFF8D6;border:1px solid #F0E3A0;padding:16px 18px;white-space:pre-wrap;word-wrap:break-word;font-size:11pt;max-width:640px;box-shadow:2px 2px 0 #EFE6B8}"
            + ".stav{display:inline-block;padding:2px 10px;border-radius:10px;background:#E8E4E0;font-size:9pt}"
            + ".hotovo{background:#DCEFD9}"
            + "a{color:#1F5FA8}"
            + "</style>";

        /// <summary>
        /// Closes the card div opened in Zacatek, then body and html.
        /// </summary>
        private const string Konec = "</div></body></html>";

        /// <summary>
        /// Null turns into an empty string before escaping, so callers can pass missing fields
        /// directly.
        /// </summary>
        private static string E(string s) { return HtmlBezpecne.Escape(s ?? ""); }

        /// <summary>HTML obálka.</summary>
        private static string Zacatek()
        {
            return @"<!DOCTYPE html><html><head><meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">"
                 + @"<meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">" + Styl
                 + @"</head><body><div class=""karta"">";
        }

        private static void Radek(StringBuilder sb, string klic, string hodnotaHtml)
        {
            // Only the key is escaped here; the value is inserted as given, so callers must escape
            // it or build it from escaped parts. Callers pass null to skip a row.
            if (string.IsNullOrEmpty(hodnotaHtml))
                return;
            sb.Append("<tr><td class=\"k\">").Append(E(klic)).Append("</td><td>").Append(hodnotaHtml).Append("</td></tr>");
        }

        /// <summary>Odkazy v textu se klikají.</summary>
        private static string Text(string t)
        {
            if (string.IsNullOrEmpty(t))
                return "";
            // Escaping runs before link detection, so the matched address is already escaped and
            // goes unchanged into both the href and the link text; a match stops at whitespace,
            // angle brackets, quotes or an ampersand.
            string e = E(t.Trim());
            e = Regex.Replace(e, @"(https?://[^\s<>&""]+)", "<a href=\"$1\">$1</a>");
            return "<div class=\"text\">" + e + "</div>";
        }

        /// <summary>Datum jako text, nebo null, když chybí.</summary>
        private static string Datum(DateTime? d, bool sCasem)
        {
            if (d == null)
                return null;
            var v = d.Value;
            // Returning null for a missing date lets Radek skip the row, since E turns it into an
            // empty string.
            return v.ToString(sCasem ? "d. M. yyyy H:mm" : "d. M. yyyy");
        }

        public static string Kontakt(Zprava z, Kontakt k, Priloha foto)
        {
            var sb = new StringBuilder(Zacatek());

            if (foto != null)
            {
                try
                {
                    // Any failure while reading or encoding the photo leaves the card without a
                    // photo instead of stopping the card.
                    byte[] obrazek = foto.Data();
                    // Podle hlavičky souboru se zjistí typ.
                    string druh = obrazek.Length > 4 && obrazek[0] == 0x89 && obrazek[1] == 0x50 ? "image/png"
                                : obrazek.Length > 3 && obrazek[0] == 0x47 && obrazek[1] == 0x49 ? "image/gif"
                                : "image/jpeg";
                    // The image is embedded as a base64 data URI, so the page needs no external
                    // files.
                    sb.Append("<div class=\"foto\" style=\"background-image:url('data:").Append(druh)
                      .Append(";base64,").Append(Convert.ToBase64String(obrazek)).Append("')\"></div>");
                }
                catch
                {
                }
            }

            sb.Append("<h1>").Append(E(k.Jmeno)).Append("</h1>");
            var pod = new List<string>();
            if (k.Funkce != null) pod.Add(k.Funkce);
            if (k.Oddeleni != null) pod.Add(k.Oddeleni);
            if (k.Firma != null) pod.Add(k.Firma);
            // Function, department and company are joined with " · " when present; the trailing
            // non-breaking space keeps the line height even when all three are missing.
            sb.Append("<div class=\"pod\">").Append(E(string.Join(" · ", pod.ToArray()))).Append("&nbsp;</div>");

            // Each section heading is written only when at least one of its fields exists.
            if (k.Emaily.Count > 0 || k.Telefony.Count > 0 || k.Web != null || k.Im != null)
            {
                sb.Append("<div class=\"sekce\">Spojení</div><table>");
                foreach (var em in k.Emaily)
                {
                    string hodnota = em.Value;
                    // A mailto link is made only when '@' appears after the first character and
                    // the value does not start with "/"; any other address is shown as plain text.
                    Radek(sb, em.Key,
                        hodnota.IndexOf('@') > 0 && !hodnota.StartsWith("/")
                            ? "<a href=\"mailto:" + E(hodnota) + "\">" + E(hodnota) + "</a>"
                            : E(hodnota));
                }
                foreach (var t in k.Telefony)
                    Radek(sb, t.Key, E(t.Value));
                if (k.Web != null)
                {
                    string odkaz = k.Web.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? k.Web : "http://" + k.Web;
                    Radek(sb, "Web", "<a href=\"" + E(odkaz) + "\">" + E(k.Web) + "</a>");
                }
                Radek(sb, "Komunikátor", k.Im == null ? null : E(k.Im));
                sb.Append("</table>");
            }

            if (k.Adresy.Count > 0)
            {
                sb.Append("<div class=\"sekce\">Adresa</div><table>");
                foreach (var a in k.Adresy)
                    Radek(sb, a.Key, E(a.Value).Replace("\n", "<br>"));
                sb.Append("</table>");
            }

            if (k.Narozeniny != null || k.Vyroci != null || k.Prezdivka != null)
            {
                sb.Append("<div class=\"sekce\">Osobní</div><table>");
                Radek(sb, "Narozeniny", k.Narozeniny == null ? null : E(NarozeninyText(k.Narozeniny.Value)));
                Radek(sb, "Výročí", k.Vyroci == null ? null : E(NarozeninyText(k.Vyroci.Value)));
                Radek(sb, "Přezdívka", k.Prezdivka == null ? null : E(k.Prezdivka));
                sb.Append("</table>");
            }

            if (!string.IsNullOrEmpty(z.Text.Trim()))
                sb.Append("<div class=\"sekce\">Poznámka</div>").Append(Text(z.Text));

            sb.Append(Konec);
            return sb.ToString();
        }

        private static string NarozeninyText(DateTime d)
        {
            // Čas v UTC od poledne výš patří k následujícímu dni; rok mimo rozumný rozsah se nevypisuje.
            // Example: 22:00 UTC on the 4th becomes the 5th; 08:00 UTC stays on the 4th.
            DateTime den = Export.KontaktyExport.DenUlozeny(d);
            // Years from 1602 to 4499 are printed in full; anything else, including 1601 itself,
            // gives only day and month, such as "4. 5.".
            return den.Year > 1601 && den.Year < 4500 ? den.ToString("d. M. yyyy") : den.ToString("d. M.");
        }

        public static string Schuzka(Zprava z, Schuzka s)
        {
            var sb = new StringBuilder(Zacatek());
            sb.Append("<h1>").Append(E(string.IsNullOrEmpty(z.Predmet) ? "(bez předmětu)" : z.Predmet)).Append("</h1>");
            // The subtitle falls back to a non-breaking space so the header keeps its height
            // without a place.
            sb.Append("<div class=\"pod\">").Append(s.Misto != null ? E(s.Misto) : "&nbsp;").Append("</div>");

            // The highlighted date block needs a start, but its text comes from s.Kdy.
            if (s.Zacatek != null)
                sb.Append("<div class=\"datum\">").Append(E(s.Kdy)).Append("</div>");

            sb.Append("<table>");
            Radek(sb, "Místo", s.Misto == null ? null : E(s.Misto));
            Radek(sb, "Opakování", s.Opakuje ? E(s.Opakovani ?? "opakuje se") : null);
            string stav = null;
            // Only these four values get a label; any other value leaves out the "Zobrazit jako"
            // row.
            switch (s.Stav)
            {
                case 0: stav = "volno"; break;
                case 1: stav = "předběžně"; break;
                case 3: stav = "mimo kancelář"; break;
                case 4: stav = "pracuji jinde"; break;
            }
            Radek(sb, "Zobrazit jako", stav == null ? null : E(stav));
            // The organizer row needs both a sender name and at least one recipient.
            if (!string.IsNullOrEmpty(z.OdJmeno) && z.Prijemci.Count > 0)
                Radek(sb, "Organizátor", E(z.Od));
            var ucastnici = new List<string>();
            foreach (var p in z.Prijemci)
                ucastnici.Add(E(p.ToString()) + (p.Typ == 2 ? " <span style=\"color:#6E6B68\">(nepovinný)</span>" : ""));
            Radek(sb, "Účastníci", ucastnici.Count > 0 ? string.Join("<br>", ucastnici.ToArray()) : null);
            sb.Append("</table>");

            if (!string.IsNullOrEmpty(z.Text.Trim()))
                sb.Append("<div class=\"sekce\">Popis</div>").Append(Text(z.Text));

            sb.Append(Konec);
            return sb.ToString();
        }

        public static string Ukol(Zprava z, Ukol u)
        {
            var sb = new StringBuilder(Zacatek());
            sb.Append("<h1>").Append(E(string.IsNullOrEmpty(z.Predmet) ? "(bez předmětu)" : z.Predmet)).Append("</h1>");

            // Stav 2 adds the hotovo class, which gives the status pill its alternate background.
            sb.Append("<div class=\"pod\"><span class=\"stav").Append(u.Stav == 2 ? " hotovo" : "")
              .Append("\">").Append(E(u.PopisStavu));
            // The percentage is shown only strictly between 0 and 1: 0.35 gives " · 35 %", while 0
            // and 1 show none.
            if (u.Hotovo > 0 && u.Hotovo < 1)
                sb.Append(" · ").Append(Math.Round(u.Hotovo * 100)).Append(" %");
            sb.Append("</span></div>");

            sb.Append("<table>");
            // Missing dates come back null from Datum and empty from E, so their rows are left
            // out.
            Radek(sb, "Termín", E(Datum(u.Termin, false)));
            Radek(sb, "Zahájení", E(Datum(u.Zacatek, false)));
            Radek(sb, "Dokončeno", E(Datum(u.Dokonceno, false)));
            sb.Append("</table>");

            if (!string.IsNullOrEmpty(z.Text.Trim()))
                sb.Append("<div class=\"sekce\">Popis</div>").Append(Text(z.Text));

            sb.Append(Konec);
            return sb.ToString();
        }

        public static string Poznamka(Zprava z)
        {
            var sb = new StringBuilder(Zacatek());
            string t = z.Text;
            if (string.IsNullOrEmpty(t.Trim()))
                t = z.Predmet; // Poznámka bez textu: ukáže se předmět.
            // The note is escaped as a whole, with no link detection; the pozn style's pre-wrap
            // keeps its line breaks.
            sb.Append("<div class=\"pozn\">").Append(E(t.Trim())).Append("</div>");
            sb.Append(Konec);
            return sb.ToString();
        }
    }
}
