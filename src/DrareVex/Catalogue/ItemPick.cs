/*
 * Identifies one catalogue selection at one of five levels: a whole family, a member section of a
 * family, a kind within a member, a single item by its shared name, or a labelled group within a
 * family. The factories fill only the fields each level uses, and the constructor turns nulls into
 * empty strings. Covers and CoversAlso test an item's ItemHome against the pick. Token and
 * TryParse turn a pick into a string and back. Strength and Compare rank picks by how specific
 * they are.
 */
using System;

namespace DrareVex.Catalogue
{
    internal readonly struct ItemPick : IEquatable<ItemPick>
    {
        internal readonly PickLevel Level;
        internal readonly string Family;
        internal readonly string Member;
        internal readonly string Kind;
        internal readonly string Item;
        internal readonly string Group;

        /// <summary>
        /// Normalising null to empty means Equals, Token and GetHashCode never meet a null field on
        /// constructed picks.
        /// </summary>
        private ItemPick(PickLevel level, string family, string member, string kind,
                         string item, string group = null)
        {
            Level = level;
            Family = family ?? string.Empty;
            Member = member ?? string.Empty;
            Kind = kind ?? string.Empty;
            Item = item ?? string.Empty;
            Group = group ?? string.Empty;
        }

        internal static ItemPick OfFamily(string family) { return new ItemPick(PickLevel.Family, family, null, null, null); }
        internal static ItemPick OfMember(string family, string member) { return new ItemPick(PickLevel.Member, family, member, null, null); }
        internal static ItemPick OfKind(string family, string member, string kind) { return new ItemPick(PickLevel.Kind, family, member, kind, null); }
        internal static ItemPick OfItem(string sharedName) { return new ItemPick(PickLevel.Item, null, null, null, sharedName); }
        internal static ItemPick OfGroup(string family, string label) { return new ItemPick(PickLevel.Group, family, null, null, null, label); }

        /// <summary>
        /// A higher number means a more specific pick. A group counts as kind-strength (4) when the
        /// quick pick found for its family and label has a non-empty Member, and member-strength
        /// (3) otherwise.
        /// </summary>
        internal int Strength
        {
            get
            {
                switch (Level)
                {
                    case PickLevel.Family: return 2;
                    case PickLevel.Member: return 3;
                    case PickLevel.Kind: return 4;
                    case PickLevel.Item: return 5;
                    default:
                        QuickPick quick = Taxonomy.QuickPickOf(Family, Group);
                        return quick != null && quick.Member.Length > 0 ? 4 : 3;
                }
            }
        }

        /// <summary>
        /// Only member-level picks can cover an item through a secondary listing. The answer comes
        /// from the home's own AlsoIn check.
        /// </summary>
        internal bool CoversAlso(ItemHome home)
        {
            if (home == null || Level != PickLevel.Member)
                return false;
            return home.AlsoIn(Family, Member);
        }

        internal bool Covers(string sharedName, ItemHome home)
        {
            // An item pick ignores the home and matches on the shared name alone, so it works even
            // when home is null.
            if (Level == PickLevel.Item)
                return string.Equals(Item, sharedName, StringComparison.Ordinal);
            if (home == null || !string.Equals(home.Family, Family, StringComparison.Ordinal))
                return false;
            // Group membership is decided by the home, not by section or sub.
            if (Level == PickLevel.Group)
                return home.InGroup(Group);
            // These two tests use PickLevel order, so a deeper pick must also match every
            // shallower field. For example, a Food/Vegetables member pick accepts any Sub, while a
            // kind pick also needs Sub to equal Kind.
            if (Level >= PickLevel.Member && !string.Equals(home.Section, Member, StringComparison.Ordinal))
                return false;
            if (Level >= PickLevel.Kind && !string.Equals(home.Sub, Kind, StringComparison.Ordinal))
                return false;
            return true;
        }

        // "f:Food", "m:Food/Vegetables", "k:Food/Vegetables/vegetables" or "i:Raw Meat".
        internal string Token()
        {
            switch (Level)
            {
                case PickLevel.Family: return "f:" + Family;
                case PickLevel.Member: return "m:" + Family + "/" + Member;
                case PickLevel.Kind: return "k:" + Family + "/" + Member + "/" + Kind;
                case PickLevel.Group: return "g:" + Family + "/" + Group;
                default: return "i:" + Item;
            }
        }

        internal static bool TryParse(string token, out ItemPick pick)
        {
            // Every failing path leaves pick at its default value.
            pick = new ItemPick();
            // A valid token needs a one-character prefix, a colon and at least one more character.
            // For example, "f:" fails here, and "x:Food" passes here but fails at the end because
            // no case matches 'x'.
            if (token == null || token.Length < 3 || token[1] != ':')
                return false;

            string rest = token.Substring(2);
            if (rest.Length == 0)
                return false;

            switch (token[0])
            {
                case 'f':
                    if (rest.IndexOf('/') >= 0)
                        return false;
                    pick = OfFamily(rest);
                    return true;

                case 'm':
                {
                    // Split keeps empty parts, so "m:Food/" gives ["Food", ""] and is rejected,
                    // and "m:a/b/c" gives three parts and is rejected.
                    string[] parts = rest.Split('/');
                    if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
                        return false;
                    pick = OfMember(parts[0], parts[1]);
                    return true;
                }

                case 'k':
                {
                    string[] parts = rest.Split('/');
                    if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0)
                        return false;
                    pick = OfKind(parts[0], parts[1], parts[2]);
                    return true;
                }

                case 'g':
                {
                    string[] parts = rest.Split('/');
                    if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
                        return false;
                    pick = OfGroup(parts[0], parts[1]);
                    return true;
                }

                case 'i':
                    pick = OfItem(rest);
                    return true;
            }

            return false;
        }

        internal string Label(Func<string, string> itemName)
        {
            switch (Level)
            {
                case PickLevel.Family: return Family;
                case PickLevel.Member: return Member;
                case PickLevel.Kind: return Kind;
                case PickLevel.Group: return Group;
            }

            // Only item picks need the lookup. When the callback is null or returns an empty name,
            // the raw shared name is shown instead.
            string name = itemName != null ? itemName(Item) : null;
            return !string.IsNullOrEmpty(name) ? name : Item;
        }

        public bool Equals(ItemPick other)
        {
            return Level == other.Level
                && string.Equals(Family, other.Family, StringComparison.Ordinal)
                && string.Equals(Member, other.Member, StringComparison.Ordinal)
                && string.Equals(Kind, other.Kind, StringComparison.Ordinal)
                && string.Equals(Item, other.Item, StringComparison.Ordinal)
                && string.Equals(Group, other.Group, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ItemPick other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The multiply-and-XOR steps may overflow and wrap around. Ordinal string hashes stay
            // consistent with the ordinal comparisons in Equals.
            unchecked
            {
                int hash = (int)Level;
                hash = hash * 397 ^ Family.GetHashCode();
                hash = hash * 397 ^ Member.GetHashCode();
                hash = hash * 397 ^ Kind.GetHashCode();
                hash = hash * 397 ^ Item.GetHashCode();
                hash = hash * 397 ^ Group.GetHashCode();
                return hash;
            }
        }

        // Shallowest first, then by token.
        internal static int Compare(ItemPick a, ItemPick b)
        {
            // For example, "f:Food" sorts before "f:Nature", and both sort before any member pick.
            int byLevel = a.Level.CompareTo(b.Level);
            return byLevel != 0 ? byLevel : string.CompareOrdinal(a.Token(), b.Token());
        }
    }
}
