/*
 * Builds small PST files through TestovaciPst with modes 0, 1 and 2, reopens them with Archiv, and
 * checks that the folder tree and one message with its recipient and attachment come back as
 * written. Vzorovy writes the sample and OverObsah holds the shared checks, so the encoding tests
 * differ only in the mode and the attachment size. Two further tests pass a hand-made heap to
 * Bth.Zaznamy and check the archive password, both through Archiv and through Program.Main in its
 * -diag mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PstProhlizec.Pst;
using Xunit;
using static PstProhlizec.Tests.TestovaciPst;

namespace PstProhlizec.Tests
{
    public class ArchivTesty : TestySeSlozkou
    {

        /// <summary>Archiv s Doručenou poštou (zpráva s příjemcem a přílohou), Odeslanou poštou a podsložkou.</summary>
        internal static string Vzorovy(string slozka, int sifrovani, byte[] priloha)
        {
            var w = new TestovaciPst(sifrovani);
            uint dorucena = w.Slozka(Posta, "Doručená pošta");
            w.Slozka(dorucena, "Projekty");
            uint odeslana = w.Slozka(Posta, "Odeslaná pošta");
            w.Zprava(dorucena, new[] {
                    Text(0x001A, "IPM.Note"), Text(0x0037, "Pozvánka na poradu"), Text(0x0042, "Jana Nováková"),
                    Text(0x0065, "jana@example.cz"), Text(0x1000, "Dobrý den,\r\nporada bude ve středu."),
                    Cas(0x0E06, new DateTime(2024, 3, 5, 9, 30, 0, DateTimeKind.Utc)), Cislo(0x0E07, 0x11) },
                new[] { new[] { Cislo(0x0C15, 1), Text(0x3001, "Petr Svoboda"), Text(0x39FE, "petr@example.cz") } },
                new[] { new[] { Cislo(0x3705, 1), Text(0x3707, "zapis.txt"), Bin(0x3701, priloha), Cislo(0x0E20, priloha.Length) } });
            // This second message has only two properties and no recipients or attachments; only
            // its folder is checked later.
            w.Zprava(odeslana, new[] { Text(0x001A, "IPM.Note"), Text(0x0037, "Odpověď") }, null, null);
            // The mode is part of the file name, so samples in different modes do not overwrite
            // each other in the same folder.
            string cesta = Path.Combine(slozka, "vzor" + sifrovani + ".pst");
            w.Uloz(cesta);
            return cesta;
        }

        static void OverObsah(string cesta, byte[] priloha)
        {
            using (var a = new Archiv(cesta))
            {
                Assert.Equal("Testovací archiv", a.Nazev);
                // This asserts the folder order, and Podslozky[0] below relies on it.
                Assert.Equal(new[] { "Doručená pošta", "Odeslaná pošta" }, a.Koren.Podslozky.Select(s => s.Nazev));
                var dorucena = a.Koren.Podslozky[0];
                Assert.Equal("Projekty", dorucena.Podslozky.Single().Nazev);
                // NactiZpravy gives the rows and Nacti loads the full message, whose Od and Komu
                // join name and address as "Name <address>".
                var radek = dorucena.NactiZpravy(null).Single();
                Assert.Equal("Pozvánka na poradu", radek.Predmet);
                Assert.True(radek.MaPrilohy && radek.Prectena);
                var z = radek.Nacti();
                Assert.Equal("Jana Nováková <jana@example.cz>", z.Od);
                Assert.Equal("Petr Svoboda <petr@example.cz>", z.Komu);
                Assert.Equal("Dobrý den,\r\nporada bude ve středu.", z.Text);
                Assert.Equal(DruhTela.Text, z.Druh);
                var p = z.Prilohy.Single();
                Assert.Equal("zapis.txt", p.Nazev);
                Assert.Equal(priloha, p.Data());
                Assert.Empty(z.Chyby);
                // Both the message's error list and the store's warnings must be empty, so a
                // decoding problem that is tolerated still fails the test.
                Assert.Empty(a.Pst.Varovani);
            }
        }

        [Fact]
        public void ArchivPrecteStromSlozekAZpravu()
        {
            var priloha = Encoding.UTF8.GetBytes("zápis z porady");
            OverObsah(Vzorovy(slozka, 0, priloha), priloha);
        }

        [Fact]
        public void ArchivSKodovanimCompressibleSeCteStejne()
        {
            var priloha = Encoding.UTF8.GetBytes("zápis z porady");
            string cesta = Vzorovy(slozka, 1, priloha);
            // Kódovaný soubor nesmí nést text v čitelné podobě.
            Assert.DoesNotContain("Pozv\0", Encoding.ASCII.GetString(File.ReadAllBytes(cesta)));
            OverObsah(cesta, priloha);
        }

        [Fact]
        public void CyklickyKodovanyVelkyBlokSeDekodujeZpet()
        {
            // Příloha větší než jeden blok jde přes XBLOCK, každá část má svůj klíč.
            var priloha = Enumerable.Range(0, 20000).Select(n => (byte)(n * 7)).ToArray();
            // The pattern n*7 wraps at 256 (n = 37 gives 3), so a misplaced or wrongly keyed part
            // yields different bytes.
            OverObsah(Vzorovy(slozka, 2, priloha), priloha);
        }

        [Fact]
        public void HlavickaBthSNulovouSirkouZaznamuSeOdmitne()
        {
            // Halda s hlavičkou BTH (klíč i hodnota široké 0 bajtů) a jednou listovou stránkou.
            var b = new byte[34];
            b[0] = 24; b[2] = 0xEC; b[3] = 0xB5; b[4] = 0x20;
            new byte[] { 0xB5, 0, 0, 0, 0x40 }.CopyTo(b, 12);
            b[24] = 2; b[28] = 12; b[30] = 20; b[32] = 24;
            int klic, hodnota;
            // Bth.Zaznamy must throw PstException for this header; the out values are never
            // checked.
            Assert.Throws<PstException>(() => Bth.Zaznamy(new Halda(new List<byte[]> { b }), 0x20, out klic, out hodnota));
        }

        [Fact]
        public void HesloArchivuSeOveruje()
        {
            var w = new TestovaciPst(1);
            w.Archiv.Add(Cislo(0x67FF, unchecked((int)0x50E099BC))); // otisk hesla "password"
            w.Slozka(Posta, "Doručená pošta");
            string cesta = Path.Combine(slozka, "heslo.pst");
            w.Uloz(cesta);
            using (var a = new Archiv(cesta))
            {
                Assert.True(a.MaHeslo);
                Assert.True(a.HesloSedi("password"));
                // Matching is case-sensitive, and null is a plain mismatch rather than an
                // exception.
                Assert.False(a.HesloSedi("Password"));
                Assert.False(a.HesloSedi(null));
            }
            string vypis = Path.Combine(slozka, "vypis.txt");
            // With a wrong password Main returns 3 and no report is written. Because the file is
            // then absent, the report read after the successful run must come from that run.
            Assert.Equal(3, Program.Main(new[] { "-diag", cesta, "-vystup", vypis, "-heslo", "xxx" }));
            Assert.False(File.Exists(vypis));
            Assert.Equal(0, Program.Main(new[] { "-diag", cesta, "-vystup", vypis, "-heslo", "password" }));
            Assert.Contains("Heslo k archivu: ANO", File.ReadAllText(vypis));
        }
    }
}
