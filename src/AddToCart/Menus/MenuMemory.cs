/*
 * Keeps tool menu settings for each player: a set of station names with Favorites turned on, and a
 * sort and group pair for each menu name. Every access goes through Read, which reloads kept from
 * the local player's custom data whenever the local player is not the one last read. As a result,
 * switching characters switches the settings, and with no local player, queries return false and
 * changes are dropped. A change that actually alters state is written back at once through
 * MenuMemoryText, and an empty result removes the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AddToCart.Menus
{
    // What the tool menus remember: which stations show Favorites, and the
    // sort and group each menu settled on. Saved in the local player's
    // custom data, a line per kept choice.
    internal static class MenuMemory
    {
        internal const string Key = "modprojects.addtocart.menus";

        /// <summary>
        /// The player whose data is held in kept; Write stores to this player.
        /// </summary>
        private static Player readFor;

        internal static bool FavoritesOn(string station)
        {
            if (Read())
            {
                return kept.Favorites.Contains(station ?? string.Empty);
            }
            return false;
        }

        internal static void SetFavorites(string station, bool on)
        {
            if (!Read()) { return; }
            string name = station ?? string.Empty;
            // HashSet Add and Remove report whether the set changed, so turning on a station that
            // is already on causes no write.
            bool changed = on ? kept.Favorites.Add(name) : kept.Favorites.Remove(name);
            if (changed) { Write(); }
        }

        internal static bool View(string menu, out string sort, out string group)
        {
            sort = group = null;
            ValueTuple<string, string> view;
            if (!Read() || !kept.Views.TryGetValue(menu ?? string.Empty, out view))
            {
                return false;
            }
            sort = view.Item1;
            group = view.Item2;
            return true;
        }

        internal static void KeepView(string menu, string sort, string group)
        {
            // An empty sort or group is never stored, which matches Parse dropping view lines
            // where either one is empty.
            if (!Read() || string.IsNullOrEmpty(sort) || string.IsNullOrEmpty(group)) { return; }
            ValueTuple<string, string> old;
            if (kept.Views.TryGetValue(menu ?? string.Empty, out old)
                && old.Item1 == sort && old.Item2 == group)
            {
                return;
            }
            kept.Views[menu ?? string.Empty] = new ValueTuple<string, string>(sort, group);
            Write();
        }

        private static bool Read()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return false; }
            if (player != readFor)
            {
                readFor = player;
                string saved;
                // A missing key parses as null, giving an empty state.
                kept = MenuMemoryText.Parse(
                    player.m_customData.TryGetValue(Key, out saved) ? saved : null);
            }
            return true;
        }

        private static void Write()
        {
            if (readFor == null) { return; }
            string text = MenuMemoryText.Text(kept);
            // The text is empty only when there are no favorites and no views, and then the key is
            // removed so no empty entry is saved.
            if (text.Length == 0)
            {
                readFor.m_customData.Remove(Key);
                return;
            }
            readFor.m_customData[Key] = text;
        }

        private static MenuKept kept = new MenuKept();
    }

    internal sealed class MenuKept
    {
        internal readonly HashSet<string> Favorites =
            new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, ValueTuple<string, string>> Views =
            new Dictionary<string, ValueTuple<string, string>>(StringComparer.Ordinal);
    }

    internal static class MenuMemoryText
    {
        internal const string EveryStation = "*";
        internal const string Cooking = "~cooking";

        /// <summary>
        /// Sorts ordinally so the same state always gives the same text. For example, favorite
        /// "forge" and menu "build" with sort "name" and group "kind" give "fav\tforge\n" followed
        /// by "view\tbuild\tname\tkind\n".
        /// </summary>
        internal static string Text(MenuKept state)
        {
            StringBuilder text = new StringBuilder();
            foreach (string station in state.Favorites.OrderBy(name => name, StringComparer.Ordinal))
            {
                text.Append("fav\t").Append(Clean(station)).Append('\n');
            }
            foreach (KeyValuePair<string, ValueTuple<string, string>> view
                in state.Views.OrderBy(each => each.Key, StringComparer.Ordinal))
            {
                text.Append("view\t").Append(Clean(view.Key))
                    .Append('\t').Append(Clean(view.Value.Item1))
                    .Append('\t').Append(Clean(view.Value.Item2))
                    .Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Lines with an unknown tag or the wrong number of fields are ignored, a trailing carriage
        /// return is trimmed, and a later view line for the same menu replaces an earlier one.
        /// </summary>
        internal static MenuKept Parse(string text)
        {
            MenuKept state = new MenuKept();
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                string[] parts = line.TrimEnd('\r').Split('\t');
                if (parts.Length == 2 && parts[0] == "fav")
                {
                    state.Favorites.Add(parts[1]);
                }
                else if (parts.Length == 4 && parts[0] == "view"
                    && parts[2].Length > 0 && parts[3].Length > 0)
                {
                    state.Views[parts[1]] = new ValueTuple<string, string>(parts[2], parts[3]);
                }
            }
            return state;
        }

        private static string Clean(string name)
        {
            // Tabs and line breaks become spaces so that a name can never split a field or a line;
            // a name containing them reads back altered.
            return (name ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
