/*
 * Opens one message from a pair of block ids and wraps its attachments. The Zprava constructor
 * reads the property context and sets its 8-bit code page. It then fills the header fields, the
 * recipients from subnode 0x692, and the attachments from table subnode 0x671 plus any unlisted
 * attachment subnodes. For S/MIME classes the signed payload is unpacked and may replace the
 * attachment list. The body is read lazily, once, on first access to Druh, Text, Html or
 * RtfSurove. Priloha wraps either an attachment subnode or an in-memory MIME part, and an embedded
 * message opens as a new Zprava that inherits the lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PstProhlizec.Pst
{
    /// <summary>Jedna e-mailová zpráva ze složky s hlavou, příjemci a přílohami;
    /// tělo se čte až na požádání.</summary>
    public class Zprava
    {
        private readonly PstFile pst;
        private readonly PropertyContext pc;

        public string Predmet;
        public string OdJmeno;
        public string OdAdresa;
        public string Trida;
        public string Hlavicky;
        public string MessageId;
        public DateTime? Odeslano;
        public DateTime? Doruceno;
        public long Velikost;
        public int Dulezitost = 1;
        public List<Prijemce> Prijemci = new List<Prijemce>();
        public List<Priloha> Prilohy = new List<Priloha>();
        public List<string> Chyby = new List<string>();

        // Tělo podepsané zprávy vybalené z MIME přílohy.
        private string mimeText, mimeHtml;
        public byte[] PodpisMime;

        public bool ZNevyzadane;
        public bool Podepsana;
        public bool Zasifrovana;
        /// <summary>
        /// Set by the first call of NactiTelo; text, html and rtf are meaningful only after that
        /// call.
        /// </summary>
        private bool teloNacteno;
        private string text, html, rtf;

        public ulong BidData { get; private set; }
        public ulong BidSub { get; private set; }

        public PstFile Pst { get { return pst; } }

        /// <summary>
        /// Exceptions from loading the property context reach the caller, while failures with
        /// recipients and attachments are only collected in Chyby.
        /// </summary>
        public Zprava(PstFile pst, ulong bidData, ulong bidSub)
        {
            this.pst = pst; BidData = bidData; BidSub = bidSub;
            pc = PropertyContext.Nacti(pst, bidData, bidSub);

            // 8bitové řetězce se čtou v kódové stránce zprávy.
            var cp = KodovaniZpravy(pc);
            // This must come before every pc.Text call below so that 8-bit strings decode in the
            // message's code page; when no code page is found, the context keeps its own default.
            if (cp != null) pc.Kodovani8bit = cp;

            Predmet = UpravPredmet(pc.Text(Tag.Subject));
            OdJmeno = pc.Text(Tag.SentRepresentingName) ?? pc.Text(Tag.SenderName) ?? "";
            OdAdresa = Adresa(pc.Text(Tag.SentRepresentingSmtp), pc.Text(Tag.SenderSmtp), pc.Text(Tag.SentRepresentingEmail), pc.Text(Tag.SenderEmail));
            Trida = pc.Text(Tag.MessageClass) ?? "";
            Hlavicky = pc.Text(Tag.TransportHeaders);
            MessageId = pc.Text(Tag.InternetMessageId);
            Odeslano = pc.Datum(Tag.ClientSubmitTime);
            Doruceno = pc.Datum(Tag.DeliveryTime);
            Velikost = pc.Cislo(Tag.MessageSize) ?? 0;
            Dulezitost = (int)(pc.Cislo(Tag.Importance) ?? 1);

            // Attachments load after Trida is set, because NactiPrilohy checks the class for
            // S/MIME.
            NactiPrijemce();
            NactiPrilohy();
        }

        public PropertyContext Vlastnosti { get { return pc; } }

        /// <summary>Předmět může začínat značkou 0x01 a délkou předpony — ty se odříznou.</summary>
        internal static string UpravPredmet(string s)
        {
            if (s == null) return "";
            // For example, the characters U+0001 and U+0004 followed by "RE: Hi" become "RE: Hi";
            // a null subject becomes an empty string.
            if (s.Length >= 2 && s[0] == 1) s = s.Substring(2);
            return s;
        }

        /// <summary>
        /// Candidates are in priority order. The first pass takes a value with an @ after its first
        /// character that does not start with "/"; the second pass takes any non-empty value, so
        /// ("", "/o=X") returns "/o=X".
        /// </summary>
        private static string Adresa(params string[] kandidati)
        {
            // Přednost má SMTP adresa; adresa Exchange (začíná „/“) jen tehdy, když jiná není.
            foreach (var a in kandidati)
                if (!string.IsNullOrEmpty(a) && a.IndexOf('@') > 0 && !a.StartsWith("/")) return a;
            foreach (var a in kandidati) if (!string.IsNullOrEmpty(a)) return a;
            return "";
        }

        /// <summary>Kódová stránka zprávy (internetová, jinak vlastní stránka zprávy).</summary>
        private static System.Text.Encoding KodovaniZpravy(Vlastnosti v)
        {
            // The internet code page wins over the message code page; a missing, zero or negative
            // value, or one that GetEncoding rejects, yields null so callers keep their default.
            long? cp = v.Cislo(Tag.InternetCpid) ?? v.Cislo(Tag.MessageCodepage);
            if (cp == null || cp <= 0) return null;
            try { return System.Text.Encoding.GetEncoding((int)cp.Value); }
            catch { return null; }
        }

        private void NactiPrijemce()
        {
            SubNode sn;
            // Without a recipient table subnode the list stays empty and no error is recorded.
            if (!pc.Podstrom.TryGetValue(0x692, out sn)) return;
            try
            {
                var ssd = pst.CtiDataBloky(sn.BidData);
                var podstrom = pst.CtiPodstrom(sn.BidSub);
                foreach (var r in TableContext.Nacti(pst, ssd, podstrom))
                {
                    var p = new Prijemce();
                    // Only the low four bits are kept, and a missing type counts as 1; for
                    // example, a raw value 0x11 gives 1, which Komu collects.
                    p.Typ = (int)(r.Cislo(Tag.RecipientType) ?? 1) & 0x0F;
                    p.Jmeno = r.Text(Tag.DisplayName);
                    p.Adresa = Adresa(r.Text(Tag.SmtpAddress), r.Text(Tag.EmailAddress));
                    Prijemci.Add(p);
                }
            }
            catch (Exception ex) { Chyby.Add("Seznam příjemců nejde přečíst: " + ex.Message); }
        }

        private void NactiPrilohy()
        {
            // Přílohy udává tabulka příloh; co v ní chybí, se doplní z poduzlů příloh.
            var kandidati = new List<uint>();
            SubNode sT;
            // A broken table is reported, and the subnode scan below still finds the attachments.
            if (pc.Podstrom.TryGetValue(0x671, out sT))
            {
                try
                {
                    foreach (var r in TableContext.Nacti(pst, pst.CtiDataBloky(sT.BidData), pst.CtiPodstrom(sT.BidSub)))
                        kandidati.Add(r.IdRadku);
                }
                catch (Exception ex)
                {
                    Chyby.Add("Tabulka příloh je poškozená, přílohy se hledají jednotlivě: " + ex.Message);
                }
            }
            // Poduzly příloh, které tabulka neuvádí.
            foreach (uint nid in pc.Podstrom.Keys)
                if ((nid & 0x1F) == PstFile.NID_TYPE_ATTACHMENT && !kandidati.Contains(nid)) kandidati.Add(nid);

            int poradi = 0;
            foreach (uint odkaz in kandidati)
            {
                // A table row with no matching subnode is skipped before poradi is incremented, so
                // the numbering stays consecutive; an attachment that fails to parse still uses up
                // its number.
                if (!pc.Podstrom.TryGetValue(odkaz, out SubNode sn)) continue;
                poradi++;
                try { Prilohy.Add(new Priloha(pst, sn, poradi, pc.Kodovani8bit)); }
                catch (Exception ex) { Chyby.Add("Přílohu č. " + poradi + " nejde přečíst: " + ex.Message); }
            }

            // Podepsaná zpráva (PKCS#7/MIME) nese tělo teprve v příloze smime.p7m.
            if (Trida.IndexOf("SMIME", StringComparison.OrdinalIgnoreCase) >= 0) VybalPodpis();
        }

        /// <summary>Zamkne zprávu i její přílohy (např. ve složce karantény).</summary>
        public void Zamkni()
        {
            // Locks only the attachments present at the time of the call; Nacti and VlozenaZprava
            // call it after the constructor has built the final list.
            Zamcena = true;
            foreach (var p in Prilohy) p.Zamcena = true;
        }

        public bool Zamcena { get; private set; }

        /// <summary>Kontakt, schůzka, úkol… Okno zprávy se pak skládá podle druhu.</summary>
        public DruhObsahu DruhPolozky
        {
            get
            {
                // Uses the same kinds as Slozka.Obsah, but matches the message class instead of
                // the folder class; journal items match "ipm.activity".
                var t = Trida.ToLowerInvariant();
                if (t.StartsWith("ipm.contact") || t.StartsWith("ipm.distlist")) return DruhObsahu.Kontakty;
                if (t.StartsWith("ipm.appointment") || t.StartsWith("ipm.schedule.meeting")) return DruhObsahu.Kalendar;
                if (t.StartsWith("ipm.task")) return DruhObsahu.Ukoly;
                if (t.StartsWith("ipm.stickynote")) return DruhObsahu.Poznamky;
                if (t.StartsWith("ipm.activity")) return DruhObsahu.Denik;
                return DruhObsahu.Posta;
            }
        }

        public Kontakt NactiKontakt() { return Kontakt.Z(pc, pst.Jmena); }
        public Schuzka NactiSchuzku() { return Schuzka.Z(pc, pst.Jmena); }
        public Ukol NactiUkol() { return Ukol.Z(pc, pst.Jmena); }

        private void VybalPodpis()
        {
            var noveP = new List<Priloha>();
            bool obsahPodpisu = false;
            foreach (var p in Prilohy)
            {
                byte[] d = null;
                // Only attachments stored as files are read; embedded messages and other kinds
                // keep d null and pass through unchanged.
                if (p.JeSoubor)
                {
                    // Příloha, jejíž data nejdou přečíst, zůstává v seznamu, jak je.
                    try { d = p.Data(); } catch { }
                }
                bool jeMime = d != null && (Mime.VypadaJakoMime(d) ||
                    (p.MimeTyp ?? "").ToLowerInvariant().Contains("pkcs7-mime"));
                if (!jeMime)
                {
                    noveP.Add(p);
                    continue;
                }
                try
                {
                    MimeCast kmen = Mime.VypadaJakoMime(d) ? Mime.Parsuj(d) : null;
                    // Raw PKCS#7 data that does not parse as MIME is wrapped as a single
                    // application/pkcs7-mime part, so Mime.Vybal can still handle it.
                    if (kmen == null) kmen = new MimeCast { Typ = "application/pkcs7-mime", Telo = d };
                    var vyjimky = new List<MimeCast>();
                    bool sifra = false;
                    // Vybal fills the body strings that NactiTelo falls back on, collects the
                    // extracted parts in vyjimky, and reports encryption through sifra.
                    Mime.Vybal(kmen, vyjimky, ref mimeText, ref mimeHtml, ref sifra, 0);
                    // Encrypted content cannot be unpacked, so the original attachment stays in
                    // the list and only Zasifrovana is set.
                    if (sifra) { Zasifrovana = true; noveP.Add(p); continue; }
                    // The signed attachment is replaced by its extracted parts, and its raw bytes
                    // remain available in PodpisMime.
                    Podepsana = true; obsahPodpisu = true;
                    PodpisMime = d;
                    // Každá vyjmutá příloha se zachová s vlastním obsahem.
                    foreach (var c in vyjimky) noveP.Add(new Priloha(c));
                }
                catch (Exception ex) { Chyby.Add("Podepsanou zprávu nejde vybalit: " + ex.Message); noveP.Add(p); }
            }
            // Seznam příloh se nahradí jen tehdy, když se podpis opravdu vybalil.
            if (obsahPodpisu) { Prilohy = noveP; for (int i = 0; i < Prilohy.Count; i++) Prilohy[i].Poradi = i + 1; }
        }

        public string Komu { get { return Seznam(1, Tag.DisplayTo); } }
        public string Kopie { get { return Seznam(2, Tag.DisplayCc); } }
        public string SkrytaKopie { get { return Seznam(3, Tag.DisplayBcc); } }

        /// <summary>
        /// Recipients of the given type (1, 2 or 3) are joined with "; "; when the table gave none
        /// of that type, the display property zalozni is used, or an empty string if that is
        /// missing too.
        /// </summary>
        private string Seznam(int typ, ushort zalozni)
        {
            var jm = new List<string>();
            foreach (var p in Prijemci) if (p.Typ == typ) jm.Add(p.ToString());
            if (jm.Count > 0) return string.Join("; ", jm.ToArray());
            return pc.Text(zalozni) ?? "";
        }

        public string Od
        {
            get
            {
                // Formats like Prijemce.ToString, except that a missing address returns OdJmeno as
                // it is.
                if (string.IsNullOrEmpty(OdAdresa) || OdAdresa == OdJmeno) return OdJmeno;
                if (string.IsNullOrEmpty(OdJmeno)) return OdAdresa;
                return OdJmeno + " <" + OdAdresa + ">";
            }
        }

        private void NactiTelo()
        {
            // The flag is set before any reading, so a body that fails is not retried; each step
            // records its own error in Chyby, and the later steps still run.
            if (teloNacteno) return;
            teloNacteno = true;
            try { text = pc.Text(Tag.Body); } catch (Exception ex) { Chyby.Add("Text zprávy: " + ex.Message); }
            try
            {
                var hh = pc.Hodnota(Tag.Html);
                if (hh != null)
                {
                    // Type 0x0102 marks a binary value; any other type is read as text.
                    if (hh.Typ == 0x0102)
                    {
                        // HTML uložené binárně se dekóduje podle kódové stránky zprávy.
                        byte[] raw = pc.Binarni(Tag.Html);
                        if (raw != null && raw.Length > 0) html = DekodujHtml(raw, KodovaniZpravy(pc));
                    }
                    else html = pc.Text(Tag.Html);
                }
            }
            catch (Exception ex) { Chyby.Add("HTML zprávy: " + ex.Message); }
            try
            {
                byte[] raw = pc.Binarni(Tag.RtfCompressed);
                if (raw != null)
                {
                    byte[] r = Rtf.Rozbal(raw);
                    // Code page 28591 (ISO-8859-1) maps each byte to the character of the same
                    // value, so every RTF byte survives in the string.
                    if (r != null) rtf = System.Text.Encoding.GetEncoding(28591).GetString(r);
                }
            }
            catch (Exception ex) { Chyby.Add("RTF zprávy: " + ex.Message); }
            // HTML is taken from the RTF only when no HTML property gave a result and the RTF
            // wraps HTML.
            if (string.IsNullOrEmpty(html) && rtf != null && Rtf.JeZabaleneHtml(rtf))
            {
                try { html = Rtf.Rozbal(rtf); }
                catch (Exception ex) { Chyby.Add("HTML v RTF: " + ex.Message); }
            }
            // Plain text is taken from the RTF only when the body text is empty and the RTF does
            // not wrap HTML; failures here are ignored.
            if (string.IsNullOrEmpty(text) && rtf != null && !Rtf.JeZabaleneHtml(rtf))
            {
                try { text = Rtf.Rozbal(rtf); } catch { }
            }
            // Podepsaná/šifrovaná zpráva bývá jen v MIME: HTML a RTF chybí.
            if (string.IsNullOrEmpty(html) && string.IsNullOrEmpty(text))
            {
                // HTML from the MIME payload wins over its plain text, and neither replaces a body
                // that was already found.
                if (!string.IsNullOrEmpty(mimeHtml)) html = mimeHtml;
                else if (!string.IsNullOrEmpty(mimeText)) text = mimeText;
            }
        }

        /// <summary>Charset deklarovaný uvnitř HTML (meta content-type).</summary>
        private static System.Text.Encoding DekodujKod(byte[] d, System.Text.Encoding vychozi)
        {
            // A UTF-8 byte order mark wins; otherwise only the first 4096 bytes, read as ASCII,
            // are searched for a charset declaration.
            if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF) return System.Text.Encoding.UTF8;
            string hlava = System.Text.Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 4096));
            // For example, charset="windows-1250" selects that encoding, while a name that
            // GetEncoding does not know falls back to vychozi.
            var m = Regex.Match(hlava,
                "charset\\s*=\\s*[\"']?([A-Za-z0-9_\\-:]+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                try { return System.Text.Encoding.GetEncoding(m.Groups[1].Value); }
                catch { }
            }
            return vychozi;
        }

        private static string DekodujHtml(byte[] d, System.Text.Encoding cpid)
        {
            // The message code page takes precedence over any charset inside the HTML, and the
            // declaration is sniffed only without it, defaulting to UTF-8; a leading BOM character
            // and trailing NUL characters are removed afterwards.
            string s = (cpid ?? DekodujKod(d, System.Text.Encoding.UTF8)).GetString(d);
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            return s.TrimEnd('\0');
        }

        public DruhTela Druh
        {
            get
            {
                NactiTelo();
                if (!string.IsNullOrEmpty(html)) return DruhTela.Html;
                // RTF is chosen only when it wraps neither text nor HTML and the Body property is
                // empty; Body is read again instead of text, because text may have been filled
                // from this same RTF.
                if (rtf != null && !Rtf.JeZabalenyText(rtf) && !Rtf.JeZabaleneHtml(rtf)
                    && string.IsNullOrEmpty(pc.Text(Tag.Body))) return DruhTela.Rtf;
                if (!string.IsNullOrEmpty(text)) return DruhTela.Text;
                return DruhTela.Zadne;
            }
        }

        /// <summary>
        /// Text never returns null, unlike Html and RtfSurove.
        /// </summary>
        public string Text { get { NactiTelo(); return text ?? ""; } }
        public string Html { get { NactiTelo(); return html; } }
        public string RtfSurove { get { NactiTelo(); return rtf; } }
    }

    /// <summary>Příloha — soubor uložený v PST (datový blok) nebo vložená zpráva.</summary>
    public class Priloha
    {
        private readonly PstFile pst;
        private readonly PropertyContext pc;
        /// <summary>
        /// Set only for parts unpacked from a signed message, where pst and pc stay null; Data and
        /// JeSoubor check this field first, and JeZprava checks pc.
        /// </summary>
        private readonly byte[] vybalenaData;

        public int Poradi;
        public string Nazev;
        public string MimeTyp;
        public string ContentId;
        public long Velikost;
        public int Metoda;
        public bool Skryta;
        public bool ZPodpisu;
        public bool Zamcena;

        /// <summary>Příloha vybalená z podepsané MIME zprávy (data nejsou v PST).</summary>
        public Priloha(MimeCast m)
        {
            vybalenaData = m.Telo;
            ZPodpisu = true;
            Metoda = PrilohaAttachMethod.vlastniData;
            Nazev = m.NazevSouboru;
            MimeTyp = m.Typ;
            ContentId = m.ContentId;
            Velikost = m.Telo.Length;
            // The fallback name follows the MIME type; for example, image/jpeg gives
            // "priloha.jpg", image/png gives "priloha.png", and an unlisted type gives
            // "priloha.bin".
            if (string.IsNullOrEmpty(Nazev))
            {
                string cast = ".bin";
                if (MimeTyp == "message/rfc822") cast = ".eml";
                else if (MimeTyp == "text/html") cast = ".html";
                else if (MimeTyp == "text/plain") cast = ".txt";
                else if (MimeTyp == "text/calendar") cast = ".ics";
                else if (MimeTyp.Contains("vcard")) cast = ".vcf";
                else if (MimeTyp == "application/pdf") cast = ".pdf";
                else if (MimeTyp.StartsWith("image/")) cast = "." + MimeTyp.Substring(6).Replace("jpeg", "jpg");
                Nazev = "priloha" + cast;
            }
        }

        public Priloha(PstFile pst, SubNode sn, int poradi, System.Text.Encoding kod)
        {
            this.pst = pst;
            Poradi = poradi;
            pc = new PropertyContext(pst, pst.CtiDataBloky(sn.BidData), pst.CtiPodstrom(sn.BidSub));
            // Příloha přebírá kódovou stránku zprávy.
            if (kod != null) pc.Kodovani8bit = kod;

            // A missing method counts as vlastniData.
            Metoda = (int)(pc.Cislo(Tag.AttachMethod) ?? 1);
            // The name is the first non-empty value among the long file name, the short file name
            // and the display name.
            Nazev = pc.Text(Tag.AttachLongFilename);
            if (string.IsNullOrEmpty(Nazev)) Nazev = pc.Text(Tag.AttachFilename);
            if (string.IsNullOrEmpty(Nazev)) Nazev = pc.Text(Tag.DisplayName);
            MimeTyp = pc.Text(Tag.AttachMimeTag);
            ContentId = pc.Text(Tag.AttachContentId);
            Skryta = pc.Ano(Tag.AttachmentHidden);
            Velikost = pc.Cislo(Tag.AttachSize) ?? 0;
            // The attachment counts as a contact photo when the boolean at tag 0x7FFF is set or
            // the name is ContactPicture.jpg in any letter case.
            JeFotoKontaktu = pc.Ano(0x7FFF)
                || string.Equals(Nazev, "ContactPicture.jpg", StringComparison.OrdinalIgnoreCase);
            if (Metoda == PrilohaAttachMethod.ulozenaZprava)
            {
                // Bez názvu se použije předmět vložené zprávy.
                if (string.IsNullOrEmpty(Nazev))
                {
                    // Borrowing the subject parses the whole embedded message, and any failure
                    // there just leaves the name empty.
                    try { Nazev = VlozenaZprava().Predmet; }
                    catch { }
                }
                if (string.IsNullOrEmpty(Nazev)) Nazev = "Vložená zpráva";
            }
            // The last fallback uses the position; for example, the third attachment becomes
            // "priloha-3".
            if (string.IsNullOrEmpty(Nazev)) Nazev = "priloha-" + poradi;
        }

        /// <summary>
        /// Parts unpacked from MIME have no pc, so they never count as embedded messages.
        /// </summary>
        public bool JeZprava { get { return pc != null && Metoda == PrilohaAttachMethod.ulozenaZprava; } }

        public bool JeSoubor
        {
            get
            {
                if (vybalenaData != null) return true;
                var hh = pc.Hodnota(Tag.AttachDataBin);
                // True only when the data property exists, holds a binary value, and the method is
                // not an embedded message.
                return Metoda != PrilohaAttachMethod.ulozenaZprava && hh != null && hh.Typ == 0x0102;
            }
        }

        public byte[] Data()
        {
            if (vybalenaData != null) return vybalenaData;
            var hh = pc.Hodnota(Tag.AttachDataBin);
            // Both errors name the method through PopisMetody, and a null read further down yields
            // an empty array.
            if (hh == null) throw new PstException("Příloha nemá data (" + PopisMetody + ").");
            if (hh.Typ != 0x0102) throw new PstException("Příloha není uložená jako soubor (" + PopisMetody + ").");
            return pc.Data(Tag.AttachDataBin) ?? new byte[0];
        }

        public string PopisMetody
        {
            get
            {
                switch (Metoda)
                {
                    case PrilohaAttachMethod.vlastniData: return "soubor";
                    case 2: case 3: case 4: return "odkaz na soubor mimo zprávu";
                    case PrilohaAttachMethod.ulozenaZprava: return "vložená zpráva";
                    case 6: return "objekt OLE";
                    case 7: return "odkaz na web";
                    default: return "metoda " + Metoda;
                }
            }
        }

        public Zprava VlozenaZprava()
        {
            var hh = pc.Hodnota(Tag.AttachDataBin);
            if (hh == null || hh.Typ != 0x000D) throw new PstException("Příloha není vložená zpráva.");
            // Hodnota typu objekt: buď přímo NID poduzlu, nebo HNID, pod nímž je NID uložen.
            uint nid;
            // Non-zero low five bits mean the value itself is the NID, as with 0x21; zero bits, as
            // with 0x40, mean a heap reference whose first four bytes hold the NID.
            if ((hh.Hnid & 0x1F) != 0) nid = hh.Hnid;
            else
            {
                byte[] v = pc.DataOdkazu(hh.Hnid);
                if (v.Length < 4) throw new PstException("Odkaz na vloženou zprávu je poškozený.");
                nid = BitConverter.ToUInt32(v, 0);
            }
            SubNode sn;
            if (!pc.Podstrom.TryGetValue(nid, out sn))
                throw new PstException("Vložená zpráva v archivu chybí.");
            var z = new Zprava(pst, sn.BidData, sn.BidSub);
            // The lock carries over, so the embedded messages of a locked message are locked too.
            if (Zamcena) z.Zamkni();
            return z;
        }

        public bool JeFotoKontaktu;
    }
}
