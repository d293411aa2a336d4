/*
 * Opens an email data file read-only, checks its header, and turns node IDs and block IDs into
 * bytes by walking two page-based B-trees. The header fixes everything else: it sets the layout
 * (IDs 8 or 4 bytes wide, different trailer offsets) and the byte-encoding mode. Node lookups go
 * through Uzly, which walks the whole NBT once and keeps the result. Block lookups descend the BBT
 * on each request, backed by a bounded cache. CtiBlok decodes leaf blocks, CtiDataBloky/CtiData
 * expand internal block trees, and CtiPodstrom flattens a node's subnode tree. Every file read
 * goes through Cti, which serializes access to the one shared stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PstProhlizec.Pst
{
    /// <summary>
    /// Otevřený soubor PST (nebo OST): jeho hlavička, rejstřík NBT, rejstřík BBT,
    /// a tudíž i cesta k libovolné položce (uzlu) a jejím datům.
    /// </summary>
    public sealed class PstFile : IDisposable
    {
        /// <summary>
        /// Fixed node IDs for the message store, the named-property map and the root folder,
        /// followed by node-type codes, exposed as public constants.
        /// </summary>
        public const int NID_MESSAGE_STORE = 0x21;       // 33
        public const int NID_NAME_TO_ID_MAP = 0x61;      // 97
        public const int NID_ROOT_FOLDER = 0x122;        // 290
        public const int NID_TYPE_NORMAL_FOLDER = 2;
        public const int NID_TYPE_SEARCH_FOLDER = 3;
        public const int NID_TYPE_NORMAL_MESSAGE = 4;
        public const int NID_TYPE_ATTACHMENT = 5;

        // ------------------------------------------------------------------
        // stav

        private readonly FileStream fs;
        /// <summary>
        /// Guards the seek-and-read pair in Cti so that concurrent callers cannot interleave stream
        /// positions.
        /// </summary>
        private readonly object zamek = new object();

        public string Cesta { get; private set; }
        /// <summary>
        /// Set once by CtiHlavicku. Unicode selects 8-byte IDs and the Unicode page offsets.
        /// Sifrovani is 0, 1 or 2, because higher values are rejected during opening.
        /// </summary>
        public bool Unicode { get; private set; }
        public int VerzeFormatu { get; private set; }
        public int Sifrovani { get; private set; }
        public long Velikost { get; private set; }

        /// <summary>
        /// Root pointers of the two B-trees read from the header, each a block ID plus a file
        /// offset; tree descents start from the ib offsets.
        /// </summary>
        private ulong bidNbtRoot, ibNbtRoot, bidBbtRoot, ibBbtRoot;

        /// <summary>Vyrovnávací paměť stránek rejstříků (512 bajtů).</summary>
        private readonly Dictionary<ulong, byte[]> stranky = new Dictionary<ulong, byte[]>();
        /// <summary>
        /// Resolved BBT leaf entries keyed by BID with bit 0 cleared; the whole cache is dropped
        /// once it holds more than 50000 entries.
        /// </summary>
        private readonly Dictionary<ulong, BbtEntry> bbtCache = new Dictionary<ulong, BbtEntry>();

        /// <summary>
        /// Filled lazily by the Uzly getter and null until first access.
        /// </summary>
        private Dictionary<uint, NbtEntry> uzly;
        /// <summary>
        /// Non-fatal problems found during the NBT walk; broken branches are recorded here and
        /// skipped instead of throwing.
        /// </summary>
        private readonly List<string> varovani = new List<string>();
        public List<string> Varovani { get { return varovani; } }

        /// <summary>Mapa struktury pojmenovaných vlastností tohoto PST/OST souboru.</summary>
        public MapaJmen Jmena;

        // ------------------------------------------------------------------
        // otevření

        public PstFile(string cesta)
        {
            Cesta = cesta;
            try
            {
                // The share flags let other processes keep the file open for writing or deletion
                // while this reader holds it; RandomAccess suits the scattered page reads.
                fs = new FileStream(cesta, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                                    65536, FileOptions.RandomAccess);
            }
            catch (IOException e)
            {
                // An IOException on open becomes a PstException whose text asks the user to
                // release the file, followed by the system message.
                throw new PstException("Soubor nejde otevřít – nejspíš ho má otevřený Outlook. " +
                                       "Zavřete Outlook nebo v něm archiv odpojte a zkuste to znovu.\r\n\r\n" + e.Message);
            }
            // This cached length bounds every read in Cti.
            Velikost = fs.Length;
            try
            {
                CtiHlavicku();
            }
            catch
            {
                // The constructor never completes if the header is rejected, so the stream is
                // closed here before rethrowing; no caller could reach Dispose.
                fs.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            fs.Dispose();
        }

        // ------------------------------------------------------------------
        // nízkoúrovňové čtení

        private byte[] Cti(ulong offset, int delka)
        {
            // Negative lengths and ranges past the cached length are rejected before allocating,
            // so a corrupt offset in an index gives a PstException rather than a short read.
            if (delka < 0 || (long)offset + delka > Velikost)
                throw new PstException("Čtení mimo soubor (offset " + offset.ToString() + ", délka " + delka.ToString() +
                                       ") – soubor je zkrácený nebo poškozený.");
            byte[] data = new byte[delka];
            lock (zamek)
            {
                // Seek and read must stay inside the lock, because another thread moving the
                // shared position between them would make this read the wrong bytes.
                fs.Seek((long)offset, SeekOrigin.Begin);
                int nacteno = 0;
                // FileStream.Read may return fewer bytes than requested, so the loop repeats until
                // the buffer is full; a return of 0 means the file ended early.
                while (nacteno < delka)
                {
                    int n = fs.Read(data, nacteno, delka - nacteno);
                    if (n <= 0)
                        throw new PstException("Neočekávaný konec souboru.");
                    nacteno += n;
                }
            }
            return data;
        }

        private void CtiHlavicku()
        {
            // Reads at most 564 bytes, which covers every header field read below; files shorter
            // than 512 bytes fail the signature check.
            byte[] h = Cti(0, (int)Math.Min(Velikost, 564));
            if (h.Length < 512 || h[0] != '!' || h[1] != 'B' || h[2] != 'D' || h[3] != 'N')
                throw new PstException("Nejde o datový soubor Outlooku (chybí podpis !BDN).");

            // The 16-bit version at offset 10 selects the header layout: 14/15 use 32-bit IDs,
            // 21–23 use 64-bit IDs, and 36 is refused explicitly.
            VerzeFormatu = BitConverter.ToUInt16(h, 10);

            if (VerzeFormatu == 14 || VerzeFormatu == 15)          // ANSI, Outlook 97–2002
            {
                Unicode = false;
                // The ANSI layout stores four 32-bit root values, which are widened into the ulong
                // fields.
                bidNbtRoot = BitConverter.ToUInt32(h, 184);
                ibNbtRoot = BitConverter.ToUInt32(h, 188);
                bidBbtRoot = BitConverter.ToUInt32(h, 192);
                ibBbtRoot = BitConverter.ToUInt32(h, 196);
                Sifrovani = h[461];
            }
            else if (VerzeFormatu >= 21 && VerzeFormatu <= 23)     // Unicode, Outlook 2003 a mladší
            {
                Unicode = true;
                bidNbtRoot = BitConverter.ToUInt64(h, 216);
                ibNbtRoot = BitConverter.ToUInt64(h, 224);
                bidBbtRoot = BitConverter.ToUInt64(h, 232);
                ibBbtRoot = BitConverter.ToUInt64(h, 240);
                Sifrovani = h[513];
            }
            else if (VerzeFormatu == 36)
            {
                throw new PstException("Soubor používá formát se stránkami 4 kB (typicky OST z novějšího Exchange). " +
                                       "Tuto variantu verze 0.1 zatím neumí.");
            }
            else
            {
                throw new PstException("Neznámá verze formátu PST (" + VerzeFormatu.ToString() + ").");
            }

            // Dekoduj handles only modes 1 and 2 (0 means no encoding), so unknown modes stop
            // opening here instead of producing undecoded data later.
            if (Sifrovani > 2)
                throw new PstException("Neznámý způsob kódování dat (" + Sifrovani.ToString() + ").");
        }

        // ------------------------------------------------------------------
        // stránky

        private byte[] Stranka(ulong offset)
        {
            // Pages are cached by file offset. The file read happens outside the lock, so two
            // threads can both read the same page; the later store replaces the earlier one.
            byte[] s;
            lock (stranky)
            {
                if (stranky.TryGetValue(offset, out s))
                    return s;
            }
            s = Cti(offset, 512);
            lock (stranky)
            {
                // Memory is bounded crudely: past 20000 pages (20000 × 512 = about 10 MB) the
                // whole cache is dropped rather than evicting selectively.
                if (stranky.Count > 20000)
                    stranky.Clear();
                stranky[offset] = s;
            }
            return s;
        }

        /// <summary>
        /// The trailer positions differ by layout. Entry count, entry size, tree level and page
        /// type sit at bytes 488/490/491/496 in Unicode pages and at 496/498/499/500 in ANSI pages.
        /// The entry table starts at byte 0.
        /// </summary>
        private void HlavickaStranky(byte[] p, out int cEnt, out int cbEnt, out int cLevel, out int ptype)
        {
            if (Unicode)
            {
                cEnt = p[488]; cbEnt = p[490]; cLevel = p[491]; ptype = p[496];
            }
            else
            {
                cEnt = p[496]; cbEnt = p[498]; cLevel = p[499]; ptype = p[500];
            }
        }

        /// <summary>
        /// IDs are 8 bytes in Unicode files and 4 in ANSI files; a 4-byte value is zero-extended to
        /// ulong.
        /// </summary>
        private ulong CtiId(byte[] b, int o)
        {
            return Unicode ? BitConverter.ToUInt64(b, o) : BitConverter.ToUInt32(b, o);
        }

        private int VelId { get { return Unicode ? 8 : 4; } }

        /// <summary>
        /// Trailer at the end of each data block, 16 or 12 bytes. MaxDataBloku is therefore 8192 −
        /// 16 = 8176 in Unicode files and 8180 in ANSI files.
        /// </summary>
        private int TrailerBloku { get { return Unicode ? 16 : 12; } }

        public int MaxDataBloku { get { return 8192 - TrailerBloku; } }

        // ------------------------------------------------------------------
        // rejstřík NBT – položky (uzly)

        public Dictionary<uint, NbtEntry> Uzly
        {
            get
            {
                // The whole NBT is walked on first access, and the field is assigned only after
                // the walk finishes.
                if (uzly == null)
                {
                    Dictionary<uint, NbtEntry> d = new Dictionary<uint, NbtEntry>();
                    ProjdiNbt(ibNbtRoot, d, 0);
                    uzly = d;
                }
                return uzly;
            }
        }

        private void ProjdiNbt(ulong offset, Dictionary<uint, NbtEntry> d, int hloubka)
        {
            // The depth cap of 16 stops cyclic or corrupt level fields from recursing without end;
            // the branch is dropped with a warning.
            if (hloubka > 16)
            {
                varovani.Add("NBT: příliš hluboký strom, větev přeskočena.");
                return;
            }
            byte[] p;
            try
            {
                // An unreadable page loses only its own branch, and collection continues with its
                // siblings.
                p = Stranka(offset);
            }
            catch (Exception e)
            {
                varovani.Add("NBT: stránku na " + offset.ToString() + " nejde přečíst: " + e.Message);
                return;
            }
            int cEnt, cbEnt, cLevel, ptype;
            HlavickaStranky(p, out cEnt, out cbEnt, out cLevel, out ptype);
            // NBT pages must carry type 0x81; Blok checks BBT pages for 0x80 instead.
            if (ptype != 0x81)
            {
                varovani.Add("NBT: stránka na " + offset.ToString() + " má neočekávaný typ 0x" + ptype.ToString("X2") + ".");
                return;
            }
            int tabulka = Unicode ? 488 : 496;     // kde začíná trailer
            // Entries must fit before the trailer. In a Unicode page, 20 entries of 24 bytes (480)
            // pass the 488 limit, while 21 entries (504) are rejected.
            if (cbEnt <= 0 || cEnt * cbEnt > tabulka)
            {
                varovani.Add("NBT: poškozená stránka na " + offset.ToString() + ".");
                return;
            }
            int velId = VelId;
            for (int i = 0; i < cEnt; i++)
            {
                int o = i * cbEnt;
                if (cLevel > 0)
                {
                    // In an intermediate page, the child page's file offset follows two ID-sized
                    // fields, at byte 16 of the entry in Unicode files and byte 8 in ANSI files;
                    // children are visited in table order.
                    ulong kam = CtiId(p, o + velId + velId);
                    ProjdiNbt(kam, d, hloubka + 1);
                }
                else
                {
                    NbtEntry e = new NbtEntry();
                    // Leaf entry layout: the NID truncated to 32 bits, the data BID, the subnode
                    // BID, then a 32-bit parent NID. Each ID field is VelId bytes wide.
                    e.Nid = (uint)CtiId(p, o);
                    e.BidData = CtiId(p, o + velId);
                    e.BidSub = CtiId(p, o + 2 * velId);
                    e.NidParent = BitConverter.ToUInt32(p, o + 3 * velId);
                    // A later entry with the same NID overwrites the earlier one.
                    d[e.Nid] = e;
                }
            }
        }

        public NbtEntry Uzel(uint nid)
        {
            NbtEntry e;
            // Unknown NIDs return null instead of throwing; the first call triggers the full NBT
            // walk.
            if (!Uzly.TryGetValue(nid, out e))
                return null;
            return e;
        }

        // ------------------------------------------------------------------
        // rejstřík BBT – bloky

        public BbtEntry Blok(ulong bid)
        {
            // Clearing bit 0 makes BIDs that differ only in that bit resolve to the same entry.
            // The leaf keys below get the same mask, and the masked value is the cache key.
            bid &= ~(ulong)1;          // bit 0 se při hledání v rejstříku nebere v úvahu
            BbtEntry hotovo;
            lock (bbtCache)
            {
                if (bbtCache.TryGetValue(bid, out hotovo))
                    return hotovo;
            }

            ulong ib = ibBbtRoot;
            int velId = VelId;
            // Descent is limited to 16 levels; hitting the limit returns null.
            for (int hloubka = 0; hloubka < 16; hloubka++)
            {
                byte[] p = Stranka(ib);
                int cEnt, cbEnt, cLevel, ptype;
                HlavickaStranky(p, out cEnt, out cbEnt, out cLevel, out ptype);
                // Unlike the NBT walk, a wrong page type here throws rather than adding a warning,
                // and page read errors also propagate.
                if (ptype != 0x80)
                    throw new PstException("BBT: neočekávaný typ stránky.");
                if (cLevel > 0)
                {
                    // vnitřní uzel – najdi poslední položku, která je <= bid
                    int vhodna = -1;
                    // Keys must be ascending: the loop keeps the last key ≤ bid and stops at the
                    // first larger one. With keys 0x10, 0x40, 0x90 and bid 0x44, the 0x40 entry is
                    // followed; a bid below 0x10 returns null.
                    for (int i = 0; i < cEnt; i++)
                    {
                        ulong b = CtiId(p, i * cbEnt);
                        if (b <= bid)
                            vhodna = i;
                        else
                            break;
                    }
                    if (vhodna < 0)
                        return null;
                    // The child page offset follows the key and a second ID field, just as in NBT
                    // intermediate entries.
                    ib = CtiId(p, vhodna * cbEnt + velId + velId);
                    continue;
                }
                // Leaf pages are scanned linearly; no matching key means the block is absent and
                // null is returned.
                for (int i = 0; i < cEnt; i++)
                {
                    int o = i * cbEnt;
                    ulong kliceBid = CtiId(p, o) & ~(ulong)1;
                    if (kliceBid == bid)
                    {
                        BbtEntry e = new BbtEntry();
                        e.Bid = kliceBid;
                        // The leaf entry holds BID, file offset, then a 16-bit size; that size is
                        // the exact byte count CtiBlok reads.
                        e.Offset = CtiId(p, o + velId);
                        e.Velikost = BitConverter.ToUInt16(p, o + velId + velId);
                        lock (bbtCache)
                        {
                            // Same wholesale reset as the page cache, triggered past 50000
                            // entries.
                            if (bbtCache.Count > 50000)
                                bbtCache.Clear();
                            bbtCache[bid] = e;
                        }
                        return e;
                    }
                }
                return null;
            }
            return null;
        }

        /// <summary>Bit 1 v ID bloku říká, zda je blok interní (obsahuje uzly), nebo zda jsou v něm koncová data.</summary>
        private static bool JeInterni(ulong bid)
        {
            // Tests bit 1 (value 2). For example, BID 0x26 has it set and is internal, while 0x24
            // does not.
            return (bid & 0x2) != 0;
        }

        /// <summary>Přečte blok; koncové (neinterní) bloky rovnou dekóduje.</summary>
        public byte[] CtiBlok(ulong bid)
        {
            // A missing BBT entry throws here, so callers that want to tolerate gaps must catch
            // PstException.
            BbtEntry e = Blok(bid);
            if (e == null)
                throw new PstException("Blok 0x" + bid.ToString("X") + " v souboru chybí.");

            byte[] d = Cti(e.Offset, e.Velikost);
            // Internal blocks hold ID lists and are returned raw. Only leaf blocks pass through
            // Dekoduj, keyed by the low 32 bits of their BID.
            if (!JeInterni(bid))
                Dekoduj(d, (uint)bid);
            return d;
        }

        private void Dekoduj(byte[] d, uint klic)
        {
            if (Sifrovani == 1)        // komprimovatelné šifrování
            {
                // Mode 1 is a pure byte substitution through one 256-entry table and ignores the
                // key.
                byte[] t = Kodovani.Compressible;
                for (int i = 0; i < d.Length; i++)
                    d[i] = t[d[i]];
            }
            else if (Sifrovani == 2)   // silné šifrování permutací
            {
                // Mode 2 builds a starting key by XORing the high and low 16-bit halves; key
                // 0x00010024 gives 0x0001 ^ 0x0024 = 0x0025. k then increments per byte, so each
                // position uses a different key.
                int k = (int)(((klic & 0xFFFF0000u) >> 16) ^ (klic & 0xFFFF));
                byte[] t1 = Kodovani.High1, t2 = Kodovani.High2, t3 = Kodovani.Compressible;
                for (int i = 0; i < d.Length; i++)
                {
                    byte k0 = (byte)(k & 0xFF);
                    byte k1 = (byte)(k >> 8);
                    int b = d[i];
                    // The steps run in a fixed order: add k0, look up, add k1, look up, subtract
                    // k1, look up, subtract k0. Masking to 0..255 before each lookup keeps the
                    // table index in range.
                    b = unchecked(b + k0);
                    b = t1[b & 0xFF];
                    b = unchecked(b + k1);
                    b = t2[b & 0xFF];
                    b = unchecked(b - k1);
                    b = t3[b & 0xFF];
                    b = unchecked(b - k0);
                    d[i] = (byte)b;
                    k++;
                }
            }
        }

        // ------------------------------------------------------------------
        // bloky s daty (datový strom)

        /// <summary>Vrátí data jako posloupnost bloků (list koncových bloků v pořadí). Interní bloky (XBLOK) se rozbalí.</summary>
        public List<byte[]> CtiDataBloky(ulong bid)
        {
            List<byte[]> vysledek = new List<byte[]>();
            // BID 0 means no data and yields an empty list without touching the BBT.
            if (bid == 0)
                return vysledek;
            PridejBloky(bid, vysledek, 0);
            return vysledek;
        }

        private void PridejBloky(ulong bid, List<byte[]> vysledek, int hloubka)
        {
            // Each block is read and decoded through CtiBlok. Leaf blocks are appended in
            // depth-first order, which keeps the data's byte order.
            byte[] d = CtiBlok(bid);
            if (!JeInterni(bid))
            {
                vysledek.Add(d);
                return;
            }
            // interní blok: XBLOCK nebo XXBLOCK (typ 0x01)
            if (hloubka > 2 || d.Length < 8 || d[0] != 0x01)
                throw new PstException("Poškozený datový strom (blok 0x" + bid.ToString("X") + ").");
            // An internal block must start with type byte 0x01, and at most three levels (depths
            // 0–2) are accepted. The entry count is the 16-bit field at offset 2, and child BIDs
            // follow from offset 8.
            int cEnt = BitConverter.ToUInt16(d, 2);
            int velId = VelId;
            for (int i = 0; i < cEnt; i++)
            {
                int o = 8 + i * velId;
                // Entries that would run past the block end are ignored instead of throwing.
                if (o + velId > d.Length)
                    break;
                ulong nebid = CtiId(d, o);
                PridejBloky(nebid, vysledek, hloubka + 1);
            }
        }

        /// <summary>Vrátí data celé posloupnosti bloků sloučená do jednoho pole.</summary>
        public byte[] CtiData(ulong bid)
        {
            List<byte[]> bloky = CtiDataBloky(bid);
            // A single block is returned as-is without copying. Otherwise all blocks are
            // concatenated; blocks of 8176 and 100 bytes give one 8276-byte array.
            if (bloky.Count == 1)
                return bloky[0];
            int celkem = 0;
            foreach (byte[] b in bloky) celkem += b.Length;
            byte[] vse = new byte[celkem];
            int pos = 0;
            foreach (byte[] b in bloky)
            {
                Buffer.BlockCopy(b, 0, vse, pos, b.Length);
                pos += b.Length;
            }
            return vse;
        }

        // ------------------------------------------------------------------
        // podstrom uzlu

        /// <summary>Projde podstrom uzlu a vrátí mapu jeho dětských uzlů.</summary>
        public Dictionary<uint, SubNode> CtiPodstrom(ulong bidSub)
        {
            Dictionary<uint, SubNode> vysledek = new Dictionary<uint, SubNode>();
            // BID 0 means the node has no subnodes, so an empty map is returned.
            if (bidSub == 0)
                return vysledek;
            PridejPodstrom(bidSub, vysledek, 0);
            return vysledek;
        }

        private void PridejPodstrom(ulong bid, Dictionary<uint, SubNode> d, int hloubka)
        {
            // Past depth 4, descent stops silently, without a warning or an exception.
            if (hloubka > 4)
                return;
            byte[] p = CtiBlok(bid);
            // Subnode blocks must start with type byte 0x02. Byte 1 is the level: 0 for leaf
            // blocks, nonzero for blocks that point to further blocks.
            if (p.Length < 8 || p[0] != 0x02)
                throw new PstException("Poškozený podstrom uzlu.");
            byte index = p[1];
            int cEnt = BitConverter.ToUInt16(p, 2);
            int velId = VelId;
            // Entries start after an 8-byte block header in Unicode files and a 4-byte one in ANSI
            // files.
            int pocatek = Unicode ? 8 : 4;

            if (index == 0)                       // SLBLOCK – listy
            {
                int radek = 3 * velId;            // nid (4/8) + bid_data + bid_sub
                for (int i = 0; i < cEnt; i++)
                {
                    // Rows are 24 bytes in Unicode files, so entry 2 starts at 8 + 2 × 24 = 56.
                    int o = pocatek + i * radek;
                    if (o + radek > p.Length)
                        break;
                    SubNode e = new SubNode();
                    e.Nid = (uint)CtiId(p, o);
                    e.BidData = CtiId(p, o + velId);
                    e.BidSub = CtiId(p, o + 2 * velId);
                    // Entries from every leaf block land in one flat map; a repeated NID keeps the
                    // last one read.
                    d[e.Nid] = e;
                }
            }
            else                                  // SIBLOCK – odkazy na další stránky podstromu
            {
                int radek = 2 * velId;
                for (int i = 0; i < cEnt; i++)
                {
                    int o = pocatek + i * radek;
                    if (o + radek > p.Length)
                        break;
                    // Each row is a key NID followed by the child block BID, and only the BID is
                    // used to recurse.
                    ulong nebid = CtiId(p, o + velId);
                    PridejPodstrom(nebid, d, hloubka + 1);
                }
            }
        }
    }
}
