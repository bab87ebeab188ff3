/*
 * Turns free text into amounts per prefab. Pieces splits on commas, semicolons and line breaks and
 * trims each piece. Parse cuts each piece at its first ':' or '=' and keeps plain names with whole
 * amounts of zero or more. Every other piece is collected in Bad. Names match ignoring case, and a
 * later duplicate overwrites an earlier one. Span is a plain pair whose Length never drops below
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopperUpper.Logic
{
    /// <summary>Amounts per prefab, read from `name:amount` pieces.</summary>
    internal sealed class ItemAmounts
    {
        private readonly Dictionary<string, int> amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Bad = new List<string> { };

        internal IReadOnlyDictionary<string, int> Amounts => amounts;
        internal int Count => amounts.Count;

        internal static ItemAmounts Parse(string text)
        {
            var amounts = new ItemAmounts();
            foreach (var piece in Pieces(text))
            {
                // The separator must come after at least one character, so "=5", or a piece with
                // no separator, leaves the name empty and goes to Bad.
                var colon = piece.IndexOfAny(new[] { ':', '=' });
                var name = colon > 0 ? piece.Substring(0, colon).Trim() : "";
                var amount = colon > 0 ? piece.Substring(colon + 1).Trim() : "";
                int value;
                // Example: "Wood : 20" stores Wood as 20, while "Wood:-1" and "Wood:x" land in
                // Bad.
                if (name.Length == 0 || !PlainName(name) || !int.TryParse(amount, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) || value < 0) amounts.Bad.Add(piece);
                else amounts.amounts[name] = value;
            }
            return amounts;
        }

        internal int? Of(string prefab)
        {
            int amount;
            // Null means no amount was set for that prefab, which is not the same as a stored
            // zero.
            return prefab != null && amounts.TryGetValue(prefab, out amount) ? (int?)amount : null;
        }

        internal static IEnumerable<string> Pieces(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            foreach (var raw in text.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var piece = raw.Trim();
                if (piece.Length > 0) yield return piece;
            }
        }

        /// <summary>A plain prefab name: letters, digits, underscores, hyphens and dots only.</summary>
        internal static bool PlainName(string name) { foreach (var ch in name) if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '.') return false; return name.Length > 0; }
    }

    /// <summary>A span from `Start` to `End`.</summary>
    internal readonly struct Span
    {
        internal readonly double Start, End;

        internal Span(double start, double end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// A span whose End comes before Start has a Length of zero, not a negative one.
        /// </summary>
        internal double Length => Math.Max(0, End - Start);
    }
}
