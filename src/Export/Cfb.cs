/*
 * Writes a tree of CfbUzel nodes to a stream as an MS-CFB compound file with 512-byte sectors.
 * Projdi first flattens the tree into directory entries whose list index is the directory ID,
 * linking each storage's children as a sorted binary tree. Zapis then puts every stream under 4096
 * bytes into the packed mini stream and plans contiguous sector chains for large streams, the mini
 * stream, the mini FAT, the directory, the FAT and the DIFAT, in that order. The header and
 * sectors are written in the same order, so each chain's start index matches its position in the
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PstProhlizec.Export
{
    /// <summary>
    /// Složený soubor CFB (MSG) podle spisu MS-CFB.
    /// </summary>
    public static class Cfb
    {
        /// <summary>
        /// FAT entries are four bytes, so one sector holds 128 of them. The header holds the first
        /// 109 FAT sector numbers, and each DIFAT sector holds 127 more plus a link to the next
        /// DIFAT sector.
        /// </summary>
        private const uint ENDOFCHAIN = 0xFFFFFFFE, FREESECT = 0xFFFFFFFF, FATSECT = 0xFFFFFFFD, DIFSECT = 0xFFFFFFFC, NOSTREAM = 0xFFFFFFFF;
        /// <summary>
        /// A stream shorter than MiniHranice goes into 64-byte mini sectors. The same limit is
        /// written into the header at 0x38.
        /// </summary>
        private const int Sektor = 512, MiniSektor = 64, MiniHranice = 4096;

        /// <summary>
        /// One directory entry in memory. Levy, Pravy and Dite hold directory IDs, which are
        /// indexes into the polozky list.
        /// </summary>
        private class Polozka
        {
            public CfbUzel Uzel;
            /// <summary>
            /// The value is written as the entry's object type byte.
            /// </summary>
            public int Typ;       // 1 storage, 2 stream, 5 kořen
            public bool Cerveny;
            public uint Levy = NOSTREAM, Pravy = NOSTREAM, Dite = NOSTREAM;
            public uint Start = ENDOFCHAIN;
            public long Velikost;
        }

        /// <summary>
        /// Projdi must run first, because the number of directory entries sets the directory's
        /// sector count.
        /// </summary>
        public static void Zapis(CfbUzel koren, Stream vystup)
        {
            var polozky = new List<Polozka>();
            var korenP = new Polozka { Uzel = koren, Typ = 5 };
            polozky.Add(korenP);
            Projdi(koren, korenP, polozky);

            // ----- miniStream a jeho tok řetězů -----
            var mini = new MemoryStream();
            var miniFat = new List<uint>();          // 0xFFFFFFFE = konec, jinak index dalšího miniblocku
            var vBeznychSektorech = new List<Polozka>();

            foreach (var p in polozky)
            {
                if (p.Typ != 2) continue;
                p.Velikost = p.Uzel.Data.Length;
                // An empty stream owns no sectors in either FAT.
                if (p.Velikost == 0) { p.Start = ENDOFCHAIN; continue; }
                if (p.Velikost < MiniHranice)
                {
                    // A 100-byte stream takes 2 mini sectors: its chain is Start to Start+1, then
                    // ENDOFCHAIN, and 28 zero bytes pad it to 128.
                    int minibloku = (int)((p.Velikost + MiniSektor - 1) / MiniSektor);
                    p.Start = (uint)miniFat.Count;
                    for (int i = 0; i < minibloku; i++)
                        miniFat.Add(i == minibloku - 1 ? ENDOFCHAIN : (uint)(miniFat.Count + 1));
                    mini.Write(p.Uzel.Data, 0, p.Uzel.Data.Length);
                    int dopln = minibloku * MiniSektor - p.Uzel.Data.Length;
                    if (dopln > 0) mini.Write(new byte[dopln], 0, dopln);
                }
                else
                    vBeznychSektorech.Add(p);
            }

            var miniData = mini.ToArray();

            // ----- kolik sektorů kdo potřebuje -----
            int sektoruProudu = 0;
            // Sektoru rounds up, so 513 bytes need 2 sectors and 0 bytes need none.
            foreach (var p in vBeznychSektorech) sektoruProudu += Sektoru(p.Velikost);
            int sektoruMini = Sektoru(miniData.Length);
            int sektoruMiniFat = Sektoru(miniFat.Count * 4L);
            int sektoruDir = Sektoru(polozky.Count * 128L);

            // ----- FAT a DIFAT sám sebe popisují, dokud se to nezkousne -----
            int sektoruFat = 0, sektoruDifat = 0;
            // The FAT must also map its own sectors and the DIFAT sectors. Example with 100 other
            // sectors: the first pass gives 1 FAT sector, and the second gives ceil(101/128) = 1
            // again, so the loop stops.
            while (true)
            {
                int vsechnyFat = (sektoruProudu + sektoruMini + sektoruMiniFat + sektoruDir + sektoruFat + sektoruDifat + 127) / 128;
                int vsechnyDifat = vsechnyFat <= 109 ? 0 : (vsechnyFat - 109 + 126) / 127;
                if (vsechnyFat == sektoruFat && vsechnyDifat == sektoruDifat) break;
                sektoruFat = vsechnyFat; sektoruDifat = vsechnyDifat;
            }
            int vsechnySektoru = sektoruProudu + sektoruMini + sektoruMiniFat + sektoruDir + sektoruFat + sektoruDifat;

            var fat = new uint[sektoruFat * 128];
            for (int i = 0; i < fat.Length; i++) fat[i] = FREESECT;
            uint dalsi = 0;
            // Allocates n consecutive sectors after those already taken and chains each to the
            // next. It returns the first sector, or ENDOFCHAIN when n is 0.
            Func<int, uint> rezervuj = n =>
            {
                if (n == 0) return ENDOFCHAIN;
                uint z = dalsi;
                for (int i = 0; i < n; i++) fat[dalsi + i] = (i == n - 1) ? ENDOFCHAIN : (uint)(dalsi + i + 1);
                dalsi += (uint)n;
                return z;
            };

            foreach (var p in vBeznychSektorech)
                p.Start = rezervuj(Sektoru(p.Velikost));

            // The root entry's start and size describe the mini stream itself.
            polozky[0].Start = rezervuj(sektoruMini);
            polozky[0].Velikost = miniData.Length;

            uint startMiniFat = rezervuj(sektoruMiniFat);
            uint startDir = rezervuj(sektoruDir);
            uint startFat = dalsi;
            // FAT and DIFAT sectors are marked with their special values instead of being chained.
            for (int i = 0; i < sektoruFat; i++) fat[dalsi++] = FATSECT;
            uint startDifat = sektoruDifat > 0 ? dalsi : ENDOFCHAIN;
            for (int i = 0; i < sektoruDifat; i++) fat[dalsi++] = DIFSECT;

            // ----- hlavička -----
            var h = new byte[Sektor];
            Buffer.BlockCopy(new byte[] { 0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1 }, 0, h, 0, 8);
            // Minor version 0x3E and major version 3, byte-order mark 0xFFFE, and sector shifts 9
            // and 6 for 2^9 = 512 and 2^6 = 64 bytes.
            Zapis16(h, 0x18, 0x3E); Zapis16(h, 0x1A, 3); Zapis16(h, 0x1C, 0xFFFE);
            Zapis16(h, 0x1E, 9); Zapis16(h, 0x20, 6);
            Zapis32(h, 0x2C, (uint)sektoruFat);
            Zapis32(h, 0x30, startDir);
            Zapis32(h, 0x38, MiniHranice);
            Zapis32(h, 0x3C, sektoruMiniFat > 0 ? startMiniFat : ENDOFCHAIN);
            Zapis32(h, 0x40, (uint)sektoruMiniFat);
            Zapis32(h, 0x44, startDifat);
            Zapis32(h, 0x48, (uint)sektoruDifat);
            // Unused header DIFAT slots are filled with FREESECT.
            for (int i = 0; i < 109; i++) Zapis32(h, 0x4C + 4 * i, i < sektoruFat ? startFat + (uint)i : FREESECT);
            vystup.Write(h, 0, h.Length);

            // ----- data -----
            foreach (var p in vBeznychSektorech) ZapisZarovnane(vystup, p.Uzel.Data);
            ZapisZarovnane(vystup, miniData);

            var mfat = new byte[sektoruMiniFat * Sektor];
            // Mini FAT entries past the last used one stay FREESECT up to the end of the sector.
            for (int i = 0; i < mfat.Length / 4; i++) Zapis32(mfat, 4 * i, i < miniFat.Count ? miniFat[i] : FREESECT);
            vystup.Write(mfat, 0, mfat.Length);

            var dir = new byte[sektoruDir * Sektor];
            // Unused directory slots in the last sector stay zero-filled, apart from their three
            // link fields, which are set to NOSTREAM.
            for (int i = 0; i < sektoruDir * Sektor / 128; i++)
            {
                int o = 128 * i;
                if (i < polozky.Count) ZapisPolozku(dir, o, polozky[i]);
                else { Zapis32(dir, o + 0x44, NOSTREAM); Zapis32(dir, o + 0x48, NOSTREAM); Zapis32(dir, o + 0x4C, NOSTREAM); }
            }
            vystup.Write(dir, 0, dir.Length);

            var fatBajty = new byte[fat.Length * 4];
            for (int i = 0; i < fat.Length; i++) Zapis32(fatBajty, 4 * i, fat[i]);
            vystup.Write(fatBajty, 0, fatBajty.Length);

            // ----- DIFAT: sama FAT už tu v první hlavičce nemusí být celá -----
            for (int s = 0; s < sektoruDifat; s++)
            {
                var d = new byte[Sektor];
                for (int i = 0; i < 127; i++)
                {
                    int c = 109 + s * 127 + i;
                    Zapis32(d, 4 * i, c < sektoruFat ? startFat + (uint)c : FREESECT);
                }
                // The last DIFAT sector ends the chain. Every other one points to the sector right
                // after it, since DIFAT sectors were allocated contiguously.
                Zapis32(d, 508, s == sektoruDifat - 1 ? ENDOFCHAIN : (uint)(startDifat + s + 1));
                vystup.Write(d, 0, d.Length);
            }

            // This compares the planned total with the number of sectors actually allocated.
            if (vsechnySektoru != (int)dalsi) throw new InvalidOperationException("CFB: nesouhlasí počet sektorů.");
        }

        private static int Sektoru(long bajtu) { return (int)((bajtu + Sektor - 1) / Sektor); }
        /// <summary>
        /// Pads the data to a full sector so the next chain starts where the FAT says. Empty data
        /// writes nothing.
        /// </summary>
        private static void ZapisZarovnane(Stream s, byte[] d)
        {
            s.Write(d, 0, d.Length);
            int zb = d.Length % Sektor;
            if (zb > 0) s.Write(new byte[Sektor - zb], 0, Sektor - zb);
        }

        /// <summary>
        /// All children of one storage are appended as one contiguous block before recursion, so
        /// their IDs are posun through posun+count-1. Child storages are walked only after that.
        /// </summary>
        private static void Projdi(CfbUzel u, Polozka p, List<Polozka> polozky)
        {
            // Prostory se ukládají jako binární strom: levý podstrom na menší jméno,
            // pravý na větší, a na DÍTĚ odkazuje jen kořen podstromu.
            var l = new List<Polozka>();
            foreach (var d in u.Deti)
            {
                // The limit of 31 leaves room for the terminating null in the 32-character name
                // field.
                if (d.Jmeno.Length > 31)
                    throw new ArgumentException("CFB: jméno delší než 31 znaků: " + d.Jmeno);
                l.Add(new Polozka { Uzel = d, Typ = d.JeUloziste ? 1 : 2 });
            }
            l.Sort((a, b) => Porovnej(a.Uzel.Jmeno, b.Uzel.Jmeno));

            int posun = polozky.Count;
            polozky.AddRange(l);

            int hloubka = 0;
            // The storage's child link points at the root of the balanced subtree.
            p.Dite = Strom(l, posun, 0, l.Count - 1, 0, ref hloubka);

            // Nevyvážený strom: nejhlubší úroveň se obarví červeně.
            int min = MinNull(l, posun, p.Dite, 0);
            // Example with two children: the tree is a root with one left child. The deepest level
            // is 1 and the first NOSTREAM is also at depth 1, so the left child is coloured red.
            // With three children the deepest level is 1 but the first NOSTREAM is at depth 2, so
            // all stay black.
            if (hloubka >= min) Obarvi(l, posun, p.Dite, 0, hloubka);

            foreach (var d in l)
                if (d.Typ == 1) Projdi(d.Uzel, d, polozky);
        }

        /// <summary>
        /// Takes the upper middle of the range as the subtree root and builds both halves
        /// recursively. It returns that root's directory ID and records the greatest depth reached.
        /// For indexes 0 to 3 the root is 2, then 1, then 0.
        /// </summary>
        private static uint Strom(List<Polozka> l, int posun, int od, int @do, int hloubka, ref int maxHloubka)
        {
            if (od > @do) return NOSTREAM;
            int stred = (od + @do + 1) / 2;
            if (hloubka > maxHloubka) maxHloubka = hloubka;
            var p = l[stred];
            p.Levy = Strom(l, posun, od, stred - 1, hloubka + 1, ref maxHloubka);
            p.Pravy = Strom(l, posun, stred + 1, @do, hloubka + 1, ref maxHloubka);
            return (uint)(posun + stred);
        }

        /// <summary>
        /// Returns the shallowest depth at which any link in the subtree is NOSTREAM.
        /// </summary>
        private static int MinNull(List<Polozka> l, int posun, uint id, int hloubka)
        {
            if (id == NOSTREAM) return hloubka;
            var p = l[(int)id - posun];
            return Math.Min(MinNull(l, posun, p.Levy, hloubka + 1), MinNull(l, posun, p.Pravy, hloubka + 1));
        }

        /// <summary>
        /// Marks red only the nodes on the deepest level and clears all the others. The subtree
        /// root always stays black.
        /// </summary>
        private static void Obarvi(List<Polozka> l, int posun, uint id, int hloubka, int nejhlubsi)
        {
            if (id == NOSTREAM) return;
            var p = l[(int)id - posun];
            p.Cerveny = (hloubka == nejhlubsi) && hloubka > 0;
            Obarvi(l, posun, p.Levy, hloubka + 1, nejhlubsi);
            Obarvi(l, posun, p.Pravy, hloubka + 1, nejhlubsi);
        }

        private static int Porovnej(string a, string b)
        {
            // Spis: nejdřív podle délky jména, pak bez ohledu na velikost písmen.
            if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
            // For example, "ab" sorts before "Zeta", and "abc" equals "ABC".
            return string.CompareOrdinal(a.ToUpperInvariant(), b.ToUpperInvariant());
        }

        private static void ZapisPolozku(byte[] d, int o, Polozka p)
        {
            // EntryName je pole pevné délky 32 dvoubajtových znaků.
            string jmeno = p.Typ == 5 ? "Root Entry" : p.Uzel.Jmeno;
            var bajty = System.Text.Encoding.Unicode.GetBytes(jmeno);
            Buffer.BlockCopy(bajty, 0, d, o, bajty.Length);
            // The stored length counts bytes plus the null terminator: "Root Entry" gives 20 + 2 =
            // 22.
            Zapis16(d, o + 0x40, (ushort)(bajty.Length + 2));
            d[o + 0x42] = (byte)p.Typ;
            // In MS-CFB, colour byte 0 is red and 1 is black.
            d[o + 0x43] = (byte)(p.Cerveny ? 0 : 1);
            Zapis32(d, o + 0x44, p.Levy);
            Zapis32(d, o + 0x48, p.Pravy);
            Zapis32(d, o + 0x4C, p.Dite);
            if (p.Typ == 5)
                Buffer.BlockCopy(new Guid("00020D0B-0000-0000-C000-000000000046").ToByteArray(), 0, d, o + 0x50, 16);
            // Storage entries get 0 for both start sector and size.
            Zapis32(d, o + 0x74, p.Typ == 1 ? 0 : p.Start);
            Zapis32(d, o + 0x78, p.Typ == 1 ? 0u : (uint)p.Velikost);
        }

        /// <summary>
        /// Both helpers write little-endian, as MS-CFB requires.
        /// </summary>
        private static void Zapis16(byte[] d, int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); }
        private static void Zapis32(byte[] d, int o, uint v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); d[o + 2] = (byte)(v >> 16); d[o + 3] = (byte)(v >> 24); }
    }
}
