using System;
using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    /// <summary>What putting a loadout on would do: what each of its slots wants, what comes from which chest, what goes away.</summary>
    internal sealed class EquipPlan
    {
        /// <summary>The food picked for each food slot.</summary>
        internal readonly Dictionary<LoadoutItem, FoodChoice> Foods = new Dictionary<LoadoutItem, FoodChoice>();
        internal readonly List<Want> Wants = new List<Want>();
        /// <summary>Every take, in the order they are done.</summary>
        internal readonly List<Take> Takes = new List<Take>();
        /// <summary>The chests the takes come from, each once.</summary>
        internal readonly List<ChestView> TakeChests = new List<ChestView>();
        internal readonly List<Away> Aways = new List<Away>();
        /// <summary>Worn pieces that come off.</summary>
        internal readonly List<ItemDrop.ItemData> TakeOff = new List<ItemDrop.ItemData>();
        /// <summary>Worn pieces kept on because the loadout's own can't be had.</summary>
        internal readonly List<ItemDrop.ItemData> KeptOn = new List<ItemDrop.ItemData>();
        /// <summary>What stays with the player though the mode would send it away, and why.</summary>
        internal readonly Dictionary<ItemDrop.ItemData, string> Staying = new Dictionary<ItemDrop.ItemData, string>();
        /// <summary>How many more free cells the takes would need than the inventory has.</summary>
        internal int CellsShort;
        internal bool HandsChange;
        /// <summary>Nothing is taken from or put into a chest.</summary>
        internal bool NoChests;

        /// <summary>How many of the loadout's items can't be had, in all.</summary>
        internal int MissingCount
        {
            get
            {
                int missing = 0;
                foreach (Want want in Wants) missing += Math.Max(0, want.Missing);
                return missing;
            }
        }

        /// <summary>How many items come from chests, in all.</summary>
        internal int FetchCount
        {
            get
            {
                int fetched = 0;
                foreach (Take take in Takes) fetched += take.Amount;
                return fetched;
            }
        }

        /// <summary>The food a food slot would take, or null.</summary>
        internal ItemDrop.ItemData FoodFor(LoadoutItem slot)
            => slot != null && Foods.TryGetValue(slot, out FoodChoice choice) ? choice?.Template : null;
    }

    /// <summary>One thing the loadout asks for: a piece of gear, a stack (several cells of one item may join), or a food slot.</summary>
    internal sealed class Want
    {
        /// <summary>The item it is of, or null when the game has none.</summary>
        internal ItemDrop.ItemData Template;
        internal string Prefab = string.Empty;
        /// <summary>Whether it is taken one whole piece at a time.</summary>
        internal bool Gear;
        internal WornAs Worn;
        internal int Count;
        /// <summary>What its stacks are counted by: the item's name, and its quality where it has several.</summary>
        internal string Key;
        /// <summary>The loadout's items it stands for; the first is the one it is planned by.</summary>
        internal readonly List<LoadoutItem> Items = new List<LoadoutItem>();
        /// <summary>What the player already has of it.</summary>
        internal readonly List<Use> Have = new List<Use>();
        internal int HaveCount;
        internal readonly List<Take> Takes = new List<Take>();
        internal int TakeCount;
        internal int Missing;
        internal string Why;

        internal LoadoutItem First => Items.Count > 0 ? Items[0] : null;

        internal bool IsFoodSlot => First != null && First.Food != null;
    }

    /// <summary>So much of a want, taken from one chest.</summary>
    internal sealed class Take
    {
        internal ChestView Chest;
        /// <summary>The very piece of gear planned, when known.</summary>
        internal ItemDrop.ItemData Copy;
        internal string Key;
        internal int Amount;
        internal Want Want;
        /// <summary>Whether these are a chest's last ones.</summary>
        internal bool Last;
    }

    /// <summary>So much of a stack the player carries, sent away into the chests.</summary>
    internal sealed class Away
    {
        internal ItemDrop.ItemData Item;
        internal int Amount;
    }

    /// <summary>So much of a stack the player carries, counted for a want.</summary>
    internal sealed class Use
    {
        internal ItemDrop.ItemData Item;
        internal int Amount;
    }

    /// <summary>Everything the planner reads: the loadout, the rules, the player as the wearer sees him, and the chests.</summary>
    internal sealed class PlanInput
    {
        internal Loadout Loadout;
        internal EquipRules Rules;
        internal GridShape Grid;
        internal Inventory Inventory;
        internal readonly List<ChestView> Chests = new List<ChestView>();
        internal Func<ItemDrop.ItemData, WornAs> WornAs;
        internal ItemDrop.ItemData HiddenRight;
        internal ItemDrop.ItemData HiddenLeft;
        internal Func<ItemDrop.ItemData, bool> Favourite;
        internal Func<ItemDrop.ItemData, string> PrefabOf;
        internal Func<string, ItemDrop.ItemData> Template;
        internal TakenOffGoes TakenOff;
        internal Func<ItemDrop.ItemData, bool> KeepsTakenOff;
        /// <summary>What must stay in the inventory, whatever the mode.</summary>
        internal Func<ItemDrop.ItemData, bool> Stays;
        /// <summary>What an earlier round took off to keep.</summary>
        internal List<ItemDrop.ItemData> KeptEarlier;
        /// <summary>What an earlier round took off because it goes away.</summary>
        internal HashSet<ItemDrop.ItemData> OffToGo;
        /// <summary>The foods an earlier plan chose, to keep.</summary>
        internal Dictionary<LoadoutItem, FoodChoice> FoodsChosen;
        /// <summary>How much of an item may leave, when the chests can't take it all.</summary>
        internal Func<ItemDrop.ItemData, int> Leaves;

        /// <summary>Whether a worn piece taken off stays with the player.</summary>
        internal bool Keeps(ItemDrop.ItemData item) => EquipRequest.Keeping(TakenOff, KeepsTakenOff, item);
    }

    /// <summary>A chest as the planner sees it.</summary>
    internal sealed class ChestView
    {
        /// <summary>The chest itself, or the lent stock.</summary>
        internal object Chest;
        internal Inventory Contents;
        internal float Distance;
        /// <summary>Near the place the loadout is put on at, so its items come first.</summary>
        internal bool Near;
        /// <summary>Open in another player's game: it gives through theirs.</summary>
        internal bool Shared;
        /// <summary>How well an item fits the chest's setup; null when it has none.</summary>
        internal Func<ItemDrop.ItemData, int> Fit;

        internal bool SetUpFor(ItemDrop.ItemData item) => Fit != null && item != null && Fit(item) > 0;
    }

    /// <summary>Where a worn piece taken off for a stand goes.</summary>
    internal enum TakenOffGoes { Away, StaysWithHim }
}
