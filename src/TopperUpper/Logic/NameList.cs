/*
 * Reads a list of plain names using the same piece splitting as ItemAmounts. Only a name's first
 * place is kept, and later duplicates are skipped regardless of case. Pieces that are not plain
 * names go to Bad. Order then sorts any values by where their name sits in that list, and either
 * appends or drops the values whose names are unlisted or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopperUpper.Logic
{
    /// <summary>Ordering by a chosen list of names.</summary>
    internal sealed class NameList
    {
        internal readonly List<string> Bad = new List<string> { };
        private readonly List<string> names = new List<string> { };
        private readonly Dictionary<string, int> places = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal IReadOnlyList<string> Names => names;
        internal int Count => names.Count;

        internal static NameList Parse(string text)
        {
            var result = new NameList();
            foreach (var piece in ItemAmounts.Pieces(text))
            {
                if (!ItemAmounts.PlainName(piece)) result.Bad.Add(piece);
                else if (!result.places.ContainsKey(piece))
                {
                    // The place is the index the name is about to take in names, which keeps
                    // places and names in step.
                    result.places[piece] = result.names.Count;
                    result.names.Add(piece);
                }
            }
            return result;
        }

        internal bool Contains(string name) => name != null && places.ContainsKey(name);

        /// <summary>Puts the given values in the list's own order; unlisted ones follow, or are left out when `onlyListed`.</summary>
        internal List<T> Order<T>(IList<T> given, Func<T, string> nameOf, bool onlyListed)
        {
            var known = new List<KeyValuePair<int, T>> { };
            var unknown = new List<T> { };
            foreach (var each in given)
            {
                var name = nameOf(each);
                int place;
                // Several values may share one name, and each keeps that name's place.
                if (name != null && places.TryGetValue(name, out place)) known.Add(new KeyValuePair<int, T>(place, each));
                else if (!onlyListed) unknown.Add(each);
            }
            var result = new List<T>(known.Count + unknown.Count);
            // Walking the places in list order keeps values of equal place in their given order.
            // Example: the list "Beer,Bread" with given [Bread, Stone, Beer] gives [Beer, Bread,
            // Stone], or [Beer, Bread] when onlyListed.
            for (var place = 0; place < names.Count; place++)
                foreach (var each in known)
                    if (each.Key == place) result.Add(each.Value);
            // Unlisted values follow in their given order.
            result.AddRange(unknown);
            return result;
        }
    }
}
