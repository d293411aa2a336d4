/*
 * Tests the UI layer against one shared four-folder archive. The checks cover HTML printing,
 * remote-content blocking in HtmlBezpecne, escaping plain text, blacking out a locked message,
 * folder kinds and icons, and the main window. The window test runs its own STA thread and message
 * loop, with a timer that drives the form in two phases and copies results out for asserting after
 * Join.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PstProhlizec.Pst;
using PstProhlizec.Ui;
using Xunit;
using static PstProhlizec.Tests.TestovaciPst;

namespace PstProhlizec.Tests
{
    public class UiTesty : TestySeSlozkou
    {
        /// <summary>
        /// These image bytes serve as the inline attachment, and the print test expects them again
        /// as a base64 data URI.
        /// </summary>
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        /// <summary>Inbox s HTML zprávou (obrázek z internetu, obrázek z přílohy, skript), kalendář a karanténa s textovou zprávou.</summary>
        string Archiv()
        {
            // The folders are created in the order Inbox, Kalendář (class IPF.Appointment),
            // Quarantine, Archiv 2023. The window test checks that the tree shows them in a
            // different order.
            var w = new TestovaciPst(1);
            uint inbox = w.Slozka(Posta, "Inbox");
            w.Slozka(Posta, "Kalendář", "IPF.Appointment");
            uint karantena = w.Slozka(Posta, "Quarantine");
            w.Slozka(Posta, "Archiv 2023");
            // The HTML refers to a remote image, to the inline attachment through cid:obr1
            // (matching content id <obr1>), and to a script. The second attachment is a 300-byte
            // zero-filled PDF that stays an ordinary attachment.
            w.Zprava(inbox, new[] {
                    Text(0x001A, "IPM.Note"), Text(0x0037, "Fotka z výletu"), Text(0x0042, "Karel Dvořák"),
                    Text(0x1013, "<html><head></head><body><p>Ahoj <b>světe</b></p><img src=\"http://sledovac.example/x.gif\">"
                        + "<img src=\"cid:obr1\"><script>alert(1)</script></body></html>") },
                null,
                new[] {
                    new[] { Cislo(0x3705, 1), Text(0x3707, "obr.png"), Text(0x370E, "image/png"), Text(0x3712, "<obr1>"), Bin(0x3701, Png) },
                    new[] { Cislo(0x3705, 1), Text(0x3707, "smlouva.pdf"), Bin(0x3701, new byte[300]) } });
            w.Zprava(inbox, new[] { Text(0x001A, "IPM.Note"), Text(0x0037, "Text"), Text(0x1000, "a < b & c\r\nviz http://example.cz/x") }, null, null);
            w.Zprava(karantena, new[] { Text(0x001A, "IPM.Note"), Text(0x0037, "Tajné"), Text(0x1000, "Heslo je kočka http://zly.example") },
                null, new[] { new[] { Cislo(0x3705, 1), Text(0x3707, "virus.exe"), Bin(0x3701, new byte[10]) } });
            string cesta = Path.Combine(slozka, "ui.pst");
            w.Uloz(cesta);
            return cesta;
        }

        static Zprava Nacti(Archiv a, string slozka, string predmet)
        {
            // Single throws when no folder or message, or more than one, matches, so the folder
            // names and subjects must stay unique.
            return a.Koren.Podslozky.Single(s => s.Nazev == slozka).NactiZpravy(null).Single(r => r.Predmet == predmet).Nacti();
        }

        [Fact]
        public void TiskZpravySHlavickouVlozenymObrazkemABezSkriptu()
        {
            using (var a = new Archiv(Archiv()))
            {
                var z = Nacti(a, "Inbox", "Fotka z výletu");
                // With the second argument false, the print keeps the inline image as a data URI
                // and drops the remote image and the script. With true, the remote URL remains.
                string html = Tisk.Html(z, false);
                Assert.Contains("<h1>Fotka z výletu</h1>", html);
                Assert.Contains("Ahoj <b>světe</b>", html);
                Assert.Contains("src=\"data:image/png;base64," + Convert.ToBase64String(Png) + "\"", html);
                Assert.DoesNotContain("sledovac.example", html);
                Assert.DoesNotContain("<script", html);
                // Obrázek vložený do těla už mezi přílohami hlavičky není.
                Assert.Contains("smlouva.pdf", html);
                Assert.DoesNotContain("obr.png", html);
                Assert.Contains("http://sledovac.example/x.gif", Tisk.Html(z, true));
            }
        }

        [Fact]
        public void ObsahZInternetuSeBlokujeAPocita()
        {
            // Only the CSS background URL and the protocol-relative image count as remote content,
            // so the count is 2. The data URI is kept, and the onerror handler and the javascript
            // link are both removed.
            string html = "<body style=\"background:url('https://a.example/p.png')\"><img src=//b.example/i.gif>"
                        + "<img src=\"data:image/gif;base64,R0lG\" onerror=\"x()\"><a href=\"javascript:x()\">a</a></body>";
            var v = HtmlBezpecne.Priprav(html, null, false, false);
            Assert.Equal(2, v.ZablokovanoZInternetu);
            Assert.DoesNotContain(".example", v.Html);
            Assert.DoesNotContain("x()", v.Html);
            Assert.Contains("data:image/gif;base64,R0lG", v.Html);
            // Allowing remote content leaves the count at 0 and keeps the URL in place.
            var povoleno = HtmlBezpecne.Priprav(html, null, true, false);
            Assert.Equal(0, povoleno.ZablokovanoZInternetu);
            Assert.Contains("https://a.example/p.png", povoleno.Html);
        }

        [Fact]
        public void TextovaZpravaSeEscapujeAZamcenaZacerni()
        {
            using (var a = new Archiv(Archiv()))
            {
                string html = Tisk.Html(Nacti(a, "Inbox", "Text"), false);
                // The plain-text body is HTML-escaped and the URL in it is turned into a link.
                Assert.Contains("a &lt; b &amp; c", html);
                Assert.Contains("<a href=\"http://example.cz/x\">", html);

                var zamcena = Nacti(a, "Quarantine", "Tajné");
                // A message from the Quarantine folder comes back locked. Even with remote content
                // allowed, its print contains no subject, body words, attachment name or link.
                Assert.True(zamcena.Zamcena);
                string tisk = Tisk.Html(zamcena, true);
                foreach (string slovo in new[] { "Tajné", "kočka", "zly.example", "virus" })
                    Assert.DoesNotContain(slovo, tisk);
                Assert.DoesNotContain("href", tisk);
            }
        }

        [Fact]
        public void DruhSlozkyAIkony()
        {
            using (var a = new Archiv(Archiv()))
            {
                Func<string, Slozka> s = n => a.Koren.Podslozky.Single(x => x.Nazev == n);
                // The root is classed as an archive. Inbox, Quarantine and the IPF.Appointment
                // folder get their own kinds, and any other folder falls back to Slozka.
                Assert.Equal(DruhSlozky.Archiv, Vzhled.Druh(a.Koren, false));
                Assert.Equal(DruhSlozky.Dorucena, Vzhled.Druh(s("Inbox"), false));
                Assert.Equal(DruhSlozky.Kalendar, Vzhled.Druh(s("Kalendář"), false));
                Assert.Equal(DruhSlozky.Antivir, Vzhled.Druh(s("Quarantine"), false));
                Assert.Equal(DruhSlozky.Slozka, Vzhled.Druh(s("Archiv 2023"), false));
            }
            // The icon list must hold exactly one image per DruhSlozky value.
            Assert.Equal(Enum.GetValues(typeof(DruhSlozky)).Length, Vzhled.IkonySlozek().Images.Count);
        }

        [Fact]
        public void HlavniOknoOtevreArchivSVybranouDorucenouPostouAHledaVCelemArchivu()
        {
            string cesta = Archiv();
            string[] uzly = null, vybrana = null;
            int zprav = -1, nalezeno = -1;
            Exception chyba = null;
            // WinForms needs an STA thread with its own message loop. Failures are stored in chyba
            // and asserted after Join, because an exception on this thread would not fail the
            // test.
            var vlakno = new Thread(() =>
            {
                try
                {
                    using (var okno = new HlavniOkno(cesta))
                    {
                        var strom = Najdi<TreeView>(okno).Single();
                        // The message list is the ListView in virtual mode. The search box is
                        // found next to the "celý archiv" check box, under that check box's
                        // grandparent.
                        var seznam = Najdi<ListView>(okno).First(l => l.VirtualMode);
                        var celyArchiv = Najdi<CheckBox>(okno).Single(c => c.Text == "celý archiv");
                        var hledat = Najdi<TextBox>(celyArchiv.Parent.Parent).Single();
                        var casovac = new System.Windows.Forms.Timer { Interval = 100 };
                        // After 30 seconds both phases stop waiting and go ahead, so the window
                        // always closes and the asserts report whatever state it reached.
                        var konec = DateTime.Now.AddSeconds(30);
                        casovac.Tick += delegate
                        {
                            // Phase one waits for the list to fill, records the top-level folders,
                            // the selected folder and the message count, then switches to a
                            // whole-archive search for "VYLET".
                            if (seznam.VirtualListSize == 0 && DateTime.Now < konec) return;
                            if (uzly == null)
                            {
                                uzly = strom.Nodes[0].Nodes.Cast<TreeNode>().Select(n => ((Slozka)n.Tag).Nazev).ToArray();
                                vybrana = new[] { ((Slozka)strom.SelectedNode.Tag).Nazev };
                                zprav = seznam.VirtualListSize;
                                // Hledání bez ohledu na velikost písmen a diakritiku.
                                celyArchiv.Checked = true;
                                hledat.Text = "VYLET";
                                return;
                            }
                            // Phase two treats a "Složka" title on column 1 as the sign that
                            // whole-archive results are shown, then records the hit count and
                            // closes the window.
                            if (seznam.Columns[1].Text != "Složka" && DateTime.Now < konec) return;
                            casovac.Stop();
                            nalezeno = seznam.VirtualListSize;
                            okno.Close();
                        };
                        // The timer starts only once the form is shown, so the controls exist and
                        // are laid out before the first tick.
                        okno.Shown += delegate { casovac.Start(); };
                        Application.Run(okno);
                    }
                }
                catch (Exception e) { chyba = e; }
            });
            vlakno.SetApartmentState(ApartmentState.STA);
            vlakno.Start();
            vlakno.Join();
            Assert.Null(chyba);
            // Nahoře výchozí složky, pak antivir, obyčejné složky a nakonec kalendář a jiné.
            Assert.Equal(new[] { "Inbox", "Quarantine", "Archiv 2023", "Kalendář" }, uzly);
            Assert.Equal(new[] { "Inbox" }, vybrana);
            // The Inbox holds two messages, and only "Fotka z výletu" matches the search.
            Assert.Equal(2, zprav);
            Assert.Equal(1, nalezeno);
        }

        /// <summary>
        /// Walks all descendant controls depth-first, yielding each matching control before its own
        /// children.
        /// </summary>
        static System.Collections.Generic.IEnumerable<T> Najdi<T>(Control c) where T : Control
        {
            foreach (Control d in c.Controls)
            {
                if (d is T) yield return (T)d;
                foreach (var x in Najdi<T>(d)) yield return x;
            }
        }
    }
}
