using System;
using System.Collections.Generic;

namespace PstProhlizec.Pst
{
    /// <summary>
    /// Reads a B-tree stored in a heap: fixed-width keys and data described by a header item.
    /// </summary>
    public static class Bth
    {
        /// <summary>
        /// Projde celý BTH a vrátí dvojice &lt;klíč, hodnota&gt;. Šířku klíče i hodnoty nese
        /// ve hlavičce (v bajtech).
        /// </summary>
        public static List<KeyValuePair<byte[], byte[]>> Zaznamy(Halda h, uint hidHlavicky,
                                                                 out int cbKey, out int cbEnt)
        {
            byte[] hlavicka = h.Polozka(hidHlavicky);
            // The header is at least 8 bytes, starts with the type byte 0xB5 and gives a record
            // of at least one byte, or the walk over the records would never advance.
            if (hlavicka.Length < 8 || hlavicka[0] != 0xB5 || hlavicka[1] + hlavicka[2] == 0)
                throw new PstException("Poškozená hlavička BTH.");
            cbKey = hlavicka[1];
            cbEnt = hlavicka[2];
            int uroven = hlavicka[3];
            uint korenHid = BitConverter.ToUInt32(hlavicka, 4);

            var vysl = new List<KeyValuePair<byte[], byte[]>>();
            // A zero root means an empty tree, so the result is an empty list rather than an
            // error.
            if (korenHid != 0) Projdi(h, korenHid, uroven, cbKey, cbEnt, vysl);
            return vysl;
        }

        private static void Projdi(Halda h, uint hid, int uroven, int cbKey, int cbEnt,
                                   List<KeyValuePair<byte[], byte[]>> v)
        {
            byte[] data = h.Polozka(hid);
            // Level zero pages hold key and data pairs; higher levels hold key and child heap id
            // pairs.
            if (uroven == 0)
            {
                int zaznam = cbKey + cbEnt;
                // A trailing partial record shorter than one full record is ignored.
                for (int o = 0; o + zaznam <= data.Length; o += zaznam)
                {
                    byte[] k = new byte[cbKey], d = new byte[cbEnt];
                    Buffer.BlockCopy(data, o, k, 0, cbKey);
                    Buffer.BlockCopy(data, o + cbKey, d, 0, cbEnt);
                    v.Add(new KeyValuePair<byte[], byte[]>(k, d));
                }
            }
            else
            {
                int zaznam = cbKey + 4; // klíč + HID podřízené stránky
                for (int o = 0; o + zaznam <= data.Length; o += zaznam)
                {
                    uint dite = BitConverter.ToUInt32(data, o + cbKey);
                    // Each child is one level lower, so recursion depth equals the header level.
                    Projdi(h, dite, uroven - 1, cbKey, cbEnt, v);
                }
            }
        }
    }
}
