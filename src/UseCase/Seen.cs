using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UseCase;

/// <summary>
/// What each character has *seen*: an altar, or a door asking for a key.  Remembered in a text
/// file in <see cref="Folder"/>, one line per character and place, appended only when one of
/// those is seen that was not there before.
/// </summary>
internal static class Seen
{
    internal const string FileName = "obtetia.usecase.seen.txt";

    /// <summary>What has been seen, one line per character and place.</summary>
    private static readonly HashSet<string> lines = new HashSet<string>(StringComparer.Ordinal);

    private static string path;
    private static bool read;
    private static bool readFailed;

    /// <summary>The folder the file is kept in.</summary>
    internal static string Folder;

    /// <summary>Bumped when something is seen, so a panel drawn from the old copy is drawn again.</summary>
    internal static int Version { get; private set; }

    /// <summary>
    /// Whether a character has seen this place.
    /// </summary>
    internal static bool HasSeen(string character, string key)
    {
        Load();
        return !string.IsNullOrEmpty(key) && lines.Contains(Line(character, key));
    }

    /// <summary>
    /// Remembers that the character has seen an altar or a door, appending one line to the
    /// file the first time and bumping <see cref="Version"/>.
    /// </summary>
    /// <param name="character">A player's name; empty when nobody is logged in.</param>
    /// <param name="key">The key of the place.</param>
    /// <param name="warn">What to say when a new line cannot be written; the value is remembered
    /// for the rest of the run regardless.</param>
    internal static bool Learn(string character, string key, Action<string> warn)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(character)) return false;
        Load();

        // A line already known returns false, so the file never gets the same line twice.
        if (!lines.Add(Line(character, key))) return false;
        Version++;
        // Remembered in memory even when the file can't be used, but nothing is written then.
        if (readFailed || path == null) return true;

        try
        {
            File.AppendAllText(path, Line(character, key) + Environment.NewLine);
        }
        catch (Exception e)
        {
            // After one write fails no more are tried this run, so the warning is given once.
            readFailed = true;
            warn?.Invoke("Couldn't write " + FileName + ", so the altars and doors seen now are remembered only until the game closes: " + e.Message);
        }

        return true;
    }

    /// <summary>
    /// Forgets what was read, so that <see cref="Load"/> reads the file again.
    /// </summary>
    internal static void Reset()
    {
        lines.Clear();
        read = false;
        readFailed = false;
        path = null;
        Version++;
    }

    /// <summary>Reads the file once: a line per place already seen, the character first.</summary>
    private static void Load()
    {
        if (read) return;
        // Set before reading, so a failed read is not retried until Reset.
        read = true;

        if (string.IsNullOrEmpty(Folder)) { readFailed = true; return; }
        path = Path.Combine(Folder, FileName);

        try
        {
            if (File.Exists(path))
                foreach (var each in File.ReadAllLines(path).Where(each => each.Contains('\t')))
                    lines.Add(each.Trim('\r', '\n'));
        }
        catch (Exception) { readFailed = true; }
    }

    /// <summary>
    /// Tab separates the two, so a character name with a tab in it would not read back the same.
    /// </summary>
    private static string Line(string character, string key) { return character + '\t' + key; }
}
