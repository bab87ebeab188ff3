using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Equip
{
    internal sealed class PlayerWearer : IWearer
    {
        private readonly Player player;
        internal PlayerWearer(Player player) { this.player = player; }

        public Inventory Inventory => player.GetInventory();
        public GridShape Grid => GameHooks.Shape(player);
        public long PlayerId => player.GetPlayerID();
        public Vector3 Position => DrareVex.Chests.ChestFinder.Where(player);
        public WornAs WornAs(ItemDrop.ItemData item) => Capture.WornOf(player, item);
        public ItemDrop.ItemData RightItem => player.RightItem;
        public ItemDrop.ItemData LeftItem => player.LeftItem;
        public ItemDrop.ItemData HiddenRight => GameHooks.HiddenRight(player);
        public ItemDrop.ItemData HiddenLeft => GameHooks.HiddenLeft(player);

        /// <summary>
        /// Any player other than the local one counts as gone, so a wearer never acts on someone
        /// else's character.
        /// </summary>
        public bool Gone => player == null || Player.m_localPlayer != player;

        public bool CanEquipNow
        {
            get
            {
                // Swimming blocks equipping only while off the ground; standing in shallow water
                // still allows it.
                return !Gone && !player.InAttack() && !player.InDodge()
                    && !(player.IsSwimming() && !player.IsOnGround()) && !player.InMinorAction();
            }
        }

        public bool Unavailable
        {
            get
            {
                return Gone || player.IsDead() || player.IsTeleporting() || player.InCutscene()
                    || GameHooks.Dragging();
            }
        }

        public float CarryWeight => player.GetInventory().GetTotalWeight();
        public float MaxCarryWeight => player.GetMaxCarryWeight();

        public bool Equip(ItemDrop.ItemData item, bool effects)
        {
            if (item == null || Gone || !Fits(item)) return false;
            if (!player.IsItemEquiped(item)) player.EquipItem(item, effects);
            return player.IsItemEquiped(item);
        }

        public bool QueueEquip(ItemDrop.ItemData item)
        {
            if (item == null || Gone || !Fits(item)) return false;
            if (player.IsItemEquiped(item)) return true;
            if (player.IsEquipActionQueued(item)) return true;
            // Trinkets skip the use-item queue and are equipped at once, with effects.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket) return Equip(item, true);
            player.UseItem(player.GetInventory(), item, true);
            // True when the item ended up worn or is waiting in the equip queue.
            return player.IsItemEquiped(item) || player.IsEquipActionQueued(item);
        }

        public void Unequip(ItemDrop.ItemData item, bool effects)
        {
            if (item != null) player.UnequipItem(item, effects);
        }

        public void ClearQueued(ItemDrop.ItemData item)
        {
            // Removes the queued action up to four times, so the loop always ends even if the
            // queue keeps reporting the item.
            for (int a = 0; a < 4 && item != null && player.IsEquipActionQueued(item); a++)
                player.RemoveEquipAction(item);
        }
        public bool Queued(ItemDrop.ItemData item) => item != null && player.IsEquipActionQueued(item);

        private static bool Fits(ItemDrop.ItemData item)
        {
            // Trinkets count as wearable here even where IsEquipable alone would not accept them.
            return item.IsEquipable() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
        }
    }
}
