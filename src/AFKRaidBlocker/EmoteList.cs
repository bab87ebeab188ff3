using System;
using System.Collections.Generic;

namespace AFKRaidBlocker
{
    /// <summary>
    /// The emote names the setting says count, read out of its text: split on commas, semicolons, spaces
    /// and tabs, each name trimmed, a leading slash dropped, and lowercased.
    /// </summary>
    internal sealed class EmoteList
    {
        private static readonly char[] Separators = { ',', ';', ' ', '\t' };

        private readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        private string parsedFrom;

        /// <summary>Re-read only when the text itself has changed.</summary>
        internal void Read(string text)
        {
            text = text ?? "";
            // Skips the work for unchanged text; null reads the same as empty, which leaves the
            // list with no names.
            if (string.Equals(text, this.parsedFrom, StringComparison.Ordinal)) return;

            this.parsedFrom = text;
            this.names.Clear();
            foreach (string part in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Trimmed before dropping the slash, so " /sit" becomes "sit"; "/" alone leaves
                // nothing and is skipped.
                string name = part.Trim().TrimStart('/').ToLowerInvariant();
                if (name.Length > 0) this.names.Add(name);
            }
        }

        /// <param name="emote">An emote name as the game spells it.</param>
        internal bool Has(string emote) => !string.IsNullOrEmpty(emote)
            && (this.names.Contains(emote) || this.names.Contains(emote.ToLowerInvariant()));

        internal int Count => this.names.Count;
    }
}
