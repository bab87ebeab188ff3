using System;

namespace SpareKeys
{
	// What a row asks of the player or offers them
	internal readonly struct Pick : IEquatable<Pick>
	{
		internal readonly PickKind Kind;
		internal readonly string Id;

		internal Pick(PickKind kind, string id = null)
		{
			Kind = kind;
			// A null id is stored as empty, so Pick(kind) and Pick(kind, "") are equal and
			// GetHashCode never meets a null Id.
			Id = id ?? string.Empty;
		}

		public bool Equals(Pick other)
		{
			return Kind == other.Kind && Id == other.Id;
		}

		public override bool Equals(object obj)
		{
			return obj is Pick && Equals((Pick)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hash = (int)Kind;
				return hash * 397 ^ Id.GetHashCode();
			}
		}
	}

	internal sealed class RailRow
	{
		internal Pick Pick;
		internal string Label;
		internal int Count;
	}

	// One line of the list: a key and how it stands, or a heading
	// grouping the rows under it
	internal sealed class Row
	{
		internal string Search = string.Empty;
		internal KeyState State;
		internal string Heading;
		internal bool IsHeading
		{
			// A row is a heading exactly when Heading is non-null; an empty string still counts as
			// a heading.
			get { return Heading != null; }
		}
		internal Use Use;
		internal Status UseStatus;
	}
}
