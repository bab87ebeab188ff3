using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Chests;
using DrareVex.Kit;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper
{
    /// <summary>
    /// What is near him, counted once so that a row asked again in the same frame,
    /// and in the next if nothing has changed, costs nothing.
    /// </summary>
    static internal class Counts
    {
        private static Tally aroundHim;
        private static readonly Dictionary<Fed, Tally> AroundStations = new Dictionary<Fed, Tally>();

        /// <summary>
        /// What has been pulled out and not yet put back, and what has been taken and not
        /// yet brought home by that same journey.
        /// </summary>
        internal static readonly Ledger Ledger = new Ledger();

        /// <summary>
        /// What the game has only just made and a reading of the chests cannot yet show.
        /// </summary>
        private static readonly Taps Tapped = new Taps();

        /// <summary>
        /// What it cannot hurt: the collection itself stays alive between frames, or
        /// plenty of rows a frame would outgrow its items' own estimates.
        /// </summary>
        private static readonly List<(long Mark, float At)> CountMarks = new List<(long, float)>();

        /// <summary>
        /// Any visit to a chest in it goes straight back into the find's own cache.
        /// </summary>
        private static List<Container> chestsNearHim;
        private static float chestsAt, chestsRange;
        private static int chestsVersion;
        private static Vector3 chestsCentre;

        /// <summary>How far he has to walk before what is in reach is counted again.</summary>
        internal const float MovedFar = 64f;

        /// <summary>Longest it takes for a game's action to be seen and counted on.</summary>
        internal const float TapLands = 3f;

        /// <summary>
        /// What lies within reach of him, counted once for them all. A feed works for
        /// almost every item, and a chest between him and a station is not counted one
        /// way for one and another for another.
        /// </summary>
        internal static Tally For(Fed fed)
        {
            Player player = Player.m_localPlayer;
            float now      = Time.time;
            float range    = Settings.CountingRange;

            // A light is never counted around itself; it falls through to the count around the
            // player like every other request made when counting is not per station.
            if (fed != null && !fed.IsLight
                && Settings.CountWhere.Value == CountAround.AroundEachStation)
            {
                // A missing entry leaves around null, which Stale treats as needing a fresh count.
                AroundStations.TryGetValue(fed, out Tally around);
                if (Stale(around, fed.Position, range, now))
                {
                    around = Make(fed.Position, range, now);

                    // Only a snapshot is worth keeping here, and a fed can die or move,
                    // so nothing is ever dropped for that - only so many stations can
                    // exist in one area, and a cache nobody clears grows all journey.
                    if (AroundStations.Count > 64) { AroundStations.Clear(); }

                    AroundStations[fed]  = around;
                    // Run after the new count is stored, so its mark is among those kept and the
                    // ledger entries it relies on are not dropped.
                    ForgetOld();
                }
                return around;
            }

            // Without a local player the count is centred on the world origin rather than failing.
            Vector3 from = player != null ? player.transform.position : Vector3.zero;
            if (Stale(aroundHim, from, range, now))
            {
                aroundHim = Make(from, range, now);
                ForgetOld();
            }
            return aroundHim;
        }

        /// <summary>Whether a count made around `tally` is a count of what is around `fed` too.</summary>
        internal static bool Covers(Tally tally, Fed fed)
        {
            if (tally == null) { return false; }

            // One made about a station asked after by another is the other station's
            // area, whatever he has since walked after and made another of.
            if (Settings.CountWhere.Value == CountAround.AroundEachStation) { return true; }

            // Inclusive, matching the range test used when counting stations: with a range of 10,
            // a station exactly 10 away is covered, because 100 <= 100.
            return (fed.Position - tally.Centre).sqrMagnitude <= tally.Range * tally.Range;
        }

        /// <summary>
        /// The chests near him, sought once rather than once for the count and again for
        /// the putting: a verdict that is current goes back out untouched.
        /// </summary>
        internal static List<Container> ChestsNearHim(float range)
        {
            Player player = Player.m_localPlayer;
            Vector3 from  = player != null ? player.transform.position : Vector3.zero;
            float now     = Time.time;
            // The previous find is reused unless it is older than CountEvery, the clock has gone
            // backwards, the range or settings version has changed, or the player has moved more
            // than MovedFar (64) since it was made.
            if (chestsNearHim == null || now - chestsAt >= Settings.CountEvery.Value
                || now < chestsAt || chestsRange != range
                || chestsVersion != Settings.Version
                || (chestsCentre - from).sqrMagnitude > MovedFar * MovedFar)
            {
                // Passing false here, where Make passes CountReserved, means the chests put into
                // are found under different rules from the chests counted.
                chestsNearHim   = ChestFinder.Find(from, Settings.Rules(range), false);
                chestsAt        = now;
                chestsRange     = range;
                chestsVersion   = Settings.Version;
                chestsCentre    = from;
            }
            return chestsNearHim;
        }

        /// <summary>What a put took, for the counts that would not otherwise repeat it.</summary>
        internal static void Took(string input, int taken, string product = null, int products = 0)
        {
            Ledger.Note(input, taken, product, products);
        }

        /// <summary>The game made this now, and the chests will not show it yet.</summary>
        internal static void NoteTap(string product, int count)
        {
            Tapped.Note(product, count, Time.time);
        }

        /// <summary>
        /// Counts made since the chests were last read and not yet in them.
        /// One tap can pair along with the tap before it inside the grace, so the
        /// journey has to outlast the longest it takes that to happen as well.
        /// </summary>
        internal static int TappedNow(string product)
        {
            // The grace window is TapLands plus the wait before putting: with a 2 second wait, a
            // tap is still pending for 5 seconds after it was noted.
            return Tapped.Pending(product, Time.time,
                                  TapLands + Settings.WaitBeforePutting.Value);
        }

        /// <summary>
        /// Called when the overlay closes, so a recount reads the chests afresh and
        /// forgets journeys it has nothing left to account for.
        /// </summary>
        internal static void Forget()
        {
            // Every cache is dropped together, so no count survives the ledger entries or taps it
            // was made against.
            aroundHim = null;
            AroundStations.Clear();
            chestsNearHim = null;
            Ledger.Clear();
            Tapped.Clear();
        }

        /// <summary>
        /// A collection can never be alive longer than what it was made from, but nothing
        /// else clears this cache between journeys, so the pieces of one that nothing
        /// still alive was made from have to be taken out rather than be left behind.
        /// </summary>
        private static void ForgetOld()
        {
            float now   = Time.time;
            float every = Settings.CountEvery.Value;

            // Refilled from scratch on every call; the list is a field only so it is not allocated
            // again.
            CountMarks.Clear();
            if (aroundHim != null)
            {
                CountMarks.Add((aroundHim.Mark, aroundHim.At));
                // The mark is recorded before an expired count is dropped, so the ledger trims
                // against the same set of marks whether or not that count survives.
                if (!CountAge.InUse(aroundHim.At, now, every)) { aroundHim = null; }
            }
            Dropped.Clear();
            foreach (KeyValuePair<Fed, Tally> apiece in AroundStations)
            {
                CountMarks.Add((apiece.Value.Mark, apiece.Value.At));
                if (!CountAge.InUse(apiece.Value.At, now, every)) { Dropped.Add(apiece.Key); }
            }
            // Removal happens after the loop because a dictionary cannot be changed while it is
            // being enumerated.
            foreach (Fed gone in Dropped) { AroundStations.Remove(gone); }

            // One still alive is a journey it still depends upon: nothing the game could
            // count of those items would say they were there until it puts that back.
            Dropped.Clear();
            // long.MaxValue means no count is still in use, and in that case the ledger is left
            // untouched rather than emptied.
            long oldest = CountAge.OldestInUse(CountMarks, now, every);
            CountMarks.Clear();
            if (oldest != long.MaxValue) { Ledger.ForgetUpTo(oldest); }

            // What it knows of the chests is gone with them, and so is anything it made
            // that the chests must have shown by now, however many are counting at once.
            Tapped.Forget(Time.time, TapLands + Settings.WaitBeforePutting.Value);
        }

        private static readonly List<Fed> Dropped = new List<Fed>();

        private static bool Stale(Tally tally, Vector3 centre, float range, float now)
        {
            // A count is stale once it is missing, expired, made under another settings version or
            // range, or centred more than MovedFar (64) from where it is now asked about.
            return tally == null
                || !CountAge.InUse(tally.At, now, Settings.CountEvery.Value)
                || tally.SettingsVersion != Settings.Version
                || tally.Range != range
                || (tally.Centre - centre).sqrMagnitude > MovedFar * MovedFar;
        }

        private static Tally Make(Vector3 centre, float range, float now)
        {
            var tally = new Tally
            {
                At              = now,
                Centre          = centre,
                Range           = range,
                SettingsVersion = Settings.Version,
                Mark            = Ledger.Mark(),
            };
            int level = Game.m_worldLevel;

            foreach (Container chest in ChestFinder.Find(centre, Settings.CountRules(range),
                                                         Settings.CountReserved.Value))
            {
                Inventory inventory = chest.GetInventory();
                if (inventory == null) { continue; }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Items below the current world level are left out, as are entries with no
                    // shared data.
                    if (item?.m_shared == null || item.m_worldLevel < level) { continue; }
                    Tally.Add(tally.Held, item.m_shared.m_name, item.m_stack);
                }
            }

            Player player = Player.m_localPlayer;
            if (Settings.CountCarried.Value && player != null)
            {
                // What the player carries is added to the same Held totals, so the same item in a
                // chest and in the inventory is counted once per stack.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (item?.m_shared == null || item.m_worldLevel < level) { continue; }
                    Tally.Add(tally.Held, item.m_shared.m_name, item.m_stack);
                }
            }

            if (Settings.CountStations.Value)
            {
                // Inclusive, like the reads of the chests themselves: one standing exactly
                // as far away from him as his own range has to count too.
                float within = range * range;
                foreach (Fed station in Registry.All)
                {
                    // Dead stations and lights are skipped even when they lie within range.
                    if (!station.Alive || station.IsLight) { continue; }
                    if ((station.Position - centre).sqrMagnitude > within) { continue; }
                    Stations.CountMade(station, tally.Made);
                }
            }

            return tally;
        }
    }

    /// <summary>
    /// Draws the switch at the head of each part's settings: a button row that folds the
    /// part open and shut, or a plain heading where the manager does not fold.
    /// </summary>
    static internal class FoldDrawer
    {
        private static GUIStyle row, title;
        private static GUIStyle rowFrom, titleFrom;
        private static bool lookedForColours;
        private static System.Reflection.FieldInfo changedColour, defaultColour;

        /// <summary>The drawer handed to the manager for a part's switch.</summary>
        internal static Action<ConfigEntryBase> For(string part, System.Collections.Generic.List<ConfigEntryBase> settings)
        {
            // The part and its list are captured in the closure, so each switch always draws the
            // same group of settings.
            return delegate(ConfigEntryBase entry) { Draw(entry, part, settings); };
        }

        /// <summary>
        /// Draws the part's row, marked when any of its settings differs from its default,
        /// in the manager's own colours for changed and default values.
        /// </summary>
        private static void Draw(ConfigEntryBase entry, string part, System.Collections.Generic.List<ConfigEntryBase> settings)
        {
            bool changed  = Changed(settings);
            string marker = changed ? "   (changed)" : string.Empty;

            // The same colours the manager itself draws changed and default values with.
            Color before = GUI.contentColor;
            Color? colour = ValueColour(changed);
            if (colour.HasValue) { GUI.contentColor = colour.Value; }
            try
            {
                if (!Folds.Live)
                {
                    // No folds to fold with: a heading each part's group can be opened under as usual.
                    GUILayout.Label(part + marker, TitleStyle(), GUILayout.ExpandWidth(true));
                    return;
                }

                // Only a switch has a row of its own to be something by; every other kind leaves a
                // fold with its settings still present above and below it.
                bool unfolded = entry.BoxedValue is bool switched && switched;
                if (GUILayout.Button((unfolded ? "[-] " : "[+] ") + part + marker,
                                     RowStyle(), GUILayout.ExpandWidth(true)))
                {
                    entry.BoxedValue = !unfolded;
                }
            }
            finally { GUI.contentColor = before; }
        }

        private static bool Changed(System.Collections.Generic.List<ConfigEntryBase> settings)
        {
            foreach (ConfigEntryBase entry in settings)
            {
                // object.Equals is used on the boxed values, so two equal values of a value type
                // still count as unchanged.
                if (!Equals(entry.BoxedValue, entry.DefaultValue)) { return true; }
            }
            return false;
        }

        // Found by name rather than read straight from their type. One this build does not
        // have is simply left with the colour the button came with.
        private static Color? ValueColour(bool changed)
        {
            if (!lookedForColours)
            {
                // The lookup runs once only; if the fields are not found, every later call returns
                // null without looking again.
                lookedForColours = true;
                Type built = ManagerLink.Plugin()?.GetType();
                changedColour = built?.GetField("_fontColorValueChanged", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                defaultColour = built?.GetField("_fontColorValueDefault", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            }
            System.Reflection.FieldInfo field = changed ? changedColour : defaultColour;
            // Yields null unless the field holds a ConfigEntry<Color>, and the caller then leaves
            // the colour as it was.
            return (field?.GetValue(null) as BepInEx.Configuration.ConfigEntry<Color>)?.Value;
        }

        // The skin's button, left-aligned, rebuilt whenever the skin changes.
        private static GUIStyle RowStyle()
        {
            // Compares by reference, so a new skin object rebuilds the style even if it looks the
            // same.
            if (row == null || rowFrom != GUI.skin.button)
            {
                rowFrom = GUI.skin.button;
                row     = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
            }
            // The font size is copied on every call, so a size change made in the skin without
            // replacing it still reaches the cached style.
            row.fontSize = rowFrom.fontSize;
            return row;
        }

        // A bold label of the section's own, rebuilt whenever the skin changes.
        private static GUIStyle TitleStyle()
        {
            if (title == null || titleFrom != GUI.skin.label)
            {
                titleFrom = GUI.skin.label;
                title     = new GUIStyle(titleFrom) { fontStyle = FontStyle.Bold };
            }
            title.fontSize = titleFrom.fontSize;
            return title;
        }
    }

    /// <summary>
    /// A switch at the head of each part that folds its own settings away while it is off,
    /// left out if anything but the standard configuration manager draws them.
    /// </summary>
    static internal class Folds
    {
        /// <summary>
        /// Whose fold switches show as switches in place of their rows: his first version of
        /// this agreement.
        /// </summary>
        private const string LiveManagerGuid = "_shudnal.ConfigurationManager";
        private static readonly System.Version LiveFrom = new System.Version(1, 1, 22);

        private static readonly List<Fold> folds = new List<Fold>();
        private static bool decided;
        private static bool rebuildWanted;

        /// <summary>Put back in step the next time the game is asked, if it is listening at all.</summary>
        internal static Action RebuildList;

        /// <summary>Whether the manager in use draws a fold as a switch of its own at its head.</summary>
        internal static bool Live { get; private set; }

        /// <summary>
        /// Registers `unfolded` to hide and show `settings` under their heading.
        /// </summary>
        internal static void Add(ConfigEntry<bool> unfolded,
            System.Collections.Generic.IEnumerable<ConfigEntryBase> settings, string heading)
        {
            var fold = new Fold(unfolded);

            // What he asks of the switch goes unchanged, with the heading's own text in its
            // help line where a manager of his kind draws one.
            ConfigurationManagerAttributes turned = ModuleSettings.HintsOf(unfolded);
            if (turned != null)
            {
                turned.Category          = heading;
                turned.HideSettingName   = true;
                turned.HideDefaultButton = true;
            }
            foreach (ConfigEntryBase entry in settings)
            {
                ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(entry);
                if (hints == null) { continue; }
                hints.Category = heading;
                fold.SettingHints.Add(hints);
            }

            folds.Add(fold);
            // Applied at once, before any manager has been seen; Live is still false then, so
            // everything starts visible.
            Apply(fold);

            unfolded.SettingChanged += delegate
            {
                Apply(fold);

                // Only worth the game's put-back under a manager that does fold, and only for
                // what turns on: off, the settings are hidden and the game already performs the
                // same calculation there.
                rebuildWanted |= Live && fold.Unfolded.Value;
            };
        }

        /// <summary>
        /// Settings calls this from itself once he has opened the overlay: the right to ask,
        /// and the asking of it, belong with him rather than with the sweep that would run to
        /// no purpose until then.
        /// </summary>
        internal static void Tick()
        {
            // Only asked of once there is a manager to ask: until then his plugin is missing and
            // represents him, and the game's record still does not know he exists, so the
            // question would have an answer; and each time it has had one, the folds went back
            // the way he left them, or in none at all - so there is no reason to keep asking,
            // and none to be undone if he installs one later.
            if (!decided) { Decide(ManagerFoldsLive()); }

            if (rebuildWanted)
            {
                rebuildWanted = false;

                // Put back outside the two handlers that may ask first, which are not to be
                // pulled further than that.
                try { RebuildList?.Invoke(); }
                catch (Exception) { RebuildList = null; }
            }
        }

        private static void Decide(bool live)
        {
            decided = true;
            Live    = live;
            foreach (Fold fold in folds) { Apply(fold); }
        }

        private static void Apply(Fold fold)
        {
            // Under a manager that does not fold, the settings are never hidden, whatever the
            // switch says.
            bool shown = !Live || fold.Unfolded.Value;
            foreach (ConfigurationManagerAttributes hints in fold.SettingHints) { hints.Browsable = shown; }
        }

        private static bool ManagerFoldsLive()
        {
            // An entry present but null counts the same as no entry at all.
            if (!Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out PluginInfo info) || info == null) { return false; }
            System.Version version = info.Metadata?.Version;
            // Versions from 1.1.22 upward fold; a missing version counts as not folding.
            return version != null && version >= LiveFrom;
        }

        private sealed class Fold
        {
            internal readonly ConfigEntry<bool> Unfolded;
            internal readonly List<ConfigurationManagerAttributes> SettingHints
                = new List<ConfigurationManagerAttributes>();

            internal Fold(ConfigEntry<bool> unfolded) { Unfolded = unfolded; }
        }
    }
}
