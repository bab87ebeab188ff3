using System;
using System.Collections.Generic;
using System.Text;

namespace MapViewRules
{
    /// <summary>How text is read: into a comparable form, into a readable one.</summary>
    internal static class Words
    {
        /// <summary>A signature carries each word once, lower-cased and sorted, so "My Base, my BASE!" and "base my" are the same.</summary>
        internal static string Signature(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            List<string> found = new List<string>();
            StringBuilder current = new StringBuilder();
            foreach (char one in text)
            {
                // Any character that is not a letter or digit ends a word, so digits stay part of
                // words and punctuation vanishes.
                if (char.IsLetterOrDigit(one)) current.Append(char.ToLowerInvariant(one));
                else if (current.Length > 0) { found.Add(current.ToString()); current.Clear(); }
            }
            if (current.Length > 0) found.Add(current.ToString());
            // Ordinal sorting puts duplicate words next to each other, so comparing with the
            // previous word is enough to drop them.
            found.Sort(StringComparer.Ordinal);
            StringBuilder signature = new StringBuilder();
            string last = null;
            foreach (string word in found)
            {
                if (word == last) continue;
                if (signature.Length > 0) signature.Append(' ');
                signature.Append(word); last = word;
            }
            return signature.ToString();
        }

        /// <summary>A signature reads as the row it stands for: "armpit lad" becomes "Armpit Lad".</summary>
        internal static string Title(string name)
        {
            StringBuilder title = new StringBuilder(name?.Length ?? 0);
            bool inWord = false;
            foreach (char one in name ?? string.Empty)
            {
                // Punctuation and spaces only mark word breaks. Runs of them become a single
                // space.
                if (!char.IsLetterOrDigit(one)) { inWord = false; continue; }
                if (!inWord && title.Length > 0) title.Append(' ');
                title.Append(inWord ? char.ToLowerInvariant(one) : char.ToUpperInvariant(one));
                inWord = true;
            }
            return title.ToString();
        }

        /// <summary>The most names a list keeps.</summary>
        internal const int MostOverrides = 40;
        private const int LongestName = 60;

        /// <summary>
        /// Names separated by new lines, commas or semicolons; names with the same signature are kept once.
        /// </summary>
        internal static List<string> ParseList(string text)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(text)) return names;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string piece in text.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = Clean(piece);
                string signature = Signature(name);
                // Names with no letters or digits are dropped. A later name with the same
                // signature is dropped, so the first spelling is kept.
                if (signature.Length == 0 || !seen.Add(signature)) continue;
                names.Add(name);
                // Names after the 40th are ignored.
                if (names.Count == MostOverrides) break;
            }
            return names;
        }

        /// <summary>Letters, digits, spaces and the punctuation names are written with; nothing that could break the list around them.</summary>
        private static string Clean(string raw)
        {
            StringBuilder kept = new StringBuilder();
            bool spaced = false;
            foreach (char one in raw)
            {
                // A whitespace run becomes one space, added only before the next kept character,
                // so leading and trailing spaces never appear.
                if (char.IsWhiteSpace(one)) { spaced = kept.Length > 0; continue; }
                if (one == '=' || one == '\'' || one == '"' || one == '[' || one == ']' || one == '\\' || char.IsControl(one)) continue;
                if (spaced) { kept.Append(' '); spaced = false; }
                kept.Append(one);
            }
            string name = kept.ToString();
            // A name cut at 60 characters has its trailing whitespace trimmed.
            return name.Length <= LongestName ? name : name.Substring(0, LongestName).TrimEnd(System.Array.Empty<char>());
        }
    }
}
