using System;
using System.Collections.Generic;
using UnityEngine;

namespace MapViewRules
{
    /// <summary>Sorts each pin into its section and its sub-section.</summary>
    internal static class Sorter
    {
        internal enum Source { Untouched, Pending, Record, Name, Icon, Moving, Portal, HandPlaced, GameType, Other }

        // A pin is sorted once and keeps its answer while it says what it said when it was sorted
        // and nothing the sorter knows has changed since.
        private static readonly Dictionary<Minimap.PinData, Sorted> sorted = new Dictionary<Minimap.PinData, Sorted>();
        /// <summary>
        /// Raised by Invalidate and Forget; any cached sorting taken in an older generation fails
        /// Fits and is redone.
        /// </summary>
        private static int generation;

        private sealed class Sorted
        {
            internal Chain Chain;
            internal Source From;
            internal bool Cartur;

            private string name;
            private Sprite icon;
            private Minimap.PinType type;
            private Vector3 position;
            private bool save;
            private long owner;
            private int sortedIn;

            /// <summary>True only while the pin says the same thing it said when it was sorted.</summary>
            internal bool Fits(Minimap.PinData pin, int generation)
            {
                // Name and icon are compared by reference, so a new string with the same text
                // still counts as a change and the pin is sorted again.
                return sortedIn == generation
                    && ReferenceEquals(name, pin.m_name) && ReferenceEquals(icon, pin.m_icon)
                    && type == pin.m_type && save == pin.m_save && owner == pin.m_ownerID && position == pin.m_pos;
            }

            internal void Remember(Minimap.PinData pin, int generation)
            {
                name = pin.m_name;
                icon = pin.m_icon;
                type = pin.m_type;
                position = pin.m_pos;
                save = pin.m_save;
                owner = pin.m_ownerID;
                sortedIn = generation;
            }
        }

        /// <summary>
        /// Tells the sorter that what it knows has changed: which sections are enabled, which rules
        /// exist, or where a record says a pin belongs. Everything is sorted again next time around.
        /// </summary>
        internal static void Invalidate()
        {
            generation++;
        }

        /// <summary>Drops the sorting of the world that unloaded, and reads the rules again.</summary>
        internal static void Forget()
        {
            sorted.Clear();
            // Shown signatures depend on localization, so they are cleared with the world. Raw
            // signatures depend only on the text and are kept.
            shownSignatures.Clear();
            generation++;
        }

        /// <summary>The chain a pin's icon is taken from, or null when it keeps its own.</summary>
        internal static Chain ChainFor(Minimap.PinData pin, RecordIndex record, bool recordPending = false)
            => Get(pin, record, recordPending).Chain;

        /// <summary>What the pin was sorted by, for the diagnostics.</summary>
        internal static Source SourceOf(Minimap.PinData pin, RecordIndex record, bool recordPending = false)
            => Get(pin, record, recordPending).From;

        /// <summary>
        /// True when the pin was placed by Cartur and so answers to ICON / NAME / LABEL conditions. A pin
        /// that is still pending or was left untouched is treated as Cartur's.
        /// </summary>
        internal static bool MadeByCartur(Minimap.PinData pin, RecordIndex record, bool recordPending = false)
        {
            // Pin types numbered 18 and up count as Cartur's without a sort.
            if ((int)pin.m_type >= RecordIndex.FirstCustomType) return true;
            Sorted resolved = Get(pin, record, recordPending);
            return resolved.Cartur || resolved.From == Source.Pending || resolved.From == Source.Untouched;
        }

        /// <summary>
        /// Forgets the sorting of pins that are no longer on the map, once the cache has grown well past
        /// the number of pins.
        /// </summary>
        internal static void Prune(List<Minimap.PinData> pins)
        {
            // Pruning waits until the cache is well past the pin count. With 100 pins it waits
            // until more than 456 pins are cached.
            if (sorted.Count <= pins.Count * 2 + 256) return;
            HashSet<Minimap.PinData> alive = new HashSet<Minimap.PinData>(pins);
            List<Minimap.PinData> dropped = new List<Minimap.PinData>();
            // Keys are collected first because a dictionary cannot be changed while it is
            // enumerated.
            foreach (Minimap.PinData pin in sorted.Keys) if (!alive.Contains(pin)) dropped.Add(pin);
            foreach (Minimap.PinData pin in dropped) sorted.Remove(pin);
        }

        private static Sorted Get(Minimap.PinData pin, RecordIndex record, bool recordPending)
        {
            Sorted resolved;
            if (sorted.TryGetValue(pin, out resolved) && resolved.Fits(pin, generation)) return resolved;
            // An existing entry is reused rather than replaced, so a re-sort allocates nothing.
            resolved = resolved ?? new Sorted();
            // The pin's state is remembered before sorting, so Fits compares against what the sort
            // actually read.
            resolved.Remember(pin, generation);
            Sort(pin, record, recordPending, resolved);
            sorted[pin] = resolved;
            return resolved;
        }

        /// <summary>
        /// Picks the section a pin belongs to and which sub-section it keeps its own name and icon for.
        /// When <paramref name="recordPending"/> is set and the pin is Cartur's but not known to the record,
        /// the pin is marked pending and keeps its own presentation.
        /// </summary>
        private static void Sort(Minimap.PinData pin, RecordIndex record, bool recordPending, Sorted into)
        {
            // The entry may be reused, so every answer is reset before any early return.
            into.Chain = null;
            into.From = Source.Untouched;
            into.Cartur = false;

            switch (pin.m_type)
            {
                case Minimap.PinType.Shout:
                case Minimap.PinType.Player:
                case Minimap.PinType.RandomEvent:
                case Minimap.PinType.Ping:
                case Minimap.PinType.EventArea:
                    // Untouched: players, shouts, pings and events keep what they have.
                    return;
            }

            if (PortalPictures.Is(pin))
            {
                // A portal is told apart from the others by its own name.
                RuleSection mine = Sections.OverrideCount == 0 ? null : Sections.OverrideFor(string.Empty, string.Empty, SignatureOf(pin.m_name, true));
                into.Chain = Chains.Get(mine, null, Sections.Portals);
                into.From = Source.Portal;
                return;
            }

            string kind = null;
            RuleSection section = null;
            Source source = Source.Other;

            // Only saved pins are looked up by position in the record.
            if (record != null && pin.m_save)
            {
                kind = record.KeyAt(pin.m_pos);
                source = Source.Record;
            }

            // Guessing by name or icon happens only for types 18 and up that the record did not
            // place.
            if (kind == null && (int)pin.m_type >= RecordIndex.FirstCustomType)
            {
                if (!pin.m_save)
                {
                    // A ship's position, which the game owns.
                    section = Sections.Moving;
                    source = Source.Moving;
                }
                else
                {
                    if (recordPending)
                    {
                        // Not to be guessed by name while the record is still arriving.
                        into.From = Source.Pending;
                        return;
                    }

                    bool another = ByAnotherPlayer.Invoke(pin);
                    kind = record?.KeyForName(pin.m_name);
                    source = Source.Name;
                    // Falling back to the icon applies only to another player's pins.
                    if (kind == null && another)
                    {
                        kind = record?.KeyForIcon((int)pin.m_type);
                        source = Source.Icon;
                    }
                    if (kind == null)
                    {
                        // A pin counts as hand-placed only when a record exists to have missed it.
                        bool handPlaced = !another && record != null;
                        section = handPlaced ? Sections.HandPlaced : Sections.Others;
                        source = handPlaced ? Source.HandPlaced : Source.Other;
                    }
                }
            }

            string group = null;
            RuleSection sub = null;
            if (kind != null)
            {
                string begin;
                Kinds.Split(kind, out begin, out group);
                section = Sections.ForCategory(begin) ?? Sections.Others;
                // Only the Pickables section has sub-sections.
                if (ReferenceEquals(section, Sections.Pickables)) sub = Sections.ForGroup(Kinds.GroupOf(group));
            }
            else if (section == null)
            {
                section = SectionOfType(pin.m_type, pin.m_save);
                source = ReferenceEquals(section, Sections.HandPlaced) ? Source.HandPlaced
                       : ReferenceEquals(section, Sections.Others) ? Source.Other : Source.GameType;
            }

            // The innermost of the three wins, and what it sets is its own alone — a section override
            // replaces the name and icon its sub-sections and sections would have given.
            RuleSection mightOverride = Sections.OverrideCount == 0 ? null
                : Sections.OverrideFor(SignatureOf(group), SignatureOf(kind), SignatureOf(pin.m_name, true));
            into.Chain = Chains.Get(mightOverride, sub, section);
            into.From = source;
            // A pin is Cartur's when a kind was found or it is a moving pin. Pending and untouched
            // pins are handled by MadeByCartur.
            into.Cartur = kind != null || ReferenceEquals(section, Sections.Moving);
        }

        // A signature is worked out once per name, not once per pin per refresh.
        private static readonly Dictionary<string, string> signatures = new Dictionary<string, string>(StringComparer.Ordinal);

        // And one per name as it shows on the map, after localization.
        private static readonly Dictionary<string, string> shownSignatures = new Dictionary<string, string>(StringComparer.Ordinal);

        private static string SignatureOf(string text, bool shown = false)
        {
            // Empty or null text is never cached.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            Dictionary<string, string> memory = shown ? shownSignatures : signatures;
            string signature;
            if (!memory.TryGetValue(text, out signature))
            {
                // The cache is emptied as a whole once it passes 4096 entries, so it stays
                // bounded.
                if (memory.Count > 4096) memory.Clear();
                signature = Words.Signature(shown ? AsShown(text) : text);
                memory[text] = signature;
            }
            return signature;
        }

        private static string AsShown(string name)
        {
            // Only names holding '$' are localized, and only once localization exists. Otherwise
            // the raw name is used.
            if (string.IsNullOrEmpty(name) || name.IndexOf('$') < 0 || Localization.instance == null) return name;
            return Localization.instance.Localize(name);
        }

        /// <summary>
        /// True when a pin belongs to anyone but the player in front of the screen. By default, any pin
        /// with an owner. Set before the sorter's first pass.
        /// </summary>
        internal static Func<Minimap.PinData, bool> ByAnotherPlayer = (Minimap.PinData pin) => pin.m_ownerID != 0;

        /// <summary>Section each game type goes to when no rule and no record names its icon or name.</summary>
        internal static RuleSection SectionOfType(Minimap.PinType type, bool save)
        {
            switch (type)
            {
                case Minimap.PinType.Icon0:
                case Minimap.PinType.Icon1:
                case Minimap.PinType.Icon2:
                case Minimap.PinType.Icon3:
                case Minimap.PinType.Icon4:
                    return save ? Sections.HandPlaced : Sections.Others;
                case Minimap.PinType.Death:
                    return Sections.Deaths;
                case Minimap.PinType.Bed:
                case Minimap.PinType.None:
                case Minimap.PinType.Boss:
                case Minimap.PinType.Hildir1:
                case Minimap.PinType.Hildir2:
                case Minimap.PinType.Hildir3:
                case Minimap.PinType.Hildir4:
                    return Sections.GameMarkers;
                default:
                    return Sections.Others;
            }
        }
    }
}
