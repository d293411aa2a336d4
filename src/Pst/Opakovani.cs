using System;
using System.Collections.Generic;
using System.Text;

namespace PstProhlizec.Pst
{
	/// <summary>
	/// Recurrence (PidLidAppointmentRecur) — vzor opakované schůzky. Opakování u Outlooku není zapsané u každé schůzky,
	/// ale jen jako vlastnost té první; ostatní se dopočítají z ní. Tady jen pro čtení.
	/// 
	/// Dvě hlavní skupiny: vzor o pevném počtu minut (denní a týdenní) a vzor podle data (měsíční a roční).
	/// </summary>
	public class Opakovani
	{
		public int Frekvence;
		public int TypVzoru;
		public uint Perioda, DnyVTydnu, DenVMesici, NtyVyskyt;
		public int TypKonce;
		public uint PocetVyskytu;
		public DateTime PrvniDen, PosledniDen;
		/// <summary>Kdy schůzka samotná začíná a končí ve dni, na který se výskyty vztahují</summary>
		public int ZacatekMinut, KonecMinut;

		private static DateTime ZMinut(uint m) { return new DateTime(1601, 1, 1).AddMinutes(m); }

		/// <summary>
		/// Returns null instead of throwing when the blob is too short or malformed, so one bad
		/// recurrence never stops reading the rest of the item.
		/// </summary>
		public static Opakovani Precti(byte[] d, Encoding ansi)
		{
			try { return PrectiVnitrne(d, ansi); }
			catch { return null; } // zvláštní blobovi netřeba kvůli němu zvedat celou zprávu
		}

		private static Opakovani PrectiVnitrne(byte[] d, Encoding ansi)
		{
			// 50 bytes is the least the fixed header before the optional time and exception part
			// needs; shorter input yields null.
			if (d == null || d.Length < 50) return null;
			// The first four bytes are skipped, so reading starts at the frequency field.
			int i = 4;
			var o = new Opakovani();
			o.Frekvence = BitConverter.ToUInt16(d, i); i += 2;
			o.TypVzoru = BitConverter.ToUInt16(d, i); i += 2;
			i += 2 + 4;
			o.Perioda = BitConverter.ToUInt32(d, i); i += 4;
			i += 4;
			// Only pattern types 0–4 and 10–12 have a known layout; any other type yields null
			// because the offsets after it could not be trusted.
			switch (o.TypVzoru)
			{
				case 0: break;
				case 1: o.DnyVTydnu = BitConverter.ToUInt32(d, i); i += 4; break;
				case 2: case 4: case 10: case 12: o.DenVMesici = BitConverter.ToUInt32(d, i); i += 4; break;
				case 3: case 11: o.DnyVTydnu = BitConverter.ToUInt32(d, i); o.NtyVyskyt = BitConverter.ToUInt32(d, i + 4); i += 8; break;
				default: return null;
			}
			o.TypKonce = (int)BitConverter.ToUInt32(d, i); i += 4;
			o.PocetVyskytu = BitConverter.ToUInt32(d, i); i += 4;
			i += 4;

			uint smazanych = BitConverter.ToUInt32(d, i); i += 4;
			// A count above 100000 is treated as garbage rather than allocating or looping over
			// it.
			if (smazanych > 100000) return null;
			// Deleted dates are stored as minutes since 1.1.1601 and cut to the date, so Vyskyty
			// can match them against plain days.
			for (int k = 0; k < smazanych; k++) { o.Smazane.Add(ZMinut(BitConverter.ToUInt32(d, i)).Date); i += 4; }
			uint zmenenych = BitConverter.ToUInt32(d, i); i += 4;
			if (zmenenych > 100000) return null;
			// These start dates are skipped; the changed occurrences are read again with full
			// detail further on.
			i += 4 * (int)zmenenych;
			o.PrvniDen = ZMinut(BitConverter.ToUInt32(d, i)).Date; i += 4;
			o.PosledniDen = ZMinut(BitConverter.ToUInt32(d, i)).Date; i += 4;
			// Older or shorter blobs end after the range dates; the result then has no start and
			// end minutes and no changed occurrences.
			if (i + 18 > d.Length) return o;
			i += 8;
			o.ZacatekMinut = (int)BitConverter.ToUInt32(d, i); i += 4;
			o.KonecMinut = (int)BitConverter.ToUInt32(d, i); i += 4;
			int pocet = BitConverter.ToUInt16(d, i); i += 2;
			// Each changed occurrence needs at least 14 fixed bytes; the loop stops early rather
			// than read past the end.
			for (int k = 0; k < pocet && i + 14 <= d.Length; k++)
			{
				var v = new Vyskyt();
				v.Zmeneny = true;
				v.Zacatek = ZMinut(BitConverter.ToUInt32(d, i));
				v.Konec = ZMinut(BitConverter.ToUInt32(d, i + 4));
				DateTime puvodni = ZMinut(BitConverter.ToUInt32(d, i + 8)).Date;
				ushort mask = BitConverter.ToUInt16(d, i + 12);
				i += 14;
				// Subject and location are length-prefixed: 2 bytes, then a 2-byte length, then
				// that many 8-bit characters. All other flagged fields are a fixed 4 bytes and are
				// skipped so later fields stay aligned.
				if ((mask & 1) != 0) { int l = BitConverter.ToUInt16(d, i + 2); v.Predmet = ansi.GetString(d, i + 4, l); i += 4 + l; }
				if ((mask & 2) != 0) i += 4;
				if ((mask & 4) != 0) i += 4;
				if ((mask & 8) != 0) i += 4;
				if ((mask & 16) != 0) { int l = BitConverter.ToUInt16(d, i + 2); v.Misto = ansi.GetString(d, i + 4, l); i += 4 + l; }
				if ((mask & 32) != 0) i += 4;
				if ((mask & 64) != 0) i += 4;
				if ((mask & 128) != 0) i += 4;
				if ((mask & 256) != 0) i += 4;
				o.Zmenene.Add(v);
				// Keyed by the original date, so a changed occurrence can be found from the day it
				// replaced; a duplicate date keeps the last one.
				o.zmenenePodlePuvodnihoDne[puvodni] = v;
			}
			return o;
		}

		public HashSet<DateTime> Smazane = new HashSet<DateTime>();
		public List<Vyskyt> Zmenene = new List<Vyskyt>();
		readonly Dictionary<DateTime, Vyskyt> zmenenePodlePuvodnihoDne = new Dictionary<DateTime, Vyskyt>();
		public Dictionary<DateTime, Vyskyt> ZmenenePodleDne { get { return zmenenePodlePuvodnihoDne; } }

		/// <summary>
		/// Only these two end types carry a real last date; any other value is read as never
		/// ending.
		/// </summary>
		public bool BezKonce { get { return TypKonce != 0x2021 && TypKonce != 0x2022; } }

		/// <summary>
		/// Schůzky podle opakování které začínají nebo probíhají v daném rozmezí, včetně změněných výskytů
		/// 
		/// Začátek rozmezí se stahuje dozadu o celou délku schůzky (+ den navíc) — jinak by z něj vypadly schůzky které
		/// začaly dřív a ještě trvají ve dni od
		/// </summary>
		public List<Vyskyt> Vyskyty(DateTime od, DateTime @do)
		{
			var vysledek = new List<Vyskyt>();
			// A negative length (end before start) is treated as zero minutes.
			int minut = Math.Max(0, KonecMinut - ZacatekMinut);
			DateTime posledni = BezKonce ? DateTime.MaxValue.Date : PosledniDen;
			// Example: from 10 March with a 90-minute meeting starts the scan at 8 March 22:30, so
			// a meeting from the evening of the 9th that runs into the 10th is still found.
			DateTime odzpet = od.Date.AddMinutes(-minut - 1440);
			foreach (var den in Dny(odzpet, @do))
			{
				if (den < PrvniDen || den > posledni) continue;
				// Deleted days are dropped, but changed occurrences are added separately below, so
				// a moved occurrence shows at its new time.
				if (Smazane.Contains(den)) continue;
				var v = new Vyskyt();
				v.Zacatek = den.AddMinutes(ZacatekMinut);
				v.Konec = den.AddMinutes(ZacatekMinut + minut);
				if (v.Konec > od && v.Zacatek < @do) vysledek.Add(v);
			}
			// Changed occurrences are added without checking the range of the pattern or the
			// deleted set.
			foreach (var v in Zmenene) if (v.Konec > od && v.Zacatek < @do) vysledek.Add(v);
			return vysledek;
		}

		/// <summary>Datum každého dne na který se vzor trefí, seřazeně</summary>
		IEnumerable<DateTime> Dny(DateTime od, DateTime @do)
		{
			od = od.Date;
			if (od < PrvniDen) od = PrvniDen;
			switch (TypVzoru)
			{
				case 0: // denní
				{
					// For the daily pattern the period is stored in minutes; 2880 means every
					// second day. Zero is raised to 1 so the loop always advances.
					int krok = Math.Max(1, (int)(Perioda / 1440));
					// Starts one step before the computed one, so rounding never skips the first
					// day in range.
					int k = Math.Max(0, (int)((od - PrvniDen).TotalDays / krok) - 1);
					for (var d = PrvniDen.AddDays(k * krok); d < @do; d = d.AddDays(krok)) yield return d;
					break;
				}
				case 1: // týdenní
				{
					int krok = Math.Max(1, (int)Perioda);
					// Weeks are aligned to the Sunday on or before the first day, so bit 0 of the
					// mask is Sunday; days before the first day are filtered out by Vyskyty.
					DateTime prvni = PrvniDen.AddDays(-(int)PrvniDen.DayOfWeek);
					int k = Math.Max(0, (int)((od - prvni).TotalDays / 7 / krok) - 1);
					for (var d = prvni.AddDays(7 * krok * k); d < @do; d = d.AddDays(7 * krok))
						for (int i = 0; i < 7; i++)
							if ((DnyVTydnu & 1 << i) != 0) yield return d.AddDays(i);
					break;
				}
				case 2: case 3: case 4: case 10: case 11: case 12: // měsíční a roční
				{
					int krok = Math.Max(1, (int)Perioda);
					var prvni = new DateTime(PrvniDen.Year, PrvniDen.Month, 1);
					// Month difference from the first month; example: first day in 11/2023, from
					// 2/2024 gives 3.
					int m = (od.Year - prvni.Year) * 12 + od.Month - prvni.Month;
					int k = Math.Max(0, m / krok - 1);
					for (var d = prvni.AddMonths(krok * k); d < @do; d = d.AddMonths(krok))
					{
						var den = DenVMesiciDle(d);
						if (den != null) yield return den.Value;
					}
					break;
				}
			}
		}

		/// <summary>
		/// Returns null when the month has no matching day, and that month is then skipped.
		/// </summary>
		DateTime? DenVMesiciDle(DateTime mesic)
		{
			int delka = DateTime.DaysInMonth(mesic.Year, mesic.Month);
			switch (TypVzoru)
			{
				case 2: case 10: // konkrétní den v měsíci; v kratším měsíci skončí na posledním dni
					// Example: day 31 in February 2023 gives 28 February.
					return mesic.AddDays(Math.Min((int)DenVMesici, delka) - 1);
				case 4: case 12: // poslední den v měsíci
					return mesic.AddDays(delka - 1);
				default: // X-tý den_v_týdnu v měsíci
				{
					var dny = new List<DateTime>();
					for (int i = 0; i < delka; i++)
					{
						var d = mesic.AddDays(i);
						if ((DnyVTydnu & 1 << (int)d.DayOfWeek) != 0) dny.Add(d);
					}
					if (dny.Count == 0) return null;
					// Example: NtyVyskyt 5 with Monday gives the last Monday even in a month with
					// only four.
					if (NtyVyskyt >= 5) return dny[dny.Count - 1]; // X ≥ 5 znamená poslední takový den v měsíci
					int k = (int)NtyVyskyt - 1;
					return k >= 0 && k < dny.Count ? dny[k] : (DateTime?)null;
				}
			}
		}
	}
}
