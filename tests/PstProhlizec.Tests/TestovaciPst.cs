/*
 * Builds small PST files in memory for tests. Slozka and Zprava record folders and messages as
 * node entries and encoded blocks. Every block goes through Data and Pridej, which assign
 * increasing BIDs, and subnodes are collected into Poduzel lists that Podstrom turns into subtree
 * blocks. Uloz must come after all messages have been added, because only then does it build the
 * folder property sets and contents tables from the recorded message lists. It then writes the
 * blocks, builds the BBT and NBT pages with Strom, and fills the header. Property sets and tables
 * are laid out on a Halda, whose Bajty output must fit in one block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PstProhlizec.Tests
{
    /// <summary>
    /// Zapisovač malých Unicode PST souborů pro testy: hlavička, stránky NBT a BBT, datové bloky
    /// (i XBLOCK), podstromy (SLBLOCK), halda, BTH, sady vlastností a tabulky (obsah složky,
    /// příjemci, přílohy). Umí jen to, co testy potřebují.
    /// </summary>
    public class TestovaciPst
    {
        /// <summary>Jedna vlastnost: id, typ a bajty hodnoty.</summary>
        public class Vl
        {
            public ushort Id, Typ;
            /// <summary>
            /// Raw little-endian value bytes. Strings are UTF-16 without a terminating zero.
            /// </summary>
            public byte[] Data;
        }

        /// <summary>
        /// Text uses type 0x1F, Cislo uses 0x03 with 4 bytes, Bin uses 0x0102 with the bytes as
        /// given, and Cas uses 0x40 with an 8-byte FILETIME taken from a UTC time.
        /// </summary>
        public static Vl Text(ushort id, string s) { return new Vl { Id = id, Typ = 0x1F, Data = Encoding.Unicode.GetBytes(s) }; }
        public static Vl Cislo(ushort id, int n) { return new Vl { Id = id, Typ = 0x03, Data = BitConverter.GetBytes(n) }; }
        public static Vl Bin(ushort id, byte[] d) { return new Vl { Id = id, Typ = 0x0102, Data = d }; }
        public static Vl Cas(ushort id, DateTime utc) { return new Vl { Id = id, Typ = 0x40, Data = BitConverter.GetBytes(utc.ToFileTimeUtc()) }; }

        /// <summary>NID složky se zprávami (IPM podstrom) – pod ni patří složky testů.</summary>
        public const uint Posta = 0x8022;

        /// <summary>Vlastnosti archivu (uzel 0x21); test sem může přidat třeba otisk hesla.</summary>
        public readonly List<Vl> Archiv = new List<Vl>();

        // mpbbR a mpbbS z MS-PST 5.1; mpbbI je inverzní k mpbbR.
        const string TabulkaRS =
            "41361362a8216ebbf416cc047f64e85d1ef2cb2a74c55e35d295479e962d9a884c7d843fdbac31b6485ff6c4d8398be7233b388ec8c1df25b120a546604e9cfb" +
            "aad35651457c550007c92b9d859b09a08fadb30f63ab894bd7a7155a716642bf264a6b98faea7753b270052cfd593a867ece06eb827857c78d43afb41cd45bcd" +
            "e2e9274fc3087280cfb0eff5286dbe304d3492d50e3c2232e5e4f99fc2d10a8112e1ee918376e397e6618a1779a4b7dc907a5c8c02a6ca69de501a1193b95287" +
            "58fced1d37491b6ae0293399bd6cd994f340546ff0c673b8d63e6518441fdd6710f10c19ecae03a1147ba90bfff8a3c0a201f72ebc2468750dfeba2fb5d0da3d" +
            "14530f56b3c87a9ceb65481716159f02cc547c83000d0c0ba262a876dbd9edc7c5a4dcac8574d6d0a79bae9a967166c36399b8dd73928e847da55ed15d93b157" +
            "5150808952944f4e0a6bbc8d7f6e47464140440111cb033ff7f4e1a98f3c3af9fbf0193082092ec99da08649ee6f4d6dc42d813425871b88aafc06a11238fd4c" +
            "4272641337246a757743ffe6b44b365ce4d8353d45b92cecb7312b290768a30e697b189e2139be281a5b78f523ca2ab0af3efe048ce7e5983295d3f64ae8a6ea" +
            "e9f3d52f7020f21f0567ad5510cecde3273bdabad7c226d4911dd21c2233f8faf15aefcf90b68bb5bdc0bf08971e6ce261e0c6c159abbb58de5fdf60797eb28a";
        static readonly byte[] r = new byte[256], s = new byte[256], i = new byte[256];

        // Tabulky se plní jednou při inicializaci třídy, ne líně, protože testy běží souběžně.
        static TestovaciPst()
        {
            // Reads 512 hex pairs. The first 256 fill r and also set i[r[n]] = n, and the
            // remaining 256 fill s.
            for (int n = 0; n < 512; n++)
            {
                byte b = Convert.ToByte(TabulkaRS.Substring(2 * n, 2), 16);
                if (n < 256) { r[n] = b; i[b] = (byte)n; } else s[n - 256] = b;
            }
        }

        /// <summary>
        /// Written into header byte 513, and selects the Zakoduj mode for data blocks.
        /// </summary>
        readonly int sifrovani;
        /// <summary>
        /// NBT entries. Contents-table nodes and node 0x21 are appended to this list during Uloz.
        /// </summary>
        readonly List<Uzel> uzly = new List<Uzel>();
        /// <summary>
        /// Blocks in creation order. Uloz writes them to the file in this order and fills in their
        /// offsets.
        /// </summary>
        readonly List<Blok> bloky = new List<Blok>();
        /// <summary>
        /// Folder NID to the NIDs of its messages. A folder's key is created in PridejSlozku, so
        /// Zprava fails for a NID that was never added as a folder.
        /// </summary>
        readonly Dictionary<uint, List<uint>> zpravySlozek = new Dictionary<uint, List<uint>>();
        /// <summary>
        /// Copies of message properties, used to build the contents table rows.
        /// </summary>
        readonly Dictionary<uint, List<Vl>> vlastnostiZprav = new Dictionary<uint, List<Vl>>();
        /// <summary>
        /// Folder properties. Uloz also uses this map to tell folder nodes apart from message
        /// nodes.
        /// </summary>
        readonly Dictionary<uint, List<Vl>> vlastnostiSlozek = new Dictionary<uint, List<Vl>>();
        /// <summary>
        /// BIDs advance by 4 so that bits 0–1 stay free. Bit 1 marks internal blocks.
        /// </summary>
        ulong dalsiBid = 0x100;
        /// <summary>
        /// One shared counter for the NIDs of folders, messages and large-value subnodes. The
        /// counter is shifted left by 5 and the type goes into the low 5 bits.
        /// </summary>
        uint dalsiIndex = 0x800;

        class Uzel { public uint Nid, Rodic; public ulong BidData, BidSub; }
        class Blok { public ulong Bid; public byte[] Data; public ulong Ib; }
        class Poduzel { public uint Nid; public ulong BidData, BidSub; }

        /// <param name="sifrovani">bCryptMethod: 0 žádné, 1 compressible, 2 cyklické.</param>
        public TestovaciPst(int sifrovani)
        {
            // Every archive starts with a display name, the EntryID that points to Posta, a root
            // folder 0x122 that is its own parent, and Posta placed under the root.
            this.sifrovani = sifrovani;
            Archiv.Add(Text(0x3001, "Testovací archiv"));
            // EntryID podstromu pošty: NID je v bajtech 20–23.
            var entryId = new byte[24];
            BitConverter.GetBytes(Posta).CopyTo(entryId, 20);
            Archiv.Add(Bin(0x35E0, entryId));
            PridejSlozku(0x122, 0x122, "Kořen", null);
            PridejSlozku(Posta, 0x122, "Osobní složky", null);
        }

        public uint Slozka(uint rodic, string nazev) { return Slozka(rodic, nazev, null); }

        public uint Slozka(uint rodic, string nazev, string trida)
        {
            // For example, the first folder added after the constructor gets (0x800 << 5) | 0x02 =
            // 0x10002.
            uint nid = (dalsiIndex++ << 5) | 0x02;
            PridejSlozku(nid, rodic, nazev, trida);
            return nid;
        }

        void PridejSlozku(uint nid, uint rodic, string nazev, string trida)
        {
            // Property 0x3001 holds the name and the optional 0x3613 holds the folder class.
            // BidData and BidSub stay 0 until Uloz builds the property set.
            var v = new List<Vl> { Text(0x3001, nazev) };
            if (trida != null) v.Add(Text(0x3613, trida));
            vlastnostiSlozek[nid] = v;
            zpravySlozek[nid] = new List<uint>();
            uzly.Add(new Uzel { Nid = nid, Rodic = rodic });
        }

        /// <summary>Zpráva ve složce; příjemci a přílohy jsou sady vlastností svých řádků.</summary>
        public uint Zprava(uint slozka, Vl[] vlastnosti, Vl[][] prijemci, Vl[][] prilohy)
        {
            // Message NIDs use type 0x04 and take their index from the same counter as folders, so
            // no two nodes share an NID.
            uint nid = (dalsiIndex++ << 5) | 0x04;
            var podstrom = new List<Poduzel>();
            var radkyPrijemcu = new List<KeyValuePair<uint, Vl[]>>();
            for (int n = 0; prijemci != null && n < prijemci.Length; n++)
                radkyPrijemcu.Add(new KeyValuePair<uint, Vl[]>((uint)n, prijemci[n]));
            // The recipient table under subnode 0x692 is always written, even when it has no rows.
            // Its row keys are simply row numbers.
            podstrom.Add(new Poduzel { Nid = 0x692, BidData = Data(Tabulka(radkyPrijemcu, podstrom)) });
            var radkyPriloh = new List<KeyValuePair<uint, Vl[]>>();
            for (int n = 0; prilohy != null && n < prilohy.Length; n++)
            {
                // Attachment NIDs only need to be unique inside the message's subtree. For n = 0
                // this gives (0x100 << 5) | 0x05 = 0x2005.
                uint nidPrilohy = (uint)((0x100 + n) << 5) | 0x05;
                var podPrilohy = new List<Poduzel>();
                // Large values in an attachment go into the attachment's own subtree, which is not
                // shared with the message's subtree.
                ulong bid = Data(Vlastnosti(prilohy[n], podPrilohy));
                podstrom.Add(new Poduzel { Nid = nidPrilohy, BidData = bid, BidSub = Podstrom(podPrilohy) });
                // The attachment table row carries only 0x3705 = 1 and is keyed by the
                // attachment's subnode NID.
                radkyPriloh.Add(new KeyValuePair<uint, Vl[]>(nidPrilohy, new[] { Cislo(0x3705, 1) }));
            }
            podstrom.Add(new Poduzel { Nid = 0x671, BidData = Data(Tabulka(radkyPriloh, podstrom)) });
            // The message property set is built last, so that its large values and those of both
            // tables share one subtree block.
            ulong data = Data(Vlastnosti(vlastnosti, podstrom));
            uzly.Add(new Uzel { Nid = nid, Rodic = slozka, BidData = data, BidSub = Podstrom(podstrom) });
            zpravySlozek[slozka].Add(nid);
            vlastnostiZprav[nid] = new List<Vl>(vlastnosti);
            return nid;
        }

        /// <summary>
        /// Only these property ids from each message are copied into its folder's contents table
        /// row.
        /// </summary>
        static readonly ushort[] SloupceObsahu = { 0x001A, 0x0037, 0x0039, 0x0042, 0x0C1A, 0x0E04, 0x0E06, 0x0E07, 0x0E08 };

        public void Uloz(string cesta)
        {
            // Sady vlastností složek a tabulky obsahu vzniknou až teď, kdy je znám počet zpráv.
            foreach (var u in uzly.ToList())
            {
                List<Vl> v;
                if (!vlastnostiSlozek.TryGetValue(u.Nid, out v)) continue;
                var zpravy = zpravySlozek[u.Nid];
                // 0x3602 receives the folder's message count and 0x3603 is set to 0. The root and
                // Posta get these values too.
                v.Add(Cislo(0x3602, zpravy.Count));
                v.Add(Cislo(0x3603, 0));
                var pod = new List<Poduzel>();
                u.BidData = Data(Vlastnosti(v.ToArray(), pod));
                u.BidSub = Podstrom(pod);
                var radky = zpravy.Select(z => new KeyValuePair<uint, Vl[]>(z,
                    vlastnostiZprav[z].Where(x => SloupceObsahu.Contains(x.Id)).ToArray())).ToList();
                var podTabulky = new List<Poduzel>();
                // The contents table keeps the folder's index and replaces the type bits with
                // 0x0E, so 0x10002 becomes 0x1000E. Its parent stays 0.
                uzly.Add(new Uzel { Nid = (u.Nid & 0xFFFFFFE0u) | 0x0E, BidData = Data(Tabulka(radky, podTabulky)), BidSub = Podstrom(podTabulky) });
            }
            uzly.Add(new Uzel { Nid = 0x21, BidData = Data(Vlastnosti(Archiv.ToArray(), new List<Poduzel>())) });

            var soubor = new MemoryStream();
            // The first 1024 bytes are reserved and are filled with the header at the end.
            soubor.Write(new byte[1024], 0, 1024);
            foreach (var b in bloky)
            {
                b.Ib = (ulong)soubor.Position;
                // Encoding works on a copy, so Data stays plain. The BBT therefore records the
                // plain length, which encoding does not change.
                byte[] d = (byte[])b.Data.Clone();
                // Only external blocks (bit 1 clear) are encoded, keyed by the low 32 bits of the
                // BID. XBLOCK and SLBLOCK bytes are written as they are.
                if ((b.Bid & 2) == 0) Zakoduj(d, (uint)b.Bid);
                soubor.Write(d, 0, d.Length);
                while (soubor.Position % 64 != 0) soubor.WriteByte(0);
            }
            // Each 24-byte BBT entry holds the BID, the file offset, the plain size and a
            // reference count of 2, in BID order.
            var bbt = bloky.OrderBy(b => b.Bid).Select(b =>
            {
                var z = new byte[24];
                BitConverter.GetBytes(b.Bid).CopyTo(z, 0);
                BitConverter.GetBytes(b.Ib).CopyTo(z, 8);
                BitConverter.GetBytes((ushort)b.Data.Length).CopyTo(z, 16);
                BitConverter.GetBytes((ushort)2).CopyTo(z, 18);
                return new KeyValuePair<ulong, byte[]>(b.Bid, z);
            }).ToList();
            // Each 32-byte NBT entry holds the NID widened to 64 bits, the data BID, the subtree
            // BID and the parent NID, in NID order. Bytes 28–31 stay zero.
            var nbt = uzly.OrderBy(u => u.Nid).Select(u =>
            {
                var z = new byte[32];
                BitConverter.GetBytes((ulong)u.Nid).CopyTo(z, 0);
                BitConverter.GetBytes(u.BidData).CopyTo(z, 8);
                BitConverter.GetBytes(u.BidSub).CopyTo(z, 16);
                BitConverter.GetBytes(u.Rodic).CopyTo(z, 24);
                return new KeyValuePair<ulong, byte[]>(u.Nid, z);
            }).ToList();
            // The tree pages are appended after all blocks: up to 20 BBT entries per page with
            // type 0x80, and up to 15 NBT entries per page with type 0x81.
            ulong ibBbt = Strom(soubor, bbt, 24, 20, 0x80);
            ulong ibNbt = Strom(soubor, nbt, 32, 15, 0x81);

            byte[] vse = soubor.ToArray();
            // The header fields are the "!BDN" magic at 0, "SM" at 8, 23 at 10, the NBT root
            // offset at 224, the BBT root offset at 240 and the cipher mode at 513.
            Encoding.ASCII.GetBytes("!BDN").CopyTo(vse, 0);
            Encoding.ASCII.GetBytes("SM").CopyTo(vse, 8);
            BitConverter.GetBytes((ushort)23).CopyTo(vse, 10);
            BitConverter.GetBytes(ibNbt).CopyTo(vse, 224);
            BitConverter.GetBytes(ibBbt).CopyTo(vse, 240);
            vse[513] = (byte)sifrovani;
            File.WriteAllBytes(cesta, vse);
        }

        // ---- stránky rejstříků

        static ulong Strom(MemoryStream soubor, List<KeyValuePair<ulong, byte[]>> zaznamy, int cbEnt, int naStranku, byte typ)
        {
            // Builds the tree bottom-up. Each pass writes pages of naStranku entries, makes one
            // 24-byte entry per page (first key at 0, page offset at 16), and treats those entries
            // as the next level up. For example, 40 NBT entries at 15 per page give 3 leaf pages,
            // then one level-1 page, whose offset is returned.
            int uroven = 0;
            while (true)
            {
                var vyssi = new List<KeyValuePair<ulong, byte[]>>();
                // The `o == 0` condition writes one empty page when there are no entries, so every
                // tree still has a root page.
                for (int o = 0; o < zaznamy.Count || o == 0; o += naStranku)
                {
                    var cast = zaznamy.Skip(o).Take(naStranku).ToList();
                    var p = new byte[512];
                    for (int n = 0; n < cast.Count; n++) cast[n].Value.CopyTo(p, n * cbEnt);
                    // The page trailer at 488 holds the entry count, the maximum entries per page,
                    // the entry size and the level. The page type is stored at both 496 and 497.
                    p[488] = (byte)cast.Count; p[489] = (byte)naStranku; p[490] = (byte)cbEnt; p[491] = (byte)uroven;
                    p[496] = p[497] = typ;
                    ulong ib = (ulong)soubor.Position;
                    soubor.Write(p, 0, 512);
                    var z = new byte[24];
                    // An empty page gets key 0. Bytes 8–15 of the parent entry stay zero.
                    BitConverter.GetBytes(cast.Count > 0 ? cast[0].Key : 0).CopyTo(z, 0);
                    BitConverter.GetBytes(ib).CopyTo(z, 16);
                    vyssi.Add(new KeyValuePair<ulong, byte[]>(cast.Count > 0 ? cast[0].Key : 0, z));
                }
                // With a single page left, that page is the root, and its offset is read back from
                // byte 16 of its entry.
                if (vyssi.Count == 1) return BitConverter.ToUInt64(vyssi[0].Value, 16);
                zaznamy = vyssi; cbEnt = 24; naStranku = 20; uroven++;
            }
        }

        void Zakoduj(byte[] d, uint klic)
        {
            // Mode 1 replaces each byte through r. Mode 0 and any other value leave the data
            // unchanged.
            if (sifrovani == 1)
                for (int n = 0; n < d.Length; n++) d[n] = r[d[n]];
            else if (sifrovani == 2)
            {
                // Cyklické kódování je samo sobě inverzní: kóduje se stejně, jako se dekóduje.
                int w = (int)((klic >> 16) ^ (klic & 0xFFFF));
                // The key word starts at the high 16 bits XOR the low 16 bits and grows by one per
                // byte. For example, key 0x104 gives w = 0x104, so k0 = 0x04 and k1 = 0x01 for the
                // first byte.
                for (int n = 0; n < d.Length; n++, w++)
                {
                    byte k0 = (byte)w, k1 = (byte)(w >> 8);
                    d[n] = (byte)(i[(byte)(s[(byte)(r[(byte)(d[n] + k0)] + k1)] - k1)] - k0);
                }
            }
        }

        // ---- bloky a podstromy

        ulong Data(byte[] d)
        {
            // Data of up to 8176 bytes becomes one external block. Larger data is split into
            // 8176-byte pieces listed by an XBLOCK (bytes 1,1, then count at 2, total length at 4,
            // BIDs from 8). For example, 10000 bytes become 8176 + 1824 bytes plus a 24-byte
            // XBLOCK, whose BID is returned.
            const int max = 8192 - 16;
            if (d.Length <= max) return Pridej(d, false);
            var casti = new List<ulong>();
            for (int o = 0; o < d.Length; o += max)
                casti.Add(Pridej(d.Skip(o).Take(max).ToArray(), false));
            var x = new byte[8 + 8 * casti.Count];
            x[0] = 0x01; x[1] = 0x01;
            BitConverter.GetBytes((ushort)casti.Count).CopyTo(x, 2);
            BitConverter.GetBytes(d.Length).CopyTo(x, 4);
            for (int n = 0; n < casti.Count; n++) BitConverter.GetBytes(casti[n]).CopyTo(x, 8 + 8 * n);
            return Pridej(x, true);
        }

        ulong Pridej(byte[] d, bool interni)
        {
            // For example, the first external block is 0x100, the next is 0x104, and an internal
            // block allocated at 0x108 becomes 0x10A.
            ulong bid = dalsiBid | (interni ? 2UL : 0UL);
            dalsiBid += 4;
            bloky.Add(new Blok { Bid = bid, Data = d });
            return bid;
        }

        ulong Podstrom(List<Poduzel> p)
        {
            // A subtree BID of 0 means no subnodes. Otherwise an SLBLOCK is written with 2 at byte
            // 0, level 0 at byte 1, the count at 2, and 24-byte entries in NID order.
            if (p.Count == 0) return 0;
            var d = new byte[8 + 24 * p.Count];
            d[0] = 0x02;
            BitConverter.GetBytes((ushort)p.Count).CopyTo(d, 2);
            int o = 8;
            foreach (var u in p.OrderBy(x => x.Nid))
            {
                BitConverter.GetBytes((ulong)u.Nid).CopyTo(d, o);
                BitConverter.GetBytes(u.BidData).CopyTo(d, o + 8);
                BitConverter.GetBytes(u.BidSub).CopyTo(d, o + 16);
                o += 24;
            }
            return Pridej(d, true);
        }

        // ---- halda, sada vlastností a tabulka

        class Halda
        {
            /// <summary>
            /// Each item's HID is its 1-based position shifted left by 5, so the first item is 0x20
            /// and the second 0x40.
            /// </summary>
            public readonly List<byte[]> Polozky = new List<byte[]>();
            public uint Pridej(byte[] d) { Polozky.Add(d); return (uint)Polozky.Count << 5; }

            public byte[] Bajty(byte klient, uint koren)
            {
                // Items start after a 12-byte header: the page-map offset at 0, 0xEC at 2, the
                // client type at 3 and the root HID at 4. The page map after the items holds the
                // item count and then Count + 1 start offsets. For example, one 8-byte item gives
                // delka 20 and 28 bytes in total.
                int delka = 12 + Polozky.Sum(p => p.Length);
                var b = new byte[delka + 4 + 2 * (Polozky.Count + 1)];
                BitConverter.GetBytes((ushort)delka).CopyTo(b, 0);
                b[2] = 0xEC; b[3] = klient;
                BitConverter.GetBytes(koren).CopyTo(b, 4);
                int o = 12;
                BitConverter.GetBytes((ushort)Polozky.Count).CopyTo(b, delka);
                for (int n = 0; n < Polozky.Count; n++)
                {
                    BitConverter.GetBytes((ushort)o).CopyTo(b, delka + 4 + 2 * n);
                    Polozky[n].CopyTo(b, o);
                    o += Polozky[n].Length;
                }
                BitConverter.GetBytes((ushort)o).CopyTo(b, delka + 4 + 2 * Polozky.Count);
                // The heap must fit into one block. Anything larger throws, so tables and property
                // sets have to stay small enough for that.
                if (b.Length > 8192 - 16) throw new InvalidOperationException("Halda se nevejde do jednoho bloku.");
                return b;
            }
        }

        /// <summary>
        /// Only these types are stored directly in the 4-byte value field.
        /// </summary>
        static bool Primo(ushort typ) { return typ == 0x02 || typ == 0x03 || typ == 0x0B; }

        /// <summary>Hodnota mimo řádek: na haldě, velká hodnota v poduzlu.</summary>
        uint Odkaz(Halda h, byte[] d, List<Poduzel> podstrom)
        {
            // Values of up to 3000 bytes go on the heap and return an HID. Larger values get a
            // subnode of type 0x1F whose data goes through Data, so that data can be an XBLOCK.
            if (d.Length <= 3000) return h.Pridej(d);
            uint nid = (dalsiIndex++ << 5) | 0x1F;
            podstrom.Add(new Poduzel { Nid = nid, BidData = Data(d) });
            return nid;
        }

        byte[] Vlastnosti(Vl[] v, List<Poduzel> podstrom)
        {
            var h = new Halda();
            // Item 0 is reserved so that it gets HID 0x20. Once the records exist, it is replaced
            // by the BTH header: 0xB5, key size 2, value size 6, level 0 and the record root.
            h.Pridej(null);
            var zaznamy = new List<byte>();
            // Records are sorted by id, and each holds the id, the type and a 4-byte value or
            // reference. An empty set leaves the record root at 0.
            foreach (var x in v.OrderBy(x => x.Id))
            {
                zaznamy.AddRange(BitConverter.GetBytes(x.Id));
                zaznamy.AddRange(BitConverter.GetBytes(x.Typ));
                var hodnota = new byte[4];
                if (Primo(x.Typ)) Array.Copy(x.Data, hodnota, x.Data.Length);
                else hodnota = BitConverter.GetBytes(Odkaz(h, x.Data, podstrom));
                zaznamy.AddRange(hodnota);
            }
            uint koren = zaznamy.Count > 0 ? h.Pridej(zaznamy.ToArray()) : 0;
            h.Polozky[0] = new byte[] { 0xB5, 2, 6, 0 }.Concat(BitConverter.GetBytes(koren)).ToArray();
            return h.Bajty(0xBC, 0x20);
        }

        /// <summary>
        /// Types 0x14 and 0x40 take 8 bytes. Every other type not listed takes 4 bytes, the size of
        /// an HID or NID reference.
        /// </summary>
        static int Sirka(ushort typ)
        {
            switch (typ) { case 0x02: return 2; case 0x03: return 4; case 0x0B: return 1; case 0x14: case 0x40: return 8; default: return 4; }
        }

        byte[] Tabulka(List<KeyValuePair<uint, Vl[]>> radky, List<Poduzel> podstrom)
        {
            var h = new Halda();
            h.Pridej(null);
            // The columns are the union of ids across all rows, each taking its type from its
            // first occurrence, in id order. For example, columns of types 0x1F, 0x03 and 0x40 get
            // offsets 0, 4 and 8, so konecDat is 16 and the row size with one bitmap byte is 17.
            var sloupce = radky.SelectMany(r => r.Value).GroupBy(x => x.Id).Select(g => g.First()).OrderBy(x => x.Id).ToList();
            var ib = new List<int>();
            int konecDat = 0;
            foreach (var c in sloupce) { ib.Add(konecDat); konecDat += Sirka(c.Typ); }
            int velikost = konecDat + (sloupce.Count + 7) / 8;
            var data = new List<byte>();
            var index = new List<byte>();
            for (int n = 0; n < radky.Count; n++)
            {
                var radek = new byte[velikost];
                for (int c = 0; c < sloupce.Count; c++)
                {
                    var x = radky[n].Value.FirstOrDefault(y => y.Id == sloupce[c].Id);
                    if (x == null) continue;
                    // Column c sets bit 0x80 >> (c % 8) in bitmap byte konecDat + c / 8, which
                    // marks the cell as present.
                    radek[konecDat + c / 8] |= (byte)(0x80 >> (c % 8));
                    // A value is stored inline only for a fixed-width type whose data exactly
                    // fills the column. Anything else becomes a heap or subnode reference.
                    byte[] hodnota = Sirka(x.Typ) == x.Data.Length && (Primo(x.Typ) || x.Typ == 0x14 || x.Typ == 0x40)
                        ? x.Data : BitConverter.GetBytes(Odkaz(h, x.Data, podstrom));
                    hodnota.CopyTo(radek, ib[c]);
                }
                data.AddRange(radek);
                // Each index entry pairs the 4-byte row key with the row number.
                index.AddRange(BitConverter.GetBytes(radky[n].Key));
                index.AddRange(BitConverter.GetBytes(n));
            }
            uint hidIndex = 0, hnidRadky = 0;
            if (radky.Count > 0)
            {
                // The index is a BTH with 4-byte keys and values over one leaf item. All rows form
                // one heap item. An empty table leaves both references at 0.
                uint listy = h.Pridej(index.ToArray());
                hidIndex = h.Pridej(new byte[] { 0xB5, 4, 4, 0 }.Concat(BitConverter.GetBytes(listy)).ToArray());
                hnidRadky = h.Pridej(data.ToArray());
            }
            var info = new List<byte> { 0x7C, (byte)sloupce.Count };
            // The first three offsets all equal konecDat and the fourth is the row size. The next
            // fields are the index HID, the row reference and 4 zero bytes, followed by one 8-byte
            // descriptor per column (tag id << 16 | type, offset, width, bitmap index).
            foreach (int o in new[] { konecDat, konecDat, konecDat, velikost }) info.AddRange(BitConverter.GetBytes((ushort)o));
            info.AddRange(BitConverter.GetBytes(hidIndex));
            info.AddRange(BitConverter.GetBytes(hnidRadky));
            info.AddRange(new byte[4]);
            for (int c = 0; c < sloupce.Count; c++)
            {
                info.AddRange(BitConverter.GetBytes((uint)sloupce[c].Id << 16 | sloupce[c].Typ));
                info.AddRange(BitConverter.GetBytes((ushort)ib[c]));
                info.Add((byte)Sirka(sloupce[c].Typ));
                info.Add((byte)c);
            }
            h.Polozky[0] = info.ToArray();
            return h.Bajty(0x7C, 0x20);
        }
    }

    /// <summary>Test s vlastní dočasnou složkou, kterou po sobě smaže.</summary>
    public abstract class TestySeSlozkou : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own uniquely named folder, which xUnit's call to Dispose
        /// deletes together with its contents.
        /// </summary>
        protected readonly string slozka = Path.Combine(Path.GetTempPath(), "pst-testy-" + Guid.NewGuid().ToString("N"));

        protected TestySeSlozkou() { Directory.CreateDirectory(slozka); }
        public void Dispose() { Directory.Delete(slozka, true); }
    }
}
