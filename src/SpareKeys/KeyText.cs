/*
 * Turns user-entered key text into Combo values. Each token is matched against Unity KeyCode
 * member names and then mapped to a catalog id with KeyCatalog.IdOf. Shortcut takes several
 * tokens, the first as the main key and the rest as modifiers; Single takes exactly one; Loose is
 * a length-limited Shortcut that drops the unreadable name. Any failure yields Combo.None, and
 * unreadable is set only when a name parsed as a KeyCode but the catalog gave a negative id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpareKeys
{
    internal static class KeyText
    {
        private static readonly char[] Separators = { ' ', '+', ',', ';', '|' };

        internal static Combo Shortcut(string text, out string unreadable)
        {
            unreadable = null;
            if (string.IsNullOrWhiteSpace(text)) return Combo.None;
            // For example, "A + LeftShift" splits into "A" and "LeftShift", giving main key A and
            // modifier LeftShift, because token order decides which key is main.
            string[] parts = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var codes = new List<KeyCode>();
            foreach (string part in parts)
            {
                KeyCode code;
                if (!TryCode(part, out code)) return Combo.None;
                codes.Add(code);
            }
            // Only the first token is checked against None; a None later in the list still goes on
            // to IdOf.
            if (codes.Count == 0 || codes[0] == KeyCode.None) return Combo.None;
            var ids = new List<int>();
            foreach (KeyCode code in codes)
            {
                int id = KeyCatalog.IdOf(code);
                if (id < 0) { unreadable = code.ToString(); return Combo.None; }
                ids.Add(id);
            }
            return new Combo(ids[0], ids.Skip(1));
        }

        internal static Combo Single(string text, out string unreadable)
        {
            unreadable = null;
            KeyCode code;
            if (string.IsNullOrWhiteSpace(text) || !TryCode(text.Trim(), out code) || code == KeyCode.None) return Combo.None;
            int id = KeyCatalog.IdOf(code);
            if (id < 0) { unreadable = code.ToString(); return Combo.None; }
            return new Combo(id, null);
        }

        internal static Combo Loose(string text)
        {
            // Text longer than 60 characters is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 60) return Combo.None;
            string unreadable;
            return Shortcut(text.Trim(), out unreadable);
        }

        private static bool TryCode(string name, out KeyCode code)
        {
            code = KeyCode.None;
            // Enum.TryParse would also accept numbers such as "97" or "-1", so tokens starting
            // with a digit or minus are refused here. Matching is case-sensitive, and IsDefined
            // keeps only declared KeyCode members.
            if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-') return false;
            return Enum.TryParse<KeyCode>(name, false, out code) && Enum.IsDefined(typeof(KeyCode), code);
        }
    }
}
