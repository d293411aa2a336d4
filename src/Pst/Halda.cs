/*
 * Reads items out of a node's heap blocks by HID. The constructor checks the first block's header
 * and takes a client signature byte and a root HID from it. Polozka splits an HID into a block
 * number and an item index, then uses that block's offset map to copy out the item's bytes.
 */
using System;
using System.Collections.Generic;

namespace PstProhlizec.Pst
{
    /// <summary>
    /// Halda podstromu – položky z ní se nečtou podle blokových ID, ale podle HID.
    /// </summary>
    public class Halda
    {
        private readonly List<byte[]> bloky;
        public int KlientskyPodpis { get; private set; }
        /// <summary>Kořen uživatelských vlastností v haldě.</summary>
        public uint UzivatelskyKoren { get; private set; }

        public Halda(List<byte[]> bloky)
        {
            this.bloky = bloky;
            // The first block must hold at least 12 bytes, because the header fields read below
            // end at offset 8 and a shorter block cannot be a valid header.
            if (bloky.Count == 0 || bloky[0].Length < 12)
                throw new PstException("Prázdná halda uzlu.");
            byte[] h = bloky[0];
            if (h[2] != 0xEC) throw new PstException("Halda uzlu nemá platný podpis.");
            KlientskyPodpis = h[3];
            UzivatelskyKoren = BitConverter.ToUInt32(h, 4);
        }

        /// <summary>Vrací položku podle HID. HID 0x00000000 je prázdná hodnota.</summary>
        public byte[] Polozka(uint hid)
        {
            if (hid == 0) return new byte[0];
            if ((hid & 0x1F) != 0) throw new PstException("Odkaz 0x" + hid.ToString("X") + " není HID.");
            // Bits 0–4 must be zero, bits 5–15 give the 1-based item index and the bits from 16 up
            // give the block. For example, HID 0x40 gives index 2 in block 0.
            int index = (int)(hid >> 5) & 0x7FF;
            int blok = (int)(hid >> 16);
            if (blok >= bloky.Count || index == 0)
                throw new PstException("HID 0x" + hid.ToString("X") + " mimo haldu.");
            byte[] b = bloky[blok];
            int mapa = BitConverter.ToUInt16(b, 0);
            if (mapa + 4 > b.Length) throw new PstException("Poškozená mapa haldy.");
            int pocet = BitConverter.ToUInt16(b, mapa);
            if (index > pocet)
                throw new PstException("HID 0x" + hid.ToString("X") + " odkazuje na neexistující položku.");
            // Item i runs from the offset in map entry i−1 up to the offset in entry i, so index 2
            // spans the 16-bit offsets stored at mapa+6 and mapa+8.
            int od = BitConverter.ToUInt16(b, mapa + 4 + (index - 1) * 2);
            int doDo = BitConverter.ToUInt16(b, mapa + 4 + index * 2);
            if (doDo < od || doDo > b.Length) throw new PstException("Poškozená položka haldy.");
            byte[] vysl = new byte[doDo - od];
            Buffer.BlockCopy(b, od, vysl, 0, vysl.Length);
            return vysl;
        }
    }
}
