/*
 * Shows the main window of a read-only PST archive viewer: a folder tree on the left, and on the
 * right a virtual message list or month calendar above a preview pane. Otevri loads an Archiv on a
 * worker thread, NaplnStrom fills the tree and selects a default folder, and that selection runs
 * VyberSlozku. VyberSlozku loads the folder's rows in the background, sorts them with SeradSeznam
 * and narrows them with Filtruj. The result goes into zobrazene, which PolozkaSeznamu reads on
 * demand. The counters poradiSlozky and poradiZpravy let late background results be dropped.
 * Searching either filters the open folder in memory or, with "celý archiv" checked, runs Hledej
 * over every folder on a cancellable worker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PstProhlizec.Pst;

namespace PstProhlizec.Ui {
	public class HlavniOkno : Form {
		private readonly Button bOtevrit = new Button();
		private readonly Label lArchiv = new Label();
		private readonly Button bInfo = new Button();
		private readonly TreeView strom = new TreeView();
		private readonly ListView seznam = new ListView();
		private readonly TextBox hledat = new TextBox();
		private readonly Label lSlozka = new Label();
		private readonly NahledZpravy nahled = new NahledZpravy();
		private readonly KalendarPohled kalendar = new KalendarPohled();
		private readonly CheckBox bSeznam = new CheckBox();
		private readonly CheckBox bMesic = new CheckBox();
		/// <summary>
		/// The user's choice between month and list view for calendar folders; ZobrazKalendar only
		/// shows the month view when this is set and the search box is also empty.
		/// </summary>
		private bool rezimMesic = true;
		private readonly CheckBox cArchiv = new CheckBox();
		private readonly CheckBox cText = new CheckBox();
		private readonly ToolStripStatusLabel lStav = new ToolStripStatusLabel();
		private readonly ImageList ikonySeznamu = new ImageList();
		/// <summary>
		/// Debounces typing: every keystroke restarts it, so Filtruj runs once after a pause of 250
		/// ms, or 700 ms in whole-archive mode.
		/// </summary>
		private readonly System.Windows.Forms.Timer casovacHledani = new System.Windows.Forms.Timer();
		/// <summary>
		/// Debounces list selection by 120 ms, so holding an arrow key loads only the row where the
		/// selection stops into the preview.
		/// </summary>
		private readonly System.Windows.Forms.Timer casovacVyberu = new System.Windows.Forms.Timer();

		/// <summary>
		/// True while the list holds whole-archive search results; ZobrazKalendar then never shows
		/// the month view, even when the open folder is a calendar.
		/// </summary>
		private bool vysledkyHledani;
		/// <summary>
		/// Set only while VyberSlozku unchecks cArchiv itself, so the checkbox handlers skip
		/// re-running the search or reloading the folder.
		/// </summary>
		private bool potlacitVolby;
		/// <summary>
		/// Cancellation source of the running whole-archive search; ZrusHledani cancels it and
		/// clears the field.
		/// </summary>
		private CancellationTokenSource hledani;
		private Archiv archiv;
		private Pst.Slozka slozka;
		/// <summary>
		/// Every row of the open folder or of the last archive search, kept in the current sort
		/// order.
		/// </summary>
		private List<ZpravaRadek> vsechny = new List<ZpravaRadek>();
		/// <summary>
		/// The rows the virtual list shows: the same list as vsechny when there is no query,
		/// otherwise a filtered copy. Every list index refers to this list.
		/// </summary>
		private List<ZpravaRadek> zobrazene = new List<ZpravaRadek>();
		/// <summary>
		/// Generation counters. Each async load takes ++counter and drops its result if the counter
		/// has moved meanwhile. Example: folder A starts with 1, folder B is clicked and gets 2, so
		/// when A finishes, 1 != 2 and A's rows are discarded.
		/// </summary>
		private int poradiSlozky;
		private int poradiZpravy;
		/// <summary>
		/// Hledej stops collecting at this many matches, and the status line then says only the
		/// first ones are shown.
		/// </summary>
		private const int MaxVysledku = 10000;

		private Font tucne;
		/// <summary>
		/// Index into sloupce of the sort column and its direction; NastavSloupce resets both to
		/// the column set's default.
		/// </summary>
		private int razeniSloupec = 3;
		private bool razeniSestupne = true;
		private SplitContainer vpravoSplit;
		/// <summary>
		/// Index of the column UpravSirku stretches over the remaining width.
		/// </summary>
		private int vyplnSloupec = 2;
		/// <summary>
		/// Whether unread rows are drawn bold; NastavSloupce turns it off for contacts, calendar,
		/// tasks and notes.
		/// </summary>
		private bool tucneNeprectene = true;
		/// <summary>
		/// Splitter distance saved before the month view enlarged the top pane; -1 means the pane
		/// is not enlarged and nothing needs restoring.
		/// </summary>
		private int vyskaSeznamu = -1;
		/// <summary>
		/// One list column: header text, width, alignment, cell text, comparer for sorting, and
		/// whether the first click on it sorts descending.
		/// </summary>
		private class Sloupec {
			public string Nazev;
			public int Sirka;
			public HorizontalAlignment Zarovnani;
			public Func<ZpravaRadek, string> Text;
			public Comparison<ZpravaRadek> Porovnej;
			public bool Sestupne;
			public Sloupec(string nazev, int sirka, Func<ZpravaRadek, string> text, Comparison<ZpravaRadek> porovnej, bool sestupne, HorizontalAlignment zarovnani) {
				Nazev = nazev; Sirka = sirka; Text = text; Porovnej = porovnej; Sestupne = sestupne; Zarovnani = zarovnani;
			}
		}
		/// <summary>
		/// The current columns. Every set NastavSloupce builds starts with the attachment column at
		/// index 0, which is drawn by image only, so PolozkaSeznamu fills text from index 1.
		/// </summary>
		private Sloupec[] sloupce;
		/// <summary>
		/// Key of the column set now shown: the content kind as int, or 100 for archive search.
		/// NastavSloupce compares against it to skip rebuilding.
		/// </summary>
		private int? zobrazenyKlic;
		/// <summary>
		/// Node last right-clicked in the tree, so the context menu targets it rather than the
		/// selected node; SlozkaMenu reads it once and clears it.
		/// </summary>
		private TreeNode menuUzel;
		private FlowLayoutPanel prepinacKalendare;
		/// <summary>
		/// One shared tooltip, so each newly opened archive replaces the full-path tip on lArchiv.
		/// </summary>
		private readonly ToolTip tipCesty = new ToolTip();

		/// <summary>
		/// soubor is an optional path that is opened on Load once the layout is sized; null or
		/// empty opens nothing.
		/// </summary>
		public HlavniOkno(string soubor) {
			Text = "PST Prohlížeč v" + Program.Verze;
			Font = new Font("Segoe UI", 9F);
			Brand.NastavIkonu(this);
			var oblast = Screen.PrimaryScreen.WorkingArea;
			// Caps the window at 1400x900 but keeps it 40 px smaller than the work area; for
			// example, a 1366x728 work area gives 1326x688.
			Size = new Size(Math.Min(1400, oblast.Width - 40), Math.Min(900, oblast.Height - 40));
			MinimumSize = new Size(900, 560);
			StartPosition = FormStartPosition.CenterScreen;
			AllowDrop = true;
			KeyPreview = true;
			// Bold variant of the form font, used for the open button, the tree root, unread
			// folders and unread list rows.
			tucne = new Font(Font, FontStyle.Bold);

			// horní pruh – Otevřít archiv
			var horni = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White, Padding = new Padding(8, 8, 8, 4) };
			var radek = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
			bOtevrit.Text = "Otevřít archiv…"; bOtevrit.AutoSize = true; bOtevrit.Font = tucne;
			bOtevrit.BackColor = Color.FromArgb(204, 228, 247); bOtevrit.UseVisualStyleBackColor = false; bOtevrit.Padding = new Padding(6, 2, 6, 2);
			bOtevrit.Click += delegate { VyberSoubor(); };
			lArchiv.AutoSize = true; lArchiv.Margin = new Padding(12, 9, 0, 0); lArchiv.ForeColor = Brand.Seda;
			lArchiv.Text = "Archiv jen prohlíží – nic v něm nemění. Soubor .pst můžete do okna i přetáhnout.";
			bInfo.Text = "Informace o archivu…"; bInfo.AutoSize = true; bInfo.Margin = new Padding(12, 3, 0, 0); bInfo.Visible = false;
			new ToolTip().SetToolTip(bInfo, "Formát, čím a kdy archiv nejspíš vznikl (verze Outlooku z položek), rozsah dat, počty.");
			bInfo.Click += delegate { if (archiv != null) new OknoInfo(archiv).ShowDialog(this); };
			radek.Controls.Add(bOtevrit); radek.Controls.Add(lArchiv); radek.Controls.Add(bInfo);
			var logo = Brand.LogoPanel(34); logo.Dock = DockStyle.Right;
			horni.Controls.Add(radek); horni.Controls.Add(logo);

			var cara = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Brand.Linka };

			// levý panel – složky
			strom.Dock = DockStyle.Fill; strom.BorderStyle = BorderStyle.None; strom.HideSelection = false; strom.FullRowSelect = true;
			strom.ShowLines = false; strom.ItemHeight = 26; strom.Indent = 16; strom.ImageList = Vzhled.IkonySlozek();
			// Only the text part is custom-drawn, by KresliUzel; icons come from the ImageList,
			// indexed by the DruhSlozky value cast to int.
			strom.DrawMode = TreeViewDrawMode.OwnerDrawText;
			strom.DrawNode += KresliUzel;
			strom.ShowNodeToolTips = true;
			// Forces a repaint on focus change because KresliUzel picks the selection colour from
			// strom.Focused.
			strom.GotFocus += delegate { strom.Invalidate(); };
			strom.LostFocus += delegate { strom.Invalidate(); };
			// Nodes whose Tag is not a Slozka give null, and VyberSlozku ignores null.
			strom.AfterSelect += delegate(object s, TreeViewEventArgs e) { if (e.Node != null) VyberSlozku(e.Node.Tag as Pst.Slozka); };
			var menuStromu = new ContextMenuStrip();
			// Target folder shared by the three menu handlers; the Opening handler sets it from
			// SlozkaMenu each time the menu opens.
			Pst.Slozka cil = null;
			var mPrilohy = menuStromu.Items.Add("Uložit přílohy ze složky (nejdřív výběr: datum, typ souboru)…", null, delegate { if (cil != null) Exporty.Prilohy(this, cil); });
			var mKontakty = menuStromu.Items.Add("Exportovat kontakty (.vcf / CSV)…", null, delegate { if (cil != null) Exporty.Kontakty(this, cil); });
			var mKalendar = menuStromu.Items.Add("Exportovat kalendář (.ics)…", null, delegate { if (cil != null) Exporty.Kalendar(this, cil, archiv == null ? "" : archiv.Pst.Cesta); });
			// Cancels the menu when no folder is targeted, shows only the export that fits the
			// folder's content kind, and disables every item for antivirus folders.
			menuStromu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e) {
				var sl = SlozkaMenu(); cil = sl;
				if (sl == null) { e.Cancel = true; return; }
				var antivir = sl.JeAntivirova;
				mPrilohy.Visible = sl.Obsah == DruhObsahu.Posta || sl.Obsah == DruhObsahu.Denik;
				mKontakty.Visible = sl.Obsah == DruhObsahu.Kontakty;
				mKalendar.Visible = sl.Obsah == DruhObsahu.Kalendar;
				foreach (ToolStripItem it in menuStromu.Items) { it.Enabled = !antivir; it.ToolTipText = antivir ? "Složka antiviru – nic se z ní neexportuje." : null; }
				// The loop above cleared every tooltip, so the attachment item gets its
				// explanatory tip back here.
				if (!antivir) mPrilohy.ToolTipText = "Otevře okno s výběrem – rozsah dat, přípony, podsložky. Nic se neuloží, dokud nepotvrdíte „Uložit přílohy“.";
			};
			strom.ContextMenuStrip = menuStromu;
			// Records the node before the menu's Opening event, because a right click does not
			// change the tree's selected node.
			strom.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e) { if (e.Button == MouseButtons.Right) menuUzel = e.Node; };

			// v pravo – název složky, hledání, seznam, náhled
			var nahore = new Panel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(10, 7, 8, 5), BackColor = Color.White };
			lSlozka.Dock = DockStyle.Fill; lSlozka.TextAlign = ContentAlignment.MiddleLeft;
			lSlozka.Font = new Font("Segoe UI", 11F, FontStyle.Bold); lSlozka.ForeColor = Vzhled.Text; lSlozka.AutoEllipsis = true;
			var lHledat = new Label(); lHledat.Text = "Hledat:"; lHledat.AutoSize = true; lHledat.Dock = DockStyle.Right; lHledat.Padding = new Padding(0, 4, 4, 0); lHledat.ForeColor = Brand.Seda;
			hledat.Dock = DockStyle.Right; hledat.Width = 240;
			new ToolTip().SetToolTip(hledat, "Hledá v předmětu, odesílateli a příjemcích zpráv v otevřené složce (Ctrl+F). Na velikosti písmen ani diakritice nezáleží.");
			// A whole-archive search reloads every folder, so it waits longer for typing to settle
			// than the in-memory filter does.
			hledat.TextChanged += delegate { casovacHledani.Stop(); casovacHledani.Interval = cArchiv.Checked ? 700 : 250; casovacHledani.Start(); };
			casovacHledani.Interval = 250;
			// After filtering, a calendar folder is re-shown, because a non-empty query switches
			// it from the month grid to the list.
			casovacHledani.Tick += delegate { casovacHledani.Stop(); Filtruj(); if (slozka != null && slozka.Obsah == DruhObsahu.Kalendar) ZobrazKalendar(); };
			var prepinac = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, 0, 12, 0) };
			// Two checkbox buttons act as a toggle; Click sets rezimMesic, and ZobrazKalendar then
			// sets both Checked states.
			foreach (var b in new[] { bMesic, bSeznam }) {
				b.Appearance = Appearance.Button; b.AutoSize = true; b.Margin = new Padding(0); b.MinimumSize = new Size(70, 0);
				b.TextAlign = ContentAlignment.MiddleCenter; b.FlatStyle = FlatStyle.System; prepinac.Controls.Add(b);
			}
			bMesic.Text = "Měsíc"; bSeznam.Text = "Seznam";
			bMesic.Click += delegate { rezimMesic = true; ZobrazKalendar(); };
			bSeznam.Click += delegate { rezimMesic = false; ZobrazKalendar(); };
			prepinac.Visible = false;
			prepinacKalendare = prepinac;
			var celyArchiv = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(6, 2, 0, 0) };
			cArchiv.Text = "celý archiv"; cText.Text = "i text zpráv";
			foreach (var c in new[] { cArchiv, cText }) { c.AutoSize = true; c.Margin = new Padding(4, 0, 0, 0); celyArchiv.Controls.Add(c); }
			// Body-text search exists only for whole-archive search; the cArchiv handler enables
			// it.
			cText.Enabled = false;
			var tipArchiv = new ToolTip();
			tipArchiv.SetToolTip(cArchiv, "Hledat ve všech složkách archivu, ne jen v otevřené složce.");
			tipArchiv.SetToolTip(cText, "Prohledat i text zpráv – u velkého archivu to trvá déle (průběh je dole ve stavovém řádku).");
			// cText.Enabled follows cArchiv even when suppressed. Checking starts whole-archive
			// mode through Filtruj; unchecking cancels any search and reloads the open folder to
			// bring back its own rows.
			cArchiv.CheckedChanged += delegate { cText.Enabled = cArchiv.Checked; if (potlacitVolby) return; if (cArchiv.Checked) Filtruj(); else { ZrusHledani(); if (slozka != null) VyberSlozku(slozka); } };
			cText.CheckedChanged += delegate { if (!potlacitVolby && cArchiv.Checked) Filtruj(); };
			hledat.KeyDown += delegate(object s, KeyEventArgs e) {
				// Enter filters at once instead of waiting for the timer. Escape clears the text,
				// and the resulting TextChanged leads to Filtruj, which in whole-archive mode
				// cancels the running search.
				if (e.KeyCode == Keys.Return) { casovacHledani.Stop(); Filtruj(); e.SuppressKeyPress = true; }
				else if (e.KeyCode == Keys.Escape) { hledat.Text = ""; e.SuppressKeyPress = true; }
			};
			nahore.Controls.Add(lSlozka); nahore.Controls.Add(prepinac); nahore.Controls.Add(lHledat); nahore.Controls.Add(hledat); nahore.Controls.Add(celyArchiv);

			ikonySeznamu.ImageSize = new Size(16, 24); ikonySeznamu.ColorDepth = ColorDepth.Depth32Bit;
			// Image 0 is a blank placeholder and image 1 a paperclip; PolozkaSeznamu picks 0 or 1
			// by MaPrilohy, so every row has an image of the same 16x24 size.
			ikonySeznamu.Images.Add(new Bitmap(16, 24));
			ikonySeznamu.Images.Add(Soubory.Sponka(24));
			seznam.Dock = DockStyle.Fill; seznam.View = View.Details; seznam.FullRowSelect = true; seznam.HideSelection = false;
			// In virtual mode the list owns no items: NastavPocet sets the row count and
			// PolozkaSeznamu builds each visible row from zobrazene.
			seznam.MultiSelect = false; seznam.VirtualMode = true; seznam.SmallImageList = ikonySeznamu; seznam.BorderStyle = BorderStyle.None;
			Vzhled.StylPruzkumnika(seznam);
			seznam.RetrieveVirtualItem += PolozkaSeznamu;
			seznam.Resize += delegate { UpravSirku(); };
			seznam.SelectedIndexChanged += delegate { casovacVyberu.Stop(); casovacVyberu.Start(); };
			seznam.ColumnClick += delegate(object s, ColumnClickEventArgs e) { Serad(e.Column); };
			seznam.DoubleClick += delegate { OtevriVOkne(); };
			seznam.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) OtevriVOkne(); };
			var menuSeznamu = new ContextMenuStrip();
			menuSeznamu.Items.Add("Otevřít v okně", null, delegate { OtevriVOkne(); });
			menuSeznamu.Items.Add("Uložit jako .msg / .eml…", null, delegate { UlozVybranou(); });
			menuSeznamu.Items.Add("Tisk…", null, delegate { TiskniVybranou(); });
			seznam.ContextMenuStrip = menuSeznamu;
			// Mail columns are set up front so the list has headers before any archive is open.
			NastavSloupce(DruhObsahu.Posta);
			casovacVyberu.Interval = 120;
			casovacVyberu.Tick += delegate { casovacVyberu.Stop(); ZobrazVybranou(); };

			var pohledy = new Panel { Dock = DockStyle.Fill };
			kalendar.Dock = DockStyle.Fill; kalendar.Visible = false;
			// Calendar clicks reuse the same preview and open-in-window paths as the list.
			kalendar.VybranaUdalost += delegate(object o, UdalostEventArgs e) { ZobrazPolozku(e.Udalost.Polozka); };
			kalendar.OtevritUdalost += delegate(object o, UdalostEventArgs e) { OtevriVOkne(e.Udalost.Polozka); };
			// List and calendar both fill the same panel; ZobrazKalendar shows one and hides the
			// other.
			pohledy.Controls.Add(seznam); pohledy.Controls.Add(kalendar); pohledy.Controls.Add(nahore);
			nahled.Dock = DockStyle.Fill; nahled.Vycisti("Otevřete archiv Outlooku (.pst) tlačítkem „Otevřít archiv…“ nebo ho přetáhněte do okna.");
			var vpravo = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 5, BackColor = Brand.Linka };
			vpravoSplit = vpravo;
			vpravo.Panel1.BackColor = Color.White; vpravo.Panel2.BackColor = Color.White;
			vpravo.Panel1.Controls.Add(pohledy); vpravo.Panel2.Controls.Add(nahled);

			// stavový řádek
			var stav = new StatusStrip();
			lStav.Spring = true; lStav.TextAlign = ContentAlignment.MiddleLeft; lStav.Text = "Připraveno";
			var oProgramu = new ToolStripStatusLabel("O programu"); oProgramu.IsLink = true; oProgramu.Click += delegate { OProgramu(); };
			stav.Items.Add(lStav); stav.Items.Add(oProgramu); stav.Items.Add(Brand.StavovyPopisek());

			var hlavni = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 5, BackColor = Brand.Linka };
			hlavni.Panel1.BackColor = Color.White;
			hlavni.Panel1.Controls.Add(strom); hlavni.Panel2.Controls.Add(vpravo);
			Controls.Add(hlavni); Controls.Add(cara); Controls.Add(horni); Controls.Add(stav);

			Load += delegate {
				// Splitters are placed on Load, when real sizes are known: the tree gets a fifth
				// of the width (at least 200; 1400 gives 280) and the top pane two fifths of the
				// height (at least 160).
				hlavni.SplitterDistance = Math.Max(200, Width / 5);
				vpravo.SplitterDistance = Math.Max(160, (vpravo.Height - vpravo.SplitterWidth) * 2 / 5);
				if (!string.IsNullOrEmpty(soubor)) Otevri(soubor);
			};
			// Disposes the open archive and runs Soubory.Uklid when the window closes.
			FormClosed += delegate { if (archiv != null) archiv.Dispose(); Soubory.Uklid(); };

			// přetažení souboru do okna
			DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
			// Only the first dropped path is opened.
			DragDrop += delegate(object s, DragEventArgs e) { var cesty = e.Data.GetData(DataFormats.FileDrop) as string[]; if (cesty != null && cesty.Length > 0) Otevri(cesty[0]); };
			KeyDown += delegate(object s, KeyEventArgs e) {
				// KeyPreview lets these shortcuts reach the form whichever control has focus.
				if (e.Control && e.KeyCode == Keys.F) { hledat.Focus(); hledat.SelectAll(); e.Handled = true; }
				else if (e.Control && e.KeyCode == Keys.O) { VyberSoubor(); e.Handled = true; }
				else if (e.Control && e.KeyCode == Keys.P) { TiskniVybranou(); e.Handled = true; }
			};
		}

		/// <summary>
		/// Offers only existing files, and passes the chosen one to Otevri.
		/// </summary>
		private void VyberSoubor() {
			using (var dialog = new OpenFileDialog()) {
				dialog.Title = "Otevřít archiv Outlooku";
				dialog.Filter = "Datové soubory Outlooku (*.pst, *.ost)|*.pst;*.ost|Všechny soubory|*.*";
				dialog.CheckFileExists = true;
				dialog.ReadOnlyChecked = true;
				if (dialog.ShowDialog(this) == DialogResult.OK) Otevri(dialog.FileName);
			}
		}

		/// <summary>
		/// Builds the Archiv on a worker thread. On failure it reports the error and keeps the
		/// previously open archive. A password-protected archive is kept only if OknoHesla.Over
		/// accepts it. Only then is the old archive disposed and the new one's tree loaded.
		/// </summary>
		private async void Otevri(string cesta) {
			bOtevrit.Enabled = false; UseWaitCursor = true;
			lStav.Text = "Načítám archiv " + System.IO.Path.GetFileName(cesta) + "…";
			Archiv novy = null; Exception chyba = null;
			try { novy = await System.Threading.Tasks.Task.Run(() => new Archiv(cesta)); }
			catch (Exception e) { chyba = e; }
			UseWaitCursor = false; bOtevrit.Enabled = true;
			if (chyba != null) {
				lStav.Text = "Archiv nejde otevřít";
				MessageBox.Show(this, "Archiv „" + System.IO.Path.GetFileName(cesta) + "“ nejde otevřít.\r\n\r\n" + chyba.Message, "PST Prohlížeč", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// A rejected password disposes only the new archive; the current one stays open and
			// visible.
			if (novy.MaHeslo && !OknoHesla.Over(this, novy, System.IO.Path.GetFileName(cesta))) { novy.Dispose(); lStav.Text = "Archiv je chráněný heslem – neotevřeno"; return; }
			// The old archive is disposed only after the new one is fully accepted.
			if (archiv != null) archiv.Dispose();
			archiv = novy;
			var pst = archiv.Pst;
			Text = archiv.Nazev + " – PST Prohlížeč v" + Program.Verze;
			var heslo = archiv.MaHeslo ? "  ·  heslo ověřeno" : "";
			// The label shows the path shortened to 80 characters by KratkaCesta; the full path
			// goes into the tooltip.
			lArchiv.Text = KratkaCesta(cesta, 80) + "  ·  " + Soubory.Velikost(pst.Velikost) + "  ·  " + (pst.Unicode ? "Outlook 2003 a novější" : "starý formát Outlook 97–2002") + heslo + "  ·  jen pro čtení";
			tipCesty.SetToolTip(lArchiv, cesta);
			bInfo.Visible = true;
			NaplnStrom();
			lStav.Text = "Archiv otevřen" + (pst.Varovani.Count > 0 ? " – soubor je částečně poškozený (" + pst.Varovani.Count + " varování), co jde přečíst, je zobrazené" : "");
		}

		/// <summary>
		/// Rebuilds the tree from scratch. Only top-level folders are sorted with PoradiSlozek;
		/// deeper levels keep the order Podslozky gives. Setting SelectedNode at the end fires
		/// AfterSelect, which loads that folder.
		/// </summary>
		private void NaplnStrom() {
			strom.BeginUpdate(); strom.Nodes.Clear();
			var koren = new TreeNode(archiv.Nazev + "      ");
			koren.Tag = archiv.Koren; koren.ImageIndex = koren.SelectedImageIndex = 0;
			var pocet = 0;
			var podslozky = new List<Pst.Slozka>(archiv.Koren.Podslozky);
			podslozky.Sort(PoradiSlozek);
			foreach (var s in podslozky) koren.Nodes.Add(Uzel(s, ref pocet));
			strom.Nodes.Add(koren);
			// pocet counts every folder at every depth, so up to 60 folders are fully expanded,
			// and larger archives show only the first level.
			if (pocet <= 60) koren.ExpandAll(); else koren.Expand();
			strom.EndUpdate();
			// po otevření souboru se ukáže doručená pošta, ne seznam všech složek
			var vychozi = NajdiDorucenou(koren) ?? koren;
			strom.SelectedNode = vychozi;
		}

		/// <summary>
		/// Searches only the root's direct children: first for a non-empty folder of the Dorucena
		/// kind, then for any non-empty folder. Null makes the caller fall back to the root.
		/// </summary>
		private static TreeNode NajdiDorucenou(TreeNode koren) {
			foreach (TreeNode n in koren.Nodes) {
				var s = n.Tag as Pst.Slozka;
				if (s != null && s.PocetZprav > 0 && Vzhled.Druh(s, false) == DruhSlozky.Dorucena) return n;
			}
			foreach (TreeNode n in koren.Nodes) {
				var s = n.Tag as Pst.Slozka;
				if (s != null && s.PocetZprav > 0) return n;
			}
			return null;
		}

		/// <summary>
		/// Builds the subtree recursively and increments pocet once per folder, so NaplnStrom can
		/// decide how far to expand.
		/// </summary>
		private TreeNode Uzel(Pst.Slozka s, ref int pocet) {
			pocet++;
			var uzel = new TreeNode(s.Nazev + "      " + (s.PocetZprav > 0 ? s.PocetZprav.ToString() : ""));
			uzel.Tag = s;
			var druh = Vzhled.Druh(s, false);
			uzel.ImageIndex = uzel.SelectedImageIndex = (int)druh;
			// Tooltip such as "3 zprávy, 1 nepřečtených", with the plural form chosen by Sklonuj.
			uzel.ToolTipText = s.PocetZprav + " " + Sklonuj(s.PocetZprav, "zpráva", "zprávy", "zpráv") + (s.PocetNeprectenych > 0 ? ", " + s.PocetNeprectenych + " nepřečtených" : "");
			var seznam = new List<Pst.Slozka>(s.Podslozky);
			foreach (var dite in seznam) uzel.Nodes.Add(Uzel(dite, ref pocet));
			return uzel;
		}

		// obyčejné složky v abecedě; zvláštní (výchozí) složky nahoře
		private static int PoradiSlozek(Pst.Slozka a, Pst.Slozka b) {
			int ra = Rad(Vzhled.Druh(a, false)), rb = Rad(Vzhled.Druh(b, false));
			if (ra != rb) return ra.CompareTo(rb);
			return string.Compare(a.Nazev, b.Nazev, StringComparison.CurrentCultureIgnoreCase);
		}
		/// <summary>
		/// Sort rank of folder kinds. Nevyzadana and Antivir share rank 5, so they sort by name
		/// between themselves, and unknown kinds come last at 7; for example, Odeslana (2) precedes
		/// an ordinary Slozka (6).
		/// </summary>
		private static int Rad(DruhSlozky d) {
			switch (d) {
				case DruhSlozky.Dorucena: return 0;
				case DruhSlozky.Koncepty: return 1;
				case DruhSlozky.Odeslana: return 2;
				case DruhSlozky.Odstranena: return 3;
				case DruhSlozky.KOdeslani: return 4;
				case DruhSlozky.Nevyzadana: return 5;
				case DruhSlozky.Antivir: return 5;
				case DruhSlozky.Slozka: return 6;
				default: return 7;
			}
		}

		// Kresli strom sám: text vždy do téhle oblasti, počet nepřečtených (a jemnou čarku u
		// označeného řádku), aby se položky nepřekrývaly.
		private void KresliUzel(object o, DrawTreeNodeEventArgs e) {
			// Skips nodes with empty bounds, which have nowhere to be drawn.
			if (e.Bounds.Width == 0 || e.Bounds.Height == 0) return;
			var s = e.Node.Tag as Pst.Slozka;
			var koren = (e.Node.Parent == null);
			var vybrany = (e.State & TreeNodeStates.Selected) != 0;
			// Widens the painted area to the tree's right edge, so the selection background and
			// the count sit across the full row rather than only behind the text.
			var plocha = new Rectangle(e.Bounds.X, e.Bounds.Y, Math.Max(e.Bounds.Width, strom.ClientSize.Width - e.Bounds.X - 2), e.Bounds.Height);
			using (var pozadi = new SolidBrush(vybrany ? (strom.Focused ? Vzhled.Vyber : Vzhled.VyberBezFokusu) : strom.BackColor)) e.Graphics.FillRectangle(pozadi, plocha);
			// A 2 px red bar on the left of the selected row, inset 4 px from top and bottom.
			if (vybrany) using (var cara2 = new SolidBrush(Vzhled.Cervena)) e.Graphics.FillRectangle(cara2, plocha.X, plocha.Y + 4, 2, plocha.Height - 8);

			// Draws the folder name from the Slozka rather than Node.Text, which also carries
			// padding and a message count.
			var text = koren ? archiv.Nazev : (s != null ? s.Nazev : e.Node.Text);
			var nepr = s != null && !koren && s.PocetNeprectenych > 0;
			var pismo = koren || nepr ? tucne : strom.Font;
			var format = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
			var pocet = "";
			var barva = Vzhled.Seda;
			if (s != null && !koren) {
				// An unread count wins and is drawn red in bold; otherwise the total message count
				// is drawn grey. The root shows no count.
				if (nepr) { pocet = s.PocetNeprectenych.ToString("N0"); barva = Vzhled.Cervena; }
				else if (s.PocetZprav > 0) pocet = s.PocetZprav.ToString("N0");
			}
			// Reserves the measured count width plus 10 px on the right, and the name gets the
			// rest (at least 10 px), so a long name ends in an ellipsis instead of overlapping the
			// count.
			var sirkaPoctu = pocet.Length > 0 ? TextRenderer.MeasureText(e.Graphics, pocet, pismo, Size.Empty, TextFormatFlags.NoPadding).Width + 10 : 0;
			var oblastTextu = new Rectangle(plocha.X + 5, plocha.Y, Math.Max(10, plocha.Width - 8 - sirkaPoctu), plocha.Height);
			TextRenderer.DrawText(e.Graphics, text, pismo, oblastTextu, Vzhled.Text, format);
			if (pocet.Length > 0) {
				var oblast = new Rectangle(plocha.Right - sirkaPoctu - 2, plocha.Y, sirkaPoctu, plocha.Height);
				TextRenderer.DrawText(e.Graphics, pocet, pismo, oblast, barva, format | TextFormatFlags.Right);
			}
		}

		/// <summary>
		/// Loads a folder into the list. It first leaves any search, clears the list and sets
		/// columns for the content kind. Then it loads rows on a worker, sorts and filters them,
		/// and selects the first row. Results that arrive after another folder or search has
		/// started are dropped.
		/// </summary>
		private async void VyberSlozku(Pst.Slozka s) {
			if (s == null) return;
			ZrusHledani(); vysledkyHledani = false;
			// Unchecks whole-archive mode with the handler suppressed, so unchecking does not
			// recursively reload this folder.
			if (cArchiv.Checked) { potlacitVolby = true; cArchiv.Checked = false; potlacitVolby = false; }
			// Taking a folder generation; bumping poradiZpravy also drops any preview still
			// loading from the previous folder.
			slozka = s; var moje = ++poradiSlozky; poradiZpravy++;
			lSlozka.Text = s.Nazev;
			// Empties the list at once, so rows of the previous folder never stay visible while
			// the new one loads.
			vsechny = new List<ZpravaRadek>(); zobrazene = vsechny;
			NastavPocet(0);
			NastavSloupce(s.Obsah);
			nahled.Vycisti("Načítám složku…");
			lStav.Text = "Načítám složku " + s.Nazev + "…";
			var chyby = new List<string>();
			List<ZpravaRadek> nacteno = null;
			// NactiZpravy reports its read problems into chyby; an exception is added there too,
			// and the folder then shows as empty.
			try { nacteno = await System.Threading.Tasks.Task.Run(() => s.NactiZpravy(chyby)); }
			catch (Exception e) { chyby.Add(e.Message); }
			if (moje != poradiSlozky) return;
			vsechny = nacteno ?? new List<ZpravaRadek>();
			// Sorts before filtering, so the current search text also applies to the new folder
			// and its hits appear in sort order.
			SeradSeznam();
			Filtruj();
			nahled.Vycisti(vsechny.Count == 0 ? "Složka je prázdná." : "Vyberte položku ze seznamu.");
			var posta = s.Obsah == DruhObsahu.Posta || s.Obsah == DruhObsahu.Denik;
			// The status line shows the folder path, the row count with its Czech plural, an
			// antivirus note, and only the first read error.
			lStav.Text = CestaSlozky(s) + "  ·  " + vsechny.Count.ToString("N0") + " " + (posta ? Sklonuj(vsechny.Count, "zpráva", "zprávy", "zpráv") : Sklonuj(vsechny.Count, "položka", "položky", "položek"))
				+ (s.JeAntivirova ? "  ·  složka antiviru – přílohy zamčené" : "") + (chyby.Count > 0 ? "  ·  " + chyby[0] : "");
			// Selecting row 0 goes through the selection timer and so loads the preview.
			if (zobrazene.Count > 0) { seznam.SelectedIndices.Clear(); seznam.SelectedIndices.Add(0); seznam.EnsureVisible(0); }
			ZobrazKalendar();
		}

		/// <summary>
		/// Clears the selection and scrolls to the top before resizing, so the list is never left
		/// scrolled past its new end. The Invalidate also repaints when the count stays the same
		/// but the rows behind it have changed.
		/// </summary>
		private void NastavPocet(int n) {
			seznam.BeginUpdate();
			try {
				seznam.SelectedIndices.Clear();
				if (seznam.VirtualListSize > 0) seznam.EnsureVisible(0);
				seznam.VirtualListSize = n;
				if (n > 0) seznam.EnsureVisible(0);
			} finally {
				seznam.EndUpdate();
			}
			seznam.Invalidate();
		}

		/// <summary>
		/// Walks Rodic up to the root (which is excluded) and puts the archive name first, giving
		/// for example "Archiv / Složka / Podsložka".
		/// </summary>
		private string CestaSlozky(Pst.Slozka s) {
			var cast = new List<string>();
			for (var p = s; p != null && p != archiv.Koren; p = p.Rodic) cast.Insert(0, p.Nazev);
			cast.Insert(0, archiv.Nazev);
			return string.Join(" / ", cast.ToArray());
		}
		/// <summary>
		/// Czech plural: 1 takes the first form, 2 to 4 the second, and everything else, including
		/// 0 and 5, the third; so 3 gives "zprávy" and 0 gives "zpráv".
		/// </summary>
		private static string Sklonuj(int n, string jedna, string dve, string pet) { return n == 1 ? jedna : (n >= 2 && n <= 4) ? dve : pet; }

		// ---- hledání
		private void ZrusHledani() { if (hledani != null) { hledani.Cancel(); hledani = null; } }

		/// <summary>
		/// With "celý archiv" checked, a query starts HledejVArchivu and an empty query leaves an
		/// empty list with a prompt. Otherwise it filters vsechny in memory by a substring match on
		/// seven text fields. The match ignores case and diacritics (IgnoreNonSpace), so "cesky"
		/// finds "česky".
		/// </summary>
		private void Filtruj() {
			var q = hledat.Text.Trim();
			if (cArchiv.Checked && archiv != null) {
				if (q.Length > 0) { HledejVArchivu(q, cText.Checked); return; }
				ZrusHledani(); vsechny = new List<ZpravaRadek>(); zobrazene = vsechny; NastavPocet(0);
				lSlozka.Text = "Hledání v celém archivu"; lStav.Text = "Napište, co hledat ve všech složkách archivu."; return;
			}
			// With no query, zobrazene is the very same list as vsechny, not a copy.
			if (q.Length == 0) zobrazene = vsechny;
			else {
				var ci = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
				var opt = System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace;
				zobrazene = vsechny.FindAll(delegate(ZpravaRadek r) {
					foreach (var t in new[] { r.Predmet, r.Od, r.Komu, r.Firma, r.Email, r.Telefon, r.Misto })
						if (!string.IsNullOrEmpty(t) && ci.IndexOf(t, q, opt) >= 0) return true;
					return false;
				});
			}
			NastavPocet(zobrazene.Count);
			if (q.Length > 0) lStav.Text = "Nalezeno " + zobrazene.Count.ToString("N0") + " z " + vsechny.Count.ToString("N0");
		}

		// Hledání v celém archivu běží ve vlastním vlákně, protože v dlouhém archivu trvá
		// načtení každé složky. Nahrané zprávy průchod nepoužívá.
		private async void HledejVArchivu(string q, bool sTextem) {
			// Cancels any earlier search and bumps both generations, so folder loads and previews
			// still running are dropped.
			ZrusHledani();
			var cts = new CancellationTokenSource(); hledani = cts;
			poradiSlozky++; poradiZpravy++;
			vysledkyHledani = true;
			lSlozka.Text = "Hledání „" + q + "“ v celém archivu" + (sTextem ? " (i v textu)" : "");
			// Switches to search columns; ZobrazKalendar then hides the month view because
			// vysledkyHledani is set.
			vsechny = new List<ZpravaRadek>(); zobrazene = vsechny; NastavPocet(0); NastavSloupce(DruhObsahu.Posta, true); ZobrazKalendar();
			nahled.Vycisti("Hledám…");
			// Progress reports arrive on the UI thread; reports after cancellation are ignored so
			// they cannot overwrite a newer status.
			var prubeh = new Progress<string>(delegate(string t) { if (!cts.IsCancellationRequested) lStav.Text = t; });
			var korenPst = archiv.Koren;
			// Index 0 counts searched items, index 1 the searched folders that have messages and
			// index 2 the folders whose messages could not be read. The worker writes them and the
			// status line reads them after the await.
			var pocty = new int[3]; // 0 prohledáno zpráv, 1 složek, 2 nečitelných složek
			List<ZpravaRadek> nalezeno = null;
			try { nalezeno = await System.Threading.Tasks.Task.Run(() => Hledej(korenPst, q, sTextem, cts.Token, prubeh, pocty)); }
			catch (OperationCanceledException) { return; }
			catch (Exception e) { lStav.Text = "Hledání selhalo: " + e.Message; return; }
			// Checked again because cancellation can come after Hledej has already returned.
			if (cts.IsCancellationRequested) return;
			vsechny = nalezeno;
			SeradSeznam();
			zobrazene = vsechny;
			NastavPocet(zobrazene.Count);
			nahled.Vycisti(zobrazene.Count == 0 ? "Nic nenalezeno." : "Vyberte položku ze seznamu.");
			// Summary such as "Nalezeno 12 · prohledáno 5 000 položek v 3 složkách", with the
			// MaxVysledku note when the cap was reached.
			lStav.Text = "Nalezeno " + nalezeno.Count.ToString("N0") + (nalezeno.Count >= MaxVysledku ? " (zobrazeno prvních " + MaxVysledku.ToString("N0") + ")" : "")
				+ "  ·  prohledáno " + pocty[0].ToString("N0") + " položek v " + pocty[1] + " " + Sklonuj(pocty[1], "složce", "složkách", "složkách")
				+ (pocty[2] > 0 ? "  ·  nečitelných složek: " + pocty[2] : "");
			if (zobrazene.Count > 0) { seznam.SelectedIndices.Add(0); seznam.EnsureVisible(0); }
		}

		/// <summary>
		/// Runs on a worker thread and walks folders depth-first. Each row matches first on seven
		/// metadata fields; when body search is on and those fail, it loads the whole message. The
		/// token is checked per folder and per row and throws OperationCanceledException. Folders
		/// that fail to load are counted and skipped; a message that fails to load simply counts as
		/// no match.
		/// </summary>
		private static List<ZpravaRadek> Hledej(Pst.Slozka koren, string q, bool sTextem, CancellationToken stop, IProgress<string> prubeh, int[] pocty) {
			var nalezeno = new List<ZpravaRadek>();
			var ci = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
			var opt = System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace;
			var zasobnik = new Stack<Pst.Slozka>();
			zasobnik.Push(koren);
			var naposled = DateTime.MinValue;
			while (zasobnik.Count > 0) {
				stop.ThrowIfCancellationRequested();
				var s = zasobnik.Pop();
				// Children are pushed in reverse, so they pop in their original order.
				for (int i = s.Podslozky.Count - 1; i >= 0; i--) zasobnik.Push(s.Podslozky[i]);
				// Folders with no messages are only descended into, never loaded or counted.
				if (s.PocetZprav == 0) continue;
				List<ZpravaRadek> zpravy;
				try { zpravy = s.NactiZpravy(null); }
				catch { pocty[2]++; continue; }
				pocty[1]++;
				foreach (var r in zpravy) {
					stop.ThrowIfCancellationRequested();
					pocty[0]++;
					bool shoda = false;
					foreach (var t in new[] { r.Predmet, r.Od, r.Komu, r.Firma, r.Email, r.Telefon, r.Misto })
						if (!string.IsNullOrEmpty(t) && ci.IndexOf(t, q, opt) >= 0) { shoda = true; break; }
					if (!shoda && sTextem) {
						try {
							var zprava = r.Nacti();
							var text = zprava.Text;
							// With no plain text, the HTML has each tag replaced by a space, so
							// words on either side of a tag stay apart, and entities are then
							// decoded.
							if (string.IsNullOrEmpty(text) && zprava.Html != null) text = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(zprava.Html, "<[^>]+>", " "));
							shoda = !string.IsNullOrEmpty(text) && ci.IndexOf(text, q, opt) >= 0;
						} catch { }
					}
					if (shoda) {
						nalezeno.Add(r);
						// Stops early with partial results; pocty then covers only the work done
						// so far.
						if (nalezeno.Count >= MaxVysledku) return nalezeno;
					}
					// Reports progress at most about every 300 ms, so the UI thread is not
					// flooded.
					if ((DateTime.Now - naposled).TotalMilliseconds > 300) {
						naposled = DateTime.Now;
						prubeh.Report("Hledám… složka " + s.Nazev + "  ·  prohledáno " + pocty[0].ToString("N0") + "  ·  nalezeno " + nalezeno.Count.ToString("N0") + "  (Esc v poli Hledat zastaví)");
					}
				}
			}
			return nalezeno;
		}

		// ---- sloupce a řazení
		private static int Txt(string a, string b) { return string.Compare(a ?? "", b ?? "", StringComparison.CurrentCultureIgnoreCase); }
		private static Sloupec S(string n, int w, Func<ZpravaRadek, string> t, Comparison<ZpravaRadek> c, bool sest) { return new Sloupec(n, w, t, c, sest, HorizontalAlignment.Left); }

		private void NastavSloupce(DruhObsahu druh) { NastavSloupce(druh, false); }

		/// <summary>
		/// Builds the columns for a content kind, or for archive search (key 100). When the key
		/// matches what is shown, it returns before anything is reset, so the chosen sort survives
		/// moving between folders of the same kind. A rebuild sets the fill column and the default
		/// sort: for mail, Datum (index 3), descending, newest first.
		/// </summary>
		private void NastavSloupce(DruhObsahu druh, bool hledani) {
			int klic = hledani ? 100 : (int)druh; // 100 = hledání v celém archivu
			if (zobrazenyKlic.HasValue && zobrazenyKlic.Value == klic) return; // sloupce se nemění pokaždé
			zobrazenyKlic = klic;
			// Attachment column with no text that sorts by MaPrilohy; it and the other shared
			// columns are reused across several sets.
			var priloha = S("", 24, delegate { return ""; }, delegate(ZpravaRadek a, ZpravaRadek b) { return a.MaPrilohy.CompareTo(b.MaPrilohy); }, true);
			var predmet = S("Předmět", 420, delegate(ZpravaRadek r) { return string.IsNullOrEmpty(r.Predmet) ? "(bez předmětu)" : r.Predmet; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Predmet, b.Predmet); }, false);
			var datum = S("Datum", 130, delegate(ZpravaRadek r) { return Datum(r.Datum); }, delegate(ZpravaRadek a, ZpravaRadek b){ return Nullable.Compare(a.Datum, b.Datum); }, true);
			var velikost = new Sloupec("Velikost", 75, delegate(ZpravaRadek r) { return r.Velikost > 0 ? Soubory.Velikost(r.Velikost) : ""; }, delegate(ZpravaRadek a, ZpravaRadek b){ return a.Velikost.CompareTo(b.Velikost); }, true, HorizontalAlignment.Right);
			int vyplnId = 0;
			if (hledani) {
				sloupce = new[] { priloha,
					S("Složka", 150, delegate(ZpravaRadek r) { return r.Slozka != null ? r.Slozka.Nazev : ""; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Slozka != null ? a.Slozka.Nazev : "", b.Slozka != null ? b.Slozka.Nazev : ""); }, false),
					S("Od", 200, delegate(ZpravaRadek r) { return r.Od; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Od, b.Od); }, false),
					predmet, datum };
				vyplnSloupec = 3; vyplnId = 4; tucneNeprectene = true;
				// Setting druh to -1 sends the switch to its empty case, so the search columns
				// chosen above are kept.
				druh = (DruhObsahu)(-1); // sloupce jsou už nastavené
			}
			switch (druh) {
				case DruhObsahu.Kontakty:
					sloupce = new[] { priloha,
						S("Jméno", 260, delegate(ZpravaRadek r) { return r.Predmet; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Predmet, b.Predmet); }, false),
						S("Firma", 200, delegate(ZpravaRadek r) { return r.Firma; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Firma, b.Firma); }, false),
						S("E-mail", 240, delegate(ZpravaRadek r) { return r.Email; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Email, b.Email); }, false),
						S("Telefon", 150, delegate(ZpravaRadek r) { return r.Telefon; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Telefon, b.Telefon); }, false) };
					vyplnSloupec = 1; vyplnId = 1; tucneNeprectene = false;
					break;
				case DruhObsahu.Kalendar:
					sloupce = new[] { priloha, predmet,
						S("Začátek", 150, delegate(ZpravaRadek r) { return (r.Zacatek.HasValue ? r.Zacatek.Value.ToString("d. M. yyyy H:mm") : "") + (r.Opakuje ? "  ↻" : ""); }, delegate(ZpravaRadek a, ZpravaRadek b){ return Nullable.Compare(a.Zacatek, b.Zacatek); }, true),
						S("Konec", 130, delegate(ZpravaRadek r) { return r.Konec.HasValue ? r.Konec.Value.ToString("d. M. yyyy H:mm") : ""; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Nullable.Compare(a.Konec, b.Konec); }, true),
						S("Místo", 200, delegate(ZpravaRadek r) { return r.Misto; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Misto, b.Misto); }, false) };
					vyplnSloupec = 1; vyplnId = 2; tucneNeprectene = false;
					break;
				case DruhObsahu.Ukoly:
					sloupce = new[] { priloha, predmet,
						S("Termín", 110, delegate(ZpravaRadek r) { return r.Termin.HasValue ? r.Termin.Value.ToString("d. M. yyyy") : ""; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Nullable.Compare(a.Termin, b.Termin); }, true),
						S("Stav", 150, delegate(ZpravaRadek r) { return r.Stav; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Stav, b.Stav); }, false),
						datum };
					vyplnSloupec = 1; vyplnId = 2; tucneNeprectene = false;
					break;
				case DruhObsahu.Poznamky:
					sloupce = new[] { priloha, predmet, datum, velikost };
					vyplnSloupec = 1; vyplnId = 2; tucneNeprectene = false;
					break;
				case (DruhObsahu)(-1):
					break;
				default:
					sloupce = new[] { priloha,
						S("Od", 220, delegate(ZpravaRadek r) { return r.Od; }, delegate(ZpravaRadek a, ZpravaRadek b){ return Txt(a.Od, b.Od); }, false),
						predmet, datum, velikost };
					vyplnSloupec = 2; vyplnId = 3; tucneNeprectene = true;
					break;
			}
			seznam.BeginUpdate();
			seznam.Columns.Clear();
			foreach (var s in sloupce) seznam.Columns.Add(s.Nazev, s.Sirka, s.Zarovnani);
			seznam.EndUpdate();
			// Sort resets to the set's default column in that column's preferred direction.
			razeniSloupec = vyplnId; razeniSestupne = sloupce[vyplnId].Sestupne;
			OznacRazeni();
			UpravSirku();
		}

		/// <summary>
		/// Puts ▼ or ▲ on the sort column's header; column 0 never gets an arrow.
		/// </summary>
		private void OznacRazeni() {
			for (int i = 0; i < sloupce.Length; i++)
				seznam.Columns[i].Text = sloupce[i].Nazev + (i == razeniSloupec && i > 0 ? (razeniSestupne ? " ▼" : " ▲") : "");
		}

		/// <summary>
		/// Gives the fill column the client width minus all other columns minus 4, but only when
		/// more than 150 px remain. Example: 1000 px with other columns 24+220+130+75 = 449 gives
		/// 547. Skipped while the columns don't match sloupce.
		/// </summary>
		private void UpravSirku() {
			if (sloupce == null || seznam.Columns.Count != sloupce.Length) return;
			int jine = 0;
			for (int i = 0; i < seznam.Columns.Count; i++) if (i != vyplnSloupec) jine += seznam.Columns[i].Width;
			int volno = seznam.ClientSize.Width - jine - 4;
			if (volno > 150) seznam.Columns[vyplnSloupec].Width = volno;
		}

		// ---- seznam (virtuální)
		private void PolozkaSeznamu(object s, RetrieveVirtualItemEventArgs e) {
			int n = sloupce == null ? 5 : sloupce.Length;
			if (e.ItemIndex < 0 || e.ItemIndex >= zobrazene.Count || sloupce == null) { e.Item = new ListViewItem(new string[n]); return; }
			var r = zobrazene[e.ItemIndex];
			var polozka = new ListViewItem("", r.MaPrilohy ? 1 : 0);
			for (int i = 1; i < sloupce.Length; i++) {
				string t;
				// A failing cell text yields an empty cell instead of breaking the paint.
				try { t = sloupce[i].Text(r) ?? ""; } catch { t = ""; }
				// Cells are cut to 300 characters and line breaks and tabs become spaces, so each
				// row stays on one line.
				if (t.Length > 300) t = t.Substring(0, 300);
				polozka.SubItems.Add(t.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '));
			}
			if (tucneNeprectene && !r.Prectena) polozka.Font = tucne;
			e.Item = polozka;
		}

		/// <summary>
		/// Today and yesterday show as "dnes 14:05" and "včera 9:30"; other dates as "3. 2. 2021
		/// 14:05"; no value gives "".
		/// </summary>
		private static string Datum(DateTime? d) {
			if (!d.HasValue) return "";
			var dnes = DateTime.Today;
			if (d.Value.Date == dnes) return "dnes " + d.Value.ToString("H:mm");
			if (d.Value.Date == dnes.AddDays(-1)) return "včera " + d.Value.ToString("H:mm");
			return d.Value.ToString("d. M. yyyy H:mm");
		}

		/// <summary>
		/// Clicking the sort column again flips its direction; a new column starts in its own
		/// preferred direction. It then re-sorts vsechny and runs Filtruj, which for a folder view
		/// rebuilds zobrazene from the sorted list.
		/// </summary>
		private void Serad(int sloupec) {
			if (sloupce == null || sloupec >= sloupce.Length) return;
			if (sloupec == razeniSloupec) razeniSestupne = !razeniSestupne;
			else { razeniSloupec = sloupec; razeniSestupne = sloupce[sloupec].Sestupne; }
			OznacRazeni();
			SeradSeznam();
			Filtruj();
		}

		/// <summary>
		/// List.Sort is not stable, so each row is paired with its index and ties fall back to that
		/// index. Direction flips only the comparer's result, so equal rows keep their earlier
		/// order either way.
		/// </summary>
		private void SeradSeznam() {
			if (sloupce == null || razeniSloupec >= sloupce.Length) return;
			var poradi = sloupce[razeniSloupec].Porovnej;
			var sest = razeniSestupne;
			// stabilní řazení: při shodě rozhoduje původní pořadí
			var dvojice = new List<KeyValuePair<int, ZpravaRadek>>();
			for (int i = 0; i < vsechny.Count; i++) dvojice.Add(new KeyValuePair<int, ZpravaRadek>(i, vsechny[i]));
			dvojice.Sort(delegate(KeyValuePair<int, ZpravaRadek> a, KeyValuePair<int, ZpravaRadek> b) { int s = poradi(a.Value, b.Value); if (sest) s = -s; return s == 0 ? a.Key.CompareTo(b.Key) : s; });
			vsechny = dvojice.ConvertAll(x => x.Value);
		}

		// ---- kontextové menu (složka kliknutá pravým tlačítkem, jinak vybraná)
		private Pst.Slozka SlozkaMenu() {
			var uzel = menuUzel ?? strom.SelectedNode; menuUzel = null;
			return uzel != null ? uzel.Tag as Pst.Slozka : null;
		}
		/// <summary>
		/// Maps the first selected index to zobrazene, with a bounds check because the list may
		/// have shrunk before the selection timer fires.
		/// </summary>
		private ZpravaRadek Vybrana() {
			if (seznam.SelectedIndices.Count == 0) return null;
			int i = seznam.SelectedIndices[0];
			return (i >= 0 && i < zobrazene.Count) ? zobrazene[i] : null;
		}

		/// <summary>
		/// Month view needs a calendar folder, no search results, month mode and an empty query.
		/// Entering it saves the splitter and gives the top pane 68% (700 px at 5 px splitter gives
		/// 472). Leaving it restores the saved distance. Errors from setting the distance are
		/// ignored.
		/// </summary>
		private void ZobrazKalendar() {
			bool kalendarovy = slozka != null && slozka.Obsah == DruhObsahu.Kalendar && !vysledkyHledani;
			bool mesic = kalendarovy && rezimMesic && hledat.Text.Trim().Length == 0;
			prepinacKalendare.Visible = kalendarovy;
			bMesic.Checked = mesic; bSeznam.Checked = kalendarovy && !mesic;
			// The month grid gets all the folder's rows, since the month view only appears with an
			// empty query.
			if (mesic) kalendar.NastavPolozky(vsechny);
			kalendar.Visible = mesic; seznam.Visible = !mesic;
			try {
				if (mesic && vyskaSeznamu < 0) {
					// měsíční kalendář dostane víc místa, náhled se zmenší
					vyskaSeznamu = vpravoSplit.SplitterDistance;
					vpravoSplit.SplitterDistance = Math.Max(vyskaSeznamu, (vpravoSplit.Height - vpravoSplit.SplitterWidth) * 68 / 100);
				} else if (!mesic && vyskaSeznamu >= 0) {
					vpravoSplit.SplitterDistance = vyskaSeznamu; vyskaSeznamu = -1;
				}
			} catch { }
			// The month view uses no list selection, so a pending selection preview is stopped and
			// any preview still loading is dropped through poradiZpravy.
			if (mesic) { casovacVyberu.Stop(); poradiZpravy++; nahled.Vycisti("Klikněte na schůzku v kalendáři. Dvojklik ji otevře v okně."); }
		}

		private void ZobrazVybranou() {
			var r = Vybrana();
			if (r == null) return;
			ZobrazPolozku(r);
		}

		/// <summary>
		/// Loads the message on a worker and shows it only if no newer preview request has started.
		/// Druh is read on the worker too, so that property's work is done before the result
		/// returns to the UI thread.
		/// </summary>
		private async void ZobrazPolozku(ZpravaRadek r) {
			if (r == null) return;
			var moje = ++poradiZpravy;
			Zprava z = null; Exception chyba = null;
			try {
				z = await System.Threading.Tasks.Task.Run(() => { var zz = r.Nacti(); var _ = zz.Druh; return zz; });
			} catch (Exception e) { chyba = e; }
			if (moje != poradiZpravy) return;
			if (chyba != null) nahled.Vycisti("Zprávu nejde přečíst: " + chyba.Message);
			else nahled.Zobraz(z);
		}

		private void OtevriVOkne() { OtevriVOkne(Vybrana()); }

		private async void UlozVybranou() {
			var r = Vybrana();
			if (r == null) return;
			// Loads the full message off the UI thread, then lets Soubory.UlozZpravu save it; any
			// failure goes to Soubory.Chyba.
			try { var z = await System.Threading.Tasks.Task.Run(() => r.Nacti()); Soubory.UlozZpravu(this, z, null); }
			catch (Exception e) { Soubory.Chyba(this, "Zprávu nejde uložit.", e); }
		}

		// Tiskne zprávu zobrazenou v náhledu, jinak vybranou zprávu ze seznamu.
		private async void TiskniVybranou() {
			// A message already in the preview is printed from there, without loading the list
			// selection again.
			if (nahled.MaZpravu) { nahled.Tiskni(); return; }
			var r = Vybrana();
			if (r == null) return;
			try { var z = await System.Threading.Tasks.Task.Run(() => r.Nacti()); Tisk.Zprava(this, z, false); }
			catch (Exception e) { Soubory.Chyba(this, "Zprávu nejde vytisknout.", e); }
		}

		private async void OtevriVOkne(ZpravaRadek r) {
			if (r == null) return;
			// Loads the message off the UI thread and opens a non-modal window for it.
			try { var z = await System.Threading.Tasks.Task.Run(() => r.Nacti()); new OknoZpravy(z, false).Show(); }
			catch (Exception e) { Soubory.Chyba(this, "Zprávu nejde otevřít.", e); }
		}

		/// <summary>
		/// Keeps the file name whole and splits the remaining budget around an ellipsis in the
		/// folder part. Example: max 80 and a 20-character name give zbyva 57, so the first 28 and
		/// last 29 folder characters remain. If fewer than 8 characters remain, only "…\" and the
		/// name are kept. Null or short paths come back unchanged.
		/// </summary>
		private static string KratkaCesta(string c, int max) {
			if (c == null || c.Length <= max) return c;
			var soubor = System.IO.Path.GetFileName(c);
			var slozka = System.IO.Path.GetDirectoryName(c) ?? "";
			var zbyva = max - soubor.Length - 3;
			if (zbyva < 8) return "…\\" + soubor;
			var zacatek = Math.Min(slozka.Length, zbyva / 2);
			return slozka.Substring(0, zacatek) + "…" + slozka.Substring(slozka.Length - (zbyva - zacatek)) + "\\" + soubor;
		}

		private void OProgramu() {
			MessageBox.Show(this, "PST Prohlížeč\r\nVerze " + Program.Verze + "\r\n\r\nProhlížeč archivů Outlooku (.pst) bez Outlooku a bez importu. Archiv jen čte – nic v něm nemění." +
				"\r\n\r\n© " + DateTime.Now.Year + " PRIROTO s.r.o. · IČO 00000000 · Ukázkov · www.priroto.example · kontakt@priroto.example",
				"O programu", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}
}
