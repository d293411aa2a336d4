/*
 * Maps named properties, given as a set GUID plus a numeric lid or a string name, to the numeric
 * property ids (0x8000 and up) stored in a PST, and uses that mapping to build contacts. MapaJmen
 * is filled once, in its constructor, from the name-to-id map node: it walks the entry stream and
 * looks up set GUIDs and string names in two other streams. Pojmenovane wraps a Vlastnosti and a
 * MapaJmen so callers can read values by set and lid, getting null when the name is unmapped.
 * Kontakt.Z reads every field through Pojmenovane, often falling back from named to fixed ids.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PstProhlizec.Pst
{
	/// <summary>Sady pojmenovaných vlastností</summary>
	public static class Psetid
	{
		public static readonly Guid
			Address = new Guid("00062004-0000-0000-C000-000000000046"),
			Appointment = new Guid("00062002-0000-0000-C000-000000000046"),
			Task = new Guid("00062003-0000-0000-C000-000000000046"),
			Common = new Guid("00062008-0000-0000-C000-000000000046"),
			Mapi = new Guid("00020328-0000-0000-C000-000000000046"),
			PublicStrings = new Guid("00020329-0000-0000-C000-000000000046");
	}

	/// <summary>Vlastnost pojmenovaná podle sady a id místo pevného čísla</summary>
	public class NazevVlastnosti { public Guid Sada; public uint Lid; public string Jmeno; }

	/// <summary>
	/// A two-way index filled only by the constructor: mapa goes from set plus numeric lid to
	/// property id, zpet from property id back to the name; string-named entries go only into zpet,
	/// so Id never finds them.
	/// </summary>
	public class MapaJmen
	{
		/// <summary>Id vlastnosti (0x8000 a výš), nebo 0 když v mapě není</summary>
		public ushort Id(Guid sada, uint lid)
		{
			ushort id;
			return mapa.TryGetValue(Klic(sada, lid), out id) ? id : (ushort)0;
		}
		/// <summary>
		/// Returns null for any id not recorded in zpet.
		/// </summary>
		public NazevVlastnosti Nazev(ushort id) { NazevVlastnosti n; return zpet.TryGetValue(id, out n) ? n : null; }
		public int Pocet { get { return mapa.Count; } }

		readonly Dictionary<string, ushort> mapa = new Dictionary<string, ushort>();
		readonly Dictionary<ushort, NazevVlastnosti> zpet = new Dictionary<ushort, NazevVlastnosti>(); // zpět podle id, pro zprávu

		/// <summary>
		/// The key is the GUID as 32 hex digits, a colon, then lid in hex, so lid 0x8005 ends in
		/// ":8005"; Id must build its keys the same way to find entries.
		/// </summary>
		static string Klic(Guid g, uint id) { return g.ToString("N") + ":" + id.ToString("X"); }

		public MapaJmen(PstFile pst)
		{
			// Without a name-to-id map node both dictionaries stay empty and every Id lookup
			// returns 0.
			var uzel = pst.Uzel(PstFile.NID_NAME_TO_ID_MAP);
			if (uzel == null) return;
			var pc = PropertyContext.Nacti(pst, uzel.BidData, uzel.BidSub);
			// Missing streams become empty arrays, so the loop below just finds nothing to read.
			byte[] guidy = pc.Binarni(2) ?? new byte[0]; // GuidStream — sady 1 a 2 jsou MAPI a PS_PUBLIC_STRINGS, vlastní sady začínají od 3
			byte[] ids = pc.Binarni(3) ?? new byte[0]; // EntryStream
			byte[] retez = pc.Binarni(4) ?? new byte[0]; // StringStream

			// Each entry is 8 bytes: lid or string offset (4), a field whose bit 0 marks a string
			// name and whose upper bits give the set index (2), then the property index (2); a
			// trailing remainder under 8 bytes is ignored.
			for (int i = 0; i + 8 <= ids.Length; i += 8)
			{
				uint lid = BitConverter.ToUInt32(ids, i);
				ushort pole = BitConverter.ToUInt16(ids, i + 4);
				ushort cislo = BitConverter.ToUInt16(ids, i + 6); // id vlastnosti = 0x8000 + index
				bool textem = (pole & 1) != 0;
				// For example pole 0x0002 gives set 1 (Mapi) with a numeric name, and pole 0x0007
				// gives set 3, a string name, with its GUID at offset 0 of guidy.
				int sada = pole >> 1;
				Guid sadaGuid;
				if (sada == 1) sadaGuid = Psetid.Mapi;
				else if (sada == 2) sadaGuid = Psetid.PublicStrings;
				else
				{
					// Custom sets are 16 bytes each from index 3, so set 4 reads bytes 16 to 31;
					// set 0 or a set past the stream's end drops the entry from both maps.
					int pos = (sada - 3) * 16;
					if (sada < 3 || pos + 16 > guidy.Length) continue;
					var b = new byte[16]; Buffer.BlockCopy(guidy, pos, b, 0, 16);
					sadaGuid = new Guid(b);
				}
				var nazev = new NazevVlastnosti { Sada = sadaGuid };
				if (textem)
				{
					// For string names lid is a byte offset into the string stream, where a 4-byte
					// length comes before the UTF-16 text; an entry whose length or text runs past
					// the stream is skipped.
					if (lid + 4 > retez.Length) continue;
					int d = BitConverter.ToInt32(retez, (int)lid);
					if (d < 0 || lid + 4 + d > retez.Length) continue;
					nazev.Jmeno = Encoding.Unicode.GetString(retez, (int)lid + 4, d);
				}
				else { nazev.Lid = lid; mapa[Klic(sadaGuid, lid)] = (ushort)(0x8000 + cislo); }
				// A later entry with the same index overwrites an earlier one here.
				zpet[(ushort)(0x8000 + cislo)] = nazev;
			}
		}
	}

	/// <summary>Čtení vlastností podle jejich jména místo pevného čísla</summary>
	public class Pojmenovane
	{
		readonly Vlastnosti v;
		readonly MapaJmen m;

		public Pojmenovane(Vlastnosti v, MapaJmen m) { this.v = v; this.m = m; }

		/// <summary>
		/// Lookups by set and lid return null both when the name is unmapped (including when no
		/// MapaJmen was given) and when the property is absent; Text also turns blank text into
		/// null.
		/// </summary>
		public string Text(Guid g, uint lid) { ushort id = m == null ? (ushort)0 : m.Id(g, lid); return id == 0 ? null : Neprazdny(v.Text(id)); }
		public DateTime? Datum(Guid g, uint lid) { ushort id = m == null ? (ushort)0 : m.Id(g, lid); return id == 0 ? (DateTime?)null : v.Datum(id); }
		public long? Cislo(Guid g, uint lid) { ushort id = m == null ? (ushort)0 : m.Id(g, lid); return id == 0 ? (long?)null : v.Cislo(id); }
		public double? Desetinne(Guid g, uint lid) { ushort id = m == null ? (ushort)0 : m.Id(g, lid); return id == 0 ? (double?)null : v.Desetinne(id); }

		/// <summary>
		/// These overloads take a fixed id and bypass the name map.
		/// </summary>
		public string Text(ushort id) { return Neprazdny(v.Text(id)); }
		public DateTime? Datum(ushort id) { return v.Datum(id); }

		/// <summary>Prázdný text nebo text jen z mezer je null, jinak oříznutý</summary>
		private static string Neprazdny(string s) { s = s == null ? null : s.Trim(); return string.IsNullOrEmpty(s) ? null : s; }
	}

	/// <summary>Kontakt z adresáře</summary>
	public class Kontakt
	{
		public string Jmeno, Firma, Funkce, Oddeleni, Prezdivka, Web, Im, Poznamka;
		public DateTime? Narozeniny, Vyroci;

		/// <summary>Popisek a adresa</summary>
		public List<KeyValuePair<string, string>> Emaily = new List<KeyValuePair<string, string>>();
		/// <summary>Křestní jméno a příjmení</summary>
		public string Krestni, Prijmeni;
		public List<KeyValuePair<string, string>> Telefony = new List<KeyValuePair<string, string>>();
		public List<KeyValuePair<string, string>> Adresy = new List<KeyValuePair<string, string>>();
		/// <summary>Popisek + jednotlivé části (Ulice, PSČ, Město, Země) a celá adresa</summary>
		public List<string[]> AdresyCasti = new List<string[]>();

		/// <summary>
		/// Both give an empty string, not null, when the list is empty.
		/// </summary>
		public string PrvniEmail { get { return Emaily.Count > 0 ? Emaily[0].Value : ""; } }
		public string PrvniTelefon { get { return Telefony.Count > 0 ? Telefony[0].Value : ""; } }

		public static Kontakt Z(Vlastnosti v, MapaJmen m)
		{
			var p = new Pojmenovane(v, m);
			var k = new Kontakt();
			// The name falls back through display name, the named Address 0x8005, then the cleaned
			// subject; only when all give null or empty is it rebuilt from the two name parts,
			// which Trim leaves empty if both are missing.
			k.Jmeno = p.Text(Tag.DisplayName) ?? p.Text(Psetid.Address, 0x8005) ?? Zprava.UpravPredmet(p.Text(Tag.Subject)) ?? "";
			if (string.IsNullOrEmpty(k.Jmeno)) k.Jmeno = (p.Text(0x3A06) + " " + p.Text(0x3A11)).Trim();
			k.Krestni = p.Text(0x3A06); k.Prijmeni = p.Text(0x3A11);
			k.Firma = p.Text(0x3A16);
			k.Funkce = p.Text(0x3A17);
			k.Oddeleni = p.Text(0x3A18);
			k.Prezdivka = p.Text(0x3A4F);
			// The named property wins, then the two fixed ids in this order.
			k.Web = p.Text(Psetid.Address, 0x802B) ?? p.Text(0x3A51) ?? p.Text(0x3A50);
			k.Im = p.Text(Psetid.Address, 0x8062);
			k.Narozeniny = p.Datum(0x3A42);
			k.Vyroci = p.Datum(0x3A41);
			// tři e-maily kontaktu; adresa začínající "/" se nahradí následující vlastností, pokud je v ní SMTP adresa
			foreach (uint lid in new uint[] { 0x8083, 0x8093, 0x80A3 })
			{
				// An address starting with "/" is swapped for the value at lid + 1 only when that
				// value has "@" after its first character; otherwise the "/" value is kept.
				string a = p.Text(Psetid.Address, lid);
				if (a != null && a.StartsWith("/"))
				{
					string smtp = p.Text(Psetid.Address, lid + 1u);
					if (smtp != null && smtp.IndexOf('@') > 0) a = smtp;
				}
				if (a == null) continue;
				bool uzJe = false;
				// Addresses equal apart from case are dropped, and labels follow the count kept so
				// far, so the second address kept is "E-mail 2" even when it came from the third
				// lid.
				foreach (var p2 in k.Emaily) if (string.Equals(p2.Value, a, StringComparison.OrdinalIgnoreCase)) uzJe = true;
				if (!uzJe) k.Emaily.Add(new KeyValuePair<string, string>(k.Emaily.Count == 0 ? "E-mail" : "E-mail " + (k.Emaily.Count + 1), a));
			}
			// The plain email tag is used only when none of the three named addresses was present,
			// and only if it has "@" after its first character.
			if (k.Emaily.Count == 0)
			{
				string a = p.Text(Tag.EmailAddress);
				if (a != null && a.IndexOf('@') > 0) k.Emaily.Add(new KeyValuePair<string, string>("E-mail", a));
			}
			// Phones are added in this fixed order, so PrvniTelefon is the first of these present.
			Tel(k, p, 0x3A1C, "Mobil");
			Tel(k, p, 0x3A08, "Práce");
			Tel(k, p, 0x3A1B, "Práce 2");
			Tel(k, p, 0x3A09, "Domů");
			Tel(k, p, 0x3A2F, "Domů 2");
			Tel(k, p, 0x3A1A, "Hlavní");
			Tel(k, p, 0x3A57, "Firma");
			Tel(k, p, 0x3A1E, "Auto");
			Tel(k, p, 0x3A1F, "Jiný");
			Tel(k, p, 0x3A24, "Fax práce");
			Tel(k, p, 0x3A25, "Fax domů");
			Tel(k, p, 0x3A21, "Pager");
			Tel(k, p, 0x3A2E, "Asistent");
			// Each address prefers the full named text; work parts come from named ids with
			// fixed-id fallbacks, home and other parts from fixed ids only.
			Adr(k, "Práce", p.Text(Psetid.Address, 0x801B), p.Text(Psetid.Address, 0x8045) ?? p.Text(0x3A29), p.Text(Psetid.Address, 0x8048) ?? p.Text(0x3A2A), p.Text(Psetid.Address, 0x8046) ?? p.Text(0x3A27), p.Text(Psetid.Address, 0x8049) ?? p.Text(0x3A26));
			Adr(k, "Domů", p.Text(Psetid.Address, 0x801A), p.Text(0x3A5D), p.Text(0x3A5B), p.Text(0x3A59), p.Text(0x3A5A));
			Adr(k, "Jiná", p.Text(Psetid.Address, 0x801C), p.Text(0x3A63), p.Text(0x3A61), p.Text(0x3A5F), p.Text(0x3A60));
			return k;
		}

		static void Tel(Kontakt k, Pojmenovane p, ushort id, string popis)
		{
			string t = p.Text(id);
			if (t != null) k.Telefony.Add(new KeyValuePair<string, string>(popis, t));
		}

		/// <summary>
		/// Without the full text, lines are built as street, then "postcode city", then country,
		/// skipping missing ones; with no parts at all nothing is added. Both lists get CR LF
		/// turned into LF, while AdresyCasti keeps the raw parts, which may be null.
		/// </summary>
		static void Adr(Kontakt k, string popis, string cela, string ulice, string psc, string mesto, string zeme)
		{
			string s = cela;
			if (s == null)
			{
				var sb = new StringBuilder();
				if (ulice != null) sb.Append(ulice);
				string psm = (psc + " " + mesto).Trim();
				if (psm.Length > 0) { if (sb.Length > 0) sb.Append("\n"); sb.Append(psm); }
				if (zeme != null) { if (sb.Length > 0) sb.Append("\n"); sb.Append(zeme); }
				s = sb.Length > 0 ? sb.ToString() : null;
			}
			if (s != null)
			{
				k.Adresy.Add(new KeyValuePair<string, string>(popis, s.Replace("\r\n", "\n")));
				k.AdresyCasti.Add(new[] { popis, ulice, psc, mesto, zeme, s.Replace("\r\n", "\n") });
			}
		}
	}
}
