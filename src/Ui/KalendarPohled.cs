/*
 * A month-view calendar control with a toolbar of navigation buttons and a month label above a
 * KalendarMrizka grid that shows the month. NastavPolozky is the entry point. It passes the items
 * to the grid and finds the oldest start and the newest non-recurring start for the První and
 * Poslední buttons. It then opens the current month, or the newest item's month if the current
 * month is empty. Every navigation path (buttons, mouse wheel, Dnes) ends in NastavMesic, which
 * sets the month, updates the label and makes the grid recompute. The grid's select and open
 * events are re-raised as this control's own events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

using PstProhlizec.Pst;

namespace PstProhlizec.Ui {
  /// <summary>Údaj o jednom výskytu události (u opakovaných je jich v měsíci klidně víc).</summary>
  public class UdalostVMesici {
    public ZpravaRadek Polozka;
    public DateTime Zacatek, Konec;
    public string Predmet;
    public bool CelyDen;
  }

  /// <summary>Měsíční přehled kalendáře: ‹ leden 2026 › a pod tím mřížka.
  /// První přeskočí na nejstarší záznam, Poslední na nejnovější
  /// neopakovanou schůzku.</summary>
  public class KalendarPohled : UserControl {
    public event EventHandler<UdalostEventArgs> VybranaUdalost;
    public event EventHandler<UdalostEventArgs> OtevritUdalost;

    readonly KalendarMrizka mrizka = new KalendarMrizka();
    readonly Label lMesic = new Label();
    readonly Button bPrvni = new Button(), bPosledni = new Button();
    readonly ToolTip tipy = new ToolTip();
    /// <summary>
    /// Both stay null until NastavPolozky finds an item with a start date. While null, the matching
    /// button is disabled and its click handler does nothing.
    /// </summary>
    DateTime? prvni, posledni;

    public KalendarPohled() {
      BackColor = Color.White;
      var horni = new Panel {
        Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 4, 8, 4),
        BackColor = Color.White,
      };
      var ovladani = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
      var bPredchozi = Tlacitko("‹", "Předchozí měsíc (kolečko myši)");
      var bDnes = Tlacitko("Dnes", "Aktuální měsíc");
      var bDalsi = Tlacitko("›", "Další měsíc (kolečko myši)");
      bPredchozi.Click += (a, e) => Posun(-1);
      bDalsi.Click += (a, e) => Posun(1);
      bDnes.Click += (a, e) => NastavMesic(DateTime.Today);
      lMesic.AutoSize = true;
      lMesic.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
      lMesic.Margin = new Padding(10, 2, 0, 0);
      lMesic.ForeColor = Vzhled.Text;
      bPrvni.Text = "První"; bPosledni.Text = "Poslední";
      foreach (Button b in new[] { bPrvni, bPosledni }) {
        b.AutoSize = true; b.MinimumSize = new Size(70, 0);
        b.Margin = new Padding(0, 0, 4, 0);
      }
      bPrvni.Click += (a, e) => { if (prvni != null) NastavMesic(prvni.Value); };
      bPosledni.Click += (a, e) => { if (posledni != null) NastavMesic(posledni.Value); };
      ovladani.Controls.Add(bPrvni);
      ovladani.Controls.Add(bDnes);
      ovladani.Controls.Add(bPosledni);
      ovladani.Controls.Add(bPredchozi);
      ovladani.Controls.Add(bDalsi);
      ovladani.Controls.Add(lMesic);
      horni.Controls.Add(ovladani);

      mrizka.Dock = DockStyle.Fill;
      mrizka.Vybrano += (s, e) => { if (VybranaUdalost != null) VybranaUdalost(this, e); };
      mrizka.Otevrit += (s, e) => { if (OtevritUdalost != null) OtevritUdalost(this, e); };
      // Wheel up (positive Delta) goes back one month, and wheel down goes forward.
      mrizka.MouseWheel += (s, e) => Posun(e.Delta > 0 ? -1 : 1);
      // The Fill grid is added before the Top panel, so the panel claims its strip first and the
      // grid fills the rest.
      Controls.Add(mrizka);
      Controls.Add(horni);
    }

    static Button Tlacitko(string t, string tip) {
      var b = new Button { Text = t, AutoSize = true,
        MinimumSize = new Size(t.Length > 1 ? 60 : 32, 0),
        Margin = new Padding(0, 0, 4, 0) };
      new ToolTip().SetToolTip(b, tip);
      return b;
    }

    /// <summary>polozky = všechny položky poštovní složky Kalendář.</summary>
    public void NastavPolozky(List<ZpravaRadek> polozky) {
      mrizka.Polozky = polozky;
      prvni = posledni = null;
      // „poslední" = nejnovější schůzka, která se neopakuje. Opakované se mezi
      // kandidáty započítají, jen když žádná jiná není.
      DateTime? posledniOpakovana = null;
      foreach (ZpravaRadek z in polozky) {
        // Items without a start are ignored for both První and Poslední.
        if (z.Zacatek == null) continue;
        DateTime t = z.Zacatek.Value;
        if (prvni == null || t < prvni) prvni = t;
        if (z.Vzor == null && !z.Opakuje) {
          if (posledni == null || t > posledni) posledni = t;
        } else if (posledniOpakovana == null || t > posledniOpakovana)
          posledniOpakovana = t;
      }
      if (posledni == null) posledni = posledniOpakovana;
      bPrvni.Enabled = prvni != null;
      bPosledni.Enabled = posledni != null;
      tipy.SetToolTip(bPrvni, prvni == null ? "Kalendář je prázdný"
        : "Nejstarší záznam v kalendáři: " + prvni.Value.ToString("d. M. yyyy"));
      tipy.SetToolTip(bPosledni, posledni == null ? "Kalendář je prázdný"
        : "Nejnovější schůzka (bez opakovaných): " + posledni.Value.ToString("d. M. yyyy"));
      // kam se otevřít: nejdřív dnešní měsíc. Jen pokud je aktuální měsíc
      // prázdný, padne se na měsíc nejnovějšího záznamu.
      DateTime dnes = DateTime.Today, mesicDneska = new DateTime(dnes.Year, dnes.Month, 1);
      // This asks the grid's occurrence logic whether anything falls between the first of this
      // month and the first of the next.
      if (KalendarMrizka.Udalosti(polozky, mesicDneska,
          mesicDneska.AddMonths(1)).Count == 0) {
        DateTime? posledniZacatek = null;
        foreach (ZpravaRadek z in polozky)
          if (z.Zacatek != null && (posledniZacatek == null || z.Zacatek > posledniZacatek))
            posledniZacatek = z.Zacatek;
        // This fallback takes the newest start of any item, recurring ones included, unlike
        // posledni. NastavMesic later trims the full date to the first of its month.
        if (posledniZacatek != null) mesicDneska = posledniZacatek.Value;
      }
      NastavMesic(mesicDneska);
    }

    public void NastavMesic(DateTime d) {
      mrizka.Mesic = new DateTime(d.Year, d.Month, 1);
      string m = mrizka.Mesic.ToString("MMMM yyyy", new CultureInfo("cs-CZ"));
      lMesic.Text = char.ToUpper(m[0]) + m.Substring(1);
      // The grid must recompute after Mesic changes, or it keeps showing the old month.
      mrizka.Prepocitej();
    }

    void Posun(int o) {
      // Mesic is always day 1, so AddMonths never has to clamp the day.
      NastavMesic(mrizka.Mesic.AddMonths(o));
    }
  }

  /// <summary>
  /// Carries one occurrence unchanged from the grid to VybranaUdalost or OtevritUdalost.
  /// </summary>
  public class UdalostEventArgs : EventArgs {
    public UdalostVMesici Udalost;
    public UdalostEventArgs(UdalostVMesici u) { Udalost = u; }
  }
}
