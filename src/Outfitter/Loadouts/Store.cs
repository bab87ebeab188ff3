using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// The saved loadouts, kept where "Where loadouts are kept" says: with the character (in its own data, so they
    /// go with it to every world) or in a file on this PC. A place written by a newer Outfitter, or that can't be
    /// read, is shown but never written over.
    /// </summary>
    internal static class Store
    {
        /// <summary>The most loadouts one list holds.</summary>
        internal const int Most = 100;

        /// <summary>The key a character keeps its loadouts under, and the file's name on this PC.</summary>
        internal const string CharacterKey = Module.Guid + ".loadouts";
        internal const string FileName = Module.Guid + ".loadouts.txt";

        private static readonly List<Loadout> loadouts = new List<Loadout>();
        private static readonly Random random = new Random();
        private static Player readFor;
        private static KeptWhere? readFrom;
        private static bool warnedSkipped;

        /// <summary>Goes up at every change, and when the list is read again.</summary>
        internal static int Version { get; private set; }

        internal static IReadOnlyList<Loadout> All => loadouts;

        internal static bool Writable { get; private set; }

        internal static string WhyNotWritable { get; private set; } = "Your loadouts aren't there yet: no character is playing.";

        internal static string WhyNotSaved { get; private set; } = string.Empty;

        internal static bool Full => loadouts.Count >= Most;

        internal static string FullWords => "Outfitter keeps at most " + Most + " loadouts: delete one first.";

        /// <summary>Where the file on this PC is.</summary>
        internal static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

        /// <summary>Reads the list again when the character or the place changes.</summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            KeptWhere where = Settings.Kept != null ? Settings.Kept.Value : KeptWhere.WithTheCharacter;
            if (player == readFor && where == readFrom) return;
            readFor = player;
            readFrom = where;
            Read(player, where);
        }

        internal static Loadout Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Loadout loadout in loadouts) if (loadout.Id == id) return loadout;
            return null;
        }

        /// <summary>An id no loadout in the list has.</summary>
        internal static string NewId()
        {
            string id;
            do id = Loadout.NewId(random); while (Find(id) != null);
            return id;
        }

        /// <summary>Keeps a copy of the loadout, in place of the one with its id or at the end; false, with WhyNotSaved, when it can't.</summary>
        internal static bool Save(Loadout loadout)
        {
            Tick();
            if (loadout == null || !Loadout.IsId(loadout.Id)) return Refuse("the loadout has no id Outfitter can keep.");
            if (!Writable) return Refuse(WhyNotWritable);
            int at = loadouts.FindIndex(each => each.Id == loadout.Id);
            if (at < 0 && Full) return Refuse(FullWords);
            Loadout kept = loadout.Clone();
            kept.Name = Text.Plain(kept.Name, 40);
            if (kept.Name.Length == 0) kept.Name = "Loadout";
            List<Loadout> before = new List<Loadout>(loadouts);
            if (at < 0) loadouts.Add(kept);
            else loadouts[at] = kept;
            return Written(before);
        }

        internal static bool Delete(string id)
        {
            Tick();
            int at = loadouts.FindIndex(each => each.Id == id);
            if (at < 0 || !Writable) return false;
            List<Loadout> before = new List<Loadout>(loadouts);
            loadouts.RemoveAt(at);
            return Written(before);
        }

        /// <summary>Moves a loadout to another place in the list.</summary>
        internal static bool Move(string id, int index)
        {
            Tick();
            int at = loadouts.FindIndex(each => each.Id == id);
            if (at < 0 || index < 0 || index >= loadouts.Count || !Writable) return false;
            if (at == index) return true;
            List<Loadout> before = new List<Loadout>(loadouts);
            Loadout moving = loadouts[at];
            loadouts.RemoveAt(at);
            loadouts.Insert(index, moving);
            return Written(before);
        }

        private static bool Refuse(string why)
        {
            WhyNotSaved = why;
            return false;
        }

        /// <summary>Writes the list to its place; when that fails, the list goes back to <paramref name="before"/>.</summary>
        private static bool Written(List<Loadout> before)
        {
            try
            {
                Write(LoadoutText.Write(loadouts));
            }
            catch (Exception error)
            {
                loadouts.Clear();
                loadouts.AddRange(before);
                Module.Warn("Outfitter's loadouts couldn't be written: " + error.Message);
                return Refuse("your loadouts couldn't be written (" + error.Message + ").");
            }
            WhyNotSaved = string.Empty;
            Version++;
            return true;
        }

        private static void Write(string text)
        {
            if (readFrom == KeptWhere.OnThisPC)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, text);
                return;
            }
            if (readFor == null) throw new InvalidOperationException("no character is playing");
            readFor.m_customData[CharacterKey] = text;
        }

        private static void Read(Player player, KeptWhere where)
        {
            loadouts.Clear();
            Version++;
            string text = null;
            string place = where == KeptWhere.OnThisPC ? FilePath : "your character";
            if (where == KeptWhere.WithTheCharacter)
            {
                if (player == null)
                {
                    Writable = false;
                    WhyNotWritable = "Your loadouts aren't there yet: no character is playing.";
                    return;
                }
                player.m_customData.TryGetValue(CharacterKey, out text);
            }
            else
            {
                try
                {
                    if (File.Exists(FilePath)) text = File.ReadAllText(FilePath);
                }
                catch (Exception error)
                {
                    Writable = false;
                    WhyNotWritable = "Your loadouts in " + place + " couldn't be read (" + error.Message + "): nothing is saved until they can be.";
                    return;
                }
            }
            ReadLoadouts read = LoadoutText.Read(text);
            loadouts.AddRange(read.Loadouts);
            Writable = read.Readable;
            WhyNotWritable = read.Readable ? string.Empty
                : read.NewerVersion
                    ? "Your loadouts in " + place + " were saved by a newer Outfitter: this one can't open them, and saves nothing so as not to write over them."
                    : "Your loadouts in " + place + " can't be read: Outfitter saves nothing so as not to write over them.";
            if (read.Skipped > 0 && !warnedSkipped)
            {
                warnedSkipped = true;
                Module.Warn(read.Skipped + " lines of your loadouts in " + place + " couldn't be read and were left out.");
            }
        }
    }
}
