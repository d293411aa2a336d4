/*
 * Asks for the password of a protected archive before it is opened and returns whether opening may
 * continue. When archiv.MaHeslo is false it returns true without showing anything. Otherwise a
 * modal dialog checks every attempt with HesloSedi and closes with OK only on a match, so a wrong
 * password lets the user retry. Cancel or closing the window returns false.
 */
using System.Drawing;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui {
    /// <summary>
    /// Zeptá se na heslo k archivu chráněnému heslem, ještě než se archiv otevře.
    /// </summary>
    public static class OknoHesla {
        /// <summary>True, když archiv heslo nemá nebo ho uživatel zadal správně.</summary>
        public static bool Over(IWin32Window rodic, Archiv archiv, string nazevSouboru) {
            if (!archiv.MaHeslo) return true;

            using (var f = new Form()) {
                f.Text = "Heslo archivu";
                f.Font = new Font("Segoe UI", 9F);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(420, 150);
                f.BackColor = Color.White;
                Brand.NastavIkonu(f);

                var lText = new Label();
                lText.SetBounds(16, 14, 388, 40);
                lText.Text = "Archiv „" + nazevSouboru + "“ je v Outlooku chráněný heslem. Zadejte heslo:";
                f.Controls.Add(lText);

                var tHeslo = new TextBox();
                tHeslo.SetBounds(16, 58, 388, 26);
                // Masks the typed characters with the system password character.
                tHeslo.UseSystemPasswordChar = true;
                f.Controls.Add(tHeslo);

                var lChyba = new Label();
                lChyba.SetBounds(16, 88, 388, 20);
                lChyba.ForeColor = Brand.Cervena;
                lChyba.Visible = false;
                f.Controls.Add(lChyba);

                var bOtevrit = new Button { Text = "Otevřít", Font = new Font(f.Font, FontStyle.Bold) };
                bOtevrit.SetBounds(228, 114, 86, 28);
                var bZrusit = new Button { Text = "Zrušit", DialogResult = DialogResult.Cancel };
                bZrusit.SetBounds(320, 114, 84, 28);
                f.Controls.Add(bOtevrit);
                f.Controls.Add(bZrusit);
                // Enter triggers the same check as clicking Otevřít, and Esc cancels.
                f.AcceptButton = bOtevrit;
                f.CancelButton = bZrusit;

                // On a mismatch the dialog stays open and shows the error. The text is selected
                // and refocused so the next attempt simply overtypes it.
                bOtevrit.Click += (a, b) => {
                    if (archiv.HesloSedi(tHeslo.Text)) { f.DialogResult = DialogResult.OK; return; }
                    lChyba.Text = "Heslo nesouhlasí. Pozor na velká a malá písmena.";
                    lChyba.Visible = true;
                    tHeslo.SelectAll();
                    tHeslo.Focus();
                };
                // Puts the cursor in the password box once the dialog is visible, so typing can
                // start at once.
                f.Shown += (a, b) => tHeslo.Focus();
                return f.ShowDialog(rodic) == DialogResult.OK;
            }
        }
    }
}
