/*
 * Exports the contacts of a mail folder as vCard 3.0 and as a semicolon-separated CSV, and also
 * provides the shared text helpers that IcsExport uses. Nacti reads each contact message into a
 * Kontakt, together with its body text as the note and its attached contact photo. UlozVcf writes
 * one card per contact and builds each line with Radek, which folds lines to 75 UTF-8 octets, and
 * with Esc for the escaping. UlozCsv flattens the same data into fixed columns, and Pole quotes
 * the cells and protects phone numbers from Excel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PstProhlizec.Pst;

namespace PstProhlizec.Export
{
    /// <summary>Uloží kontakty jako vCard 3.0 a jako CSV.
    ///
    /// vCard jde naimportovat do téměř čehokoliv. CSV je záložní tabulka — telefony,
    /// které nemají vlastní sloupec, se připíšou do sloupce „Další telefony".</summary>
    public static class KontaktyExport
    {
        /// <summary>Kontakt, jeho poznámka (tělo zprávy) a případná fotka.</summary>
        public class Polozka
        {
            public Kontakt K;
            public string Poznamka;
            /// <summary>
            /// Raw image bytes; when more than one attachment is marked as a contact photo, the
            /// last one that reads successfully wins.
            /// </summary>
            public byte[] Foto;
        }

        /// <summary>Načte kontakty ze složky; nečitelné kontakty přeskočí.</summary>
        public static List<Polozka> Nacti(Slozka s, CancellationToken stop, IProgress<string> prubeh)
        {
            var vys = new List<Polozka>();
            if (s.JeAntivirova) return vys;
            var seznam = s.NactiZpravy(null, false);
            int poc = 0;
            foreach (var r in seznam)
            {
                stop.ThrowIfCancellationRequested();
                poc++;
                if (prubeh != null && poc % 50 == 0) prubeh.Report("Načítám kontakty… " + poc + " / " + seznam.Count);
                string tr = r.Trida ?? "";
                // Only messages whose class starts with "ipm.contact", ignoring case, are read.
                if (!tr.ToLowerInvariant().StartsWith("ipm.contact")) continue;
                try
                {
                    var z = r.Nacti();
                    var p = new Polozka { K = z.NactiKontakt(), Poznamka = z.Text };
                    // nečitelná fotka nestojí celý kontakt
                    foreach (var a in z.Prilohy) if (a.JeFotoKontaktu && a.JeSoubor)
                        try { p.Foto = a.Data(); } catch { }
                    vys.Add(p);
                }
                catch            // jeden zkažený kontakt nezastaví celý export
                {
                }
            }
            return vys;
        }

        public static void UlozVcf(List<Polozka> l, string cesta)
        {
            var sb = new StringBuilder();
            foreach (var pol in l)
            {
                Kontakt k = pol.K;
                sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
                Radek(sb, "FN", Esc(k.Jmeno));
                // N is family;given;;; and a contact with neither given name nor family name uses
                // the display name as the family name, so N is never completely empty.
                Radek(sb, "N", Esc(k.Prijmeni ?? (k.Krestni == null ? k.Jmeno : "")) + ";" + Esc(k.Krestni ?? "") + ";;;");
                if (k.Prezdivka != null) Radek(sb, "NICKNAME", Esc(k.Prezdivka));
                if (k.Firma != null || k.Oddeleni != null) Radek(sb, "ORG", Esc(k.Firma ?? "") + (k.Oddeleni != null ? ";" + Esc(k.Oddeleni) : ""));
                if (k.Funkce != null) Radek(sb, "TITLE", Esc(k.Funkce));
                for (int i = 0; i < k.Emaily.Count; i++)
                    if (k.Emaily[i].Value.IndexOf('@') > 0)    // bez @ to není adresa
                        Radek(sb, "EMAIL;TYPE=INTERNET" + (i == 0 ? ",PREF" : ""), Esc(k.Emaily[i].Value));
                foreach (var t in k.Telefony)
                    Radek(sb, "TEL;TYPE=" + TypTelefonu(t.Key), Esc(t.Value));
                foreach (string[] a in k.AdresyCasti)
                {
                    // adresa po částech, jinak celá v ulici; popis jde v LABEL
                    string t = a[0] == "Práce" ? "WORK" : (a[0] == "Domů" ? "HOME" : "OTHER");
                    if (a[1] != null || a[2] != null || a[3] != null || a[4] != null)
                        Radek(sb, "ADR;TYPE=" + t, ";;" + Esc(a[1] ?? "") + ";" + Esc(a[3] ?? "") + ";;" + Esc(a[2] ?? "") + ";" + Esc(a[4] ?? ""));
                    else
                        Radek(sb, "ADR;TYPE=" + t, ";;" + Esc(a[5]) + ";;;;");
                    Radek(sb, "LABEL;TYPE=" + t, Esc(a[5]));
                }
                if (k.Narozeniny != null) Radek(sb, "BDAY", DenUlozeny(k.Narozeniny.Value).ToString("yyyy-MM-dd"));
                if (k.Web != null) Radek(sb, "URL", Esc(k.Web));
                if (!string.IsNullOrEmpty((pol.Poznamka ?? "").Trim())) Radek(sb, "NOTE", Esc(pol.Poznamka.Trim()));
                if (pol.Foto != null && pol.Foto.Length > 0)
                    Radek(sb, "PHOTO;ENCODING=b;TYPE=" + (pol.Foto.Length > 3 && pol.Foto[0] == 0x89 ? "PNG" : "JPEG"),
                        Convert.ToBase64String(pol.Foto));
                sb.Append("END:VCARD\r\n");
            }
            File.WriteAllText(cesta, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Datum narozenin: převede se do UTC a zaokrouhlí na nejbližší půlnoc.</summary>
        internal static DateTime DenUlozeny(DateTime d)
        {
            DateTime u = d.ToUniversalTime();
            // Rounds to the nearest UTC midnight, so a birthday stored at 22:00 UTC on the 14th is
            // written as the 15th, and one at 11:00 UTC stays on its own day.
            return u.Hour < 12 ? u.Date : u.Date.AddDays(1);
        }

        private static string TypTelefonu(string popis)
        {
            switch (popis)
            {
                case "Mobil": return "CELL,VOICE";
                case "Práce": case "Firma": case "Práce 2": return "WORK,VOICE";
                case "Domů": case "Domů 2": return "HOME,VOICE";
                case "Fax práce": return "WORK,FAX";
                case "Fax domů": return "HOME,FAX";
                case "Pager": return "PAGER";
                case "Auto": return "CAR";
                case "Hlavní": return "PREF,VOICE";
                // Labels not listed here, including an unknown one, become a plain VOICE number.
                default: return "VOICE";
            }
        }

        internal static string Esc(string s)
        {
            // Backslashes are doubled first, so the backslashes added for ';', ',' and newlines
            // are not doubled again; every line ending becomes the two characters \n.
            return (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
                .Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");
        }

        // nejvýš 75 oktetů na řádek, delší se zalomí
        internal static void Radek(StringBuilder sb, string jmeno, string hodnota)
        {
            string radek = jmeno + ":" + hodnota;
            // Lines of at most 75 UTF-8 bytes pass through whole; the length counts bytes, not
            // chars, so "č" counts 2.
            if (Encoding.UTF8.GetBytes(radek).Length <= 75) { sb.Append(radek).Append("\r\n"); return; }
            int maxBajtu = 75;
            var usek = new StringBuilder();     // délka se počítá v oktetech UTF-8
            int usekB = 0;
            foreach (char c in radek)
            {
                int b = char.IsHighSurrogate(c) ? 4 : Encoding.UTF8.GetByteCount(c.ToString());
                // A low surrogate adds no bytes and never breaks the line, so a surrogate pair is
                // never split; the high surrogate counts the four bytes of the whole pair.
                if (char.IsLowSurrogate(c)) b = 0;
                // A continuation line starts with one space, so from the second piece on only 74
                // bytes of content fit.
                if (usekB + b > maxBajtu && !char.IsLowSurrogate(c)) { sb.Append(usek).Append("\r\n "); usek.Length = 0; usekB = 0; maxBajtu = 74; }
                usek.Append(c); usekB += b;
            }
            sb.Append(usek).Append("\r\n");
        }

        public static void UlozCsv(List<Polozka> l, string cesta)
        {
            string[] prvni = { "Jméno", "Křestní", "Příjmení", "Firma", "Funkce", "Oddělení",
                "E-mail", "E-mail 2", "E-mail 3", "Mobil", "Telefon práce", "Telefon domů",
                "Další telefony", "Adresa práce", "Adresa domů", "Jiná adresa", "Narozeniny",
                "Web", "Poznámka" };
            var sb = new StringBuilder();
            // The header goes through Pole as well, so it is quoted by the same rules as the data.
            sb.Append(string.Join(";", Array.ConvertAll(prvni, Pole))).Append("\r\n");
            foreach (var pol in l)
            {
                Kontakt k = pol.K;
                var jine = new List<string>();
                string mobil = null, praceTel = null, domTel = null;
                foreach (var t in k.Telefony)
                {
                    // Only the first mobile, work and home numbers get their own columns; every
                    // other number, repeats included, goes into the extra-phones cell as "label:
                    // number".
                    if (t.Key == "Mobil" && mobil == null) mobil = t.Value;
                    else if (t.Key == "Práce" && praceTel == null) praceTel = t.Value;
                    else if (t.Key == "Domů" && domTel == null) domTel = t.Value;
                    else jine.Add(t.Key + ": " + t.Value);
                }
                string praceAdr = null, domAdr = null, jineAdr = null;
                foreach (var a in k.AdresyCasti)
                {
                    // Line breaks in the formatted address become ", " so that the address fits
                    // one cell; when a contact has several addresses of one kind, the last one
                    // wins.
                    string s = a[5].Replace("\n", ", ");
                    if (a[0] == "Práce") praceAdr = s; else if (a[0] == "Domů") domAdr = s; else jineAdr = s;
                }
                string[] bunky = {
                    k.Jmeno, k.Krestni, k.Prijmeni, k.Firma, k.Funkce, k.Oddeleni,
                    k.Emaily.Count > 0 ? k.Emaily[0].Value : null,
                    k.Emaily.Count > 1 ? k.Emaily[1].Value : null,
                    k.Emaily.Count > 2 ? k.Emaily[2].Value : null,
                    mobil, praceTel, domTel, string.Join(", ", jine.ToArray()),
                    praceAdr, domAdr, jineAdr,
                    k.Narozeniny != null ? DenUlozeny(k.Narozeniny.Value).ToString("d. M. yyyy") : null,
                    k.Web, (pol.Poznamka ?? "").Trim() };
                sb.Append(string.Join(";", Array.ConvertAll(bunky, Pole))).Append("\r\n");
            }
            // BOM — Excel bez něj čte UTF-8 jako Windows-1250 a rozbije každou češtinu
            File.WriteAllText(cesta, sb.ToString(), new UTF8Encoding(true));
        }
        internal static string Pole(string s)
        {
            // A null cell becomes empty, and an empty string stays empty and unquoted.
            if (s == null) return "";
            s = s.Replace("\r\n", "\n");
            // apostrof před telefonním číslem zabrání Excelu převést ho na číslo
            if (s.Length > 0 && (s[0] == '+' || s.StartsWith("00")) && s.Replace(" ", "").TrimStart('+').Length > 0 && JeTelefon(s)) s = "'" + s;
            // A cell is quoted when it contains the separator, a quote or a line break, or starts
            // with a space; quotes inside it are doubled.
            if (s.IndexOfAny(new char[] { ';', '"', '\n' }) >= 0 || s.StartsWith(" "))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private static bool JeTelefon(string s)
        {
            foreach (char c in s)
                if (!(char.IsDigit(c) || c == '+' || c == ' ' || c == '-' || c == '/' || c == '(' || c == ')')) return false;
            return true;
        }
    }
}
