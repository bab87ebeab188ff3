using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// The game's parts the chest code reads: a chest's network view, what the player holds and wears, and
    /// reading a chest's contents again from its record.
    /// </summary>
    internal static class ChestHooks
    {
        private static FieldInfo netView;
        private static MethodInfo load;
        private static bool resolved;

        /// <summary>Looks the parts up once; a part that isn't found is named for the user.</summary>
        internal static void Resolve(List<string> missing, ChestUser user)
        {
            if (!resolved)
            {
                resolved = true;
                netView = AccessTools.Field(typeof(Container), "m_nview");
                load = AccessTools.Method(typeof(Container), "Load");
            }
            if (netView == null || netView.FieldType != typeof(ZNetView)) missing.Add("Container.m_nview");
        }

        /// <summary>The chest's network view: its own field where the game has it, else the component on its object.</summary>
        internal static ZNetView NetView(Container chest)
        {
            if (chest == null) return null;
            if (netView == null && !resolved) Resolve(new List<string>(), null);
            ZNetView view = netView != null ? netView.GetValue(chest) as ZNetView : null;
            return view != null ? view : chest.GetComponent<ZNetView>();
        }

        /// <summary>Whether the item is in the local player's hands.</summary>
        internal static bool InHisHand(ItemDrop.ItemData item)
        {
            Player me = Player.m_localPlayer;
            return me != null && item != null && me.IsInHand(item);
        }

        /// <summary>Whether the player wears or holds the item.</summary>
        internal static bool Worn(Player player, ItemDrop.ItemData item)
        {
            return player != null && item != null && (item.m_equipped || player.IsInHand(item));
        }

        /// <summary>Reads the chest's contents again from its record, where the game can.</summary>
        internal static void Reload(Container chest)
        {
            if (chest == null || load == null) return;
            load.Invoke(chest, null);
        }
    }
}
