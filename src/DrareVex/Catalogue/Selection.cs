using System;
using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    /// <summary>What a browse screen is showing: everything, the favourites, one list, or one place of the catalogue.</summary>
    internal readonly struct Selection : IEquatable<Selection>
    {
        internal static readonly Selection All = new Selection(Pick.All, null);

        internal readonly Pick Pick;
        /// <summary>The family, category, material, kind, station or list name picked.</summary>
        internal readonly string Value;
        /// <summary>The member within a family, for member picks.</summary>
        internal readonly string Member;
        /// <summary>The list's number, for list picks.</summary>
        internal readonly int List;

        internal Selection(Pick pick, string value) : this(pick, value, null) { }

        internal Selection(Pick pick, string value, string member) : this(pick, value, member, -1) { }

        internal Selection(Pick pick, string value, string member, int list)
        {
            Pick = pick;
            Value = value ?? string.Empty;
            Member = member ?? string.Empty;
            List = list;
        }

        /// <summary>The pick of one of the game's lists, by its number and name.</summary>
        internal static Selection OfList(int number, string name) => new Selection(Pick.List, name, null, number);

        public bool Equals(Selection other) => Pick == other.Pick && Value == other.Value && Member == other.Member && List == other.List;
        public override bool Equals(object obj) => obj is Selection other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Pick, Value, Member, List);
    }

    /// <summary>One way a browse screen can put headings over what it shows: its id, its name, and the heading of each listing.</summary>
    internal sealed class Dimension
    {
        internal readonly string Id;
        internal readonly string Label;
        internal readonly Func<Listing, string> Key;
        private readonly Func<string, int> order;

        internal Dimension(string id, string label, Func<Listing, string> key, Func<string, int> order = null)
        {
            Id = id;
            Label = label;
            Key = key;
            this.order = order;
        }

        /// <summary>Where a heading stands among the dimension's headings; headings of one place go by name.</summary>
        internal int Order(string heading) => order != null ? order(heading) : 0;
    }

    /// <summary>A grouping a browse screen offers.</summary>
    internal sealed class GroupOption
    {
        internal string Id = string.Empty;
        internal string Label = string.Empty;
        internal Dimension Dimension;
    }

    /// <summary>A sort order a browse screen offers.</summary>
    internal sealed class SortOption
    {
        internal string Id = string.Empty;
        internal string Label = string.Empty;
    }

    /// <summary>The order the catalogue's families are listed in, and reading an order the player typed.</summary>
    internal sealed class Orders
    {
        internal static readonly Orders Default = new Orders(Taxonomy.Families);

        internal readonly List<string> Families = new List<string>();

        /// <summary>The kinds named first in the crafting window's kind dropdown.</summary>
        internal readonly List<string> Kinds = new List<string>();

        internal Orders(IEnumerable<string> families) => Families.AddRange(families);

        /// <summary>Where a family stands in this order; families not named go after the named ones.</summary>
        internal int RankOf(string family)
        {
            int at = Families.IndexOf(family);
            return at >= 0 ? at : Families.Count;
        }

        /// <summary>Where a kind stands: the named kinds first, the rest after by their place among the families.</summary>
        internal int KindPlace(string kind)
        {
            int at = Kinds.IndexOf(kind);
            return at >= 0 ? at : Kinds.Count + RankOf(kind);
        }

        /// <summary>
        /// The names of a typed line (split at commas) that match one of <paramref name="headings"/> (or one of
        /// its other names), as those headings, in the order typed and each once; and the names that matched none.
        /// </summary>
        internal static Tuple<List<string>, List<string>> Apply(string line, IList<string> headings, IDictionary<string, List<string>> otherNames)
        {
            List<string> order = new List<string>(), unknown = new List<string>();
            foreach (string part in (line ?? string.Empty).Split(','))
            {
                string name = part.Trim();
                if (name.Length == 0) continue;
                string heading = null;
                foreach (string each in headings)
                    if (string.Equals(each, name, StringComparison.OrdinalIgnoreCase)
                        || (otherNames != null && otherNames.TryGetValue(each, out List<string> others)
                            && others.Exists(other => string.Equals(other, name, StringComparison.OrdinalIgnoreCase))))
                    {
                        heading = each;
                        break;
                    }
                if (heading == null) unknown.Add(name);
                else if (!order.Contains(heading)) order.Add(heading);
            }
            return Tuple.Create(order, unknown);
        }
    }
}
