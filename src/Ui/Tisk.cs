/*
 * Builds printable HTML for an item and shows it in a WebBrowser print preview. TeloHtml picks a
 * card for contacts, appointments, tasks and notes, or else the message body. Html runs that
 * through HtmlBezpecne.Priprav, inserts a header block after the opening body tag, and adds a
 * title and print styles after the head tag. Zprava loads the result into a WebBrowser held in a
 * static field and opens the preview once loading completes. For locked items the subject and
 * attachment names are blacked out and remote content stays off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui {
    /// Tisk zprávy: tělo s hlavičkou (předmět, adresy, data, přílohy) se ukáže v náhledu tisku WebBrowseru.
    public static class Tisk {

        /// <summary>
        /// Held in a field so the control outlives Zprava while its document loads and the preview
        /// is shown; each new print disposes the previous one.
        /// </summary>
        static WebBrowser tiskar;

        /// Tělo položky jako HTML: kontakty, schůzky, úkoly a poznámky jako karta, jinak tělo zprávy.
        public static string TeloHtml(Zprava z, bool proTisk)
        {
            string karta = null;
            // A failure while building a card is recorded in z.Chyby and the method falls back to
            // the plain body.
            try {
                switch (z.DruhPolozky) {
                case DruhObsahu.Kontakty:
                    Priloha foto = null;
                    // The last attachment that is both a contact photo and file data is used.
                    foreach (Priloha p in z.Prilohy) if (p.JeFotoKontaktu && p.JeSoubor) foto = p;
                    karta = Karty.Kontakt(z, z.NactiKontakt(), foto);
                    break;
                case DruhObsahu.Kalendar: karta = Karty.Schuzka(z, z.NactiSchuzku()); break;
                case DruhObsahu.Ukoly:    karta = Karty.Ukol(z, z.NactiUkol()); break;
                case DruhObsahu.Poznamky: karta = Karty.Poznamka(z); break;
                }
            } catch (Exception ex) { z.Chyby.Add("Podrobnosti položky: " + ex.Message); karta = null; }
            if (karta != null) return karta;

            switch (z.Druh) {
            case DruhTela.Html: return z.Html;
            case DruhTela.Text: return HtmlBezpecne.ZTextu(z.Text, z.Zamcena);
            // RTF bodies print as their text version; outside printing null is returned.
            case DruhTela.Rtf: return proTisk ? HtmlBezpecne.ZTextu(z.Text, z.Zamcena) : null; // do okna se RTF nevykresluje
            // With no usable body, encrypted messages get an empty page, while others say they
            // have no text.
            default:           return HtmlBezpecne.ZTextu(z.Zasifrovana ? "" : "(zpráva nemá žádný text)");
            }
        }

        /// Otevře náhled tisku zprávy; hlavička je blok na začátku těla.
        public static void Zprava(IWin32Window okno, Zprava z, bool povolitInternet)
        {
            if (z == null) return;
            try {
                string doc = Html(z, povolitInternet);
                if (tiskar != null) { try { tiskar.Dispose(); } catch { } }
                tiskar = new WebBrowser();
                tiskar.ScriptErrorsSuppressed = true;
                tiskar.AllowNavigation = true;
                // povolená je jen vlastní stránka about:, žádná navigace ven
                tiskar.Navigating += delegate(object s, WebBrowserNavigatingEventArgs e) {
                    string a = e.Url == null ? "" : e.Url.ToString();
                    if (!a.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
                };
                // Requests for new windows are cancelled as well.
                tiskar.NewWindow += delegate(object s, CancelEventArgs e) { e.Cancel = true; };
                // The flag ensures the preview opens only on the first DocumentCompleted, even if
                // the event fires more than once.
                bool hotovo = false;
                tiskar.DocumentCompleted += delegate(object a, WebBrowserDocumentCompletedEventArgs b) {
                    if (hotovo) return;
                    hotovo = true;
                    try { tiskar.ShowPrintPreviewDialog(); }
                    catch (Exception ex) { Soubory.Chyba(okno, "Náhled tisku nejde otevřít.", ex); }
                };
                // Setting DocumentText starts an asynchronous load; the preview appears from the
                // DocumentCompleted handler.
                tiskar.DocumentText = doc;
            } catch (Exception ex) { Soubory.Chyba(okno, "Zprávu nejde připravit k tisku.", ex); }
        }

        public static string Html(Zprava z, bool povolitInternet)
        {
            // Remote content is allowed only when requested and the message is not locked.
            HtmlVysledek vys = HtmlBezpecne.Priprav(TeloHtml(z, true), z.Prilohy, povolitInternet && !z.Zamcena, z.Zamcena);
            string html = vys.Html;
            string hlavicka = Hlavicka(z, vys);

            // The header goes right after the opening body tag; HTML without one gets the header
            // prepended.
            Match tm = Regex.Match(html, @"<body\b[^>]*>", RegexOptions.IgnoreCase);
            if (tm.Success) html = html.Insert(tm.Index + tm.Length, hlavicka);
            else html = hlavicka + html;

            string predmet = Predmet(z);
            string navic = "<title>" + HtmlBezpecne.Escape(predmet) + "</title>" +
                "<style>@page{margin:15mm}" +
                ".pst-tisk,.pst-tisk *{font-family:'Segoe UI',Arial,sans-serif!important;font-size:10pt!important;color:#1D1D1B!important;background:#FFFFFF!important;text-align:left!important;line-height:1.35!important;border:0!important;margin:0!important;padding:0!important;width:auto!important;float:none!important}" +
                ".pst-tisk{display:block!important;border-bottom:2px solid #1D1D1B!important;margin:0 0 14px 0!important;padding:4px 6px 8px 6px!important}" +
                ".pst-tisk h1{font-size:15pt!important;font-weight:600!important;margin:0 0 6px 0!important}" +
                ".pst-tisk table{border-collapse:collapse!important}" +
                ".pst-tisk td{padding:1px 12px 1px 0!important;vertical-align:top!important}" +
                ".pst-tisk td.p{color:#6E6E6E!important;white-space:nowrap!important}" +
                "</style>";
            // The !important rules keep the message's own CSS from restyling the header; without a
            // head tag neither title nor styles are added.
            Match hm = Regex.Match(html, @"<head\b[^>]*>", RegexOptions.IgnoreCase);
            if (hm.Success) html = html.Insert(hm.Index + hm.Length, navic);
            return html;
        }

        static string Predmet(Zprava z)
        {
            string p = string.IsNullOrEmpty(z.Predmet) ? "(bez předmětu)" : z.Predmet;
            // For contacts the contact's name replaces the subject when present; if loading fails
            // the subject stays.
            if (z.DruhPolozky == DruhObsahu.Kontakty) { try { p = z.NactiKontakt().Jmeno ?? p; } catch { } }
            return z.Zamcena ? HtmlBezpecne.ZacerniText(p) : p;
        }

        static string Hlavicka(Zprava z, HtmlVysledek v)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<div class=\"pst-tisk\"><h1>").Append(HtmlBezpecne.Escape(Predmet(z))).Append("</h1>");
            bool posta = z.DruhPolozky == DruhObsahu.Posta || z.DruhPolozky == DruhObsahu.Denik;
            sb.Append("<table>");
            if (posta) {
                Radek(sb, "Od", z.Od);
                Radek(sb, "Komu", z.Komu);
                Radek(sb, "Kopie", z.Kopie);
                Radek(sb, "Skrytá kopie", z.SkrytaKopie);
                if (z.Odeslano.HasValue) Radek(sb, "Odesláno", z.Odeslano.Value.ToString("d. M. yyyy H:mm"));
                // The delivery time is shown only when it differs from the sent time by at least a
                // minute, e.g. sent 10:00:00 and delivered 10:00:40 shows only Odesláno.
                if (z.Doruceno.HasValue && (!z.Odeslano.HasValue || Math.Abs((z.Doruceno.Value - z.Odeslano.Value).TotalMinutes) >= 1))
                    Radek(sb, "Doručeno", z.Doruceno.Value.ToString("d. M. yyyy H:mm"));
                // Only value 2 adds an importance row; every other value is omitted.
                if (z.Dulezitost == 2) Radek(sb, "Důležitost", "vysoká");
            }
            List<string> obyc = new List<string>();
            foreach (Priloha p in z.Prilohy) {
                // Attachments already used inline in the body (matched by Poradi) and contact
                // photos are left out of the list.
                if (v.PouziteVlozene.Contains(p.Poradi) || p.JeFotoKontaktu) continue;
                string nazev = z.Zamcena ? HtmlBezpecne.ZacerniText(p.Nazev ?? "") : (p.Nazev ?? "");
                obyc.Add(nazev + (p.JeSoubor ? " (" + Soubory.Velikost(p.Velikost) + ")" : ""));
            }
            if (obyc.Count > 0) Radek(sb, "Přílohy", string.Join(";  ", obyc.ToArray()) + (z.Zamcena ? "  – zamčené (složka antiviru)" : ""));
            sb.Append("</table></div>");
            return sb.ToString();
        }

        static void Radek(StringBuilder sb, string popis, string hodnota)
        {
            // Empty values produce no row; both label and value are HTML-escaped.
            if (string.IsNullOrEmpty(hodnota)) return;
            sb.Append("<tr><td class=\"p\">").Append(HtmlBezpecne.Escape(popis)).Append(":</td><td>").Append(HtmlBezpecne.Escape(hodnota)).Append("</td></tr>");
        }
    }
}
