using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DrareVex.Catalogue
{
    /// <summary>The game's own favourites and named lists of the character played, shared with the game's build menu.</summary>
    internal static class GameLists
    {
        /// <summary>The longest name a list may have.</summary>
        internal const int LongestName = 32;

        private static FieldInfo store;
        private static bool resolved;

        /// <summary>Finds where the character keeps its favourites; without it the pickers show none.</summary>
        internal static void Resolve(List<string> missingOptional)
        {
            if (!resolved)
            {
                resolved = true;
                store = AccessTools.Field(typeof(Player), "m_favoritePieces");
                if (store != null && store.FieldType != typeof(FavoritePieceList)) store = null;
            }
            if (store == null) missingOptional.Add("the game's build menu favorites (the list picker shows none)");
        }

        /// <summary>The character's favourites and lists, or null without a character.</summary>
        internal static FavoritePieceList Store
        {
            get
            {
                if (!resolved) Resolve(new List<string>());
                Player player = Player.m_localPlayer;
                return player != null && store != null ? store.GetValue(player) as FavoritePieceList : null;
            }
        }

        internal static bool IsStarred(FavoritePieceList lists, string key) => lists != null && key != null && lists.m_favorites.Contains(key);

        internal static void Star(FavoritePieceList lists, string key) { if (lists != null && key != null) lists.m_favorites.Add(key); }

        internal static void Unstar(FavoritePieceList lists, string key) { if (lists != null && key != null) lists.m_favorites.Remove(key); }

        internal static int ListCount(FavoritePieceList lists) => lists != null ? lists.m_lists.Count : 0;

        internal static string ListName(FavoritePieceList lists, int list)
            => lists != null && list >= 0 && list < lists.m_listNames.Count ? lists.m_listNames[list] : null;

        internal static bool InList(FavoritePieceList lists, string key, int list)
            => lists != null && key != null && list >= 0 && list < lists.m_lists.Count && lists.m_lists[list].Contains(key);

        internal static void SetInList(FavoritePieceList lists, string key, int list, bool on)
        {
            if (lists == null || key == null || list < 0 || list >= lists.m_lists.Count) return;
            if (on) lists.m_lists[list].Add(key);
            else lists.m_lists[list].Remove(key);
        }

        /// <summary>Adds a named list and returns its number; -1 where the name is refused.</summary>
        internal static int AddList(FavoritePieceList lists, string name)
        {
            if (lists == null || Refuse(name) != null) return -1;
            int at = lists.m_listNames.FindIndex(each => string.Equals(each, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (at >= 0) return at;
            lists.m_listNames.Add(name.Trim());
            lists.m_lists.Add(new HashSet<string>());
            return lists.m_lists.Count - 1;
        }

        /// <summary>Why a list can't have that name, or null when it can.</summary>
        internal static string Refuse(string name)
        {
            string trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0) return "a list needs a name";
            if (trimmed.Length > LongestName) return "a list's name is at most " + LongestName + " letters";
            if (trimmed.IndexOfAny(new[] { ',', ';', '\n', '|' }) >= 0) return "a list's name can't hold , ; or |";
            return null;
        }
    }
}
