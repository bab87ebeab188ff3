using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PortionControl
{
	// Per-item, per-category and per-stack-size amounts: an item's own list beats its
	// category's member list, which beats the family's list, which beats the stack
	// size's list, which beats the general amounts.
	internal sealed class AmountList
	{
		// Null: the rule names no amount of this kind - the next list decides, down to the
		// generals. An empty list is a chosen "none".
		// `Percents` are whole percents, `Fixed` whole counts.
		internal List<int> Fixed;
		/// <summary>
		/// Null and empty differ: null passes the choice on down the lists, empty stops it there.
		/// </summary>
		internal List<int> Percents;
	}

	/// <summary>
	/// Reads and writes the rule text kept in the settings and picks the lists that apply to one
	/// item.
	/// </summary>
	internal static class AmountRules
	{
		// The separator between a family and its member in a category's key.
		internal const char MemberMark = '/';

		// "key: values" entries, separated by ';' or line breaks; no ':' keeps a key with no
		// values after it. Keys are trimmed; a repeated key (any case) replaces the values of
		// the first one.
		internal static List<KeyValuePair<string, string>> ReadEntries(string text)
		{
			List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();
			if (string.IsNullOrEmpty(text)) return entries;
			// Runs of separators drop out as empty entries, so "a: 1;;b: 2" is two entries.
			foreach (string line in text.Split(new char[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Only the first ':' splits, so a value may itself hold ':'.
				int at = line.IndexOf(':');
				string key = (at >= 0 ? line.Substring(0, at) : line).Trim();
				string values = at >= 0 ? line.Substring(at + 1).Trim() : string.Empty;
				if (key.Length == 0) continue;
				int found = entries.FindIndex(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase));
				// A repeat keeps the first key's spelling and place and takes the new values:
				// "Wood: 5; wood: 10" yields Wood: 10.
				if (found >= 0) entries[found] = new KeyValuePair<string, string>(entries[found].Key, values);
				else entries.Add(new KeyValuePair<string, string>(key, values));
			}
			return entries;
		}

		// Strips what would break the reading back: ';' and ':' split entries, a line break
		// ends one. A value's commas stay - it is a list.
		internal static string WriteEntries(IEnumerable<KeyValuePair<string, string>> entries)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, string> entry in entries)
			{
				string key = Clean(entry.Key, true);
				if (key.Length == 0) continue;
				if (text.Length > 0) text.Append("; ");
				text.Append(key).Append(": ").Append(Clean(entry.Value, false));
			}
			return text.ToString();
		}

		static string Clean(string text, bool key)
		{
			if (string.IsNullOrEmpty(text)) return string.Empty;
			StringBuilder clean = new StringBuilder(text.Length);
			foreach (char ch in text)
				clean.Append(ch == ';' || ch == ':' || ch == '\n' || ch == '\r' ? (key ? ' ' : ',') : ch);
			return clean.ToString().Trim();
		}

		// A list of amounts - counts and "N%" percentages - between ',' and spaces; an
		// unknown entry is left out. A "0" chooses no counts and a "0%" no percentages (an
		// empty list rather than none named).
		internal static AmountList ReadAmounts(string text)
		{
			AmountList amounts = new AmountList();
			if (string.IsNullOrEmpty(text)) return amounts;
			// `chosen` and `noPercentages` remember a 0 or 0% so that an empty list, not null,
			// comes back.
			bool chosen = false, noPercentages = false;
			// Joining first keeps "50 %" from splitting into "50" and a lone "%", which would read
			// as the count 50.
			string joined = JoinPercentSigns(text);
			foreach (string part in joined.Split(new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string word = part.Trim();
				bool percent = word.EndsWith("%", StringComparison.Ordinal);
				if (percent) word = word.Substring(0, word.Length - 1).Trim();
				int number;
				// NumberStyles.None takes digits only: a sign, decimal point or spaces inside make
				// the word unknown, and it is skipped.
				if (!int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number)) continue;
				if (percent)
				{
					if (number == 0) noPercentages = true;
					else if (number <= 100) Add(ref amounts.Percents, number, Amounts.MostPercentages);
				}
				else if (number == 0) chosen = true;
				else if (number <= 99999) Add(ref amounts.Fixed, number, Amounts.MostFixed);
			}
			// A 0 next to real counts changes nothing; it only matters when no count made the
			// list.
			if (amounts.Fixed == null && chosen) amounts.Fixed = new List<int>();
			if (amounts.Percents == null && noPercentages) amounts.Percents = new List<int>();
			return amounts;
		}

		// Drops the spaces and tabs before a '%', so "50 %" reads as one amount.
		static string JoinPercentSigns(string text)
		{
			StringBuilder joined = new StringBuilder(text.Length);
			foreach (char ch in text)
			{
				if (ch == '%')
					while (joined.Length > 0 && (joined[joined.Length - 1] == ' ' || joined[joined.Length - 1] == '\t'))
						joined.Length--;
				joined.Append(ch);
			}
			return joined.ToString();
		}

		static void Add(ref List<int> into, int value, int most)
		{
			// Creates the list on the first amount, so a list of no kind named stays null.
			if (into == null) into = new List<int>();
			if (into.Count < most && !into.Contains(value)) into.Add(value);
		}

		// "Family/Member" for a category's key; the family alone keys the family's own list.
		internal static string CategoryKey(string family, string member)
		{
			return string.IsNullOrEmpty(member) ? family : family + MemberMark + member;
		}

		// The parsed rules: items and categories by name (any case), stack sizes by number.
		internal sealed class Parsed
		{
			internal readonly Dictionary<string, AmountList> Items = new Dictionary<string, AmountList>(StringComparer.OrdinalIgnoreCase);
			internal readonly Dictionary<string, AmountList> Categories = new Dictionary<string, AmountList>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// Keys here are the size written back in invariant digits, so "Stack 50" and "50" both
			/// land on "50", and a later one replaces an earlier one.
			/// </summary>
			internal readonly Dictionary<string, AmountList> StackSizes = new Dictionary<string, AmountList>(StringComparer.Ordinal);

			internal Parsed(string items, string categories, string stackSizes)
			{
				Fill(Items, items);
				Fill(Categories, categories);
				foreach (KeyValuePair<string, string> entry in ReadEntries(stackSizes)) // the size's digits only
				{
					int size;
					// Only the key's digits count; no digits or a size of 0 drops the entry.
					if (int.TryParse(new string(Array.FindAll(entry.Key.ToCharArray(), char.IsDigit)), NumberStyles.None, CultureInfo.InvariantCulture, out size) && size > 0)
						StackSizes[size.ToString(CultureInfo.InvariantCulture)] = ReadAmounts(entry.Value);
				}
			}

			static void Fill(Dictionary<string, AmountList> into, string text)
			{
				foreach (KeyValuePair<string, string> entry in ReadEntries(text))
					into[entry.Key] = ReadAmounts(entry.Value);
			}

			internal AmountList Find(Dictionary<string, AmountList> from, string key)
			{
				AmountList amounts;
				return key != null && from.TryGetValue(key, out amounts) ? amounts : null; // null names no list
			}
		}

		// The counts and the percentages for one item: each taken from the first list that
		// names it - the item's, its category member's, its family's, its stack size's -
		// else the general ones.
		internal static (List<int>, List<int>) For(
			Parsed rules, string sharedName, string family, string member, int stackSize,
			List<int> generalFixed, List<int> generalPercents)
		{
			List<int> itemFixed = null, itemPercents = null;
			// Counts and percentages are resolved apart: the item may name only percentages and
			// take its counts from its stack size's list.
			if (rules != null)
				foreach (AmountList list in new[]
				{
					rules.Find(rules.Items, sharedName),
					rules.Find(rules.Categories, string.IsNullOrEmpty(member) ? null : CategoryKey(family, member)),
					rules.Find(rules.Categories, family),
					rules.Find(rules.StackSizes, stackSize.ToString(CultureInfo.InvariantCulture))
				})
					if (list != null)
					{
						// The first non-null list wins, an empty one included, so an empty list
						// lower down never reaches the generals.
						itemFixed = itemFixed ?? list.Fixed;
						itemPercents = itemPercents ?? list.Percents;
					}
			return (itemFixed ?? generalFixed, itemPercents ?? generalPercents);
		}
	}
}
