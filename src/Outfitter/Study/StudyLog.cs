/*
 * Keeps a plain-text record of the mod's work for study: one folder per world session, holding a
 * log of settings, saved loadouts, nearby stands, window choices, each equipping and each stand
 * job. Tick is meant to be called over and over. It opens the writer when the setting and the mod
 * are on and a character is present, closes it when any of these stops or the world object
 * changes, and in between it polls version counters at most about once a second. The other
 * internal members are entry points for the equip, stand and window code, and nearly all of them
 * run through Safely. Safely skips the work when no log is open, flushes after each entry, and on
 * any exception calls Fail, which shuts the log for the rest of the process. Shared static state
 * links the calls: the writer, per-log id maps for chests and stands, and the last-written text of
 * settings and loadouts that later writes are compared against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using Outfitter.Window;
using DrareVex.Chests;
using UnityEngine;

namespace Outfitter.Study
{
    /// <summary>
    /// Writes the study log: one file per world played, under the BepInEx folder.
    /// The writing is off in an ordinary game. Everything it writes is guarded, and
    /// a failure stops the writing until the game is started again.
    /// </summary>
    internal static class StudyLog
    {
        /// <summary>
        /// Whether a log is open rests on this field alone: On, Safely, Write and Close all test it
        /// for null.
        /// </summary>
        private static StreamWriter writer;
        /// <summary>
        /// The world object the log was opened for; Tick compares it by reference, so a new world
        /// object closes this log even while the game keeps running.
        /// </summary>
        private static object worldOf;
        /// <summary>
        /// Set only by Fail and never cleared, so after one failed write Tick's wanted stays false
        /// until the process restarts.
        /// </summary>
        private static bool failed;

        /// <summary>
        /// false means no byte-order mark is written at the start of the file.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// -1 makes the first settings check after start differ unless the version itself is -1; at
        /// each open storeSeen is set to the store's current version, so the full dump is not
        /// repeated as a change.
        /// </summary>
        private static int storeSeen = -1;
        private static int settingsSeen = -1;
        /// <summary>
        /// Starts at 0, so the first timed look passes at once, because unscaledTime is never below
        /// 0.
        /// </summary>
        private static float nextSettingsLook;
        /// <summary>
        /// Not reset by OpenIn, so stand job numbers keep rising across worlds within one run.
        /// </summary>
        private static int standJobs;
        private static string choicesSeen;
        /// <summary>
        /// True while the last player line written was player-gone; it flips on each change so each
        /// arrival or departure is written once.
        /// </summary>
        private static bool playerGone;
        /// <summary>
        /// Pending plus a timestamp delay the loadout diff: each version change restarts the wait.
        /// </summary>
        private static bool loadoutsPending;
        private static float loadoutsChangedAt;

        /// <summary>
        /// Chest ids are keyed by the chest object itself, and stand ids by the stand's Key; both
        /// are cleared at each open, so numbering restarts at C1 and S1 in every log.
        /// </summary>
        private static readonly Dictionary<object, string> ChestIds = new Dictionary<object, string>();
        private static readonly Dictionary<object, string> StandIds = new Dictionary<object, string>();
        /// <summary>
        /// The last serialized value written for each setting entry, compared by reference to the
        /// entry.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, string> SettingValues = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// For each loadout id, the text of its lines without times, as last written;
        /// LoadoutChanges diffs against it.
        /// </summary>
        private static readonly Dictionary<string, string> LoadoutsWritten = new Dictionary<string, string>();

        /// <summary>
        /// These four are assignable, so the clock, the log root, the window's choices and the
        /// chest description can each be swapped for another function; every time stamp in the log
        /// comes through Now.
        /// </summary>
        internal static Func<DateTime> Now = () => DateTime.Now;
        internal static Func<string> Root = () => Path.Combine(Paths.BepInExRootPath, "Outfitter");
        internal static Func<string> WindowChoices = () => LoadoutWindow.Choices();
        internal static Func<Container, string> DescribeChest = GameChest;

        internal static bool On { get { return writer != null; } }

        /// <summary>Where the current world's log is, or null.</summary>
        internal static string Folder { get; private set; }

        /// <summary>
        /// Keeps the log writing exactly while the mod is on and someone is playing,
        /// and closes it when the world is left — even when the world is changed
        /// while still in the game.
        /// </summary>
        internal static void Tick()
        {
            // Wanted needs the setting to exist and be true, and no earlier failure; writing also
            // needs the mod on.
            var wanted = Settings.StudyLog != null && Settings.StudyLog.Value && !failed;
            var writing = wanted && Module.IsOn;

            var world = ZNet.instance;
            // Playing needs both the network instance and the scene instance.
            var playing = world != null && ZNetScene.instance != null;

            // When a log is open it closes with the first reason that applies. A failure has
            // already nulled the writer, so failed never reaches this Close.
            if (!writing || !playing)
            {
                if (writer != null)
                    Close(!wanted ? "the setting was switched off"
                        : !Module.IsOn ? "Outfitter was switched off" : "you left the world");
                return;
            }

            // Closing here leaves the writer null, so the code below can open the new world's log
            // in this same call.
            if (writer != null && world != worldOf) Close("another world");

            // A character who is not there is a character whose kit has nothing to
            // add: worth recording, once, because it happens a great deal.
            var wearer = Outfitter.Equip.Outfit.WearerOf();
            // Gone counts as absent, just as a null wearer does.
            bool player = wearer != null && !wearer.Gone;

            if (writer == null)
            {
                // A log opens only with a character present; after opening this call returns, so
                // the polling below first runs on the next call.
                if (player) Open(world);
                return;
            }

            Safely(delegate
            {
                // The two values are equal exactly on a change: for example, playerGone false with
                // player false writes player-gone and sets playerGone to true.
                if (player == playerGone)
                {
                    playerGone = !player;
                    Write("game", player ? "player-back" : "player-gone", "");
                }

                // The saved loadouts: look at a version number, not the files, and
                // once a second at most — reading the files would be the mod asking
                // the disk what the window already knows.
                float now = UnityEngine.Time.unscaledTime;
                // Each version change marks the loadouts pending and restarts the wait, so rapid
                // edits are written once.
                if (Store.Version != storeSeen)
                {
                    storeSeen = Store.Version;
                    loadoutsPending = true;
                    loadoutsChangedAt = now;
                }
                // Written after a second with no further change, or at once when the window is not
                // open, and only with a character present; a change at 10.0s followed by one at
                // 10.4s is written no earlier than 11.4s while the window stays open.
                if (loadoutsPending && player && (now - loadoutsChangedAt >= 1f || !LoadoutWindow.Open))
                {
                    loadoutsPending = false;
                    LoadoutChanges();
                }

                // The settings and what the window is showing, a look a second.
                if (Settings.Version != settingsSeen || now >= nextSettingsLook)
                {
                    settingsSeen = Settings.Version;
                    nextSettingsLook = now + 1f;
                    SettingsChanged();

                    // The choices text is written only when it differs from the last one written.
                    string choices = WindowChoices();
                    if (choices != choicesSeen)
                    {
                        choicesSeen = choices;
                        Write("window", "choices", choices);
                    }
                }
            });
        }

        /// <summary>Outfitter stopped after an error: closes the log.</summary>
        internal static void Forget()
        {
            // Unlike Fail this does not set failed, so Tick can open a new log later if its
            // conditions hold again.
            Close("Outfitter stopped after an error");
        }

        private static void Open(object world)
        {
            // The world name may be null; LogText.Folder and the start line receive it as it is.
            string name = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            OpenIn(Root(), name, world);
        }

        /// <summary>Opens a folder for one world: under <paramref name="root"/>, at <paramref name="world"/> when given.</summary>
        internal static void OpenIn(string root, string name, object world)
        {
            try
            {
                // One start time serves the folder name and all its numbered variants.
                DateTime start = Now();
                string folder = Path.Combine(root, LogText.Folder(start, name));

                // A second copy (somebody joined the same world twice) gets its own
                // folder rather than one writing over the other's file.
                for (int smaller = 2; Directory.Exists(folder); smaller++)
                    folder = Path.Combine(root, LogText.Folder(start, name) + "_" + smaller);

                Directory.CreateDirectory(folder);
                // false overwrites any file of that name. NewLine is "\n", though the lines here
                // are ended with explicit '\n' writes.
                writer = new StreamWriter(Path.Combine(folder, "log.txt"), false, Utf8) { NewLine = "\n" };
                Folder = folder;
                worldOf = world;

                // Ids and the last-written snapshots start empty for each log, so the first
                // SettingsChanged writes every entry as a value line.
                ChestIds.Clear();
                StandIds.Clear();
                SettingValues.Clear();
                LoadoutsWritten.Clear();
                choicesSeen = null;
                playerGone = false;
                loadoutsPending = false;

                // The header goes straight to the writer, not through Write, so it carries no
                // time, subject or kind.
                writer.Write("# Outfitter's log for study (Outfitter 0.10.0). "
                    + "What each line means: LOG-GUIDE.md, in the tools folder beside Outfitter's code.\n");

                Write("game", "start",
                    LogText.Pair("outfitter", "0.10.0") + " "
                        + LogText.Pair("world", name ?? string.Empty) + " "
                        + LogText.Pair("game", Where()) + " "
                        + LogText.Pair("character", Outfitter.Stands.Stands.MyName()) + " "
                        + LogText.Pair("world_level", Game.m_worldLevel) + " "
                        + LogText.Pair("eaqs", Eaqs.Usable) + " "
                        + LogText.Pair("outfitter_on", Module.IsOn) + " "
                        + LogText.Pair("stands_on", Outfitter.Stands.Stands.Active));

                // storeSeen is synced before the full loadout dump, so the next Tick does not see
                // a version change and write the same loadouts again as changes.
                SettingsChanged();
                storeSeen = Store.Version;
                LoadoutLines("start");
                StandsNear("start");
                // Keeping the choices written here means Tick writes them next only when they
                // differ.
                choicesSeen = WindowChoices();
                Write("window", "choices", choicesSeen);

                // OpenIn does not run through Safely, so it flushes itself; its catch sends any
                // error, including a folder that cannot be made, to Fail.
                writer.Flush();
                Module.Log.LogInfo("Outfitter writes its log for study to " + folder + ".");
            }
            catch (Exception error) { Fail(error); }
        }

        private static string Where()
        {
            ZNet world = ZNet.instance;
            if (world == null) return "unknown";
            // A server in single-player mode is "single-player", any other server is "hosting",
            // and every client is "on-a-server".
            if (world.IsServer()) return ZNet.IsSinglePlayer ? "single-player" : "hosting";
            return "on-a-server";
        }

        private static void Close(string why)
        {
            if (writer == null) return;
            try
            {
                // Pending loadout changes are written before the end line, while the writer is
                // still open.
                FlushLoadouts();   // the ending is part of the record
                Write("game", "end", LogText.Pair("why", why));
                writer.Flush();
                writer.Dispose();
            }
            catch (Exception) { }
            writer = null;
            worldOf = null;
            Folder = null;
        }

        private static void Fail(Exception error)
        {
            // failed is set first, so a later Tick cannot reopen even if disposing throws.
            failed = true;
            try { if (writer != null) writer.Dispose(); }
            catch (Exception) { }
            writer = null;
            Folder = null;
            Module.Warn("Outfitter's log for study can't be written (" + error.Message
                + "): it stays off until the game is started again.");
        }

        /// <summary>Runs <paramref name="write"/> and records nothing if it throws.</summary>
        private static void Safely(Action write)
        {
            // With no log open the delegate is not run at all, so nothing inside it happens,
            // including the assigning of chest ids.
            if (writer == null) return;
            try
            {
                write();
                // A flush after each entry means a crash loses at most the entry being written.
                if (writer != null) writer.Flush();
            }
            catch (Exception error) { Fail(error); }
        }

        private static void Write(string subject, string kind, string pairs)
        {
            // Write drops the line when no log is open. It does not catch errors: they reach the
            // caller's Safely or OpenIn, which call Fail.
            if (writer == null) return;
            writer.Write(LogText.Line(Now(), subject, kind, pairs));
            writer.Write('\n');
        }

        // ----- the settings ----------------------------------------------------

        /// <summary>Writes every setting whose value is not the one last written.</summary>
        private static void SettingsChanged()
        {
            // Entries are gathered in a fixed order: the enabled switch when present, then
            // Settings.All, then the chest entries, skipping any that are null.
            var values = new List<ConfigEntryBase>();
            if (Settings.Enabled != null) values.Add(Settings.Enabled);
            values.AddRange(Settings.All);
            foreach (var config in new ConfigEntryBase[]
            {
                DrareVex.Chests.ChestSettings.Range,
                DrareVex.Chests.ChestSettings.ForEveryMod,
                DrareVex.Chests.ChestSettings.BeyondReach,
                DrareVex.Chests.ChestSettings.LogProblems,
                DrareVex.Chests.PerformanceMods.DalnonoSendOrder,
                DrareVex.Chests.LastOneSettings.LeaveOne,
                DrareVex.Chests.LastOneSettings.Answer,
                DrareVex.Chests.LastOneSettings.SayAnswer,
            })
                if (config != null) values.Add(config);

            // The kind follows this rule: in a fresh log every entry is "value"; later, an entry
            // never seen is "value" and a seen entry whose text differs is "changed" with a was
            // pair, for example value=20 was=10.
            bool first = SettingValues.Count == 0;
            foreach (var config in values)
            {
                string now = config.GetSerializedValue();
                string before;
                if (!SettingValues.TryGetValue(config, out before) || before != now)
                {
                    SettingValues[config] = now;
                    Write("setting", first || before == null ? "value" : "changed",
                        LogText.Pair("section", config.Definition.Section) + " "
                            + LogText.Pair("key", config.Definition.Key) + " "
                            + LogText.Pair("value", now)
                            + (before != null ? " " + LogText.Pair("was", before) : string.Empty));
                }
            }
        }

        // ----- the saved loadouts ----------------------------------------------

        /// <summary>Writes every loadout, in full — each one a few lines.</summary>
        private static void LoadoutLines(string why)
        {
            // A full dump: LoadoutsWritten is rebuilt from this list, so later diffs and gone ids
            // are measured from here.
            var loadouts = Store.All;
            long me = Outfitter.Stands.Stands.Me();

            Write("loadouts", "begin",
                LogText.Pair("why", why) + " "
                    + LogText.Pair("count", loadouts.Count) + " "
                    + LogText.Pair("kept", Settings.Kept.Value.ToString()) + " "
                    + LogText.Pair("writable", Store.Writable));
            LoadoutsWritten.Clear();

            foreach (Loadout loadout in loadouts)
            {
                var lines = LoadoutOf(loadout, me);
                // The stored text has no times, so the next diff compares content only.
                LoadoutsWritten[loadout.Id] = Untimed(lines);
                WriteLines(lines);
            }
            Write("loadouts", "end", string.Empty);
        }

        /// <summary>One loadout, one line, then one line per item, in the order they are stored.</summary>
        private static List<string> LoadoutOf(Loadout loadout, long me)
        {
            // One time stamp for all of a loadout's lines, so they sort together.
            DateTime now = Now();
            var lines = new List<string>();
            // favorites_go is "setting" when the loadout has no choice of its own. saved_by 0 is
            // "a-code", the current character's id is "mine", and any other id is
            // "another-character".
            lines.Add(LogText.Line(now, "loadout", "is",
                LogText.Pair("id", loadout.Id) + " "
                    + LogText.Pair("name", loadout.Name) + " "
                    + LogText.Pair("items", loadout.Items.Count) + " "
                    + LogText.Pair("food_slots", loadout.FoodSlots) + " "
                    + LogText.Pair("favorites_go", loadout.FavouritesGo == null ? "setting"
                        : loadout.FavouritesGo.Value ? "go" : "stay") + " "
                    + LogText.Pair("saved_by", loadout.SavedBy == 0 ? "a-code"
                        : loadout.SavedBy == me ? "mine" : "another-character")));
            // Items are numbered from 1, in stored order.
            for (int i = 0; i < loadout.Items.Count; i++)
            {
                LoadoutItem item = loadout.Items[i];
                lines.Add(LogText.Line(now, "loadout", "item",
                    LogText.Pair("loadout", loadout.Id) + " "
                        + LogText.Pair("n", i + 1) + " "
                        + ItemOf(item)));
            }
            return lines;
        }

        /// <summary>The line without its time, so the editor's and the file's day are not the difference.</summary>
        private static string Untimed(List<string> lines)
        {
            var sb = new StringBuilder();
            foreach (string line in lines)
            {
                // Everything up to and including the first space is dropped; a line with no space
                // is kept whole.
                int at = line.IndexOf(' ');
                sb.Append(at >= 0 ? line.Substring(at + 1) : line).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lines go straight to the writer, so they keep the time LoadoutOf gave them rather than a
        /// new one from Write.
        /// </summary>
        private static void WriteLines(List<string> lines)
        {
            foreach (string line in lines)
            {
                writer.Write(line);
                writer.Write('\n');
            }
        }

        /// <summary>
        /// Says the saved loadouts have changed, now — when the window is about to
        /// change them and then close: the next look is one frame away, and that is
        /// two within a second.
        /// </summary>
        private static void FlushLoadouts()
        {
            // Uses the same conditions as Tick's path: it needs an open log and a present
            // character. It also takes in a version change Tick has not yet seen.
            var wearer = Outfitter.Equip.Outfit.WearerOf();
            if (writer == null || wearer == null || wearer.Gone) return;
            if (Store.Version != storeSeen) { storeSeen = Store.Version; loadoutsPending = true; }
            // Writes at once what Tick would have written after its wait; Close, Begin and
            // StandBegin call this, so loadout edits come before the line that follows.
            if (!loadoutsPending) return;

            loadoutsPending = false;
            LoadoutChanges();
        }

        /// <summary>Writes the loadouts that are new or changed, and says which are gone.</summary>
        private static void LoadoutChanges()
        {
            // Diff by id: if A and B were written and the store now holds a changed A and a new C,
            // then A and C are written again, B is gone, and the header reads count=2 changed=2
            // gone=1.
            var loadouts = Store.All;
            long me = Outfitter.Stands.Stands.Me();
            var seen = new HashSet<string>();
            var changes = new List<List<string>>();

            foreach (Loadout loadout in loadouts)
            {
                seen.Add(loadout.Id);
                var lines = LoadoutOf(loadout, me);
                string now = Untimed(lines);
                string before;
                if (!LoadoutsWritten.TryGetValue(loadout.Id, out before) || before != now)
                {
                    changes.Add(lines);
                    LoadoutsWritten[loadout.Id] = now;
                }
            }

            // Gone ids are gathered into a list first because the loop below removes them from
            // LoadoutsWritten, and changing a dictionary while enumerating its keys throws.
            var gone = new List<string>();
            foreach (string id in LoadoutsWritten.Keys)
                if (!seen.Contains(id)) gone.Add(id);

            // A version change that leaves every loadout's text the same writes nothing.
            if (changes.Count == 0 && gone.Count == 0) return;

            Write("loadouts", "begin",
                LogText.Pair("why", "changed") + " "
                    + LogText.Pair("count", loadouts.Count) + " "
                    + LogText.Pair("changed", changes.Count) + " "
                    + LogText.Pair("gone", gone.Count));
            foreach (var lines in changes) WriteLines(lines);
            foreach (string id in gone)
            {
                LoadoutsWritten.Remove(id);
                Write("loadout", "gone", LogText.Pair("id", id));
            }
            Write("loadouts", "end", string.Empty);
        }

        internal static string ItemOf(LoadoutItem item)
        {
            if (item == null) return LogText.Pair("item", "none");
            // Place text by cell kind: a slot becomes "slot:" plus its id, row 1 and column 3 from
            // the bottom become "rows-up:1,col:3", and any other kind is "any".
            string place = item.Cell == CellKind.Slot ? "slot:" + item.SlotId
                : item.Cell == CellKind.Hotbar ? "hotbar:" + item.Column
                : item.Cell == CellKind.FromBottom ? "rows-up:" + item.RowsUp + ",col:" + item.Column
                : "any";
            // A food slot is described by its rule and first choice instead of a prefab.
            if (item.Food != null)
                return LogText.Pair("food_slot", "yes") + " "
                    + LogText.Pair("count", item.Count) + " "
                    + LogText.Pair("place", place) + " "
                    + LogText.Pair("rule", item.Food.Describe(Equip.Messages.FoodName)) + " "
                    + LogText.Pair("first", item.Food.First.ToString());
            // displayed is "yes-by-hand" only when Shown is true, not merely set. maker appears
            // only for a non-zero crafter id, and gives only "known", never the id.
            return LogText.Pair("prefab", item.Prefab) + " "
                + LogText.Pair("q", item.Quality) + " "
                + LogText.Pair("count", item.Count) + " "
                + LogText.Pair("place", place) + " "
                + LogText.Pair("worn", item.Worn.ToString()) + " "
                + LogText.Pair("displayed", item.Displayed ? (item.Shown == true ? "yes-by-hand" : "yes") : "no") + " "
                + LogText.Pair("style", item.Variant)
                + (item.CrafterId != 0 ? " " + LogText.Pair("maker", "known") : string.Empty);
        }

        // ----- the stands ------------------------------------------------------

        private static void StandsNear(string why)
        {
            // The nearby survey needs a present character; the range setting is used both for the
            // search and for the within pair.
            var wearer = Outfitter.Equip.Outfit.WearerOf();
            if (wearer == null || wearer.Gone) return;
            var nearby = Outfitter.Stands.Stands.Nearby(wearer.Position, StandSettings.ListRange.Value);
            Write("stands", "begin", LogText.Pair("why", why) + " " + LogText.Pair("count", nearby.Count)
                + " " + LogText.Pair("within", StandSettings.ListRange.Value));
            foreach (var stand in nearby) StandLines("stands", "stand", stand);
            Write("stands", "end", string.Empty);
        }

        /// <summary>Writes the stands nearby, now.</summary>
        internal static void StandsNow(string why)
        {
            Safely(delegate { StandsNear(why); });
        }

        /// <summary>A button in the window was pressed: the log's own pair, never the setting's name.</summary>
        internal static void Choice(string what, string value)
        {
            Safely(delegate { Write("window", "chose", LogText.Pair("what", what) + " " + LogText.Pair("value", value)); });
        }

        private static void StandLines(string subject, string kind, IStand stand)
        {
            // A stand that is no longer valid gets only its id and gone=true.
            if (stand == null) return;
            if (!stand.Valid) { Write(subject, kind, LogText.Pair("stand", StandId(stand)) + " " + LogText.Pair("gone", true)); return; }

            long me = Outfitter.Stands.Stands.Me();
            var mark = StandMark.Read(stand);
            // The first value of the personal record is taken as the last user's id; 0 means none.
            long lastUser = StandPersonal.Read(stand).Item1;

            var wearer = Outfitter.Equip.Outfit.WearerOf();
            Vector3 at = stand.Position;

            // What the stand holds, cell by cell.
            var places = new StringBuilder();
            // Only places that Has reports are listed, as place:prefab@q joined by ';', for
            // example "0:<prefab>@q2;3:unreadable".
            for (int place = 0; place < stand.Places; place++)
                if (stand.Has(place))
                {
                    ItemDrop.ItemData item = stand.Read(place);
                    places.Append(places.Length > 0 ? ";" : string.Empty).Append(place).Append(':')
                        .Append(item != null ? Outfitter.Loadouts.Capture.PrefabOf(item) + "@q" + item.m_quality : "unreadable");
                }

            // The name the player sees: the loadout's where they have seen their
            // own stand named after it, the piece's if not — on their screen.
            string game = mark.Marked && mark.By == me || lastUser == me
                ? StandTitle.Shown(stand, Outfitter.Stands.Stands.GameName(stand))
                : Outfitter.Stands.Stands.GameName(stand);

            // dist is NaN without a present character; loadout_name appears only on this
            // character's own marks; usable passes whether the setting limits stands to ones this
            // character built.
            Write(subject, kind,
                LogText.Pair("stand", StandId(stand)) + " "
                    + LogText.Pair("name", game) + " "
                    + LogText.Pair("at", LogText.Point(at.x, at.y, at.z)) + " "
                    + LogText.Pair("dist", wearer != null && !wearer.Gone ? Vector3.Distance(wearer.Position, at) : float.NaN) + " "
                    + LogText.Pair("mark", !mark.Marked ? "none" : mark.By == me ? "mine" : "another-player") + " "
                    + LogText.Pair("loadout", mark.Marked ? mark.Id : "-") + " "
                    + LogText.Pair("loadout_name", mark.Marked && mark.By == me ? mark.Name : "-") + " "
                    + LogText.Pair("personal", lastUser == 0 ? "no" : lastUser == me ? "mine" : "another-player") + " "
                    + LogText.Pair("usable", stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false)) + " "
                    + LogText.Pair("lends", StandJob.Refusal(stand, null, me).ToString()) + " "
                    + LogText.Pair("places", places.ToString()));
        }

        /// <summary>A small number for a stand this run of the log; "S?" for no stand.</summary>
        private static string StandId(IStand stand)
        {
            // Ids follow first sight: the first stand seen in a log is S1, the next new key S2. A
            // null stand or key gives "S?" and is not stored. The map is filled even with no log
            // open, until the next open clears it.
            object key = stand != null ? stand.Key : null;
            if (key == null) return "S?";
            string id;
            if (!StandIds.TryGetValue(key, out id)) StandIds[key] = id = "S" + (StandIds.Count + 1);
            return id;
        }

        // ----- what Outfitter did, and what was there --------------------------

        private static string ChestId(object chest)
        {
            // A null chest is "C?" and the lent-stock object is "stands". Any other object gets
            // the next C number on first sight.
            if (chest == null) return "C?";
            if (chest == Exchange.LentStock) return "stands";
            string id;
            if (!ChestIds.TryGetValue(chest, out id))
            {
                ChestIds[chest] = id = "C" + (ChestIds.Count + 1);
                var container = chest as Container;
                // Pair strings are built before their Write call, so this description line comes
                // just before the first line that uses the new id. Objects that are not a
                // Container get an id but no description.
                if (container != null) Write("chest", "is", LogText.Pair("chest", id) + " " + DescribeChest(container));
            }
            return id;
        }

        /// <summary>One chest, as the game says it: its name, its place, who may use it.</summary>
        private static string GameChest(Container container)
        {
            // The owner comes from the net view: invalid or missing is "?", this game owns it is
            // "mine", another owner is "another-game", and no owner is "nobody".
            Vector3 at = ChestFinder.Where(container);
            ZNetView view = ChestHooks.NetView(container);
            return LogText.Pair("prefab", Utils.GetPrefabName(container.gameObject)) + " "
                + LogText.Pair("at", LogText.Point(at.x, at.y, at.z)) + " "
                + LogText.Pair("owner", view == null || !view.IsValid() ? "?"
                    : view.IsOwner() ? "mine" : view.HasOwner() ? "another-game" : "nobody") + " "
                + LogText.Pair("reserved", ChestReserve.IsReserved(container));
        }

        // ----- one equipping, whole --------------------------------------------

        internal static void Begin(int equip, EquipRequest request, EquipRules rules, IWearer wearer)
        {
            // Loadout edits are written first, so the begin line follows the loadouts it refers
            // to.
            Safely(delegate
            {
                FlushLoadouts();
                string subject = "equip#" + equip;
                Loadout loadout = request.Loadout;
                // A loadout saved by another character and absent from the store has its name
                // hidden as "another-player's".
                bool theirs = loadout != null && loadout.SavedBy != 0
                    && loadout.SavedBy != Outfitter.Stands.Stands.Me() && Store.Find(loadout.Id) == null;
                Write(subject, "begin",
                    LogText.Pair("loadout", loadout != null ? loadout.Id : "-") + " "
                        + LogText.Pair("name", !theirs ? (loadout != null ? loadout.Name ?? string.Empty : string.Empty) : "another-player's") + " "
                        + LogText.Pair("source", request.Source) + " "
                        + LogText.Pair("mode", rules.Mode.ToString()) + " "
                        + LogText.Pair("missing_policy", (request.Missing ?? Outfitter.Settings.Missing.Value).ToString()) + " "
                        + LogText.Pair("center", request.Centre.HasValue
                            ? LogText.Point(request.Centre.Value.x, request.Centre.Value.y, request.Centre.Value.z) : "him") + " "
                        + LogText.Pair("near_first", request.NearFirst.HasValue ? LogText.Number(request.NearRange) + "m" : "none") + " "
                        + LogText.Pair("leave_one", rules.LeaveOne) + " "
                        + LogText.Pair("true_counts", rules.LastOnes) + " "
                        + LogText.Pair("last_one_answer", rules.LastAnswer.ToString()) + " "
                        + LogText.Pair("food_in_order", rules.FoodInOrder) + " "
                        + LogText.Pair("fetch_from", rules.FetchFrom.ToString()) + " "
                        + LogText.Pair("keeps_for_stands", request.KeepsTakenOff != null) + " "
                        + LogText.Pair("stays", request.Stays != null));
                // The inventory before is the baseline that End's inventory after is compared
                // with.
                InventoryLines(subject, "before", wearer);
            });
        }

        internal static void InventoryLines(string subject, string when, IWearer wearer)
        {
            // A missing or gone wearer gives one line with gone=true instead of the list.
            if (wearer == null || wearer.Gone) { Write(subject, "inventory", LogText.Pair("when", when) + " " + LogText.Pair("gone", true)); return; }
            GridShape grid = wearer.Grid;
            // Items are listed in grid order, one inv line each after the summary.
            var all = wearer.Inventory.GetAllItemsInGridOrder();
            Write(subject, "inventory",
                LogText.Pair("when", when) + " "
                    + LogText.Pair("items", all.Count) + " "
                    + LogText.Pair("weight", wearer.CarryWeight) + " "
                    + LogText.Pair("max", wearer.MaxCarryWeight));
            foreach (var item in all)
                Write(subject, "inv", LogText.Pair("when", when) + " " + Stack(item, wearer, grid));
        }

        private static string Stack(ItemDrop.ItemData item, IWearer wearer, GridShape grid)
        {
            // A worn slot wins. Failing that, the items put away from the right or left hand are
            // named as such, and anything else is "-".
            WornAs worn = wearer.WornAs(item);
            string wornAs = worn != WornAs.None ? worn.ToString()
                : item == wearer.HiddenRight ? "RightHand(put-away)"
                : item == wearer.HiddenLeft ? "LeftHand(put-away)" : "-";
            // The slot name is looked up only when a grid shape is known.
            string slot = grid != null ? grid.SlotAt(item.m_gridPos.x, item.m_gridPos.y) : null;
            return LogText.Pair("prefab", Outfitter.Loadouts.Capture.PrefabOf(item) ?? "?") + " "
                + LogText.Pair("n", item.m_stack) + " "
                + LogText.Pair("q", item.m_quality) + " "
                + LogText.Pair("cell", item.m_gridPos.x + "," + item.m_gridPos.y) + " "
                + LogText.Pair("slot", slot ?? "-") + " "
                + LogText.Pair("worn", wornAs) + " "
                + LogText.Pair("durability", item.m_durability);
        }

        private static string Short(ItemDrop.ItemData item)
        {
            // Compact form prefab, x, stack, @, cell: a stack of 12 at cell 3,1 reads
            // "<prefab>x12@3,1".
            return item != null
                ? (Outfitter.Loadouts.Capture.PrefabOf(item) ?? "?") + "x" + item.m_stack + "@" + item.m_gridPos.x + "," + item.m_gridPos.y
                : "none";
        }

        internal static void Plan(int equip, string label, EquipPlan plan, PlanInput input = null)
        {
            Safely(delegate
            {
                // A null plan writes nothing, not even the summary.
                if (plan == null) return;
                string subject = "equip#" + equip;
                Write(subject, "plan", LogText.Pair("label", label) + " "
                    + LogText.Pair("wants", plan.Wants.Count) + " "
                    + LogText.Pair("missing", plan.MissingCount) + " "
                    + LogText.Pair("fetch", plan.FetchCount) + " "
                    + LogText.Pair("away", plan.Aways.Count) + " "
                    + LogText.Pair("off", plan.TakeOff.Count) + " "
                    + LogText.Pair("cells_short", plan.CellsShort) + " "
                    + LogText.Pair("hands_change", plan.HandsChange) + " "
                    + LogText.Pair("no_chests", plan.NoChests));
                for (int i = 0; i < plan.Wants.Count; i++)
                {
                    Want want = plan.Wants[i];
                    var uses = new StringBuilder();
                    // uses is a list of short item forms with amounts, joined by ';', for example
                    // "<prefab>x12@3,1=5".
                    foreach (var use in want.Have)
                        uses.Append(uses.Length > 0 ? ";" : string.Empty).Append(Short(use.Item)).Append('=').Append(use.Amount);
                    // why appears only when something is missing, and defaults to "none nearby".
                    Write(subject, "want", LogText.Pair("label", label) + " " + LogText.Pair("n", i + 1) + " "
                        + LogText.Pair("item", want.IsFoodSlot ? "food-slot" : want.Prefab) + " "
                        + LogText.Pair("food", want.IsFoodSlot ? want.Prefab : "-") + " "
                        + LogText.Pair("q", want.First.Quality) + " "
                        + LogText.Pair("count", want.Count) + " "
                        + LogText.Pair("gear", want.Gear) + " "
                        + LogText.Pair("worn", want.Worn.ToString()) + " "
                        + LogText.Pair("have", want.HaveCount) + " "
                        + LogText.Pair("take", want.TakeCount) + " "
                        + LogText.Pair("missing", want.Missing) + " "
                        + LogText.Pair("why", want.Missing > 0 ? (want.Why ?? "none nearby") : "-") + " "
                        + LogText.Pair("uses", uses.Length > 0 ? uses.ToString() : "-"));

                    // Each planned take names its chest by id; a chest first seen here gets its
                    // description line just before.
                    foreach (var take in want.Takes)
                        Write(subject, "take-planned", LogText.Pair("label", label) + " " + LogText.Pair("want", i + 1) + " "
                            + LogText.Pair("from", ChestId(take.Chest != null ? take.Chest.Chest : null)) + " "
                            + LogText.Pair("key", take.Key) + " "
                            + LogText.Pair("amount", take.Amount) + " "
                            + LogText.Pair("last_one", take.Last) + " "
                            + LogText.Pair("dist", take.Chest != null ? take.Chest.Distance : float.NaN) + " "
                            + LogText.Pair("shared", take.Chest != null && take.Chest.Shared));
                }
                foreach (var item in plan.TakeOff)
                    Write(subject, "off-planned", LogText.Pair("label", label) + " " + LogText.Pair("item", Short(item)));
                foreach (var away in plan.Aways)
                    Write(subject, "away-planned", LogText.Pair("label", label) + " " + LogText.Pair("item", Short(away.Item)) + " " + LogText.Pair("amount", away.Amount));
                foreach (var item in plan.KeptOn)
                    Write(subject, "kept-on", LogText.Pair("label", label) + " " + LogText.Pair("item", Short(item)));
                foreach (var pick in plan.Foods)
                    Write(subject, "food-slot", LogText.Pair("label", label) + " "
                        + LogText.Pair("count", pick.Key.Count) + " "
                        + LogText.Pair("takes", pick.Value != null && pick.Value.Template != null ? pick.Value.Prefab : "nothing") + " "
                        + LogText.Pair("why", pick.Value != null ? pick.Value.Why ?? "-" : "-"));
            });
        }

        internal static void Question(int equip, string what, string text)
        {
            Safely(delegate { Write("equip#" + equip, "question", LogText.Pair("what", what) + " " + LogText.Pair("text", text)); });
        }

        /// <summary>A line of any kind for one equipping.</summary>
        internal static void Line(int equip, string kind, string pairs)
        {
            // The pairs are written as the caller formatted them.
            Safely(delegate { Write("equip#" + equip, kind, pairs); });
        }

        /// <summary>
        /// Empty or null chest lists are written as "-".
        /// </summary>
        internal static void Round(int equip, int round, IEnumerable<Container> claim, IEnumerable<Container> shared, bool deferred)
        {
            Safely(delegate
            {
                Write("equip#" + equip, "round",
                    LogText.Pair("n", round) + " "
                        + LogText.Pair("claim", Ids(claim)) + " "
                        + LogText.Pair("shared", Ids(shared)) + " "
                        + LogText.Pair("friends_next_round", deferred));
            });
        }

        internal static void Claimed(int equip, ClaimResult held)
        {
            Safely(delegate
            {
                var answers = new StringBuilder();
                // Each shared answer reads chest=status:given-in-all, joined by ';'.
                foreach (ShareResult answer in held.Shared)
                    answers.Append(answers.Length > 0 ? ";" : string.Empty)
                        .Append(ChestId(answer.Chest)).Append('=').Append(answer.Status).Append(':').Append(answer.GivenInAll);
                Write("equip#" + equip, "claimed",
                    LogText.Pair("held", Ids(held.Held)) + " "
                        + LogText.Pair("in_use", held.InUse) + " "
                        + LogText.Pair("no_answer", held.NoAnswer) + " "
                        + LogText.Pair("gone", held.Gone) + " "
                        + LogText.Pair("shared", answers.Length > 0 ? answers.ToString() : "-"));
            });
        }

        private static string Ids(IEnumerable<Container> chests)
        {
            var sb = new StringBuilder();
            // A null list counts as empty and gives "-".
            if (chests != null) foreach (Container chest in chests)
                sb.Append(sb.Length > 0 ? "," : string.Empty).Append(ChestId(chest));
            return sb.Length > 0 ? sb.ToString() : "-";
        }

        internal static void TookOff(int equip, ItemDrop.ItemData item, bool off, string why)
        {
            Safely(delegate
            {
                // One method serves both outcomes; off chooses the kind.
                Write("equip#" + equip, off ? "took-off" : "left-on",
                    LogText.Pair("item", Short(item)) + " " + LogText.Pair("why", why));
            });
        }

        internal static void Put(int equip, Container chest, ItemDrop.ItemData item, int planned, int stored)
        {
            Safely(delegate
            {
                Write("equip#" + equip, "put",
                    LogText.Pair("into", ChestId(chest)) + " "
                        + LogText.Pair("prefab", Outfitter.Loadouts.Capture.PrefabOf(item) ?? "?") + " "
                        + LogText.Pair("planned", planned) + " "
                        + LogText.Pair("stored", stored));
            });
        }

        internal static void Took(int equip, Take take, int took)
        {
            Safely(delegate
            {
                Write("equip#" + equip, "took",
                    LogText.Pair("from", ChestId(take.Chest != null ? take.Chest.Chest : null)) + " "
                        + LogText.Pair("key", take.Key) + " "
                        + LogText.Pair("planned", take.Amount) + " "
                        + LogText.Pair("took", took) + " "
                        + LogText.Pair("last_one", take.Last) + " "
                        + LogText.Pair("shared", take.Chest != null && take.Chest.Shared));
            });
        }

        /// <summary>
        /// The line order is: result, gaps, kept items, inventory after, the optional second plan,
        /// and always an end line last.
        /// </summary>
        internal static void End(int equip, EquipRequest request, EquipResult result, IWearer wearer, EquipPlan last, Func<EquipPlan> after = null)
        {
            Safely(delegate
            {
                string subject = "equip#" + equip;
                Write(subject, "result",
                    LogText.Pair("canceled", result.Cancelled) + " "
                        + LogText.Pair("why", result.WhyCancelled ?? "-") + " "
                        + LogText.Pair("equipped", result.Equipped) + " "
                        + LogText.Pair("fetched", result.Fetched) + " "
                        + LogText.Pair("put_away", result.PutAway) + " "
                        + LogText.Pair("in_use", result.ChestsInUse) + " "
                        + LogText.Pair("no_answer", result.ChestsNoAnswer) + " "
                        + LogText.Pair("reserved", result.ChestsReserved) + " "
                        + LogText.Pair("dropped", result.Dropped) + " "
                        + LogText.Pair("line", result.Line ?? string.Empty));
                foreach (var gap in result.Missing)
                    Write(subject, "missing", ItemOf(gap.Item) + " " + LogText.Pair("missing", gap.Count) + " " + LogText.Pair("why", gap.Why ?? "-"));
                foreach (var item in result.StayedWithHim)
                    Write(subject, "stayed-with-you", LogText.Pair("item", Short(item)));
                foreach (var item in result.TakenOff)
                    Write(subject, "kept-for-a-stand", LogText.Pair("item", Short(item)));
                foreach (var why in result.NotPutOn)
                    Write(subject, "not-put-on", LogText.Pair("why", why));

                InventoryLines(subject, "after", wearer);

                // What the game thinks: a second equipping finds nothing left to do.
                EquipPlan now = !result.Cancelled && after != null && wearer != null && !wearer.Gone ? after() : null;
                if (now != null)
                {
                    Leftovers(subject, now, result);
                    for (int i = 0; i < now.Wants.Count; i++)
                    {
                        Want want = now.Wants[i];
                        // worn_ok holds when the want has no worn slot, or any item it uses is
                        // worn as wanted or is one of the hand items put away.
                        bool worn = want.Worn == WornAs.None || want.Have.Exists(delegate (Use use)
                        {
                            return wearer.WornAs(use.Item) == want.Worn || use.Item == wearer.HiddenRight || use.Item == wearer.HiddenLeft;
                        });
                        Write(subject, "expect", LogText.Pair("n", i + 1) + " "
                            + LogText.Pair("item", want.IsFoodSlot ? "food-slot" : want.Prefab) + " "
                            + LogText.Pair("count", want.Count) + " "
                            + LogText.Pair("has", want.HaveCount) + " "
                            + LogText.Pair("worn_as", want.Worn.ToString()) + " "
                            + LogText.Pair("worn_ok", worn) + " "
                            + LogText.Pair("reported_missing", result.Missing.Exists(delegate (MissingItem each) { return want.Items.Contains(each.Item); })) + " "
                            + LogText.Pair("food", want.IsFoodSlot && want.Prefab.Length > 0 ? want.Prefab : "-") + " "
                            + LogText.Pair("first", want.IsFoodSlot ? want.First.Food.First.ToString() : "-") + " "
                            + LogText.Pair("missing_now", want.Missing));
                    }
                }
                Write(subject, "end", string.Empty);
            });
        }

        private static void Leftovers(string subject, EquipPlan now, EquipResult result)
        {
            // Sums, per item, the amounts every want of the new plan uses, so each staying item
            // can show how much of it is counted.
            var wanted = new Dictionary<ItemDrop.ItemData, int>();
            foreach (var want in now.Wants)
                foreach (var use in want.Have)
                    wanted[use.Item] = (wanted.TryGetValue(use.Item, out int had) ? had : 0) + use.Amount;
            // Items the new plan would put away, minus those that were kept on purpose, are
            // leftovers of the first equipping.
            foreach (var away in now.Aways)
                if (!result.StayedWithHim.Contains(away.Item))
                    Write(subject, "leftover", LogText.Pair("item", Short(away.Item))
                        + " " + LogText.Pair("amount", away.Amount) + " "
                        + LogText.Pair("why", "a-second-press-would-put-it-away"));
            foreach (var pair in now.Staying)
            {
                int counted;
                // An item no want uses keeps the default 0 from TryGetValue.
                wanted.TryGetValue(pair.Key, out counted);
                Write(subject, "stays", LogText.Pair("item", Short(pair.Key)) + " " + LogText.Pair("counted", counted) + " " + LogText.Pair("why", pair.Value ?? "-"));
            }
        }

        // ----- the stands, as work ----------------------------------------------

        /// <summary>Opens a job, records where it stands now, and returns a number for it.</summary>
        internal static int StandBegin(string what, IEnumerable<IStand> stands, IWearer wearer, string pairs = null)
        {
            // The number is given out even with no log open, so callers always get a unique job
            // number, and real jobs start at 1.
            int id = ++standJobs;
            Safely(delegate
            {
                FlushLoadouts();
                string subject = "stand#" + id;
                Write(subject, "begin", LogText.Pair("what", what)
                    + (string.IsNullOrEmpty(pairs) ? string.Empty : " " + pairs));
                // A null stand list counts as empty.
                foreach (var stand in stands ?? new List<IStand>()) StandLines(subject, "stand-before", stand);
                InventoryLines(subject, "before", wearer);
            });
            return id;
        }

        internal static void StandLine(int job, string kind, string pairs)
        {
            Safely(delegate { Write("stand#" + job, kind, pairs); });
        }

        internal static void StandEnd(int job, IEnumerable<IStand> stands, IWearer wearer, string pairs = null)
        {
            Safely(delegate
            {
                string subject = "stand#" + job;
                foreach (var stand in stands ?? new List<IStand>()) StandLines(subject, "stand-after", stand);
                InventoryLines(subject, "after", wearer);
                Write(subject, "end", pairs ?? string.Empty);
                // A fresh survey of nearby stands is written last, labeled after-stand#N.
                StandsNear("after-" + subject);
            });
        }

        /// <summary>A sentence the mod said, with the job it belonged to.</summary>
        internal static void StandSaid(int job, string text)
        {
            // Job numbers are 1 or more, so 0 or less files the sentence under "stands" with no
            // job.
            Safely(delegate { Write(job > 0 ? "stand#" + job : "stands", "said", LogText.Pair("text", text)); });
        }

        internal static void Loans(string where, IStand stand, List<StandJob.Loan> loans)
        {
            Safely(delegate
            {
                // at is "him" when the loan is for the character rather than a stand.
                foreach (var loan in loans)
                    Write("lending", "planned", LogText.Pair("for", where) + " "
                        + LogText.Pair("at", stand != null ? StandId(stand) : "him") + " "
                        + LogText.Pair("from", StandId(loan.From)) + " "
                        + LogText.Pair("place", loan.Place) + " "
                        + LogText.Pair("prefab", Outfitter.Loadouts.Capture.PrefabOf(loan.Seen) ?? "?") + " "
                        + LogText.Pair("for_item", loan.Item?.Prefab ?? "-") + " "
                        + LogText.Pair("worn_as", loan.Item != null ? loan.Item.Worn.ToString() : "-"));
            });
        }

        internal static void Lent(StandJob.Loan loan, bool lent, string why)
        {
            Safely(delegate
            {
                Write("lending", lent ? "lent" : "not-lent",
                    LogText.Pair("from", StandId(loan.From)) + " "
                        + LogText.Pair("place", loan.Place) + " "
                        + LogText.Pair("prefab", Outfitter.Loadouts.Capture.PrefabOf(loan.Seen) ?? "?") + " "
                        + LogText.Pair("why", why ?? "-"));
            });
        }

        /// <summary>The log's number for a stand, for lines written elsewhere.</summary>
        internal static string Id(IStand stand)
        {
            // Shares StandId's numbering, so lines written elsewhere name stands the same way as
            // this log does.
            return StandId(stand);
        }
    }
}
