/*
 * Opens a PST file, reads the message-store properties (display name, password hash and the entry
 * ID of the folder subtree root) and builds a tree of Slozka objects from the node index. Otevri
 * first groups every node under its parent NID in the deti map. NactiStrom then walks that map
 * recursively from the root folder node, and Deti exposes it to other code. A failure to read the
 * store properties or the named-property map only adds a warning, while a missing root folder
 * aborts the constructor, which disposes the PstFile before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PstProhlizec.Pst {
    /// <summary>
    /// PST archiv – vlastnosti archivu a strom složek.
    /// </summary>
    public class Archiv : IDisposable {
        public PstFile Pst { get; private set; }
        public string Nazev { get; private set; }
        /// <summary>Archiv je chráněný heslem.</summary>
        public bool MaHeslo { get; private set; }
        /// <summary>Otisk hesla z vlastností archivu (PidTagPstPassword). 0 = nezamykaný.</summary>
        public uint OtiskHesla { get; private set; }

        /// <summary>
        /// A stored hash of zero means no password, so any input passes. Otherwise the input, with
        /// null treated as an empty string, is hashed by Kodovani.OtiskHesla and compared with the
        /// stored value.
        /// </summary>
        public bool HesloSedi(string heslo) {
            if (OtiskHesla == 0x00000000) return true;
            return Kodovani.OtiskHesla(heslo ?? "") == OtiskHesla;
        }

        /// <summary>
        /// Kořenová složka k zobrazení – složka uvedená ve vlastnostech archivu,
        /// jinak kořen celého stromu.
        /// </summary>
        public Slozka Koren { get; private set; }
        /// <summary>Kořen celého stromu složek.</summary>
        public Slozka KorenVse { get; private set; }

        /// <summary>Mapa pojmenovaných vlastností.</summary>
        public MapaJmen Jmena { get; private set; }

        public Archiv(string cesta) {
            Pst = new PstFile(cesta);
            // The file handle is released here if reading fails, because the caller never receives
            // an object it could dispose.
            try { Otevri(); } catch { Pst.Dispose(); throw; }
        }

        public void Dispose() {
            Pst.Dispose();
        }

        void Otevri() {
            // Index podřízených uzlů.
            var nb = Pst.Uzly;
            deti = new Dictionary<uint, List<uint>>();
            foreach (var nbt in nb.Values) {
                // A node listed as its own parent is skipped, so it never appears among its own
                // children and NactiStrom cannot recurse into it again.
                if (nbt.Nid == nbt.NidParent) continue;
                List<uint> l;
                if (!deti.TryGetValue(nbt.NidParent, out l)) { l = new List<uint>(); deti[nbt.NidParent] = l; }
                l.Add(nbt.Nid);
            }

            uint nidKoren = 0;
            NbtEntry nbArchiv = Pst.Uzel(PstFile.NID_MESSAGE_STORE); // uzel vlastností archivu
            if (nbArchiv != null) {
                try {
                    var pc = PropertyContext.Nacti(Pst, nbArchiv.BidData, nbArchiv.BidSub);
                    Nazev = pc.Text(Tag.DisplayName);
                    var otisk = pc.Cislo(Tag.PstPassword);
                    // A missing PstPassword property yields 0, which is the same value as an
                    // unlocked archive.
                    OtiskHesla = otisk.HasValue ? (uint)otisk.Value : 0;
                    MaHeslo = OtiskHesla != 0;
                    // 0x35E0 – EntryID kořene podstromu složek, NID je v bajtech 20–23.
                    var zaznamy = pc.Binarni(Tag.IpmSubtreeEntryId);
                    // An entry ID that is absent or shorter than 24 bytes leaves nidKoren at 0,
                    // and the whole tree is shown instead.
                    if (zaznamy != null && zaznamy.Length >= 24)
                        nidKoren = BitConverter.ToUInt32(zaznamy, 20);
                } catch (Exception ex) {
                    // The archive still opens, keeping whichever of the name and password fields
                    // were already set before the exception.
                    Pst.Varovani.Add("Vlastnosti archivu nejdou přečíst: " + ex.Message);
                }
            }
            // If the store has no display name, the file name without its extension is used, so a
            // file named backup.pst shows as backup.
            if (string.IsNullOrEmpty(Nazev))
                Nazev = Path.GetFileNameWithoutExtension(Pst.Cesta);

            // Pst.Jmena is assigned only when MapaJmen is built successfully; on failure both stay
            // null.
            try { Jmena = new MapaJmen(Pst); Pst.Jmena = Jmena; }
            catch (Exception ex) { Pst.Varovani.Add("Mapa pojmenovaných vlastností nejde přečíst: " + ex.Message); }

            // Celý strom od kořenové složky archivu.
            KorenVse = NactiStrom(PstFile.NID_ROOT_FOLDER, null, 0);
            if (KorenVse == null) throw new PstException("V archivu chybí kořenová složka – soubor je vážně poškozený.");

            Koren = null;
            // Najdi searches only the loaded tree, depth-first. A subtree root that was left out
            // (not a normal folder, too deep, or an empty hidden folder) is therefore not found,
            // and Koren falls back to KorenVse.
            if (nidKoren != 0) Koren = Najdi(KorenVse, nidKoren);
            if (Koren == null) Koren = KorenVse;
        }

        static Slozka Najdi(Slozka s, uint nid) {
            if (s.Nid == nid) return s;
            foreach (var d in s.Podslozky) {
                var n = Najdi(d, nid);
                if (n != null) return n;
            }
            return null;
        }

        Dictionary<uint, List<uint>> deti;

        /// <summary>
        /// Returns null for an unknown NID or beyond depth 64, which bounds recursion through very
        /// deep or cyclic parent links. Children are kept only if their low five NID bits give the
        /// normal-folder type. They are loaded recursively and sorted by name, ignoring case under
        /// the current culture, before being appended.
        /// </summary>
        Slozka NactiStrom(uint nid, Slozka rodic, int hloubka) {
            NbtEntry nbt = Pst.Uzel(nid);
            if (nbt == null || hloubka > 64) return null;
            var s = new Slozka(this, nbt, rodic);
            List<uint> ds;
            if (deti.TryGetValue(nid, out ds)) {
                var podslozky = new List<Slozka>();
                foreach (uint dNid in ds) {
                    if ((dNid & 0x1F) != PstFile.NID_TYPE_NORMAL_FOLDER) continue; // jen běžné složky
                    var d = NactiStrom(dNid, s, hloubka + 1);
                    if (d == null) continue;
                    // Prázdné skryté složky se vynechají.
                    if (d.Skryta && d.PocetZprav == 0 && d.Podslozky.Count == 0) continue;
                    podslozky.Add(d);
                }
                podslozky.Sort((a, b) => string.Compare(a.Nazev, b.Nazev, StringComparison.CurrentCultureIgnoreCase));
                s.Podslozky.AddRange(podslozky);
            }
            return s;
        }

        /// <summary>
        /// A NID with no children gets a new empty list. Otherwise the list stored in the index is
        /// returned itself, so changing it changes the index.
        /// </summary>
        internal List<uint> Deti(uint nid) {
            List<uint> l;
            return deti.TryGetValue(nid, out l) ? l : new List<uint>();
        }
    }
}
