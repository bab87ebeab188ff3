/*
 * Holds three shared "Chests (every mod)" entries: leaving one of each item in a chest, the answer
 * before taking a last one, and saying that answer. Each mod's own entry is resolved against them:
 * its own Always, Never or set answer wins, and anything else follows the shared value. Until the
 * Bind methods run, the shared getters read as on, Ask and on. The rest carries old config values
 * forward, either by rewriting text BepInEx holds for keys not yet bound or by copying a
 * true/false from a separate older config file, and builds the short line naming the items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using DrareVex.Kit;

namespace DrareVex.Chests
{
    internal static class LastOneSettings
    {
        internal const string FollowWords = "FollowChestsEveryMod (the default): as \"Leave one of each item in chests\" in "
            + "\"Chests (every mod)\" says (on out of the box).";
        internal const string FollowAnswerWords = "FollowChestsEveryMod (the default): as \"Answer before taking a chest's last one\" in "
            + "\"Chests (every mod)\" says (Ask out of the box).";
        internal const string OldFollowValue = "FollowAzuCraftyBoxes";
        internal const string SayName = "Say when the answer is given for you";
        internal static readonly string OwnSayDescription =
            "With this mod's answer before taking a chest's last one given for you (TakeItAnyway or TakeAllButOne), " +
            "whether a short line at the top left names the items whose last ones were taken, or left in their chests. " +
            ChestSettings.FollowSwitchWords("Say when the answer is given for you", true);
        internal const string OwnSayKey = "SayGivenAnswer";
        /// <summary>
        /// At most this many item names are listed before the rest are counted as "and N more".
        /// </summary>
        internal const int Named = 3;

        /// <summary>
        /// Null until BindLeaveOne or BindAnswer runs; the getters below cover that time.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> LeaveOne { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<LastOneAnswer> Answer { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> SayAnswer { get; private set; }

        internal static void BindLeaveOne(ModuleSettings settings)
        {
            LeaveOne = settings.BindShared("Chests (every mod)", "LeaveOne", true,
                "Leave one of each item in chests", 25,
                "On: when Add to Cart, Outfitter, Craft from Chests (crafting, building, filling stations) and "
                + "Topper-Upper (feeding lights and stations) take from a chest, they leave one of each item "
                + "that stacks in it, so quick stack still knows which chest it belongs in (a lone piece of gear "
                + "can always be taken). Off: they take the last one too. Each of them can decide for itself "
                + "instead: its own \"Leave one of each item in chests\" (FollowChestsEveryMod, out of the "
                + "box, follows this one; Always and Never decide for it).");
        }

        internal static void BindAnswer(ModuleSettings settings)
        {
            Answer = settings.BindShared("Chests (every mod)", "LastOneAnswer", LastOneAnswer.Ask,
                "Answer before taking a chest's last one", 24,
                "With \"True counts\" on (Add to Cart, Outfitter), a fetch or an equip that would take the one "
                + "\"Leave one of each item in chests\" keeps in a chest asks first. Ask (out of the box): the "
                + "question, every time. TakeItAnyway: no question; it takes them (all that leaving one allows "
                + "first, then the last ones, from as few chests as can be). TakeAllButOne: no question; one "
                + "stays in every chest, and what that leaves short counts as missing. Each mod can answer for "
                + "itself instead (its own \"Answer before taking a chest's last one\").");
            SayAnswer = settings.BindShared("Chests (every mod)", "LastOneAnswerSay", true,
                SayName, 23,
                "On: when the answer above (or a mod's own) is TakeItAnyway or TakeAllButOne, a short line at the "
                + "top left names the items whose last ones were taken, or left in their chests, so you know a "
                + "chest was emptied. Off: nothing more is said than the fetch's or equip's own line. Add to Cart "
                + "and Outfitter can each decide for itself instead: its own \"" + SayName
                + "\" (FollowChestsEveryMod, out of the "
                + "box, follows this one).");
        }

        internal static bool SharedLeaveOne
        {
            get { return LeaveOne == null || LeaveOne.Value; }
        }

        internal static LastOneAnswer SharedAnswer
        {
            get { return Answer == null ? LastOneAnswer.Ask : Answer.Value; }
        }

        internal static bool Says
        {
            get { return SayAnswer == null || SayAnswer.Value; }
        }

        // a mod's own Say entry; what's stored as "follows the shared setting" (or no value) follows this mod's entry
        internal static bool SaysOf(BepInEx.Configuration.ConfigEntry<SwitchHere> own)
        {
            return ChestSettings.Decide(ChestSettings.Here(own), Says);
        }

        // a mod's own setting if it has one, the shared one where it follows
        internal static bool LeavesOne(BepInEx.Configuration.ConfigEntry<LeaveOneHere> own)
        {
            // A null entry is read as the enum's default value, which then goes through the same
            // switch.
            return LeavesOne(own == null ? default(LeaveOneHere) : own.Value, SharedLeaveOne);
        }

        internal static bool LeavesOne(LeaveOneHere own, bool shared)
        {
            switch (own)
            {
                case LeaveOneHere.Always: return true;
                case LeaveOneHere.Never: return false;
                // Any other value, including a number no member has, follows the shared switch.
                default: return shared;
            }
        }

        // a mod's own set answer, the shared one where it follows (and where it isn't a known answer: one a
        // newer config file's version of this module wrote, which this one reads as the default too)
        internal static LastOneAnswer AnswerOf(BepInEx.Configuration.ConfigEntry<LastOneAnswerHere> own)
        {
            return AnswerOf(own == null ? default(LastOneAnswerHere) : own.Value, SharedAnswer);
        }

        internal static LastOneAnswer AnswerOf(LastOneAnswerHere own, LastOneAnswer shared)
        {
            switch (own)
            {
                case LastOneAnswerHere.Ask: return LastOneAnswer.Ask;
                case LastOneAnswerHere.TakeItAnyway: return LastOneAnswer.TakeItAnyway;
                case LastOneAnswerHere.TakeAllButOne: return LastOneAnswer.TakeAllButOne;
                // A shared value that is no LastOneAnswer member, such as a number cast in, falls
                // back to Ask.
                default: return Enum.IsDefined(typeof(LastOneAnswer), shared) ? shared : LastOneAnswer.Ask;
            }
        }

        internal static string ThenWords(LastOneAnswer answer)
        {
            switch (answer)
            {
                case LastOneAnswer.TakeAllButOne: return "leaves it without asking (as set)";
                case LastOneAnswer.TakeItAnyway: return "takes it without asking (as set)";
                // Ask and any unknown answer both read as asking.
                default: return "asks first";
            }
        }

        // one line for what the answer decided, null when the mode says nothing
        internal static string AnsweredLine(LastOneAnswer answer, IList<string> items)
        {
            // The enum's zero value gives no line, as does a null or empty list.
            if (answer == default(LastOneAnswer) || items == null || items.Count == 0) return null;
            string list = NameList(items);
            // Every answer other than TakeItAnyway reads as leaving the last one.
            return answer == LastOneAnswer.TakeItAnyway
                ? "Took a chest's last one, as set: " + list + "."
                : "Left the last one in each chest, as set: " + list + ".";
        }

        private static string NameList(IList<string> items)
        {
            // Five items give "a, b, c and 2 more", two give "a and b", and one gives "a". An
            // empty list would reach GetRange with a count of -1 and throw, which AnsweredLine's
            // check prevents.
            int named = Math.Min(items.Count, Named);
            List<string> first = new List<string>();
            for (int i = 0; i < named; i++) first.Add(items[i]);
            int more = items.Count - named;
            if (more > 0) return string.Join(", ", first) + " and " + more + " more";
            return first.Count == 1 ? first[0]
                : string.Join(", ", first.GetRange(0, first.Count - 1)) + " and " + first[first.Count - 1];
        }

        /// <summary>
        /// Rewrites the raw text BepInEx holds for a section and key not yet bound to an entry,
        /// when it matches old (trimmed, any case), so a later Bind reads now instead. Returns
        /// false when the file is null, the property isn't found, nothing matches or anything
        /// throws.
        /// </summary>
        internal static bool RenameOldValue(ConfigFile file, string section, string key, string old, string now)
        {
            try
            {
                if (file == null) return false;
                // The property is looked up by name at any visibility, so its absence gives null
                // here rather than an error.
                Dictionary<BepInEx.Configuration.ConfigDefinition, string> parsed = typeof(ConfigFile)
                    .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(file, null) as Dictionary<BepInEx.Configuration.ConfigDefinition, string>;
                if (parsed == null) return false;
                // The keys are copied first because writing a value while enumerating the
                // dictionary itself would throw. Only the first match is changed.
                foreach (BepInEx.Configuration.ConfigDefinition definition in new List<BepInEx.Configuration.ConfigDefinition>(parsed.Keys))
                    if (definition.Section == section && definition.Key == key
                        && string.Equals(parsed[definition]?.Trim(), old, StringComparison.OrdinalIgnoreCase))
                    {
                        parsed[definition] = now;
                        return true;
                    }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Maps an old true to whenOn and an old false to Never, trimmed and in any case. Null or
        /// any other text gives null.
        /// </summary>
        internal static LeaveOneHere? FromOldSwitch(string old, LeaveOneHere whenOn)
        {
            string word = old == null ? null : old.Trim();
            if (string.Equals(word, "true", StringComparison.OrdinalIgnoreCase)) return whenOn;
            if (string.Equals(word, "false", StringComparison.OrdinalIgnoreCase)) return LeaveOneHere.Never;
            return null;
        }

        internal static bool RenameOldSwitch(ConfigFile file, string section, string key, LeaveOneHere whenOn)
        {
            // Both words are tried, since the old value can be either. FromOldSwitch never gives
            // null for these two, so ToString writes an enum name.
            bool named = RenameOldValue(file, section, key, "true", FromOldSwitch("true", whenOn).ToString());
            bool off = RenameOldValue(file, section, key, "false", FromOldSwitch("false", whenOn).ToString());
            return named || off;
        }

        /// <summary>
        /// Works only when settings.IsNewToFile is set. It reads the key from a "&lt;guid&gt;.cfg"
        /// beside the current config file, if that is a different, existing file, and sets the
        /// entry from its true or false.
        /// </summary>
        internal static bool OldSwitchFromSingleRelease(ModuleSettings settings, BepInEx.Configuration.ConfigEntry<LeaveOneHere> entry,
            string part, string key, string guid, LeaveOneHere whenOn)
        {
            try
            {
                if (settings == null || entry == null || entry.ConfigFile == null || !settings.IsNewToFile)
                    return false;
                string current = Path.GetFullPath(entry.ConfigFile.ConfigFilePath);
                string previous = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(current) ?? string.Empty,
                    guid + ".cfg"));
                // Path case is ignored, so a guid naming the current file itself is skipped rather
                // than read back.
                if (string.Equals(current, previous, StringComparison.OrdinalIgnoreCase) || !File.Exists(previous))
                    return false;
                LeaveOneHere? was = FromOldSwitch(ReadValue(previous, part, key), whenOn);
                // Text other than true or false leaves the entry as bound.
                if (!was.HasValue) return false;
                entry.Value = was.Value;
                return true;
            }
            catch (Exception)
            {
                // Any failure, a read error included, leaves the entry untouched.
                return false;
            }
        }

        // the text this file has for the section and key, null if it has no such entry
        internal static string ReadValue(string path, string section, string key)
        {
            // Before any [section] line current is null, so only a null section can match there.
            string current = null;
            // File.ReadAllLines throws when the file is missing; the caller checks for that first
            // and catches.
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                // The key is what precedes the first =, compared exactly after trimming, so a
                // value may itself hold =. For example, "LeaveOne = true" under [Chests] with
                // section "Chests" gives "true". The first match wins.
                if (equals > 0 && current == section && line.Substring(0, equals).Trim() == key)
                    return line.Substring(equals + 1).Trim();
            }
            return null;
        }
    }
}
