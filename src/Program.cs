/*
 * Reads the command line and either runs the headless report or starts the Windows Forms main
 * window. With -diag it returns Diag's exit code, or 2 when no archive was named; the window path
 * always returns 0 when Application.Run ends.
 */
using System;
using System.Windows.Forms;
using PstProhlizec.Pst;
using PstProhlizec.Ui;

namespace PstProhlizec
{
    /// <summary>
    /// Vstupní bod prohlížeče PST archivů.
    /// </summary>
    public static class Program
    {
        public const string Verze = "0.5.0";
        public const string Nazev = "PST Prohlížeč";

        public const bool Interni = false;

        /// <summary>
        /// With -1, AttachConsole attaches to the parent process's console, which a Windows GUI
        /// executable otherwise does not have.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        [STAThread]
        public static int Main(string[] args)
        {
            string soubor = null, vystup = null, exportDo = null, heslo = null;
            bool diag = false;
            // Options are case-insensitive and accept '-' or '/'. Value options consume the next
            // argument only if one exists. The first other argument becomes the archive path, and
            // later ones are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string a2 = a.ToLowerInvariant();
                if (a2 == "-diag" || a2 == "/diag") { diag = true; continue; }
                if ((a2 == "-vystup" || a2 == "/vystup") && i + 1 < args.Length) { vystup = args[++i]; continue; }
                if ((a2 == "-export" || a2 == "/export") && i + 1 < args.Length) { exportDo = args[++i]; continue; }
                if ((a2 == "-heslo" || a2 == "/heslo") && i + 1 < args.Length) { heslo = args[++i]; continue; }
                if (soubor == null) soubor = a;
            }

            if (diag)
            {
                // Aby výstup skutečně dorazil do toho terminálu, ze kterého program spouštíme.
                try { if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1); } catch { }
                // UTF-8 without a byte-order mark, so the Czech text of the report shows correctly
                // in the terminal.
                try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); } catch { }
                if (soubor == null)
                {
                    Console.WriteLine("PST Prohlížeč v" + Verze + " - použití:  PstProhlizec.exe -diag archiv.pst"
                        + " [-vystup vypis.txt] [-export slozka] [-heslo HESLO]");
                    return 2;
                }
                // The default report goes to the desktop if it exists, else the current directory.
                // For "posta.pst" the name is "PstProhlizec_diag_posta_yyyyMMdd_HHmm.txt", filled
                // with the current time.
                if (vystup == null)
                    vystup = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) is string d && System.IO.Directory.Exists(d)
                            ? d : Environment.CurrentDirectory,
                        "PstProhlizec_diag_" + Diag.BezpecnyNazev(System.IO.Path.GetFileNameWithoutExtension(soubor))
                        + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt");
                return Diag.Spust(soubor, vystup, exportDo, heslo);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread show a message box instead of ending the
            // process.
            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show("Nastala neočekávaná chyba. Archiv zůstal beze změny.\r\n\r\n" + e.Exception.Message,
                    Nazev, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new HlavniOkno(soubor));
            return 0;
        }
    }
}
