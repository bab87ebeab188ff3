using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// Loadouts on disk and share codes share one line per row and one
    /// tab-joined row per item, so they share this codec too. First field of a
    /// row names it; nothing in it needs quoting, and unknown rows are left
    /// out rather than crashing. Header is the loadout file "outfitter 1";
    /// FoodHeader "outfitter 2" also carries F food-slot rows; Header3
    /// "outfitter 3" holds a flag field on an L row, a shown field on I rows
    /// and a first field on F rows. Only a file that uses these moves up a
    /// version (LoadoutText.Write), so one from an older Outfitter opens where
    /// it can. The share code's leading "OF1:"/"OF2:" is a separate family;
    /// see ShareCode.
    /// </summary>
    internal static class LoadoutText
    {
        /// <summary>
        /// Each header is compared whole against the first line, so changing one of these strings
        /// makes every file written with it unreadable.
        /// </summary>
        internal const string Header = "outfitter 1";
        internal const string FoodHeader = "outfitter 2";
        internal const string Header3 = "outfitter 3";

        // The largest column or rows-up a saved cell may have.
        internal const int MaxPlace = 15;

        const string HeaderWord = "outfitter ";

        internal static string Write(IEnumerable<Loadout> loadouts)
        {
            // Copied to a list because the loadouts are walked twice, once to pick the header and
            // once to write, and a lazy sequence might not give the same items again.
            List<Loadout> all = new List<Loadout>(loadouts);
            bool three = all.Exists(NeedsThree);

            StringBuilder text = new StringBuilder(three ? Header3 : Header);
            foreach (Loadout loadout in all) {
                text.Append('\n');
                if (three) {
                    Join(text, "L", loadout.Id, Number(loadout.SavedBy),
                        loadout.Name, loadout.SavedByName, FavouritesField(loadout.FavouritesGo));
                } else {
                    Join(text, "L", loadout.Id, Number(loadout.SavedBy),
                        loadout.Name, loadout.SavedByName);
                }
                foreach (LoadoutItem item in loadout.Items) {
                    text.Append('\n');
                    // A food slot is held as an item with a rule, and is written as an F row in
                    // its place so the order of the loadout's items is kept.
                    if (item.Food != null) {
                        WriteSlot(text, item);
                        continue;
                    }
                    List<string> fields = new List<string> { "I",
                        item.Prefab, Number(item.Quality), Number(item.Variant), Number(item.Count),
                        item.Cell.ToString(), Number(item.Column), Number(item.RowsUp), item.SlotId,
                        item.Worn.ToString(), Number(item.CrafterId), item.CrafterName,
                        item.Data == null ? "?" : item.Data };
                    if (three) {
                        fields.Add(ShownField(item.Shown));
                    }
                    Join(text, fields.ToArray());
                }
            }
            return text.ToString();
        }

        // Food slots and the flags need the "outfitter 3" field format, so
        // only a file that holds one of them moves up from "outfitter 1".
        static bool NeedsThree(Loadout loadout)
        {
            // FoodSlots counts food rows only; a loadout of plain items with no flags stays
            // "outfitter 1", which an older reader can still open.
            return loadout.FoodSlots > 0 || loadout.FavouritesGo.HasValue
                || loadout.Items.Exists(item => item.Shown.HasValue);
        }

        static string FavouritesField(bool? go)
        {
            return go == null ? string.Empty : (go.Value ? "Go" : "Stay");
        }

        static string ShownField(bool? shown)
        {
            return shown == null ? string.Empty : (shown.Value ? "Shown" : "Hidden");
        }

        /// <summary>
        /// Empty text is a valid unset flag; only the two given words set it, and any other text
        /// fails the whole row.
        /// </summary>
        static bool TryFlag(string text, string yes, string no, out bool? flag)
        {
            flag = null;
            if (text.Length == 0) {
                return true;
            }
            if (text != yes && text != no) {
                return false;
            }
            flag = text == yes;
            return true;
        }

        static void WriteSlot(StringBuilder text, LoadoutItem item)
        {
            FoodRule rule = item.Food;
            List<string> fields = new List<string> { "F", item.Cell.ToString(), Number(item.Column), Number(item.RowsUp),
                item.SlotId, Number(item.Count), rule.Mode.ToString(), End(rule.Health.From), End(rule.Health.To),
                End(rule.Stamina.From), End(rule.Stamina.To), End(rule.Eitr.From), End(rule.Eitr.To),
                rule.Prefer.ToString(), rule.Of.ToString(), rule.First.ToString() };
            fields.AddRange(rule.Foods);
            Join(text, fields.ToArray());
        }

        // A keep-at-least end blank, not zero; see FoodRange.
        internal static string End(int? end)
        {
            return end == null ? string.Empty : Number(end.Value);
        }

        internal static bool TryEnd(string text, out int? end)
        {
            end = null;
            if (text.Length == 0) {
                return true;
            }
            int value;
            if (!TryInt(text, out value)) {
                return false;
            }
            end = value;
            return true;
        }

        // The enum member whose name is text, or false.
        internal static bool TryName<T>(string text, out T value) where T : struct
        {
            foreach (T known in (T[])Enum.GetValues(typeof(T))) {
                if (known.ToString() == text) {
                    value = known;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        // Reads back what Write wrote. Readable false means the file isn't one
        // of ours, or is from a newer Outfitter (NewerVersion tells them apart).
        internal static ReadLoadouts Read(string text)
        {
            ReadLoadouts read = new ReadLoadouts();
            if (string.IsNullOrEmpty(text)) {
                return read;
            }
            string[] lines = text.Split('\n');
            // The '\r' is trimmed so a file whose line ends were turned into CRLF still matches
            // its header.
            string header = lines[0].TrimEnd('\r');
            bool three = header == Header3;
            bool food = header == FoodHeader || three;
            if (header != Header && !food) {
                read.Readable = false;
                // An "outfitter N" header this code doesn't know is taken as newer; anything else
                // isn't ours at all.
                read.NewerVersion = header.StartsWith(HeaderWord, StringComparison.Ordinal);
                return read;
            }

            Loadout current = null;
            // An id that is seen again fails its L row, and that loadout's rows are dropped with
            // it, so ids stay unique within one read.
            HashSet<string> taken = new HashSet<string>();
            for (int l = 1; l < lines.Length; l++) {
                string line = lines[l].TrimEnd('\r');
                if (line.Length == 0) {
                    continue;
                }
                // Split always returns at least one field, so f[0] is safe even on a line without
                // tabs.
                List<string> f = Split(line);
                bool? go;
                go = null;
                long savedBy;
                if (f[0] == "L" && f.Count >= 5 && Loadout.IsId(f[1]) && !taken.Contains(f[1])
                    && TryLong(f[2], out savedBy) && (!three || f.Count < 6 || TryFlag(f[5], "Go", "Stay", out go))) {
                    current = new Loadout { Id = f[1], SavedBy = savedBy, Name = Text.Plain(f[3], 40),
                        SavedByName = Text.Plain(f[4], 40), FavouritesGo = go };
                    taken.Add(current.Id);
                    read.Loadouts.Add(current);
                    continue;
                }
                LoadoutItem item;
                // The 128 limit counts item rows and food rows together.
                if (f[0] == "I" && current != null && f.Count >= 12 && current.Items.Count < 128
                    && TryItem(f, three, out item)) {
                    current.Items.Add(item);
                    continue;
                }
                LoadoutItem slot;
                // An F row has fifteen fixed fields, sixteen in "outfitter 3" where First is
                // added, followed by any number of food names.
                if (f[0] == "F" && food && current != null && f.Count >= (three ? 16 : 15) && RoomForSlot(current)
                    && TrySlot(f, three, out slot)) {
                    current.Items.Add(slot);
                    continue;
                }
                // Broken, or a row kind this version doesn't know. The rest of
                // its loadout goes with it: without a first row there is
                // nothing to make it with, and its items would be read as part
                // of the loadout before it.
                read.Skipped++;
                // An F row in an "outfitter 1" file also lands here and is counted as skipped.
                if (f[0] == "L") {
                    current = null;
                }
            }
            return read;
        }

        static bool TryItem(List<string> f, bool three, out LoadoutItem item)
        {
            item = null;
            // The shown flag is field thirteen, and only in an "outfitter 3"
            // file, so an old file's fields stay in the right places.
            bool? shown = null;
            // A fourteenth field that is missing leaves shown unset; one that is present but bad
            // fails the row.
            if (three && f.Count > 13 && !TryFlag(f[13], "Shown", "Hidden", out shown)) {
                return false;
            }
            int quality;
            int variant;
            int count;
            CellKind cell;
            int column;
            int up;
            WornAs worn;
            long crafterId;
            // Field 8, the slot id, is parsed only below, and only when the cell is a slot.
            if (Text.PrefabName(f[1]) == null
                || !TryInt(f[2], out quality) || !TryInt(f[3], out variant) || !TryInt(f[4], out count)
                || !Enum.TryParse(f[5], out cell) || !Enum.IsDefined(typeof(CellKind), cell)
                || !TryInt(f[6], out column) || !TryInt(f[7], out up)
                || !Enum.TryParse(f[9], out worn) || !Enum.IsDefined(typeof(WornAs), worn)
                || !TryLong(f[10], out crafterId)) {
                return false;
            }
            // Quality and count have no upper bound here, unlike ShareCode's MaxQuality and
            // MaxCount.
            if (quality < 1 || variant < 0 || count < 1 || column < 0 || column > MaxPlace || up < 0 || up > MaxPlace
                || cell == CellKind.Slot && !IsSlotId(f[8])) {
                return false;
            }
            item = new LoadoutItem {
                Prefab = f[1],
                Quality = quality,
                Variant = variant,
                Count = count,
                Cell = cell,
                Column = column,
                RowsUp = up,
                SlotId = cell == CellKind.Slot ? f[8] : string.Empty,
                Worn = worn,
                CrafterId = crafterId,
                CrafterName = f[11],
                Data = f.Count > 12 && f[12] != "?" ? DataField(f[12]) : null,
                Shown = shown
            };
            return true;
        }

        // A loadout holds at most 128 rows, of them at most 16 food slots; a
        // hand-edited file's extra ones are dropped.
        static bool RoomForSlot(Loadout loadout)
        {
            return loadout.Items.Count < 128 && loadout.FoodSlots < 16;
        }

        static bool TrySlot(List<string> f, bool three, out LoadoutItem slot)
        {
            slot = null;
            FoodFirst first = FoodFirst.Stat;
            // A food row in an older file has no First field and keeps Stat.
            if (three && !TryName(f[15], out first)) {
                return false;
            }
            CellKind cell;
            int column;
            int up;
            int count;
            FoodMode mode;
            int? healthFrom;
            int? healthTo;
            int? staminaFrom;
            int? staminaTo;
            int? eitrFrom;
            int? eitrTo;
            FoodPrefer prefer;
            FoodStat of;
            if (!TryName(f[1], out cell) || !TryInt(f[2], out column) || !TryInt(f[3], out up) || !TryInt(f[5], out count)
                || !TryName(f[6], out mode)
                || !TryEnd(f[7], out healthFrom) || !TryEnd(f[8], out healthTo)
                || !TryEnd(f[9], out staminaFrom) || !TryEnd(f[10], out staminaTo)
                || !TryEnd(f[11], out eitrFrom) || !TryEnd(f[12], out eitrTo)
                || !TryName(f[13], out prefer) || !TryName(f[14], out of)) {
                return false;
            }
            if (count < 1 || count > 100 || column < 0 || column > MaxPlace || up < 0 || up > MaxPlace
                || cell == CellKind.Slot && !IsSlotId(f[4])) {
                return false;
            }
            FoodRule rule = new FoodRule {
                Mode = mode,
                Health = new FoodRange(healthFrom, healthTo),
                Stamina = new FoodRange(staminaFrom, staminaTo),
                Eitr = new FoodRange(eitrFrom, eitrTo),
                Prefer = prefer,
                Of = of,
                First = first
            };
            // Every field after the fixed ones is a food name, and none of them is checked until
            // WhyNotValid.
            for (int i = three ? 16 : 15; i < f.Count; i++) {
                rule.Foods.Add(f[i]);
            }
            // Only a rule that FoodRule itself accepts is loaded, so a range or list this code let
            // through can still fail the row.
            if (rule.WhyNotValid() != null) {
                return false;
            }
            slot = new LoadoutItem {
                Cell = cell,
                Column = column,
                RowsUp = up,
                SlotId = cell == CellKind.Slot ? f[4] : string.Empty,
                Count = count,
                Food = rule
            };
            return true;
        }

        // An item's data field: empty, or sixteen lowercase hex digits.
        // Anything else is dropped.
        static string DataField(string text)
        {
            if (text.Length == 0) {
                return String.Empty;
            }
            if (text.Length != 16) {
                return null;
            }
            foreach (char c in text) {
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) {
                    return null;
                }
            }
            return text;
        }

        internal static bool IsSlotId(string text)
        {
            // The limit is 24 characters, ASCII letters, digits and '_' only, so an id never holds
            // a tab or backslash needing escape.
            if (string.IsNullOrEmpty(text) || text.Length > 24) {
                return false;
            }
            foreach (char c in text) {
                bool ok = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_';
                if (!ok) {
                    return false;
                }
            }
            return true;
        }

        internal static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryInt(string text, out int value)
        {
            // Invariant culture and sign only: no spaces, thousands separators or exponent, so
            // "1,000" fails in every locale.
            return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        internal static bool TryLong(string text, out long value)
        {
            return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        // Tabs between fields, "\" instead of tab/newline/CR/backslash inside
        // one.
        internal static void Join(StringBuilder text, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++) {
                if (i > 0) {
                    text.Append('\t');
                }
                // A null field is written as empty, so it reads back as "" and not as null.
                string field = fields[i] ?? string.Empty;
                foreach (char c in field) {
                    switch (c) {
                    case '\\':
                        text.Append("\\\\");
                        break;
                    case '\t':
                        text.Append("\\t");
                        break;
                    case '\n':
                        text.Append("\\n");
                        break;
                    case '\r':
                        text.Append("\\r");
                        break;
                    default:
                        text.Append(c);
                        break;
                    }
                }
            }
        }

        internal static List<string> Split(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (c == '\t') {
                    fields.Add(field.ToString());
                    field.Length = 0;
                } else if (c == '\\' && i + 1 < line.Length) {
                    char e = line[++i];
                    field.Append(e == 't' ? '\t' : e == 'n' ? '\n' : e == 'r' ? '\r' : e);
                } else {
                    field.Append(c);
                }
            }
            // The last field is added after the loop, so "a\t" splits into two fields, the second
            // one empty.
            fields.Add(field.ToString());
            return fields;
        }
    }
}
