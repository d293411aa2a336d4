/*
 * Provides two independent conversions. Rozbal(byte[]) turns a stored compressed-RTF payload into
 * raw RTF bytes by reading a 16-byte header, then either copying the payload or running the LZ
 * decoder over a 4096-byte ring buffer preloaded with a fixed dictionary. Rozbal(string) strips
 * RTF markup to plain text in a single pass, keeping a stack of per-group states. It collects
 * literal and hex-escaped bytes and decodes them with the current code page only when something
 * else must be appended. JeZabaleneHtml decides whether the final text is trimmed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PstProhlizec.Pst
{
    /// <summary>
    /// Rozbalení RTF komprimace (LZFu) z property 0x1009 a převod „RTF ve tvaru HTML"
    /// (fromhtml) na obyčejný text.
    /// </summary>
    public static class Rtf
    {
        // ------------------------------------------------------------------
        // LZFu

        private const string Slovnik =
            "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}" +
            "{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New Roman" +
            "Courier{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx";

        /// <summary>
        /// Returns null for input shorter than the 16-byte header, for a declared output size
        /// outside 0..512 MiB, or for an unrecognised magic value.
        /// </summary>
        public static byte[] Rozbal(byte[] d)
        {
            if (d == null || d.Length < 16)
                return null;
            int cbIn = BitConverter.ToInt32(d, 0);      // velikost bez prvních 4 bajtů
            int cbOut = BitConverter.ToInt32(d, 4);     // velikost rozbaleného RTF
            uint magic = BitConverter.ToUInt32(d, 8);
            if (cbOut < 0 || cbOut > 512 * 1024 * 1024)
                return null;

            if (magic == 0x414C454D)    // nekomprimováno
            {
                // The uncompressed payload is copied up to the declared size, limited by what
                // actually follows the header.
                int n = Math.Min(cbOut, d.Length - 16);
                byte[] p = new byte[n];
                Buffer.BlockCopy(d, 16, p, 0, n);
                return p;
            }
            if (magic != 0x75465A4C)    // LZFu
                return null;

            byte[] buf = new byte[4096];
            // The ring buffer starts with the dictionary text, and writing resumes right after it.
            // The dictionary is all ASCII, so the char-to-byte cast keeps every character.
            for (int i = 0; i < Slovnik.Length; i++)
                buf[i] = (byte)Slovnik[i];
            int bufpos = Slovnik.Length;

            // cbOut only sets the initial capacity here; 0 falls back to 1024.
            List<byte> vystup = new List<byte>(cbOut > 0 ? cbOut : 1024);
            // cbIn counts the bytes after its own 4-byte field, so input ends at 4 + cbIn, clamped
            // to the array length. cbIn 100 gives cEnd 104, and Math.Max keeps at least the
            // 16-byte header.
            int cEnd = Math.Min(d.Length, 4 + Math.Max(cbIn, 12));
            int c = 16;
            while (c < cEnd && vystup.Count < cbOut)
            {
                // Each control byte flags the next eight items, least significant bit first: a 0
                // bit is a literal byte, a 1 bit is a two-byte back-reference.
                int m = d[c++];
                for (int n = 0; n < 8 && c < cEnd; n++)
                {
                    if ((m & (1 << n)) == 0)
                    {
                        byte by = d[c++];
                        vystup.Add(by);
                        buf[bufpos] = by;
                        bufpos = (bufpos + 1) & 0xFFF;
                    }
                    else
                    {
                        // A reference needs two bytes, so if only one is left, decoding ends.
                        if (c + 1 >= cEnd)
                        {
                            c = cEnd;
                            break;
                        }
                        // The reference is big-endian: a 12-bit buffer offset and a 4-bit length
                        // minus 2. Bytes 0x12 0x34 give w = 0x1234, offset 0x123, and length 4 + 2
                        // = 6.
                        int w = (d[c] << 8) | d[c + 1];
                        c += 2;
                        int off = w >> 4;
                        int len = (w & 0xF) + 2;
                        if (off == bufpos)      // konec datového proudu
                            return vystup.ToArray();
                        // Bytes are copied one at a time and written back to the buffer as they
                        // go, so a reference may overlap the bytes it is producing and repeat a
                        // short pattern.
                        for (int j = 0; j < len; j++)
                        {
                            byte by = buf[(off + j) & 0xFFF];
                            vystup.Add(by);
                            buf[bufpos] = by;
                            bufpos = (bufpos + 1) & 0xFFF;
                        }
                    }
                    // Checked after each literal or whole reference.
                    if (vystup.Count >= cbOut)
                        break;
                }
            }
            return vystup.ToArray();
        }

        /// <summary>Text v „RTF ve tvaru HTML" si poznáme podle \fromhtml.</summary>
        public static bool JeZabaleneHtml(string rtf)
        {
            // An ordinal substring test: any occurrence of the control word counts, wherever it
            // appears.
            return rtf != null && rtf.IndexOf("\\fromhtml", StringComparison.Ordinal) >= 0;
        }

        public static bool JeZabalenyText(string rtf)
        {
            return rtf != null && rtf.IndexOf("\\fromtext", StringComparison.Ordinal) >= 0;
        }

        // ------------------------------------------------------------------
        // převod na text

        // Skupiny, které začínají některým z těchto příkazů, se do textu nepřevádějí vůbec.
        private static readonly HashSet<string> PreskakovaneSkupiny = new HashSet<string>(new string[] {
            "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "listtable", "listoverridetable",
            "rsidtbl", "generator", "xmlnstbl", "themedata", "colorschememapping", "latentstyles",
            "datastore", "header", "footer", "headerl", "headerr", "headerf", "footerl", "footerr", "footerf",
            "fldinst", "filetbl", "revtbl"
        });

        /// <summary>
        /// Per-group parser state. A copy is pushed on every '{' and restored on '}', so any
        /// setting made inside a group ends with that group.
        /// </summary>
        private class Stav
        {
            public bool Preskoc;            // nevypisovat
            public bool HtmlRtf;            // aktuální skupina je HTML ve tvaru RTF (\htmlrtf ... \htmlrtf0)
            public bool HtmlTag;            // uvnitř {\*\htmltag ...} – obsah se vypisuje jako HTML
            public bool HvezdickaCeka;      // prvnímu příkazovému slovu v této skupině předchází hvězdička
            public int Uc = 1;              // počet náhradních bajtů za \u
            public bool PrvniVeSkupine = true;

            public Stav Kopie()
            {
                return new Stav { Preskoc = Preskoc, HtmlRtf = HtmlRtf, HtmlTag = HtmlTag, Uc = Uc };
            }
        }

        /// <summary>
        /// Rozbalí RTF do čistého textu. U „RTF ve tvaru HTML" vybere jen obsah
        /// {\*\htmltag} / viditelný text, hlavičku, fonty, barvy atd. vynechá.
        /// </summary>
        public static string Rozbal(string rtf)
        {
            // Null input gives null output.
            if (rtf == null)
                return null;
            bool html = JeZabaleneHtml(rtf);

            StringBuilder vystup = new StringBuilder(rtf.Length);
            List<byte> bajty = new List<byte>();        // posloupnost \' za sebou – kódování řeší až dekodér podle \ansicpg
            // Windows-1252 is used until an \ansicpg word selects another code page.
            Encoding kod = Encoding.GetEncoding(1252);
            // Pending bytes are decoded in one batch so that multibyte sequences split across \'
            // escapes decode together. The batch must be flushed before anything is appended
            // directly to vystup, or the order would break.
            Action vyprazdniBajty = delegate
            {
                if (bajty.Count > 0)
                {
                    vystup.Append(kod.GetString(bajty.ToArray()));
                    bajty.Clear();
                }
            };

            Stack<Stav> zasobnik = new Stack<Stav>();
            Stav stav = new Stav();

            int preskakovatBajtu = 0;       // náhradní bajty za \u, které je třeba přeskočit
            int p = 0;
            int n = rtf.Length;
            while (p < n)
            {
                char c = rtf[p];
                // Text is emitted unless the group is skipped, or it lies inside \htmlrtf without
                // an enclosing htmltag.
                bool tisknout = !stav.Preskoc && (stav.HtmlTag || !stav.HtmlRtf);

                if (c == '{')
                {
                    // The current state is saved and the child starts from a copy marked as
                    // freshly opened, so its first control word can be tested against
                    // PreskakovaneSkupiny.
                    zasobnik.Push(stav);
                    stav = stav.Kopie();
                    stav.PrvniVeSkupine = true;
                    p++;
                    continue;
                }
                if (c == '}')
                {
                    // An unmatched '}' is ignored rather than emptying the stack.
                    if (zasobnik.Count > 0)
                        stav = zasobnik.Pop();
                    p++;
                    continue;
                }
                if (c == '\r' || c == '\n')
                {
                    p++;                                    // jen bílé znaky v RTF
                    continue;
                }
                if (c != '\\')
                {
                    p++;
                    stav.PrvniVeSkupine = false;
                    if (preskakovatBajtu > 0)
                        preskakovatBajtu--;
                    else if (tisknout)
                        bajty.Add((byte)c);
                    continue;
                }

                // '\' + …
                if (p + 1 >= n)
                    break;
                char d = rtf[p + 1];
                // A control word is letters, then an optional signed number, then one optional
                // space delimiter.
                if (char.IsLetter(d))
                {
                    int i = p + 1;
                    while (i < n && char.IsLetter(rtf[i]))
                        i++;
                    string slovo = rtf.Substring(p + 1, i - p - 1);
                    // číselný parametr
                    int q = i;
                    if (q < n && (rtf[q] == '-' || char.IsDigit(rtf[q])))
                    {
                        q++;
                        while (q < n && char.IsDigit(rtf[q]))
                            q++;
                    }
                    string param = rtf.Substring(i, q - i);
                    // A lone '-' is consumed but counts as no parameter.
                    bool maParam = param.Length > 0 && param != "-";
                    int hodnota = 0;
                    long t;
                    if (maParam && long.TryParse(param, out t))
                        hodnota = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, t));

                    // jedna mezera za příkazem se spotřebuje
                    if (q < n && rtf[q] == ' ')
                        q++;
                    p = q;

                    // zda jde o první příkaz ve skupině a zda mu předcházela hvězdička
                    bool hrana = stav.PrvniVeSkupine;
                    bool hvezdicka = stav.HvezdickaCeka;
                    // Any control word clears both flags, so only the first word of a group can
                    // make it a destination.
                    stav.PrvniVeSkupine = false;
                    stav.HvezdickaCeka = false;

                    // {\*\htmltag …} otevře HTML úsek; z něj se tiskne celý obsah
                    if (hvezdicka)
                    {
                        // After \*, htmltag turns output back on for this group, while every other
                        // starred destination is skipped entirely.
                        if (slovo == "htmltag")
                        {
                            stav.HtmlTag = true;
                            stav.HtmlRtf = false;
                            stav.Preskoc = false;   // i když skupina byla kvůli hvězdičce uzavřena pro ostatní čtečky
                        }
                        else
                        {
                            stav.Preskoc = true;
                        }
                        continue;
                    }

                    // složky bez textu: fonttbl, colortbl, info, pict, stylesheet, ... –
                    // obsah skupiny se vyřadí celý
                    if (hrana && PreskakovaneSkupiny.Contains(slovo))
                    {
                        // This applies only to the first word of a group: {\fonttbl ...} is
                        // skipped, while \info later inside a group has no effect.
                        stav.Preskoc = true;
                        continue;
                    }

                    switch (slovo)
                    {
                        case "ansicpg":
                            if (maParam)
                                try { kod = Encoding.GetEncoding(hodnota); } catch { }
                            break;
                        case "htmlrtf":
                            // \htmlrtf or \htmlrtf1 turns suppression on and \htmlrtf0 turns it
                            // off, within the current group.
                            stav.HtmlRtf = !maParam || hodnota != 0;
                            break;
                        case "uc":
                            stav.Uc = maParam ? hodnota : 1;
                            break;
                        case "u":
                            if (tisknout)
                            {
                                vyprazdniBajty();
                                int znak = hodnota < 0 ? hodnota + 65536 : hodnota;
                                vystup.Append((char)znak);
                            }
                            preskakovatBajtu = stav.Uc;
                            break;
                        case "par":
                        case "line":
                            if (tisknout)
                            {
                                vyprazdniBajty();
                                vystup.Append("\r\n");
                            }
                            break;
                        case "tab":
                            if (tisknout)
                            {
                                vyprazdniBajty();
                                vystup.Append('\t');
                            }
                            break;
                        // Typographic words become their Unicode characters, with pending bytes
                        // flushed first to keep the order.
                        case "emdash":
                            if (tisknout) { vyprazdniBajty(); vystup.Append('—'); }
                            break;
                        case "endash":
                            if (tisknout) { vyprazdniBajty(); vystup.Append('–'); }
                            break;
                        case "lquote":
                            if (tisknout) { vyprazdniBajty(); vystup.Append('‘'); }
                            break;
                        case "rquote":
                            if (tisknout) { vyprazdniBajty(); vystup.Append('’'); }
                            break;
                        case "ldblquote":
                            if (tisknout) { vyprazdniBajty(); vystup.Append('“'); }
                            break;
                        case "rdblquote":
                            if (tisknout) { vyprazdniBajty(); vystup.Append('”'); }
                            break;
                        case "bullet":
                            if (tisknout) { vyprazdniBajty(); vystup.Append('•'); }
                            break;
                    }
                    continue;
                }

                // symbol: \\ \{ \} \~ \_ \- \' \* \<CR>
                p += 2;
                stav.PrvniVeSkupine = false;
                switch (d)
                {
                    // \* only flags the next control word, which the htmltag handling above
                    // consumes.
                    case '*':
                        stav.HvezdickaCeka = true;
                        break;
                    case '\'':
                        if (p + 1 < n)
                        {
                            int bajt;
                            // \'hh yields one raw byte. Invalid hex is dropped, but its two
                            // characters are still skipped.
                            if (int.TryParse(rtf.Substring(p, 2), System.Globalization.NumberStyles.HexNumber, null, out bajt))
                            {
                                if (preskakovatBajtu > 0)
                                    preskakovatBajtu--;
                                else if (tisknout)
                                    bajty.Add((byte)bajt);
                            }
                            p += 2;
                        }
                        break;
                    default:
                        if (preskakovatBajtu > 0)
                            preskakovatBajtu--;
                        else if (tisknout)
                        {
                            // \- and any symbol not listed here produce no output.
                            switch (d)
                            {
                                case '\\':
                                case '{':
                                case '}':
                                    // Escaped \\, \{ and \} become the literal characters.
                                    bajty.Add((byte)d);
                                    break;
                                case '~':
                                    vyprazdniBajty();
                                    vystup.Append('\u00A0');
                                    break;
                                case '_':
                                    // \_ (non-breaking hyphen) is written as an ordinary hyphen.
                                    bajty.Add((byte)'-');
                                    break;
                                // A backslash directly before a line break acts like \par.
                                case '\r':
                                case '\n':
                                    vyprazdniBajty();
                                    vystup.Append("\r\n");
                                    break;
                            }
                        }
                        break;
                }
            }
            // Bytes still pending at the end of the input are flushed.
            vyprazdniBajty();

            string vysledek = vystup.ToString();
            // Text from HTML-derived RTF keeps its leading and trailing whitespace; other text has
            // surrounding CR, LF and spaces trimmed.
            return html ? vysledek : vysledek.Trim(new char[] { '\r', '\n', ' ' });
        }
    }
}
