using System.Collections.Generic;
using Outfitter.Equip;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>A piece that moved off a stand into an inventory: the very item there now, and the place it came from.</summary>
    internal sealed class Moved
    {
        internal ItemDrop.ItemData Item;
        internal int Amount = 1;
        internal int Place;
    }

    /// <summary>
    /// Moving pieces between stands and an inventory. A stand holds single pieces the game knows; anything else on
    /// it (an item of a mod this game lacks, another mod's stack) stays where it is.
    /// </summary>
    internal static class StandMoves
    {
        /// <summary>Whether an item is one the stands move: a single piece of an item this game has.</summary>
        internal static bool OneOf(ItemDrop.ItemData item)
            => item != null && item.m_stack == 1 && item.m_dropPrefab != null && Codes.Template(item.m_dropPrefab.name) != null;

        /// <summary>Every piece the stand holds into the inventory, all or nothing; null when they don't all fit.</summary>
        internal static List<Moved> TakeAll(IStand stand, Inventory inventory, out int wanted, out int foreign)
        {
            List<int> places = new List<int>();
            for (int place = 0; place < stand.Places; place++) places.Add(place);
            return TakeAll(stand, inventory, places, out wanted, out foreign);
        }

        /// <summary>The pieces in those places into the inventory, all or nothing; null when they don't all fit.</summary>
        internal static List<Moved> TakeAll(IStand stand, Inventory inventory, ICollection<int> places, out int wanted, out int foreign)
        {
            wanted = 0;
            foreign = 0;
            List<int> taking = new List<int>();
            foreach (int place in places)
            {
                if (!stand.Has(place)) continue;
                if (OneOf(stand.Read(place))) taking.Add(place);
                else foreign++;
            }
            wanted = taking.Count;
            if (inventory.GetEmptySlots() < wanted) return null;
            List<Moved> moved = new List<Moved>();
            foreach (int place in taking)
            {
                Moved one = TakeOne(stand, place, inventory);
                if (one != null) moved.Add(one);
            }
            return moved;
        }

        /// <summary>The piece in one place into the inventory; null when there is none or no room.</summary>
        internal static Moved TakeOne(IStand stand, int place, Inventory inventory)
        {
            if (!stand.Has(place)) return null;
            ItemDrop.ItemData item = stand.Read(place);
            if (!OneOf(item) || inventory.GetEmptySlots() <= 0) return null;
            ItemDrop.ItemData landed = Into(inventory, item);
            if (landed == null) return null;
            stand.Clear(place);
            stand.Show(place);
            return new Moved { Item = landed, Amount = 1, Place = place };
        }

        /// <summary>A piece that came off a stand back onto it: its own place, or another that takes it, when open.</summary>
        internal static bool PutBack(IStand stand, Moved moved, IWearer wearer)
        {
            if (stand == null || !stand.Valid || moved?.Item == null || !wearer.Inventory.ContainsItem(moved.Item)) return false;
            int place = moved.Place;
            if (place < 0 || place >= stand.Places || stand.Has(place))
            {
                place = stand.FitFor(moved.Item);
                if (place < 0 || stand.Has(place)) return false;
            }
            if (wearer.WornAs(moved.Item) != WornAs.None) wearer.Unequip(moved.Item, false);
            OntoStand(stand, place, moved.Item, wearer.Inventory);
            return true;
        }

        /// <summary>
        /// Hangs the wearer's item in a place: what the place holds comes to him first (<paramref name="stray"/>);
        /// <paramref name="blocked"/> when it can't (no room, or a piece the stands don't move).
        /// </summary>
        internal static bool Hang(IStand stand, int place, ItemDrop.ItemData item, IWearer wearer, bool effects, out Moved stray, out bool blocked)
        {
            stray = null;
            blocked = false;
            Inventory inventory = wearer.Inventory;
            if (stand == null || !stand.Valid || item == null || !inventory.ContainsItem(item) || place < 0 || place >= stand.Places) return false;
            if (stand.Has(place))
            {
                // The item hung leaves its cell, so that cell is room for what comes off.
                if (!OneOf(stand.Read(place)))
                {
                    blocked = true;
                    return false;
                }
            }
            if (wearer.WornAs(item) != WornAs.None || wearer.Queued(item))
            {
                wearer.ClearQueued(item);
                wearer.Unequip(item, effects);
            }
            ItemDrop.ItemData hung = item.Clone();
            inventory.RemoveItem(item);
            if (stand.Has(place))
            {
                ItemDrop.ItemData there = stand.Read(place);
                ItemDrop.ItemData landed = Into(inventory, there);
                if (landed == null)
                {
                    inventory.AddItem(hung, hung.m_gridPos);
                    blocked = true;
                    return false;
                }
                stray = new Moved { Item = landed, Amount = 1, Place = place };
            }
            hung.m_equipped = false;
            stand.Write(place, hung);
            stand.Show(place);
            return true;
        }

        /// <summary>A piece from one stand's place onto another's, when that place is free.</summary>
        internal static bool Transfer(IStand from, int fromPlace, IStand to, int toPlace)
        {
            if (from == null || to == null || !from.Has(fromPlace) || toPlace < 0 || toPlace >= to.Places || to.Has(toPlace)) return false;
            ItemDrop.ItemData item = from.Read(fromPlace);
            if (!OneOf(item)) return false;
            to.Write(toPlace, item);
            to.Show(toPlace);
            from.Clear(fromPlace);
            from.Show(fromPlace);
            return true;
        }

        /// <summary>The item onto a stand's place, out of the inventory.</summary>
        private static void OntoStand(IStand stand, int place, ItemDrop.ItemData item, Inventory inventory)
        {
            inventory.RemoveItem(item);
            item.m_equipped = false;
            stand.Write(place, item);
            stand.Show(place);
        }

        /// <summary>A copy of a stand's piece into a free cell of the inventory: the item there now, or null.</summary>
        private static ItemDrop.ItemData Into(Inventory inventory, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = 1;
            copy.m_equipped = false;
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    if (inventory.GetItemAt(x, y) == null)
                        return inventory.AddItem(copy, new Vector2i(x, y)) ? copy : null;
            return null;
        }
    }
}
