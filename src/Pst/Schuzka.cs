/*
 * Builds appointment and task records from a message's properties, read through Pojmenovane by
 * named set and lid, with fixed-id fallbacks for start and end, and formats them for display.
 * Schuzka also parses the binary recurrence pattern, but only when the recurring flag is nonzero
 * and the pattern's name is mapped.
 */
using System;

namespace PstProhlizec.Pst
{
	/// <summary>Schůzka (Appointment)</summary>
	public class Schuzka
	{
		public DateTime? Zacatek, Konec;
		public string Misto, Opakovani;
		public bool CelyDen, Opakuje;
		public Opakovani Vzor;
		public int Stav;

		public static Schuzka Z(Vlastnosti v, MapaJmen m)
		{
			var p = new Pojmenovane(v, m);
			var s = new Schuzka();
			s.Zacatek = p.Datum(Psetid.Appointment, 0x820D) ?? p.Datum(0x0060);
			s.Konec = p.Datum(Psetid.Appointment, 0x820E) ?? p.Datum(0x0061);
			s.Misto = p.Text(Psetid.Appointment, 0x8208);
			s.CelyDen = (p.Cislo(Psetid.Appointment, 0x8215) ?? 0) != 0;
			s.Opakuje = (p.Cislo(Psetid.Appointment, 0x8223) ?? 0) != 0;
			s.Opakovani = p.Text(Psetid.Appointment, 0x8232);
			// The pattern blob is read by id straight from Vlastnosti, so an unmapped name leaves
			// Vzor null, as does any blob Precti rejects.
			ushort id = m == null ? (ushort)0 : m.Id(Psetid.Appointment, 0x8216);
			if (s.Opakuje && id != 0)
				s.Vzor = PstProhlizec.Pst.Opakovani.Precti(v.Binarni(id), v.Kodovani8bit);
			// A missing value defaults to 2.
			s.Stav = (int)(p.Cislo(Psetid.Appointment, 0x8205) ?? 2);
			// schůzka od půlnoci do půlnoci se bere jako celodenní
			if (!s.CelyDen && s.Zacatek != null && s.Konec != null && s.Konec.Value > s.Zacatek.Value
				&& s.Zacatek.Value.TimeOfDay == TimeSpan.Zero && s.Konec.Value.TimeOfDay == TimeSpan.Zero)
				s.CelyDen = true;
			return s;
		}

		public string Kdy
		{
			get
			{
				if (Zacatek == null) return "";
				DateTime z = Zacatek.Value;
				if (CelyDen)
				{
					DateTime kNapsani = Konec != null ? Konec.Value.AddDays(-1) : z; // konec celodenní schůzky je půlnoc dalšího dne
					// A start on day 3 with an end at midnight of day 5 shows days 3 to 4; when
					// the adjusted end is not past the start day, only the start day is shown.
					return kNapsani.Date > z.Date ? z.ToString("d. M. yyyy") + " – " + kNapsani.ToString("d. M. yyyy") + " (celý den)" : z.ToString("d. M. yyyy") + " (celý den)";
				}
				if (Konec == null) return z.ToString("d. M. yyyy H:mm");
				// An end on the start's day is shown as a time only.
				return Konec.Value.Date == z.Date
					? z.ToString("d. M. yyyy H:mm") + " – " + Konec.Value.ToString("H:mm")
					: z.ToString("d. M. yyyy H:mm") + " – " + Konec.Value.ToString("d. M. yyyy H:mm");
			}
		}
	}

	public class Ukol
	{
		public DateTime? Termin;
		public DateTime? Zacatek;
		public DateTime? Dokonceno;
		public int Stav;
		public double Hotovo;

		public static Ukol Z(Vlastnosti v, MapaJmen m)
		{
			var p = new Pojmenovane(v, m);
			var u = new Ukol();
			u.Termin = p.Datum(Psetid.Task, 0x8105);
			u.Zacatek = p.Datum(Psetid.Task, 0x8104);
			u.Dokonceno = p.Datum(Psetid.Task, 0x810F);
			u.Stav = (int)(p.Cislo(Psetid.Task, 0x8101) ?? 0);
			u.Hotovo = p.Desetinne(Psetid.Task, 0x8102) ?? 0;
			// A nonzero 0x811C value forces Stav 2 and Hotovo 1, overriding the values read above.
			if ((p.Cislo(Psetid.Task, 0x811C) ?? 0) != 0) { u.Stav = 2; u.Hotovo = 1; }
			return u;
		}

		public string PopisStavu
		{
			get
			{
				// Any other value, including 0, reads as not started.
				switch (Stav)
				{
					case 1: return "probíhá";
					case 2: return "dokončeno";
					case 3: return "čeká na někoho";
					case 4: return "odloženo";
					default: return "nezahájeno";
				}
			}
		}
	}
}
