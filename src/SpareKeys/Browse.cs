/*
 * Builds the key browser's lists and the sentences shown for each key. Rail calls Rows once per
 * pick and counts the non-heading rows, so each count matches what Rows shows for the same layer,
 * query and key filter. Rows first sorts key states or uses into headed buckets according to the
 * pick kind. It then keeps only the rows that match every search word and the optional key, drops
 * buckets left empty, and puts a heading row before each kept bucket whose heading is not empty.
 * KeyRow and UseRow each build a row's lowercased Search text once, and Matches tests it. Describe
 * and DescribeFor turn a KeyState into a sentence, using Users, Why and UseText.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpareKeys
{
    /// <summary>
    /// The browser's model: a rail of ways to look at the keys, and the rows each one holds.
    /// </summary>
    internal static class Browse
    {
        /// <summary>The keys that are shown: all of them, less gamepad keys when those are off, and key 272 and gamepad keys that nothing uses.</summary>
        internal static IEnumerable<KeyInfo> ListedKeys(KeyTable table)
        {
            // Keys come out in KeyCatalog.All's order, and every list built from them keeps that
            // order.
            foreach (KeyInfo key in KeyCatalog.All)
            {
                // When the gamepad option is off, gamepad keys are dropped before their uses are
                // even checked.
                if (key.IsGamepad && !table.Options.Gamepad)
                {
                    continue;
                }

                // Key 272 and the gamepad keys still standing are listed only if the table has at
                // least one use of them. Every other key is listed even with no uses, so the Free
                // pick can show it.
                if (key.Id == 272 || key.IsGamepad)
                {
                    // UsesOf takes only the key id, so a use under any modifier layer keeps the
                    // key listed.
                    if (table.UsesOf(key.Id).Count == 0)
                    {
                        continue;
                    }
                }

                yield return key;
            }
        }

        /// <summary>The rail, with its counts for the keys this layer and this search leave standing.</summary>
        internal static List<RailRow> Rail(KeyTable table, int[] layer, string query, int onlyKey = -1)
        {
            // Each Add runs a full Rows pass for its pick, so building the rail costs one Rows
            // call per entry.
            List<RailRow> rail = new List<RailRow>();
            void Add(Pick pick, string label, bool always = false)
            {
                // The count leaves out heading rows, so it counts only key and use rows.
                int count = Rows(pick, table, layer, query, onlyKey).Count((r) => !r.IsHeading);
                if (count > 0 || always)
                {
                    rail.Add(new RailRow { Pick = pick, Label = label, Count = count });
                }
            }

            // Everything and Free are always shown, even at zero. The other entries vanish when
            // nothing survives the layer, the search and the key filter.
            Add(new Pick(PickKind.Everything), "Everything", true);
            Add(new Pick(PickKind.Free), "Free Keys", true);
            Add(new Pick(PickKind.Clashes), "Clashes");
            Add(new Pick(PickKind.Shared), "Shared Keys");
            Add(new Pick(PickKind.Maybe), "Maybe Used");
            Add(new Pick(PickKind.Game), "The Game");
            Add(new Pick(PickKind.Console), "Console Binds");
            Add(new Pick(PickKind.Pack), "telsalix's QoL Pack");

            // Every group other than the three built-in ones becomes one Mod entry. Its Id is the
            // group key, which the default branch of Rows matches against use.Group, and its label
            // is the Owner of its first use. Entries are sorted case-insensitively by that owner.
            List<Use> mods = table.Uses.Where((use) => !IsBuiltIn(use.Group)).ToList();
            foreach (IGrouping<string, Use> group in mods.GroupBy((use) => use.Group)
                .OrderBy((group) => group.First().Owner, StringComparer.OrdinalIgnoreCase))
            {
                Add(new Pick(PickKind.Mod, group.Key), group.First().Owner);
            }

            return rail;
        }

        private static bool IsBuiltIn(string group)
        {
            // The built-in group names are compared exactly and case-sensitively.
            return group == "valheim" || group == "console" || group == "pack";
        }

        /// <summary>The rows a pick holds: grouped on a heading, filtered by the search, header rows included.</summary>
        internal static List<Row> Rows(Pick pick, KeyTable table, int[] layer, string query, int onlyKey = -1)
        {
            // A null layer is treated as no modifiers held.
            layer = layer ?? Combo.NoMods;
            List<KeyValuePair<string, List<Row>>> buckets;
            switch (pick.Kind)
            {
                case PickKind.Everything:
                    // Everything buckets the listed keys' states in StateOrder.
                    buckets = ByState(ListedKeys(table).Select((key) => table.StateOf(key.Id, layer)));
                    break;
                case PickKind.Free:
                    // Free keeps only the states KeyTable.IsFree accepts and groups them by the
                    // key's region.
                    buckets = ByRegion(ListedKeys(table).Select((key) => table.StateOf(key.Id, layer))
                        .Where((state) => KeyTable.IsFree(state.Status)));
                    break;
                case PickKind.Clashes:
                    // Clashes are grouped by layer text under a title-cased heading. For example,
                    // a layer text of "ctrl and shift" gives "With Ctrl and Shift". Groups keep
                    // the order in which their layers first appear in table.Clashes().
                    buckets = table.Clashes()
                        .GroupBy((state) => Combo.LayerText(state.Layer))
                        .Select((group) => Pair("With " + Title(group.Key), group.Select(KeyRow)))
                        .ToList();
                    break;
                case PickKind.Shared:
                    buckets = table.SharedKeys()
                        .GroupBy((state) => Combo.LayerText(state.Layer))
                        .Select((group) => Pair("With " + Title(group.Key), group.Select(KeyRow)))
                        .ToList();
                    break;
                case PickKind.Maybe:
                    // With no heading order given, owner groups appear in the order of each
                    // owner's first use.
                    buckets = UseGroups(table, table.Uses.Where((use) => table.Options.IsMaybe(use)), (use) => use.Owner);
                    break;
                case PickKind.Game:
                    // Game uses are headed by where they work and ordered by PlaceRank, which is
                    // the heading's position in PlaceHeadings.
                    buckets = UseGroups(table, table.Uses.Where((use) => use.IsGame), PlaceHeading, PlaceRank);
                    break;
                case PickKind.Console:
                    // Every console use shares one empty heading, so this pick yields no heading
                    // row at all.
                    buckets = UseGroups(table, table.Uses.Where((use) => use.Group == "console"), (_) => string.Empty);
                    break;
                case PickKind.Pack:
                    // Pack uses are grouped by owner and sorted by the owner text itself.
                    buckets = UseGroups(table, table.Uses.Where((use) => use.Group == "pack"), (use) => use.Owner, (heading) => heading);
                    break;
                default:
                    // The default branch serves Mod picks. It takes the uses of the group named by
                    // pick.Id and heads them by section.
                    buckets = UseGroups(table, table.Uses.Where((use) => use.Group == pick.Id), (use) => SectionHeading(use));
                    break;
            }

            string[] words = Words(query);
            List<Row> rows = new List<Row>();
            foreach (KeyValuePair<string, List<Row>> bucket in buckets)
            {
                // A row stays only if every search word occurs in its Search text and, when
                // onlyKey is zero or more, its key equals onlyKey.
                List<Row> kept = bucket.Value.Where((row) => Matches(row, words)
                    && (onlyKey < 0 || KeyOf(row) == onlyKey)).ToList();
                // Skipping empty buckets keeps a heading from standing with no rows under it.
                if (kept.Count == 0)
                {
                    continue;
                }
                // An empty heading adds no heading row, but its kept rows still go in.
                if (!string.IsNullOrEmpty(bucket.Key))
                {
                    rows.Add(new Row { Heading = bucket.Key });
                }
                rows.AddRange(kept);
            }
            return rows;
        }

        private static KeyValuePair<string, List<Row>> Pair(string heading, IEnumerable<Row> rows)
        {
            return new KeyValuePair<string, List<Row>>(heading, rows.ToList());
        }

        /// <summary>Clashes, Used, free with a modifier, free: in that order.</summary>
        private static readonly Status[] StateOrder = { Status.Clash, Status.MaybeClash, Status.Shared, Status.Used,
            Status.Maybe, Status.WithModifier, Status.Free, Status.NotOffered };

        /// <summary>
        /// Makes one bucket per status in StateOrder and drops the empty ones. A state whose status
        /// is not in StateOrder, such as Held, falls in no bucket.
        /// </summary>
        private static List<KeyValuePair<string, List<Row>>> ByState(IEnumerable<KeyState> states)
        {
            // The states are materialized once, because they are scanned once for each status.
            List<KeyState> all = states.ToList();
            return StateOrder.Select((status) => Pair(StateHeading(status), all.Where((state) => state.Status == status).Select(KeyRow)))
                .Where((pair) => pair.Value.Count > 0).ToList();
        }

        private static List<KeyValuePair<string, List<Row>>> ByRegion(IEnumerable<KeyState> states)
        {
            // Region groups are ordered by the Region enum's values, not by heading text.
            return states.GroupBy((state) => KeyCatalog.Get(state.Key).Region).OrderBy((group) => group.Key)
                .Select((group) => Pair(RegionHeading(group.Key), group.Select(KeyRow))).ToList();
        }

        /// <summary>
        /// The uses in each group are ordered by KeyTable.Order of their main key, then with fewer
        /// modifiers first. Without headingOrder, groups keep the order of their first use.
        /// </summary>
        private static List<KeyValuePair<string, List<Row>>> UseGroups(KeyTable table, IEnumerable<Use> uses,
            Func<Use, string> heading, Func<string, IComparable> headingOrder = null)
        {
            IEnumerable<IGrouping<string, Use>> groups = uses.GroupBy(heading);
            if (headingOrder != null)
            {
                groups = groups.OrderBy((group) => headingOrder(group.Key));
            }
            return groups.Select((group) => Pair(group.Key, group.OrderBy((use) => KeyTable.Order(use.Main))
                .ThenBy((use) => use.Mods.Length).Select((use) => UseRow(table, use))))
                .ToList();
        }

        internal static Row KeyRow(KeyState state)
        {
            Row row = new Row { State = state };
            // The Search text holds the key's name, its cap, its status word, and the words of
            // every use that fires, maybe fires or fires elsewhere. A search for a mod's owner
            // therefore finds each key that mod touches.
            row.Search = string.Join(" ", new[] { KeyCatalog.NameOf(state.Key), KeyCatalog.Get(state.Key)?.Cap ?? string.Empty,
                StateWord(state.Status) }
                .Concat(state.Fires.Concat(state.Maybe).Concat(state.Elsewhere).Select(UseWords))).ToLowerInvariant();
            return row;
        }

        internal static Row UseRow(KeyTable table, Use use)
        {
            // UseStatus is the state of the use's own combo, its main key with its modifiers,
            // looked up when the row is built.
            Row row = new Row { Use = use, UseStatus = table.StateOf(use.Main, use.Mods).Status };
            // A missing cap drops out of the concatenation as nothing, so the text still builds.
            row.Search = (use.Keys + " " + KeyCatalog.Get(use.Main)?.Cap + " " + UseWords(use)).ToLowerInvariant();
            return row;
        }

        private static string UseWords(Use use)
        {
            // Null fields join as empty strings, leaving extra spaces, which do no harm to
            // substring matching.
            return string.Join(" ", new[] { use.Owner, use.What, use.Section, use.When, use.Detail, use.Keys });
        }

        internal static string[] Words(string query)
        {
            // A null or blank query gives no words, and All over no words is true, so every row
            // then matches.
            return (query ?? string.Empty).ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool Matches(Row row, string[] words)
        {
            // Matching is by substring, so the word "f1" also matches a row whose text holds
            // "f10".
            return words.All((word) => row.Search.Contains(word));
        }

        internal static int KeyOf(Row row)
        {
            // Heading rows have neither a State nor a Use, so they get -1, which never equals an
            // onlyKey of zero or more.
            return row.State != null ? row.State.Key : row.Use != null ? row.Use.Main : -1;
        }

        private static string Carried(Use use)
        {
            // Loose picks the certain wording, "still fires"; otherwise the wording is "may still
            // fire".
            return use.Loose ? " (its " + use.Keys + " still fires)" : " (its " + use.Keys + " may still fire)";
        }

        internal static bool BlueFiresToo(bool keyCodeSetting, string pluginId)
        {
            // True when the setting is on, or when the plugin id starts with "obtetia.",
            // compared case-insensitively.
            return keyCodeSetting || (pluginId != null && pluginId.StartsWith("obtetia.", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The headings of the game's keys, by where they work.</summary>
        private static readonly string[] PlaceHeadings =
        {
            "In the World", "Build Mode", "Inventory and Chests", "The Map", "Anywhere", "In a Window", "Menus", "While Typing",
            "Debug Mode"
        };

        /// <summary>
        /// These are the compact labels. Any status not named here, such as Held, reads "held".
        /// </summary>
        internal static string ShortWord(Status status)
        {
            switch (status)
            {
                case Status.Free: return "free";
                case Status.WithModifier: return "free alone";
                case Status.Used: return "used";
                case Status.Shared: return "shared";
                case Status.Clash: return "a clash";
                case Status.Maybe: return "maybe used";
                case Status.MaybeClash: return "maybe clash";
                case Status.NotOffered: return "not offered";
                default: return "held";
            }
        }

        internal static string StateWord(Status status)
        {
            // These words also go into KeyRow's Search text. A search for "clash" therefore
            // matches both Clash and MaybeClash rows, and "free" also matches WithModifier.
            switch (status)
            {
                case Status.Free: return "free";
                case Status.WithModifier: return "free here, used with other modifiers held";
                case Status.Used: return "used";
                case Status.Shared: return "shared: each works only where the others never do, so one press never does two things";
                case Status.Clash: return "a clash";
                case Status.Maybe: return "maybe used";
                case Status.MaybeClash: return "maybe a clash";
                case Status.NotOffered: return "not offered";
                default: return "held";
            }
        }

        internal static string StateHeading(Status status)
        {
            // The default covers NotOffered and any status not named above.
            switch (status)
            {
                case Status.Clash: return "Clashes";
                case Status.MaybeClash: return "Maybe Clashes";
                case Status.Shared: return "Shared";
                case Status.Used: return "Used";
                case Status.Maybe: return "Maybe Used";
                case Status.WithModifier: return "Free, Used With Other Modifiers";
                case Status.Free: return "Free";
                default: return "Not Offered";
            }
        }

        internal static string RegionHeading(Region region)
        {
            // The default covers Region.Other and any value not named above.
            switch (region)
            {
                case Region.Function: return "Function Keys";
                case Region.Digits: return "Digits";
                case Region.Letters: return "Letters";
                case Region.Symbols: return "Symbols";
                case Region.Editing: return "Space, Enter and Their Neighbors";
                case Region.Modifiers: return "Shift, Ctrl and Alt";
                case Region.Navigation: return "Navigation and Arrows";
                case Region.NumberPad: return "Number Pad";
                case Region.Mouse: return "Mouse";
                case Region.Gamepad: return "Gamepad";
                default: return "Others";
            }
        }

        internal static string PlaceHeading(Use use)
        {
            // Debug mode wins over the place. In the World, the heading splits on whether the hand
            // needs the build tool. Any other Where gets "Anywhere".
            if (use.DebugMode)
            {
                return PlaceHeadings[8];
            }

            Place place = use.Place;
            switch (place.Where)
            {
                case Where.World: return Whens.NeedsBuildTool(place.Hand) ? PlaceHeadings[1] : PlaceHeadings[0];
                case Where.Inventory: return PlaceHeadings[2];
                case Where.Map: return PlaceHeadings[3];
                case Where.Window: return PlaceHeadings[5];
                case Where.Menu: return PlaceHeadings[6];
                case Where.Typing: return PlaceHeadings[7];
                default: return PlaceHeadings[4];
            }
        }

        /// <summary>The heading order: the World's case first, then build mode's, then the rest.</summary>
        private static IComparable PlaceRank(string heading)
        {
            // Because the rank is the index, reordering PlaceHeadings reorders the Game pick's
            // headings. A heading not in the array gets -1 and sorts first.
            return Array.IndexOf(PlaceHeadings, heading);
        }

        private static string SectionHeading(Use use)
        {
            // Uses with no section fall under a shared "Its Keys" heading.
            return !string.IsNullOrEmpty(use.Section) ? use.Section : "Its Keys";
        }

        internal static string Title(string words)
        {
            // Each space-separated word gets its first letter upper-cased, except "+" and "and".
            // Empty parts from doubled spaces are kept, so the spacing survives.
            string[] parts = words.Split(' ');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0 && parts[i] != "+" && parts[i] != "and")
                {
                    parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
                }
            }
            return string.Join(" ", parts);
        }

        /// <summary>Who fires a key, short, joined by dots.</summary>
        internal static string Users(KeyState state, int most = 6, bool whens = true, Use self = null)
        {
            List<string> parts = new List<string>();
            // Shadowed uses are left out. A carried use gets a note that depends on self: it
            // either gives way to self, is taken over by another use firing here, or falls back to
            // Carried's wording.
            foreach (Use use in state.Fires.Where((use) => !state.IsShadowed(use)))
            {
                string note = !state.IsCarried(use) ? string.Empty
                    : KeyTable.GivesWayToSelf(state, use, self) ? (KeyTable.Takes(self, use)
                        ? " (not where this takes it)" : " (gives way to this one)")
                    : TakenOver(state, use) ? " (its " + use.Keys + " still fires, but not where these keys take it)"
                        : Carried(use);
                parts.Add(UseText(use, whens) + note);
            }
            // Uses that only maybe fire come after the firing ones, each marked "(maybe)".
            foreach (Use use in state.Maybe)
            {
                parts.Add(UseText(use, whens) + " (maybe)");
            }
            // Uses from other modifier layers are shown only when nothing fires or maybe fires
            // here, each prefixed with its own keys.
            if (parts.Count == 0 && state.Elsewhere.Count > 0)
            {
                parts.AddRange(state.Elsewhere.Select((use) => use.Keys + ": " + UseText(use, whens)));
            }
            // For example, nine parts with most at 6 keep the first six and add "and 3 more".
            if (parts.Count > most)
            {
                int extra = parts.Count - most;
                parts = parts.Take(most).ToList();
                parts.Add(string.Format("and {0} more", extra));
            }
            return string.Join(" · ", parts);
        }

        /// <summary>Whether another use that fires this key takes over where this one works.</summary>
        private static bool TakenOver(KeyState state, Use use)
        {
            // This checks every use that fires here against the given use through KeyTable.Takes.
            return state.Fires.Any((other) => KeyTable.Takes(other, use));
        }

        /// <summary>The sentence behind a clash or a maybe clash.</summary>
        internal static string Why(KeyState state)
        {
            // Only Clash and MaybeClash produce text, and both read Pair as two uses.
            Use[] pair = state.Pair;
            if (pair == null)
            {
                return string.Empty;
            }

            switch (state.Status)
            {
                case Status.Clash:
                    // A clash whose places overlap is a real double fire. A use whose when is
                    // unknown is then named as counting anywhere. A clash whose places never
                    // overlap exists only because shared keys are set to count as clashes.
                    return Place.Overlap(pair[0].Place, pair[1].Place)
                        ? Name(pair[0]) + " and " + Name(pair[1]) + " can work at the same moment: one press does both"
                            + (pair[0].Known && pair[1].Known ? "." : " (" + Name(!pair[0].Known ? pair[0] : pair[1])
                            + ": when not known, so anywhere).")
                        : Name(pair[0]) + " and " + Name(pair[1]) + " never work at the same moment, but shared keys are set to count as clashes.";
                case Status.MaybeClash:
                    // The first use is blamed when its when is unknown; otherwise the second is.
                    Use maybe = !pair[0].Known ? pair[0] : pair[1];
                    return "Maybe a clash: when " + Name(maybe) + " works isn't known (tell Spare Keys in \"Whens for other mods' keys\").";
            }

            return string.Empty;
        }

        private static string Name(Use use)
        {
            // The possessive follows the owner's last letter. For example, owner "Tools" with What
            // "Dig" gives "Tools' Dig". With no What, only the owner is named.
            return string.IsNullOrEmpty(use.What) ? use.Owner
                : use.Owner + (use.Owner.EndsWith("s", StringComparison.Ordinal) ? "' " : "'s ") + use.What;
        }

        private static string WhenOf(Use use)
        {
            // A known use shows its own When text, or its place's words if that is empty.
            return use.Known ? (!string.IsNullOrEmpty(use.When) ? use.When : use.Place.Words) : "when not known, so anywhere";
        }

        /// <summary>A key's state in a sentence, with who uses it and, where asked, keys to try instead.</summary>
        internal static string Describe(KeyState state, KeyTable table, Layout layout, bool suggest, bool whens = true)
        {
            // The key is named bare, and the modifier layer is told separately.
            string key = Combo.Describe(state.Key, Combo.NoMods);
            string layer = Combo.LayerText(state.Layer);

            switch (state.Status)
            {
                // NotOffered and Held return early. For a held key, up to six of its uses are
                // listed from the table.
                case Status.NotOffered:
                    return key + ": not offered (" + state.Reason + ").";
                case Status.Held:
                    var held = table.UsesOf(state.Key);
                    return key + ": held now." + (held.Count > 0
                        ? " On its own: " + string.Join(" · ", held.Take(6).Select((use) => UseText(use, whens))) + "." : string.Empty);
            }

            string text = key + ", " + layer + ": " + StateWord(state.Status) + ".";
            string people = Users(state, 6, whens);
            if (people.Length > 0)
            {
                text += " " + people + ".";
            }
            // The why sentence is shown only when whens are asked for.
            string why = whens ? Why(state) : string.Empty;
            if (why.Length > 0)
            {
                text += " " + why;
            }
            // When nothing fires here, Users has already listed the other-layer uses, so they are
            // added only when something does fire.
            if (state.Fires.Count > 0 && state.Elsewhere.Count > 0)
            {
                text += " With other modifiers: " + string.Join(" · ", state.Elsewhere.Take(4)
                    .Select((use) => use.Keys + ": " + UseText(use, whens))) + ".";
            }
            // Free keys get no suggestions. Others get up to three free combos from Suggest.
            if (suggest && state.Status != Status.Free && state.Status != Status.WithModifier)
            {
                List<Combo> free = table.Suggest(state.Key, state.Layer, layout, 3);
                if (free.Count > 0)
                {
                    text += " Try instead: " + string.Join(", ", free.Select((combo) => combo.Text)) + ".";
                }
            }
            return text;
        }

        /// <summary>
        /// The same key, told to a use that wants it: where what fires here gives way to it, or only
        /// works where it never does, the key counts as free for it.
        /// </summary>
        internal static string DescribeFor(KeyState state, Use self, KeyTable table, Layout layout, bool suggest, bool whens = true)
        {
            // Something fires here, yet the status is free, free alone or maybe. The sentence
            // below reads this as what fires giving way to self.
            bool giving = state.Fires.Count > 0 && (state.Status == Status.Free
                || state.Status == Status.WithModifier || state.Status == Status.Maybe);
            // Without a self, or with no pair, no sharing and nothing giving way, the plain
            // description is used.
            if (self == null || (state.Pair == null && state.Status != Status.Shared && !giving))
            {
                return Describe(state, table, layout, suggest, whens);
            }

            string key = Combo.Describe(state.Key, Combo.NoMods);
            string layer = Combo.LayerText(state.Layer);
            // Passing self lets Users mark the uses that give way to it.
            string people = Users(state, 6, whens, self);
            if (giving)
            {
                return key + ", " + layer + ": free for this: what fires here gives way to it. " + people + ".";
            }

            switch (state.Status)
            {
                case Status.Shared:
                    return key + ", " + layer + ": free for this: used, but only where this never works. " + people + ".";
                case Status.MaybeClash:
                    // Here the second use is blamed when its when is unknown; otherwise the first
                    // is.
                    Use maybe = !state.Pair[1].Known ? state.Pair[1] : state.Pair[0];
                    return key + ", " + layer + ": maybe taken: when " + Name(maybe) + " works isn't known. " + people + ".";
                default:
                    // The default covers Clash and any other status with a pair, taking the second
                    // use as the one that works at the same moment.
                    Use clash = state.Pair[1];
                    string text = key + ", " + layer + ": taken: " + Name(clash) + " works at the same moment"
                        + (whens ? " (" + WhenOf(clash) + ")." : ".");
                    if (suggest)
                    {
                        List<Combo> free = table.Suggest(state.Key, state.Layer, layout, 3);
                        if (free.Count > 0)
                        {
                            text += " Try instead: " + string.Join(", ", free.Select((combo) => combo.Text)) + ".";
                        }
                    }
                    return text;
            }
        }

        internal static string UseText(Use use, bool whens = true)
        {
            // When whens are hidden or the use has none, only a held use gets a note. Otherwise
            // its When text follows in parentheses.
            return use.Who + (!whens || string.IsNullOrEmpty(use.When) ? (use.Held ? " (held with something else)" : string.Empty) : " (" + use.When + ")");
        }
    }
}
