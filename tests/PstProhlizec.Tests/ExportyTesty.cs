/*
 * Exercises the exporters on one generated archive. Vytvor writes an inbox message with a text
 * attachment, a contact, an appointment, and a message with an executable attachment in
 * "Karanténa". Each test opens it through Otevri, exports a folder or a message, and inspects the
 * written files. The formats covered are EML (parsed back with Mime), MSG, vCard and CSV,
 * iCalendar, bulk attachment export and the -diag command-line export. Vytvor always writes the
 * same exporty.pst path in the test folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PstProhlizec.Export;
using PstProhlizec.Pst;
using Xunit;
using static PstProhlizec.Tests.TestovaciPst;

namespace PstProhlizec.Tests
{
    public class ExportyTesty : TestySeSlozkou
    {
        /// <summary>
        /// These are the shared attachment bytes, compared by content after each round trip. In
        /// UTF-8 they are 15 bytes, because "á" takes two.
        /// </summary>
        static readonly byte[] Zapis = Encoding.UTF8.GetBytes("zápis z porady");

        Archiv Otevri() { return new Archiv(Vytvor()); }

        /// <summary>Doručená pošta se zprávou, kontakty, kalendář a karanténa.</summary>
        string Vytvor()
        {
            var w = new TestovaciPst(1);
            uint inbox = w.Slozka(Posta, "Doručená pošta");
            w.Zprava(inbox, new[] {
                    Text(0x001A, "IPM.Note"), Text(0x0037, "Zápis z porady"), Text(0x0042, "Jana Nováková"), Text(0x0065, "jana@example.cz"),
                    Text(0x1000, "Dobrý den,\r\nposílám zápis."), Cislo(0x0E07, 0x10), Cas(0x0E06, new DateTime(2024, 3, 5, 9, 30, 0, DateTimeKind.Utc)) },
                new[] { new[] { Cislo(0x0C15, 1), Text(0x3001, "Petr Svoboda"), Text(0x39FE, "petr@example.cz") } },
                new[] { new[] { Cislo(0x3705, 1), Text(0x3707, "zapis.txt"), Bin(0x3701, Zapis) } });
            // The third argument sets the folder's container class; only Kontakty and Kalendář get
            // one.
            uint kontakty = w.Slozka(Posta, "Kontakty", "IPF.Contact");
            w.Zprava(kontakty, new[] {
                Text(0x001A, "IPM.Contact"), Text(0x3001, "Jana Nováková"), Text(0x3A06, "Jana"), Text(0x3A11, "Nováková"),
                Text(0x3A16, "Firma; s.r.o."), Text(0x3003, "jana@example.cz"), Text(0x3A1C, "+420 777 123 456") }, null, null);
            uint kalendar = w.Slozka(Posta, "Kalendář", "IPF.Appointment");
            w.Zprava(kalendar, new[] {
                Text(0x001A, "IPM.Appointment"), Text(0x0037, "Porada, 2. patro"),
                Cas(0x0060, new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc)), Cas(0x0061, new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc)) }, null, null);
            // The tests below expect this folder's attachment to be skipped by the attachment
            // export, and its message to be reported as locked by -diag.
            uint karantena = w.Slozka(Posta, "Karanténa");
            w.Zprava(karantena, new[] { Text(0x001A, "IPM.Note"), Text(0x0037, "Faktura"), Text(0x1000, "Otevřete přílohu"), Cislo(0x0E07, 0x10) },
                null, new[] { new[] { Cislo(0x3705, 1), Text(0x3707, "faktura.exe"), Bin(0x3701, new byte[] { 0x4D, 0x5A }) } });
            string cesta = Path.Combine(slozka, "exporty.pst");
            w.Uloz(cesta);
            return cesta;
        }

        /// <summary>
        /// Single throws if the name matches no folder or more than one, and each folder here holds
        /// exactly one message.
        /// </summary>
        static Slozka S(Archiv a, string nazev) { return a.Koren.Podslozky.Single(s => s.Nazev == nazev); }
        static Zprava Prvni(Archiv a, string nazev) { return S(a, nazev).NactiZpravy(null).Single().Nacti(); }

        [Fact]
        public void ZpravaJakoEmlSeDaZpetRozebrat()
        {
            using (var a = Otevri())
            {
                string cesta = Path.Combine(slozka, "zprava.eml");
                EmlZapis.Uloz(Prvni(a, "Doručená pošta"), cesta);
                var koren = Mime.Parsuj(File.ReadAllBytes(cesta));
                Assert.Equal("Zápis z porady", Mime.DekodujSlova(koren.Hlavicka("Subject")));
                Assert.Equal("Petr Svoboda <petr@example.cz>", koren.Hlavicka("To"));
                var prilohy = new List<MimeCast>();
                string text = null, html = null;
                bool sifra = false;
                // Vybal walks the parsed MIME tree from depth 0, filling in the text and HTML
                // bodies, the attachment list and the encryption flag.
                Mime.Vybal(koren, prilohy, ref text, ref html, ref sifra, 0);
                Assert.Equal("Dobrý den,\r\nposílám zápis.", text);
                Assert.Equal("zapis.txt", prilohy.Single().NazevSouboru);
                Assert.Equal(Zapis, prilohy.Single().Telo);
            }
        }

        [Fact]
        public void ZpravaJakoMsgNeseVlastnostiPrijemceAPrilohy()
        {
            using (var a = Otevri())
            {
                var z = Prvni(a, "Doručená pošta");
                string cesta = Path.Combine(slozka, "zprava.msg");
                // The MSG is written from the store's data and sub-node blocks of the message,
                // passed as BidData and BidSub.
                MsgZapis.Uloz(z.Pst, z.BidData, z.BidSub, cesta);
                byte[] d = File.ReadAllBytes(cesta);
                Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, d.Take(8));
                // The file must start with this fixed eight-byte signature, and its length must be
                // a whole multiple of 512.
                Assert.Equal(0, d.Length % 512);
                // Decoding the whole file as UTF-16 is a rough search in which stream names and
                // the subject appear. The attachment's raw UTF-8 bytes are searched separately.
                string utf16 = Encoding.Unicode.GetString(d);
                foreach (string jmeno in new[] { "__substg1.0_0037001F", "__recip_version1.0_#00000000", "__attach_version1.0_#00000000",
                                                 "__substg1.0_37010102", "__nameid_version1.0", "Zápis z porady" })
                    Assert.Contains(jmeno, utf16);
                Assert.Contains("zápis z porady", Encoding.UTF8.GetString(d));
            }
        }

        [Fact]
        public void KontaktySeExportujiDoVcfACsv()
        {
            using (var a = Otevri())
            {
                var kontakty = KontaktyExport.Nacti(S(a, "Kontakty"), CancellationToken.None, null);
                string vcf = Path.Combine(slozka, "k.vcf"), csv = Path.Combine(slozka, "k.csv");
                KontaktyExport.UlozVcf(kontakty, vcf);
                KontaktyExport.UlozCsv(kontakty, csv);
                string v = File.ReadAllText(vcf);
                Assert.Contains("FN:Jana Nováková\r\n", v);
                Assert.Contains("N:Nováková;Jana;;;\r\n", v);
                // A ";" inside a vCard value is escaped with a backslash.
                Assert.Contains("ORG:Firma\\; s.r.o.\r\n", v);
                Assert.Contains("EMAIL;TYPE=INTERNET,PREF:jana@example.cz\r\n", v);
                Assert.Contains("TEL;TYPE=CELL,VOICE:+420 777 123 456\r\n", v);
                string[] radky = File.ReadAllLines(csv);
                Assert.Equal(2, radky.Length);
                // The file has a header and one contact row. Fields are separated by ";", so the
                // company is quoted, the phone starts with "'", and empty fields keep their
                // places.
                Assert.StartsWith("Jana Nováková;Jana;Nováková;\"Firma; s.r.o.\";;;jana@example.cz;;;'+420 777 123 456;", radky[1]);
            }
        }

        [Fact]
        public void KalendarSeExportujeDoIcs()
        {
            using (var a = Otevri())
            {
                var udalosti = IcsExport.Nacti(S(a, "Kalendář"), CancellationToken.None, null);
                string cesta = Path.Combine(slozka, "k.ics");
                IcsExport.Uloz(udalosti, cesta, "archiv.pst");
                string ics = File.ReadAllText(cesta);
                // The expected start is the UTC time converted to the local zone in the same
                // format, so the check holds in any time zone.
                string zacatek = new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyyMMdd'T'HHmmss");
                Assert.Contains("SUMMARY:Porada\\, 2. patro\r\n", ics);
                Assert.Contains(":" + zacatek + "\r\n", ics);
                // Splitting on the marker gives one more piece than there are occurrences, so this
                // asserts exactly one event.
                Assert.Equal(1, ics.Split(new[] { "BEGIN:VEVENT" }, StringSplitOptions.None).Length - 1);
                Assert.EndsWith("END:VCALENDAR\r\n", ics);
            }
        }

        [Fact]
        public void PrilohyArchivuSeUloziBezKaranteny()
        {
            using (var a = Otevri())
            {
                // The extension list mixes case, a "*." prefix and a space after ";", and it names
                // exe as well as txt.
                var n = new PrilohyExport.Nastaveni { Cil = Path.Combine(slozka, "prilohy"), Pripony = PrilohyExport.Pripony("*.TXT; exe") };
                var v = PrilohyExport.Uloz(a.Koren, n, null, CancellationToken.None, null);
                // Saved names start with the local date of the message time: in a UTC-10 zone,
                // 09:30 UTC gives "2024-03-04 zapis.txt".
                string datum = new DateTime(2024, 3, 5, 9, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd");
                Assert.Equal(Zapis, File.ReadAllBytes(Path.Combine(n.Cil, datum + " zapis.txt")));
                Assert.Equal(1, v.Souboru);
                Assert.Equal(1, v.VynechanoAntivir);
                Assert.False(File.Exists(Path.Combine(n.Cil, "faktura.exe")));
                Assert.Contains(";zapis.txt;" + datum + " zapis.txt;" + Zapis.Length, File.ReadAllText(v.Prehled));
            }
        }

        [Fact]
        public void DiagExportZamceneZpravyNeukladaPrilohuAniText()
        {
            string export = Path.Combine(slozka, "export");
            int kod = Program.Main(new[] { "-diag", Vytvor(), "-vystup", Path.Combine(slozka, "vypis.txt"), "-export", export });
            Assert.Equal(0, kod);
            string vypis = File.ReadAllText(Path.Combine(slozka, "vypis.txt"));
            // Four messages in all, one per folder, and two attachments: the text file and the
            // executable.
            Assert.Contains("Celkem zpráv: 4, příloh: 2, chyb: 0", vypis);
            Assert.Contains("ZAMČENO", vypis);
            // The locked message's folder is found by a body blacked out with █ characters, not by
            // its name.
            string zamcena = Directory.GetDirectories(export).Single(d => File.Exists(Path.Combine(d, "telo.txt"))
                && File.ReadAllText(Path.Combine(d, "telo.txt")).Contains("█"));
            Assert.DoesNotContain("přílohu", File.ReadAllText(Path.Combine(zamcena, "telo.txt")));
            // The blacked-out body is the only file in that folder, so the executable was not
            // exported.
            Assert.Single(Directory.GetFiles(zamcena));
            // The other message's attachment is still written somewhere under the export folder
            // with its original bytes.
            Assert.Contains(Directory.GetFiles(export, "*zapis.txt", SearchOption.AllDirectories), f => File.ReadAllBytes(f).SequenceEqual(Zapis));
        }
    }
}
