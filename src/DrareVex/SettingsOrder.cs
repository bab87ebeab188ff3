#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrareVex.Kit;

namespace DrareVex
{
    // The settings window (BepInEx.ConfigurationManager's F1 list) lists the settings in the order the
    // config file holds them. This puts the mods' own settings in A to Z order by mod name.
    //
    // Settings that are not the mods' own - Jotunn's GUI and authorisation, other plugins', the server's
    // synced settings - are nobody's mod; they go below all the mods, sorted by their heading.
    //
    // BepInEx keeps no public way to reorder its settings, so the file's own dictionary is rebuilt in the
    // new order. The ordering is done again whenever the number of settings changes.
    internal sealed class SettingsOrder
    {
        private static readonly PropertyInfo EntriesProperty =
            typeof(ConfigFile).GetProperty("Entries", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo LockField =
            typeof(ConfigFile).GetField("_ioLock", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly ConfigFile config;
        private readonly List<string> modules;
        private readonly ManualLogSource? log;
        private bool broken, told;
        /// <summary>
        /// Starts at -1, which no Count can equal, so the first Tick always sorts.
        /// </summary>
        private int sortedCount = -1;

        internal SettingsOrder(ConfigFile config, IEnumerable<string> moduleNames, ManualLogSource? log)
        {
            this.config = config;
            modules = new List<string>(moduleNames);
            this.log = log;
        }

        internal void Tick()
        {
            if (broken || config == null)
            {
                return;
            }
            try
            {
                if (config.Count != sortedCount)
                {
                    Sort();
                }
            }
            catch (Exception error)
            {
                // After one failure no further sort is tried for the life of this object.
                broken = true;
                // A failure inside the reflected property comes wrapped in
                // TargetInvocationException, so the inner error is the one logged.
                Exception? real = error is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : error;
                log?.LogWarning($"Couldn't list the mods A to Z in the settings window, so they are listed as before: {real}");
            }
        }

        private void Sort()
        {
            // The count first: if the file gains a setting while the dictionary is being put in order, the
            // next check sorts again.
            sortedCount = config.Count;

            if (EntriesProperty?.GetValue(config, null) is not Dictionary<ConfigDefinition, ConfigEntryBase> entries)
            {
                broken = true;
                log?.LogWarning("Couldn't list the mods A to Z in the settings window: this BepInEx keeps its settings differently. They are listed as before.");
                return;
            }

            // Holding the file's own I/O lock keeps a save or reload from reading the dictionary
            // while it is half rebuilt. If the field is missing, a fresh object is locked, which
            // shuts nothing else out.
            lock (LockField?.GetValue(config) ?? new object())
            {
                // A copy of the settings in their current order, so the dictionary can be rebuilt from it.
                List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> pairs = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>(entries);
                List<Listed> listed = new List<Listed>(pairs.Count);
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in pairs)
                {
                    // The category the mod put the setting under (a Hints), or - for a mod without
                    // ModuleSettings - the setting's own heading, so it sits with its section.
                    string? category = ModuleSettings.HintsOf(pair.Value)?.Category;
                    listed.Add(new Listed { Section = pair.Key.Section, Heading = string.IsNullOrEmpty(category) ? pair.Key.Section : category! });
                }

                int[] order = Arrange(listed, modules);
                if (!IsPermutation(order, pairs.Count))
                {
                    throw new InvalidOperationException("the new order lost or doubled a setting");
                }
                // Nothing changes when the order is already right. sortedCount was set above, so
                // this is not checked again until the count changes.
                if (IsIdentity(order))
                {
                    return;
                }

                // One rebuild, and if it cannot be finished there is the other order to put back - so the
                // window either way shows every setting once.
                try
                {
                    // Only this block changes the dictionary. A bad order has already thrown
                    // above, before anything was cleared.
                    entries.Clear();
                    foreach (int index in order)
                    {
                        entries.Add(pairs[index].Key, pairs[index].Value);
                    }
                }
                catch
                {
                    entries.Clear();
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in pairs)
                    {
                        // The indexer is used rather than Add, so putting the old order back
                        // cannot fail on a key that was already added.
                        entries[pair.Key] = pair.Value;
                    }
                    // Rethrown so that Tick marks the order broken and stops trying.
                    throw;
                }
            }

            // The success message is logged only once, however often the settings are sorted
            // again.
            if (!told)
            {
                told = true;
                log?.LogInfo("The settings window (F1) lists the mods A to Z, then the settings every mod shares.");
            }
        }

        // The new order, as the position in the settings of each, in the order the new file lists them.
        // A mod always comes before a setting that is nobody's. Names compare ignoring case, then
        // ordinally, and equal names keep their former order.
        internal static int[] Arrange(IList<Listed> settings, IEnumerable<string> moduleNames)
        {
            List<string> modules = new List<string>();
            foreach (string name in moduleNames)
            {
                // Empty and repeated names are dropped.
                if (!string.IsNullOrEmpty(name) && !modules.Contains(name!))
                {
                    modules.Add(name!);
                }
            }

            List<Key> keys = new List<Key>(settings.Count);
            for (int i = 0; i < settings.Count; i++)
            {
                string? owner = OwnerOf(settings[i].Section, modules);
                // All of a mod's sections sort under the mod's name, so they stay together
                // whatever their headings.
                keys.Add(owner != null
                    ? new Key { Shared = false, Name = owner, Index = i }
                    : new Key { Shared = true, Name = settings[i].Heading ?? settings[i].Section ?? string.Empty, Index = i });
            }
            // List.Sort is not stable. Index as the last tie-break in Compare keeps equal names in
            // their former order.
            keys.Sort(Compare);

            int[] order = new int[keys.Count];
            for (int i = 0; i < keys.Count; i++)
            {
                order[i] = keys[i].Index;
            }
            return order;
        }

        // The mod a setting is the own setting of, if it is: the section is the mod's own, or the mod's
        // behind a header it adds ("Mod - Section"). Where several mod names fit, the longest wins.
        internal static string? OwnerOf(string? section, IList<string> moduleNames)
        {
            if (section == null)
            {
                return null;
            }
            string? owner = null;
            foreach (string name in moduleNames)
            {
                // For example, with the mods "Map" and "Map - Pins", the section "Map - Pins -
                // Icons" fits both and goes to "Map - Pins".
                if (string.Equals(section, name, StringComparison.Ordinal) || section.StartsWith(name + " - ", StringComparison.Ordinal))
                {
                    if (owner == null || name.Length > owner.Length)
                    {
                        owner = name;
                    }
                }
            }
            return owner;
        }

        private static int Compare(Key a, Key b)
        {
            if (a.Shared != b.Shared)
            {
                return a.Shared ? 1 : -1;
            }
            int compared = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            if (compared == 0)
            {
                // Names equal apart from case get a fixed order, for example "Alpha" before
                // "alpha".
                compared = string.CompareOrdinal(a.Name, b.Name);
            }
            return compared == 0 ? a.Index.CompareTo(b.Index) : compared;
        }

        private static bool IsIdentity(int[] order)
        {
            for (int i = 0; i < order.Length; i++)
            {
                if (order[i] != i)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsPermutation(int[] order, int count)
        {
            if (order.Length != count)
            {
                return false;
            }
            // A repeated index is caught here, and a missing one follows from the length check.
            bool[] seen = new bool[count];
            foreach (int index in order)
            {
                if (index < 0 || index >= count || seen[index])
                {
                    return false;
                }
                seen[index] = true;
            }
            return true;
        }

        private struct Key
        {
            internal bool Shared;
            internal string Name;
            internal int Index;
        }

        internal struct Listed
        {
            internal string? Section;
            internal string? Heading;
        }
    }
}
