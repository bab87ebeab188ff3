namespace SousChef
{
    /// <summary>
    /// Reads the station's slot record the way the game does: the same keys, in String and Float, so
    /// the two agree about what is cooking, what is done and how.
    /// </summary>
    internal static class Record
    {
        /// <summary>
        /// At most 64 slots are read; any slot outside 0 to 63 reads as empty.
        /// </summary>
        internal const int Keys = 64;

        private static readonly int[] slotKeys = new int[Keys];
        private static readonly int[] statusKeys = new int[Keys];
        internal static readonly int SlotsKey = "modprojects.souschef.slots".GetStableHashCode();
        internal static readonly int RunByKey = "modprojects.souschef.runby".GetStableHashCode();
        internal static readonly int RunAtKey = "modprojects.souschef.runat".GetStableHashCode();

        static Record()
        {
            for (int i = 0; i < Keys; i++)
            {
                // Keys are built the way the game builds them, so both read and write the same
                // slot data.
                slotKeys[i] = ("slot" + i).GetStableHashCode();
                statusKeys[i] = ("slotstatus" + i).GetStableHashCode();
            }
        }

        internal static string Item(ZDO zdo, int slot) =>
            slot < 0 || slot >= Keys ? string.Empty : zdo.GetString(slotKeys[slot], string.Empty);

        /// <summary>
        /// The cooked time sits under the same key as the item, stored as a float.
        /// </summary>
        internal static float Cooked(ZDO zdo, int slot) =>
            slot < 0 || slot >= Keys ? 0f : zdo.GetFloat(slotKeys[slot], 0f);

        internal static Cook State(ZDO zdo, int slot)
        {
            // An empty item counts as an empty slot whatever its status says.
            if (string.IsNullOrEmpty(Item(zdo, slot)))
                return Cook.Empty;

            // 1 is cooked, 2 is burned; 0 and any other value count as still cooking.
            return zdo.GetInt(statusKeys[slot], 0) switch
            {
                1 => Cook.Cooked,
                2 => Cook.Burned,
                _ => Cook.Cooking
            };
        }

        internal static bool Cheated(ZDO zdo, int slot) =>
            zdo.GetBool(ZDOVars.s_cheatedQueued + slot, false);
    }
}
