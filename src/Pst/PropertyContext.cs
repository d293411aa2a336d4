using System;
using System.Collections.Generic;
using System.Text;

namespace PstProhlizec.Pst {
    /// <summary>
    /// Property Context (PC) – sada vlastností jednoho objektu (zpráva, složka, příloha).
    /// Hodnoty s pevnou velikostí (≤ 4 bajty) jsou uložené přímo v položce, větší hodnoty
    /// jsou odkazem (HNID/NID) na haldě nebo v podstromu.
    /// </summary>
    public class PropertyContext : Vlastnosti {
        /// <summary>
        /// Builds the property set from a heap whose client signature must be 0xBC; each BTH record
        /// has a 2-byte property ID key and a 6-byte value: 2-byte type then 4 bytes of data or
        /// reference.
        /// </summary>
        public PropertyContext(PstFile pst, List<byte[]> bloky, Dictionary<uint, SubNode> podstrom)
            : base(pst, new Halda(bloky), podstrom) {
            if (halda.KlientskyPodpis != 0xBC)
                throw new PstException("Uzel není sada vlastností (PC).");
            int ka, kh;
            var zaznamy = Bth.Zaznamy(halda, halda.UzivatelskyKoren, out ka, out kh);
            foreach (var par in zaznamy) {
                // Checked per record, so a property set with no records is accepted even when its
                // key and value sizes differ from 2 and 6.
                if (ka != 2 || kh != 6) throw new PstException("Neočekávaný tvar PC.");
                ushort id = BitConverter.ToUInt16(par.Key, 0);
                var h = new Hodnota();
                h.Typ = BitConverter.ToUInt16(par.Value, 0);
                uint v = BitConverter.ToUInt32(par.Value, 2);
                // Types that fit in four bytes keep the value inline; every other type is read
                // later through the 4-byte HNID, on the heap or in the subnode tree.
                if (PevnyDo4(h.Typ)) {
                    // Always four bytes, even for 2-byte or boolean types, so readers must take
                    // only the low bytes they need.
                    h.Primo = BitConverter.GetBytes(v);
                } else {
                    h.JeOdkaz = true;
                    h.Hnid = v;
                }
                // A repeated property ID overwrites the earlier one, so the last record wins.
                hodnoty[id] = h;
            }
        }

        public static PropertyContext Nacti(PstFile pst, ulong bidData, ulong bidSub) {
            return new PropertyContext(pst, pst.CtiDataBloky(bidData), pst.CtiPodstrom(bidSub));
        }

        static bool PevnyDo4(ushort typ) {
            return typ == 0x0002 || typ == 0x0003 ||
                   typ == 0x0004 || typ == 0x000A ||
                   typ == 0x000B;
        }
    }

    /// <summary>
    /// Jeden řádek tabulky (Table Context) – sada vlastností, kterou lze číst stejně
    /// jako sadu vlastností jednoho objektu.
    /// </summary>
    public class RadekTabulky : Vlastnosti {
        /// <summary>ID řádku (pro zprávy v tabulkách obsahu složky je to NID zprávy).</summary>
        public uint IdRadku;

        public RadekTabulky(PstFile pst, Halda h, Dictionary<uint, SubNode> p)
            : base(pst, h, p) { }
    }
}
