using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui
{
    /// <summary>
    /// Jediné místo, kde se z těla zprávy stává HTML bezpečné k zobrazení: bez skriptů a rámců,
    /// bez obsahu z internetu (dokud ho uživatel nepovolí), s obrázky z příloh (cid:) vloženými
    /// přímo, a u zamčené zprávy začerněné a bez odkazů.
    /// </summary>
    public static class HtmlBezpecne
    {
        private const RegexOptions Volby = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // Aktivní obsah se vynechá celý, i s tím, co je mezi značkami.
        private static readonly Regex Aktivni = new Regex(
            @"<(script|iframe|frameset|object|applet|embed)\b.*?</\1\s*>|<(script|iframe|frame|frameset|object|applet|embed|base)\b[^>]*>|<meta\b[^>]*refresh[^>]*>", Volby);
        private static readonly Regex Styl = new Regex(@"(<style\b[^>]*>)(.*?)(</style\s*>)", Volby);
        private static readonly Regex Znacka = new Regex(@"<([a-z][a-z0-9]*)\b[^>]*>", Volby);
        private static readonly Regex Atribut = new Regex(@"\s([\w:-]+)(?:\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+))?", Volby);
        private static readonly Regex CssAdresa = new Regex(@"url\(\s*(['""]?)(.*?)\1\s*\)|@import\s+(['""])(.*?)\3", Volby);
        private static readonly Regex Vzdalena = new Regex(@"^\s*(https?:|ftp:|//)", Volby);
        private static readonly Regex Skript = new Regex(@"^\s*(javascript|vbscript):", Volby);
        private static readonly Regex Odkaz = new Regex(@"\shref\s*=\s*(""[^""]*""|'[^']*'|[^\s>]*)", Volby);

        /// <summary>
        /// Připraví HTML těla pro WebBrowser. Co se z internetu nenačetlo, počítá
        /// ZablokovanoZInternetu; přílohy vložené do těla jsou v PouziteVlozene.
        /// </summary>
        public static HtmlVysledek Priprav(string html, List<Priloha> prilohy, bool povolitInternet, bool zamcena)
        {
            var v = new HtmlVysledek();
            // Adresa obrázku nebo stylu: příloha se vloží jako data:, internet se bez povolení
            // zahodí (null).
            Func<string, string> adresa = u =>
            {
                string vlozena = zamcena ? null : Vloz(u, prilohy, v);
                if (vlozena != null) return vlozena;
                if (!povolitInternet && Vzdalena.IsMatch(u)) { v.ZablokovanoZInternetu++; return null; }
                return u;
            };
            Func<string, string> css = t => CssAdresa.Replace(t, m =>
            {
                string u = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value;
                string nova = adresa(u);
                if (nova == null) return m.Groups[2].Success ? "none" : "";
                return nova == u ? m.Value : m.Value.Replace(u, nova);
            });

            string h = Aktivni.Replace(html ?? "", "");
            h = Styl.Replace(h, m => m.Groups[1].Value + css(m.Groups[2].Value) + m.Groups[3].Value);
            h = Znacka.Replace(h, z =>
            {
                string jmenoZnacky = z.Groups[1].Value.ToLowerInvariant();
                return Atribut.Replace(z.Value, a =>
                {
                    string jmeno = a.Groups[1].Value.ToLowerInvariant();
                    string hodnota = a.Groups[2].Value;
                    char uvozovka = hodnota.Length > 0 && (hodnota[0] == '"' || hodnota[0] == '\'') ? hodnota[0] : '"';
                    hodnota = hodnota.Trim('"', '\'');
                    // Obsluha událostí a skriptové adresy neprojdou nikdy.
                    if (jmeno.StartsWith("on") || Skript.IsMatch(hodnota)) return "";
                    string nova = hodnota;
                    if (jmeno == "style") nova = css(hodnota);
                    else if (jmeno == "src" || jmeno == "background" || (jmeno == "href" && jmenoZnacky == "link")) nova = adresa(hodnota);
                    if (nova == null) return "";
                    return nova == hodnota ? a.Value : " " + a.Groups[1].Value + "=" + uvozovka + nova + uvozovka;
                });
            });
            v.Html = zamcena ? ZacerniHtml(h) : h;
            return v;
        }

        /// <summary>
        /// Odkaz cid: (nebo holý název souboru) na přílohu zprávy jako data: URI; null, když
        /// taková příloha není.
        /// </summary>
        private static string Vloz(string odkaz, List<Priloha> prilohy, HtmlVysledek v)
        {
            if (prilohy == null) return null;
            string u = odkaz.Trim();
            bool cid = u.StartsWith("cid:", StringComparison.OrdinalIgnoreCase);
            if (cid) u = Uri.UnescapeDataString(u.Substring(4)).Trim('<', '>');
            else if (u.Length == 0 || u.Contains(":") || u.Contains("/")) return null;
            foreach (var p in prilohy)
            {
                string id = (p.ContentId ?? "").Trim().Trim('<', '>');
                bool shoda = (cid && id.Length > 0 && string.Equals(id, u, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(p.Nazev) && (string.Equals(p.Nazev, u, StringComparison.OrdinalIgnoreCase)
                        || (cid && u.StartsWith(p.Nazev + "@", StringComparison.OrdinalIgnoreCase))));
                if (!shoda || !p.JeSoubor) continue;
                try
                {
                    string data = "data:" + (p.MimeTyp ?? "application/octet-stream") + ";base64," + Convert.ToBase64String(p.Data());
                    v.PouziteVlozene.Add(p.Poradi);
                    return data;
                }
                catch { return null; }
            }
            return null;
        }

        /// <summary>Prostý text jako HTML dokument: escapovaný, se zachovanými řádky a klikacími odkazy.</summary>
        public static string ZTextu(string text) { return ZTextu(text, false); }

        public static string ZTextu(string text, bool zamcena)
        {
            string e = Escape(zamcena ? ZacerniText(text) : text);
            e = Regex.Replace(e, @"(https?://[^\s<>&""]+)", "<a href=\"$1\">$1</a>");
            return "<!DOCTYPE html><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head>"
                 + "<body><div style=\"white-space:pre-wrap;word-wrap:break-word;font-family:'Segoe UI',Arial,sans-serif;font-size:10pt\">"
                 + e + "</div></body></html>";
        }

        public static string Escape(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>Začerněný text: stejná délka a rozložení mezer, žádné čitelné znaky.</summary>
        public static string ZacerniText(string s)
        {
            return Regex.Replace(s ?? "", @"\S", "█");
        }

        /// <summary>Začerněné HTML: značky a styly zůstanou, text se začerní a odkazy se odstraní.</summary>
        public static string ZacerniHtml(string html)
        {
            return Regex.Replace(html ?? "", @"(<style\b.*?</style\s*>|<[^>]*>)|([^<]+)",
                m => m.Groups[1].Success ? Odkaz.Replace(m.Value, "") : ZacerniText(m.Value), Volby);
        }
    }
}
