using System;
using System.Collections.Generic;
using System.Globalization;

namespace PortionControl
{
	// The amounts a stack splits into: counts of items and percentages of the stack.
	internal static class Amounts
	{
		/// <summary>
		/// The caps on how many counts and percentages one list keeps; AmountRules uses them as
		/// well.
		/// </summary>
		internal const int MostFixed = 12;
		internal const int MostPercentages = 8;

		// Comma separated numbers within the bounds, at most `most` of them; duplicates go.
		internal static List<int> ParseList(string text, int min, int max, int most)
		{
			List<int> amounts = new List<int>();
			if (string.IsNullOrEmpty(text)) return amounts;
			foreach (string part in text.Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int number;
				// Unlike AmountRules.ReadAmounts, a trailing '%' is just dropped, so "50%" reads
				// as 50, and there is no empty-versus-null rule.
				if (int.TryParse(part.Trim().TrimEnd(new char[] { '%' }), NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
					number >= min && number <= max && !amounts.Contains(number))
				{
					amounts.Add(number);
					// Stops at `most`; later numbers are never read.
					if (amounts.Count == most) break;
				}
			}
			return amounts;
		}

		// A percentage of a stack, rounded down or up, at least one and at most the stack.
		internal static int Percent(int stack, int percent, bool roundUp)
		{
			// An empty or negative stack gives 0, the only case below 1.
			if (stack < 1) return 0;
			// The product is taken as long so it cannot overflow int. For 7 at 50%: 3 down, 4 up.
			long part = roundUp ? ((long)stack * percent + 99) / 100 : (long)stack * percent / 100;
			// Clamped to 1..stack: 1% of 10 rounds down to 0 and becomes 1.
			return (int)Math.Max(1, Math.Min(stack, part));
		}

		// Each percentage with its amount of the stack at hand; a percentage whose amount
		// another one already gave is left out.
		internal static List<KeyValuePair<int, int>> PercentAmounts(int stack, IList<int> percents, bool roundUp)
		{
			List<KeyValuePair<int, int>> sizes = new List<KeyValuePair<int, int>>();
			HashSet<int> seen = new HashSet<int>();
			foreach (int percent in percents)
			{
				int part = Percent(stack, percent, roundUp);
				// For 3 at 10% and 20%, both give 1, so only 10% stays; the first percentage keeps
				// an amount.
				if (part >= 1 && seen.Add(part)) sizes.Add(new KeyValuePair<int, int>(percent, part));
			}
			return sizes;
		}

		/// <summary>
		/// At least 1, so a stack of 1 gives 1, not 0.
		/// </summary>
		internal static int AllButOne(int stack) { return Math.Max(1, stack - 1); }
		/// <summary>
		/// Half rounding up: 7 gives 4, 1 gives 1.
		/// </summary>
		internal static int Half(int stack) { return Math.Max(1, (stack + 1) / 2); }

		// Only an amount that fits the stack.
		internal static bool Fits(int amount, int stack)
		{
			return amount >= 1 && amount <= stack;
		}

		// How many portions of `amount` the stack makes, and what is left over; (0, 0)
		// when the amount doesn't fit the stack.
		internal static (int, int) Split(int stack, int amount)
		{
			if (stack < 1 || amount < 1 || amount > stack) return (0, 0);
			// For 10 in portions of 3: three portions, 1 left over.
			return (stack / amount, stack % amount);
		}
	}
}
