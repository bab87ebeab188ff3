using System;
using UnityEngine;

namespace AFKRaidBlocker
{
    /// <summary>
    /// Two flags in a player's network record, shared with other clients: whether they're away, and whether
    /// they want that shown next to their name.
    /// </summary>
    internal static class Mark
    {
        internal const string AwayKey = "obtetia.afkraidblocker.away";
        internal const string ShowKey = "obtetia.afkraidblocker.showmark";
        /// <summary>
        /// The record is looked up by hash, so every client must hash the same key text for flags
        /// to be read across clients.
        /// </summary>
        private static readonly int AwayHash = AwayKey.GetStableHashCode();
        private static readonly int ShowHash = ShowKey.GetStableHashCode();

        private static bool showingBroken;
        private static bool writingBroken;

        /// <summary>Writes the player's own flags into their record, if this client owns it, where they changed.</summary>
        internal static void WriteOwn(Player player, bool away, bool show)
        {
            if (writingBroken || player == null) return;
            try
            {
                ZDO record = RecordOf(player);
                if (record == null || !record.IsOwner()) return;
                // Writes only on change, since every write to the record is shared over the
                // network.
                if (record.GetBool(AwayHash) != away) record.Set(AwayHash, away);
                if (record.GetBool(ShowHash) != show) record.Set(ShowHash, show);
            }
            catch (Exception ex)
            {
                writingBroken = true;
                Module.Log.LogWarning("Switched the away flags off for this session after an error writing them; raids are"
                    + " still held off as before. " + ex.GetType().Name + ": " + ex.Message);
                // Clears your flags so others are not left seeing you marked away after writing
                // stops.
                TryClear(player);
            }
        }

        internal static bool IsAway(Player other)
        {
            ZDO record = RecordOf(other);
            return record != null && record.GetBool(AwayHash);
        }

        /// <summary>
        /// Adds the mark text to the name labels of other players whose record says they are away and want
        /// it shown.
        /// </summary>
        internal static void OnHuds(global::EnemyHud hud)
        {
            if (showingBroken || hud == null) return;
            try
            {
                string text = (Settings.MarkText.Value ?? "").Trim();
                // An empty mark text shows nothing, while your own flags are still written.
                if (text.Length == 0) return;

                Player local = Player.m_localPlayer;
                foreach (Player other in Player.GetAllPlayers())
                {
                    if (other == null || other == local) continue;
                    ZDO record = RecordOf(other);
                    if (record == null || !record.GetBool(AwayHash) || !record.GetBool(ShowHash)) continue;

                    TMPro.TMP_Text label = GameHooks.NameLabel(hud, other);
                    // The label is rewritten each time the game updates it, so Marked checks for
                    // the suffix to avoid adding it twice.
                    if (label != null) label.text = Marked(label.text, text);
                }
            }
            catch (Exception ex)
            {
                showingBroken = true;
                Module.Log.LogWarning("Switched showing other players' away marks off for this session after an"
                    + " error; raids are still held off as before. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>The name with the mark's suffix added, unless it already ends with it.</summary>
        internal static string Marked(string name, string text)
        {
            string suffix = Suffix(text);
            name = name ?? "";
            return name.EndsWith(suffix, StringComparison.Ordinal) ? name : name + suffix;
        }

        /// <summary>The mark text in brackets, in grey.</summary>
        internal static string Suffix(string text) => " <color=#A8A8A8>(" + text + ")</color>";

        private static ZDO RecordOf(Player player)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            // Null for a player without a valid network view, such as one not yet set up or
            // already gone.
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        private static void TryClear(Player player)
        {
            try
            {
                ZDO record = RecordOf(player);
                if (record != null && record.IsOwner()) { record.Set(AwayHash, false); record.Set(ShowHash, false); }
            }
            catch (Exception) { }
        }
    }
}
