using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BepInEx;

using UnityEngine;
using UnityEngine.UI;

namespace DrareVex.ItemMarks
{
    /// <summary>
    /// The ring around a slot that holds a marked item: one sprite, made once, shown on a child of the slot while its item is marked and hidden otherwise.
    /// </summary>
    internal static class MarkBorder
    {
        private static Sprite sprite;

        internal const int Size = 16;
        internal const int Ring = 2;

        // Where the ring sits inside the slot: the distance from the slot's edges, in pixels, and how much further in each kind's ring sits, so two rings on one slot don't cover each other.
        internal const float Inset = 1f;

        /// <summary>
        /// With Inset 1 and 3 per kind, place 0 sits 1 pixel in and place 1 sits 4 pixels in.
        /// </summary>
        internal const float InsetPerKind = 3f;

        internal static Sprite Sprite
        {
            get { return sprite != null ? sprite : (sprite = Make()); }
        }

        // The ring sprite: a white ring in a clear 16px texture, sliced so it stretches to any slot's size.
        private static Sprite Make()
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "DrareVex_ItemMarks_Ring", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels(Pixels());
            texture.Apply(false, true);
            // The border of 3 keeps the 2-pixel ring plus one clear pixel in the corners so
            // slicing doesn't stretch the ring's thickness.
            const float slice = Ring + 1;
            Sprite made = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            made.name = texture.name;
            // HideAndDontSave keeps the sprite alive across scene loads, so it is made only once
            // per run.
            made.hideFlags = HideFlags.HideAndDontSave;
            return made;
        }

        // The ring's pixels: white within Ring pixels of the edge, clear inside.
        internal static Color[] Pixels()
        {
            Color[] pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // The distance to the nearest edge: with Size 16, pixel x 1 is 1 from the left
                    // edge and white, x 2 is clear.
                    int edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(Size - 1 - x, Size - 1 - y));
                    pixels[y * Size + x] = edge < Ring ? Color.white : Color.clear;
                }
            }
            return pixels;
        }

        // Shows the named ring on the cell in the given colour, making it on first use, or hides it when the item isn't marked; the colour is only set when it changed.
        internal static void Show(Transform cell, string name, int place, bool on, Color colour)
        {
            // Rings are found by name under the slot, so the object name is the only link between
            // a kind and its ring.
            Transform found = cell.Find(name);
            if (!on)
            {
                if (found != null && found.gameObject.activeSelf) found.gameObject.SetActive(false);
                return;
            }

            Image ring;
            if (found == null)
            {
                GameObject made = new GameObject(name, typeof(RectTransform), typeof(Image));
                RectTransform rect = (RectTransform)made.transform;
                rect.SetParent(cell, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                // The offsets are set only when the ring is made; a place changed later doesn't
                // move an existing ring.
                float inset = Inset + place * InsetPerKind;
                rect.offsetMin = new Vector2(inset, inset);
                rect.offsetMax = new Vector2(-inset, -inset);
                ring = made.GetComponent<Image>();
                ring.sprite = Sprite;
                ring.type = Image.Type.Sliced;
                ring.fillCenter = false;
                // The ring doesn't catch clicks, so the slot beneath still takes them.
                ring.raycastTarget = false;
                // Drawn last among the slot's children, so the ring sits over the icon.
                rect.SetAsLastSibling();
            }
            else
            {
                ring = found.GetComponent<Image>();
                if (!found.gameObject.activeSelf) found.gameObject.SetActive(true);
            }
            if (ring != null && ring.color != colour) ring.color = colour;
        }
    }

    /// <summary>
    /// A kind of mark's own list, kept as a plain text file in BepInEx/config (one item name per line, # for notes). Changes made outside the game are seen too: the file is checked again at most once a second while something needs it, and at once before a change is made or a list is taken in.
    /// </summary>
    internal sealed class MarkList
    {
        internal MarkList(string kind, string about)
        {
            Kind = kind;
            this.about = about;
        }

        internal string Kind { get; }

        internal string FilePath
        {
            // Each kind has its own file in the folder Folder gives; changing Folder moves every
            // list.
            get { return Path.Combine(Folder(), "obtetia.marks." + Kind + ".txt"); }
        }

        // Reads now if the check is due, and says whether it could: a file that exists but can't be read (locked, half-written in another program) is left alone.
        internal bool Readable
        {
            get
            {
                Refresh();
                return !readFailed;
            }
        }

        internal int Count
        {
            get
            {
                Refresh();
                return names.Count;
            }
        }

        // A copy, so whoever is reading it has its own list while the game is running.
        internal IEnumerable<string> Names
        {
            get
            {
                Refresh();
                return names.ToList();
            }
        }

        internal bool Has(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && Has(item.m_shared.m_name);
        }

        internal bool Has(string name)
        {
            Refresh();
            return name != null && names.Contains(name);
        }

        internal bool Toggle(string name)
        {
            bool unused;
            return Toggle(name, out unused);
        }

        // Marks or unmarks the name and writes the file at once, undoing the change when it couldn't be saved; returns whether the name is marked afterwards.
        internal bool Toggle(string name, out bool saved)
        {
            Refresh(true);
            if (readFailed)
            {
                ZLog.LogWarning("[QoL Mods item marks] " + Path.GetFileName(FilePath) + " couldn't be read, so the change wasn't saved (it would have lost the marks in it).");
                saved = false;
                // Nothing changes on an unreadable file, and the current state is returned with
                // saved false.
                return names.Contains(name);
            }

            bool marked = !names.Contains(name);
            if (marked)
            {
                names.Add(name);
            }
            else
            {
                names.Remove(name);
            }

            saved = Save();
            if (!saved)
            {
                // The set is put back as it was, so memory never holds a mark the file lacks.
                if (marked)
                {
                    names.Remove(name);
                }
                else
                {
                    names.Add(name);
                }
                return !marked;
            }
            return marked;
        }

        // Takes the names from another list file into this one, once per source; the other file is left where it is. Notes and empty lines are skipped. The source is remembered in this list's own file. Returns the number of names added, or -1 when nothing was taken (already taken, no file, unreadable, or not saved).
        internal int Import(string otherFile, string source)
        {
            Refresh(true);
            // The check is made after a forced read, so a source recorded by an edit outside the
            // game is honoured.
            if (imported.Contains(source)) return -1;
            if (!File.Exists(otherFile) || readFailed) return -1;

            string[] lines;
            try
            {
                lines = File.ReadAllLines(otherFile);
            }
            catch (Exception error)
            {
                ZLog.LogWarning("[QoL Mods item marks] " + Path.GetFileName(otherFile) + " couldn't be read, so it wasn't taken in: " + error.Message);
                return -1;
            }

            int added = 0;
            foreach (string line in lines)
            {
                string name = line.Trim();
                if (name.Length == 0 || name.StartsWith("#")) continue;
                // Names already present don't count toward the number added.
                if (names.Add(name)) added++;
            }
            imported.Add(source);
            // When the save fails the source is dropped again, so a later import can try once
            // more; the names added stay in memory.
            if (!Save())
            {
                imported.Remove(source);
                return -1;
            }
            return added;
        }

        internal bool Imported(string source)
        {
            Refresh();
            return imported.Contains(source);
        }

        /// <summary>
        /// These hooks can be replaced, so reads, time and the folder can be swapped without the
        /// file system or the game clock.
        /// </summary>
        internal static Func<string> Folder = () => Paths.ConfigPath;
        internal static Func<float> Clock = () => UnityEngine.Time.realtimeSinceStartup;
        internal static Func<string, string[]> ReadLines = File.ReadAllLines;
        internal static Func<string, DateTime> LastWrite = File.GetLastWriteTimeUtc;

        private const string ImportedNote = "# imported: ";
        internal const float CheckEvery = 1f;

        private readonly string about;
        private readonly List<string> imported = new List<string>();
        private HashSet<string> names = new HashSet<string>();
        private bool loaded;
        private bool readFailed;
        private DateTime stamp;
        // The timer starts in the past, so the first use reads the file.
        private float checkedAt = float.NegativeInfinity;

        // Reads the file again when at least CheckEvery has passed since the last check, or at once when forced, but only if its write time changed or the last read failed.
        private void Refresh(bool force = false)
        {
            float now = Clock();
            // Until a first load succeeds or fails, every call checks the file regardless of the
            // timer.
            if (loaded && !force && now - checkedAt < CheckEvery) return;
            checkedAt = now;

            string path = FilePath;
            DateTime date;
            try
            {
                date = File.Exists(path) ? LastWrite(path) : default(DateTime);
            }
            catch (Exception error)
            {
                // A write time that can't be read after the first load is ignored and the names in
                // memory are kept.
                if (!loaded) Failed(path, error);
                return;
            }

            // An unchanged write time skips the read, so a file rewritten within the same
            // timestamp tick is missed.
            if (loaded && !readFailed && date == stamp) return;
            Load(path, date);
        }

        // Resets to empty when there's no file to read; on a read error the previous names stay in place (and the file isn't written over, since the error bit is set).
        private void Load(string path, DateTime date)
        {
            if (File.Exists(path))
            {
                try
                {
                    HashSet<string> loadedNames = new HashSet<string>();
                    List<string> loadedImported = new List<string>();
                    foreach (string line in ReadLines(path))
                    {
                        string name = line.Trim();
                        // The imported note is matched without its trailing space, so "#
                        // imported:x" also counts as a source.
                        if (name.StartsWith(ImportedNote.Trim()))
                        {
                            loadedImported.Add(name.Substring(ImportedNote.Trim().Length).Trim());
                        }
                        else if (name.Length > 0 && !name.StartsWith("#"))
                        {
                            loadedNames.Add(name);
                        }
                    }
                    // The new names replace the old only after the whole file was read, so a read
                    // that throws midway leaves the old ones intact.
                    names = loadedNames;
                    imported.Clear();
                    imported.AddRange(loadedImported);
                    stamp = date;
                    loaded = true;
                    readFailed = false;
                }
                catch (Exception error)
                {
                    Failed(path, error);
                }
            }
            else
            {
                names = new HashSet<string>();
                imported.Clear();
                stamp = default(DateTime);
                loaded = true;
                readFailed = false;
            }
        }

        private void Failed(string path, Exception error)
        {
            if (!readFailed)
            {
                ZLog.LogWarning("[QoL Mods item marks] " + Path.GetFileName(path) + " couldn't be read (" + error.Message + "); it is left as it is and read again in a moment.");
            }
            readFailed = true;
            // Marked loaded so the timer applies, and the file is tried again on the next due
            // check.
            loaded = true;
        }

        // Writes the file straight away, through a temporary one moved over it, so a game killed while it runs can't leave a half-written file behind. The stamp is taken after the move, so the next Refresh doesn't read back its own change. Returns whether the file was saved.
        private bool Save()
        {
            // A file that was there but couldn't be read must not be written over: it is read again first, and the change is dropped if it still can't be.
            if (readFailed)
            {
                Refresh(true);
                if (readFailed)
                {
                    ZLog.LogWarning("[QoL Mods item marks] " + Path.GetFileName(FilePath) + " couldn't be read, so the change wasn't saved (it would have lost the marks in it).");
                    return false;
                }
            }

            string path = FilePath;
            List<string> lines = new List<string> { "# telsalix's QoL Pack: " + about, "# One item per line, by the game's own name for it (such as $item_wood). Lines starting with # are notes." };
            foreach (string name in imported) lines.Add(ImportedNote + name);
            // Names are written in ordinal order, so the file's order doesn't depend on the hash
            // set's.
            lines.AddRange(names.OrderBy(name => name, StringComparer.Ordinal));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporary = path + ".new";
                File.WriteAllLines(temporary, lines);
                if (File.Exists(path))
                {
                    // File.Replace swaps the temporary file in over the existing one; Move is only
                    // for a first save.
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
                // Taking the write time after the move lets Refresh treat the saved file as
                // already read.
                stamp = File.GetLastWriteTimeUtc(path);
                checkedAt = Clock();
                return true;
            }
            catch (Exception error)
            {
                ZLog.LogWarning("[QoL Mods item marks] " + Path.GetFileName(path) + " couldn't be saved: " + error.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// One kind of mark: its list, where its ring sits in the slot, and the settings that say when it marks, which modifier it takes, whether and in which colour its rings are drawn, whether it works in chests, and what to do after an item was marked or unmarked.
    /// </summary>
    internal sealed class MarkUser
    {
        private readonly Func<bool> isOn;
        private readonly Action<string, Action> guard;

        internal MarkUser(
            string name,
            MarkList list,
            int place,
            Func<bool> isOn,
            Action<string, Action> guard,
            Func<KeyCode> modifier,
            Func<bool> borders,
            Func<Color> colour,
            Func<bool> inChests,
            Action<ItemDrop.ItemData, bool, bool> toggled)
        {
            Name = name;
            List = list;
            Place = place;
            this.isOn = isOn;
            this.guard = guard;
            Modifier = modifier;
            Borders = borders;
            Colour = colour;
            InChests = inChests;
            Toggled = toggled;
        }

        internal string Name { get; }
        internal MarkList List { get; }
        internal int Place { get; }
        internal Func<KeyCode> Modifier { get; }
        internal Func<bool> Borders { get; }
        internal Func<Color> Colour { get; }
        internal Func<bool> InChests { get; }
        internal Action<ItemDrop.ItemData, bool, bool> Toggled { get; }
        /// <summary>
        /// Read each time, so switching the setting takes effect on the next click or draw.
        /// </summary>
        internal bool IsOn { get { return isOn(); } }
        internal void Guard(string task, Action work) { guard(task, work); }
    }
}
