/*
 * Holds shared values for the archive reader: the attachment method codes that Priloha compares
 * against, and one occurrence of a recurring meeting.
 */
using System;

namespace PstProhlizec.Pst
{
    /// <summary>Výčet metod přílohy.</summary>
    public static class PrilohaAttachMethod
    {
        public const int vlastniData = 1;
        public const int ulozenaZprava = 5;
    }

    /// <summary>Jeden výskyt opakované schůzky.</summary>
    public class Vyskyt
    {
        public DateTime Zacatek;
        public DateTime Konec;
        public string Predmet;
        public string Misto;
        public bool Zmeneny;
    }
}
