/*
 * Shows a two-column table of facts about an archive that InfoArchivu.Spocitej computes on a
 * background task when the window is first shown. Progress texts update the status label, and
 * closing the window cancels the computation through the shared token. When the results arrive
 * they are kept in radky and filled into the list. The copy button is enabled only then and puts
 * the same rows on the clipboard as text. Rows with a null value are drawn as bold red headings
 * without a second column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui {
    /// <summary>
    /// Informace o archivu: údaje se spočítají na pozadí a jdou zkopírovat jako text.
    /// </summary>
    public class OknoInfo : Form {
        private readonly ListView lv = new ListView();
        private readonly Label lStav = new Label();
        private readonly Button bKopirovat = new Button();
        /// <summary>
        /// Cancelled in FormClosed so a computation still running when the window closes can stop
        /// early.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Null until the computation succeeds; the copy handler returns early while it is null.
        /// </summary>
        private List<KeyValuePair<string, string>> radky;

        public OknoInfo(Archiv a) {
            Text = "Informace o archivu – " + a.Nazev;
            Font = new Font("Segoe UI", 9F);
            Size = new Size(780, 620);
            MinimumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            Brand.NastavIkonu(this);
            BackColor = Color.White;

            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HeaderStyle = ColumnHeaderStyle.None;
            lv.BorderStyle = BorderStyle.None;
            lv.Columns.Add("Údaj", 270);
            lv.Columns.Add("Hodnota", 470);
            Vzhled.StylPruzkumnika(lv);
            // Keeps the value column filling the rest of the width, with a minimum of 200: at a
            // client width of 760 and a first column of 270, it becomes 486.
            lv.Resize += (b, c) => { if (lv.Columns.Count == 2) lv.Columns[1].Width = Math.Max(200, lv.ClientSize.Width - lv.Columns[0].Width - 4); };

            var spodek = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(10, 8, 10, 8), BackColor = Vzhled.Bezova };
            lStav.Dock = DockStyle.Fill;
            lStav.TextAlign = ContentAlignment.MiddleLeft;
            lStav.ForeColor = Vzhled.Seda;
            lStav.Text = "Počítám…";
            var bZavrit = new Button { Text = "Zavřít", Dock = DockStyle.Right, Width = 90 };
            bZavrit.Click += (b, c) => Close();
            bKopirovat.Text = "Kopírovat";
            bKopirovat.Dock = DockStyle.Right;
            bKopirovat.Width = 100;
            bKopirovat.Enabled = false;
            new ToolTip().SetToolTip(bKopirovat, "Zkopíruje všechny údaje jako text – třeba do e-mailu nebo protokolu.");
            bKopirovat.Click += (b, c) => {
                if (radky == null) return;
                try {
                    // Any clipboard failure is ignored, and the status text then stays unchanged.
                    Clipboard.SetText(Program.Nazev + " v" + Program.Verze + " – informace o archivu\r\n\r\n" + InfoArchivu.JakoText(radky));
                    lStav.Text = "Zkopírováno do schránky.";
                } catch { }
            };
            var odstup = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Vzhled.Bezova };
            spodek.Controls.Add(lStav);
            spodek.Controls.Add(bKopirovat);
            spodek.Controls.Add(odstup);
            spodek.Controls.Add(bZavrit);
            Controls.Add(lv);
            Controls.Add(spodek);
            CancelButton = bZavrit;

            // Ends the background work when the window is closed by any route.
            FormClosed += (b, c) => stop.Cancel();
            Shown += async (b, c) => {
                // Created on the UI thread, so reports from the worker run on the UI thread. The
                // IsDisposed check avoids touching a closed window.
                var prubeh = new Progress<string>(t => { if (!IsDisposed) lStav.Text = t; });
                List<KeyValuePair<string, string>> r;
                // A cancel after closing ends silently. Any other failure shows its message in the
                // status line and leaves the list empty and copying disabled.
                try { r = await Task.Run(() => InfoArchivu.Spocitej(a, stop.Token, prubeh)); radky = r; }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { if (!IsDisposed) lStav.Text = "Nejde spočítat: " + ex.Message; return; }
                // The window may have closed while the task was running, so nothing is filled into
                // a disposed list.
                if (IsDisposed) return;

                var tucne = new Font(Font, FontStyle.Bold);
                lv.BeginUpdate();
                foreach (var kv in r) {
                    ListViewItem it;
                    // A null value marks a heading row.
                    if (kv.Value == null) {
                        it = new ListViewItem(kv.Key);
                        it.Font = tucne;
                        it.ForeColor = Vzhled.Cervena;
                    } else {
                        it = new ListViewItem(kv.Key);
                        it.SubItems.Add(kv.Value);
                        it.ToolTipText = kv.Value;
                    }
                    lv.Items.Add(it);
                }
                // Tooltips show the full value when the second column cuts it off.
                lv.ShowItemToolTips = true;
                lv.EndUpdate();
                lStav.Text = "Verze Outlooku a data jsou odhad z obsahu – PST je samo neukládá.";
                bKopirovat.Enabled = true;
            };
        }
    }
}
