/*
 * Shows a modal window with a running marquee while work runs on a background thread. Cancel or
 * closing the window does not close it but cancels the shared Stop token, so the work ends on its
 * own. Spust wires this together: when the window is shown it starts the work, records a cancel or
 * an exception, and then calls Hotovo. Only Hotovo lets the window actually close.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PstProhlizec.Ui {
    /// <summary>
    /// Okno s ukazatelem průběhu pro delší práci.
    /// Zavření okna práci zruší.
    /// </summary>
    public class OknoPrubehu : Form {
        public readonly CancellationTokenSource Stop = new CancellationTokenSource();
        private readonly Label lText = new Label();
        /// <summary>
        /// Set only by Hotovo; until then every close attempt is turned into a cancel request.
        /// </summary>
        private bool hotovo;

        public OknoPrubehu(string titulek) {
            Text = titulek;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 112);
            BackColor = Color.White;
            Brand.NastavIkonu(this);

            lText.SetBounds(16, 14, 428, 40);
            lText.Text = "Připravuji…";
            lText.AutoEllipsis = true;

            var ukazatel = new ProgressBar {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30
            };
            ukazatel.SetBounds(16, 54, 428, 14);

            var bStop = new Button { Text = "Zrušit" };
            bStop.SetBounds(354, 78, 90, 26);
            // Only requests cancellation; the window stays until the work observes the token and
            // ends.
            bStop.Click += (a, b) => { Stop.Cancel(); lText.Text = "Ruším…"; };

            Controls.Add(lText);
            Controls.Add(ukazatel);
            Controls.Add(bStop);
            CancelButton = bStop;

            // Closing with the title bar or Esc before the work ends is refused and turned into a
            // cancel, so ShowDialog cannot return while the work is still running.
            FormClosing += (s, e) => {
                if (!hotovo) { e.Cancel = true; Stop.Cancel(); }
            };
        }

        /// <summary>Průběh – vlákno práce ho plní a okno ho vypisuje.</summary>
        public IProgress<string> Prubeh => new Progress<string>(t => { if (!IsDisposed) lText.Text = t; });

        /// <summary>
        /// Sets the flag first so the FormClosing handler lets this close through.
        /// </summary>
        public void Hotovo() { hotovo = true; Close(); }

        /// <summary>
        /// Provede práci s oknem průběhu na pozadí a vrátí true, když
        /// skončila; false když ji uživatel zrušil nebo když spadla (pak hlásí chybu).
        /// </summary>
        public static bool Spust(IWin32Window okno, string titulek, Action<CancellationToken, IProgress<string>> prace) {
            using (var f = new OknoPrubehu(titulek)) {
                Exception chyba = null;
                bool zruseno = false;
                // Fetched once on the UI thread, because each read of Prubeh creates a new
                // Progress bound to the calling thread's context.
                var p = f.Prubeh;
                f.Shown += async (a, b) => {
                    // Only an OperationCanceledException counts as a cancel; any other exception
                    // is kept and reported after the window closes.
                    try { await Task.Run(() => prace(f.Stop.Token, p)); }
                    catch (OperationCanceledException) { zruseno = true; }
                    catch (Exception e) { chyba = e; }
                    // Runs after every outcome, so the modal loop always ends.
                    f.Hotovo();
                };
                f.ShowDialog(okno);
                // A failure is reported here and returns false, the same value a cancel returns.
                if (chyba != null) { Soubory.Chyba(okno, titulek + " – nepovedlo se.", chyba); return false; }
                return !zruseno;
            }
        }
    }
}
