using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareVex.Catalogue
{
    /// <summary>
    /// What the browse screens share: which listings a pick takes in, the catalogue tree along the left, the
    /// groupings and sort orders offered, and the sections a grid is laid out in.
    /// </summary>
    internal static class Browse
    {
        internal static readonly Dimension Biome = new Dimension("biome", "Biome", listing => listing.Biome ?? "Other", Taxonomy.BiomeRank);
        internal static readonly Dimension NoHeadings = new Dimension("none", "None", listing => string.Empty);
        private static readonly Dimension BySection = new Dimension("section", "Section", listing => listing.Section ?? string.Empty);
        private static readonly Dimension Subs = new Dimension("sub", "Kind", listing => listing.Sub ?? string.Empty);

        /// <summary>One row of the catalogue tree: a pick with its label, and the rows folded under it.</summary>
        internal sealed class TreeRow
        {
            internal string Label = string.Empty;
            internal Selection Pick;
            internal readonly List<TreeRow> Rows = new List<TreeRow>();
        }

        /// <summary>A row as the rail shows it: its count, whether it is a member under a folder, and its fold.</summary>
        internal sealed class ShownRow
        {
            internal TreeRow Row;
            internal int Count;
            internal bool Member;
            internal string OpenId;
            internal bool Open;
        }

        /// <summary>The heading each listing is filed under by families.</summary>
        internal static Dimension Family(Orders orders) => new Dimension("family", "Family", listing => listing.Family ?? string.Empty, orders.RankOf);

        /// <summary>The id a folder is kept open under.</summary>
        internal static string OpenId(Selection pick) => "open:" + pick.Pick + ":" + pick.Value;

        /// <summary>The pick of one of the game's lists.</summary>
        internal static Selection ListPick(int number, string name) => Selection.OfList(number, name);

        /// <summary>What a pick is called.</summary>
        internal static string Label(Selection pick, Func<string, string> itemName = null)
        {
            switch (pick.Pick)
            {
                case Pick.All: return "All";
                case Pick.Favorites: return "Favorites";
                case Pick.Member: return pick.Member;
                case Pick.Kind: return itemName != null ? itemName(pick.Value) ?? pick.Value : pick.Value;
                default: return pick.Value;
            }
        }

        /// <summary>Whether the listing is in what is picked; favourites and lists by the tests handed in.</summary>
        internal static bool InPick(Listing listing, Selection pick, Func<Listing, bool> starred = null, Func<Listing, int, bool> inList = null)
        {
            if (listing == null) return false;
            switch (pick.Pick)
            {
                case Pick.All: return true;
                case Pick.Favorites: return starred != null && starred(listing);
                case Pick.List: return inList != null && inList(listing, pick.List);
                case Pick.Family: return listing.Family == pick.Value;
                case Pick.Member: return listing.Family == pick.Value && listing.Section == pick.Member;
                case Pick.Category: return listing.Piece != null && listing.Piece.Categories.Contains(pick.Value);
                case Pick.Material:
                case Pick.MaterialFamily: return listing.Piece != null && listing.Piece.Material == pick.Value;
                case Pick.Kind: return listing.Kind == pick.Value;
                case Pick.Station: return listing.Station == pick.Value;
                default: return false;
            }
        }

        /// <summary>Whether the listing answers every word typed, in any order.</summary>
        internal static bool Matches(Listing listing, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            if (listing == null) return false;
            string text = ((listing.Search ?? string.Empty) + " " + listing.Name).ToLowerInvariant();
            foreach (string word in query.ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                if (text.IndexOf(word, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>The world's order: by biome, then family, then the game's own order, then name.</summary>
        internal static int CompareProgression(Listing a, Listing b)
        {
            int order = Taxonomy.BiomeRank(a.Biome).CompareTo(Taxonomy.BiomeRank(b.Biome));
            if (order == 0) order = Orders.Default.RankOf(a.Family).CompareTo(Orders.Default.RankOf(b.Family));
            if (order == 0) order = a.GameOrder.CompareTo(b.GameOrder);
            return order != 0 ? order : CompareNames(a, b);
        }

        internal static int CompareNames(Listing a, Listing b)
        {
            int order = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return order != 0 ? order : string.CompareOrdinal(a.Key, b.Key);
        }

        /// <summary>The sort orders offered: progression and name, and any extra ones handed in.</summary>
        internal static List<SortOption> SortOptions(IList<Listing> listings, IEnumerable<SortOption> extra = null)
        {
            List<SortOption> options = new List<SortOption>
            {
                new SortOption { Id = "progression", Label = "Progression" },
                new SortOption { Id = "name", Label = "Name" },
            };
            if (extra != null) options.AddRange(extra);
            return options;
        }

        /// <summary>The comparison a sort order stands for; a count order puts the most first.</summary>
        internal static Comparison<Listing> Sorter(string id, Func<Listing, int> count = null)
        {
            if (id == "name") return CompareNames;
            if (count != null)
                return (a, b) =>
                {
                    int order = count(b).CompareTo(count(a));
                    return order != 0 ? order : CompareProgression(a, b);
                };
            return CompareProgression;
        }

        internal static List<Listing> Sorted(IEnumerable<Listing> listings, Comparison<Listing> comparer)
        {
            List<Listing> sorted = new List<Listing>(listings);
            sorted.Sort(comparer ?? CompareProgression);
            return sorted;
        }

        /// <summary>How many headings the dimension puts over the listings.</summary>
        internal static int HeadingCount(Dimension dimension, IEnumerable<Listing> listings)
            => dimension == null ? 0 : listings.Select(dimension.Key).Distinct().Count();

        /// <summary>The grouping "Auto" stands for with this pick: families for everything, members within a family, kinds within a member.</summary>
        internal static Dimension AutoDimension(Shelf shelf, Selection pick, Orders orders)
        {
            if (shelf == Shelf.Build) return pick.Pick == Pick.All ? new Dimension("category", "Category", listing => listing.Family) : NoHeadings;
            switch (pick.Pick)
            {
                case Pick.Family: return BySection;
                case Pick.Member: return Subs;
                case Pick.Kind: return NoHeadings;
                default: return Family(orders);
            }
        }

        /// <summary>
        /// The groupings offered: "auto" first (named after what it stands for where that splits the listings),
        /// then families, sections and biomes where they split the listings, then none.
        /// </summary>
        internal static List<GroupOption> GroupOptions(Shelf shelf, Selection pick, IList<Listing> listings, Orders orders)
        {
            Dimension auto = AutoDimension(shelf, pick, orders);
            bool splits = HeadingCount(auto, listings) >= 2;
            List<GroupOption> options = new List<GroupOption>
            {
                new GroupOption { Id = "auto", Label = splits ? "Auto (" + auto.Label + ")" : "Auto", Dimension = auto },
            };
            foreach (Dimension each in new[] { Family(orders), BySection, Biome })
                if (each.Id != auto.Id && HeadingCount(each, listings) >= 2)
                    options.Add(new GroupOption { Id = each.Id, Label = each.Label, Dimension = each });
            options.Add(new GroupOption { Id = "none", Label = "None", Dimension = NoHeadings });
            return options;
        }

        /// <summary>
        /// The listings under their headings, each section sorted; the sections follow the first listing of each
        /// in the sort, and listings with no heading go under <paramref name="whole"/>.
        /// </summary>
        internal static List<KeyValuePair<string, List<Listing>>> Sections(IEnumerable<Listing> listings, Dimension dimension, string whole, Comparison<Listing> sorter)
        {
            List<Listing> sorted = Sorted(listings, sorter);
            List<KeyValuePair<string, List<Listing>>> sections = new List<KeyValuePair<string, List<Listing>>>();
            Dictionary<string, List<Listing>> byHeading = new Dictionary<string, List<Listing>>(StringComparer.Ordinal);
            foreach (Listing listing in sorted)
            {
                string heading = dimension != null ? dimension.Key(listing) : string.Empty;
                if (string.IsNullOrEmpty(heading)) heading = whole ?? string.Empty;
                if (!byHeading.TryGetValue(heading, out List<Listing> section))
                {
                    byHeading[heading] = section = new List<Listing>();
                    sections.Add(new KeyValuePair<string, List<Listing>>(heading, section));
                }
                section.Add(listing);
            }
            return sections;
        }

        /// <summary>
        /// The catalogue tree of the listings, in blocks under a heading: for pieces, their categories; for
        /// items, their families, each folding its members.
        /// </summary>
        internal static List<KeyValuePair<string, List<TreeRow>>> Tree(Shelf shelf, IEnumerable<Listing> listings, Orders orders)
        {
            List<Listing> all = listings.Where(listing => listing != null).ToList();
            List<TreeRow> rows = new List<TreeRow>();
            if (shelf == Shelf.Build)
            {
                foreach (string category in all.Where(l => l.Piece != null).SelectMany(l => l.Piece.Categories).Distinct().OrderBy(c => c, StringComparer.Ordinal))
                    rows.Add(new TreeRow { Label = category, Pick = new Selection(Pick.Category, category) });
                return new List<KeyValuePair<string, List<TreeRow>>> { new KeyValuePair<string, List<TreeRow>>("Categories", rows) };
            }
            foreach (string family in all.Select(l => l.Family).Where(f => !string.IsNullOrEmpty(f)).Distinct()
                .OrderBy(orders.RankOf).ThenBy(f => f, StringComparer.Ordinal))
            {
                TreeRow row = new TreeRow { Label = family, Pick = new Selection(Pick.Family, family) };
                foreach (string member in all.Where(l => l.Family == family && !string.IsNullOrEmpty(l.Section)).Select(l => l.Section).Distinct().OrderBy(m => m, StringComparer.Ordinal))
                    row.Rows.Add(new TreeRow { Label = member, Pick = new Selection(Pick.Member, family, member) });
                rows.Add(row);
            }
            return new List<KeyValuePair<string, List<TreeRow>>> { new KeyValuePair<string, List<TreeRow>>("Families", rows) };
        }

        /// <summary>
        /// The tree as the rail shows it: each row with what it counts; rows counting nothing only while
        /// <paramref name="expanded"/> (searching); a folder's members while it is open or expanded, and a
        /// folder's one member only with <paramref name="singles"/>.
        /// </summary>
        internal static List<KeyValuePair<string, List<ShownRow>>> Shown(List<KeyValuePair<string, List<TreeRow>>> tree, Func<Selection, int> tally,
            bool expanded, bool singles, ICollection<string> open)
        {
            List<KeyValuePair<string, List<ShownRow>>> blocks = new List<KeyValuePair<string, List<ShownRow>>>();
            foreach (KeyValuePair<string, List<TreeRow>> block in tree)
            {
                List<ShownRow> shown = new List<ShownRow>();
                foreach (TreeRow row in block.Value)
                {
                    int count = tally(row.Pick);
                    if (count == 0 && !expanded) continue;
                    bool folds = row.Rows.Count > 1 || (singles && row.Rows.Count == 1);
                    string id = folds ? OpenId(row.Pick) : null;
                    bool isOpen = folds && (expanded || (open != null && open.Contains(id)));
                    shown.Add(new ShownRow { Row = row, Count = count, OpenId = id, Open = isOpen });
                    if (!isOpen) continue;
                    foreach (TreeRow member in row.Rows)
                    {
                        int inMember = tally(member.Pick);
                        if (inMember > 0 || expanded) shown.Add(new ShownRow { Row = member, Count = inMember, Member = true });
                    }
                }
                if (shown.Count > 0) blocks.Add(new KeyValuePair<string, List<ShownRow>>(block.Key, shown));
            }
            return blocks;
        }
    }
}
