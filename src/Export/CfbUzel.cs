using System.Collections.Generic;

namespace PstProhlizec.Export
{
    /// <summary>
    /// Uzel stromu složeného souboru: buď úložiště s dětmi (<see cref="JeUloziste"/>),
    /// nebo proud obsahující <see cref="Data"/>.
    /// </summary>
    public class CfbUzel
    {
        public string Jmeno;
        public bool JeUloziste;
        /// <summary>Jen pro proudy: obsah.</summary>
        public byte[] Data;
        public List<CfbUzel> Deti = new List<CfbUzel>();

        /// <summary>
        /// Adds a child storage and returns it, so further children can be added below it.
        /// </summary>
        public CfbUzel Uloziste(string jmeno)
        {
            CfbUzel u = new CfbUzel();
            u.Jmeno = jmeno;
            u.JeUloziste = true;
            Deti.Add(u);
            return u;
        }

        public void Proud(string jmeno, byte[] data)
        {
            CfbUzel u = new CfbUzel();
            u.Jmeno = jmeno;
            // A null stream body is stored as an empty array, so Data is never null for streams.
            u.Data = data ?? new byte[0];
            Deti.Add(u);
        }
    }
}
