namespace DrareVex.Chests
{
    /// <summary>Chests another player has open, which give what a mod asks through their holder's game.</summary>
    internal static class ChestShare
    {
        /// <summary>Whether the chest is open, held by a game that can hand out of it.</summary>
        internal static bool CanShare(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            return view != null && view.IsValid() && view.GetZDO().HasOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }
    }
}
