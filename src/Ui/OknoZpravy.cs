/*
 * Shows one message read-only in its own window through NahledZpravy. The status bar says whether
 * it is an embedded message, and Ctrl+P prints it. The content is loaded only after the window is
 * shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui {
    /// <summary>
    /// Zpráva ve vlastním okně, jen pro čtení. Ctrl+P ji vytiskne.
    /// </summary>
    public class OknoZpravy : Form {
        /// <summary>
        /// The single-argument form treats the message as an embedded one.
        /// </summary>
        public OknoZpravy(Zprava z) : this(z, true) { }

        /// <param name="vlozena">true = zpráva vložená v jiné zprávě; false = samostatně otevřená.</param>
        public OknoZpravy(Zprava z, bool vlozena) {
            Text = (string.IsNullOrEmpty(z.Predmet) ? "(bez předmětu)" : z.Predmet) + " – PST Prohlížeč";
            var oblast = Screen.PrimaryScreen.WorkingArea;
            // Uses 980×760 but shrinks to the primary work area minus 80 pixels each way on
            // smaller screens.
            Size = new Size(Math.Min(980, oblast.Width - 80), Math.Min(760, oblast.Height - 80));
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            Brand.NastavIkonu(this);

            var nahled = new NahledZpravy();
            nahled.Dock = DockStyle.Fill;
            Controls.Add(nahled);

            var spodek = new StatusStrip();
            var jenProCteni = new ToolStripStatusLabel(vlozena ? "Vložená zpráva – jen pro čtení" : "Jen pro čtení");
            jenProCteni.Spring = true;
            jenProCteni.TextAlign = ContentAlignment.MiddleLeft;
            spodek.Items.Add(jenProCteni);
            spodek.Items.Add(Brand.StavovyPopisek());
            Controls.Add(spodek);

            Shown += (a, b) => nahled.Zobraz(z);

            // The form sees keys before the focused preview control, so Ctrl+P works wherever the
            // focus is.
            KeyPreview = true;
            KeyDown += (o, e) => {
                if (e.Control && e.KeyCode == Keys.P) { nahled.Tiskni(); e.Handled = true; }
            };
        }
    }
}
