/*
 * Picks the first stand place whose supported item types accept an item, returning -1 when none
 * does.
 */
using System.Collections.Generic;

namespace Outfitter.Stands
{
    internal static class StandFit
    {
        /// <summary>
        /// Items other than Legs and Chest need an attach point. A non-None attachOverride is
        /// matched instead of the type, and a place with a null or empty type list takes anything:
        /// with places [Helmet] and [], a Chest goes to place 1.
        /// </summary>
        internal static int First(IList<IList<ItemDrop.ItemData.ItemType>> places, ItemDrop.ItemData.ItemType type,
                                   ItemDrop.ItemData.ItemType attachOverride, bool hasAttachPoint)
        {
            if (type != ItemDrop.ItemData.ItemType.Legs && type != ItemDrop.ItemData.ItemType.Chest
                && !hasAttachPoint)
            {
                return -1;
            }

            ItemDrop.ItemData.ItemType check = attachOverride != ItemDrop.ItemData.ItemType.None ? attachOverride
                                                                                                 : type;
            for (int place = 0; place < places.Count; place++)
            {
                IList<ItemDrop.ItemData.ItemType> types = places[place];
                if (types is null || types.Count == 0 || types.Contains(check))
                {
                    return place;
                }
            }

            return -1;
        }
    }
}
