using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using Jotunn.Utils;
using DrareVex.Kit;
using DrareVex.ListPicker;
using UnityEngine;

namespace SousChef
{
    internal static class RawOrCooked
    {
        // For every raw food that cooks into something, counts how many enabled recipes and
        // conversions use the raw form (RawUses) and how many use what it cooks into (CookedUses).
        internal static List<FoodVerdict> Count(IEnumerable<RecipeUse> recipes, IEnumerable<ConversionUse> conversions)
        {
            // Disabled and null recipes are dropped here, so neither kind of use counts them.
            var kept = new List<RecipeUse>();
            foreach (var recipe in recipes ?? Array.Empty<RecipeUse>())
            {
                if (recipe != null && recipe.Enabled) kept.Add(recipe);
            }

            var cooking = new List<ConversionUse>();
            // A null sequence counts as empty; rules that are ignored or have no source are left
            // out before any counting.
            foreach (var rule in conversions ?? Array.Empty<ConversionUse>())
            {
                if (rule == null || rule.Kind == UseKind.Ignored || string.IsNullOrEmpty(rule.From)) continue;
                cooking.Add(rule);
            }

            var verdicts = new List<FoodVerdict>();
            var byRaw = new Dictionary<string, FoodVerdict>(StringComparer.Ordinal);
            // Only rules that spend their source make a verdict, so a raw food that is never spent
            // gets no entry even if other rules name it.
            foreach (var rule in cooking)
            {
                if (rule.Kind != UseKind.Cooking) continue;
                FoodVerdict verdict;
                // A raw food spent by several rules keeps one verdict, and the list keeps the
                // order in which each raw food first appears.
                if (!byRaw.TryGetValue(rule.From, out verdict))
                {
                    verdict = new FoodVerdict { Raw = rule.From };
                    byRaw[rule.From] = verdict;
                    verdicts.Add(verdict);
                }
                // A rule whose result is empty or the same as its source adds no cooked form, and
                // a cooked form already listed is not added twice.
                if (!string.IsNullOrEmpty(rule.To) && rule.To != rule.From && !verdict.Cooked.Contains(rule.To)) verdict.Cooked.Add(rule.To);
            }

            foreach (var verdict in verdicts)
            {
                // The cooked forms as a set, so each resource check below is a lookup rather than
                // a list search.
                var produced = new HashSet<string>(verdict.Cooked, StringComparer.Ordinal);

                foreach (var recipe in kept)
                {
                    // A recipe counts at most once for each side, however many of its resources
                    // match; one that needs both the raw food and a cooked form adds to both
                    // counts.
                    bool raw = false, cooked = false;
                    foreach (var resource in recipe.Resources ?? Array.Empty<string>())
                    {
                        if (resource == null) continue;
                        raw |= resource == verdict.Raw;
                        cooked |= produced.Contains(resource);
                    }
                    if (raw) verdict.RawUses++;
                    if (cooked) verdict.CookedUses++;
                }

                // Each conversion counts once per station, source and result.
                var raws = new HashSet<string>(StringComparer.Ordinal);
                var cookeds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var rule in cooking)
                {
                    // The newline joins station, source and result into one key; two rules that
                    // differ in any of the three count apart.
                    var cell = rule.Station + "\n" + rule.From + "\n" + rule.To;
                    // Spending rules are skipped on the raw side, since they are what define the
                    // raw food in the first place.
                    if (rule.Kind != UseKind.Cooking && rule.From == verdict.Raw && raws.Add(cell)) verdict.RawUses++;
                    // A conversion that takes a cooked form as its source counts as a cooked use,
                    // spending or not.
                    if (produced.Contains(rule.From) && cookeds.Add(cell)) verdict.CookedUses++;
                }
            }

            return verdicts;
        }
    }

    // Reads a list of names: names separated by commas or semicolons, compared without case,
    // without spaces and without a leading $.
    internal static class ShiftEList
    {
        internal const string Separators = ",;";

        // The list's entries, trimmed, empty ones left out.
        internal static List<string> Entries(string text)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(text)) return names;
            // Commas and semicolons both split, so "a, b;c" gives three entries.
            foreach (var token in text.Split(Separators.ToCharArray()))
            {
                var part = token.Trim();
                if (part.Length > 0) names.Add(part);
            }
            return names;
        }

        // A name in its compared form: no spaces, lower case, and the $ left off.
        internal static string Normal(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var result = new StringBuilder(name.Length);
            // Only one kind of character is trimmed at a time, so a space after the $ survives
            // this line but is dropped by the loop below.
            var bare = name.Trim().TrimStart('$');
            for (var i = 0; i < bare.Length; ++i)
            {
                var c = bare[i];
                // Invariant lower case keeps matches the same whatever the player's culture;
                // "$Item Name" becomes "itemname".
                if (!Char.IsWhiteSpace(c)) result.Append(Char.ToLower(c, CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }

        // The distinct compared names in a list's text.
        internal static HashSet<string> Read(string text)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in Entries(text))
            {
                var normal = Normal(entry);
                if (normal.Length > 0) names.Add(normal);
            }
            return names;
        }

        // Whether the list names the thing by its prefab name, its token or its shown name.
        internal static bool Names(HashSet<string> list, string prefab, string token, string shown)
        {
            // A null or empty list names nothing.
            if (list == null || list.Count == 0) return false;
            var a = Normal(prefab);
            var b = Normal(token);
            var c = Normal(shown);
            // An empty name never matches, even if the list holds an empty entry.
            if ((a.Length > 0 && list.Contains(a)) || (b.Length > 0 && list.Contains(b))) return true;
            return c.Length > 0 && list.Contains(c);
        }

        // never wins over also, also over the list's start; with neither start the recipes'
        // word decides, and allows when they say nothing.
        internal static bool Allowed(ListStart start, bool? recipesSayOn, bool also, bool never)
        {
            if (never) return false;
            if (also) return true;
            switch (start)
            {
                case ListStart.Every: return true;
                case ListStart.None: return false;
                // Any other start leaves the choice to the recipes; a null, where they say
                // nothing, allows.
                default: return recipesSayOn ?? true;
            }
        }

        // Whether a press is for this module: any E, or shift+E while the modifier is held.
        internal static bool Applies(ListPress press, bool alt) => press == ListPress.AnyE || (press == ListPress.ShiftE && alt);

        // The first carried conversion that is also allowed, or -1. gameWould tells whether
        // any conversion was carried at all.
        internal static int Pick(int conversions, Func<int, bool> carried, Func<int, bool> allowed, out bool gameWould)
        {
            gameWould = false;
            for (var i = 0; i < conversions; ++i)
            {
                if (!carried(i)) continue;
                // Set before the allowed check, so gameWould can be true while the result is -1.
                gameWould = true;
                if (allowed(i)) return i;
            }
            return -1;
        }
    }

    // The number of slots a station carries.
    internal static class SlotCount
    {
        // the highest count a station may be given, unless it was built with more
        internal const int Most = 20;

        internal static int Applied(int own, int recorded, bool runWithTheMod)
        {
            // The recorded count is used only when the run was with the mod and something was
            // recorded; otherwise the station's own count applies.
            var count = runWithTheMod && recorded > 0 ? recorded : own;
            // Clamped to at least 1 and at most the greater of Most and own; with own 24 and
            // recorded 30 the result is 24, with own 4 and recorded 30 it is 20.
            return Math.Max(1, Math.Min(count, Math.Max(Most, own)));
        }

        // the wished count: zero keeps the station's own, anything else is clamped to the
        // allowed range
        internal static int Wish(int setting, int own, bool allowMore)
        {
            if (setting <= 0) return own;
            // Without allowMore the ceiling is own, so the count can only shrink; with own 4,
            // setting 30 gives 4 without it and 20 with it.
            return Math.Max(1, Math.Min(setting, allowMore ? Math.Max(Most, own) : own));
        }

        // the count kept on the object: zero when the wish is the station's own count
        internal static int Stored(int wish, int own) => wish == own ? 0 : wish;

        // the local player decides a station's count only where they built it
        internal static bool Decides(long builder, long me) => builder != 0 && me != 0 && builder == me;

        // whether the count on the object was stamped by its owner for the last count
        internal static bool Stamped(long stampedBy, long owner, long stampedAt, long lastCount)
        {
            // Zero in either the stamp or the count never counts as stamped.
            return stampedBy != 0 && stampedBy == owner && stampedAt != 0 && stampedAt == lastCount;
        }
    }

    // Plain three-component vector, so the layout arithmetic does not depend on Unity's types.
    internal struct V3
    {
        internal float X, Y, Z;
        internal V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        internal static V3 Lerp(V3 a, V3 b, float t) => new V3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        internal static float Distance(V3 a, V3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    // Where the slots past a station's own go. When the station's own slots stand in a line,
    // all slots are spread evenly between the line's two ends; otherwise the extra slots are
    // stacked above the own ones, a layer at a time.
    internal static class SlotLayout
    {
        internal const float LineTolerance = 0.08f;
        // the height of one stacked layer
        internal const float LayerHeight = 0.12f;

        // a position for each of count slots
        internal static V3[] Positions(IReadOnlyList<V3> own, int count)
        {
            var n = own.Count;
            // A negative count gives an empty array.
            var result = new V3[Math.Max(0, count)];
            // A count at or below the own number keeps the first count own positions unchanged.
            if (count <= n)
            {
                for (var i = 0; i < count; ++i) result[i] = own[i];
                return result;
            }
            // With no own positions there is nothing to lay out from, so every extra slot is left
            // at the zero vector.
            if (n == 0) return result;

            if (InALine(own, out var first, out var second))
            {
                var a = own[first]; var b = own[second];
                // the own slots, in order along the line, take evenly spread places; the
                // extra slots fill the places left between them
                var byAlong = new List<int>();
                for (var i = 0; i < n; ++i) byAlong.Add(i);
                // Ties along the line break by index, so the order stays stable between calls.
                byAlong.Sort((p, q) => { var t = Along(a, b, own[p]).CompareTo(Along(a, b, own[q])); return t == 0 ? p.CompareTo(q) : t; });
                var marked = new bool[count];
                for (var i = 0; i < n; ++i)
                {
                    // When in a line, n is at least 2, so this never divides by zero. With n 3 and
                    // count 5, the own slots take places 0, 2 and 4.
                    var slot = (int)Math.Round((double)i * (count - 1) / (n - 1));
                    marked[slot] = true;
                    // Each own slot stays at its own index in the result; only its position moves.
                    result[byAlong[i]] = V3.Lerp(a, b, (float)slot / (count - 1));
                }
                var free = n;
                // The extra slots take indexes from n upward and fill the free places from the
                // first end to the second.
                for (var s = 0; s < count; ++s) if (!marked[s]) result[free++] = V3.Lerp(a, b, (float)s / (count - 1));
                return result;
            }

            // not in a line: the own slots keep their places and the extra ones stack above them
            for (var i = 0; i < n; ++i) result[i] = own[i];
            for (var i = 0; i < count - n; ++i)
            {
                // Extra slots cycle over the own ones; with 3 own slots and 8 in all, extra 0 to 2
                // sit one layer up and 3 to 4 two layers up.
                var from = own[i % n];
                result[n + i] = new V3(from.X, from.Y + LayerHeight * (1 + i / n), from.Z);
            }
            return result;
        }

        // whether every position lies on the line between the two farthest apart, within the
        // tolerance; two positions standing together make no line
        internal static bool InALine(IReadOnlyList<V3> own, out int first, out int second)
        {
            first = 0; second = 0;
            if (own.Count < 2) return false;
            var span = -1f;
            // This compares every pair, so the cost is quadratic in the own count; that is small
            // for one station.
            for (var i = 0; i < own.Count; ++i) for (var j = i + 1; j < own.Count; ++j)
            {
                var d = V3.Distance(own[i], own[j]);
                if (d > span) { span = d; first = i; second = j; }
            }
            // Below 0.01 the positions nearly coincide and give no direction.
            if (span < 0.01f) return false;
            var a = own[first]; var b = own[second];
            for (var i = 0; i < own.Count; ++i)
            {
                var t = Along(a, b, own[i]);
                // The distance check uses the projection without clamping it to the ends, but the
                // farthest pair are the ends, so every point's t is already between 0 and 1.
                if (V3.Distance(own[i], V3.Lerp(a, b, t)) > LineTolerance) return false;
            }
            return true;
        }

        // the fraction of the way along the segment a place stands, by projection — 0 at the
        // first tip, 1 at the second
        private static float Along(V3 a, V3 b, V3 p)
        {
            var abx = b.X - a.X; var aby = b.Y - a.Y; var abz = b.Z - a.Z;
            var apx = p.X - a.X; var apy = p.Y - a.Y; var apz = p.Z - a.Z;
            var lengthSq = abx * abx + aby * aby + abz * abz;
            // A zero-length segment puts every place at 0.
            return lengthSq <= 0 ? 0f : (apx * abx + apy * aby + apz * abz) / lengthSq;
        }
    }

    // Reads from the configuration manager through Jotunn. Each read sits in its own
    // non-inlined method, so a member missing from the installed Jotunn only fails that call.
    internal static class ManagerLink
    {
        /// <summary>
        /// Set once reading the plugin fails, so later calls return null without trying again.
        /// </summary>
        private static bool broken;

        // the method that redraws the manager's settings list, or null
        internal static Action Rebuild()
        {
            // Unlike Plugin, a failure here is not remembered, so every call tries again.
            try { return RebuildFromJotunn(); } catch (Exception) { return null; }
        }

        // the configuration manager's plugin, or null where it cannot be read
        internal static BepInEx.BaseUnityPlugin Plugin()
        {
            if (broken) return null;
            try { return PluginFromJotunn(); } catch (Exception) { broken = true; return null; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn() => ConfigManagerUtils.BuildSettingList;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BepInEx.BaseUnityPlugin PluginFromJotunn() => ConfigManagerUtils.Plugin;
    }

    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.souschef";
        internal const string Name = "Sous Chef";
        internal const string Version = "0.2.1";
        // The settings section's name and the module's key.
        internal const string Key = "SousChef";

        private const float PruneEvery = 30f;

        /// <summary>
        /// The last Module built; the static Log, IsOn and Guard read through it, and Guard fails
        /// until one is built.
        /// </summary>
        private static Module current;

        private bool wasOn;
        private float pruneAt;
        /// <summary>
        /// -1 never equals a settings version that starts at zero or above, so the first pass while
        /// on redoes the follow-up.
        /// </summary>
        private int settingsSeen = -1;

        internal Module()
        {
            current = this;
        }

        internal override string Id => Key;
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override bool OneSectionInBundle => false;

        internal override string EnabledDescription => "Turns the mod on or off. Off: cooking stations work and show as in the game; food in slots a station won't have comes out first, and each station's own slots and smoke are back at once. On brings it all back.";
        internal override string SwitchedOffNote => "Cooking stations work as in the game.";
        internal override string UpdateTask => "keeping the cooking stations in step with the settings";

        internal static ManualLogSource Log => current?.Host?.Log;
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

        // Runs a step behind the host's own error handling.
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);
        internal override void Resolve(List<String> missing, List<String> missingOptional)
        {
            GameHooks.Resolve(missing, missingOptional);
            Folds.RebuildList = ManagerLink.Rebuild();
            Lists.Resolve(missingOptional);
            ShiftE.Resolve(missingOptional);
        }

        internal override void Update()
        {
            Folds.Tick();
            // Unscaled time keeps pruning every 30 seconds even while game time is paused or
            // slowed.
            if (Time.unscaledTime >= pruneAt)
            {
                pruneAt = Time.unscaledTime + PruneEvery;
                Stations.Prune();
            }

            var on = IsOn;
            // ShiftE ticks only while on.
            if (on) ShiftE.Tick();
            if (on != wasOn)
            {
                wasOn = on;
                // The version is recorded at the switch, so the same change is not followed up
                // again on the next frame.
                settingsSeen = Settings.Version;
                if (on) { Stations.NoteAll(); Stations.Follow(); }
                else    Stations.TurnOff();
                // The return skips the version check below, since switching on has just followed
                // the settings.
                return;
            }

            // a settings change only redoes the stations' follow-up
            if (on && settingsSeen != Settings.Version)
            {
                settingsSeen = Settings.Version;
                Stations.Follow();
            }
        }

        /// <summary>
        /// Undoing the module means turning every station off.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps => new Action[] { Stations.TurnOff };
    }
}
