/*
 * Turns one loadout into a short pasteable code and back again. Write joins the name and one row
 * per item with LoadoutText.Join, deflates the UTF-8 bytes, encodes them as unpadded URL-safe
 * base64, and puts "OF2:" in front if any food-slot row was written, else "OF1:". Read undoes each
 * step in turn: it checks the prefix and length, decodes, inflates under a size cap, splits rows,
 * and parses each row as an item or, only under "OF2:", as a food slot marked "*". Unlike
 * LoadoutText.Read, one bad row rejects the whole code and sets why, instead of being skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using DrareVex;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// A share passes characters around in a chat or a message; it doesn't open
    /// as a file. One item is one tab-joined row of those characters, the same
    /// codec as a loadout file (LoadoutText), deflated and written as URL-safe
    /// base64. A code that holds a food-slot row carries "OF2:" instead of
    /// "OF1:".
    /// </summary>
    internal static class ShareCode
    {
        internal const string Prefix = "OF1:";

        // The same code with food-slot rows: an older Outfitter that doesn't
        // know them refuses the code instead of reading a food slot as an item.
        internal const string FoodPrefix = "OF2:";

        // The first field of a row a read turns back into a food slot.
        internal const string SlotMark = "*";

        /// <summary>
        /// Compared against the trimmed code with its prefix included, before any base64 decoding.
        /// </summary>
        internal const int MaxCode = 4000;

        // What a code may inflate to, before anything of it is read into a
        // list, so a small code can't grow large in memory.
        internal const int MaxInflated = 64 * 1024;

        // The same limit as a loadout file, so one from the other opens alike.
        internal const int MaxItems = 128;

        // The largest count, quality and variant a code's item may have.
        internal const int MaxCount = 9999;
        internal const int MaxQuality = 10;
        internal const int MaxVariant = 63;

        // The loadout's name, then one tab-joined row per item, and the whole
        // deflated. places keeps where items sit; without it every item is
        // written with no cell.
        internal static string Write(Loadout loadout, bool places)
        {
            StringBuilder text = new StringBuilder();
            // The name is row zero; Read keeps only its first field.
            LoadoutText.Join(text, loadout.Name);
            int placed = 0;
            int slots = 0;
            foreach (LoadoutItem item in loadout.Items) {
                // placed counts every item, food slots included, so only the first 128 items are
                // looked at. For example, of 130 items the last two are never written.
                if (placed++ >= MaxItems) {
                    break;
                }
                // With places false every row gets cell "N", column and rows-up 0 and an empty
                // slot id.
                CellKind cell = places ? item.Cell : CellKind.None;
                if (item.Food != null) {
                    // Only the first 16 food slots are written; later ones are skipped but still
                    // count toward placed above.
                    if (slots++ < 16) {
                        text.Append('\n');
                        WriteSlot(text, item, cell, places);
                    }
                    continue;
                }
                text.Append('\n');
                LoadoutText.Join(text,
                    item.Prefab, LoadoutText.Number(item.Quality), LoadoutText.Number(item.Variant),
                    LoadoutText.Number(item.Count), CellLetter(cell),
                    LoadoutText.Number(places ? item.Column : 0), LoadoutText.Number(places ? item.RowsUp : 0),
                    cell == CellKind.Slot ? item.SlotId : string.Empty, LoadoutText.Number((int)item.Worn));
            }
            // No byte-order mark, so the inflated text starts directly with the name field.
            byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());
            using (MemoryStream packed = new MemoryStream()) {
                // leaveOpen keeps packed usable after the deflate stream is disposed; disposing it
                // flushes the last block, so packed.ToArray must come after this using ends.
                using (DeflateStream deflate = new DeflateStream(packed, CompressionLevel.Optimal, true)) {
                    deflate.Write(bytes, 0, bytes.Length);
                }
                // A single written food slot is enough to make the code "OF2:".
                return (slots > 0 ? FoodPrefix : Prefix) + ToBase64Url(packed.ToArray());
            }
        }

        // A food slot's row, its mode, prefer and stat written as letters.
        static void WriteSlot(StringBuilder text, LoadoutItem item, CellKind cell, bool places)
        {
            FoodRule rule = item.Food;
            int column = places ? item.Column : 0;
            int up = places ? item.RowsUp : 0;
            // Field order: "*", cell letter, column, rows-up, slot id, count, mode, six range
            // ends, prefer letter, stat letter, then foods from index 15. ReadSlot reads the same
            // positions.
            List<string> fields = new List<string> { SlotMark,
                CellLetter(cell), LoadoutText.Number(column), LoadoutText.Number(up),
                cell == CellKind.Slot ? item.SlotId : string.Empty, LoadoutText.Number(item.Count),
                rule.Mode == FoodMode.FromList ? "L" : "S", LoadoutText.End(rule.Health.From),
                LoadoutText.End(rule.Health.To), LoadoutText.End(rule.Stamina.From), LoadoutText.End(rule.Stamina.To),
                LoadoutText.End(rule.Eitr.From), LoadoutText.End(rule.Eitr.To),
                // Prefer and First share one letter: lowercase when the
                // amount comes first.
                PreferLetter(rule), StatLetter(rule.Of) };
            fields.AddRange(rule.Foods);
            LoadoutText.Join(text, fields.ToArray());
        }

        static string PreferLetter(FoodRule rule)
        {
            // For example, Least with Amount first gives "l"; Most with Stat first gives "M".
            string letter = rule.Prefer == FoodPrefer.Least ? "L" : "M";
            return rule.First == FoodFirst.Amount ? letter.ToLowerInvariant() : letter;
        }

        static string StatLetter(FoodStat stat)
        {
            switch (stat) {
                case FoodStat.Health:
                    return "H";
                case FoodStat.Stamina:
                    return "S";
                case FoodStat.Eitr:
                    return "E";
                default:
                    // Any stat other than Health, Stamina or Eitr is written "A" and read back as
                    // All.
                    return "A";
            }
        }

        static bool TryStat(string letter, out FoodStat stat)
        {
            switch (letter) {
                case "H":
                    stat = FoodStat.Health;
                    return true;
                case "S":
                    stat = FoodStat.Stamina;
                    return true;
                case "E":
                    stat = FoodStat.Eitr;
                    return true;
                case "A":
                    stat = FoodStat.All;
                    return true;
            }
            // The out value is only a placeholder when the letter is unknown.
            stat = FoodStat.All;
            return false;
        }

        // Back to a loadout, or the reason in plain words: a paste that isn't
        // one of these, or is cut off or damaged, says so rather than starting
        // an empty loadout or a broken one. The loadout gets a new id.
        internal static Loadout Read(string code, Random random, out string why)
        {
            why = null;
            if (code == null) {
                why = "there's no code on the clipboard";
                return null;
            }
            // Trim drops the spaces and line breaks a paste often picks up around the code.
            code = code.Trim();
            // Under "OF1:" a row starting with "*" is not treated as a food slot; it goes to
            // ReadItem like any other row.
            bool food = code.StartsWith(FoodPrefix, StringComparison.Ordinal);
            if (!code.StartsWith(Prefix, StringComparison.Ordinal) && !food) {
                why = "that isn't an Outfitter code (it starts with \"" + Prefix + "\")";
                return null;
            }
            if (code.Length > MaxCode) {
                why = "the code is too long";
                return null;
            }
            // Prefix.Length serves for both prefixes because each is four characters.
            byte[] packed = FromBase64Url(code.Substring(Prefix.Length));
            if (packed == null || packed.Length == 0) {
                why = "the code is damaged (some of it is missing or changed)";
                return null;
            }
            string text = Inflate(packed);
            if (text == null) {
                why = "the code is damaged (some of it is missing or changed)";
                return null;
            }
            string[] rows = text.Split('\n');
            // Row zero is the name, so 130 rows mean 129 items and the code is refused.
            if (rows.Length - 1 > MaxItems) {
                why = "the code holds more than " + MaxItems + " items";
                return null;
            }
            // Split always returns at least one field, so [0] is there even for an empty first
            // row; an empty name falls back to "Shared loadout".
            string shown = Text.Plain(LoadoutText.Split(rows[0])[0], 40);
            // The code carries no id, so a fresh one is made from random.
            Loadout loadout = new Loadout { Id = Loadout.NewId(random), Name = shown.Length > 0 ? shown : "Shared loadout" };
            int slots = 0;
            for (int i = 1; i < rows.Length; i++) {
                List<string> f = LoadoutText.Split(rows[i]);
                bool isSlot = food && f[0] == SlotMark;
                // Only slot rows are counted here, so the seventeenth "*" row rejects the code.
                if (isSlot && ++slots > 16) {
                    why = "the code holds more than " + 16 + " food slots";
                    return null;
                }
                LoadoutItem item = isSlot ? ReadSlot(f) : ReadItem(f);
                if (item == null) {
                    // i is the row index, which is the item's position counting from 1, since row
                    // zero is the name.
                    why = "item " + i + " of the code can't be read";
                    return null;
                }
                loadout.Items.Add(item);
            }
            if (loadout.Items.Count == 0) {
                why = "the code holds no items";
                return null;
            }
            return loadout;
        }

        static LoadoutItem ReadItem(List<string> f)
        {
            // Exactly nine fields, as Write produces for an item row; any other count rejects it.
            if (f.Count != 9) {
                return null;
            }
            string prefab = Text.PrefabName(f[0]);
            int quality;
            int variant;
            int count;
            CellKind cell;
            int column;
            int up;
            int worn;
            // Worn is carried as its number, as Write writes (int)item.Worn.
            if (prefab == null || !LoadoutText.TryInt(f[1], out quality) || !LoadoutText.TryInt(f[2], out variant)
                || !LoadoutText.TryInt(f[3], out count) || !TryCell(f[4], out cell) || !LoadoutText.TryInt(f[5], out column)
                || !LoadoutText.TryInt(f[6], out up) || !LoadoutText.TryInt(f[8], out worn)) {
                return null;
            }
            if (quality < 1 || quality > MaxQuality || variant < 0 || variant > MaxVariant
                || count < 1 || count > MaxCount || column < 0 || column > LoadoutText.MaxPlace
                || up < 0 || up > LoadoutText.MaxPlace || worn < 0 || !Enum.IsDefined(typeof(WornAs), worn)) {
                return null;
            }
            // A slot id must be valid for a Slot cell and empty for every other cell.
            if (cell == CellKind.Slot ? !LoadoutText.IsSlotId(f[7]) : f[7].Length != 0) {
                return null;
            }
            return new LoadoutItem {
                Prefab = prefab,
                Quality = quality,
                Variant = variant,
                Count = count,
                Cell = cell,
                Column = cell == CellKind.Hotbar || cell == CellKind.FromBottom ? column : 0,
                RowsUp = cell == CellKind.FromBottom ? up : 0,
                SlotId = cell == CellKind.Slot ? f[7] : string.Empty,
                Worn = (WornAs)worn
            };
        }

        static LoadoutItem ReadSlot(List<string> f)
        {
            CellKind cell;
            int column;
            int up;
            int count;
            int? healthFrom;
            int? healthTo;
            // Fields 0 to 14 must all be present; the food list starting at 15 may be empty.
            if (f.Count < 15 || !TryCell(f[1], out cell) || !LoadoutText.TryInt(f[2], out column) || !LoadoutText.TryInt(f[3], out up)
                || !LoadoutText.TryInt(f[5], out count)
                || f[6] != "S" && f[6] != "L"
                || !LoadoutText.TryEnd(f[7], out healthFrom) || !LoadoutText.TryEnd(f[8], out healthTo)
                || !LoadoutText.TryEnd(f[9], out int? staminaFrom) || !LoadoutText.TryEnd(f[10], out int? staminaTo)
                || !LoadoutText.TryEnd(f[11], out int? eitrFrom) || !LoadoutText.TryEnd(f[12], out int? eitrTo)
                || f[13] != "M" && f[13] != "L" && f[13] != "m" && f[13] != "l"
                || !TryStat(f[14], out FoodStat of)) {
                return null;
            }
            // The same 1 to 100 count range as a food slot read from a loadout file.
            if (count < 1 || count > 100 || column < 0 || column > LoadoutText.MaxPlace
                || up < 0 || up > LoadoutText.MaxPlace) {
                return null;
            }
            if (cell == CellKind.Slot ? !LoadoutText.IsSlotId(f[4]) : f[4].Length != 0) {
                return null;
            }
            FoodRule rule = new FoodRule {
                Mode = f[6] == "L" ? FoodMode.FromList : FoodMode.ByStats,
                Health = new FoodRange(healthFrom, healthTo),
                Stamina = new FoodRange(staminaFrom, staminaTo),
                Eitr = new FoodRange(eitrFrom, eitrTo),
                Prefer = f[13] == "L" || f[13] == "l" ? FoodPrefer.Least : FoodPrefer.Most,
                Of = of,
                First = f[13] == "m" || f[13] == "l" ? FoodFirst.Amount : FoodFirst.Stat
            };
            for (int i = 15; i < f.Count; i++) {
                rule.Foods.Add(f[i]);
            }
            // A rule FoodRule rejects makes this row unreadable, which in turn rejects the whole
            // code.
            if (rule.WhyNotValid() != null) {
                return null;
            }
            // A food slot has no prefab, quality or variant; Food marks it as a slot.
            LoadoutItem slot = new LoadoutItem {
                Count = count,
                Cell = cell,
                SlotId = cell == CellKind.Slot ? f[4] : string.Empty,
                Food = rule
            };
            if (cell == CellKind.Hotbar || cell == CellKind.FromBottom) {
                slot.Column = column;
            }
            if (cell == CellKind.FromBottom) {
                slot.RowsUp = up;
            }
            return slot;
        }

        static string CellLetter(CellKind cell)
        {
            switch (cell) {
                case CellKind.Hotbar:
                    return "H";
                case CellKind.FromBottom:
                    return "B";
                case CellKind.Slot:
                    return "S";
                default:
                    return "N";
            }
        }

        /// <summary>
        /// The reverse of CellLetter; any other letter fails the row.
        /// </summary>
        static bool TryCell(string letter, out CellKind cell)
        {
            switch (letter) {
                case "H":
                    cell = CellKind.Hotbar;
                    return true;
                case "B":
                    cell = CellKind.FromBottom;
                    return true;
                case "S":
                    cell = CellKind.Slot;
                    return true;
                case "N":
                    cell = CellKind.None;
                    return true;
                default:
                    cell = CellKind.None;
                    return false;
            }
        }

        // Capped: a bomb a chat or the clipboard can hold can't be allowed to
        // grow in memory while it's being checked.
        static string Inflate(byte[] packed)
        {
            // Any exception from damaged deflate data or bad UTF-8 ends up as null.
            try {
                using (MemoryStream input = new MemoryStream(packed))
                using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
                using (MemoryStream unpacked = new MemoryStream()) {
                    byte[] buffer = new byte[4096];
                    int got;
                    while ((got = deflate.Read(buffer, 0, buffer.Length)) > 0) {
                        // More than the cap is more than a code can be; Write
                        // stops at MaxItems rows.
                        if (unpacked.Length + got > MaxInflated) {
                            return null;
                        }
                        unpacked.Write(buffer, 0, got);
                    }
                    // The second argument makes invalid UTF-8 throw instead of being replaced, so
                    // damaged text is refused.
                    return new UTF8Encoding(false, true).GetString(unpacked.ToArray());
                }
            } catch (Exception) {
                return null;
            }
        }

        // URL-safe and unpadded: a paste loses trailing '=' in some chats.
        internal static string ToBase64Url(byte[] bytes)
        {
            // For example, one byte encodes as "AA==" and is written as "AA".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] FromBase64Url(string text)
        {
            // Unpadded base64 leaves a remainder of 0, 2 or 3 characters; a remainder of 1 can't
            // come from any byte count.
            if (text.Length == 0 || text.Length % 4 == 1) {
                return null;
            }
            foreach (char c in text) {
                // Standard '+', '/' and '=' and whitespace are all refused, so only the URL-safe,
                // unpadded form is read.
                bool base64 = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_';
                if (!base64) {
                    return null;
                }
            }
            string padded = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding; for example, 6 characters get (4 - 2) % 4 = 2 '=' signs, while
            // 8 get none.
            padded += new string('=', (4 - padded.Length % 4) % 4);
            try {
                return Convert.FromBase64String(padded);
            } catch (FormatException) {
                return null;
            }
        }
    }
}
