/*
 * Decodes a PST table context from a heap built over a node's data blocks into a list of
 * RadekTabulky rows, each holding its column values by property ID. The header item at the heap's
 * user root gives the column count, the presence-bitmap offset, the row size, the row-index B-tree
 * and the location of the row data, and the column descriptors follow it. Rows come out in the
 * order of their stored row numbers. Each value is either copied bytes or a reference that the row
 * resolves later through the heap and the subnode map.
 */
using System;
using System.Collections.Generic;

namespace PstProhlizec.Pst {
    /// <summary>
    /// Table Context (TC) – tabulka s pevně danými sloupci a libovolným počtem řádků.
    /// Používá se pro obsah složek (řádky = zprávy), hierarchii, adresář apod.
    /// </summary>
    public static class TableContext {
        /// <summary>
        /// Načte tabulku z datových bloků uzlu a jeho podstromu.
        /// </summary>
        public static List<RadekTabulky> Nacti(PstFile pst, List<byte[]> bloky, Dictionary<uint, SubNode> podstrom) {
            var h = new Halda(bloky);
            if (h.KlientskyPodpis != 0x7C)
                throw new PstException("Uzel není tabulka (TC).");
            byte[] p = h.Polozka(h.UzivatelskyKoren); // hlavička TC: ib 22
            if (p.Length < 22 || p[0] != 0x7C) throw new PstException("Poškozená hlavička tabulky.");

            // Each column descriptor is 8 bytes long, starting at offset 22, and descriptors past
            // the end of the item are dropped.
            int cColDesc = p[1];
            int ibBitmapa = BitConverter.ToUInt16(p, 6); // začátek bitové mapy přítomných sloupců v řádku
            int ibEnd = BitConverter.ToUInt16(p, 8);     // konec dat jednoho řádku (velikost řádku)
            uint hidRow = BitConverter.ToUInt32(p, 10);
            uint hnidRows = BitConverter.ToUInt32(p, 14);

            // Popis sloupců (každý 8 bajtů).
            var sloupce = new List<Sloupec>();
            for (int i = 0; i < cColDesc; i++) {
                int o = 22 + i * 8;
                if (o + 8 > p.Length) break;
                var s = new Sloupec();
                // The tag holds the property type in its low 16 bits and the property ID in its
                // high 16 bits.
                uint tagTyp = BitConverter.ToUInt32(p, o);
                s.Typ = (ushort)(tagTyp & 0xFFFF);
                s.Id = (ushort)(tagTyp >> 16);
                s.Ib = BitConverter.ToUInt16(p, o + 4);
                s.Cb = p[o + 6];
                s.IBit = p[o + 7];
                sloupce.Add(s);
            }

            // Mapa ID řádku → index řádku.
            var radky = new List<KeyValuePair<uint, int>>(); // id → pořadí řádku
            if (hidRow != 0) {
                int sirkaKlice, sirkaHodnoty;
                // The row-index tree maps each row ID to a row number, read as 4 or 2 bytes
                // depending on the tree's value width.
                foreach (var par in Bth.Zaznamy(h, hidRow, out sirkaKlice, out sirkaHodnoty)) {
                    uint id = BitConverter.ToUInt32(par.Key, 0);
                    int poradi = sirkaHodnoty >= 4 ? (int)BitConverter.ToUInt32(par.Value, 0)
                                         : BitConverter.ToUInt16(par.Value, 0);
                    radky.Add(new KeyValuePair<uint, int>(id, poradi));
                }
            }
            // Sorting by row number makes the output follow the physical row order rather than the
            // B-tree key order.
            radky.Sort((a, b) => a.Value.CompareTo(b.Value));

            var vysledek = new List<RadekTabulky>();
            // Missing row data, a zero row size or an empty index gives an empty table rather than
            // an error.
            if (hnidRows == 0 || ibEnd <= 0 || radky.Count == 0)
                return vysledek;

            // Datové bloky řádků.
            List<byte[]> blokyRadku;
            int poBloku; // počet řádků v jednom bloku (>=1)
            // A reference with zero in its low five bits is a heap item holding all rows in one
            // block. Otherwise it names a subnode whose blocks each hold a whole number of rows.
            // For example, if MaxDataBloku were 8000 and a row were 100 bytes, 80 rows would fit
            // per block, so row 200 would be in block 2 at offset 40*100 = 4000.
            if ((hnidRows & 0x1F) == 0) {
                blokyRadku = new List<byte[]> { h.Polozka(hnidRows) };
                poBloku = int.MaxValue;
            } else {
                SubNode sn;
                if (!podstrom.TryGetValue(hnidRows, out sn))
                    throw new PstException("Řádky tabulky chybí.");
                blokyRadku = pst.CtiDataBloky(sn.BidData);
                poBloku = pst.MaxDataBloku / ibEnd;
                // A row larger than a block still gets one row per block instead of a division
                // result of zero.
                if (poBloku <= 0) poBloku = 1;
            }

            foreach (var rad in radky) {
                int blok = poBloku == int.MaxValue ? 0 : rad.Value / poBloku;
                int ibRadku = (poBloku == int.MaxValue ? rad.Value : rad.Value % poBloku) * ibEnd;
                // A row outside the loaded blocks is skipped without an error.
                if (blok >= blokyRadku.Count || ibRadku + ibEnd > blokyRadku[blok].Length) continue;
                byte[] data = blokyRadku[blok];

                var r = new RadekTabulky(pst, h, podstrom);
                r.IdRadku = rad.Key;
                foreach (var s in sloupce) {
                    // The presence bitmap is read most significant bit first, so IBit 10 is byte 1
                    // with mask 0x20.
                    int oBit = ibRadku + ibBitmapa + s.IBit / 8;
                    if (oBit >= data.Length) continue;
                    if ((data[oBit] & (1 << (7 - s.IBit % 8))) == 0) continue; // sloupec chybí
                    // A column reaching past the row size is ignored.
                    if (s.Ib + s.Cb > ibEnd) continue;
                    var hod = new Hodnota();
                    hod.Typ = s.Typ;
                    // For these types the row stores a 4-byte heap or subnode reference instead of
                    // the value itself.
                    if (JeOdkazVTabulce(s.Typ)) {
                        hod.JeOdkaz = true;
                        hod.Hnid = BitConverter.ToUInt32(data, ibRadku + s.Ib);
                    } else {
                        hod.Primo = new byte[s.Cb];
                        Buffer.BlockCopy(data, ibRadku + s.Ib, hod.Primo, 0, s.Cb);
                    }
                    r.Vloz(s.Id, hod);
                }
                vysledek.Add(r);
            }
            return vysledek;
        }

        public static List<RadekTabulky> NactiUzel(PstFile pst, ulong bidData, ulong bidSub) {
            return Nacti(pst, pst.CtiDataBloky(bidData), pst.CtiPodstrom(bidSub));
        }

        static bool JeOdkazVTabulce(ushort typ) {
            if ((typ & 0x1000) != 0) return true; // vícehodnotové typy
            return typ == 0x001F ||
                   typ == 0x001E ||
                   typ == 0x0102 ||
                   typ == 0x000D ||
                   typ == 0x0048 ||
                   typ == 0x00FB ||
                   typ == 0x00FD ||
                   typ == 0x00FE;
        }

        /// <summary>
        /// Ib is the value's offset within a row, Cb its width in bytes, and IBit its bit index in
        /// the presence bitmap.
        /// </summary>
        struct Sloupec {
            public ushort Id, Typ;
            public int Ib, Cb, IBit;
        }
    }
}
