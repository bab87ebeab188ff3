using System;

namespace Outfitter.Loadouts
{
    /// <summary>The game's own items by prefab name, and share codes of loadouts.</summary>
    internal static class Codes
    {
        private static readonly Random random = new Random();

        /// <summary>The item a prefab drops as, from the game's item database, or null.</summary>
        internal static ItemDrop.ItemData Template(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            UnityEngine.GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }

        /// <summary>A loadout's share code, with each item's place when the setting says so.</summary>
        internal static string Write(Loadout loadout) => ShareCode.Write(loadout, Settings.CodesCarryPlaces.Value);

        /// <summary>A loadout read from a share code, with a new id, or null and the reason.</summary>
        internal static Loadout Read(string text, out string why) => ShareCode.Read(text, random, out why);
    }
}
