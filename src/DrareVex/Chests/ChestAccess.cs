namespace DrareVex.Chests
{
    /// <summary>
    /// What other players may do at a chest a player marked as his: the rule is kept in the chest's record as
    /// one number, what others may do (<see cref="OthersMay"/>) and whether their mods follow it too.
    /// </summary>
    internal static class ChestAccess
    {
        /// <summary>Set on every rule written, so a rule of Open tells apart from no rule at all.</summary>
        private const int Written = 8;
        private const int ModsFollow = 4;
        private const int Part = 3;

        /// <summary>The rule as the record keeps it.</summary>
        internal static int Encode(OthersMay others, bool modsFollow) => Written | (modsFollow ? ModsFollow : 0) | ((int)others & Part);

        /// <summary>The rule kept on the chest, 0 where it has none.</summary>
        internal static int Stored(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            return view != null && view.IsValid() ? view.GetZDO().GetInt(ChestMine.AccessKey, 0) : 0;
        }

        /// <summary>The rule a chest is to carry: the wanted one, unless the stored one is of a newer version (bits this one doesn't know).</summary>
        internal static int Mixed(int stored, int wanted) => (stored & ~(Written | ModsFollow | Part)) != 0 ? stored : wanted;

        /// <summary>Writes the rule on a chest this game holds and sends it at once; false where it can't.</summary>
        internal static bool Write(Container chest, int rule)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            view.GetZDO().Set(ChestMine.AccessKey, rule);
            ZDOMan.instance?.ForceSendZDO(view.GetZDO().m_uid);
            return true;
        }

        /// <summary>What the player here may do at the chest: all of it at his own or an unmarked chest, else what its marker allows.</summary>
        internal static OthersMay HisHands(Container chest)
        {
            if (!ChestMine.MarkedByOther(chest, ChestClaims.PlayerId())) return OthersMay.Open;
            return (OthersMay)(Stored(chest) & Part);
        }

        /// <summary>Whether the pack's mods may take from or put into the chest for the player here.</summary>
        internal static bool MayTouch(Container chest)
        {
            if (chest == null || HisHands(chest) == OthersMay.Open) return true;
            return (Stored(chest) & ModsFollow) == 0;
        }

        /// <summary>Why the player may not change the chest by hand, or null where he may.</summary>
        internal static string WhyNotByHand(Container chest, long playerId)
        {
            if (chest == null || !ChestMine.MarkedByOther(chest, playerId)) return null;
            switch ((OthersMay)(Stored(chest) & Part))
            {
                case OthersMay.LookOnly: return ChestMine.Whose(chest, true) + " personal chest: look, don't touch";
                case OthersMay.KeepOut: return ChestMine.Whose(chest, true) + " personal chest: keep out";
                default: return null;
            }
        }

        /// <summary>What the chest's rule keeps the player from, in words for a hover line; "" where it keeps nothing.</summary>
        internal static string HoverWords(OthersMay hands)
        {
            switch (hands)
            {
                case OthersMay.LookOnly: return "look, don't touch";
                case OthersMay.KeepOut: return "keep out";
                default: return string.Empty;
            }
        }

        internal static bool IsObliterator(Container chest) => ChestFinder.IsObliterator(chest);
    }
}
