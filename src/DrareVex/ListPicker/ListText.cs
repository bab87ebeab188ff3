using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DrareVex.ListPicker
{
    /// <summary>The text of a list setting, read into its entries and written back in the format the setting's text is in.</summary>
    internal static class ListText
    {
        /// <summary>
        /// Splits on any of the format's separators, and on whitespace where the format says so;
        /// pieces that are empty after trimming are dropped, so "a,,b" and a null or empty text
        /// give two and zero entries.
        /// </summary>
        internal static List<ListEntry> Read(string text, ListFormat format)
        {
            var entries = new List<ListEntry>();
            if (string.IsNullOrEmpty(text)) { return entries; }
            var piece = new StringBuilder();
            foreach (char c in text)
            {
                if (IsSeparator(c, format)) { Add(entries, piece.ToString(), format); piece.Length = 0; }
                else { piece.Append(c); }
            }
            // The last piece has no separator after it, so it is added here; without this the
            // final entry would be lost.
            Add(entries, piece.ToString(), format);
            return entries;
        }

        private static bool IsSeparator(char c, ListFormat format)
        {
            return format.Separators.IndexOf(c) >= 0 || (format.WhitespaceSeparates && char.IsWhiteSpace(c));
        }

        /// <summary>
        /// Only the first amount mark splits: with ':' as a mark, "Wood:5" gives name "Wood",
        /// amount "5" and mark ':'. Where no mark is found the whole piece is the name and Amount
        /// stays unset.
        /// </summary>
        private static void Add(List<ListEntry> entries, string piece, ListFormat format)
        {
            string written = piece.Trim();
            if (written.Length == 0) { return; }
            // Written keeps the piece as typed, so an entry left alone is written back unchanged.
            var entry = new ListEntry { Written = written, Name = written, Mark = MarkOf(format) };
            int mark = format.Amounts ? written.IndexOfAny(format.AmountMarks.ToCharArray()) : -1;
            if (mark >= 0)
            {
                entry.Name = written.Substring(0, mark).Trim();
                entry.Amount = written.Substring(mark + 1).Trim();
                entry.Mark = written[mark];
            }
            entries.Add(entry);
        }

        /// <summary>Turns the entries back into text, joined the way the text before was joined.</summary>
        internal static string Write(IList<ListEntry> entries, ListFormat format, string before)
        {
            // The joiner is read from the text before, so the player's own separator and spacing
            // survive: "a; b" gives "; ", and later entries are joined with it too.
            string joiner = JoinerOf(before, format);
            var text = new StringBuilder();
            foreach (ListEntry entry in entries)
            {
                string piece = entry.Text(format);
                // Entries that write to nothing are skipped, so no doubled separators come out.
                if (piece.Length == 0) { continue; }
                if (text.Length > 0) { text.Append(joiner); }
                text.Append(piece);
            }
            return text.ToString();
        }

        /// <summary>How the text joins its entries: the first separator with the spaces after it,
        /// a space where whitespace separates, else the format's own joiner.</summary>
        internal static string JoinerOf(string text, ListFormat format)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Trimming first keeps leading or trailing spaces from counting as the joiner.
                string joined = text.Trim();
                for (int i = 0; i < joined.Length; i++)
                {
                    if (format.Separators.IndexOf(joined[i]) >= 0)
                    {
                        int after = i + 1;
                        // Only plain spaces after the separator are kept; a tab ends the joiner.
                        while (after < joined.Length && joined[after] == ' ') { after++; }
                        return joined.Substring(i, after - i);
                    }
                }
                // Reached only where the text has none of the format's separators.
                if (format.WhitespaceSeparates)
                {
                    foreach (char c in joined)
                    {
                        if (char.IsWhiteSpace(c)) { return " "; }
                    }
                }
            }
            // Null or empty text, or text of a single entry with no separator, falls back to the
            // format's joiner.
            return format.Joiner;
        }

        /// <summary>The mark a format writes between an entry and its amount (its first one, else a colon).</summary>
        private static char MarkOf(ListFormat format)
        {
            // A format with no amount marks still gets ':' so a new amount can be written.
            return !string.IsNullOrEmpty(format.AmountMarks) ? format.AmountMarks[0] : ':';
        }

        /// <summary>Whether the text holds a separator.</summary>
        internal static bool HasJoin(string text, ListFormat format)
        {
            if (string.IsNullOrEmpty(text)) { return false; }
            // Trimmed so that outer whitespace alone does not count as a join where whitespace
            // separates.
            foreach (char c in text.Trim())
            {
                if (format.Separators.IndexOf(c) >= 0 || (format.WhitespaceSeparates && char.IsWhiteSpace(c))) { return true; }
            }
            return false;
        }

        // the key an entry's name is compared by (the format's own, where it has one)
        internal static string Key(string name, ListFormat format)
        {
            if (string.IsNullOrEmpty(name)) { return string.Empty; }
            // A format's own normaliser replaces the trim, space and case rules entirely; a null
            // result becomes an empty key.
            if (format.Normal != null) { return format.Normal(name) ?? string.Empty; }
            string key = name.Trim();
            if (format.IgnoreSpaces) { key = key.Replace(" ", string.Empty).Replace("\t", string.Empty); }
            return format.IgnoreCase ? key.ToLowerInvariant() : key;
        }

        /// <summary>A new entry for the list, with the format's new amount where the format has amounts.</summary>
        internal static ListEntry New(string name, ListFormat format)
        {
            return new ListEntry
            {
                Name = name ?? string.Empty,
                Amount = format.Amounts ? format.NewAmount.ToString(CultureInfo.InvariantCulture) : null,
                Mark = MarkOf(format)
            };
        }

        /// <summary>Whether the list holds any of the names.</summary>
        internal static bool Holds(IList<ListEntry> entries, ICollection<string> names, ListFormat format)
        {
            // names must hold keys made by Key with the same format, or nothing will match.
            foreach (ListEntry entry in entries) { if (names.Contains(Key(entry.Name, format))) { return true; } }
            return false;
        }

        /// <summary>Takes the names out where the list holds them, else adds the name; true where it was added.</summary>
        internal static bool Toggle(List<ListEntry> entries, ICollection<string> names, string name, ListFormat format)
        {
            // Removal takes every entry matching any of the names, so duplicates all go; the new
            // name is added only where nothing was removed.
            if (entries.RemoveAll(entry => names.Contains(Key(entry.Name, format))) > 0) { return false; }
            entries.Add(New(name, format));
            return true;
        }

        /// <summary>Sets the typed words as the entry's amount, where they are an amount the format takes.</summary>
        internal static bool SetAmount(ListEntry entry, string typed, ListFormat format)
        {
            string word = (typed ?? string.Empty).Trim();
            // NumberStyles.None takes digits only: no sign, spaces or group separators, so "-1"
            // and "1,000" are refused before the range check.
            if (!int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out int amount)
                || amount < format.LeastAmount || amount > format.MostAmount) { return false; }
            // Rewritten from the number so "007" is stored as "7".
            word = amount.ToString(CultureInfo.InvariantCulture);
            if (word == entry.Amount) { return true; }
            entry.Amount = word;
            // Clearing Written makes the entry be written from its parts instead of the text it
            // was read from.
            entry.Written = null;
            return true;
        }

        /// <summary>Moves a whole entry, the target kept within the list.</summary>
        internal static void Move(List<ListEntry> entries, int from, int to)
        {
            if (from < 0 || from >= entries.Count) { return; }
            // The target is clamped, so moving to -3 goes to the front and moving past the end
            // goes to the back; an out-of-range source does nothing.
            to = Math.Max(0, Math.Min(entries.Count - 1, to));
            if (to == from) { return; }
            ListEntry entry = entries[from];
            entries.RemoveAt(from);
            entries.Insert(to, entry);
        }
    }
}
