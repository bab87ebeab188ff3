/*
 * Groups creature records into tame kinds, each named by the tameable form at the end of a growth
 * chain, and builds display titles and setting names for them. Group drops duplicate and nameless
 * records, maps each record to its kind through KindOf and GrownEnd, collects the younger forms,
 * gives each kind a title through Titles and Plain, and sorts the kinds by title. Every dictionary
 * compares names ordinally, except the clash count in Titles.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HouseTrained.Sounds;

// One creature's own record: its prefab's name, whether it is tameable, the name it's shown by
// in-game, and what it can grow into.
internal sealed class CreatureRecord
{
    internal string Name;
    internal bool Tameable;
    internal string Shown;
    internal string[] GrowsInto = Array.Empty<string>();
}

// One kind of creature: the form it grows into, and the younger forms that lead to it.
internal sealed class TameKind
{
    internal string Adult;
    internal string Title;
    internal readonly List<string> Young = new List<string>();
    internal readonly HashSet<SoundWhy> Reasons = new HashSet<SoundWhy>();
}

internal static class SoundKinds
{
    /// <summary>
    /// Negative, zero and NaN unsummon distances all count as none, because !(x &gt; 0) is true for
    /// NaN as well.
    /// </summary>
    internal static bool PlayerCanTame(bool hasTameable, float unsummonDistance) => hasTameable && !(unsummonDistance > 0f);

    internal static List<TameKind> Group(IEnumerable<CreatureRecord> records, out Dictionary<string, string> kindOf)
    {
        var byName = new Dictionary<string, CreatureRecord>(StringComparer.Ordinal);
        var order = new List<CreatureRecord>();

        foreach (CreatureRecord record in records)
        {
            // The first record with a name wins; null records, empty names and later duplicates
            // are skipped.
            if (record == null || string.IsNullOrEmpty(record.Name) || byName.ContainsKey(record.Name)) continue;

            byName[record.Name] = record;
            order.Add(record);
        }

        kindOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var byAdult = new Dictionary<string, TameKind>(StringComparer.Ordinal);
        var list = new List<TameKind>();

        foreach (CreatureRecord record in order)
        {
            string kind = KindOf(record, byName);
            if (kind == null) continue;

            kindOf[record.Name] = kind;

            if (!byAdult.TryGetValue(kind, out TameKind tame))
            {
                tame = new TameKind { Adult = kind };
                byAdult[kind] = tame;
                list.Add(tame);
            }

            // Young lists the younger forms in record order; the adult itself is not included.
            if (record.Name != kind) tame.Young.Add(record.Name);
        }

        var shown = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (TameKind tame in list)
        {
            shown[tame.Adult] = byName.TryGetValue(tame.Adult, out CreatureRecord adult) ? adult.Shown : null;
        }

        Dictionary<string, string> titles = Titles(shown);
        // Every adult has a title, because Titles returns one for each key it is given.
        foreach (TameKind tame in list) tame.Title = titles[tame.Adult];

        list.Sort((a, b) =>
        {
            // Titles are compared without case, then prefab names ordinally, so equal titles still
            // sort in a fixed order.
            int by = string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            return by != 0 ? by : string.CompareOrdinal(a.Adult, b.Adult);
        });

        return list;
    }

    // The name that ends a tame's line - itself, if the form it grows into isn't tameable.
    internal static string KindOf(CreatureRecord record, Dictionary<string, CreatureRecord> byName)
    {
        CreatureRecord end = GrownEnd(record, byName);
        // If A grows into a tameable B, A's kind is B; if B isn't tameable but A is, it is A; if
        // neither is, the result is null and Group skips A.
        if (end.Tameable) return end.Name;
        return record.Tameable ? record.Name : null;
    }

    private static CreatureRecord GrownEnd(CreatureRecord record, Dictionary<string, CreatureRecord> byName)
    {
        var has = new HashSet<string>(StringComparer.Ordinal) { record.Name };

        while (true)
        {
            CreatureRecord grows = null;
            // Only the first listed name that has a record is followed; the others are ignored.
            foreach (string name in record.GrowsInto ?? Array.Empty<string>())
            {
                if (!string.IsNullOrEmpty(name) && byName.TryGetValue(name, out grows)) break;
                grows = null;
            }

            // Stops when there is nothing further to grow into, or when a name comes back: A to B
            // to A returns B.
            if (grows == null || !has.Add(grows.Name)) return record;
            record = grows;
        }
    }

    // A creature without a readable name of its own is titled by its prefab's, and titles that
    // clash are told apart by it.
    internal static Dictionary<string, string> Titles(Dictionary<string, string> shownByAdult)
    {
        var clean = new Dictionary<string, string>(StringComparer.Ordinal);
        var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, string> one in shownByAdult)
        {
            string title = Plain(one.Value);
            if (title.Length == 0) title = one.Key;

            clean[one.Key] = title;
            // Counted without case, so "Boar" and "boar" clash.
            count[title] = count.TryGetValue(title, out int was) ? was + 1 : 1;
        }

        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> one in clean)
        {
            // A clashing title gets its prefab name added, as in "Wolf (WolfA)", unless the title
            // already is that prefab name.
            titles[one.Key] = count[one.Value] > 1 && one.Value != one.Key ? $"{one.Value} ({one.Key})" : one.Value;
        }

        return titles;
    }

    // A shown name that is still a localization token counts as none.
    internal static string Plain(string shown)
    {
        if (string.IsNullOrWhiteSpace(shown)) return string.Empty;
        string trimmed = shown.Trim();
        // A '$' anywhere in the trimmed text makes the result empty.
        return trimmed.IndexOf('$') < 0 ? trimmed : string.Empty;
    }

    /// <summary>
    /// Prefixes "Sounds: " and replaces = ' " [ ] \ and control characters with _, so "a=b" gives
    /// "Sounds: a_b" and null gives "Sounds: ".
    /// </summary>
    internal static string Part(string adult)
    {
        var part = new StringBuilder("Sounds: ");
        string name = adult ?? string.Empty;

        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            bool bad = c == '=' || c == '\'' || c == '"' || c == '[' || c == ']' || c == '\\' || char.IsControl(c);
            part.Append(bad ? '_' : c);
        }

        return part.ToString();
    }
}
