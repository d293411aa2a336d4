/*
 * Parses raw MIME message bytes into a tree of MimeCast parts and extracts the readable body and
 * the attachments from it. Parsuj reads header lines as Latin-1 and unfolds continuation lines. It
 * splits Content-Type and Content-Disposition into a main value plus parameters, then either
 * recurses into the multipart sections found by boundary or decodes a leaf body from base64 or
 * quoted-printable. Vybal walks the finished tree: it takes the first non-attachment HTML and
 * plain-text leaves as the body, skips detached signatures, unwraps S/MIME signed data through
 * SignedCms and flags enveloped content as encrypted.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;

namespace PstProhlizec.Pst {
    /// <summary>MIME část zprávy (RFC 5322/2045).</summary>
    public class MimeCast {
        /// <summary>
        /// Header names match case-insensitively, and a repeated header keeps only its last
        /// occurrence because each one overwrites the entry.
        /// </summary>
        public Dictionary<string, string> Hlavicky = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays text/plain when the part has no Content-Type header.
        /// </summary>
        public string Typ = "text/plain";
        public Dictionary<string, string> TypParametry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Dispozice = "";
        public Dictionary<string, string> DispParametry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<MimeCast> Casti = new List<MimeCast>();
        public byte[] Telo = new byte[0]; // dekódované (po Content-Transfer-Encoding)

        public string Hlavicka(string n) {
            string v;
            return Hlavicky.TryGetValue(n, out v) ? v : null;
        }

        public string NazevSouboru {
            get {
                string v;
                // The Content-Disposition filename takes precedence over the Content-Type name
                // parameter, and an empty value is ignored in both.
                if (DispParametry.TryGetValue("filename", out v) && v.Length > 0) return v;
                if (TypParametry.TryGetValue("name", out v) && v.Length > 0) return v;
                return null;
            }
        }

        public string ContentId {
            get {
                string v = Hlavicka("Content-ID");
                // Surrounding whitespace and angle brackets are removed, so <part1> becomes part1.
                return v == null ? null : v.Trim().Trim('<', '>');
            }
        }

        /// <summary>Tělo jako text podle charsetu (bez charsetu UTF-8).</summary>
        public string Text() {
            Encoding e = Encoding.UTF8;
            string cs;
            if (TypParametry.TryGetValue("charset", out cs)) {
                // Quotes around the charset name are dropped, and an unknown charset leaves UTF-8
                // in place.
                try { e = Encoding.GetEncoding(cs.Trim('"')); } catch { }
            }
            return e.GetString(Telo);
        }
    }

    public static class Mime {
        /// <summary>
        /// Latin-1 maps each byte to the char with the same code, so header lines and boundaries
        /// can be handled as text and turned back into the exact original bytes.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Heuristika: data obsahují hlavičku Content-Type a vícedílný nebo S/MIME obsah.
        /// </summary>
        public static bool VypadaJakoMime(byte[] d) {
            if (d == null || d.Length < 20) return false;
            // Only the first 4096 bytes are scanned, lowercased so that header names match in any
            // case. A single-part message without multipart or pkcs7-mime content is not treated
            // as MIME.
            string zac = Latin1.GetString(d, 0, Math.Min(d.Length, 4096)).ToLowerInvariant();
            return zac.Contains("content-type:") &&
                   (zac.Contains("multipart/") || zac.Contains("pkcs7-mime"));
        }

        /// <summary>Rozparsuje MIME strom od začátku dat.</summary>
        public static MimeCast Parsuj(byte[] d) {
            return Parsuj(d, 0, d.Length, 0);
        }

        /// <summary>
        /// Parses the byte range from zacatek up to konec as one part: header lines up to the first
        /// empty line, then either child parts or a decoded body. Past nesting depth 20 a multipart
        /// part is no longer split and is decoded as a leaf instead.
        /// </summary>
        static MimeCast Parsuj(byte[] d, int zacatek, int konec, int hloubka) {
            var c = new MimeCast();
            int i = zacatek;
            string posledni = null;
            while (i < konec) {
                int ke = KonecRadku(d, i, konec);
                string r = Latin1.GetString(d, i, ke - i).TrimEnd('\r');
                // Moves past the LF. On a last line without an LF the index stops at konec, which
                // also ends the header loop.
                i = ke < konec ? ke + 1 : konec;
                if (r.Length == 0) break; // prázdný řádek = konec hlaviček
                // A line starting with a space or tab is trimmed and appended to the previous
                // header with a single space.
                if ((r[0] == ' ' || r[0] == '\t') && posledni != null) {
                    c.Hlavicky[posledni] += " " + r.Trim(); // pokračování
                    continue;
                }
                int dv = r.IndexOf(':');
                // A line without a colon, or starting with one, is dropped.
                if (dv > 0) {
                    posledni = r.Substring(0, dv).Trim();
                    c.Hlavicky[posledni] = r.Substring(dv + 1).Trim();
                }
            }
            string ct = c.Hlavicka("Content-Type");
            if (ct != null) {
                // The main type is lowercased for the comparisons below, while parameter values
                // keep their case.
                c.Typ = Parametry(ct, c.TypParametry).ToLowerInvariant();
            }
            string cdi = c.Hlavicka("Content-Disposition");
            if (cdi != null) {
                c.Dispozice = Parametry(cdi, c.DispParametry).ToLowerInvariant();
            }

            if (c.Typ.StartsWith("multipart/") && hloubka < 20) {
                string hranice;
                // A multipart type without a boundary parameter falls through and is decoded as a
                // leaf.
                if (c.TypParametry.TryGetValue("boundary", out hranice) && hranice.Length > 0) {
                    byte[] hr = Latin1.GetBytes("--" + hranice);
                    // Hranice je řádek začínající "--hranice".
                    int pos = i, zacCasti = -1;
                    // Text before the first boundary line (the preamble) is never stored, because
                    // zacCasti stays -1 until a boundary is seen.
                    while (pos < konec) {
                        int ke = KonecRadku(d, pos, konec);
                        if (ZacinaNa(d, pos, ke, hr)) {
                            // A closing delimiter is the boundary followed directly by two
                            // hyphens, for example --abc-- for boundary abc.
                            bool konecHranice = pos + hr.Length + 1 < konec &&
                                d[pos + hr.Length] == '-' && d[pos + hr.Length + 1] == '-';
                            if (zacCasti >= 0) {
                                int kc = pos;
                                // konec předchozí části = CRLF před hranicí, to se neřadí k datům
                                if (kc > zacCasti && d[kc - 1] == 10) kc--;
                                if (kc > zacCasti && d[kc - 1] == 13) kc--;
                                c.Casti.Add(Parsuj(d, zacCasti, Math.Max(zacCasti, kc), hloubka + 1));
                            }
                            // The closing delimiter stops the scan, so anything after it is
                            // ignored.
                            if (konecHranice) { zacCasti = -1; break; }
                            zacCasti = ke < konec ? ke + 1 : konec;
                        }
                        pos = ke < konec ? ke + 1 : konec;
                    }
                    // Without a closing delimiter, the last part runs to the end of the range.
                    if (zacCasti >= 0 && zacCasti < konec)
                        c.Casti.Add(Parsuj(d, zacCasti, konec, hloubka + 1));
                    return c;
                }
            }

            // Listové tělo: dekódování Content-Transfer-Encoding.
            {
                // The body starts right after the blank line. A transfer encoding that is absent,
                // 7bit, 8bit or anything unknown keeps the bytes unchanged.
                var raw = new byte[konec - i];
                Buffer.BlockCopy(d, i, raw, 0, raw.Length);
                string prenos = (c.Hlavicka("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant();
                if (prenos == "base64") c.Telo = Base64(raw);
                else if (prenos == "quoted-printable") c.Telo = QuotedPrintable(raw);
                else c.Telo = raw;
            }
            return c;
        }

        static int KonecRadku(byte[] d, int od, int konec) {
            // Returns the index of the next LF inside the range, or konec when the line is the
            // last one.
            int n = Array.IndexOf(d, (byte)10, od, konec - od);
            return n < 0 ? konec : n;
        }

        static bool ZacinaNa(byte[] d, int od, int konec, byte[] co) {
            if (konec - od < co.Length) return false;
            for (int i = 0; i < co.Length; i++) if (d[od + i] != co[i]) return false;
            return true;
        }

        /// <summary>
        /// Rozparsuje hodnotu typu "text/plain; charset=\"x\"; name=y". Vrací hlavní typ a doplní mapu parametrů.
        /// </summary>
        static string Parametry(string hodnota, Dictionary<string, string> par) {
            // Rozděleno středníky, mimo uvozovky.
            var casti = RozdelStredniky(hodnota);
            // RFC 2231: parametr rozdělený na pokračování (name*0, name*1, …) a parametr
            // v kódování (name*0*=UTF-8''…) se skládá z jednotlivých kusů. Pokud se nesloží,
            // zůstává v hodnotě i samotná deklarace kódování
            // – příloha by ji pak měla v názvu souboru jako "UTF-8''...".
            var skladane = new Dictionary<string, SortedDictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
            // Index 0 holds the main value, so parameters start at 1. Segments without '=' or with
            // nothing before it are skipped.
            for (int i = 1; i < casti.Count; i++) {
                string p = casti[i];
                int rv = p.IndexOf('=');
                if (rv <= 0) continue;
                string klic = p.Substring(0, rv).Trim();
                string val = p.Substring(rv + 1).Trim();
                // Enclosing quotes are removed and backslash-escaped quotes are unescaped.
                if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
                    val = val.Substring(1, val.Length - 2).Replace("\\\"", "\"");
                // The pattern splits keys such as name*0, name*1* and name* into the base name, an
                // optional section number and a trailing star.
                Match m = Regex.Match(klic, @"^([^*]+)\*(\d+)?(\*)?$");
                if (m.Success) {
                    string bez = m.Groups[1].Value;
                    int poradi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
                    // For example, name*=UTF-8''a%20b has no number and is marked as encoded,
                    // while name*0=foo and name*1=bar are plain sections 0 and 1 and join to
                    // foobar.
                    if (m.Groups[3].Success || !m.Groups[2].Success)
                        val = "\u0001" + val; // kóduje se v %XX podle RFC 2231
                    SortedDictionary<int, string> cs;
                    if (!skladane.TryGetValue(bez, out cs)) { cs = new SortedDictionary<int, string>(); skladane[bez] = cs; }
                    // Sections are kept sorted by number, so they join in order even when listed
                    // out of order. A repeated number keeps the last value.
                    cs[poradi] = val;
                } else {
                    // Ordinary parameters may still carry RFC 2047 encoded words, which are
                    // decoded here.
                    par[klic] = DekodujSlova(val);
                }
            }
            // Each composed parameter is rebuilt as bytes. Only section 0 may declare a charset in
            // the form charset'language'data, percent escapes become bytes only in encoded
            // sections, and every other character adds its low byte. For example,
            // name*=UTF-8''%C3%A9.txt gives bytes C3 A9 followed by .txt, which decode as UTF-8 to
            // é.txt.
            foreach (var kv in skladane) {
                string kodovani = null;
                var surove = new List<byte>();
                foreach (var kus in kv.Value) {
                    string s = kus.Value;
                    bool kodovano = s.StartsWith("\u0001");
                    if (kodovano) { s = s.Substring(1); if (kus.Key == 0) {
                        int z1 = s.IndexOf('\'');
                        int z2 = z1 >= 0 ? s.IndexOf('\'', z1 + 1) : -1;
                        if (z2 > z1) { kodovani = s.Substring(0, z1); s = s.Substring(z2 + 1); }
                    } }
                    for (int i = 0; i < s.Length; i++) {
                        int b;
                        if (kodovano && s[i] == '%' && i + 2 < s.Length
                            && int.TryParse(s.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out b)) {
                            surove.Add((byte)b);
                            i += 2;
                        } else {
                            surove.Add((byte)s[i]);
                        }
                    }
                }
                // UTF-8 is used when no charset is declared or the declared one is unknown.
                Encoding e = Encoding.UTF8;
                if (!string.IsNullOrEmpty(kodovani)) {
                    try { e = Encoding.GetEncoding(kodovani); } catch { }
                }
                par[kv.Key] = e.GetString(surove.ToArray());
            }
            // Returns the trimmed text before the first unquoted semicolon, for example text/plain
            // from text/plain; charset=x.
            return casti.Count > 0 ? casti[0].Trim() : "";
        }

        /// <summary>
        /// Semicolons inside double quotes do not split. The quotes stay in the pieces, and
        /// Parametry strips them.
        /// </summary>
        static List<string> RozdelStredniky(string s) {
            var vystup = new List<string>();
            var sb = new StringBuilder();
            bool v = false;
            foreach (char ch in s) {
                if (ch == '"') v = !v;
                if (ch == ';' && !v) { vystup.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(ch);
            }
            vystup.Add(sb.ToString());
            return vystup;
        }

        /// <summary>Dekóduje obsah hlavičky s kódovanými slovy (RFC 2047).</summary>
        public static string DekodujSlova(string s) {
            if (s == null) return null;
            // Mezera mezi sousedními kódovanými slovy se vypouští (RFC 2047 §6.2).
            string spojene = Regex.Replace(s, @"\?=\s+=\?", "?==?");
            // Each encoded word is decoded with its charset, ignoring any language suffix after
            // '*'. In Q words underscores become spaces before quoted-printable decoding. A word
            // whose charset or data cannot be decoded is left exactly as written.
            string rozkodovane = Regex.Replace(spojene, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=",
                m => {
                    try {
                        Encoding e = Encoding.GetEncoding(m.Groups[1].Value.Split('*')[0]);
                        byte[] b;
                        if (m.Groups[2].Value.ToUpperInvariant() == "B")
                            b = Convert.FromBase64String(m.Groups[3].Value);
                        else
                            b = QuotedPrintable(Latin1.GetBytes(m.Groups[3].Value.Replace('_', ' ')));
                        return e.GetString(b);
                    } catch { return m.Value; }
                });
            // Nekódovaný text se znaky nad 127 – pokud tvoří platné UTF-8, přečte se jako UTF-8.
            bool jeLatin1 = false;
            // Characters 128–255 suggest raw 8-bit bytes that were read as Latin-1. The text is
            // turned back into bytes and decoded strictly as UTF-8, so the chars Ã© (bytes C3 A9)
            // become é. If strict decoding throws, the Latin-1 text is kept.
            foreach (char ch in rozkodovane)
                if (ch > 127 && ch < 256) { jeLatin1 = true; break; }
            if (jeLatin1) {
                try {
                    byte[] b = Latin1.GetBytes(rozkodovane);
                    string u = new UTF8Encoding(false, true).GetString(b);
                    return u;
                } catch { }
            }
            return rozkodovane;
        }

        /// <summary>
        /// Bytes outside the base64 alphabet, including line breaks and the original padding, are
        /// dropped, and padding is added back up to a multiple of four. For example, QQ becomes
        /// QQ== and decodes to A. If decoding still fails, the raw bytes are returned.
        /// </summary>
        static byte[] Base64(byte[] d) {
            var sb = new StringBuilder(d.Length);
            foreach (byte b in d) {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                    c == '+' || c == '/') sb.Append(c);
            }
            while (sb.Length % 4 != 0) sb.Append('=');
            try { return Convert.FromBase64String(sb.ToString()); } catch { return d; }
        }

        /// <summary>
        /// A soft line break (= before CRLF or LF) is removed, =XX becomes the byte XX, and an =
        /// not followed by two hex digits is kept literally. For example, caf=C3=A9 yields the
        /// UTF-8 bytes of café.
        /// </summary>
        static byte[] QuotedPrintable(byte[] d) {
            var o = new System.IO.MemoryStream(d.Length);
            for (int i = 0; i < d.Length; i++) {
                byte b = d[i];
                if (b == (byte)'=' && i + 1 < d.Length) {
                    if (d[i + 1] == 13 && i + 2 < d.Length && d[i + 2] == 10) { i += 2; continue; }
                    if (d[i + 1] == 10) { i += 1; continue; }
                    int v;
                    if (i + 2 < d.Length && int.TryParse(Latin1.GetString(d, i + 1, 2),
                        System.Globalization.NumberStyles.HexNumber, null, out v)) {
                        o.WriteByte((byte)v);
                        i += 2;
                        continue;
                    }
                }
                o.WriteByte(b);
            }
            return o.ToArray();
        }

        /// <summary>
        /// Z MIME stromu vybalí tělo (text a HTML) a přílohy. Přeskočí elektronický podpis
        /// (multipart/signed, application/pkcs7-signature), zašifrovaný obsah jen označí.
        /// </summary>
        public static void Vybal(MimeCast koren, List<MimeCast> prilohy, ref string text, ref string html,
                                 ref bool zasifrovano, int hloubka) {
            // Recursion stops past depth 10, so deeper parts contribute nothing.
            if (hloubka > 10) return;
            // Containers only forward to their children in order, so the first text leaves in
            // document order become the body.
            if (koren.Casti.Count > 0) {
                foreach (var c in koren.Casti)
                    Vybal(c, prilohy, ref text, ref html, ref zasifrovano, hloubka + 1);
                return;
            }
            string typ = koren.Typ;
            if (typ == "application/pkcs7-signature" || typ == "application/x-pkcs7-signature")
                return; // odpojený podpis

            // S/MIME podepsaná zpráva je uložená jako application/pkcs7-mime – obsah
            // MIME je v CMS obálce (SignedData), kterou by jinak čtenář bral jako přílohu.
            if (typ == "application/pkcs7-mime" || typ == "application/x-pkcs7-mime") {
                string smime;
                koren.TypParametry.TryGetValue("smime-type", out smime);
                // Enveloped content cannot be read here, so it only sets the flag and adds no
                // attachment.
                if (smime != null && smime.ToLowerInvariant().Contains("enveloped")) {
                    zasifrovano = true; return;
                }
                // Decoding fails for anything that is not SignedData. A part declared as signed is
                // then dropped, and any other undecodable part is marked as encrypted.
                byte[] obsah = Pkcs7Obsah(koren.Telo);
                if (obsah == null) {
                    if (smime != null && smime.ToLowerInvariant().Contains("signed")) return;
                    zasifrovano = true; return;
                }
                // The unwrapped bytes are parsed as a new MIME tree one level deeper, so their
                // text and attachments go into the same outputs.
                var vnitrni = Parsuj(obsah);
                Vybal(vnitrni, prilohy, ref text, ref html, ref zasifrovano, hloubka + 1);
                return;
            }

            // A part with a file name counts as an attachment even when its disposition is inline.
            bool jePrilohaDispozice = koren.Dispozice == "attachment" || koren.NazevSouboru != null;
            // Only the first HTML leaf and the first plain-text leaf are taken. Later ones, such
            // as copies in nested alternatives, fall through and become attachments.
            if (!jePrilohaDispozice && typ == "text/html" && html == null) {
                html = koren.Text();
                return;
            }
            if (!jePrilohaDispozice && typ == "text/plain" && text == null) {
                text = koren.Text();
                return;
            }
            // Every other leaf, including non-text types, becomes an attachment.
            prilohy.Add(koren);
        }

        // SignedCms jen odděluje obsah od podpisu – nic neověřuje.
        static byte[] Pkcs7Obsah(byte[] der) {
            try {
                var cms = new SignedCms();
                cms.Decode(der);
                return cms.ContentInfo.Content;
            } catch {
                return null;
            }
        }
    }
}
