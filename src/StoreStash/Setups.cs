/*
 * Turns a chest's stored setup text into item picks and into words for players. Settable decides
 * which chests may carry a setup: an exact Container, placed by a player, not on a tombstone, and
 * on a cart or ship only when the Vehicles setting is on. Of and Write check it before reading or
 * writing the text through ChestSetup. Parsed setups and short descriptions sit in two
 * string-keyed caches that are emptied once they reach 512 entries. Sentence and Describe both
 * build on Split, which sorts a setup's takes, foods and exceptions into labelled lists, and their
 * assembled text passes through Shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DrareVex;
using DrareVex.Catalogue;
using DrareVex.Chests;
using UnityEngine;

namespace StoreStash;

internal static class Setups
{
    /// <summary>
    /// Returns null when the chest has no usable setup, so a caller can tell "no setup" apart from
    /// a setup that scores an item 0. Otherwise the function scores an item by its shared name, and
    /// a null item or one with no shared data scores 0.
    /// </summary>
    internal static Func<ItemDrop.ItemData, int> Reading(Container chest)
    {
        ItemPicks picks = Of(chest);
        if (picks == null) return null;
        return delegate (ItemDrop.ItemData item) { return item?.m_shared == null ? 0 : picks.Fit(item.m_shared.m_name); };
    }

    internal static bool Settable(Container chest)
    {
        // Comparing the exact type rejects subclasses of Container, so only plain chests can be
        // set up.
        if (chest == null || chest.GetType() != typeof(Container)) return false;
        (bool tomb, bool vehicle, bool placed) = Facts(chest);
        // Facts gives (on a tombstone, on a cart or ship, placed by a player). A chest is settable
        // only if it is not on a tombstone and was placed by a player; a cart or ship chest also
        // needs the Vehicles setting.
        return !tomb && placed && (!vehicle || SetupSettings.Vehicles.Value);
    }

    internal static bool IsVehicle(Container chest)
    {
        // Searches the chest and its parents, so a chest mounted anywhere under a cart or ship
        // counts.
        return chest != null && (chest.GetComponentInParent<Vagon>() != null || chest.GetComponentInParent<Ship>() != null);
    }

    internal static ItemPicks Of(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // A setup is read once and kept.
        if (!Read.TryGetValue(text, out ItemPicks picks))
        {
            // At 512 parsed texts both caches are emptied together, which keeps their memory
            // bounded at the cost of parsing again.
            if (Read.Count >= Kept) { Read.Clear(); Described.Clear(); }
            // The result is cached even when Parse returns null or an empty setup, so the same
            // text is never parsed twice while it stays cached.
            picks = ItemPicks.Parse(text);
            Read[text] = picks;
        }
        // An empty setup is handed out as null, the same as no setup. A setup that cannot be read
        // is still returned, so callers can report it.
        return picks != null && !picks.IsEmpty ? picks : null;
    }

    private const int Kept = 512;

    private static readonly Dictionary<string, ItemPicks> Read = new Dictionary<string, ItemPicks>(StringComparer.Ordinal);

    private static readonly Dictionary<string, string> Described = new Dictionary<string, string>(StringComparer.Ordinal);

    internal static ItemPicks Of(Container chest)
    {
        // A chest that fails Settable yields null without its text being read.
        return Settable(chest) ? Of(ChestSetup.Read(chest)) : null;
    }

    internal static bool Write(Container chest, ItemPicks picks)
    {
        // An unreadable setup is never written back, so a setup from a newer version or one that
        // is too long is not overwritten with a lossy copy. A null picks clears the chest by
        // writing an empty string.
        if (!Settable(chest) || picks != null && !picks.Readable) return false;
        return ChestSetup.Write(chest, picks == null ? string.Empty : picks.Text());
    }

    internal static string Describe(ItemPicks picks, int most = 6)
    {
        if (picks == null) return string.Empty;
        // The key holds the list limit as well as the setup text, because the same setup reads
        // differently with a different limit.
        string key = most + "\n" + picks.Text();
        if (!Described.TryGetValue(key, out string text))
        {
            if (Described.Count >= Kept) Described.Clear();
            text = Shown(Short(picks, most));
            Described[key] = text;
        }
        return text;
    }

    internal static string Sentence(ItemPicks picks, bool keepHeld, int most = 4)
    {
        // An unreadable setup reports itself as not empty, so the empty check applies only to
        // readable setups.
        if (picks == null || picks.Readable && picks.IsEmpty)
            return "Nothing picked yet. Until you pick something, this is an ordinary chest: quick stack puts in what it already holds.";
        if (!picks.Readable)
            return picks.TooLong
                ? "Its setup is longer than a setup can be (another mod's, or another version's): quick stack puts nothing in it. Clear gives it a new one."
                : "Set up by a newer version of the pack: update StoreStash to see or change it. Until then quick stack puts nothing in it.";
        // Split fills the lists this sentence is built from. Groups have no biome limit of their
        // own, narrowed takes carry their own biomes, byName holds single items, excepts holds
        // exclusions, and known and other describe the setup's From row.
        Split(picks, out List<string> groups, out List<string> narrowed, out List<string> byName,
            out List<string> excepts, out List<string> known, out bool other);
        bool biomed = picks.InBiomes.Count > 0;
        string takes = null;
        // When there are narrowed takes, plain groups and a From row, the row applies only to the
        // groups. In every other case with narrowed takes, the narrowed takes and groups are
        // listed together.
        if (narrowed.Count > 0)
            if (groups.Count > 0 && biomed)
                takes = "Takes " + AndList(narrowed, most) + ", and " + AndList(groups, most) + " "
                    + (known.Count == 0 ? "only with no biome" : "only " + FromTheBiomes(known, other));
            else
            {
                List<string> withTake = new List<string>(narrowed);
                withTake.AddRange(groups);
                takes = "Takes " + AndList(withTake, most);
            }
        else if (groups.Count > 0)
        {
            takes = "Takes " + AndList(groups, most);
            if (biomed) takes += ", " + (known.Count == 0 ? "only those with no biome" : "only " + FromTheBiomes(known, other));
        }
        else if (biomed)
            takes = "Takes " + EverythingFrom(picks.InBiomes);
        if (byName.Count > 0)
        {
            string byNameText = AndList(byName, most);
            // Items picked by name ignore biomes, so the note is added whenever biomes appear
            // elsewhere in the sentence.
            takes = takes == null ? "Takes " + byNameText : takes + ", plus " + byNameText + (biomed || narrowed.Count > 0 ? " (from any biome)" : string.Empty);
        }
        if (takes == null) return keepHeld ? "Takes nothing new, only more of what it already holds." : "Takes nothing.";
        if (excepts.Count > 0) takes += ", except " + AndList(excepts, most);
        takes += keepHeld ? ", and more of what it already holds." : ", and nothing else.";
        // Here every take is narrowed, so the setup's own From row limits nothing, and the
        // sentence says so.
        if (narrowed.Count > 0 && groups.Count == 0 && biomed)
            takes += " Its From: row narrows nothing: every group has biomes of its own.";
        return Shown(takes);
    }

    internal static string BiomesInWords(IEnumerable<string> biomes)
    {
        SplitBiomes(biomes, out List<string> known, out bool other);
        // "Other" is the no-biome entry. For example, Meadows and Other becomes "the Meadows
        // biome, or no biome", and Other alone becomes "no biome".
        return known.Count == 0 ? "no biome" : Shown("the " + AndList(known, int.MaxValue) + (known.Count == 1 ? " biome" : " biomes") + (other ? ", or no biome" : string.Empty));
    }

    internal static string NarrowedLabel(ItemPick pick, IEnumerable<string> ownBiomes)
    {
        SplitBiomes(ownBiomes, out List<string> known, out bool other);
        string label = GroupLabel(pick);
        // For example, a group with its own biomes Swamp and Other reads as "Swamp <label> (or
        // with no biome)".
        return known.Count == 0 ? label + " with no biome" : AndList(known, int.MaxValue) + " " + label + (other ? " (or with no biome)" : string.Empty);
    }

    internal static string FoodLabel(SetupFood food)
    {
        string text = food.Kind;
        if (food.Biomes.Count > 0)
        {
            SplitBiomes(food.Biomes, out List<string> known, out bool other);
            text += known.Count == 0 ? " with no biome" : " from " + AndList(known, int.MaxValue) + (other ? " (or with no biome)" : string.Empty);
        }
        string stats = food.StatWords();
        // The comma is needed only when a biome phrase already follows the kind.
        if (stats.Length > 0) text += (food.Biomes.Count > 0 ? ", with " : " with ") + stats;
        return Shown(text);
    }

    internal static string EverythingFrom(IEnumerable<string> biomes)
    {
        SplitBiomes(biomes, out List<string> known, out bool other);
        return Shown(known.Count == 0 ? "everything with no biome" : "everything " + FromTheBiomes(known, other));
    }

    // Drops rich-text tags, '\' and '$', and invisible formatting characters, turns control
    // characters into spaces and folds runs of spaces.
    internal static string Shown(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        StringBuilder shown = new StringBuilder(text.Length);
        List<int> openTags = new List<int>();
        // The first pass copies kept characters and records the output position of every '<'. A
        // '>' whose latest '<' is followed by a letter, '/' or '#' cuts the output back to that
        // '<', so the whole tag disappears.
        for (int at = 0; at < text.Length; at++)
        {
            char c = text[at];
            // A surrogate pair is checked as one code point, so a formatting character outside the
            // basic plane is dropped whole and the pair is never split.
            if (char.IsHighSurrogate(c) && at + 1 < text.Length && char.IsLowSurrogate(text[at + 1]))
            {
                if (char.GetUnicodeCategory(text, at) != UnicodeCategory.Format) shown.Append(c).Append(text[at + 1]);
                at++;
                continue;
            }
            if (c == '<')
            {
                openTags.Add(shown.Length);
                shown.Append(c);
                continue;
            }
            if (c == '>' && openTags.Count > 0 && LooksLikeTag(shown, openTags[openTags.Count - 1]))
            {
                shown.Length = openTags[openTags.Count - 1];
                openTags.RemoveAt(openTags.Count - 1);
                continue;
            }
            UnicodeCategory category = char.GetUnicodeCategory(c);
            // Zero-width non-joiner and joiner are the only formatting characters kept, since they
            // change how some scripts join letters.
            if (char.IsControl(c) || category == UnicodeCategory.LineSeparator || category == UnicodeCategory.ParagraphSeparator) shown.Append(' ');
            else if (c != '\\' && c != '$' && !char.IsSurrogate(c) && (category != UnicodeCategory.Format || c == '\u200C' || c == '\u200D')) shown.Append(c);
        }
        StringBuilder tidy = new StringBuilder(shown.Length);
        int read = 0;
        // The second pass drops any '<' still recorded, meaning one that never closed a tag, and
        // folds runs of spaces. A leading space is also dropped. For example, "1 < 2 > 0" yields
        // "1 2 > 0".
        for (int at = 0; at < shown.Length; at++)
            if (read < openTags.Count && openTags[read] == at) read++;
            else if (shown[at] != ' ' || (tidy.Length > 0 && tidy[tidy.Length - 1] != ' ')) tidy.Append(shown[at]);
        return tidy.ToString();
    }

    internal static bool IsBiomeFamily(string family)
    {
        return family == "Trophies" || family == "Creature Parts";
    }

    /// What a take reads as: its own words, unless a biome family's whole group means no biome at all.
    internal static string GroupLabel(ItemPick pick)
    {
        // A member of a biome family is a biome itself. For example, member Plains of Trophies
        // reads "Plains Trophies", and member Other reads "Trophies with no biome".
        return pick.Level == PickLevel.Member && IsBiomeFamily(pick.Family) && pick.Member != "Other"
            ? pick.Member + " " + pick.Family
            : pick.Level == PickLevel.Member && IsBiomeFamily(pick.Family) ? pick.Family + " with no biome"
            : pick.Label(ItemName);
    }

    private static bool LooksLikeTag(StringBuilder shown, int at)
    {
        if (at + 1 >= shown.Length) return false;
        char c = shown[at + 1];
        // Only a '<' followed by a letter, '/' or '#' can open a tag, so text such as "a < b > c"
        // keeps its '>'.
        return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '/' || c == '#';
    }

    private static string Short(ItemPicks picks, int most)
    {
        if (!picks.Readable)
            return picks.TooLong ? "a setup longer than this version can follow" : "a setup from a newer version of the pack";
        Split(picks, out List<string> groups, out List<string> narrowed, out List<string> byName,
            out List<string> excepts, out List<string> known, out bool other);
        List<string> parts = new List<string>();
        string takes = CommaList(groups, most);
        // A From row with no groups and no narrowed takes means everything from those biomes.
        if (takes.Length == 0 && picks.InBiomes.Count > 0 && narrowed.Count == 0) takes = "Everything";
        // For example, group Ores with From Plains and Other gives "Ores from Plains or no biome".
        // The parts are then joined with "; ", and "Nothing" stands in when no part is left.
        if (picks.InBiomes.Count > 0 && takes.Length > 0)
            takes += known.Count == 0 ? " with no biome" : " from " + string.Join(", ", known) + (other ? " or no biome" : string.Empty);
        if (narrowed.Count > 0) parts.Add(CommaList(narrowed, most));
        if (takes.Length > 0) parts.Add(takes);
        if (byName.Count > 0) parts.Add(CommaList(byName, most));
        if (parts.Count == 0) parts.Add("Nothing");
        if (excepts.Count > 0) parts.Add("except " + CommaList(excepts, most));
        return string.Join("; ", parts);
    }

    private static void Split(ItemPicks picks, out List<string> groups, out List<string> narrowed, out List<string> byName,
        out List<string> excepts, out List<string> known, out bool other)
    {
        // The takes are copied before sorting, so the setup's own list keeps its order.
        List<ItemPick> ordered = new List<ItemPick>(picks.Takes);
        ordered.Sort(ItemPick.Compare);
        groups = new List<string>();
        narrowed = new List<string>();
        byName = new List<string>();
        foreach (ItemPick pick in ordered)
        {
            IReadOnlyList<string> ownBiomes = picks.OwnBiomesOf(pick);
            if (pick.Level == PickLevel.Item) byName.Add(GroupLabel(pick));
            else if (ownBiomes.Count > 0 && !SetupWindow.TakenWholeByBroader(picks, pick)) narrowed.Add(NarrowedLabel(pick, ownBiomes));
            else groups.Add(GroupLabel(pick));
        }
        List<SetupFood> foods = new List<SetupFood>(picks.Foods);
        // Foods are ordered by their token text, so the same setup always lists them in the same
        // order.
        foods.Sort(delegate (SetupFood a, SetupFood b) { return string.CompareOrdinal(a.Token(true), b.Token(true)); });
        // Foods with biomes join the narrowed list, and foods without biomes join the groups.
        foreach (SetupFood food in foods) (food.Biomes.Count > 0 ? narrowed : groups).Add(FoodLabel(food));
        if (picks.NewerPicks) groups.Add("what a newer version picked");
        List<ItemPick> taken = new List<ItemPick>(picks.Excepts);
        taken.Sort(ItemPick.Compare);
        excepts = new List<string>();
        foreach (ItemPick pick in taken) excepts.Add(GroupLabel(pick));
        SplitBiomes(picks.InBiomes, out known, out other);
    }

    private static void SplitBiomes(IEnumerable<string> biomes, out List<string> known, out bool other)
    {
        known = new List<string>();
        other = false;
        foreach (string biome in biomes)
            if (biome == "Other") other = true;
            else known.Add(biome);
        // Known biomes are ordered by Taxonomy's rank, with equal ranks ordered by ordinal name.
        known.Sort(delegate (string a, string b) { int order = Taxonomy.BiomeRank(a).CompareTo(Taxonomy.BiomeRank(b)); return order == 0 ? string.CompareOrdinal(a, b) : order; });
    }

    private static string FromTheBiomes(List<string> known, bool other)
    {
        return "from the " + AndList(known, int.MaxValue) + (known.Count == 1 ? " biome" : " biomes") + (other ? ", or with no biome" : string.Empty);
    }

    internal static string AndList(IList<string> items, int most)
    {
        if (items.Count == 0) return string.Empty;
        // For example, a, b, c with a limit of 2 gives "a, b and 1 more", and with a limit of 6
        // gives "a, b and c".
        if (items.Count > most) return string.Join(", ", Take(items, most)) + string.Format(" and {0} more", items.Count - most);
        return items.Count == 1 ? items[0] : string.Join(", ", Take(items, items.Count - 1)) + " and " + items[items.Count - 1];
    }

    private static string CommaList(IList<string> items, int most)
    {
        // Unlike AndList, the shown items are joined only by commas. For example, a, b, c with a
        // limit of 6 gives "a, b, c".
        return string.Join(", ", Take(items, Math.Min(most, items.Count))) + (items.Count > most ? string.Format(" and {0} more", items.Count - most) : string.Empty);
    }

    private static IEnumerable<string> Take(IList<string> items, int count)
    {
        for (int i = 0; i < count && i < items.Count; i++) yield return items[i];
    }

    /// <summary>
    /// This is an assignable static field, not a method, so replacing it changes what Settable
    /// sees. The tuple order is (tombstone, vehicle, placed by a player).
    /// </summary>
    internal static Func<Container, (bool, bool, bool)> Facts = delegate (Container chest)
    {
        Piece built = chest.GetComponentInParent<Piece>();
        return (chest.GetComponentInParent<TombStone>() != null, IsVehicle(chest), built != null && built.IsPlacedByPlayer());
    };

    /// <summary>
    /// This is also assignable, and GroupLabel routes every item-level label through it.
    /// </summary>
    internal static Func<string, string> ItemName = delegate (string sharedName) { return GameFacts.Localize(sharedName); };
}
