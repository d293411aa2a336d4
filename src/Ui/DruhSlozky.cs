/*
 * Lists the folder kinds the user interface tells apart, including the archive.
 */
using PstProhlizec.Pst;

namespace PstProhlizec.Ui
{
    public enum DruhSlozky
    {
        Archiv, Slozka, Dorucena, Odeslana, Koncepty, Odstranena, KOdeslani, Nevyzadana, Kalendar, Kontakty, Ukoly, Poznamky, Denik, Antivir
    }
}
