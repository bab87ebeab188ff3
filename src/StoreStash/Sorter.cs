/*
 * Sort builds one SortEntry per item inside a band of rows and passes the list to SortPlan.Plan.
 * If the result reports a change, Apply copies each entry's new stack, position or removal back
 * onto its item and calls Changed once. SortRules takes a snapshot of the settings for one sort,
 * and SortKey carries each item's sortable values. SortHooks finds the game members it needs by
 * reflection. Resolve must run before anything else here is used, because CanSort, CanSeeCarried
 * and each hook depend on what it found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using DrareVex.Catalogue;

namespace StoreStash
{
    // What a sort reads from the settings.
    internal sealed class SortRules
    {
        /// <summary>
        /// Families is read only when Order is the pack order, where it is parsed into the family
        /// orders.
        /// </summary>
        internal SortOrderChoice Order;
        internal string Families = string.Empty;
        internal bool Merge = true;
        internal bool FromBottom;

        /// <summary>
        /// Reads the settings when called, so changes made during a sort take effect only on the
        /// next one.
        /// </summary>
        internal static SortRules FromSettings() => new SortRules
        {
            Order = SortSettings.Order.Value,
            Families = SortSettings.Families.Value,
            Merge = SortSettings.Merge.Value,
            FromBottom = SortSettings.From.Value == SortFrom.Bottom
        };
    }

    internal static class Sorter
    {
        // Lookups into the item catalogue.
        internal static Func<string, ItemHome> HomeOf = GameFacts.HomeOf;
        internal static Func<string, string> BiomeOf = Biomes.LabelOf;
        internal static Func<string, string> Localize = GameFacts.Localize;

        /// <summary>
        /// Called once after Apply has written every item, so the inventory is redrawn once and not
        /// once per item.
        /// </summary>
        internal static Action<Inventory> Changed = SortHooks.Changed;

        // Plans a sort of the rows from top to bottom, and applies it if anything changes.
        internal static SortOutcome Sort(Inventory inventory, int top, int bottom,
                                         Func<ItemDrop.ItemData, bool> pinned, SortRules rules,
                                         Func<ItemDrop.ItemData, bool> unmerged = null,
                                         Func<ItemDrop.ItemData, bool> mergeInPlace = null)
        {
            int width = inventory.GetWidth();
            var entries = Entries(inventory, width, top, bottom, pinned, rules, unmerged, mergeInPlace);
            // The plan works on the same entry objects, and Apply then reads their New* and
            // Removed fields.
            var moved = SortPlan.Plan(entries, width, top, bottom, rules.Merge, rules.FromBottom, SortOrder.For(rules.Order));
            if (moved.AnyChange) Apply(inventory, entries);
            return moved;
        }

        // One entry for each item in the rows, with where it is and how it sorts.
        internal static List<SortEntry> Entries(Inventory inventory, int width, int top, int bottom,
                                                Func<ItemDrop.ItemData, bool> pinned, SortRules rules,
                                                Func<ItemDrop.ItemData, bool> unmerged = null,
                                                Func<ItemDrop.ItemData, bool> mergeInPlace = null)
        {
            // Resolved once per sort, not once per item.
            var orders = rules.Order == SortOrderChoice.PacksOrder ? SortOrder.OrdersFrom(rules.Families) : null;
            // Caches localized names by token, so each distinct item name is localized only once
            // per sort.
            var names = new Dictionary<string, string>();

            var entries = new List<SortEntry>();
            foreach (var item in inventory.GetAllItems())
            {
                // Items without shared data are left out entirely and are never moved.
                if (item?.m_shared == null) continue;
                var position = item.m_gridPos;
                // Rows run from top (inclusive) to bottom (exclusive). With top = 1, row 0 is
                // never touched.
                if (position.x < 0 || position.x >= width || position.y < top || position.y >= bottom) continue;

                // A pinned item still gets an entry, so the plan knows its cell is taken.
                bool isPinned = pinned != null && pinned(item);
                // MaxStack is clamped to at least 1. MergeInPlace can only be true for a pinned
                // item, and a null MergeKey keeps the item out of every merge.
                entries.Add(new SortEntry
                {
                    Item = item,
                    X = position.x, Y = position.y,
                    Stack = item.m_stack,
                    MaxStack = Math.Max(1, item.m_shared.m_maxStackSize),
                    MergeKey = unmerged != null && unmerged(item) ? null : MergeKeyOf(item),
                    Pinned = isPinned,
                    MergeInPlace = isPinned && mergeInPlace != null && mergeInPlace(item),
                    Key = KeyOf(item, orders, names)
                });
            }

            // Each entry's index is its place in reading order, top row first.
            var first = entries.OrderBy(entry => entry.Y).ThenBy(entry => entry.X).ToList();
            // Index is set on the shared entry objects, while the returned list keeps the
            // inventory's own order.
            for (int index = 0; index < first.Count; index++) first[index].Index = index;
            return entries;
        }

        // What two stacks would have to share to be joined: the name and everything that can be on an item and still differ.
        internal static string MergeKeyOf(ItemDrop.ItemData item)
        {
            // Unstackable items and items with durability get no key, so they are never merged.
            if (item.m_shared.m_maxStackSize <= 1 || item.m_shared.m_useDurability) return null;
            var key = new StringBuilder(item.m_shared.m_name);
            key.Append('\u0001').Append(item.m_quality)
               .Append('\u0001').Append(item.m_worldLevel)
               .Append('\u0001').Append(item.m_variant)
               .Append('\u0001').Append(item.m_cheated ? '1' : '0');
            // Custom data is added in ordinal key order, so two items holding the same pairs in
            // different dictionary orders still get the same key.
            if (item.m_customData != null && item.m_customData.Count > 0)
                foreach (var pair in item.m_customData.OrderBy(each => each.Key, StringComparer.Ordinal))
                    key.Append('\u0002').Append(pair.Key).Append('\u0003').Append(pair.Value);
            return key.ToString();
        }

        internal static SortKey KeyOf(ItemDrop.ItemData item, Orders orders, Dictionary<string, string> names)
        {
            // A null name becomes an empty token, so it can still be used as a dictionary key.
            string token = item.m_shared.m_name ?? string.Empty;
            // If Localize returns null, the raw token is used as the display name.
            if (!names.TryGetValue(token, out string name)) { name = Localize(token) ?? token; names[token] = name; }
            var key = new SortKey
            {
                Type = (int)item.m_shared.m_itemType,
                Name = name, Token = token,
                Quality = item.m_quality, WorldLevel = item.m_worldLevel,
                Durability = item.m_durability, UnitWeight = item.GetNonStackedWeight(), Value = item.m_shared.m_value
            };
            // Only under the pack order does PlacePacks fill in the family, member, sub and biome
            // fields from the catalogue home and biome label.
            if (orders != null) SortOrder.PlacePacks(key, HomeOf(token), BiomeOf(token), orders);
            return key;
        }

        private static void Apply(Inventory inventory, List<SortEntry> entries)
        {
            // GetAllItems returns the inventory's own internal list, so removing items from it while
            // going is removing them from the inventory — their count and their slots both.
            var contents = inventory.GetAllItems();
            foreach (var entry in entries)
            {
                var item = (ItemDrop.ItemData)entry.Item;
                if (entry.Removed)
                {
                    // The stack is zeroed before the item leaves the list.
                    item.m_stack = 0;
                    contents.Remove(item);
                }
                else
                {
                    item.m_stack = entry.NewStack;
                    item.m_gridPos = new Vector2i(entry.NewX, entry.NewY);
                }
            }

            // Every item's cell takes what the plan gave it, then one redraw.
            Changed(inventory);
        }
    }

    // ---------- holding the window open, and seeing what's in it ----------

    // The game's members this reaches by reflection, looked up once.
    internal static class SortHooks
    {
        /// <summary>
        /// Both public and non-public instance members are searched.
        /// </summary>
        private static readonly BindingFlags AnyInstance = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        /// <summary>
        /// An open-instance delegate: the Inventory to act on is passed as the first argument.
        /// </summary>
        private static System.Action<Inventory, bool, bool> changed;
        private static FieldInfo dragItem, dragInventory, dragAmount;
        private static FieldInfo shownFrames;
        private static MethodInfo updateCraftingPanel;
        internal static MethodInfo UpdateContainer { get; private set; }
        internal static MethodInfo InventoryUpdate { get; private set; }
        /// <summary>
        /// Sorting depends on this one hook; the others only switch off their own features.
        /// </summary>
        internal static bool CanSort => changed != null;
        internal static bool CanSeeCarried => dragItem != null && dragInventory != null && dragAmount != null;

        internal static void Resolve(List<string> missingOptional)
        {
            var method = typeof(Inventory).GetMethod("Changed", AnyInstance, null, new[] { typeof(bool), typeof(bool) }, null);
            // Bound only when the (bool, bool) overload exists and returns void; otherwise the
            // miss is reported and CanSort stays false.
            if (method != null && method.ReturnType == typeof(void)) changed = (System.Action<Inventory, bool, bool>)Delegate.CreateDelegate(typeof(System.Action<Inventory, bool, bool>), method);
            else missingOptional.Add("Inventory.Changed (sorting stays off)");

            UpdateContainer = typeof(InventoryGui).GetMethod("UpdateContainer", AnyInstance, null, new[] { typeof(Player) }, null);
            if (UpdateContainer == null) missingOptional.Add("InventoryGui.UpdateContainer (chests aren't sorted as they open)");

            dragItem = Field("m_dragItem", typeof(ItemDrop.ItemData));
            dragInventory = Field("m_dragInventory", typeof(Inventory));
            dragAmount = Field("m_dragAmount", typeof(int));
            // All three drag fields are needed together; if any is missing, Carried always returns
            // false.
            if (!CanSeeCarried) missingOptional.Add("InventoryGui.m_dragItem, m_dragInventory or m_dragAmount (the trash can can't take a carried item)");

            shownFrames = Field("m_shownFrames", typeof(int));
            InventoryUpdate = typeof(InventoryGui).GetMethod("Update", AnyInstance, null, Type.EmptyTypes, null);
            // The Update hook and the frame counter are only usable together, so a missing counter
            // also clears InventoryUpdate.
            if (shownFrames == null || InventoryUpdate == null)
            {
                InventoryUpdate = null;
                missingOptional.Add("InventoryGui.Update or m_shownFrames (Esc closes the inventory along with the trash question)");
            }

            // A miss here is not reported; RefreshCrafting just does nothing.
            updateCraftingPanel = typeof(InventoryGui).GetMethod("UpdateCraftingPanel", AnyInstance, null, new[] { typeof(bool) }, null);
        }

        // A field of the inventory window, only if it has the expected type.
        private static FieldInfo Field(string name, Type type)
        {
            var field = typeof(InventoryGui).GetField(name, AnyInstance);
            // A field of the wrong type counts as missing, which later makes the unchecked int
            // cast of m_dragAmount sound.
            return field != null && field.FieldType == type ? field : null;
        }

        /// <summary>
        /// Only callable once CanSort is true; both flags are passed as false.
        /// </summary>
        internal static void Changed(Inventory inventory) => changed(inventory, false, false);

        // What's on the cursor right now, whatever's being dragged — maybe nothing.
        internal static bool Carried(InventoryGui gui, out ItemDrop.ItemData item, out Inventory from, out int amount)
        {
            // The outputs are cleared first, so they are null or zero whenever the method returns
            // false.
            item = null; from = null; amount = 0;
            if (gui == null || !CanSeeCarried) return false;
            item = dragItem.GetValue(gui) as ItemDrop.ItemData;
            from = dragInventory.GetValue(gui) as Inventory;
            amount = (int)dragAmount.GetValue(gui);
            // amount is read even when nothing is being dragged, but the result is true only if
            // both an item and its inventory are set.
            return item != null && from != null;
        }

        // Resets the window's count of frames it has been shown.
        internal static void HoldOpen(InventoryGui gui)
        {
            // Setting the count back to zero makes the window count as freshly shown.
            if (shownFrames != null && gui != null) shownFrames.SetValue(gui, 0);
        }

        internal static void RefreshCrafting(InventoryGui gui)
        {
            // Calls the crafting panel update with false.
            if (updateCraftingPanel != null && gui != null) updateCraftingPanel.Invoke(gui, new object[] { false });
        }
    }

    // ---------- what an item is ----------

    internal sealed class SortKey
    {
        internal double Family;
        internal double Member;
        internal double Sub;
        internal int Biome;
        internal int Type;
        internal int Quality;
        internal int WorldLevel;
        internal float Durability;
        internal float UnitWeight;
        internal int Value;
        /// <summary>
        /// Defaults to 999 unless something sets it.
        /// </summary>
        internal int Explicit = 999;
        /// <summary>
        /// Name holds the localized text and Token the raw item name it came from.
        /// </summary>
        internal string Name = string.Empty;
        internal string Token = string.Empty;
    }
}
