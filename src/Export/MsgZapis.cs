/*
 * Builds an MSG compound file from one PST message as a tree of CfbUzel storages and streams. Uloz
 * reads the message's property context and hands it to ZapisZpravu. ZapisZpravu adds recipient and
 * attachment storages, recursing into embedded messages, and then writes the object's own
 * properties through ZapisVlastnosti. A single Jmena instance is shared by the whole tree, so
 * every object gets the same 0x8000-based IDs for a given named property. ZapisJmena runs after
 * all objects are written, because the mapping grows only as named properties are met, and
 * Cfb.Zapis then serialises the finished tree to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PstProhlizec.Pst;

namespace PstProhlizec.Export
{
    // Export zprávy z PST do MSG (MS OLE Compound File).
    public static class MsgZapis
    {
        /// <summary>
        /// bidData and bidSub locate the message's data blocks and subnode tree; the file at cesta
        /// is created or overwritten.
        /// </summary>
        public static void Uloz(PstFile pst, ulong bidData, ulong bidSub, string cesta)
        {
            Jmena jm = new Jmena(pst.Jmena);
            CfbUzel koren = new CfbUzel(); koren.JeUloziste = true; koren.Jmeno = "Root Entry";
            // hlavni is true here, so the top-level properties stream gets the 32-byte header and
            // PidTagStoreSupportMask; embedded messages are written with false.
            ZapisZpravu(pst, PropertyContext.Nacti(pst, bidData, bidSub), koren, jm, true, 0);
            // Must follow ZapisZpravu, because Jmena collects names only while properties are
            // being written.
            ZapisJmena(koren, jm);
            using (FileStream fs = new FileStream(cesta, FileMode.Create, FileAccess.Write))
                Cfb.Zapis(koren, fs);
        }

        /// <summary>
        /// Writes recipients first and attachments second, then the object's own properties last,
        /// because the header needs both final counts.
        /// </summary>
        private static void ZapisZpravu(PstFile pst, PropertyContext pc, CfbUzel uloziste, Jmena jm, bool hlavni, int hloubka)
        {
            // Caps recursion through embedded messages: depth 11 throws instead of descending
            // further.
            if (hloubka > 10) throw new PstException("Příliš hluboko vnořené zprávy.");
            // Příjemci (§3.2): objekty se jmény __recip_version1.0_#NNNNNNNN
            int prijemcu = 0;
            SubNode snPrijemci;
            if (pc.Podstrom.TryGetValue(0x692, out snPrijemci)) // tabulka příjemců
                foreach (RadekTabulky r in TableContext.Nacti(pst, pst.CtiDataBloky(snPrijemci.BidData), pst.CtiPodstrom(snPrijemci.BidSub)))
                {
                    // Storage names use an 8-digit hex index, e.g. the third recipient gets
                    // "__recip_version1.0_#00000002".
                    CfbUzel prij = uloziste.Uloziste("__recip_version1.0_#" + prijemcu.ToString("X8"));
                    // The running index is passed as the recipient row ID so PidTagRowid can be
                    // added when the row lacks it; an 8-byte zero header is used.
                    ZapisVlastnosti(r, prij, jm, new byte[8], prijemcu, (int?)null, pst);
                    prijemcu++;
                }
            // Přílohy (§3.2): __attach_version1.0_#NNNNNNNN
            List<uint> idPriloh = new List<uint>();
            SubNode snT;
            // Attachment IDs come from the attachment table and then from any subnode whose low 5
            // bits mark an attachment, so a failing table still leaves the fallback list.
            if (pc.Podstrom.TryGetValue(0x671, out snT)) // tabulka příloh
                try { foreach (RadekTabulky r in TableContext.Nacti(pst, pst.CtiDataBloky(snT.BidData), pst.CtiPodstrom(snT.BidSub))) idPriloh.Add(r.IdRadku); }
                catch { }
            // záloha: uzly v podstromu typu 5 (příloha)
            foreach (uint id in pc.Podstrom.Keys)
                if ((id & 0x1F) == PstFile.NID_TYPE_ATTACHMENT && !idPriloh.Contains(id)) idPriloh.Add(id);
            // Counts only attachments actually written, so storage numbers stay contiguous even
            // when an ID is skipped.
            int priloh = 0;
            foreach (uint idRadku in idPriloh)
            {
                SubNode sn;
                // IDs without a subnode are skipped without using up an attachment number.
                if (!pc.Podstrom.TryGetValue(idRadku, out sn)) continue;
                PropertyContext ppc = new PropertyContext(pst, pst.CtiDataBloky(sn.BidData), pst.CtiPodstrom(sn.BidSub));
                CfbUzel pril = uloziste.Uloziste("__attach_version1.0_#" + priloh.ToString("X8"));
                ZapisVlastnosti(ppc, pril, jm, new byte[8], -1, priloh, pst);
                // je-li příloha vložená zpráva, vnoří se jako __substg1.0_3701000D
                Hodnota dat = ppc.Hodnota(Tag.AttachDataBin);
                // Type 13 marks an object value, meaning the attachment holds an embedded message.
                if (dat != null && dat.Typ == 13)
                {
                    uint bid;
                    // Nonzero low 5 bits mean the value is itself a subnode ID; otherwise it is a
                    // heap reference whose first 4 bytes hold that ID.
                    if ((dat.Hnid & 0x1F) != 0) bid = dat.Hnid;
                    else
                    {
                        byte[] odkaz = ppc.DataOdkazu(dat.Hnid);
                        // Data shorter than 4 bytes yields 0.
                        bid = odkaz.Length >= 4 ? BitConverter.ToUInt32(odkaz, 0) : 0;
                    }
                    SubNode snV;
                    // The embedded message is written only if its subnode exists, into a nested
                    // storage, as a non-top-level object one level deeper.
                    if (ppc.Podstrom.TryGetValue(bid, out snV))
                        ZapisZpravu(pst, PropertyContext.Nacti(pst, snV.BidData, snV.BidSub), pril.Uloziste("__substg1.0_3701000D"), jm, false, hloubka + 1);
                }
                priloh++;
            }
            // __properties_version1.0 (§imsg 2.2.3.2)
            byte[] hlav = new byte[hlavni ? 32 : 24];
            BitConverter.GetBytes(prijemcu).CopyTo(hlav, 8);
            BitConverter.GetBytes(priloh).CopyTo(hlav, 12);
            BitConverter.GetBytes(prijemcu).CopyTo(hlav, 16);
            BitConverter.GetBytes(priloh).CopyTo(hlav, 20);
            ZapisVlastnosti(pc, uloziste, jm, hlav, -1, (int?)null, pst);
        }

        // pevná šířka vstupního typu (§2.4.2.3, bez flagu MV): u ostatních je hodnota ulož. jako proud
        private static bool Pevny(ushort typ)
        {
            // Fixed-width types keep their value inside the 8-byte field of the properties entry;
            // every other type, including strings and binaries, is written as its own stream.
            switch (typ)
            {
                case 0x0002: case 0x0003: case 0x0004: // Integer16, Integer32, Floating32
                case 0x0005: case 0x0006: case 0x0007: // Floating64, Currency, FloatingTime
                case 0x000A: case 0x000B: case 0x0014: case 0x0040: // ErrorCode, Boolean, Integer64, Time
                    return true;
                default:
                    return false;
            }
        }

        // ---------------------------------------------------------------- vlastnosti (§imsg 2.2.1)

        private static void ZapisVlastnosti(Vlastnosti v, CfbUzel u, Jmena jm, byte[] hlavicka, int idRadkuPrijemce, int? cisloPrilohy, PstFile pst)
        {
            // Builds the properties stream as the given header followed by one 16-byte entry per
            // property, in ascending PST ID order.
            MemoryStream proudVlastnosti = new MemoryStream();
            proudVlastnosti.Write(hlavicka, 0, hlavicka.Length);
            List<ushort> id = new List<ushort>(v.Id);
            id.Sort();

            bool maRowId = false;

            foreach (ushort pstId in id)
            {
                ushort typ = v.Hodnota(pstId).Typ;
                // Multi-value types (0x1000 flag), object values and the table's row ID/version
                // are left out.
                if ((typ & 0x1000) != 0 || typ == 13 || pstId == 0x67F2 || pstId == 0x67F3)
                    continue; // MV proudy, vnořené objekty a řádkové ID/verze tabulky do MSG nepatří (přílohy se berou zvlášť)
                // Named properties – přeložit na ploché ID vlastnosti (0x8000 + pořadí)
                ushort t = pstId;
                if (pstId >= 0x8000)
                {
                    // Named properties get their 0x8000-based ID from the shared mapping; 0 means
                    // no name is known, so the property is dropped.
                    t = jm.Id(pstId);
                    if (t == 0) continue;
                }
                if (pstId == 0x3000) maRowId = true; // PidTagRowid
                // E.g. ID 0x0037 with type 0x001F gives 0x0037001F, which is also the suffix of
                // its value stream name.
                uint tagTyp = ((uint)t << 16) | typ;
                byte[] d;
                // Values that fail to read or are null produce neither an entry nor a stream.
                try { d = v.Data(pstId); } catch { continue; } // nenačitatelná hodnota -> vynechat
                if (d == null) continue;
                byte[] z = new byte[16];
                BitConverter.GetBytes(tagTyp).CopyTo(z, 0);
                BitConverter.GetBytes(6u).CopyTo(z, 4); // atributy pole (readable+writable)
                if (Pevny(typ))
                {
                    // Copies at most 8 bytes; shorter values such as Integer32 fill the low 4
                    // bytes and the rest stays zero.
                    Buffer.BlockCopy(d, 0, z, 8, Math.Min(8, d.Length));
                }
                else
                {
                    // řetězec/HB/serializovaná data jako proud; 0x1F/0x1E bez koncové nuly
                    byte[] pr = d;
                    int mezera = 0;
                    // The size field counts the stripped data plus one terminator width, e.g. a
                    // UTF-16 string of 10 bytes with terminator is stored as 8 bytes with size 10.
                    if (typ == 0x001F) { pr = BezNuly(d, 2); mezera = 2; }
                    else if (typ == 0x001E) { pr = BezNuly(d, 1); mezera = 1; }
                    BitConverter.GetBytes((uint)(pr.Length + mezera)).CopyTo(z, 8);
                    u.Proud("__substg1.0_" + tagTyp.ToString("X8"), pr);
                }
                proudVlastnosti.Write(z, 0, 16);
            }
            // vlastnosti přílohy, které nejsou v obsahu PC
            if (cisloPrilohy != null)
            {
                // An embedded-message attachment gets an object entry for PidTagAttachDataObject,
                // since the type-13 value itself was skipped in the loop.
                Hodnota dat = v.Hodnota(Tag.AttachDataBin);
                if (dat != null && dat.Typ == 13)
                    proudVlastnosti.Write(Pevna(0x3701000Du, 0xFFFFFFFF), 0, 16); // PidTagAttachDataObject jako objekt (jen u vložených zpráv)
                // PidTagAttachNumber is added only when the attachment has none, using its storage
                // index.
                if (!v.Ma(0x0E21)) // PidTagAttachNumber
                    proudVlastnosti.Write(Pevna(0x0E210003u, (uint)cisloPrilohy), 0, 16);
            }
            // PidTagRowid příjemce, pokud ho řádek tabulky nemá
            if (idRadkuPrijemce >= 0 && !maRowId)
                proudVlastnosti.Write(Pevna(0x30000003u, (uint)idRadkuPrijemce), 0, 16);
            // PidTagStoreSupportMask = STORE_UNICODE_OK, jen u hlavní zprávy
            if (hlavicka.Length == 32 && !v.Ma(0x340D))
                proudVlastnosti.Write(Pevna(0x340D0003u, 0x00040000u), 0, 16);
            // Written after the loop, so all value streams of this object already exist alongside
            // it.
            u.Proud("__properties_version1.0", proudVlastnosti.ToArray());
        }

        /// <summary>
        /// Builds a 16-byte entry with flags 6 and a 4-byte value in the low half of the value
        /// field; the upper 4 bytes stay zero.
        /// </summary>
        private static byte[] Pevna(uint tag, uint hodnota)
        {
            byte[] z = new byte[16];
            BitConverter.GetBytes(tag).CopyTo(z, 0);
            BitConverter.GetBytes(6u).CopyTo(z, 4);
            BitConverter.GetBytes(hodnota).CopyTo(z, 8);
            return z;
        }

        // Bez koncových nulových znaků (§imsg 2.2.3.2.3.1)
        private static byte[] BezNuly(byte[] d, int sirka)
        {
            // Starts at the last whole unit, dropping an odd trailing byte, then trims all-zero
            // units, e.g. 41 00 00 00 with width 2 leaves 41 00.
            int konec = d.Length - (d.Length % sirka);
            while (konec >= sirka)
            {
                bool vse = true;
                for (int i = 0; i < sirka; i++) if (d[konec - sirka + i] != 0) { vse = false; break; }
                if (!vse) break;
                konec -= sirka;
            }
            // Returns the same array when nothing was removed.
            if (konec == d.Length) return d;
            byte[] o = new byte[konec];
            Buffer.BlockCopy(d, 0, o, 0, konec);
            return o;
        }

        // ---------------------------------------------------------------- mapování jmen

        private class Jmena
        {
            /// <summary>
            /// GUIDs other than Mapi and PublicStrings, in order of first use; their position sets
            /// the GUID index written in ZapisJmena.
            /// </summary>
            public readonly List<Guid> Guidy = new List<Guid>();
            /// <summary>
            /// Names in order of first use; the index equals the assigned ID minus 0x8000.
            /// </summary>
            public readonly List<NazevVlastnosti> Nazvy = new List<NazevVlastnosti>();
            public readonly Dictionary<ushort, ushort> Preklad = new Dictionary<ushort, ushort>();
            public readonly MapaJmen Mapa;
            public Jmena(MapaJmen m) { Mapa = m; }

            /// <summary>
            /// Repeated calls for one pstId return the same ID; new names get 0x8000, 0x8001 and so
            /// on, and unknown names return 0 without being cached.
            /// </summary>
            public ushort Id(ushort pstId)
            {
                ushort o;
                if (Preklad.TryGetValue(pstId, out o)) return o;
                NazevVlastnosti nz = Mapa == null ? null : Mapa.Nazev(pstId);
                if (nz == null) return 0;
                o = (ushort)(0x8000 + Nazvy.Count);
                Nazvy.Add(nz);
                if (nz.Sada != Psetid.Mapi && nz.Sada != Psetid.PublicStrings && !Guidy.Contains(nz.Sada)) Guidy.Add(nz.Sada);
                Preklad[pstId] = o;
                return o;
            }
        }

        private static void ZapisJmena(CfbUzel koren, Jmena jm)
        {
            // §imsg 2.2.3.1: StreamGuid = 0x00020102, StreamEntry = 0x00030102, StreamString = 0x00040102
            CfbUzel ulozisteJmen = koren.Uloziste("__nameid_version1.0");
            MemoryStream guidy = new MemoryStream();
            foreach (Guid g in jm.Guidy)
            {
                byte[] b = g.ToByteArray();
                guidy.Write(b, 0, 16);
            }
            // StreamEntry: [0] posun jména ve StreamString nebo LID, [4] index<<16 | GUID<<1 | pojmenovaná
            MemoryStream entry = new MemoryStream();
            MemoryStream etext = new MemoryStream(); // StreamString
            Dictionary<int, MemoryStream> hashe = new Dictionary<int, MemoryStream>(); // StreamEntryStreams
            for (int i = 0; i < jm.Nazvy.Count; i++)
            {
                NazevVlastnosti nz = jm.Nazvy[i];
                // GUID index is 1 for Mapi, 2 for PublicStrings and 3 plus its Guidy position
                // otherwise, so the first custom GUID gets 3.
                int sada = nz.Sada == Psetid.Mapi ? 1 : nz.Sada == Psetid.PublicStrings ? 2 : 3 + jm.Guidy.IndexOf(nz.Sada);
                int nazvany = nz.Jmeno != null ? 1 : 0;
                uint pole;
                uint hash;
                if (nz.Jmeno != null)
                {
                    // Offset of this name's 4-byte length prefix inside the string stream.
                    pole = (uint)etext.Length;
                    byte[] t = Encoding.Unicode.GetBytes(nz.Jmeno);
                    etext.Write(BitConverter.GetBytes((uint)t.Length), 0, 4);
                    etext.Write(t, 0, t.Length);
                    while (etext.Length % 4 != 0) etext.WriteByte(0); // StringStream: 4b zarovnání
                    // String names hash the UTF-16 bytes without terminator; numeric names use the
                    // LID itself as the hash.
                    hash = Crc32(t);
                }
                else { pole = nz.Lid; hash = nz.Lid; }
                // E.g. entry 2, GUID index 3, named: (2<<16)|(3<<1)|1 = 0x00020007.
                uint ident = (uint)((i << 16) | (sada << 1) | nazvany);
                entry.Write(BitConverter.GetBytes(pole), 0, 4);
                entry.Write(BitConverter.GetBytes(ident), 0, 4);
                // StreamEntryStreams: do streamu s indexem (hash mod 31)
                int hs = 0x1000 + (int)((hash ^ (uint)((sada << 1) | nazvany)) % 31u);
                MemoryStream h;
                // Bucket streams are created only when some entry lands in them.
                if (!hashe.TryGetValue(hs, out h)) { h = new MemoryStream(); hashe[hs] = h; }
                h.Write(BitConverter.GetBytes(hash), 0, 4);
                h.Write(BitConverter.GetBytes(ident), 0, 4);
            }
            ulozisteJmen.Proud("__substg1.0_00020102", guidy.ToArray());
            ulozisteJmen.Proud("__substg1.0_00030102", entry.ToArray());
            ulozisteJmen.Proud("__substg1.0_00040102", etext.ToArray());
            foreach (KeyValuePair<int, MemoryStream> kv in hashe)
                ulozisteJmen.Proud("__substg1.0_" + ((uint)((kv.Key << 16) | 0x0102)).ToString("X8"), kv.Value.ToArray());
        }

        /// <summary>
        /// Lookup table built on the first Crc32 call and reused afterwards.
        /// </summary>
        private static uint[] crcTabulka;
        internal static uint Crc32(byte[] d)
        {
            if (crcTabulka == null)
            {
                uint[] t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    // Bitwise reflected CRC-32 step per table entry, eight shifts per byte value.
                    for (int k = 0; k < 8; k++) c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                crcTabulka = t;
            }
            // Starts from 0 and returns without a final inversion.
            uint r = 0;
            foreach (byte b in d) r = crcTabulka[((int)r ^ b) & 0xFF] ^ (r >> 8);
            return r;
        }
    }
}
