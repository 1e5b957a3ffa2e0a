/*
 * Each media subtype builds a colon-separated Id, and Parse splits such a string back into a
 * Recitation, Ayah or Station, returning null for empty, unrecognised, wrongly sized or
 * non-numeric input.
 */
using System;

namespace QuameRex.Core;

public abstract record Media {
	public static Media? Parse(string id) {
		if (string.IsNullOrEmpty(id))
			return null;
		string[] parts = id.Split(':');
		try {
			return parts[0] switch {
					   "surah" when parts.Length == 4 => new Recitation(int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3])),
					   "surah" when parts.Length == 3 => new Recitation(int.Parse(parts[1]), 0, int.Parse(parts[2])),
					   "ayah" when parts.Length >= 4 => new Ayah(parts[1], int.Parse(parts[2]), int.Parse(parts[3]), parts.Length > 4 ? int.Parse(parts[4]) : 0),
					   "radio" when parts.Length == 2 => new Station(int.Parse(parts[1])),
					   _ => null
				   };
		} catch (FormatException) {
			return null;
		} catch (OverflowException) {
			return null;
		}
	}
	public abstract string Id { get; }

	public sealed record Recitation(int ReciterId, int MoshafId, int Number) : Media {
		public override string Id => $"surah:{ReciterId}:{MoshafId}:{Number}";
	}

	public sealed record Ayah(string Reciter, int Surah, int Verse, int Repetition = 0) : Media {
		public override string Id => $"ayah:{Reciter}:{Surah}:{Verse}:{Repetition}";
	}

	public sealed record Station(int RadioId) : Media {
		public override string Id => $"radio:{RadioId}";
	}
}
