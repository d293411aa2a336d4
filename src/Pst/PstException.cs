/*
 * Declares a message-carrying exception and three plain records of ids, offsets and sizes.
 */
using System;

namespace PstProhlizec.Pst
{
	public class PstException : Exception
	{
		public PstException(string zprava) : base(zprava) { }
	}

	public class NbtEntry
	{
		public uint Nid;
		public ulong BidData, BidSub;
		public uint NidParent;

		/// <summary>
		/// The low five bits of Nid, so 0x21 gives 1.
		/// </summary>
		public int Typ { get { return (int)(Nid & 0x1F); } }
	}

	public class BbtEntry
	{
		public ulong Bid;
		public ulong Offset;
		public int Velikost;
	}

	public class SubNode
	{
		public uint Nid;
		public ulong BidData, BidSub;
	}
}
