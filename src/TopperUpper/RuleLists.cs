using System;
using System.Collections.Generic;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper;

// The configuration's item names and the levels they were read into, filed by the game's shared names.
// An unknown or badly written name is left out and warned about, once per change.
internal static class RuleLists
{
    // Item prefab name -> the game's item, looked up once.
    private static readonly Dictionary<string, ItemDrop> ItemsByPrefab =
        new Dictionary<string, ItemDrop>(StringComparer.OrdinalIgnoreCase);
    // Shared name -> one item of it, for matching a slot by name.
    private static readonly Dictionary<string, ItemDrop> ItemsByShared = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);

    /// <summary>
    /// Each level map is keyed by the item's shared name, so two prefabs that share a name share
    /// one level; the last entry read wins.
    /// </summary>
    private static readonly Dictionary<string, int> reserves = new Dictionary<string, int>(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> maximums = new Dictionary<string, int>(StringComparer.Ordinal);
    private static readonly HashSet<string> never = new HashSet<string>(StringComparer.Ordinal);
    private static readonly Dictionary<string, NameList> firsts = new Dictionary<string, NameList>(StringComparer.Ordinal);
    private static readonly Dictionary<string, NameList> cookLists = new Dictionary<string, NameList>(StringComparer.Ordinal);
    private static NameList kilnWoods = new NameList();
    private static readonly NameList Empty = new NameList();

    /// <summary>
    /// Starts at -1 so the first call always reads, whatever version the settings begin at.
    /// </summary>
    private static int readAt = -1;
    // The object database the levels were read against, so a different one (the next save) re-reads.
    private static ObjectDB readWith;
    private static string lastWarning;

    // The item's reserve level, or null when the configuration sets none.
    internal static int? ReserveOf(string sharedName)
    {
        Refresh();
        return sharedName != null && reserves.TryGetValue(sharedName, out int level) ? level : (int?)null;
    }

    // The item's maximum level, or null when the configuration leaves it unbounded.
    internal static int? MaximumOf(string sharedName)
    {
        Refresh();
        return sharedName != null && maximums.TryGetValue(sharedName, out int level) ? level : (int?)null;
    }

    // True when the configuration names this item as one never to take.
    internal static bool Never(string sharedName)
    {
        Refresh();
        return sharedName != null && never.Contains(sharedName);
    }

    // The names listed to go first at a station (the piece is its prefab name).
    internal static NameList FirstsOf(string stationPrefab)
    {
        Refresh();
        if (stationPrefab == null) return Empty;
        if (!firsts.TryGetValue(stationPrefab, out NameList list))
        {
            // Parsed on first ask and kept until the next refresh clears it; its bad names are not
            // added to the warning.
            list = NameList.Parse(Settings.FirstOf(stationPrefab));
            firsts[stationPrefab] = list;
        }
        return list;
    }

    // The foods listed for a station (the piece is its prefab name).
    internal static NameList CookListOf(string stationPrefab)
    {
        Refresh();
        if (stationPrefab == null) return Empty;
        if (!cookLists.TryGetValue(stationPrefab, out NameList list))
        {
            list = NameList.Parse(Settings.CookListOf(stationPrefab));
            cookLists[stationPrefab] = list;
        }
        return list;
    }

    // The woods listed for the kiln.
    internal static NameList KilnWoods
    {
        get
        {
            Refresh();
            return kilnWoods;
        }
    }

    // The game's item behind a prefab name; null when the game has none of that name.
    internal static ItemDrop Item(string prefab)
    {
        Refresh();
        return prefab != null && ItemsByPrefab.TryGetValue(prefab, out ItemDrop item) ? item : null;
    }

    // The first item of a shared name; null when the game has none of that name.
    internal static ItemDrop ItemByShared(string sharedName)
    {
        Refresh();
        return sharedName != null && ItemsByShared.TryGetValue(sharedName, out ItemDrop item) ? item : null;
    }

    private static void Refresh()
    {
        ObjectDB db = ObjectDB.instance;
        // Reads again only when the settings version or the object database changes; otherwise
        // every lookup is a dictionary hit.
        if (readAt == Settings.Version && readWith == db) return;
        readAt = Settings.Version;
        readWith = db;

        ItemsByPrefab.Clear();
        ItemsByShared.Clear();
        // Every item in the game by its prefab name; the first item of a shared name stands for it.
        if (db != null && db.m_items != null)
        {
            foreach (GameObject piece in db.m_items)
            {
                ItemDrop drop = piece != null ? piece.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                if (drop.m_itemData?.m_shared is null) continue;
                // A duplicate prefab name keeps the first item seen, so later entries of that name
                // are never reachable.
                if (ItemsByPrefab.ContainsKey(piece.name)) continue;
                ItemsByPrefab[piece.name] = drop;
                // Only the first item of a shared name is filed, so ItemByShared returns that one
                // even when several prefabs share it.
                if (!ItemsByShared.ContainsKey(drop.m_itemData.m_shared.m_name)) ItemsByShared[drop.m_itemData.m_shared.m_name] = drop;
            }
        }
        var unknown = new List<string>();
        var bad = new List<string>();

        // Reserves and maximums share the two collecting lists, so one warning covers every list.
        Fill(reserves, Settings.Reserves.Value, unknown, bad);
        Fill(maximums, Settings.Maximums.Value, unknown, bad);

        never.Clear();
        NameList neverList = NameList.Parse(Settings.NeverTake.Value);
        bad.AddRange(neverList.Bad);
        foreach (string name in neverList.Names)
        {
            string sharedName = SharedOf(name);
            // A name is counted unknown only when a database exists; with none loaded, every name
            // would fail and the warning would be noise.
            if (sharedName != null) never.Add(sharedName);
            else if (db != null) unknown.Add(name);
        }

        firsts.Clear();
        // The kiln list is replaced whole rather than cleared, so a caller holding the old list
        // keeps an unchanged copy.
        kilnWoods = NameList.Parse(Settings.KilnWoods.Value);
        bad.AddRange(kilnWoods.Bad);
        cookLists.Clear();
        // Every station's cook list is parsed here so its bad names reach the warning, unlike the
        // go-first lists that are parsed only on demand.
        foreach (KeyValuePair<string, BepInEx.Configuration.ConfigEntry<string>> entry in Settings.CookLists)
        {
            NameList list = NameList.Parse(entry.Value.Value);
            cookLists[entry.Key] = list;
            bad.AddRange(list.Bad);
        }

        // No warning before a database is loaded, since unknown names cannot yet be told apart.
        if (db != null && (unknown.Count > 0 || bad.Count > 0))
        {
            string message = "Some names in Topper-Upper's lists are ignored: "
                + (unknown.Count > 0 ? "not items the game knows: " + string.Join(", ", unknown) : string.Empty)
                + (unknown.Count > 0 && bad.Count > 0 ? "; " : string.Empty)
                + (bad.Count > 0 ? "not written as item:amount or a prefab name: " + string.Join(", ", bad) : string.Empty)
                + ". Items are named by the game's prefab names (Resin, BlackMetalScrap, OatSeeds).";
            // The same text is warned once; it repeats only after a change, and a return to an
            // earlier text warns again.
            if (message != lastWarning) { lastWarning = message; Module.Warn(message); }
        }
    }

    // Reads one list, files each known item's level by its shared name, and collects the unknown names aside.
    private static void Fill(Dictionary<string, int> into, string text, List<string> unknown, List<string> bad)
    {
        // Cleared before filling, so a name taken out of the settings drops its level.
        into.Clear();
        var amounts = ItemAmounts.Parse(text);
        bad.AddRange(amounts.Bad);
        foreach (KeyValuePair<string, int> entry in amounts.Amounts)
        {
            string sharedName = SharedOf(entry.Key);
            // A later entry for the same item overwrites an earlier one.
            if (sharedName != null) into[sharedName] = entry.Value;
            else if (ObjectDB.instance != null) unknown.Add(entry.Key);
        }
    }

    private static string SharedOf(string prefab)
    {
        // Refresh keeps only items with shared data, so this chain is never null for a found item.
        return prefab != null && ItemsByPrefab.TryGetValue(prefab, out ItemDrop item) ? item.m_itemData.m_shared.m_name : null;
    }
}
