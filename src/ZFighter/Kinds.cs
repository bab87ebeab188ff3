/*
 * Sorts building pieces by their usage bit flags and by words in their prefab names: a rank for
 * ordering kinds, the axis a slanted piece runs across, and whether it slopes at all. NameList
 * keeps a setting's comma-separated names as a lowercase set, and parses again only when the
 * setting's text differs from the text it last parsed.
 */
using System;
using System.Collections.Generic;

namespace ZFighter
{
    internal static class Kinds
    {
        internal const int Floor = 8;
        internal const int Wall = 16;
        internal const int Roof = 32;
        internal const int Architecture = 64;
        internal const int Stairs = 131072;
        internal const int Doors = 262144;

        /// <summary>
        /// The first flag found decides, in a fixed order that puts stairs ahead of architecture
        /// even though the stairs bit is higher. For example, usage 48 (wall and roof) gives 1, and
        /// usage with none of these flags gives 6.
        /// </summary>
        internal static int Rank(int usage)
        {
            if ((usage & Floor) != 0) return 0;
            if ((usage & Wall) != 0) return 1;
            if ((usage & Roof) != 0) return 2;
            if ((usage & Stairs) != 0) return 3;
            if ((usage & Architecture) != 0) return 4;
            if ((usage & Doors) != 0) return 5;
            return 6;
        }

        private static readonly string[] AngleWords = { "_26", "_45", "_67" };

        // The axis a slanted piece runs across, read from its name; -1 when the name tells none
        internal static int AcrossAxis(string prefabName)
        {
            string n = (prefabName ?? string.Empty).ToLowerInvariant();
            // This check runs before the plain "roof" test, so a name containing wall_roof gets -1
            // rather than 0.
            if (n.Contains("corner") || n.Contains("_top") || n.Contains("wall_roof")) return -1;
            if (n.Contains("roof")) return 0;
            // An angled name counts only with beam, log, wall or pole in it, and then gives axis
            // 2; an angled name without any of these falls through to -1.
            foreach (string w in AngleWords)
                if (n.Contains(w) && (n.Contains("beam") || n.Contains("log") || n.Contains("wall") || n.Contains("pole"))) return 2;
            return -1;
        }

        private static readonly string[] SlantedWords = { "roof", "stair", "_26", "_45", "_67", "arch", "ramp", "slope" };

        // Roofs, and pieces whose name says they slope
        internal static bool Slanted(string prefabName, int usage)
        {
            if ((usage & Roof) != 0) return true;
            string n = (prefabName ?? string.Empty).ToLowerInvariant();
            foreach (string w in SlantedWords)
                if (n.Contains(w)) return true;
            return false;
        }
    }

    // Comma-separated names from a setting, parsed again whenever the text changes; matching lowercases both sides.
    internal sealed class NameList
    {
        private readonly Func<string> source;
        private string parsedFrom;
        private HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

        internal NameList(Func<string> source) { this.source = source; }

        internal string Text => source() ?? string.Empty;

        internal bool Has(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string text = Text;
            // parsedFrom starts null and Text is never null, so the first call always parses;
            // after that a parse happens only when the text changes.
            if (!string.Equals(text, parsedFrom, StringComparison.Ordinal)) { names = Parse(text); parsedFrom = text; }
            return names.Contains(name.ToLowerInvariant());
        }

        internal static HashSet<string> Parse(string text)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            string[] parts = (text ?? string.Empty).Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string trimmedLowered = parts[i].Trim().ToLowerInvariant();
                if (trimmedLowered.Length > 0) result.Add(trimmedLowered);
            }
            return result;
        }
    }
}
