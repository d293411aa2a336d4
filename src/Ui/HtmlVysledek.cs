/*
 * Plain result holder: an HTML string, an integer count and a set of integers.
 */
using System.Collections.Generic;

namespace PstProhlizec.Ui {
  public class HtmlVysledek {
    public string Html;
    public int ZablokovanoZInternetu;
    public HashSet<int> PouziteVlozene = new HashSet<int>();
  }
}
