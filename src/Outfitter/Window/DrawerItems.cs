using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Outfitter.Equip;
using Outfitter.Loadouts;
using DrareVex.Catalogue;

namespace Outfitter.Window
{
    /// <summary>One kind of item at one quality, with how many of it the chests, you and your stands hold.</summary>
    internal sealed class DrawerKind
    {
        internal string Key;
        internal string Prefab;
        internal string SharedName;
        internal string Name;
        internal int Quality = 1;
        internal bool HasLevels;
        internal int InChests;
        internal int Kept;
        internal int WithHim;
        internal int OnStands;
        internal ItemDrop.ItemData Sample;
        internal ItemDrop.ItemData Own;
        internal bool Favourite;
        internal Listing Listing;

        // What the chests give, what you carry and what your stands hold, together.
        internal int Count => InChests + WithHim + OnStands;
    }

    /// <summary>One chest, as the drawer reads it: what it holds and what a character may draw from it.</summary>
    internal sealed class DrawerChest
    {
        internal IEnumerable<ItemDrop.ItemData> Items;
        internal Func<ItemDrop.ItemData, bool> Gives;
    }

    /// <summary>What the chests in reach turn out to hold, before any filter or view is applied. Keys is a fingerprint of what the
    /// dresser shows, so a change in the answer can be told from a change in the counts.</summary>
    internal sealed class DrawerSurvey
    {
        internal readonly List<DrawerKind> Kinds = new List<DrawerKind>();
        internal readonly Dictionary<string, DrawerKind> ByKey = new Dictionary<string, DrawerKind>();
        internal int Chests;
        internal bool Carried;
        // True counts are on in this reading: each kind's count includes the copy each chest keeps.
        internal bool Whole;
        // Whether your stands are in the reading too; OnStands says what each kind counts.
        internal bool Stands;
        internal string Keys = string.Empty;

        // The kind under a key the dresser admits, or nothing when it is not one of them.
        internal DrawerKind Find(string key)
            => key != null && ByKey.TryGetValue(key, out var kind) ? kind : null;
    }

    /// <summary>The dresser's place on the rail: the pick, grouping, sort, search and which headings are open or folded.</summary>
    internal sealed class DrawerView
    {
        internal Selection Pick = Selection.All;
        internal string Group = "auto";
        internal string Sort = "progression";
        internal bool FavouritesFirst = true;
        internal string Query = string.Empty;
        internal readonly HashSet<string> Open = new HashSet<string>();
        internal readonly HashSet<string> Folded = new HashSet<string>();
    }

    /// <summary>One row of the dresser's rail: a filter, a heading with its fold state, or a family with its count.</summary>
    internal sealed class DrawerRow
    {
        internal string Label;
        internal bool Heading;
        internal bool Open;
        internal Selection Pick;
        internal int Count;
        internal bool Member;
        internal string OpenId;
        internal bool Favourites;
    }

    /// <summary>One run of equipment in the results, under a heading or with none.</summary>
    internal sealed class DrawerSection
    {
        internal string Heading;
        internal bool Star;
        internal readonly List<DrawerKind> Kinds = new List<DrawerKind>();
    }

    /// <summary>What the dresser's results area draws for a view of a survey: the runs, the group and sort options and the ones chosen,
    /// and the line it says when nothing shows.</summary>
    internal sealed class DrawerShown
    {
        internal readonly List<DrawerSection> Sections = new List<DrawerSection>();
        internal List<GroupOption> GroupOptions;
        internal List<SortOption> SortOptions;
        internal int GroupIndex;
        internal int SortIndex;
        internal string SortId = "progression";
        // The label of what the rail asked for; Total and Narrowed say how many pieces show and whether the pick narrowed them.
        internal string Whole = string.Empty;
        internal int Total;
        internal bool Narrowed;
        // The line the area says when nothing shows, for the situation the cards sit in.
        internal string Empty;
    }

    /// <summary>The dresser's grouping and sorting over the equipment its chests hold, without the panel behind them. Everything here
    /// is a pure read of the survey and the view.</summary>
    internal static class DrawerItems
    {
        internal static readonly Selection Favourites = new Selection(Pick.Favorites, null, null);
        internal static readonly Selection WithYou = Browse.ListPick(0, WithYouLabel);
        internal static readonly Selection OnStands = Browse.ListPick(1, OnStandsLabel);
        internal const string AllLabel = "All";
        internal const string FavouritesLabel = "Favorites";
        internal const string WithYouLabel = "With you";
        internal const string OnStandsLabel = "On your stands";
        internal const string YoursTitle = "Yours";
        internal const string CountSort = "count";
        private static readonly Orders Order = Orders.Default;
        private static readonly Dictionary<string, Listing> Made = new Dictionary<string, Listing>();

        /// <summary>What the shared listing of an item is here - overridable under test, which has no resolver to offer.</summary>
        internal static Func<string, string, string, Listing> ListingOf = (key, name, sharedName) =>
            Listings.Item(Shelf.Take, key, name, sharedName);

        // Drops the listings made so far.
        internal static void Forget() => Made.Clear();

        /// <summary>Reads the chests into a survey. favourite: the persisted favourite shared names; leaveOne: whether one of each
        /// stackable kind is left in each chest; trueCounts: with leaveOne, the kept copies count too.</summary>
        internal static DrawerSurvey Read(IEnumerable<IEnumerable<ItemDrop.ItemData>> chests,
            IEnumerable<ItemDrop.ItemData> carried, int worldLevel, Func<string, bool> favourite)
            => Read(chests?.Select(items => new DrawerChest { Items = items }), carried,
                worldLevel, favourite, leaveOne: false);

        internal static DrawerSurvey Read(IEnumerable<DrawerChest> chests, IEnumerable<ItemDrop.ItemData> carried,
            int worldLevel, Func<string, bool> favourite, bool leaveOne)
            => Read(chests, carried, onStands: null, worldLevel, favourite, leaveOne);

        internal static DrawerSurvey Read(IEnumerable<DrawerChest> chests, IEnumerable<ItemDrop.ItemData> carried,
            IEnumerable<ItemDrop.ItemData> onStands, int worldLevel, Func<string, bool> favourite, bool leaveOne,
            bool trueCounts = false)
        {
            var survey = new DrawerSurvey {
                Carried = carried != null,
                Whole = leaveOne && trueCounts,
                Stands = onStands != null,
            };
            // One kind per item and quality.
            var byKind = new Dictionary<(string Prefab, int Quality), DrawerKind>();
            if (chests != null)
                foreach (var chest in chests)
                {
                    // A null chest or one with no item list is skipped and not counted in Chests.
                    if (chest?.Items == null) continue;
                    // Chests counts every chest read, even one whose items all fail the checks
                    // below.
                    survey.Chests++;

                    // With copies kept, stackable items are summed per item and quality in each chest, and one of each stays behind
                    // unless true counts are on. A chest lends only what its rule lets it give.
                    Dictionary<(string Prefab, int Quality), (ItemDrop.ItemData Item, int Stack)> spare = null;
                    foreach (var item in chest.Items)
                    {
                        // Items below the world level are left out of every count; the carried and
                        // stand items below skip this test and always count.
                        if (!Usable(item) || item.m_worldLevel < worldLevel) continue;
                        // A chest with no rule gives everything; one with a rule lends only what
                        // the rule passes, so the copy it keeps is taken from that share alone.
                        if (chest.Gives != null && !chest.Gives(item)) continue;
                        if (leaveOne && item.m_shared.m_maxStackSize > 1)
                        {
                            var prefab = Capture.PrefabOf(item);
                            // A stackable item with no prefab is dropped before it reaches a kind,
                            // so it never counts and never takes a kept copy.
                            if (string.IsNullOrEmpty(prefab)) continue;
                            // Copies of one quality come to the window as one, so that is what each chest keeps.
                            var group = (prefab, Math.Max(1, item.m_quality));
                            spare ??= new Dictionary<(string, int), (ItemDrop.ItemData, int)>();
                            // The first item seen stands for the whole group; its stacks are only
                            // summed, and the sum is what the kind later receives.
                            spare[group] = spare.TryGetValue(group, out var held)
                                ? (held.Item1, held.Item2 + item.m_stack)
                                : (item, item.m_stack);
                            // Stackable items wait until the chest is done, since the copy kept
                            // can only be taken once the chest's total is known.
                            continue;
                        }
                        var kind = KindOf(survey, byKind, item);
                        if (kind != null) kind.InChests += item.m_stack;
                    }
                    if (spare != null)
                        foreach (var (item, stack) in spare.Values)
                        {
                            var kind = KindOf(survey, byKind, item);
                            if (kind == null) continue;
                            // Each chest keeps one copy per item and quality, not one per stack:
                            // two stacks of 20 at the same quality give 39 here and Kept 1, or 40
                            // with true counts.
                            kind.InChests += survey.Whole ? stack : stack - 1;
                            // Kept counts chests, one per chest that held the kind, so HoverLine
                            // can subtract it from InChests to get the leave-one figure.
                            kind.Kept++;
                        }
                }
            if (carried != null)
                foreach (var item in carried)
                {
                    if (!Usable(item)) continue;
                    var kind = KindOf(survey, byKind, item);
                    if (kind == null) continue;
                    kind.WithHim += item.m_stack;

                    // The first copy you carry is the kind's own.
                    if (kind.Own == null) kind.Own = item;
                }
            if (onStands != null)
                foreach (var item in onStands)
                {
                    if (!Usable(item)) continue;
                    var kind = KindOf(survey, byKind, item);
                    if (kind != null) kind.OnStands += item.m_stack;
                }
            foreach (var kind in survey.Kinds)
            {
                // Favourites go by shared name, so every quality of an item shares one star.
                kind.Favourite = favourite != null && favourite(kind.SharedName);
                // Listings are looked up only after all three sources are read, so each kind is
                // listed once, whatever source made it.
                kind.Listing = ListingFor(kind);
            }
            // Keys is rebuilt last so it matches the kinds and flags as they stand; counts stay
            // out of it, so a change in amounts alone leaves it as it was.
            survey.Keys = KeysOf(survey);
            return survey;
        }

        /// <summary>Re-reads which kinds are favourites and nothing else; returns whether the answer to any filter or group changed.</summary>
        internal static bool Refavour(DrawerSurvey survey, Func<string, bool> favourite)
        {
            var changed = false;
            foreach (var kind in survey.Kinds)
            {
                var favourited = favourite != null && favourite(kind.SharedName);
                // Only a change in a favourite flag counts as a change; the counts and listings
                // are left as they are.
                changed |= favourited != kind.Favourite;
                kind.Favourite = favourited;
            }
            // Keys is rebuilt only on a change, so an unchanged reading keeps its old fingerprint
            // string.
            if (changed) survey.Keys = KeysOf(survey);
            return changed;
        }

        // A line per kind: that it is there, whether you carry it, whether it is a favourite and whether your stands hold it;
        // how many there are is left out.
        private static string KeysOf(DrawerSurvey survey)
        {
            var builder = new StringBuilder();
            // Kinds are ordered by key with ordinal compare, so the same kinds give the same
            // string whatever order the chests were read in.
            foreach (var kind in survey.Kinds.OrderBy(each => each.Key, StringComparer.Ordinal))
                builder.Append(kind.Key).Append(kind.WithHim > 0 ? '+' : '-')
                    .Append(kind.Favourite ? '*' : '-').Append(kind.OnStands > 0 ? 's' : '-').Append('\n');
            return builder.ToString();
        }

        private static bool Usable(ItemDrop.ItemData item)
            => item?.m_shared != null && item.m_stack > 0;

        private static DrawerKind KindOf(DrawerSurvey survey,
            Dictionary<(string Prefab, int Quality), DrawerKind> byKind, ItemDrop.ItemData item)
        {
            var prefab = Capture.PrefabOf(item);
            if (string.IsNullOrEmpty(prefab)) return null;
            // Quality 0 or below is read as 1; an item at quality 3 with prefab "Sword" gets the
            // key "Sword@3".
            var quality = Math.Max(1, item.m_quality);
            if (byKind.TryGetValue((prefab, quality), out var existing)) return existing;
            // Only items whose shared max quality is above 1 get ", level n" in the name; others
            // keep the plain localized name.
            var levels = item.m_shared.m_maxQuality > 1;
            var kind = new DrawerKind {
                Key = prefab + "@" + quality.ToString(CultureInfo.InvariantCulture),
                Prefab = prefab,
                Quality = quality,
                SharedName = item.m_shared.m_name,
                Name = Messages.Localize(item.m_shared.m_name) + (levels ? ", level " + quality.ToString(CultureInfo.InvariantCulture) : string.Empty),
                HasLevels = levels,
                Sample = item,
            };
            // A kind is entered in all three places together, so Kinds, ByKey and the local map
            // always hold the same kinds.
            byKind[(prefab, quality)] = kind;
            survey.ByKey[kind.Key] = kind;
            survey.Kinds.Add(kind);
            return kind;
        }

        // The shared listing of a kind, built once per key and kept until Forget.
        private static Listing ListingFor(DrawerKind kind)
        {
            // Made is static and keyed by kind key, so a listing made once is reused by every
            // later survey until Forget clears it.
            if (!Made.TryGetValue(kind.Key, out var listing))
            {
                listing = ListingOf(kind.Key, kind.Name, kind.SharedName);
                Made[kind.Key] = listing;
            }
            return listing;
        }

        /// <summary>A selection that no longer holds for this survey steps back to All.</summary>
        internal static void Resolve(DrawerView view, DrawerSurvey survey)
        {
            // With you drops back to All only when carried items were not read; On your stands
            // drops back when no kind has any on stands.
            if (view.Pick.Equals(WithYou) && !survey.Carried ||
                view.Pick.Equals(OnStands) && !AnyOnStands(survey))
                view.Pick = Selection.All;
        }

        private static bool AnyOnStands(DrawerSurvey survey)
            => survey.Stands && survey.Kinds.Any(kind => kind.OnStands > 0);

        /// <summary>The rail in full, in order: All, then under Yours the Favorites, With you when what you carry is read and On your
        /// stands when they hold something, then each shelf's families and pieces.</summary>
        internal static List<DrawerRow> Rail(DrawerSurvey survey, DrawerView view)
        {
            // Kinds with no listing never reach the rail or the results, though they stay in the
            // survey and its Keys.
            var listings = survey.Kinds.Where(kind => kind.Listing != null).Select(kind => kind.Listing).ToList();
            var matching = listings.Where(listing => Browse.Matches(listing, view.Query)).ToList();
            Func<Listing, bool> starred = Starred(survey);
            Func<Listing, int, bool> withHim = WithHim(survey);
            // Each rail count is the number of listings that match the search and fall in the
            // pick, so the counts follow the query.
            int Count(Selection pick) => matching.Count(listing => Browse.InPick(listing, pick, starred, withHim));

            var rows = new List<DrawerRow> { new DrawerRow { Label = AllLabel, Pick = Selection.All, Count = Count(Selection.All) } };
            // When Yours is folded its heading still shows, but Favorites, With you and On your
            // stands are left out.
            if (Title(rows, YoursTitle, view))
            {
                rows.Add(new DrawerRow { Label = FavouritesLabel, Pick = Favourites, Count = Count(Favourites), Favourites = true });
                if (survey.Carried)
                    rows.Add(new DrawerRow { Label = WithYouLabel, Pick = WithYou, Count = Count(WithYou) });
                if (AnyOnStands(survey))
                    rows.Add(new DrawerRow { Label = OnStandsLabel, Pick = OnStands, Count = Count(OnStands) });
            }
            var tree = Browse.Tree(Shelf.Take, listings, Order);
            // A search opens every family so matches are not hidden under folded rows.
            foreach (var section in Browse.Shown(tree, Count, expanded: view.Query.Length > 0, singles: true, view.Open))
            {
                // A folded shelf keeps its heading row but none of its families or pieces.
                if (!Title(rows, section.Key, view)) continue;
                foreach (var row in section.Value)
                    rows.Add(new DrawerRow {
                        Label = row.Row.Label,
                        Pick = row.Row.Pick,
                        Count = row.Count,
                        Member = row.Member,
                        OpenId = row.OpenId,
                        Open = row.Open,
                    });
            }
            return rows;
        }

        private static bool Title(List<DrawerRow> rows, string title, DrawerView view)
        {
            var open = !view.Folded.Contains(title);
            rows.Add(new DrawerRow { Label = title, Heading = true, Open = open });
            return open;
        }

        /// <summary>What the results area draws for a view: under the choice of the group and the sort, with favourites set apart when the
        /// view calls for it, and the line it says when there is nothing of it.</summary>
        internal static DrawerShown Results(DrawerSurvey survey, DrawerView view)
        {
            var shown = new DrawerShown();
            Func<Listing, bool> starred = Starred(survey);
            Func<Listing, int, bool> withHim = WithHim(survey);
            var chosen = survey.Kinds.Where(kind => kind.Listing != null).ToList();
            var listings = chosen.Where(kind => Browse.InPick(kind.Listing, view.Pick, starred, withHim) &&
                Browse.Matches(kind.Listing, view.Query)).Select(kind => kind.Listing).ToList();
            shown.GroupOptions = Browse.GroupOptions(Shelf.Take, view.Pick, listings, Order);
            // How many of a piece the chests, you and your stands hold.
            Func<Listing, int> count = listing => survey.Find(listing.Key)?.Count ?? 0;
            // The count sort is offered only when at least two different totals show; if all
            // pieces hold the same amount it would order nothing.
            shown.SortOptions = Browse.SortOptions(listings,
                listings.Select(count).Distinct().Skip(1).Any() ? new[] { new SortOption { Id = CountSort, Label = "Count" } } : null);
            // A grouping the options no longer offer falls back to the first option; this assumes
            // GroupOptions is never empty.
            var group = shown.GroupOptions.FirstOrDefault(option => option.Id == view.Group) ?? shown.GroupOptions[0];
            shown.GroupIndex = shown.GroupOptions.IndexOf(group);
            // A sort the options no longer offer falls back to progression.
            shown.SortId = shown.SortOptions.Any(option => option.Id == view.Sort) ? view.Sort : "progression";
            shown.SortIndex = shown.SortOptions.FindIndex(option => option.Id == shown.SortId);
            var comparer = Browse.Sorter(shown.SortId, shown.SortId == CountSort ? count : null);
            shown.Whole = Label(view.Pick);
            // Only a pick other than All narrows; the search alone does not set Narrowed.
            shown.Narrowed = view.Pick.Pick != Pick.All;
            shown.Total = listings.Count;
            var rest = listings;
            // Favourites are not set apart when the pick is Favorites or a list.
            if (view.FavouritesFirst && view.Pick.Pick != Pick.Favorites && view.Pick.Pick != Pick.List)
            {
                var favourites = listings.Where(starred).ToList();
                if (favourites.Count > 0)
                {
                    // Favourites go in a run of their own, sorted the same way.
                    shown.Sections.Add(Section(survey, FavouritesLabel, Browse.Sorted(favourites, comparer), star: true));
                    // Favourites are taken out of the rest, so a piece never shows in two runs.
                    rest = listings.Where(listing => !starred(listing)).ToList();
                }
            }
            foreach (var section in Browse.Sections(rest, group.Dimension, shown.Whole, comparer))
                shown.Sections.Add(Section(survey, section.Key, section.Value,
                    star: view.Pick.Pick == Pick.Favorites && group.Id == "none"));
            // The empty line is built only when nothing shows; otherwise Empty stays null.
            if (shown.Total == 0) shown.Empty = EmptyLine(survey, view, chosen);
            return shown;
        }

        private static DrawerSection Section(DrawerSurvey survey, string heading, IEnumerable<Listing> listings, bool star)
        {
            var section = new DrawerSection { Heading = heading, Star = star };
            foreach (var listing in listings)
            {
                // A listing whose key no longer matches a kind is left out of the run.
                var kind = survey.Find(listing.Key);
                if (kind != null) section.Kinds.Add(kind);
            }
            return section;
        }

        // The line the results say when nothing shows, and with a search under a narrower pick, how many All has for it.
        private static string EmptyLine(DrawerSurvey survey, DrawerView view, List<DrawerKind> listed)
        {
            // With no listed kinds at all the line speaks of the chests, not the pick or search.
            if (listed.Count == 0)
                return survey.Carried ? "Nothing in the chests in range, and you carry nothing." : "The chests in range hold nothing.";
            var searching = view.Query.Length > 0;
            var line = searching ? "Nothing here for \"" + view.Query + "\"." :
                view.Pick.Equals(Favourites) ? "None of your favorites is in the chests nearby" + (survey.Carried ? " or with you." : ".") :
                view.Pick.Equals(WithYou) ? "You carry nothing." :
                view.Pick.Equals(OnStands) ? "Your stands nearby hold nothing they lend." :
                "Nothing here.";
            // With a search under a narrower pick, the line also says how many pieces match the
            // search across All, so the pick can be cleared.
            if (searching && view.Pick.Pick != Pick.All)
            {
                var elsewhere = listed.Count(kind => Browse.Matches(kind.Listing, view.Query));
                if (elsewhere > 0) line += $" All has {elsewhere} item{(elsewhere == 1 ? string.Empty : "s")} for it (Show All ×).";
            }
            return line;
        }

        // Favorites and the two lists are named here; any other pick names itself.
        internal static string Label(Selection pick)
            => pick.Pick switch {
                Pick.Favorites => FavouritesLabel,
                Pick.List => pick.List == OnStands.List ? OnStandsLabel : WithYouLabel,
                _ => Browse.Label(pick),
            };

        /// <summary>What hovering a kind says: how many the chests nearby, you and your stands hold.</summary>
        internal static string HoverLine(DrawerKind kind, bool carried)
            => HoverLine(kind, carried, whole: false);

        /// <summary>The same, with the true-counts state said where it changes the figure: with true counts, what the count would be
        /// leaving one in each chest; without, how many are kept.</summary>
        internal static string HoverLine(DrawerKind kind, bool carried, bool whole)
            => $"{kind.Name}: {kind.InChests} in the chests nearby"
                + (kind.Kept > 0
                    ? whole ? $" ({kind.InChests - kind.Kept} leaving one in each chest)"
                    : $" (and {kind.Kept} kept: one stays in each chest)"
                    : string.Empty)
                + (carried ? $", {kind.WithHim} with you" : string.Empty)
                + (kind.OnStands > 0 ? $", {kind.OnStands} on your stands" : string.Empty);

        /// <summary>Where a piece is filed: its family, section and sub, and its biome.</summary>
        internal static string Describe(Listing listing)
        {
            if (listing == null) return string.Empty;
            // The section is left out when it is empty or repeats the biome.
            var section = listing.Section.Length > 0 && listing.Section != listing.Biome ? " › " + listing.Section : string.Empty;
            var sub = listing.Sub.Length > 0 ? " › " + listing.Sub : string.Empty;
            return listing.Family + section + sub + " · " + listing.Biome;
        }

        /// <summary>What the window says over the cards: how many chests within range the counts come from, and how many reserved ones
        /// are left alone.</summary>
        internal static string ChestsLine(int chests, int reserved, float range, bool carried)
            => ChestsLine(chests, reserved, range, carried, leaveOne: false, setUpOnly: false);

        /// <summary>The same, saying when the counts are not what the chests hold: one left in each, or only chests set up for it.</summary>
        internal static string ChestsLine(int chests, int reserved, float range, bool carried, bool leaveOne, bool setUpOnly)
            => ChestsLine(chests, reserved, range, carried, leaveOne, setUpOnly, trueCounts: false, standsWithin: 0);

        /// <summary>The same, with the range your stands are gathered within when they are.</summary>
        internal static string ChestsLine(int chests, int reserved, float range, bool carried, bool leaveOne, bool setUpOnly,
            bool trueCounts, float standsWithin)
        {
            var reach = $"{chests} chest{(chests == 1 ? string.Empty : "s")} within {range.ToString("0", CultureInfo.InvariantCulture)} m";
            var pockets = carried && standsWithin > 0 ? $", what you carry and your stands within {standsWithin.ToString("0", CultureInfo.InvariantCulture)} m."
                : carried ? ", and what you carry."
                : standsWithin > 0 ? $", and your stands within {standsWithin.ToString("0", CultureInfo.InvariantCulture)} m."
                : ".";
            // The is/are verb agrees with the chest count: one chest "is set up", more "are".
            var line = (setUpOnly ? "From what " + reach + " " + (chests == 1 ? "is" : "are") + " set up for" : "From " + reach)
                + (leaveOne ? trueCounts ? " (the last one in each included: True counts)" : " (one of each stays in each)" : string.Empty) + pockets;
            // Nothing about reserved chests is said when there are none.
            return reserved > 0 ? line + $" {reserved} reserved chest{(reserved == 1 ? " is" : "s are")} left alone." : line;
        }

        /// <summary>A count short enough for a card corner.</summary>
        internal static string Short(int amount)
        {
            // 1000 to 9999 keeps one decimal, cut down not rounded: 1234 gives 1.2k and 9999 gives
            // 9.9k, with ".0" dropped, so 2000 gives 2k.
            if (amount < 10000) return amount < 1000
                ? amount.ToString(CultureInfo.InvariantCulture)
                : ((amount / 100) / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "k";
            // From 10000 up only whole thousands, cut down: 12345 gives 12k.
            return $"{amount / 1000}k";
        }

        /// <summary>What a food card shows in the corner for the stat the window is sorting by, rounded; nothing when the listing has
        /// none of it or the sort is by no such stat.</summary>
        internal static string FoodCorner(Listing listing, string sortId)
        {
            if (listing == null) return null;
            switch (sortId)
            {
                case "health":   return listing.Health > 0 ? Round(listing.Health) : null;
                case "stamina":  return listing.Stamina > 0 ? Round(listing.Stamina) : null;
                case "eitr":     return listing.Eitr > 0 ? Round(listing.Eitr) : null;
                // Duration is in seconds, shown in minutes: 1800 gives 30m.
                case "duration": return listing.Duration > 0 ? Round(listing.Duration / 60f) + "m" : null;
                default:         return null;
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding here, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static string Round(float value) => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);

        private static Func<Listing, bool> Starred(DrawerSurvey survey)
            => listing => survey.Find(listing.Key)?.Favourite ?? false;

        // Whether a piece is on one of the two lists: carried by you, or held by your stands.
        private static Func<Listing, int, bool> WithHim(DrawerSurvey survey)
            => (listing, list) => list == WithYou.List
                ? (survey.Find(listing.Key)?.WithHim ?? 0) > 0
                : list == OnStands.List && (survey.Find(listing.Key)?.OnStands ?? 0) > 0;
    }
}
