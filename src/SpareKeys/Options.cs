/*
 * Options decides which uses are counted at all, and which count only as maybe. KeyTable drops the
 * uses Options rejects and indexes the rest by main key. For one key under a layer of held
 * modifiers, StateOf sorts that key's uses into Fires, Maybe and Elsewhere in a KeyState, then
 * picks a Status; Judge compares firing uses in pairs. StateFor repeats this from the view of one
 * use, leaving that use out. Every, Clashes and SharedKeys scan all keys and layers, and Suggest
 * looks for free combos near a key.
 */
using System;
using System.Linq;

namespace SpareKeys
{
    internal sealed class Options
    {
        /// <summary>
        /// Read by KeyTable.Carries to decide whether a use bound with fewer modifiers still fires
        /// when extra modifiers are held.
        /// </summary>
        internal PlainRule Plain;
        internal bool MenusTypingWindows;
        internal bool DebugModeOn;
        internal bool SwitchedOffModules;
        internal bool Gamepad;
        internal SharedRule Shared;
        internal UnknownRule Unknown;
        internal CodeRule Code = CodeRule.MaybeUsed;
        internal DebugRule Debug = DebugRule.OnlyWhileDebugModeIsOn;
        internal bool ConsoleBinds = true;

        /// <summary>
        /// Each check can reject the use, and the first rejection wins; a use that passes them all
        /// counts unless it is a gamepad use while Gamepad is off.
        /// </summary>
        internal bool Counts(Use use)
        {
            if (use.Kind == UseKind.Code && Code == CodeRule.Off)
            {
                return false;
            }

            if (use.Place.OnlyInMenusTypingOrWindow && !MenusTypingWindows)
            {
                return false;
            }

            // Never drops every debug-mode use; OnlyWhileDebugModeIsOn drops them unless
            // DebugModeOn is set; any other Debug value keeps them.
            if (use.DebugMode
                && (Debug == DebugRule.Never || (Debug == DebugRule.OnlyWhileDebugModeIsOn && !DebugModeOn)))
            {
                return false;
            }

            if (use.Kind == UseKind.ConsoleBind && !ConsoleBinds)
            {
                return false;
            }

            if (use.SwitchedOff && !SwitchedOffModules)
            {
                return false;
            }

            return Gamepad || !use.IsGamepad;
        }

        /// <summary>
        /// A use marked Maybe stays maybe unless it is code and the Code rule is CountAsUsed; in
        /// that case Collect puts it in Fires instead.
        /// </summary>
        internal bool IsMaybe(Use use)
        {
            return use.Maybe && !(use.Kind == UseKind.Code && Code == CodeRule.CountAsUsed);
        }
    }

    /// <summary>
    /// Result for one key under one layer, filled by KeyTable.Collect, with Status, Reason and Pair
    /// set afterwards by StateOf or StateFor.
    /// </summary>
    internal sealed class KeyState
    {
        internal int Key;
        /// <summary>
        /// The held modifier key codes this state is judged under; StateOf never leaves it null.
        /// </summary>
        internal int[] Layer;
        internal Status Status;
        /// <summary>
        /// Set from KeyCatalog.NotOfferedWith; a non-null value makes the status NotOffered.
        /// </summary>
        internal string Reason;
        /// <summary>
        /// The two uses that explain a Clash, MaybeClash or Used result; it stays null when no
        /// single pair is to blame.
        /// </summary>
        internal Use[] Pair;
        /// <summary>
        /// Uses that fire under this layer, either because their modifiers match it or because they
        /// are carried into it.
        /// </summary>
        internal readonly System.Collections.Generic.List<Use> Fires = new System.Collections.Generic.List<Use>();
        internal readonly System.Collections.Generic.List<Use> Maybe = new System.Collections.Generic.List<Use>();
        /// <summary>
        /// Non-maybe uses on this key that neither match nor are carried into this layer; Corner
        /// reads their modifiers.
        /// </summary>
        internal readonly System.Collections.Generic.List<Use> Elsewhere = new System.Collections.Generic.List<Use>();

        /// <summary>
        /// Maps an owner id to the set of its loose use details that give way to one another.
        /// Lookups are ordinal and case-sensitive.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> OnePerPress =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.Ordinal)
            {
                ["pack:StoreStash"] = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
                    { "QuickStackKey", "PersonalKey", "MineKey", "OneStackKey", "SortKey",
                      "SetupKey", "SetupCopyKey", "SetupPasteKey", "OverflowKey", "SetupCopyKeyPointing", "SetupPasteKeyPointing" },
                ["pack:Outfitter"] = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
                    { "EquipKey", "SaveKey", "PersonalKey", "PoseKey" },
                ["pack:House Trained"] = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
                    { "RideOffKey", "RidePowerKey" }
            };

        /// <summary>
        /// Uses in Fires either match the layer or are carried into it, so a modifier set that
        /// differs from the layer means the use is carried.
        /// </summary>
        internal bool IsCarried(Use use)
        {
            return !Combo.Same(use.Mods, Layer);
        }

        /// <summary>
        /// A carried use is shadowed when a firing use with more modifiers exists that it gives way
        /// to. For example, an owner's Ctrl+Q carried into Ctrl+Shift yields to the same owner's
        /// Ctrl+Shift+Q, and is then left out of clash checks.
        /// </summary>
        internal bool IsShadowed(Use use)
        {
            return IsCarried(use)
                && System.Linq.Enumerable.Any(Fires, other =>
                    other.Mods.Length > use.Mods.Length && GivesWay(use, other));
        }

        /// <summary>
        /// The two uses must share an owner. A carried use that is not loose always gives way; a
        /// loose one gives way only when its owner is in OnePerPress and both details are listed
        /// there.
        /// </summary>
        internal static bool GivesWay(Use carried, Use specific)
        {
            if (carried.OwnerId != specific.OwnerId)
            {
                return false;
            }

            if (!carried.Loose)
            {
                return true;
            }

            System.Collections.Generic.HashSet<string> mine;
            return OnePerPress.TryGetValue(carried.OwnerId, out mine)
                && mine.Contains(carried.Detail)
                && mine.Contains(specific.Detail);
        }

        /// <summary>
        /// Letters C, A and S, in that order, for any Control, Alt or Shift key among the modifiers
        /// of the Elsewhere uses; for example, "CS", or empty when there are none.
        /// </summary>
        internal string Corner
        {
            get
            {
                bool control = false;
                bool alt = false;
                bool shift = false;
                foreach (Use use in Elsewhere)
                {
                    foreach (int key in use.Mods)
                    {
                        var k = (UnityEngine.KeyCode)key;
                        control |= k == UnityEngine.KeyCode.LeftControl || k == UnityEngine.KeyCode.RightControl;
                        alt |= KeyCatalog.IsAlt(key);
                        shift |= k == UnityEngine.KeyCode.LeftShift || k == UnityEngine.KeyCode.RightShift;
                    }
                }

                return (control ? "C" : string.Empty) + (alt ? "A" : string.Empty) + (shift ? "S" : string.Empty);
            }
        }
    }

    internal sealed class KeyTable
    {
        /// <summary>
        /// Counted uses grouped by main key, each list in input order.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Use>> byMain =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Use>>();

        internal KeyTable(System.Collections.Generic.IEnumerable<Use> uses, Options options)
        {
            Options = options;
            // Null uses, uses without a combo, and uses Options rejects are dropped here, so every
            // later lookup sees only counted uses.
            Uses = uses
                .Where(use => use != null && !use.Combo.IsNone && options.Counts(use))
                .ToList();
            foreach (Use use in Uses)
            {
                System.Collections.Generic.List<Use> list;
                if (!byMain.TryGetValue(use.Main, out list))
                {
                    byMain[use.Main] = list = new System.Collections.Generic.List<Use>();
                }

                list.Add(use);
            }
        }

        internal Options Options { get; }
        internal System.Collections.Generic.List<Use> Uses { get; }

        /// <summary>
        /// Returns the stored list itself, or an empty array when no use has this main key.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<Use> UsesOf(int key)
        {
            System.Collections.Generic.List<Use> list;
            return byMain.TryGetValue(key, out list)
                ? list
                : System.Array.Empty<Use>();
        }

        /// <summary>
        ///  A carried use that is stopped by an extra key the combo did not claim is not carried.
        /// </summary>
        internal bool CarriesUnder(Use use, int[] layer)
        {
            return Carries(use) && !StoppedUnder(use, layer);
        }

        /// <summary>
        /// Stopped means the layer holds a key that the use does not list among its own modifiers
        /// but does list in StoppedBy. For example, Q with no modifiers and StoppedBy [LeftShift]
        /// is stopped under [LeftShift]. If its modifiers include LeftShift, that key does not stop
        /// it.
        /// </summary>
        internal static bool StoppedUnder(Use use, int[] layer)
        {
            if (use.StoppedBy == null || use.StoppedBy.Length == 0 || layer == null)
            {
                return false;
            }

            foreach (int key in layer)
            {
                if (Array.IndexOf(use.Mods, key) < 0 && Array.IndexOf(use.StoppedBy, key) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Depends only on the Plain rule: Always carries every use, GameAndLooseReadersOnly
        /// carries only loose uses, and any other value carries none.
        /// </summary>
        internal bool Carries(Use use)
        {
            switch (Options.Plain)
            {
                case PlainRule.Always:
                    return true;
                case PlainRule.GameAndLooseReadersOnly:
                    return use.Loose;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The checks run in order: held first, then not offered, then the case where nothing
        /// fires, and only then Judge. A null layer means no modifiers.
        /// </summary>
        internal KeyState StateOf(int key, int[] layer)
        {
            layer = layer ?? Combo.NoMods;
            var state = new KeyState { Key = key, Layer = layer };
            // The key is one of the held modifiers, so it is Held; Collect still fills the lists.
            if (Array.IndexOf(layer, key) >= 0)
            {
                state.Status = Status.Held;
                Collect(state);
                return state;
            }

            // Collect runs before the Reason check so that a NotOffered state still lists its
            // uses.
            state.Reason = KeyCatalog.NotOfferedWith(key, layer);
            Collect(state);
            if (state.Reason != null)
            {
                state.Status = Status.NotOffered;
                return state;
            }

            if (state.Fires.Count == 0)
            {
                // Maybe outranks WithModifier, which outranks Free.
                state.Status = state.Maybe.Count > 0 ? Status.Maybe
                    : state.Elsewhere.Count > 0 ? Status.WithModifier
                    : Status.Free;
                return state;
            }

            state.Status = Judge(state);
            return state;
        }

        /// <summary>
        /// Judges the key as if self were bound there. Entries matching self by IsSelf are removed
        /// so self does not clash with itself. A null self, or a plain state that is Held or
        /// NotOffered, is returned unchanged.
        /// </summary>
        internal KeyState StateFor(int key, int[] layer, Use self)
        {
            KeyState plain = StateOf(key, layer);
            if (self == null || plain.Status == Status.NotOffered || plain.Status == Status.Held)
            {
                return plain;
            }

            var state = new KeyState
            {
                Key = plain.Key,
                Layer = plain.Layer,
                Reason = plain.Reason
            };
            state.Fires.AddRange(plain.Fires.Where(use => !IsSelf(use, self)));
            state.Maybe.AddRange(plain.Maybe.Where(use => !IsSelf(use, self)));
            state.Elsewhere.AddRange(plain.Elsewhere.Where(use => !IsSelf(use, self)));
            var left = state.Fires.Where(use => !state.IsShadowed(use)).ToList();
            if (left.Count == 0)
            {
                state.Status = state.Maybe.Count > 0 ? Status.Maybe
                    : state.Elsewhere.Count > 0 ? Status.WithModifier
                    : Status.Free;
                return state;
            }

            if (KeyCatalog.IsModifier(state.Key))
            {
                state.Status = Status.Used;
                return state;
            }

            bool setting = false;
            bool gamesOnly = false;
            // The first remaining use that shares a place with self and is not excused ends the
            // loop as Used. Uses with no shared place set gamesOnly, and unknown ones set setting.
            foreach (Use use in left)
            {
                if (GivesWayToSelf(state, use, self) || ModKeys.StandsAside(use, self))
                {
                    continue;
                }

                if (!Place.Overlap(use.Place, self.Place))
                {
                    gamesOnly = true;
                    continue;
                }

                // The unknown rule applies when at least one side is unknown and neither known
                // side is Everywhere. For example, an unknown use against a known self that is
                // Everywhere fails the test and ends as Used.
                if (Options.Unknown == UnknownRule.Maybe
                    && (!use.Known || !self.Known)
                    && (!use.Known || !use.Place.Everywhere)
                    && (!self.Known || !self.Place.Everywhere))
                {
                    setting = true;
                    // Keeps the first unknown pair, so a later one does not replace it.
                    state.Pair = state.Pair ?? new[] { self, use };
                    continue;
                }

                state.Pair = new[] { self, use };
                state.Status = Status.Used;
                return state;
            }

            // Every remaining use gave way or stood aside, so the key is judged as if nothing
            // fired.
            if (!setting && !gamesOnly)
            {
                state.Status = state.Maybe.Count > 0 ? Status.Maybe
                    : state.Elsewhere.Count > 0 ? Status.WithModifier
                    : Status.Free;
                return state;
            }

            // setting outranks gamesOnly. With gamesOnly alone, Pair stays null, and the result is
            // Shared only under ShownAsShared; otherwise it is Used.
            state.Status = setting ? Status.MaybeClash
                : Options.Shared == SharedRule.ShownAsShared ? Status.Shared
                : Status.Used;
            return state;
        }

        /// <summary>
        /// The use yields to self when self takes it, when it gives way to self by owner rules, or
        /// when both are game uses, but only while the use is carried under this layer.
        /// </summary>
        internal static bool GivesWayToSelf(KeyState state, Use use, Use self)
        {
            return self != null
                && (Takes(self, use) || KeyState.GivesWay(use, self)
                    || (use.IsGame && self.IsGame))
                && state.IsCarried(use);
        }

        /// <summary>
        /// Modifiers are not compared, so the same setting bound to any combo counts as self.
        /// </summary>
        internal static bool IsSelf(Use use, Use self)
        {
            return self != null
                && use.OwnerId == self.OwnerId
                && use.Detail == self.Detail
                && use.Section == self.Section
                && use.Kind == self.Kind;
        }

        /// <summary>
        /// A use goes to Fires or Maybe when its modifiers match the layer, or fit within it and
        /// CarriesUnder allows carrying. Other non-maybe uses go to Elsewhere, and other maybe uses
        /// are dropped.
        /// </summary>
        private void Collect(KeyState state)
        {
            foreach (Use use in UsesOf(state.Key))
            {
                bool carried = Combo.Within(use.Mods, state.Layer) && CarriesUnder(use, state.Layer);
                if (Combo.Same(use.Mods, state.Layer) || carried)
                {
                    (Options.IsMaybe(use) ? state.Maybe : state.Fires).Add(use);
                }
                else if (!Options.IsMaybe(use))
                {
                    state.Elsewhere.Add(use);
                }
            }
        }

        /// <summary>
        /// Compares unshadowed firing uses in pairs, and the first pair that shares a place without
        /// being excused is a Clash. Afterwards the order is: noted pairs under CountedAsClashes
        /// give Clash, unknown pairs give MaybeClash, noted pairs under ShownAsShared give Shared,
        /// and anything else is Used, including a single firing use.
        /// </summary>
        private Status Judge(KeyState state)
        {
            if (KeyCatalog.IsModifier(state.Key)) return Status.Used;

            var left = state.Fires.Where(use => !state.IsShadowed(use)).ToList();
            Use[] noted = null;
            Use[] sharing = null;
            for (int i = 0; i < left.Count; i++)
            {
                for (int j = i + 1; j < left.Count; j++)
                {
                    Use a = left[i];
                    Use b = left[j];
                    bool one = a.OwnerId == b.OwnerId;
                    // A pair is excused when one use takes over the other, when one stands aside,
                    // or when both share an owner, a is a game use and either one is carried.
                    if (OverGame(state, a, b) || OverGame(state, b, a)
                        || ModKeys.StandsAside(a, b) || ModKeys.StandsAside(b, a)
                        || (one && a.IsGame && (state.IsCarried(a) || state.IsCarried(b))))
                    {
                        continue;
                    }

                    if (!Place.Overlap(a.Place, b.Place))
                    {
                        // Only pairs from different owners are noted, and only the first is kept.
                        if (!one) noted = noted ?? new[] { a, b };
                        continue;
                    }

                    if (Options.Unknown == UnknownRule.Maybe
                        && (!a.Known || !b.Known)
                        && (!a.Known || !a.Place.Everywhere)
                        && (!b.Known || !b.Place.Everywhere))
                    {
                        sharing = sharing ?? new[] { a, b };
                        continue;
                    }

                    state.Pair = new[] { a, b };
                    return Status.Clash;
                }
            }

            if (noted != null && Options.Shared == SharedRule.CountedAsClashes)
            {
                state.Pair = noted;
                return Status.Clash;
            }

            if (sharing != null)
            {
                state.Pair = sharing;
                return Status.MaybeClash;
            }

            return noted != null && Options.Shared == SharedRule.ShownAsShared
                ? Status.Shared
                : Status.Used;
        }

        /// <summary>
        /// The pack overrides the game use when it takes it, and either the game use is carried or
        /// the pack takes exactly.
        /// </summary>
        private static bool OverGame(KeyState state, Use game, Use pack)
        {
            return Takes(pack, game)
                && (state.IsCarried(game) || pack.TakesExactly);
        }

        internal static bool IsGamesUse(Use use)
        {
            return use.IsGame && use.Kind == UseKind.GameButton && use.Detail == "Use";
        }

        /// <summary>
        /// Only a pack marked OverGame takes anything. TakesMods entries are checked first; then
        /// the TakesButtons list if set, otherwise only the game's own "Use" button.
        /// </summary>
        internal static bool Takes(Use pack, Use game)
        {
            if (pack == null || game == null || !pack.OverGame)
            {
                return false;
            }

            if (TakesModsKey(pack, game))
            {
                return true;
            }

            return pack.TakesButtons != null
                ? game.IsGame && game.Kind == UseKind.GameButton && Array.IndexOf(pack.TakesButtons, game.Detail) >= 0
                : IsGamesUse(game);
        }

        /// <summary>
        /// Entries are split at the first colon into owner and label, and matching ignores case.
        /// For example, "abc:Sort" matches owner "abc" with detail "SortKey". An entry without a
        /// colon has an empty label, so it matches every detail of that owner. Game uses, code and
        /// text settings are never matched.
        /// </summary>
        internal static bool TakesModsKey(Use pack, Use other)
        {
            if (pack?.TakesMods == null || other == null || other.IsGame || other.Kind == UseKind.Code || other.Kind == UseKind.TextSetting)
            {
                return false;
            }

            foreach (string entry in pack.TakesMods)
            {
                int colon = entry.IndexOf(':');
                string owner = colon >= 0 ? entry.Substring(0, colon).Trim() : entry.Trim();
                string label = colon >= 0 ? entry.Substring(colon + 1).Trim() : string.Empty;
                if (string.Equals(other.OwnerId, owner, StringComparison.OrdinalIgnoreCase)
                    && (other.Detail ?? string.Empty).StartsWith(label, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The no-modifier layer comes first, then each distinct modifier set in Uses order.
        /// </summary>
        internal System.Collections.Generic.List<int[]> Layers()
        {
            var result = new System.Collections.Generic.List<int[]> { Combo.NoMods };
            foreach (Use use in Uses)
            {
                if (!result.Any(layer => Combo.Same(layer, use.Mods)))
                {
                    result.Add(use.Mods);
                }
            }

            return result;
        }

        internal System.Collections.Generic.List<KeyState> Clashes()
        {
            return Every(status => status == Status.Clash || status == Status.MaybeClash);
        }

        internal System.Collections.Generic.List<KeyState> SharedKeys()
        {
            return Every(status => status == Status.Shared);
        }

        /// <summary>
        /// Keys go in catalog order, and layers go from fewest modifiers, keeping Layers order on
        /// ties. A state is skipped when an earlier one has the same key and status, a layer within
        /// this one, and all of this state's Fires, so a carried clash is listed once at its
        /// smallest layer.
        /// </summary>
        private System.Collections.Generic.List<KeyState> Every(System.Func<Status, bool> wanted)
        {
            var found = new System.Collections.Generic.List<KeyState>();
            var layers = Layers().OrderBy(layer => layer.Length).ToList();
            foreach (int key in byMain.Keys.OrderBy(Order))
            {
                foreach (int[] layer in layers)
                {
                    KeyState state = StateOf(key, layer);
                    if (wanted(state.Status) && !SameCarried(found, state))
                    {
                        found.Add(state);
                    }
                }
            }

            return found;
        }

        private static bool SameCarried(System.Collections.Generic.List<KeyState> found, KeyState state)
        {
            return found.Any(earlier =>
                earlier.Key == state.Key
                && earlier.Status == state.Status
                && Combo.Within(earlier.Layer, state.Layer)
                && state.Fires.All(use => earlier.Fires.Contains(use)));
        }

        /// <summary>
        /// Keys missing from the catalog sort after all catalog keys, by key code.
        /// </summary>
        internal static int Order(int key)
        {
            return KeyCatalog.Get(key)?.Order ?? (100000 + key);
        }

        /// <summary>
        /// For keys that are neither modifiers nor gamepad buttons, it first tries adding
        /// LeftControl, LeftAlt or LeftShift to the layer, skipping any already held, and keeps the
        /// free results. It then fills up to count with the nearest free non-modifier keys in the
        /// layout under the same layer.
        /// </summary>
        internal System.Collections.Generic.List<Combo> Suggest(int key, int[] layer, Layout layout, int count = 3)
        {
            var result = new System.Collections.Generic.List<Combo>();
            layer = layer ?? Combo.NoMods;
            if (!KeyCatalog.IsModifier(key) && KeyCatalog.Get(key)?.IsGamepad != true)
            {
                foreach (UnityEngine.KeyCode extra in new[] { UnityEngine.KeyCode.LeftControl, UnityEngine.KeyCode.LeftAlt, UnityEngine.KeyCode.LeftShift })
                {
                    if (result.Count >= count || Array.IndexOf(layer, (int)extra) >= 0)
                    {
                        continue;
                    }

                    int[] mods = Combo.Sorted(layer.Concat(new[] { (int)extra }));
                    if (IsFree(StateOf(key, mods).Status))
                    {
                        result.Add(new Combo(key, mods));
                    }
                }
            }

            KeySpot spot;
            if (layout == null || !layout.TryGet(key, out spot))
            {
                // Without a layout position for the key, only the modifier suggestions are
                // returned.
                return result;
            }

            var near = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, int>>();
            foreach (KeySpot other in layout.Keys)
            {
                if (other.Id == key || KeyCatalog.IsModifier(other.Id) || !IsFree(StateOf(other.Id, layer).Status))
                {
                    continue;
                }

                float x = other.MiddleX - spot.MiddleX;
                // Vertical distance is weighted by 1.2. A key one unit to the side scores 1, and
                // one unit up scores 1.44, so keys on the same row come first; ties go by Order.
                float y = (other.MiddleY - spot.MiddleY) * 1.2f;
                near.Add(new System.Collections.Generic.KeyValuePair<float, int>(x * x + y * y, other.Id));
            }

            foreach (var pair in near.OrderBy(pair => pair.Key).ThenBy(pair => Order(pair.Value)))
            {
                if (result.Count >= count) break;
                result.Add(new Combo(pair.Value, layer));
            }

            return result;
        }

        /// <summary>
        /// A key also counts as free when its only uses need another modifier set.
        /// </summary>
        internal static bool IsFree(Status status)
        {
            return status == Status.Free || status == Status.WithModifier;
        }

        internal static bool IsFreeFor(Status status)
        {
            return IsFree(status) || status == Status.Shared;
        }
    }

    internal sealed class SettingRecord
    {
        internal string PluginId;
        internal string PluginName;
        internal string Section;
        internal string Key;
        internal string DisplayName;
        internal string Type;
        internal string Value;
        internal string PackModule;
        /// <summary>
        /// Both lookups default to functions that return null, so callers can call them without a
        /// null check.
        /// </summary>
        internal System.Func<string, string> Sibling = _ => null;
        internal System.Func<string, string, string> Elsewhere = (_, __) => null;
        internal bool ModuleOn = true;
    }
}
