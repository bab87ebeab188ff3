using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MapViewRules
{
    // The pins.txt record Cartur's Map Pins keeps for the current world and
    // character: watched from the main thread, read and indexed off it.
    internal static class Record
    {
        private const float CheckEvery = 2f;        // seconds, at most
        private const float AgainSoon = 0.5f;       // seconds: a second read of a file still mid-write
        private const int HalfWrittenTries = 3;     // reads of one new size and date, then it's read as it is

        private static string path;                 // the file last watched
        private static DateTime writtenAt;          // its date, as of its last good read
        private static long length = -1L;           // and its size then
        private static float nextCheck;             // time of the next look, whatever reading is running
        private static DateTime halfWrittenAt;      // a file that changed after its last good read but wouldn't
        private static long halfWrittenLength = -1L;  // parse: remembered for the next look
        private static int halfWrittenCount;        //   and counted if that's all it does
        private static bool toldMissing;
        private static bool toldRead;
        private static bool toldUnreadable;
        private static bool toldLenient;
        private static int failures;                // in a row: a reader that never succeeds waits longer
        private static int pinsAtRead = -1;          // how many pins were on the map at that read
        private static Read running;

        // null, until there's a file and it's read: the sorter's fallback.
        internal static RecordIndex Index { get; private set; }

        // True once the file's known not to be there.
        internal static bool Missing { get; private set; }

        // True after a read that failed for what can recover — locked, gone
        // between the look and the open.
        // Forgotten with the file, like the rest of what was read from it.
        internal static bool Unreadable { get; private set; }

        // Cartur's is there, its file hasn't a read yet: the sorter holds on
        // to what it had and looks again later, rather than shuffling the
        // player's pins out of place a moment after they appear.
        internal static bool Pending { get { return Cartur.Installed && Index == null && !Missing && !Unreadable; } }

        // Everything read so far is for the world and character it was read
        // for, and none is anymore: what the next check says, if a file appears later.
        internal static void Forget()
        {
            Index = null;
            path = null;
            writtenAt = default(DateTime);
            length = -1L;
            pinsAtRead = -1;
            nextCheck = 0f;
            Missing = false;
            Unreadable = false;
            halfWrittenAt = default(DateTime);
            halfWrittenLength = -1L;
            halfWrittenCount = 0;
            running = null;
            failures = 0;
            toldMissing = toldRead = toldUnreadable = toldLenient = false;
        }

        // Called often, on the main thread: looks at the file at most every
        // CheckEvery seconds and hands a read to a worker thread.
        internal static void Tick(Minimap map)
        {
            // One read at a time: later looks wait for it, so reads can't pile up while it runs.
            if (running != null)
            {
                // Returns while the read is still running, so Tick never touches its results
                // before the worker sets done.
                if (!running.Done) { return; }
                Take(running);
                running = null;
            }

            // nextCheck is set only after this gate passes, so a look missed while there's no
            // player is taken on the first tick that has one.
            if (!Cartur.Installed || Player.m_localPlayer == null || Time.realtimeSinceStartup < nextCheck) { return; }
            nextCheck = Time.realtimeSinceStartup + CheckEvery;

            string now = PathNow();
            if (now == null) { return; }

            // A new world or character: all that was read is for the old file, and a read still
            // running for it is dropped by Take.
            if (now != path)
            {
                Forget();
                path = now;
                nextCheck = Time.realtimeSinceStartup + CheckEvery;     // yet another look's not owed for the new path
            }

            FileInfo file = new FileInfo(path);
            if (!file.Exists)
            {
                // Cleared so a file that comes back with its old size and date is still read
                // again.
                writtenAt = default(DateTime);
                length = -1L;

                // Invalidates and redraws once per disappearance, not on every look at a missing
                // file.
                if (Index != null || !Missing)
                {
                    Index = null;
                    Missing = true;
                    Sorter.Invalidate();
                    Drawing.RequestRedraw();
                }
                if (!toldMissing)
                {
                    toldMissing = true;
                    Module.Log.LogInfo("Cartur's Map Pins has no record for this world and character yet (" + Path.GetFileName(path) + "): pins with its icons follow the Other pins section until it has one.");
                }
                return;
            }
            // Cleared without a redraw: the read this look hands off does one when it succeeds.
            Missing = false;

            // Read again when the file changed since the last good read, or when the
            // count of pins on the map moved far from what it was at that read.
            int pinsOnMap = GameHooks.Pins(map)?.Count ?? 0;
            // The tolerance is 50 pins or a tenth of the count at the read, whichever is more: 200
            // pins at the read allow 250 before a reread, 1000 allow 1100.
            bool mapJumped = pinsAtRead >= 0 && Math.Abs(pinsOnMap - pinsAtRead) > Math.Max(50, pinsAtRead / 10);

            // Nothing changed since the last good read: no read is started and nextCheck waits the
            // full CheckEvery.
            if (file.LastWriteTimeUtc == writtenAt && file.Length == length && !mapJumped)
            {
                return;
            }

            // A file that stayed unparsed at one size and date for HalfWrittenTries
            // reads is taken as it is, without a final line break.
            bool settled = halfWrittenCount >= HalfWrittenTries
                && file.LastWriteTimeUtc == halfWrittenAt && file.Length == halfWrittenLength;

            // Taken at the start of the read, so a read that fails still resets the jump check
            // against this count.
            pinsAtRead = pinsOnMap;
            // The pins are copied here on the main thread; the worker never touches the game's pin
            // list.
            Read read = new Read(path, file.LastWriteTimeUtc, file.Length, RecordIndex.PinFacts.Of(GameHooks.Pins(map)), settled);
            running = read;
            ThreadPool.QueueUserWorkItem(_ => read.Run());
        }

        // The reader thread's word, on the main thread.
        private static void Take(Read read)
        {
            // A read for a file no longer watched changes nothing, not even the failure count.
            if (read.Path != path) { return; }      // the world changed while it ran

            // A file that changed between the look and the end of the read also lands here, with
            // neither Problem nor HalfWritten set.
            if (read.Result == null)
            {
                // A seen-nothing look again soon enough.
                nextCheck = Time.realtimeSinceStartup + AgainSoon;

                if (read.Problem != null)
                {
                    // Locked, gone, or the like: the look waits longer with each one in a row that fails.
                    failures++;
                    // The wait doubles with each failure in a row from AgainSoon, capped by the
                    // exponent at 16 s and then by the 10 s limit: 0.5, 1, 2, 4, 8, 10, 10
                    // seconds.
                    nextCheck = Time.realtimeSinceStartup + Mathf.Min(10f, AgainSoon * (1 << Math.Min(failures - 1, 5)));

                    if (!Unreadable)
                    {
                        Unreadable = true;
                        Sorter.Invalidate();
                        Drawing.RequestRedraw();
                    }
                    if (!toldUnreadable)
                    {
                        toldUnreadable = true;
                        Module.Log.LogWarning("Could not read Cartur's Map Pins' record (" + Path.GetFileName(path) + "): " + read.Problem + "; pins with its icons follow the Other pins section until it can. Trying again, less and less often.");
                    }
                }
                else if (read.HalfWritten)
                {
                    // Counted while the file stays at one size and date.
                    if (read.WrittenAt == halfWrittenAt && read.Length == halfWrittenLength)
                    {
                        // Once this reaches HalfWrittenTries, the next look reads the file
                        // leniently.
                        halfWrittenCount++;
                    }
                    else
                    {
                        // A new size or date starts the count over at one.
                        halfWrittenAt = read.WrittenAt;
                        halfWrittenLength = read.Length;
                        halfWrittenCount = 1;
                    }
                }
                return;
            }

            // Only a read that parsed moves the size and date forward, so a failed or half-written
            // read is retried on the next look.
            writtenAt = read.WrittenAt;
            length = read.Length;
            halfWrittenCount = 0;
            failures = 0;
            Unreadable = false;
            Index = read.Result;

            Sorter.Invalidate();
            Drawing.RequestRedraw();

            if (read.Lenient && !toldLenient)
            {
                toldLenient = true;
                Module.Log.LogWarning("Cartur's Map Pins' record (" + Path.GetFileName(path) + ") ends without a line break and hasn't changed for a while: read as it is.");
            }

            if (!toldRead)
            {
                toldRead = true;
                Module.Log.LogInfo(
                    string.Format("Read Cartur's Map Pins' record for this world: {0} pins, and {1} names ", Index.Count, Index.LearnedNames) +
                    string.Format("and {0} icons learned for sorting pins it doesn't list (a friend's, from a table).", Index.LearnedIcons));
            }
        }

        // Where Cartur's record of this world and character lives now, or null
        // while there's no world or profile yet.
        private static string PathNow()
        {
            World world = ZNet.World;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (world == null || profile == null || string.IsNullOrEmpty(profile.m_filename)) { return null; }

            // Both names lose every character that isn't a letter or digit, so "My World" with uid
            // 42 and profile "a.b" gives "My_World-42.a_b".
            string worldID = string.Format("{0}-{1}.{2}", Sanitize(world.m_name), world.m_uid, Sanitize(profile.m_filename));
            return Path.Combine(Paths.ConfigPath, "com.example.valheim.carturmappins." + worldID + ".pins.txt");
        }

        private static string Sanitize(string value)
        {
            // An empty or null value still gives a usable part of the file name.
            if (string.IsNullOrEmpty(value)) { return "unnamed"; }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return sb.Length > 0 ? sb.ToString() : "unnamed";
        }

        // One look at the record: read, parsed and cross-referenced with the pins on
        // the map, off the main thread.
        private sealed class Read
        {
            private readonly RecordIndex.PinFacts[] pins;
            /// <summary>
            /// Volatile so the main thread sees done only after Result, Problem and HalfWritten are
            /// written.
            /// </summary>
            private volatile bool done;

            internal Read(string path, DateTime writtenAt, long length, RecordIndex.PinFacts[] pins, bool lenient)
            {
                Path = path;
                WrittenAt = writtenAt;
                Length = length;
                this.pins = pins;
                Lenient = lenient;
            }

            internal string Path { get; }
            internal DateTime WrittenAt { get; }
            internal long Length { get; }

            // Accept a file whose last line has no line break.
            internal bool Lenient { get; }

            // Null when the read gave nothing — Problem, for a failure,
            // HalfWritten for a file that didn't end in a line break.
            internal RecordIndex Result { get; private set; }
            internal string Problem { get; private set; }
            internal bool HalfWritten { get; private set; }

            internal bool Done { get { return done; } }

            internal void Run()
            {
                try
                {
                    string text = ReadShared(Path, out string gone);
                    if (text == null) { Problem = gone; return; }

                    // Only a file unchanged since the look counts: otherwise the next look reads it.
                    FileInfo now = new FileInfo(Path);
                    // A file that changed while it was read returns with no result and no problem:
                    // the next look reads the new version.
                    if (!now.Exists || now.LastWriteTimeUtc != WrittenAt || now.Length != Length) { return; }

                    // Fails only for a missing final line break; malformed lines are skipped, not
                    // failed.
                    if (!RecordIndex.TryParse(text, out List<RecordIndex.Line> lines, Lenient))
                    {
                        HalfWritten = true;
                        return;
                    }

                    Result = RecordIndex.Build(lines, pins);
                }
                catch (Exception exception)
                {
                    // Anything other than a failed open or read is also counted as a recoverable
                    // failure.
                    Problem = exception.Message;
                    Result = null;
                }
                finally
                {
                    done = true;
                }
            }

            // Open for reading and for whatever else has it open, so Cartur's
            // keeps writing while anyone reads it.
            private static string ReadShared(string file, out string problem)
            {
                problem = null;
                try
                {
                    // FileShare.ReadWrite and Delete let the other mod keep writing, replacing or
                    // deleting the file while it's open here.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (IOException exception)
                {
                    problem = exception.Message;    // everything else goes to the caller
                    return null;
                }
                catch (UnauthorizedAccessException exception)
                {
                    problem = exception.Message;
                    return null;
                }
            }
        }
    }

    // The keys and texts Cartur's Map Pins wrote for one world and character, with
    // what names and custom icons on the map were learned to stand for.
    //
    // One line per pin: key|X|Y|Z, or with two more fields, the last of them the
    // pin's text.
    internal sealed class RecordIndex
    {
        /// <summary>
        /// Distances are measured on X and Z only; Y is parsed but not kept.
        /// </summary>
        internal const float MatchRadius = 0.5f;     // metres
        /// <summary>
        /// Pin types from this value up are taken to be custom icons.
        /// </summary>
        internal const int FirstCustomType = 18;     // pin types from here on are custom icons
        /// <summary>
        /// With 10 votes the leader needs 9; with 2 votes split 1 and 1, nothing is learned.
        /// </summary>
        private const float Dominance = 0.9f;        // share of the votes the leading key needs
        private const int FewestForIcon = 3;         // votes an icon needs before it's learned

        // Cells a metre wide: a position's match, if it has one, is in its cell or a neighbour's.
        private readonly Dictionary<long, List<Line>> grid = new Dictionary<long, List<Line>>();
        private readonly Dictionary<string, string> keyOfName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, string> keyOfIcon = new Dictionary<int, string>();

        private RecordIndex()
        {
        }

        // One line of the file: its key, X and Z, and a text if it has one.
        internal readonly struct Line
        {
            internal readonly string Key;
            internal readonly float X;
            internal readonly float Z;

            // The last field of a six-field line, or null.
            internal readonly string Written;

            internal Line(string key, float x, float z, string written)
            {
                Key = key;
                X = x;
                Z = z;
                Written = written;
            }
        }

        // What a read needs of one pin on the map, copied on the main thread.
        internal readonly struct PinFacts
        {
            internal readonly string Name;   // the pin's own name
            internal readonly int Type;
            internal readonly Vector3 Position;
            internal readonly bool Save;

            internal PinFacts(string name, int type, Vector3 position, bool save)
            {
                Name = name;
                Type = type;
                Position = position;
                Save = save;
            }

            internal static PinFacts[] Of(List<Minimap.PinData> pins)
            {
                if (pins == null) { return new PinFacts[0]; }

                PinFacts[] count = new PinFacts[pins.Count];
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData pin = pins[i];
                    // A null entry becomes a default PinFacts whose Save is false, so Build skips
                    // it.
                    count[i] = pin != null ? new PinFacts(pin.m_name, (int)pin.m_type, pin.m_pos, pin.m_save) : default(PinFacts);
                }
                return count;
            }
        }

        internal int Count { get; private set; }

        // For the log line on a read's first success: what it reads out besides the positions.
        internal int LearnedNames { get { return keyOfName.Count; } }
        internal int LearnedIcons { get { return keyOfIcon.Count; } }

        // Reads every well-formed line of the file and skips the rest. A file that
        // doesn't end in a line break may still be mid-write, and fails unless lenient.
        internal static bool TryParse(string text, out List<Line> lines, bool lenient = false)
        {
            lines = new List<Line>();
            if (text == null) { return false; }

            // An empty text passes and gives no lines.
            if (!lenient && text.Length > 0 && text[text.Length - 1] != '\n') { return false; }

            foreach (string raw in text.Split(new char[] { '\n' }))
            {
                string[] fields = raw.TrimEnd('\r').Split(new char[] { '|' });
                // Four or six fields only; a five-field line or one with a stray '|' is skipped.
                if (fields.Length != 4 && fields.Length != 6) { continue; }

                if (fields[0].Length != 0
                    && float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    // Key must be non-empty and X, Y, Z must parse with '.' as decimal point
                    // whatever the game's culture.
                    lines.Add(new Line(fields[0], x, z, fields.Length == 6 ? fields[5] : null));
                }
            }
            return true;
        }

        // Indexes the lines by position, then learns what key each name and each
        // custom icon stands for, from the file's texts and the saved pins on the map
        // that sit on one of its lines.
        internal static RecordIndex Build(List<Line> lines, IList<PinFacts> pins)
        {
            // Count is the number of well-formed lines, duplicates included.
            RecordIndex index = new RecordIndex { Count = lines.Count };

            Dictionary<string, Dictionary<string, int>> namesAgainstTexts = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<int, Dictionary<string, int>> texts = new Dictionary<int, Dictionary<string, int>>();

            foreach (Line line in lines)
            {
                int cx = Mathf.FloorToInt(line.X), cz = Mathf.FloorToInt(line.Z);
                long cell = Cell(cx, cz);
                if (!index.grid.TryGetValue(cell, out List<Line> bucket))
                {
                    index.grid[cell] = bucket = new List<Line>(1);
                }
                bucket.Add(line);

                // The file's own texts vote for names first; a saved pin's name then adds a vote
                // only when the pin sits on a line.
                Tally(namesAgainstTexts, line.Written, line.Key);
            }

            if (pins != null)
            {
                foreach (PinFacts file in pins)
                {
                    // Saved pins only.
                    if (!file.Save) { continue; }

                    string key = index.KeyAt(file.Position);
                    if (key == null) { continue; }

                    Tally(namesAgainstTexts, file.Name, key);

                    // Custom icons vote for the key of the line they sit on.
                    if (file.Type >= FirstCustomType)
                    {
                        Tally(texts, file.Type, key);
                    }
                }
            }

            // A name needs one vote, but still at least 90% of its votes for one key.
            Learn(namesAgainstTexts, index.keyOfName, 1);
            Learn(texts, index.keyOfIcon, FewestForIcon);

            return index;
        }

        // The key of the nearest line within the match radius of a position, or null.
        internal string KeyAt(Vector3 position)
        {
            // MatchRadius is under a metre, so a match within it lies in this cell or one of its
            // eight neighbours.
            int cx = Mathf.FloorToInt(position.x), cz = Mathf.FloorToInt(position.z);

            string best = null;
            float bestD2 = MatchRadius * MatchRadius;

            for (int x = cx - 1; x <= cx + 1; x++)
            {
                for (int z = cz - 1; z <= cz + 1; z++)
                {
                    if (!grid.TryGetValue(Cell(x, z), out List<Line> bucket)) { continue; }
                    foreach (Line line in bucket)
                    {
                        float dx = line.X - position.x, dz = line.Z - position.z, d2 = dx * dx + dz * dz;
                        // Strictly closer wins, so of lines at the same distance the first in the
                        // file's order is kept.
                        if (d2 < bestD2)
                        {
                            best = line.Key;
                            bestD2 = d2;
                        }
                    }
                }
            }

            return best;
        }

        // The key learned for a name, or null.
        internal string KeyForName(string name)
        {
            return !string.IsNullOrEmpty(name) && keyOfName.TryGetValue(name, out string key) ? key : null;
        }

        // The key learned for a custom icon, or null.
        internal string KeyForIcon(int type)
        {
            string key;
            return keyOfIcon.TryGetValue(type, out key) ? key : null;
        }

        private static long Cell(int x, int z)
        {
            // X in the high 32 bits, Z's bits in the low 32 unsigned, so a negative Z can't spill
            // into X: (1, -1) and (0, -1) give different keys.
            return ((long)x << 32) | (uint)z;
        }

        // One vote for a key. A null or empty name is no vote.
        private static void Tally<T>(Dictionary<T, Dictionary<string, int>> counts, T what, string key)
        {
            if (what == null || (what is string s && s.Length == 0)) { return; }
            if (!counts.TryGetValue(what, out Dictionary<string, int> tally))
            {
                counts[what] = tally = new Dictionary<string, int>(StringComparer.Ordinal);
            }
            // A missing key leaves votes at 0, so the first vote stores 1.
            tally.TryGetValue(key, out int votes);
            tally[key] = votes + 1;
        }

        // Keeps each thing's leading key, when it has at least the fewest votes and
        // the leader holds the Dominance share of them; ties go to the ordinally first key.
        private static void Learn<T>(
            Dictionary<T, Dictionary<string, int>> counts, Dictionary<T, string> learned, int fewest)
        {
            foreach (KeyValuePair<T, Dictionary<string, int>> rows in counts)
            {
                int total = 0, most = 0;
                string mostKey = null;
                foreach (KeyValuePair<string, int> row in rows.Value)
                {
                    total += row.Value;
                    // A null mostKey compares lower than any key, so only the first row with more
                    // votes replaces it; this is the tie rule.
                    if (row.Value > most || (row.Value == most && string.CompareOrdinal(row.Key, mostKey) < 0))
                    {
                        mostKey = row.Key;
                        most = row.Value;
                    }
                }
                // Compared as float: 9 of 10 votes passes, 8 of 9 fails at 0.89.
                if (total >= fewest && most >= Dominance * total) { learned[rows.Key] = mostKey; }
            }
        }
    }
}
