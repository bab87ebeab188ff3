using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// The chest settings every mod of the pack shares, under one section: the chest range, whether
    /// it overrides each mod's own range, claiming chests beyond the server's reach, and logging
    /// chest problems; plus the list of every chest distance in the pack.
    /// </summary>
    internal static class ChestSettings
    {
        /// <summary>The section everything below is for.</summary>
        internal const string Section = "Chests (every mod)";

        /// <summary>The display name of the setting on far chests.</summary>
        internal const string BeyondReachName = "Chests beyond the server's reach";

        /// <summary>The display name of the logging setting.</summary>
        internal const string LogProblemsName = "Write chest problems to the log";

        /// <summary>The key of a mod's own setting on far chests.</summary>
        internal const string OwnBeyondReachKey = "ChestsBeyondReach";

        /// <summary>The key of a mod's own logging setting.</summary>
        internal const string OwnLogProblemsKey = "LogChestProblems";

        /// <summary>The description of a mod's own setting on far chests.</summary>
        internal static readonly string OwnBeyondReachDescription =
            "On a server, whether your game may claim a chest for this mod when no player is near enough to "
            + "that chest to answer for it (\"" + BeyondReachName + "\" in \"" + Section + "\" says more). "
            + FollowSwitchWords(BeyondReachName, true);

        /// <summary>The words that explain a mod's own switch that can follow the shared setting
        /// <paramref name="shared"/>.</summary>
        internal static string FollowSwitchWords(string shared, bool sharedOutOfBox)
        {
            // Example: FollowSwitchWords("X", true) tells the player that FollowChestsEveryMod
            // follows "X" in this section, which is on out of the box.
            return "FollowChestsEveryMod (the default): as \"" + shared + "\" in \"" + Section + "\" says ("
                + (sharedOutOfBox ? "on" : "off") + " out of the box). On or Off: this mod's own choice, "
                + "whatever that one says.";
        }

        /// <summary>Whether your game claims a chest on a server that no player is near enough to
        /// answer for. Out of the box, on.</summary>
        internal static ConfigEntry<bool> BeyondReach { get; private set; }

        /// <summary>
        /// The description for each mod's own logging switch; it quotes the shared default as on,
        /// matching LogProblems' default.
        /// </summary>
        internal static readonly string OwnLogProblemsDescription =
            "Whether a line goes to the game's log when this mod can't get what it needs from the chests, "
            + "naming each chest and why. " + FollowSwitchWords(LogProblemsName, true);

        /// <summary>Whether the pack writes a line to the game's log when building, crafting, a fetch
        /// or a quick stack can't get what it needs from the chests. Out of the box, on.</summary>
        internal static ConfigEntry<bool> LogProblems { get; private set; }

        /// <summary>Out of the box: chests within this.</summary>
        internal const float DefaultRange = 150f;

        /// <summary>The greatest range, in meters.</summary>
        internal const float MostRange = 250f;

        /// <summary>The least range, in meters.</summary>
        internal const float LeastRange = 5f;

        /// <summary>The note for a mod's own range setting: 0 follows <see cref="Range"/>, any other
        /// number is its own range, unless "Use this range in every mod" is on.</summary>
        internal const string OwnRangeNote =
            "0 (out of the box): the range in \"" + Section + "\". Another number: this mod's own range, in "
            + "meters (at least 5), unless \"Use this range in every mod\" is on there.";

        /// <summary>
        /// The shared range entry; read it through SharedRange, which clamps it and gives
        /// DefaultRange before Bind has run.
        /// </summary>
        internal static ConfigEntry<float> Range { get; private set; }

        /// <summary>On: every mod of this pack takes chests from inside <see cref="SharedRange"/>,
        /// whatever their own ranges say; off (out of the box): a mod uses the shared range only where
        /// its own range is 0 (<see cref="RangeOf"/>). Drawn by <see cref="ChestRangeDrawer"/>.</summary>
        internal static ConfigEntry<bool> ForEveryMod { get; private set; }

        /// <summary>Binds the shared chest settings.</summary>
        internal static void Bind(ModuleSettings settings)
        {
            // The entry only accepts LeastRange..MostRange, and SharedRange still clamps whatever
            // value it reads.
            Range = settings.BindShared<float>(Section, "Range", DefaultRange, "Chest range (meters)", 30,
                "How far from you a chest may be for the pack's mods to count, take from and put into it: "
                + "Add to Cart, Craft from Chests (crafting, building, filling stations), StoreStash's quick stack, "
                + "Outfitter and Topper-Upper. Each of them can have its own range instead (its own \"Chest range\"; "
                + "0 there follows this one), unless \"Use this range in every mod\" below is on; the list below it "
                + "names each one and what it's set to. Only chests your game has loaded can be reached at all: "
                + "about 128 to 192 m around you at the game's default simulation distance, so a larger number finds "
                + "no more there. On a server, a chest farther than about 64 to 128 m from you (it depends on where "
                + "you stand) needs \"Chests beyond the server's reach\" below, or Far Fetched on the server.",
                new AcceptableValueRange<float>(LeastRange, MostRange), null);
            // Drawn by ChestRangeDrawer.Draw rather than as a plain switch.
            ForEveryMod = settings.BindShared<bool>(Section, "RangeForEveryMod", false, "Use this range in every mod", 29,
                "On: every mod of the pack looks for chests as far as \"Chest range\" above, whatever its own range "
                + "says; each mod's own range is kept, and rules again once this is off. Off (out of the box): a mod "
                + "uses the range above only where its own range is 0. Below it: a button that sets every mod's own "
                + "range to 0, so they all follow the range above for good, and the list of every chest distance in "
                + "the pack with what each is set to, so you can find any of them to change it.",
                null, ChestRangeDrawer.Draw);
            // The drawer prints its own title and offers no default button, so both are hidden;
            // when no hints come back, the window keeps its usual name and button.
            ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(ForEveryMod);
            if (hints != null)
            {
                hints.HideSettingName = true;
                hints.HideDefaultButton = true;
            }
            BeyondReach = settings.BindShared<bool>(Section, "ClaimFarChests", true, BeyondReachName, 20,
                "On a server, the game hands a chest only to a player within about 64 to 128 m of it (it depends on "
                + "where you stand), and only that player's game can open it for anyone, so a chest farther away with "
                + "nobody near it answers no one. On: your own game claims such a chest when a mod needs it, as the "
                + "game's own portals do (never a cart's or a ship's), and changes it only in the half second the "
                + "server allows after each of its two-second rounds: crafting and fetching wait for it by themselves, "
                + "and building places only when your click lands in that moment, so it can take a few clicks. Off: "
                + "your game never claims such chests; the pack still shows what they hold, and says so when you try "
                + "to use it. With Far Fetched on the server, the server hands such chests to you itself, and this "
                + "setting hardly matters. Alone or hosting, it changes nothing. On a server with a mod of its own "
                + "that writes into chests, a rare timing (that mod writing the same far chest in the same instant) "
                + "could copy or lose one take. Each mod that claims chests (Add to Cart, Craft from Chests, Outfitter, "
                + "StoreStash) can decide for itself instead: its own \"Chests beyond the server's reach\" "
                + "(FollowChestsEveryMod, out of the box, follows this one).",
                null, null);
            LogProblems = settings.BindShared<bool>(Section, "LogProblems", true, LogProblemsName, 10,
                "Whenever building, crafting, a fetch or a quick stack can't get what it needs from the chests, "
                + "writes a line to the game's log (BepInEx\\LogOutput.log) naming each chest it needed, how far it "
                + "is and why it couldn't be used then (whose game has it, whether the server hands it to you). For "
                + "finding out why something failed. Off: no such lines. Each mod that claims chests (Add to Cart, "
                + "Craft from Chests, Outfitter, StoreStash) can decide for itself instead: its own \"Write chest "
                + "problems to the log\" (FollowChestsEveryMod, out of the box, follows this one).",
                null, null);
            PerformanceMods.Bind(settings);
        }

        /// <summary>How far a mod with its own range setting <paramref name="own"/> takes chests from:
        /// the shared range while <see cref="ForEveryMod"/> is on or where its own range is 0 or unset,
        /// else its own range within <see cref="LeastRange"/> and <see cref="MostRange"/>.</summary>
        internal static float RangeOf(ConfigEntry<float> own)
        {
            // While the switch is on, it overrides any mod's own range.
            if (ForEveryModOn)
            {
                return SharedRange;
            }
            // An unbound entry counts as 0. Example: own 3 gives 5, own 300 gives 250, and own 0
            // or a negative number gives the shared range.
            float theirs = own != null ? own.Value : 0f;
            return theirs > 0f
                ? Clamp(theirs)
                : SharedRange;
        }

        /// <summary>The pack's own range, <see cref="Range"/> within <see cref="LeastRange"/> and
        /// <see cref="MostRange"/>.</summary>
        internal static float SharedRange => Range != null ? Mathf.Clamp(Range.Value, LeastRange, MostRange) : DefaultRange;

        /// <summary>Whether <see cref="ForEveryMod"/> is on.</summary>
        internal static bool ForEveryModOn => ForEveryMod != null && ForEveryMod.Value;

        /// <summary>Every chest distance registered by the pack's mods, in the order they were
        /// registered.</summary>
        internal static IList<Distance> Distances => distances;

        /// <summary>Registers one mod's own range setting: 0 follows the shared range.</summary>
        internal static void Reaches(string where, string name, ConfigEntry<float> own)
        {
            Register(where, name, own, Follows.Own, null);
        }

        /// <summary>Registers a mod's range setting whose 0 follows <paramref name="zeroFollows"/>.</summary>
        internal static void ReachesThrough(string where, string name, ConfigEntry<float> entry, string zeroFollows)
        {
            Register(where, name, entry, Follows.Through, zeroFollows);
        }

        /// <summary>Registers a mod's distance measured from somewhere other than the player, named
        /// by <paramref name="from"/>; the switch and the button leave it alone.</summary>
        internal static void Elsewhere(string where, string name, ConfigEntry<float> entry, string from)
        {
            Register(where, name, entry, Follows.Elsewhere, from);
        }

        private static void Register(string where, string name, ConfigEntry<float> entry, Follows how, string note)
        {
            // A null entry is ignored. An entry registered before keeps its first registration, so
            // the list never shows the same setting twice.
            if (entry == null)
            {
                return;
            }
            foreach (Distance each in distances)
            {
                if (each.Entry == entry)
                {
                    return;
                }
            }
            distances.Add(new Distance
            {
                Where = where,
                Name = name,
                Entry = entry,
                How = how,
                Note = note
            });
        }

        /// <summary>Sets every registered range that isn't measured elsewhere to 0; returns how many
        /// settings changed value.</summary>
        internal static int FollowEverywhere()
        {
            int changed = 0;
            foreach (Distance each in distances)
            {
                // Distances measured elsewhere are skipped, because their 0 means something else.
                // Only values that actually change are counted: 0, 40 and 60 set two and return 2.
                if (each.How != Follows.Elsewhere && each.Entry.Value != 0f)
                {
                    each.Entry.Value = 0f;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>How many registered ranges that aren't measured elsewhere are not 0.</summary>
        internal static int NotFollowing()
        {
            int count = 0;
            foreach (Distance each in distances)
            {
                // This must use the same test as FollowEverywhere, so the button's count matches
                // what it will change.
                if (each.How != Follows.Elsewhere && each.Entry.Value != 0f)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>The list's line for a distance: "&lt;where&gt;: &lt;name&gt; = &lt;value&gt;"
        /// plus what the range does now.</summary>
        internal static string Line(Distance each)
        {
            // Uses the live switch and the clamped shared range, so each line shows what applies
            // right now.
            return Line(each.Where, each.Name, each.Entry.Value, each.How, each.Note, ForEveryModOn, SharedRange);
        }

        /// <summary>Such a line as <see cref="Line(Distance)"/> gives, for the values given.</summary>
        internal static string Line(string where, string name, float value, Follows how, string note,
            bool forEveryMod, float shared)
        {
            // Example: ("W", "N", 3, Own, null, false, 150) gives "W: N = 3, its own: 5 m now",
            // since 3 is clamped up to LeastRange.
            string body = where + ": " + name + " = " + Number(value);
            switch (how)
            {
                case Follows.Own:
                    return forEveryMod
                        ? body + "; " + Number(shared) + " m now (the switch above)"
                        : value == 0f
                            ? body + ", follows the range above: " + Number(shared) + " m now"
                            : body + ", its own: " + Number(Clamp(value)) + " m now";
                // No number is shown for an own value of 0, because it follows the setting named
                // by note, whose value isn't known here.
                case Follows.Through:
                    return forEveryMod
                        ? body + "; " + Number(shared) + " m now (the switch above)"
                        : value == 0f
                            ? body + ", follows " + note
                            : body + ", its own";
                // Distances measured elsewhere ignore the switch. Example: a value of 12 with note
                // "X" gives "W: N = 12 m, X".
                default:
                    return value != 0f
                        ? body + " m, " + note
                        : body + ", " + note + ": the range above, " + Number(shared) + " m now";
            }
        }

        private static float Clamp(float own)
        {
            return Mathf.Clamp(own, LeastRange, MostRange);
        }

        private static string Number(float value)
        {
            // Invariant culture with at most one decimal, so 12.34 gives "12.3" and 150 gives
            // "150", whatever the player's locale.
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>Whether the pack claims far chests; on until <see cref="Bind"/> has run.</summary>
        internal static bool ClaimsFar => BeyondReach == null || BeyondReach.Value;

        /// <summary>Whether the pack logs chest problems; on until <see cref="Bind"/> has run.</summary>
        internal static bool Logs => LogProblems == null || LogProblems.Value;

        /// <summary>A mod's own switch value; following the shared setting when it isn't bound.</summary>
        internal static SwitchHere Here(ConfigEntry<SwitchHere> own)
        {
            // An own switch that isn't bound follows the shared setting.
            return own != null ? own.Value : SwitchHere.FollowChestsEveryMod;
        }

        /// <summary>The answer for a mod: its own switch when On or Off, else <paramref name="shared"/>.</summary>
        internal static bool Decide(SwitchHere own, bool shared)
        {
            // FollowChestsEveryMod, and any value other than On or Off, falls to the shared
            // answer.
            switch (own)
            {
                case SwitchHere.On:
                    return true;
                case SwitchHere.Off:
                    return false;
                default:
                    return shared;
            }
        }

        /// <summary>The possessive of a mod's name ("this mod's" without one).</summary>
        internal static string Possessive(string name)
        {
            // The comparison is ordinal, so only a lowercase final s takes the bare apostrophe:
            // "Chests" gives "Chests'", "BOSS" gives "BOSS's".
            return string.IsNullOrEmpty(name)
                ? "this mod's"
                : name.EndsWith("s", StringComparison.Ordinal) ? name + "'" : name + "'s";
        }

        /// <summary>How to say <see cref="BeyondReachName"/> is off: the mod's own setting when that is
        /// what turned it off, else the shared one; with <paramref name="fix"/>, also how to change it.</summary>
        internal static string FarOffWords(ChestUser user, bool fix)
        {
            // The mod's own setting is named only when that mod's own switch turned far chests
            // off; otherwise the shared setting is named.
            if (user != null && user.FarOffHere)
            {
                string who = Possessive(user.Name);
                return fix
                    ? who + " own \"" + BeyondReachName + "\" is Off: set it in F1, in " + who + " settings"
                    : who + " own \"" + BeyondReachName + "\" is Off (F1, in " + who + " settings)";
            }
            return fix
                ? "the setting \"" + BeyondReachName + "\" is off: switch it on in F1, under \"" + Section + "\""
                : "the setting \"" + BeyondReachName + "\" is off (F1, under \"" + Section + "\")";
        }

        /// <summary><see cref="FarOffWords"/> for the first of <paramref name="users"/> whose own
        /// setting is off, else for the shared setting.</summary>
        internal static string FarOffWordsFor(IEnumerable<ChestUser> users, bool fix)
        {
            // A null list reads as empty and null users are skipped; the first match wins, so the
            // order of users decides which mod is named.
            foreach (ChestUser each in users ?? new ChestUser[0])
            {
                if (each != null && each.FarOffHere)
                {
                    return FarOffWords(each, fix);
                }
            }
            return FarOffWords(null, fix);
        }

        /// <summary>
        /// Register is the only method in this class that adds to this list.
        /// </summary>
        private static readonly List<Distance> distances = new List<Distance>();

        /// <summary>One registered chest distance.</summary>
        internal sealed class Distance
        {
            internal string Where;
            internal string Name;
            internal ConfigEntry<float> Entry;
            internal Follows How;
            internal string Note;
        }

        /// <summary>What a registered distance's 0 follows.</summary>
        internal enum Follows
        {
            /// <summary>
            /// Its 0 follows the shared Range.
            /// </summary>
            Own,
            /// <summary>
            /// Its 0 follows the setting named in Note.
            /// </summary>
            Through,
            /// <summary>
            /// Measured from the place named in Note; the switch and the button skip it.
            /// </summary>
            Elsewhere
        }
    }
}
