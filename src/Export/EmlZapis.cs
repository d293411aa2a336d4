/*
 * Builds the bytes of an RFC 822/MIME message from a Zprava. Vytvor writes the address, subject,
 * date and priority headers. It then either appends a stored signed MIME body unchanged or builds
 * the body with Telo, which nests multipart/alternative, multipart/related and multipart/mixed
 * only as needed. Priloha calls Vytvor again for embedded messages, one level deeper each time.
 * The text is assembled as strings and converted to bytes with code page 28591, so each character
 * becomes one byte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PstProhlizec.Pst;

namespace PstProhlizec.Export
{
    /// <summary>
    /// Zpráva jako text RFC 822.
    /// </summary>
    public static class EmlZapis
    {
        public static void Uloz(Zprava z, string cesta)
        {
            // The top-level message starts at depth 0.
            File.WriteAllBytes(cesta, Vytvor(z, 0));
        }

        public static byte[] Vytvor(Zprava z, int hloubka)
        {
            // The limit allows depths 0 to 10. Priloha catches the exception and leaves that
            // embedded message out.
            if (hloubka > 10) throw new PstException("Příliš hluboko vnořené zprávy.");
            var h = new StringBuilder();
            Hlavicka(h, "From", Adresa(z.OdJmeno, z.OdAdresa));
            // Recipients of type 1, 2 and 3 go into To, Cc and Bcc. When a type has none, the
            // given display property is used instead.
            Seznam(h, "To", z, 1, Tag.DisplayTo);
            Seznam(h, "Cc", z, 2, Tag.DisplayCc);
            Seznam(h, "Bcc", z, 3, Tag.DisplayBcc);

            Hlavicka(h, "Subject", Slova(z.Predmet ?? ""));
            // The send time is preferred over the delivery time. Either one is converted to UTC,
            // so the offset is always +0000. With neither, no Date header is written.
            var cas = z.Odeslano ?? z.Doruceno;
            if (cas != null)
                Hlavicka(h, "Date", cas.Value.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(z.MessageId))
                Hlavicka(h, "Message-ID", z.MessageId.Trim());
            // Only importance values 2 and 0 produce headers. Any other value writes neither
            // header.
            if (z.Dulezitost == 2) { Hlavicka(h, "Importance", "high"); Hlavicka(h, "X-Priority", "1"); }
            else if (z.Dulezitost == 0) { Hlavicka(h, "Importance", "low"); Hlavicka(h, "X-Priority", "5"); }
            // Only these three accented letters are replaced, so the header value stays plain
            // ASCII.
            Hlavicka(h, "X-Exported-By", Program.Nazev.Replace("í", "i").Replace("ž", "z").Replace("č", "c") + " " + Program.Verze);

            var ms = new MemoryStream();

            // Podepsaná zpráva: uložené tělo MIME se zapíše beze změny.
            if (z.PodpisMime != null && Mime.VypadaJakoMime(z.PodpisMime))
            {
                // Only the first 2048 bytes are checked, ignoring case. This avoids a second
                // MIME-Version header.
                if (!Encoding.ASCII.GetString(z.PodpisMime, 0, Math.Min(z.PodpisMime.Length, 2048)).ToLowerInvariant().Contains("mime-version:"))
                    Hlavicka(h, "MIME-Version", "1.0");
                Zapis(ms, h.ToString());
                // This returns early, so Telo is skipped and attachments are not added separately.
                ms.Write(z.PodpisMime, 0, z.PodpisMime.Length);
                return ms.ToArray();
            }

            Hlavicka(h, "MIME-Version", "1.0");
            Zapis(ms, h.ToString());
            Zapis(ms, Telo(z, hloubka));
            return ms.ToArray();
        }

        private static string Telo(Zprava z, int hloubka)
        {
            // HTML is used only when the body kind is Html.
            string html = z.Druh == DruhTela.Html ? z.Html : null;
            string text = z.Text;
            if (string.IsNullOrEmpty(text) && html != null)
            {
                // Removes style and script blocks with their content, turns every other tag into a
                // space, then decodes entities.
                text = WebUtility.HtmlDecode(Regex.Replace(
                    Regex.Replace(html, @"<(style|script)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase),
                    @"<[^>]+>", " "));
            }

            // Rozdělit na skutečné přílohy a vložené obrázky podle Content-ID.
            var baliky = new List<Priloha>();       // do multipart/mixed
            var vlozene = new List<Priloha>();      // do multipart/related (k HTML)
            foreach (var p in z.Prilohy)
            {
                // An attachment counts as inline only if its Content-ID, without angle brackets,
                // appears after "cid:" in the HTML, ignoring case.
                if (html != null && !string.IsNullOrEmpty(p.ContentId) && html.IndexOf("cid:" + p.ContentId.Trim('<', '>'), StringComparison.OrdinalIgnoreCase) >= 0)
                    vlozene.Add(p);
                else
                    baliky.Add(p);
            }

            string teloTxt = null;
            if (html != null)
            {
                // Each wrapper gets a fresh boundary from Hranice, so nested parts never share
                // one.
                string hranice = Hranice();
                teloTxt = "Content-Type: multipart/alternative; boundary=\"" + hranice + "\"\r\n\r\n"
                    + "--" + hranice + "\r\n" + TextovaCast("text/plain", text ?? "")
                    + "--" + hranice + "\r\n" + TextovaCast("text/html", html)
                    + "--" + hranice + "--\r\n";
            }
            else
            {
                teloTxt = TextovaCast("text/plain", text ?? "");
            }

            if (vlozene.Count > 0)
            {
                string hranice = Hranice();
                var sb = new StringBuilder();
                sb.Append("Content-Type: multipart/related; type=\"multipart/alternative\"; boundary=\"").Append(hranice).Append("\"\r\n\r\n");
                sb.Append("--").Append(hranice).Append("\r\n").Append(teloTxt);
                foreach (var p in vlozene)
                {
                    // Like the attachments below, an inline part that fails to load is dropped.
                    var vm = Priloha(p, true, hloubka);
                    if (vm != null) sb.Append("--").Append(hranice).Append("\r\n").Append(vm);
                }
                sb.Append("--").Append(hranice).Append("--\r\n");
                teloTxt = sb.ToString();
            }

            // Without ordinary attachments there is no multipart/mixed wrapper.
            if (baliky.Count == 0) return teloTxt;

            string hranice2 = Hranice();
            var balik = new StringBuilder();
            balik.Append("Content-Type: multipart/mixed; boundary=\"").Append(hranice2).Append("\"\r\n\r\n");
            balik.Append("--").Append(hranice2).Append("\r\n").Append(teloTxt);
            foreach (var p in baliky)
            {
                // Parts that return null are left out without a separator.
                var bm = Priloha(p, false, hloubka);
                if (bm != null) balik.Append("--").Append(hranice2).Append("\r\n").Append(bm);
            }
            balik.Append("--").Append(hranice2).Append("--\r\n");
            return balik.ToString();
        }

        /// <summary>Textová část v UTF-8, kódovaná base64.</summary>
        private static string TextovaCast(string typ, string obsah)
        {
            return "Content-Type: " + typ + "; charset=\"utf-8\"\r\n"
                 + "Content-Transfer-Encoding: base64\r\n\r\n"
                 + Base64(Encoding.UTF8.GetBytes(obsah)) + "\r\n";
        }

        /// <summary>Část s přílohou: vnořená zpráva jako message/rfc822, soubor v base64.</summary>
        private static string Priloha(Priloha p, bool vlozena, int hloubka)
        {
            var sb = new StringBuilder();
            if (p.JeZprava)
            {
                byte[] bajty;
                // Any failure while loading or building the embedded message drops the part.
                try { bajty = Vytvor(p.VlozenaZprava(), hloubka + 1); } catch { return null; }
                string nz = Diag.BezpecnyNazev(p.Nazev) + ".eml";
                sb.Append("Content-Type: message/rfc822").Append(Parametr("name", nz)).Append("\r\n");
                sb.Append("Content-Disposition: attachment").Append(Parametr("filename", nz)).Append("\r\n\r\n");
                // Decoding with code page 28591 maps each byte to the character of the same value,
                // so Zapis later writes these bytes back unchanged.
                sb.Append(Encoding.GetEncoding(28591).GetString(bajty)).Append("\r\n");
                return sb.ToString();
            }
            // Attachments that are neither a message nor a file are left out.
            if (!p.JeSoubor) return null;
            byte[] data;
            try { data = p.Data(); } catch { return null; }

            // Typ MIME z databáze, jinak podle přípony.
            string typMime = !string.IsNullOrEmpty(p.MimeTyp) && p.MimeTyp.IndexOf('/') > 0
                ? p.MimeTyp : TypPodlePripony(p.Nazev);
            sb.Append("Content-Type: ").Append(typMime).Append(Parametr("name", p.Nazev)).Append("\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append("Content-Disposition: ").Append(vlozena ? "inline" : "attachment").Append(Parametr("filename", p.Nazev)).Append("\r\n");
            if (!string.IsNullOrEmpty(p.ContentId))
                sb.Append("Content-ID: <").Append(p.ContentId.Trim('<', '>')).Append(">\r\n");
            sb.Append("\r\n").Append(Base64(data)).Append("\r\n");
            return sb.ToString();
        }

        // ------------------------------------------------------------ pomocné

        private static void Zapis(MemoryStream ms, string s)
        {
            // Each character up to U+00FF becomes one byte with the same value.
            var b = Encoding.GetEncoding(28591).GetBytes(s);
            ms.Write(b, 0, b.Length);
        }

        private static void Hlavicka(StringBuilder h, string jmeno, string hodnota)
        {
            // Empty or null values produce no header line.
            if (string.IsNullOrEmpty(hodnota)) return;
            h.Append(jmeno).Append(": ").Append(hodnota).Append("\r\n");
        }

        private static void Seznam(StringBuilder h, string jmeno, Zprava z, int typ, ushort zalozni)
        {
            var adresy = new List<string>();
            foreach (var p in z.Prijemci)
                if (p.Typ == typ) adresy.Add(Adresa(p.Jmeno, p.Adresa));
            if (adresy.Count == 0)
            {
                var txt = z.Vlastnosti.Text(zalozni);
                if (!string.IsNullOrEmpty(txt)) adresy.Add(Slova(txt));
            }
            // Each address after the first starts on a folded continuation line.
            if (adresy.Count > 0) Hlavicka(h, jmeno, string.Join(",\r\n ", adresy.ToArray()));
        }

        private static string Adresa(string jmeno, string adresa)
        {
            jmeno = (jmeno ?? "").Trim(); adresa = (adresa ?? "").Trim();
            // Without an '@' after the first character, only the name, or else the address, is
            // written as text.
            if (adresa.IndexOf('@') <= 0)
                return Slova(jmeno.Length > 0 ? jmeno : adresa);
            if (jmeno.Length == 0 || jmeno == adresa)
                return "<" + adresa + ">";
            return Slova(jmeno, true) + " <" + adresa + ">";
        }

        /// <summary>Text hlavičky; mimo ASCII jako kódovaná slova RFC 2047 v UTF-8.</summary>
        private static string Slova(string s, bool frazeAdresy)
        {
            bool ascii = true;
            // Any character outside 32 to 126 switches to encoded words.
            foreach (char c in s) if (c > 126 || c < 32) { ascii = false; break; }
            if (ascii)
            {
                // Address phrases containing these special characters are quoted, with backslashes
                // and quotes escaped.
                if (frazeAdresy && Regex.IsMatch(s, @"[()<>\[\]:;@\\,.""]"))
                    return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                return s;
            }
            var sb = new StringBuilder();
            int idx = 0;
            while (idx < s.Length)
            {
                // The text is encoded 30 characters at a time. A chunk that would end on a high
                // surrogate takes one more character, so a surrogate pair is never split.
                int n = Math.Min(30, s.Length - idx);
                if (char.IsHighSurrogate(s[idx + n - 1]) && idx + n < s.Length) n++;
                if (sb.Length > 0) sb.Append("\r\n ");
                sb.Append("=?utf-8?B?")
                  .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(s.Substring(idx, n))))
                  .Append("?=");
                idx += n;
            }
            return sb.ToString();
        }

        private static string Slova(string s) { return Slova(s, false); }

        /// <summary>Parametr hlavičky; mimo ASCII podle RFC 2231 a navíc jako kódované slovo.</summary>
        private static string Parametr(string jmeno, string hodnota)
        {
            if (string.IsNullOrEmpty(hodnota)) return "";
            bool ascii = true;
            foreach (char c in hodnota) if (c > 126 || c < 32) { ascii = false; break; }
            if (ascii)
                return ";\r\n " + jmeno + "=\"" + hodnota.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

            var sb = new StringBuilder();
            // Only letters, digits and ".-_" stay as they are. For example, "č.pdf" becomes
            // "%C4%8D.pdf".
            foreach (byte b in Encoding.UTF8.GetBytes(hodnota))
            {
                char z = (char)b;
                if ((z >= 'a' && z <= 'z') || (z >= 'A' && z <= 'Z') || (z >= '0' && z <= '9') || z == '.' || z == '-' || z == '_')
                    sb.Append(z);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            // The value is given twice: RFC 2231 style in name* and as encoded words in the plain
            // parameter.
            return ";\r\n " + jmeno + "*=utf-8''" + sb.ToString() + ";\r\n " + jmeno + "=\"" + Slova(hodnota) + "\"";
        }

        /// <summary>Base64 s řádky po 76 znacích a CRLF.</summary>
        private static string Base64(byte[] data)
        {
            // Each output line holds at most 76 characters and ends with CRLF. Empty data gives an
            // empty string.
            string b = Convert.ToBase64String(data);
            var sb = new StringBuilder(b.Length + b.Length / 76 * 2 + 2);
            for (int i = 0; i < b.Length; i += 76)
                sb.Append(b, i, Math.Min(76, b.Length - i)).Append("\r\n");
            return sb.ToString();
        }

        private static string TypPodlePripony(string nazev)
        {
            // The extension is compared in lower case. An unknown or missing extension gives
            // application/octet-stream.
            switch (System.IO.Path.GetExtension(nazev ?? "").ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".txt": return "text/plain";
                case ".htm": case ".html": return "text/html";
                case ".xml": case ".isdoc": return "application/xml";
                case ".zip": return "application/zip";
                case ".doc": return "application/msword";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls": return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".ics": return "text/calendar";
                case ".vcf": return "text/vcard";
                case ".eml": return "message/rfc822";
                default: return "application/octet-stream";
            }
        }

        private static string Hranice()
        {
            // The "N" format is 32 hex digits without hyphens, so every call gives a new boundary.
            return "----=_PstProhlizec_" + Guid.NewGuid().ToString("N");
        }
    }
}
