/*
 * Models one folder of an opened archive and the rows listed in it. A Slozka reads its own header
 * once, in the constructor. Its path, content kind and quarantine or junk checks come from that
 * name and class and from the parent chain. NactiZpravy builds ZpravaRadek rows from the folder's
 * table node, or by scanning child message nodes when that fails, optionally adds contact,
 * calendar and task details, and then sorts the rows newest first. A row stays light until Nacti
 * opens the full Zprava and passes on the folder's lock and junk flags.
 */
using System;
using System.Collections.Generic;

namespace PstProhlizec.Pst
{
    /// <summary>Složka (adresář) v archivu s hodnotami z její vlastní hlavy.</summary>
    public class Slozka
    {
        public Archiv Archiv { get; private set; }
        public uint Nid { get; private set; }
        public Slozka Rodic { get; private set; }
        public string Nazev { get; private set; }
        public int PocetZprav { get; private set; }
        public int PocetNeprectenych { get; private set; }
        public string Trida { get; private set; }
        public bool Skryta { get; private set; }
        /// <summary>
        /// The constructor leaves this list empty.
        /// </summary>
        public List<Slozka> Podslozky = new List<Slozka>();

        /// <summary>Chyba při čtení hlavy — složka se přesto dá otevřít a projít.</summary>
        public string Chyba { get; private set; }

        /// <summary>
        /// An exception while reading the header is kept in Chyba instead of propagating, so a
        /// damaged folder still gets an object, and properties read before the failure keep their
        /// values.
        /// </summary>
        public Slozka(Archiv a, NbtEntry e, Slozka rodic)
        {
            Archiv = a;
            Nid = e.Nid;
            Rodic = rodic;
            try
            {
                var pc = PropertyContext.Nacti(a.Pst, e.BidData, e.BidSub);
                Nazev = pc.Text(Tag.DisplayName);
                PocetZprav = (int)(pc.Cislo(Tag.ContentCount) ?? 0);
                PocetNeprectenych = (int)(pc.Cislo(Tag.ContentUnread) ?? 0);
                Trida = pc.Text(Tag.ContainerClass);
                Skryta = pc.Ano(Tag.AttrHidden);
            }
            catch (Exception ex) { Chyba = ex.Message; }
            // This runs after the catch as well, so an unreadable or empty name still yields a
            // visible label.
            if (string.IsNullOrEmpty(Nazev)) Nazev = "(složka bez názvu)";
        }

        /// <summary>
        /// Builds the full path recursively through Rodic; for example, a folder Work under Inbox
        /// under a root named Top gives "Top / Inbox / Work".
        /// </summary>
        public string Cesta
        {
            get { return Rodic == null ? Nazev : Rodic.Cesta + " / " + Nazev; }
        }

        /// <summary>Cesta uvnitř archivu bez kořene; u samotného kořene název archivu.</summary>
        public string CestaVArchivu
        {
            get
            {
                var d = new List<string>();
                // Walks upward and prepends each name, stopping before Archiv.Koren so the root's
                // name never appears; a chain that does not contain Koren is followed to the top.
                for (Slozka s = this; s != null && s != Archiv.Koren; s = s.Rodic) d.Insert(0, s.Nazev);
                // An empty list means this folder is the root itself, so the archive name stands
                // in.
                return d.Count == 0 ? Archiv.Nazev : string.Join(" / ", d.ToArray());
            }
        }

        /// <summary>
        /// The kind is chosen by a case-insensitive prefix of the container class; a missing or
        /// unmatched class, such as "IPF.Note", falls back to mail.
        /// </summary>
        public DruhObsahu Obsah
        {
            get
            {
                var t = (Trida ?? "").ToLowerInvariant();
                if (t.StartsWith("ipf.contact")) return DruhObsahu.Kontakty;
                if (t.StartsWith("ipf.appointment")) return DruhObsahu.Kalendar;
                if (t.StartsWith("ipf.task")) return DruhObsahu.Ukoly;
                if (t.StartsWith("ipf.stickynote")) return DruhObsahu.Poznamky;
                if (t.StartsWith("ipf.journal")) return DruhObsahu.Denik;
                return DruhObsahu.Posta;
            }
        }

        /// <summary>Složka Outlooku pro infikované zprávy — v té je přílohy neotevírat.</summary>
        public bool JeAntivirova
        {
            get
            {
                // Checks this folder and every ancestor, so any folder nested under a
                // quarantine-like name also counts; each check is a lower-cased substring test.
                for (var s = this; s != null; s = s.Rodic)
                {
                    var n = (s.Nazev ?? "").ToLowerInvariant();
                    if (n.Contains("infected") || n.Contains("infikovan") || n.Contains("karant") || n.Contains("quarant")) return true;
                }
                return false;
            }
        }

        /// <summary>Složka s nevyžádanou poštou.</summary>
        public bool JeNevyzadana
        {
            // Only this folder's own name is checked, unlike JeAntivirova; "spam" must match the
            // whole name, while the other words may appear anywhere in it.
            get { var n = (Nazev ?? "").ToLowerInvariant(); return n.Contains("nevyžádan") || n.Contains("junk") || n == "spam"; }
        }

        /// <summary>Zprávy složky — z tabulkového kontextu, jinak posbírané
        /// z jednotlivých poduzlů.</summary>
        public List<ZpravaRadek> NactiZpravy(List<string> chyby) { return NactiZpravy(chyby, true); }

        public List<ZpravaRadek> NactiZpravy(List<string> chyby, bool podrobnosti)
        {
            var pst = Archiv.Pst;
            var seznam = new List<ZpravaRadek>();
            // Keeps the index bits of the folder's NID and replaces its low five type bits with
            // 0x0E to reach the folder's table node; for example, NID 0x122 gives 0x12E.
            uint nid = (Nid & 0xFFFFFFE0u) | 0x0E;
            NbtEntry e = pst.Uzel(nid);
            bool nacteno = false;
            if (e != null)
            {
                try
                {
                    foreach (var ro in TableContext.NactiUzel(pst, e.BidData, e.BidSub))
                    {
                        // Do seznamu jde jen to, co má v archivu skutečný uzel a dá se otevřít.
                        if (pst.Uzel(ro.IdRadku) != null) seznam.Add(ZpravaRadek.ZRadku(this, ro.IdRadku, ro));
                    }
                    nacteno = true;
                }
                catch (Exception ex)
                {
                    // A table that fails partway is discarded completely, so the fallback scan
                    // below cannot add the same messages twice; nacteno stays false, which
                    // triggers that scan.
                    seznam.Clear();
                    if (chyby != null) chyby.Add("Tabulka obsahu složky „" + Nazev + "“ je poškozená (" + ex.Message + "), zprávy se načítají jednotlivě.");
                }
            }
            if (!nacteno)
            {
                // Bez tabulky: každá zpráva je pod svým vlastním NID.
                var zTabulky = new HashSet<uint>();
                // Uses the same index bits with type 0x0F, and the row ids found there are
                // collected so those children are left out of the scan; if this table cannot be
                // read, the set stays empty and nothing is skipped.
                NbtEntry kl = pst.Uzel((Nid & 0xFFFFFFE0u) | 0x0F);
                if (kl != null)
                {
                    try
                    {
                        foreach (var ro in TableContext.NactiUzel(pst, kl.BidData, kl.BidSub)) zTabulky.Add(ro.IdRadku);
                    }
                    catch { }
                }
                foreach (uint cn in Archiv.Deti(Nid))
                {
                    // Only children whose type bits mark a normal message are considered.
                    if ((cn & 0x1F) != PstFile.NID_TYPE_NORMAL_MESSAGE || zTabulky.Contains(cn)) continue;
                    NbtEntry en = pst.Uzel(cn);
                    // A child that cannot be read is reported through chyby with its NID in hex
                    // and then skipped, so one bad message does not stop the rest.
                    try
                    {
                        var pc = PropertyContext.Nacti(pst, en.BidData, en.BidSub);
                        // Systémové položky IPC.* bez příznaků a bez předmětu nejsou zprávy.
                        if ((pc.Cislo(Tag.MessageFlags) ?? 0) == 0 && pc.Text(Tag.Subject) == null && (pc.Text(Tag.MessageClass) ?? "").StartsWith("IPC.", StringComparison.OrdinalIgnoreCase)) continue;
                        seznam.Add(ZpravaRadek.ZRadku(this, cn, pc));
                    }
                    catch (Exception ex) { if (chyby != null) chyby.Add("Zprávu 0x" + cn.ToString("X") + " nejde přečíst: " + ex.Message); }
                }
            }
            var druh = Obsah;
            // Details load only for contact, calendar and task folders, and only when podrobnosti
            // is true; each row's header is read a second time, and a failure leaves that row with
            // its empty defaults.
            if (podrobnosti && (druh == DruhObsahu.Kontakty || druh == DruhObsahu.Kalendar || druh == DruhObsahu.Ukoly))
            {
                // Podrobnosti se dočítají z hlavy každé položky, jen když jsou potřeba.
                foreach (var zr in seznam)
                {
                    try
                    {
                        var u = pst.Uzel(zr.Nid);
                        var pc = PropertyContext.Nacti(pst, u.BidData, u.BidSub);
                        zr.DoplnPodrobnosti(pc, Archiv.Jmena);
                    }
                    catch { }
                }
            }
            // The arguments are swapped to sort newest first, and because Nullable.Compare ranks
            // null below any date, rows without a date end up last.
            seznam.Sort((a, b) => Nullable.Compare(b.Datum, a.Datum));
            return seznam;
        }
    }

    /// <summary>Jeden řádek v seznamu složky — z tabulkového kontextu rychle,
    /// hlava a tělo se čtou až při otevření zprávy.</summary>
    public class ZpravaRadek
    {
        public Archiv Archiv;
        public Slozka Slozka;
        public uint Nid;
        public string Predmet;
        public string Od;
        public string Komu;
        public string Trida;
        public DateTime? Datum;
        public long Velikost;
        public bool MaPrilohy;
        public bool Prectena;

        // Podrobnosti kontaktu / schůzky / úkolu — z hlavy zprávy, ne z tabulky.
        public string Firma = "";
        public string Email = "";
        public string Telefon = "";
        public DateTime? Zacatek;
        public DateTime? Konec;
        public DateTime? Termin;
        public string Misto = "";
        public string Stav = "";
        public bool Opakuje;
        public bool CelyDen;
        public Opakovani Vzor;

        /// <summary>
        /// Accepts either a table row or a full property context, since both are read through
        /// Vlastnosti.
        /// </summary>
        public static ZpravaRadek ZRadku(Slozka s, uint nid, Vlastnosti v)
        {
            var z = new ZpravaRadek { Archiv = s.Archiv, Slozka = s, Nid = nid, Predmet = Zprava.UpravPredmet(v.Text(Tag.Subject)) };
            z.Od = v.Text(Tag.SentRepresentingName) ?? v.Text(Tag.SenderName) ?? "";
            z.Komu = v.Text(Tag.DisplayTo) ?? "";
            z.Trida = v.Text(Tag.MessageClass) ?? "";
            // The date falls back from delivery time to submit time and then to two further date
            // tags, and it stays null when none of them is present.
            z.Datum = v.Datum(Tag.DeliveryTime) ?? v.Datum(Tag.ClientSubmitTime) ?? v.Datum(0x3008) ?? v.Datum(0x3007);
            z.Velikost = v.Cislo(Tag.MessageSize) ?? 0;
            long f = v.Cislo(Tag.MessageFlags) ?? 0;
            // Bit 0x10 of the message flags sets MaPrilohy and bit 0x01 sets Prectena; for
            // example, flags 0x11 set both.
            z.MaPrilohy = (f & 0x10) != 0;
            z.Prectena = (f & 0x01) != 0;
            return z;
        }

        /// <summary>
        /// Dispatches on a lower-cased prefix of the message class; a class of any other kind
        /// leaves every detail field untouched.
        /// </summary>
        internal void DoplnPodrobnosti(Vlastnosti v, MapaJmen m)
        {
            var t = (Trida ?? "").ToLowerInvariant();
            if (t.StartsWith("ipm.contact") || t.StartsWith("ipm.distlist"))
            {
                var k = Kontakt.Z(v, m);
                // The list shows the contact's name in place of the subject, but only when that
                // name is non-empty.
                if (!string.IsNullOrEmpty(k.Jmeno)) Predmet = k.Jmeno;
                Firma = k.Firma ?? ""; Email = k.PrvniEmail; Telefon = k.PrvniTelefon;
            }
            else if (t.StartsWith("ipm.appointment") || t.StartsWith("ipm.schedule.meeting"))
            {
                var sch = Schuzka.Z(v, m);
                Zacatek = sch.Zacatek; Konec = sch.Konec; Misto = sch.Misto ?? ""; Opakuje = sch.Opakuje;
                CelyDen = sch.CelyDen; Vzor = sch.Vzor;
                // Celodenní schůzka končí o půlnoci dalšího dne — konec se posune o minutu zpět,
                // aby připadl na poslední den schůzky.
                if (sch.CelyDen && Konec != null) Konec = Konec.Value.AddMinutes(-1);
            }
            else if (t.StartsWith("ipm.task"))
            {
                var u = Ukol.Z(v, m);
                // The percentage is appended only for partial completion strictly between 0 and 1;
                // for example, Hotovo 0.25 adds " (25 %)", while 0 or 1 adds nothing.
                Termin = u.Termin; Stav = u.PopisStavu + (u.Hotovo > 0 && u.Hotovo < 1 ? " (" + Math.Round(u.Hotovo * 100) + " %)" : "");
            }
        }

        /// <summary>
        /// Looks up the node again by Nid, so a row whose node is gone throws PstException; a
        /// quarantine-like folder locks the message and its attachments, and the folder's junk
        /// status is copied onto it.
        /// </summary>
        public Zprava Nacti()
        {
            var n = Archiv.Pst.Uzel(Nid);
            if (n == null) throw new PstException("Zpráva v archivu chybí.");
            var z = new Zprava(Archiv.Pst, n.BidData, n.BidSub);
            if (Slozka != null)
            {
                if (Slozka.JeAntivirova) z.Zamkni();
                z.ZNevyzadane = Slozka.JeNevyzadana;
            }
            return z;
        }
    }

    /// <summary>Příjemce zprávy z tabulky příjemců.</summary>
    public class Prijemce
    {
        public int Typ; // 1 Komu, 2 Kopie, 3 Skrytá kopie
        public string Jmeno;
        public string Adresa;

        public override string ToString()
        {
            // A missing address, or one equal to the name, gives just the name (or the address
            // when the name is null); name N with address A gives "N <A>", and an empty name gives
            // only A.
            if (string.IsNullOrEmpty(Adresa) || Adresa == Jmeno) return Jmeno ?? Adresa ?? "";
            return string.IsNullOrEmpty(Jmeno) ? Adresa : Jmeno + " <" + Adresa + ">";
        }
    }
}
