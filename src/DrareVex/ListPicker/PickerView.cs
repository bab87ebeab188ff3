/*
 * Rebuilds the whole picker view from the things a list can hold, each time Build is called. The
 * search first narrows the things to hits. Rail rows are counted against those hits. The row named
 * by pickId is then picked, and its things are folded to one per listing. That set of listings
 * drives the grouping and sort choices and the grid lines. The caller reads the public lists and
 * fields only after Build, since Build clears and refills them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;

namespace DrareVex.ListPicker
{
    /// <summary>One row of the left list: a group of things, or a heading above some.</summary>
    internal sealed class RailRow
    {
        /// <summary>
        /// Matched against the pickId given to Build to choose the picked row.
        /// </summary>
        internal string Id = string.Empty;
        internal string Label = string.Empty;
        /// <summary>
        /// How many of the current search hits pass Test.
        /// </summary>
        internal int Count;
        internal bool Member;
        /// <summary>
        /// Title rows are headings only: they are never chosen as the picked row.
        /// </summary>
        internal bool Title;
        /// <summary>
        /// Lets every thing through by default, so the All row needs no test of its own.
        /// </summary>
        internal System.Func<Thing, bool> Test = thing => true;
        internal Selection Pick = Selection.All;
        /// <summary>The id and open state of a group that can be folded away.</summary>
        internal string OpenId;
        internal bool Open;
    }

    /// <summary>One line in the grid: a heading or a row of things.</summary>
    internal sealed class GridLine
    {
        /// <summary>
        /// Set only on a section's heading line, which comes before that section's lines of cells;
        /// Count is the section's size.
        /// </summary>
        internal string Heading;
        internal int Count;
        internal readonly List<Thing> Cells = new List<Thing>();
    }

    /// <summary>One item of the list of groupings or sort orders.</summary>
    internal sealed class Choice
    {
        internal string Id = string.Empty;
        internal string Label = string.Empty;
        /// <summary>
        /// Only the grouping choices set this; the sort choices leave it unset.
        /// </summary>
        internal Dimension Dimension;
    }

    /// <summary>The picker's window as it is built for a list: what it holds and what it shows.</summary>
    internal sealed class PickerView
    {
        /// <summary>Builds the left list, the groupings, the sort orders and the grid lines from the things the list can hold.
        /// starred marks favourites (null where there are none); lists, listName and inList describe the lists shown, one row each.</summary>
        internal void Build(ThingKind kind, IEnumerable<Thing> things, Func<Thing, bool> onList,
            string search, string pickId, string groupId, string sortId, ICollection<string> open,
            int columns, Func<Thing, bool> starred, int lists, Func<int, string> listName, Func<Thing, int, bool> inList)
        {
            // Every list is cleared first, so nothing from an earlier build is left behind.
            Things.Clear(); Rail.Clear(); Lines.Clear(); Groups.Clear(); Sorts.Clear();
            Things.AddRange(things);
            var hits = Things.Where(thing => Matches(thing, search)).ToList();
            bool searching = !string.IsNullOrWhiteSpace(search);

            // Add always keeps the All row, even with no hits, so Rail[0] is always All and serves
            // as the fallback pick below.
            Add(new RailRow { Id = "all", Label = "All" }, hits);
            // The On the List row is kept even when empty, so it stays on the rail and can still
            // be picked.
            Add(new RailRow { Id = "onlist", Label = "On the List", Test = onList }, hits, keepEmpty: true);
            if (kind == ThingKind.ItemTypes || kind == ThingKind.Items)
            {
                if (starred != null)
                {
                    Add(new RailRow { Id = "fav", Label = "Favorites", Test = starred,
                        Pick = new Selection(Pick.Favorites, null, null) }, hits);
                }
                // one row per list shown
                for (int number = 0; inList != null && number < lists; number++)
                {
                    // The for variable is shared across iterations, so without this copy every
                    // row's test would see the final value of number.
                    int held = number;
                    string name = listName != null ? listName(held) : null;
                    // A list whose name comes back null is labelled List.
                    if (name == null) { name = "List"; }
                    Add(new RailRow { Id = "list:" + name, Label = name, Test = thing => inList(thing, held),
                        Pick = Browse.ListPick(held, name) }, hits);
                }
                AddCatalogue(kind == ThingKind.Items ? Shelf.Take : Shelf.Craft, hits, searching, open);
            }
            else if (kind == ThingKind.Creatures)
            {
                Add(new RailRow { Id = "tames", Label = "Can Be Tamed", Test = thing => thing.Tame }, hits);
                Add(new RailRow { Id = "bosses", Label = "Bosses", Test = thing => thing.Boss }, hits);
                var biomes = new List<RailRow>();
                foreach (string name in Things.Select(thing => thing.Biome).Distinct()
                    .OrderBy(Taxonomy.BiomeRank).ThenBy(name => name, StringComparer.Ordinal))
                {
                    string label = name;
                    var row = new RailRow { Id = "biome:" + label, Label = label, Test = thing => thing.Biome == label };
                    row.Count = hits.Count(row.Test);
                    // While searching, a biome row stays even at zero hits; otherwise it is
                    // dropped. The Biomes heading is added only when some biome row remains.
                    if (row.Count > 0 || searching) { biomes.Add(row); }
                }
                if (biomes.Count > 0)
                {
                    Rail.Add(new RailRow { Title = true, Label = "Biomes", Id = "title:biomes" });
                    Rail.AddRange(biomes);
                }
            }

            // A row matching pickId is used only if it is not a title and has hits, or is On the
            // List. For example, if a search leaves no bosses, the bosses row was already dropped,
            // so the pick falls back to All.
            Picked = Rail.FirstOrDefault(row => !row.Title && row.Id == pickId
                && (row.Count > 0 || row.Id == "onlist")) ?? Rail[0];

            var picked = hits.Where(Picked.Test).ToList();
            // Counts every picked thing, including those without a listing that never reach the
            // grid.
            Shown = picked.Count;
            var listings = new Dictionary<Listing, Thing>();
            // The first thing seen for each listing stands for it in the grid; things without a
            // listing are left out.
            foreach (Thing thing in picked) { if (thing.Listing != null && !listings.ContainsKey(thing.Listing)) { listings[thing.Listing] = thing; } }
            var found = listings.Keys.ToList();

            if (kind == ThingKind.ItemTypes || kind == ThingKind.Items)
            {
                foreach (var option in Browse.GroupOptions(kind == ThingKind.Items ? Shelf.Take : Shelf.Craft,
                    Picked.Pick, found, Orders.Default))
                {
                    Groups.Add(new Choice { Id = option.Id, Label = option.Label, Dimension = option.Dimension });
                }
            }
            else if (kind == ThingKind.Creatures)
            {
                // The Auto label names Biome only when the found listings fall under at least two
                // biome headings.
                bool biome = Browse.HeadingCount(Browse.Biome, found) >= 2;
                Groups.Add(new Choice { Id = "auto", Label = biome ? "Auto (Biome)" : "Auto", Dimension = Browse.Biome });
                Groups.Add(new Choice { Id = "none", Label = "None", Dimension = Browse.NoHeadings });
            }
            else
            {
                Groups.Add(new Choice { Id = "none", Label = "None", Dimension = Browse.NoHeadings });
            }
            Group = Groups.FirstOrDefault(choice => choice.Id == groupId) ?? Groups[0];

            foreach (var option in Browse.SortOptions(found))
            {
                Sorts.Add(new Choice { Id = option.Id, Label = option.Label });
            }
            Sort = Sorts.FirstOrDefault(choice => choice.Id == sortId) ?? Sorts[0];

            // Item types always keep their game order, whatever sort is chosen; otherwise name
            // sorting uses CompareNames and any other id uses Browse.Sorter.
            Comparison<Listing> sorter = kind == ThingKind.ItemTypes ? (a, b) => a.GameOrder.CompareTo(b.GameOrder)
                : Sort.Id == "name" ? new Comparison<Listing>(Browse.CompareNames) : Browse.Sorter(Sort.Id);
            string shelf = Picked.Label;
            foreach (var section in Browse.Sections(found, Group.Dimension, shelf, sorter))
            {
                Lines.Add(new GridLine { Heading = section.Key, Count = section.Value.Count });
                // Reset for each section, so every section starts a new line after its heading.
                GridLine line = null;
                foreach (Listing listing in section.Value)
                {
                    // A columns value of zero or less still gives one cell per line. With 7
                    // listings and 3 columns, the section yields lines of 3, 3 and 1 cells.
                    if (line == null || line.Cells.Count >= Math.Max(1, columns))
                    {
                        line = new GridLine();
                        Lines.Add(line);
                    }
                    line.Cells.Add(listings[listing]);
                }
            }
        }

        /// <summary>Counts what a row holds of the hits, and keeps the row where something hits, where it is kept even empty, or where it is All.</summary>
        private void Add(RailRow row, List<Thing> hits, bool keepEmpty = false)
        {
            // A row is kept if it has hits, is marked keepEmpty, or is the All row.
            row.Count = hits.Count(row.Test);
            if (row.Count > 0 || keepEmpty || row.Id == "all") { Rail.Add(row); }
        }

        /// <summary>Lays one of the catalogue's groupings along the left as headings and rows.</summary>
        private void AddCatalogue(Shelf shelf, List<Thing> hits, bool searching, ICollection<string> open)
        {
            var listings = new List<Listing>();
            foreach (Thing thing in Things) { if (thing.Listing != null) { listings.Add(thing.Listing); } }
            // The tree is built from all the things, not just the hits, so the catalogue layout
            // does not change as the search narrows.
            var tree = Browse.Tree(shelf, listings, Orders.Default);
            // Counts the hits whose listing falls within a selection; Browse.Shown uses it for
            // each row's count.
            Func<Selection, int> tally = pick => hits.Count(thing => thing.Listing != null
                && Browse.InPick(thing.Listing, pick));
            foreach (var block in Browse.Shown(tree, tally, searching, true, open))
            {
                Rail.Add(new RailRow { Title = true, Label = block.Key, Id = "title:" + block.Key });
                foreach (var row in block.Value)
                {
                    var pick = row.Row.Pick;
                    // The id format here must match IdOf, so a selection can be turned back into a
                    // pickId that finds this row.
                    Rail.Add(new RailRow
                    {
                        Id = "cat:" + pick.Pick + ":" + pick.Value + ":" + pick.Member,
                        Label = row.Row.Label,
                        Count = row.Count,
                        Member = row.Member,
                        OpenId = row.OpenId,
                        Open = row.Open,
                        Pick = pick,
                        Test = thing => thing.Listing != null && Browse.InPick(thing.Listing, pick)
                    });
                }
            }
        }

        internal static string IdOf(Selection pick)
        {
            return "cat:" + pick.Pick + ":" + pick.Value + ":" + pick.Member;
        }

        /// <summary>Whether the thing answers every word the player has typed.</summary>
        internal static bool Matches(Thing thing, string search)
        {
            if (string.IsNullOrWhiteSpace(search)) { return true; }
            // Search, shown name, name and where are joined into one lower-cased text, so a word
            // may match in any of them.
            string text = ((thing.Listing?.Search ?? string.Empty) + " " + thing.Shown + " " + thing.Name + " " + thing.Where).ToLowerInvariant();
            // Each typed word must appear somewhere in that text, in any order. For example, "axe
            // bronze" matches a thing whose text holds both words.
            foreach (string word in search.ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (text.IndexOf(word, StringComparison.Ordinal) < 0) { return false; }
            }
            return true;
        }

        internal readonly List<Thing> Things = new List<Thing>();
        internal readonly List<RailRow> Rail = new List<RailRow>();
        internal readonly List<GridLine> Lines = new List<GridLine>();
        internal readonly List<Choice> Groups = new List<Choice>();
        internal readonly List<Choice> Sorts = new List<Choice>();
        /// <summary>
        /// Always a non-title row after Build, and All when nothing else qualifies.
        /// </summary>
        internal RailRow Picked;
        internal Choice Group;
        internal Choice Sort;
        internal int Shown;
    }
}
