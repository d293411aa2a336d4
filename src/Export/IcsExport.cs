/*
 * Turns the appointments of a mail folder into an iCalendar (.ics) file. Nacti walks the folder's
 * messages and keeps every readable appointment that has a start, and Uloz writes them with one
 * VTIMEZONE built from the machine's local zone. Pravidlo maps each recurrence pattern to an
 * RRULE, and a pattern it cannot map makes the event a single occurrence. Deleted dates become
 * EXDATE, and moved dates become extra VEVENTs that share the master's UID. Lines go through
 * KontaktyExport.Radek and Esc for escaping and for the 75-octet line folding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using PstProhlizec.Pst;

namespace PstProhlizec.Export
{
    /// <summary>Uloží schůzky jako RFC 5545 .ics. Opakování převede do RRULE, výjimky
    /// do EXDATE, přesunuté výskyty do samostatných událostí s RECURRENCE-ID.
    /// VTIMEZONE se spočítá z místního časového pásma.</summary>
    public static class IcsExport
    {
        /// <summary>Schůzka s předmětem, popisem a id uzlu zprávy.</summary>
        public class Polozka
        {
            public Schuzka S;
            public string Predmet;
            public string Popis;
            /// <summary>
            /// Node id of the message; Uloz writes it in hex into the UID, so the same message in
            /// the same archive gives the same UID on every export.
            /// </summary>
            public uint Nid;
        }

        public static List<Polozka> Nacti(Slozka s, CancellationToken stop, System.IProgress<string> prubeh)
        {
            var vys = new List<Polozka>();
            if (s.JeAntivirova) return vys;
            var seznam = s.NactiZpravy(null, false);
            int poc = 0;
            foreach (var r in seznam)
            {
                // Cancellation is checked before each message, so a cancelled load throws
                // OperationCanceledException and returns no partial list.
                stop.ThrowIfCancellationRequested();
                poc++;
                if (prubeh != null && poc % 50 == 0) prubeh.Report("Načítám kalendář… " + poc + " / " + seznam.Count);
                // The message class is matched case-insensitively by prefix, so subclasses that
                // extend it with a suffix are taken too; a null class counts as empty and is
                // skipped.
                if (!(r.Trida ?? "").ToLowerInvariant().StartsWith("ipm.appointment")) continue;
                try
                {
                    var z = r.Nacti();
                    var p = new Polozka { S = z.NactiSchuzku() };
                    // An appointment without a start has nothing to put in DTSTART, so it is
                    // dropped.
                    if (p.S.Zacatek == null) continue;
                    p.Predmet = z.Predmet; p.Popis = z.Text; p.Nid = r.Nid;
                    vys.Add(p);
                }
                catch
                {
                    // jedna nečitelná schůzka nestojí celý kalendář
                }
            }
            return vys;
        }

        /// <summary>
        /// The index follows DayOfWeek (Sunday = 0), and it matches the bit positions that
        /// SeznamDnu reads from a day mask.
        /// </summary>
        private static readonly string[] Dny = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        public static void Uloz(List<Polozka> l, string cesta, string archiv)
        {
            TimeZoneInfo mist = TimeZoneInfo.Local;
            string tzid = mist.Id;
            // A null archive name is hashed as an empty string, so the UIDs of such an export
            // share one fixed prefix.
            string otisk = Otisk(archiv ?? "");
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
            var sb = new StringBuilder();
            sb.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n");
            sb.Append("PRODID:-//PRIROTO s.r.o.//PST Prohlizec ").Append(Program.Verze).Append("//CS\r\n");
            sb.Append("CALSCALE:GREGORIAN\r\n");
            CasovePasmo(sb, mist);
            foreach (var pol in l)
            {
                Schuzka z = pol.S;
                // The master event and all its moved occurrences get the same UID; RECURRENCE-ID
                // then tells a client which occurrence each override replaces.
                string uid = "pst-" + otisk + "-" + pol.Nid.ToString("x") + "@pstprohlizec.priroto.cz";
                bool den = z.CelyDen;
                DateTime zac = z.Zacatek.Value;
                DateTime kon = z.Konec ?? zac;
                Opakovani v = z.Opakuje ? z.Vzor : null;
                string pravidlo = v == null ? null : Pravidlo(v, den, mist);
                // A pattern without an RRULE is written as a plain event, and its exceptions are
                // dropped with it.
                if (pravidlo == null) v = null;
                if (v != null)
                {
                    TimeSpan trv = kon - zac;
                    // The master start moves to the first day of the pattern plus its start
                    // minute, and the original duration is kept; for example a 90-minute meeting
                    // at 09:00 gives DTSTART 09:00 and DTEND 10:30 on the pattern's first day.
                    zac = v.PrvniDen.AddMinutes(den ? 0 : v.ZacatekMinut);
                    kon = zac + trv;
                }
                // A DATE end is exclusive, so an all-day event that ends on or before its start
                // day is stretched to the next midnight; start and end on 5 May give DTEND 6 May.
                if (den && kon.Date <= zac.Date) { kon = zac.Date.AddDays(1); }
                sb.Append("BEGIN:VEVENT\r\n");
                KontaktyExport.Radek(sb, "UID", uid);
                sb.Append("DTSTAMP:").Append(stamp).Append("\r\n");
                Cas(sb, "DTSTART", zac, den, tzid);
                Cas(sb, "DTEND", den ? kon.Date : kon, den, tzid);
                if (pravidlo != null) sb.Append("RRULE:").Append(pravidlo).Append("\r\n");
                if (v != null)
                {
                    var smazane = new List<DateTime>(v.Smazane); smazane.Sort();
                    foreach (DateTime u in smazane)
                    {
                        // Moved occurrences appear among the deleted dates too; they get their own
                        // VEVENT below, so excluding them here would hide them.
                        if (v.ZmenenePodleDne.ContainsKey(u)) continue;    // přesun, ne zrušení
                        Cas(sb, "EXDATE", u.AddMinutes(den ? 0 : v.ZacatekMinut), den, tzid);
                    }
                }
                Spolecne(sb, pol.Predmet, z.Misto, pol.Popis, z.Stav);
                sb.Append("END:VEVENT\r\n");
                if (v != null)
                    foreach (var kv in v.ZmenenePodleDne)
                    {
                        sb.Append("BEGIN:VEVENT\r\n");
                        KontaktyExport.Radek(sb, "UID", uid);
                        sb.Append("DTSTAMP:").Append(stamp).Append("\r\n");
                        // The original date of the occurrence plus the pattern's start minute
                        // identifies it, the same way EXDATE values are built.
                        Cas(sb, "RECURRENCE-ID", kv.Key.AddMinutes(den ? 0 : v.ZacatekMinut), den, tzid);
                        DateTime rz = kv.Value.Zacatek, rk = kv.Value.Konec;
                        if (den && rk.Date <= rz.Date) { rk = rz.Date.AddDays(1); }
                        Cas(sb, "DTSTART", rz, den, tzid);
                        Cas(sb, "DTEND", den ? rk.Date : rk, den, tzid);
                        // An override without its own subject or location takes the master's.
                        Spolecne(sb, kv.Value.Predmet ?? pol.Predmet, kv.Value.Misto ?? z.Misto, pol.Popis, z.Stav);
                        sb.Append("END:VEVENT\r\n");
                    }
            }
            sb.Append("END:VCALENDAR\r\n");
            File.WriteAllText(cesta, sb.ToString(), new UTF8Encoding(false));
        }

        private static void Spolecne(StringBuilder sb, string predmet, string misto, string popis, int stav)
        {
            KontaktyExport.Radek(sb, "SUMMARY", KontaktyExport.Esc(string.IsNullOrEmpty(predmet) ? "(bez předmětu)" : predmet));
            if (!string.IsNullOrEmpty(misto)) KontaktyExport.Radek(sb, "LOCATION", KontaktyExport.Esc(misto));
            string p = (popis ?? "").Trim();
            if (p.Length > 0) KontaktyExport.Radek(sb, "DESCRIPTION", KontaktyExport.Esc(p));
            // A status of 0 marks the time as free (TRANSPARENT), and any other value marks it as
            // busy.
            sb.Append("TRANSP:").Append(stav == 0 ? "TRANSPARENT" : "OPAQUE").Append("\r\n");
        }

        /// <summary>Čas v místním pásmu.</summary>
        private static void Cas(StringBuilder sb, string jmeno, DateTime d, bool celyDen, string tzid)
        {
            // All-day values are written as bare dates; the line is short enough that it is
            // appended without folding.
            if (celyDen) { sb.Append(jmeno).Append(";VALUE=DATE:").Append(d.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append("\r\n"); return; }
            // Timed values are local wall-clock times tied to the VTIMEZONE by its TZID.
            KontaktyExport.Radek(sb, jmeno + ";TZID=" + Param(tzid), d.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
        }

        private static string Param(string s)
        {
            // A TZID that contains ':', ';' or ',' must be quoted as a parameter value, and a
            // quoted value cannot hold a double quote, so those are removed.
            return s.IndexOfAny(new char[] { ':', ';', ',' }) >= 0 ? "\"" + s.Replace("\"", "") + "\"" : s;
        }

        private static string SeznamDnu(uint maska)
        {
            var l = new List<string>();
            // Bit n of the mask is day n from Sunday, so a mask of 0x22 (bits 1 and 5) gives
            // "MO,FR".
            for (int d0 = 0; d0 < 7; d0++) if ((maska & (1u << d0)) != 0) l.Add(Dny[d0]);
            return string.Join(",", l.ToArray());
        }

        /// <summary>Převede vzor opakování na RRULE; nejde-li to, vrací null.</summary>
        private static string Pravidlo(Opakovani v, bool celyDen, TimeZoneInfo tz)
        {
            var r = new StringBuilder();
            // A monthly-type pattern whose period is a whole number of years is written as yearly;
            // a period of 24 gives FREQ=YEARLY;INTERVAL=2 with BYMONTH taken from the first day's
            // month.
            bool rocne = (v.Frekvence == 0x200D || (v.TypVzoru >= 2 && v.TypVzoru <= 4 && v.Perioda >= 12 && v.Perioda % 12 == 0));
            switch (v.TypVzoru)
            {
                case 0:
                    // The daily period is divided by 1440 to give days, so 2880 gives INTERVAL=2,
                    // and anything under 1440 gives 1.
                    uint dny = Math.Max(1u, v.Perioda / 1440);
                    r.Append("FREQ=DAILY");
                    if (dny > 1) r.Append(";INTERVAL=").Append(dny);
                    break;
                case 1:
                    // A weekly rule with no days has nothing to repeat on, so the pattern is
                    // reported as unmappable.
                    if (v.DnyVTydnu == 0) return null;
                    r.Append("FREQ=WEEKLY");
                    if (v.Perioda > 1) r.Append(";INTERVAL=").Append(v.Perioda);
                    r.Append(";BYDAY=").Append(SeznamDnu(v.DnyVTydnu)).Append(";WKST=SU");
                    break;
                case 2: case 3: case 4:
                    uint per = Math.Max(1u, v.Perioda);
                    if (rocne) { r.Append("FREQ=YEARLY"); if (per / 12 > 1) r.Append(";INTERVAL=").Append(per / 12); r.Append(";BYMONTH=").Append(v.PrvniDen.Month); }
                    else { r.Append("FREQ=MONTHLY"); if (per > 1) r.Append(";INTERVAL=").Append(per); }
                    if (v.TypVzoru == 2)
                    {
                        if (v.DenVMesici < 1 || v.DenVMesici > 31) return null;
                        // Day 31 becomes -1, the last day of each month, so that shorter months
                        // still get an occurrence.
                        r.Append(";BYMONTHDAY=").Append(v.DenVMesici >= 31 ? "-1" : v.DenVMesici.ToString());
                    }
                    else if (v.TypVzoru == 4) r.Append(";BYMONTHDAY=-1");
                    else
                    {
                        if (v.DnyVTydnu == 0) return null;
                        // BYSETPOS chooses the nth matching weekday in the month, and 5 or more
                        // means the last one (-1).
                        r.Append(";BYDAY=").Append(SeznamDnu(v.DnyVTydnu)).Append(";BYSETPOS=").Append(v.NtyVyskyt >= 5 ? "-1" : v.NtyVyskyt.ToString());
                    }
                    break;
                default: return null;
            }
            // COUNT is written only for end type 0x2022 with a positive count, and UNTIL only for
            // end type 0x2021; any other end type leaves the rule unbounded.
            if (v.TypKonce == 0x2022 && v.PocetVyskytu > 0) r.Append(";COUNT=").Append(v.PocetVyskytu);
            else if (v.TypKonce == 0x2021)
            {
                if (celyDen) r.Append(";UNTIL=").Append(v.PosledniDen.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                else
                {
                    // UNTIL s časem musí být v UTC
                    DateTime m = DateTime.SpecifyKind(v.PosledniDen.AddMinutes(v.ZacatekMinut), DateTimeKind.Unspecified);
                    // The kind is set to Unspecified first because ConvertTimeToUtc rejects a
                    // Local-kind value whose source zone is not the local one; 09:00 on the last
                    // day in a zone at +01:00 gives UNTIL at 08:00Z.
                    DateTime u; try { u = TimeZoneInfo.ConvertTimeToUtc(m, tz); } catch { u = m.AddHours(-1); }
                    r.Append(";UNTIL=").Append(u.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
                }
            }
            return r.ToString();
        }

        // přechody se hledají v letošním roce
        private static void CasovePasmo(StringBuilder sb, TimeZoneInfo tz)
        {
            KontaktyExport.Radek(sb, "BEGIN", "VTIMEZONE");
            KontaktyExport.Radek(sb, "TZID", tz.Id);
            // The scan starts at 00:00 UTC on 1 January of the current year and steps 15 minutes
            // at a time; 366 × 96 covers every quarter-hour of a leap year, and the loop stops
            // when the year changes.
            int rok = DateTime.Today.Year;
            DateTime t0 = new DateTime(rok, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan prvni = tz.GetUtcOffset(t0), posun = prvni;
            var kdy = new List<DateTime>();
            var ktery = new List<TimeSpan[]>();
            for (int i = 1; i <= 366 * 96; i++)
            {
                DateTime u = t0.AddMinutes(15 * i); if (u.Year != rok) break;
                TimeSpan o = tz.GetUtcOffset(u);
                // The moment of each change is stored as wall-clock time under the old offset,
                // with the offsets before and after it.
                if (o != posun) { kdy.Add(u + posun); ktery.Add(new TimeSpan[] { posun, o }); posun = o; }
            }
            // Anything other than exactly two changes in the year (none, or an irregular pattern)
            // is written as one STANDARD block that keeps the 1 January offset.
            if (kdy.Count != 2)
            {
                sb.Append("BEGIN:STANDARD\r\nDTSTART:19700101T000000\r\n");
                sb.Append("TZOFFSETFROM:").Append(Posun(prvni)).Append("\r\nTZOFFSETTO:").Append(Posun(prvni)).Append("\r\n");
                sb.Append("END:STANDARD\r\n");
            }
            else for (int i = 0; i < 2; i++)
                Prechod(sb, ktery[i][1] > ktery[i][0] ? "DAYLIGHT" : "STANDARD", kdy[i], ktery[i][0], ktery[i][1]);
            sb.Append("END:VTIMEZONE\r\n");
        }

        private static void Prechod(StringBuilder sb, string druh, DateTime mistni, TimeSpan z, TimeSpan na)
        {
            sb.Append("BEGIN:").Append(druh).Append("\r\n");
            // A day in the last seven days of its month becomes "last" (-1), otherwise its week in
            // the month; for example 27 March (31 days) gives -1, and 10 March gives (10 - 1) / 7
            // + 1 = 2.
            int n = mistni.Day + 7 > DateTime.DaysInMonth(mistni.Year, mistni.Month) ? -1 : (mistni.Day - 1) / 7 + 1;
            // DTSTART repeats the same rule in 1970 so that it starts the yearly series; for a
            // negative n NtyDen searches back from the month's last day.
            DateTime dt = NtyDen(1970, mistni.Month, mistni.DayOfWeek, n);
            sb.Append("DTSTART:").Append(dt.Add(mistni.TimeOfDay).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("RRULE:FREQ=YEARLY;BYMONTH=").Append(mistni.Month).Append(";BYDAY=").Append(n).Append(Dny[(int)mistni.DayOfWeek]).Append("\r\n");
            sb.Append("TZOFFSETFROM:").Append(Posun(z)).Append("\r\nTZOFFSETTO:").Append(Posun(na)).Append("\r\n");
            sb.Append("END:").Append(druh).Append("\r\n");
        }

        private static DateTime NtyDen(int rok, int mesic, DayOfWeek den, int n)
        {
            if (n < 0)
            {
                DateTime k = new DateTime(rok, mesic, DateTime.DaysInMonth(rok, mesic));
                while (k.DayOfWeek != den) k = k.AddDays(-1);
                return k;
            }
            DateTime d = new DateTime(rok, mesic, 1);
            while (d.DayOfWeek != den) d = d.AddDays(1);
            return d.AddDays(7 * (n - 1));
        }

        private static string Posun(TimeSpan t)
        {
            // Hours and minutes of a negative span are both negative, so their absolute values are
            // taken; -5:30 gives "-0530".
            return (t < TimeSpan.Zero ? "-" : "+") + Math.Abs(t.Hours).ToString("00") + Math.Abs(t.Minutes).ToString("00");
        }

        // FNV-1a otisk názvu archivu pro UID
        private static string Otisk(string s)
        {
            // 32-bit FNV-1a offset basis and prime; the multiply wraps modulo 2^32, and the name
            // is lower-cased first so that differences in case give the same UIDs.
            uint h = 2166136261;
            string l = s.ToLowerInvariant();
            foreach (char c in l) { h ^= c; h *= 16777619; }
            return h.ToString("x8");
        }
    }
}
