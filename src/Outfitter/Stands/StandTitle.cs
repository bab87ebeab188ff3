namespace Outfitter.Stands
{
    // A stand's name, kept as a value on the stand itself.
    internal static class StandTitle
    {
        /// <summary>
        /// Key the stand stores its name under. Changing it leaves existing names unread.
        /// </summary>
        internal const string Key = "modprojects.outfitter.standtitle";
        /// <summary>
        /// Names are cut to 40 characters, both when read and when written.
        /// </summary>
        internal const int MaxName = 40;

        // The name the stand carries (empty: none), cleaned and cut to MaxName.
        internal static string Read(IStand stand)
        {
            if (stand == null || !stand.Valid) return string.Empty;
            // A stand with no stored name reads as empty, never null.
            return Text.Plain(stand.GetString(Key) ?? string.Empty, MaxName);
        }

        // The stand's name, cleaned. False when it already had it (so nothing
        // changes and nothing is pushed).
        internal static bool Write(IStand stand, string name)
        {
            string text = Text.Plain(name ?? string.Empty, MaxName);
            // Compared after cleaning, so a name that only differs in what Text.Plain strips
            // writes nothing.
            if (stand == null || !stand.Valid || Read(stand) == text) return false;
            stand.SetString(Key, text);
            return true;
        }

        // What the word "Armor stand" stands for at this stand: the game's word
        // unless the stand carries a name.
        internal static string Shown(IStand stand, string gameName)
        {
            string name = Read(stand);
            // An empty name falls back to the game's word, so writing an empty name clears the
            // title.
            return name.Length > 0 ? name : gameName;
        }
    }
}
