using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// Chests marked as reserved in their network data: the pack's mods leave them out unless told
    /// to use reserved chests too.
    /// </summary>
    internal static class ChestReserve
    {
        /// <summary>The flag in a chest's network data that marks it reserved.</summary>
        internal const string Key = "obtetia.drarevex.reserved";

        internal static bool IsReserved(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            // An unloaded or invalid chest reads as not reserved, and so does one whose flag was
            // never set.
            return view != null && view.IsValid() && view.GetZDO().GetBool(Key, false);
        }
    }
}
