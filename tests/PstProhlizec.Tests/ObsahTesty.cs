/*
 * Checks how message content is read, using small archives written by TestovaciPst and opened with
 * Archiv. Each test writes one message into a new folder under Posta in the temporary folder from
 * TestySeSlozkou, then reads the message back. The three tests cover unwrapping a signed MIME
 * message, decoding compressed RTF into the body, and expanding a recurring appointment into
 * calendar events and an iCalendar export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PstProhlizec.Export;
using PstProhlizec.Pst;
using PstProhlizec.Ui;
using Xunit;
using static PstProhlizec.Tests.TestovaciPst;

namespace PstProhlizec.Tests
{
    public class ObsahTesty : TestySeSlozkou
    {
        /// <summary>
        /// Writes an archive with cipher mode 1, holding one folder with one message, and returns
        /// the single loaded message. The Nacti call and the read of Druh both run before the using
        /// block disposes the archive.
        /// </summary>
        Zprava Zprava(Vl[] vlastnosti, Vl[][] prilohy)
        {
            var w = new TestovaciPst(1);
            w.Zprava(w.Slozka(Posta, "Doručená pošta"), vlastnosti, null, prilohy);
            string cesta = Path.Combine(slozka, "obsah.pst");
            w.Uloz(cesta);
            using (var a = new Archiv(cesta))
            {
                var z = a.Koren.Podslozky[0].NactiZpravy(null).Single().Nacti();
                var _ = z.Druh;
                return z;
            }
        }

        [Fact]
        public void PodepsanaZpravaSeVybaliZPodpisu()
        {
            // The outer multipart/signed part, with boundary H, wraps a multipart/mixed part, with
            // boundary V, that holds a base64 text part and a PDF attachment, followed by the
            // signature part.
            string mime = "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; boundary=\"H\"\r\n\r\n"
                + "--H\r\nContent-Type: multipart/mixed; boundary=\"V\"\r\n\r\n"
                + "--V\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes("Podepsaný text")) + "\r\n"
                + "--V\r\nContent-Type: application/pdf; name=\"smlouva.pdf\"\r\nContent-Disposition: attachment; filename=\"smlouva.pdf\"\r\n"
                + "Content-Transfer-Encoding: base64\r\n\r\nJVBERi0=\r\n--V--\r\n"
                + "--H\r\nContent-Type: application/pkcs7-signature; name=\"smime.p7s\"\r\nContent-Transfer-Encoding: base64\r\n\r\nMIIB\r\n--H--\r\n";
            // The whole MIME text is the data of the message's only attachment row. The asserts
            // expect the body to come from the inner text part and the PDF to be the only visible
            // attachment, so the signature part is not listed.
            var z = Zprava(new[] { Text(0x001A, "IPM.Note.SMIME.MultipartSigned"), Text(0x0037, "Smlouva") },
                new[] { new[] { Cislo(0x3705, 1), Text(0x3707, "smime.p7m"), Text(0x370E, "multipart/signed"), Bin(0x3701, Encoding.ASCII.GetBytes(mime)) } });
            Assert.True(z.Podepsana);
            Assert.False(z.Zasifrovana);
            Assert.Equal("Podepsaný text", z.Text);
            var p = z.Prilohy.Single();
            Assert.Equal("smlouva.pdf", p.Nazev);
            Assert.Equal(Encoding.ASCII.GetBytes("%PDF-"), p.Data());
            Assert.Equal(1, p.Poradi);
            // Uložení do .eml zapíše podepsaný obsah beze změny.
            Assert.Contains(mime, Encoding.GetEncoding(28591).GetString(EmlZapis.Vytvor(z, 0)));
        }

        [Fact]
        public void KomprimovaneRtfJeTextemZpravy()
        {
            // LZFu: odkaz do přednastaveného slovníku ("{\rtf1\ansi"), literály a odkaz na místo
            // zápisu, který proud ukončí.
            var telo = new List<byte> { 0x01, 0x00, 0x09 };
            // The control byte 0x01 makes the first token a reference. 0x0009 gives offset 0 and
            // length 9 + 2 = 11, which copies "{\rtf1\ansi". The next seven tokens are literals.
            telo.AddRange(Encoding.ASCII.GetBytes("\\fromte"));
            telo.Add(0x00);
            // After the control byte 0x00 come eight literals. In the last group, the reference
            // 0x0E90 has offset 0xE9 = 233, which is 207 preset bytes plus the 11 + 7 + 8 = 26
            // bytes written so far.
            telo.AddRange(Encoding.ASCII.GetBytes("xt Ahoj}"));
            telo.AddRange(new byte[] { 0x01, 0x0E, 0x90 });
            var rtf = new List<byte>();
            // The first size field counts the body plus the 12 header bytes that follow it. The 26
            // in the next field equals the decoded length of the RTF text.
            rtf.AddRange(BitConverter.GetBytes(telo.Count + 12));
            rtf.AddRange(BitConverter.GetBytes(26));
            rtf.AddRange(BitConverter.GetBytes(0x75465A4C));
            rtf.AddRange(new byte[4]);
            rtf.AddRange(telo);
            // The asserts expect the raw RTF to be the decompressed stream and the plain text to
            // be extracted from it, because the message has no other body.
            var z = Zprava(new[] { Text(0x001A, "IPM.Note"), Bin(0x1009, rtf.ToArray()) }, null);
            Assert.Equal("{\\rtf1\\ansi\\fromtext Ahoj}", z.RtfSurove);
            Assert.Equal(DruhTela.Text, z.Druh);
            Assert.Equal("Ahoj", z.Text.Trim());
        }

        /// <summary>
        /// Counts whole minutes since 1 January 1601 as a 32-bit value. Minuty is used for every
        /// date written into the recurrence bytes below.
        /// </summary>
        static byte[] Minuty(DateTime d) { return BitConverter.GetBytes((uint)(d - new DateTime(1601, 1, 1)).TotalMinutes); }

        [Fact]
        public void OpakovanaSchuzkaSeRozloziAExportuje()
        {
            // Týdně v pondělí a ve středu 9:00–10:00 od 4. 3. 2024, čtyři výskyty, středa 6. 3. smazaná.
            var b = new List<byte>();
            // The bytes are assembled as little-endian fields. The 6 March date matches the
            // deleted Wednesday, and 4 and 13 March are the first and last occurrences.
            foreach (int n in new[] { 0x3004, 0x3004, 0x200B, 1, 0 }) b.AddRange(BitConverter.GetBytes((ushort)n));
            b.AddRange(Minuty(new DateTime(2024, 3, 3)));
            foreach (int n in new[] { 1, 0, 0x0A, 0x2022, 4, 0, 1 }) b.AddRange(BitConverter.GetBytes(n));
            b.AddRange(Minuty(new DateTime(2024, 3, 6)));
            b.AddRange(BitConverter.GetBytes(0));
            b.AddRange(Minuty(new DateTime(2024, 3, 4)));
            b.AddRange(Minuty(new DateTime(2024, 3, 13)));
            // 540 and 600 are minutes after midnight, so 9 × 60 and 10 × 60 give the 9:00–10:00
            // slot.
            foreach (int n in new[] { 0x3006, 0x3008, 540, 600 }) b.AddRange(BitConverter.GetBytes(n));
            b.AddRange(new byte[2]);
            var vzor = Opakovani.Precti(b.ToArray(), Encoding.ASCII);

            var radek = new ZpravaRadek { Predmet = "Porada", Vzor = vzor, Opakuje = true };
            // Of the four occurrences (Monday 4, Wednesday 6, Monday 11 and Wednesday 13 March),
            // the deleted 6 March is dropped, which leaves the three start times expected inside
            // the March window.
            var udalosti = KalendarMrizka.Udalosti(new List<ZpravaRadek> { radek }, new DateTime(2024, 3, 1), new DateTime(2024, 4, 1));
            Assert.Equal(new[] { new DateTime(2024, 3, 4, 9, 0, 0), new DateTime(2024, 3, 11, 9, 0, 0), new DateTime(2024, 3, 13, 9, 0, 0) },
                udalosti.Select(u => u.Zacatek).OrderBy(d => d));
            Assert.All(udalosti, u => Assert.Equal(TimeSpan.FromHours(1), u.Konec - u.Zacatek));

            string cesta = Path.Combine(slozka, "opak.ics");
            var s = new Schuzka { Zacatek = new DateTime(2024, 3, 4, 9, 0, 0), Konec = new DateTime(2024, 3, 4, 10, 0, 0), Opakuje = true, Vzor = vzor };
            // The exported rule keeps COUNT=4, which still includes the deleted occurrence. That
            // occurrence is written separately as an EXDATE at 9:00 on 6 March.
            IcsExport.Uloz(new List<IcsExport.Polozka> { new IcsExport.Polozka { S = s, Predmet = "Porada" } }, cesta, null);
            string ics = File.ReadAllText(cesta);
            Assert.Contains("RRULE:FREQ=WEEKLY;BYDAY=MO,WE;WKST=SU;COUNT=4\r\n", ics);
            // Searching only from "EXDATE" onward makes sure the 6 March time belongs to the
            // exclusion, not to another property.
            Assert.Contains(":20240306T090000\r\n", ics.Substring(ics.IndexOf("EXDATE")));
        }
    }
}
