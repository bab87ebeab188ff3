using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Equip
{
    /// <summary>The one a loadout is put on: his inventory, what he wears, and putting things on and off.</summary>
    internal interface IWearer
    {
        Inventory Inventory { get; }
        GridShape Grid { get; }
        long PlayerId { get; }
        Vector3 Position { get; }
        WornAs WornAs(ItemDrop.ItemData item);
        ItemDrop.ItemData RightItem { get; }
        ItemDrop.ItemData LeftItem { get; }
        ItemDrop.ItemData HiddenRight { get; }
        ItemDrop.ItemData HiddenLeft { get; }
        /// <summary>He isn't the local player any more.</summary>
        bool Gone { get; }
        /// <summary>The game would put gear on now.</summary>
        bool CanEquipNow { get; }
        /// <summary>Dead, teleporting, in a cutscene, or dragging an item.</summary>
        bool Unavailable { get; }
        float CarryWeight { get; }
        float MaxCarryWeight { get; }
        bool Equip(ItemDrop.ItemData item, bool effects);
        bool QueueEquip(ItemDrop.ItemData item);
        void Unequip(ItemDrop.ItemData item, bool effects);
        void ClearQueued(ItemDrop.ItemData item);
        bool Queued(ItemDrop.ItemData item);
    }
}
