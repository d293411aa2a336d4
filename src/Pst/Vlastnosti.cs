/*
 * Holds the properties of a message, folder or attachment, keyed by a 16-bit id. Each Hodnota
 * stores a type code and either inline bytes or a reference. Data and DataOdkazu resolve a
 * reference either to a heap item or to a subnode's data. The typed getters then read those bytes
 * by the property's type and return null, instead of throwing, when the id is missing, the type
 * does not match, the data is too short or it cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PstProhlizec.Pst
{
    public class Hodnota
    {
        public ushort Typ;
        /// <summary>Hodnota přímo v položce (pokud se do ní vešla).</summary>
        public byte[] Primo;
        /// <summary>Odkaz: HNID nebo NID.</summary>
        public uint Hnid;
        public bool JeOdkaz;
    }

    /// <summary>
    /// Vlastnosti zprávy, složky nebo přílohy – uložené v haldě nebo v podstromu.
    /// </summary>
    public class Vlastnosti
    {
        protected readonly PstFile pst;
        protected readonly Halda halda;
        protected readonly Dictionary<uint, SubNode> podstrom;

        /// <summary>
        /// Vloz overwrites on a duplicate id, so the last value stored for an id is the one kept.
        /// </summary>
        protected readonly Dictionary<ushort, Hodnota> hodnoty = new Dictionary<ushort, Hodnota>();

        /// <summary>
        /// This encoding is used only for type 0x001E text. It is a public field, so a caller can
        /// replace it before reading.
        /// </summary>
        public Encoding Kodovani8bit = Encoding.Default;

        public Vlastnosti(PstFile pst, Halda halda, Dictionary<uint, SubNode> podstrom)
        {
            this.pst = pst;
            this.halda = halda;
            this.podstrom = podstrom;
        }

        public IEnumerable<ushort> Id { get { return hodnoty.Keys; } }
        public bool Ma(ushort id) { return hodnoty.ContainsKey(id); }
        public Dictionary<uint, SubNode> Podstrom { get { return podstrom; } }

        public Hodnota Hodnota(ushort id) { Hodnota v; return hodnoty.TryGetValue(id, out v) ? v : null; }

        /// <summary>Vloží hodnotu (nebo ji nahradí).</summary>
        public void Vloz(ushort id, Hodnota h) { hodnoty[id] = h; }

        /// <summary>Surová data vlastnosti, včetně těch uložených v podřízeném uzlu.</summary>
        public byte[] Data(ushort id)
        {
            Hodnota v = Hodnota(id);
            if (v == null) return null;
            return v.JeOdkaz ? DataOdkazu(v.Hnid) : v.Primo;
        }

        public byte[] DataOdkazu(uint hnid)
        {
            if (hnid == 0) return new byte[0];
            // A reference whose low five bits are zero is resolved as an HID in the heap, the same
            // rule Halda.Polozka checks. Any other reference is looked up in the subnode table,
            // and if it is not there the method throws.
            if ((hnid & 0x1F) == 0) return halda.Polozka(hnid);
            SubNode u;
            if (podstrom != null && podstrom.TryGetValue(hnid, out u))
                return pst.CtiData(u.BidData);
            throw new PstException("Podřízený uzel 0x" + hnid.ToString("X") + " chybí.");
        }

        public string Text(ushort id)
        {
            Hodnota v = Hodnota(id);
            if (v == null) return null;
            byte[] d;
            // Errors in resolving the data are turned into null here and in the other typed
            // getters, so a broken reference looks the same as an absent property.
            try { d = Data(id); } catch { return null; }
            if (d == null) return null;
            // Text ends at the first NUL character, so trailing terminators and anything after
            // them are dropped.
            if (v.Typ == 0x001F) return OrizniNulu(Encoding.Unicode.GetString(d));
            if (v.Typ == 0x001E) return OrizniNulu(Kodovani8bit.GetString(d));
            return null;
        }

        private static string OrizniNulu(string s)
        {
            int i = s.IndexOf('\0');
            return i < 0 ? s : s.Substring(0, i);
        }

        /// <summary>Číselná hodnota libovolného celočíselného typu.</summary>
        public long? Cislo(ushort id)
        {
            Hodnota v = Hodnota(id);
            if (v == null) return null;
            byte[] d;
            try { d = Data(id); } catch { return null; }
            if (d == null) return null;
            // Each integer type needs its full width, and shorter data gives null. For 0x000B any
            // nonzero first byte gives 1.
            switch (v.Typ)
            {
                case 0x0002: return d.Length >= 2 ? BitConverter.ToInt16(d, 0) : (long?)null;
                case 0x0003: return d.Length >= 4 ? BitConverter.ToInt32(d, 0) : (long?)null;
                case 0x000A: return d.Length >= 4 ? BitConverter.ToInt32(d, 0) : (long?)null;
                case 0x000B: return d.Length >= 1 ? (d[0] != 0 ? 1L : 0L) : (long?)null;
                case 0x0014: return d.Length >= 8 ? BitConverter.ToInt64(d, 0) : (long?)null;
                default: return null;
            }
        }

        /// <summary>Desetinná hodnota (typ 0x0005 i 0x0004).</summary>
        public double? Desetinne(ushort id)
        {
            Hodnota v = Hodnota(id);
            if (v == null) return null;
            byte[] d;
            try { d = Data(id); } catch { return null; }
            if (d == null) return null;
            if (v.Typ == 0x0005 && d.Length >= 8) return BitConverter.ToDouble(d, 0);
            if (v.Typ == 0x0004 && d.Length >= 4) return BitConverter.ToSingle(d, 0);
            // For other types the method falls back to Cislo, so integer properties also come back
            // as doubles.
            long? n = Cislo(id);
            return n == null ? (double?)null : n.Value;
        }

        public bool Ano(ushort id) { long? n = Cislo(id); return n != null && n.Value != 0; }

        public DateTime? Datum(ushort id)
        {
            Hodnota v = Hodnota(id);
            if (v == null || v.Typ != 0x0040) return null;
            byte[] d;
            try { d = Data(id); } catch { return null; }
            if (d == null || d.Length < 8) return null;
            long ft = BitConverter.ToInt64(d, 0);
            // A value of zero or below, or at or above this bound, is treated as absent.
            // FromFileTimeUtc can still throw, and that is also turned into null; a valid result
            // is converted to local time.
            if (ft <= 0 || ft >= 2650467743990000000L) return null; // mimo rozsah platných dat
            try { return DateTime.FromFileTimeUtc(ft).ToLocalTime(); } catch { return null; }
        }

        public byte[] Binarni(ushort id)
        {
            Hodnota v = Hodnota(id);
            if (v == null) return null;
            try { return Data(id); } catch { return null; }
        }
    }
}
