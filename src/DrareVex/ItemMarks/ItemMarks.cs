/*
 * Hooks the game's inventory so that registered mark users can toggle marks on items and see rings
 * around marked slots. Resolve registers a user and, on its first call, uses reflection to look up
 * the right-click method, the grid's redraw method and two private grid fields. It patches only if
 * all four are found, and whatever is missing is reported to each caller. A right click while a
 * user's modifier is held toggles the item's name in that user's list instead of running the
 * game's action. After each grid redraw, Draw puts each user's rings on the player or container
 * grid, and the Showing sets record which grids to clear once a user stops marking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DrareVex.ItemMarks
{
    internal static class ItemMarks
    {
        /// <summary>
        /// Kept in registration order, so the first user whose modifier is held takes a right
        /// click.
        /// </summary>
        private static readonly List<MarkUser> Users = new List<MarkUser>();
        /// <summary>
        /// Names of game members that weren't found; Find fills this once and Resolve copies it
        /// into every caller's list.
        /// </summary>
        private static readonly List<string> Missing = new List<string>();

        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static bool resolved;
        private static FieldInfo gridInventory;
        private static FieldInfo gridElements;

        /// <summary>
        /// A repeated user is ignored and Find runs only on the first call. Every call, including
        /// later ones, appends the same missing names, so each user learns whether the hooks are in
        /// place.
        /// </summary>
        internal static void Resolve(List<string> missing, MarkUser user = null)
        {
            if (user != null && !Users.Contains(user)) Users.Add(user);
            if (!resolved)
            {
                resolved = true;
                Find();
            }
            missing.AddRange(Missing);
        }

        private static void Find()
        {
            // The exact parameter types pick the overload, so a changed signature gives null and
            // is reported instead of patched.
            MethodInfo rightClick = typeof(InventoryGui).GetMethod("OnRightClickItem", AnyInstance, null,
                new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) }, null);
            if (rightClick == null) Missing.Add("InventoryGui.OnRightClickItem");

            MethodInfo update = typeof(InventoryGrid).GetMethod("UpdateGui", AnyInstance, null,
                new[] { typeof(Player), typeof(ItemDrop.ItemData) }, null);
            if (update == null) Missing.Add("InventoryGrid.UpdateGui");

            gridInventory = typeof(InventoryGrid).GetField("m_inventory", AnyInstance);
            // The field type is checked too, so the casts in Draw and HideBorders match the field.
            if (gridInventory == null || gridInventory.FieldType != typeof(Inventory)) Missing.Add("InventoryGrid.m_inventory");

            gridElements = typeof(InventoryGrid).GetField("m_elements", AnyInstance);
            if (gridElements == null || gridElements.FieldType != typeof(List<InventoryElement>)) Missing.Add("InventoryGrid.m_elements");

            // Nothing is patched unless all four members were found, since the prefix and postfix
            // rely on every one of them.
            if (Missing.Count > 0) return;

            try
            {
                harmony = new Harmony("obtetia." + typeof(ItemMarks).Assembly.GetName().Name.ToLowerInvariant() + ".itemmarks");
                // The prefix runs first so the mark takes the click before other prefixes, and the
                // postfix runs last so the rings go on after other postfixes have changed the
                // slots.
                harmony.Patch(rightClick, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemMarks), nameof(RightClickPrefix))) { priority = Priority.First });
                harmony.Patch(update, postfix: new HarmonyMethod(AccessTools.Method(typeof(ItemMarks), nameof(UpdateGuiPostfix))) { priority = Priority.Last });
            }
            catch (Exception error)
            {
                Missing.Add("the item marks' patches on the inventory (" + error.Message + ")");
            }
        }

        private static Harmony harmony;

        // Marks or unmarks the clicked item while a user's modifier is held; the game's own right click is skipped when it did.
        internal static bool RightClickPrefix(InventoryGrid __0, ItemDrop.ItemData __1, bool __runOriginal)
        {
            // When an earlier prefix already cancelled the game's action, or the item has no
            // shared data, the click is left to the game.
            if (!__runOriginal || __1?.m_shared == null) return true;
            MarkUser user = Marker(__0);
            if (user == null) return true;
            // The flag is set only after Toggle returns, so if Toggle doesn't complete the method
            // returns true and the game's right click still runs; returning false skips it.
            bool took = false;
            user.Guard("marking an item", delegate
            {
                bool saved;
                bool now = user.List.Toggle(__1.m_shared.m_name, out saved);
                took = true;
                user.Toggled?.Invoke(__1, now, saved);
            });
            return !took;
        }

        private static MarkUser Marker(InventoryGrid grid)
        {
            foreach (MarkUser user in Users)
            {
                if (!user.IsOn) continue;
                // A modifier of KeyCode.None never marks, so that user takes no clicks.
                KeyCode modifier = user.Modifier();
                if (modifier != KeyCode.None && ZInput.GetKey(modifier, false) && Allowed(grid, user)) return user;
            }
            return null;
        }

        private static bool Allowed(InventoryGrid grid, MarkUser user)
        {
            InventoryGui open = InventoryGui.instance;
            if (open == null || grid == null) return false;
            // The player's grid always counts, and the container grid counts only for users that
            // work in chests.
            return grid == open.m_playerGrid || (grid == open.ContainerGrid && user.InChests());
        }

        internal static void UpdateGuiPostfix(InventoryGrid __instance)
        {
            // With no users there are no rings to draw or clear.
            if (Users.Count == 0) return;
            try { Draw(__instance); }
            catch (Exception error)
            {
                // The warning is given only on the first failure, since this runs on every redraw.
                if (!toldDrawFailed)
                {
                    toldDrawFailed = true;
                    ZLog.LogWarning("[QoL Mods item marks] The marks couldn't be drawn on the inventory: " + error);
                }
            }
        }

        private static bool toldDrawFailed;

        // Per user: the grids it has drawn rings on, so they can be cleared once it stops marking.
        private static readonly Dictionary<MarkUser, HashSet<InventoryGrid>> Showing = new Dictionary<MarkUser, HashSet<InventoryGrid>>();

        private static HashSet<InventoryGrid> ShowingIn(MarkUser user)
        {
            HashSet<InventoryGrid> grids;
            if (!Showing.TryGetValue(user, out grids))
            {
                grids = new HashSet<InventoryGrid>();
                Showing[user] = grids;
            }
            return grids;
        }

        private static void Draw(InventoryGrid grid)
        {
            InventoryGui open = InventoryGui.instance;
            if (open == null || grid == null) return;
            bool player = grid == open.m_playerGrid;
            if (!player && grid != open.ContainerGrid) return;
            Inventory inventory = (Inventory)gridInventory.GetValue(grid);
            List<InventoryElement> elements = (List<InventoryElement>)gridElements.GetValue(grid);
            if (inventory == null || elements == null) return;

            // At is filled at most once per call and shared by all marking users, so a grid with
            // two marking users reads its inventory once.
            bool built = false;
            foreach (MarkUser user in Users)
            {
                bool marking = user.IsOn && user.Borders() && (player || user.InChests());
                HashSet<InventoryGrid> stamped = ShowingIn(user);
                // A user that isn't marking only has to clear a grid it drew on before.
                if (!marking && !stamped.Contains(grid)) continue;
                if (marking)
                {
                    // Grids destroyed since (by Unity's null comparison) are dropped, so the set
                    // doesn't keep dead grids.
                    stamped.RemoveWhere(each => each == null);
                    stamped.Add(grid);
                    if (!built)
                    {
                        built = true;
                        At.Clear();
                        foreach (ItemDrop.ItemData data in inventory.GetAllItems()) At[Cell(data.m_gridPos.x, data.m_gridPos.y)] = data;
                    }
                }

                // A user that stopped marking hides its rings with Color.clear and on false, then
                // forgets the grid below.
                Color colour = marking ? user.Colour() : Color.clear;
                string name = Prefix + user.List.Kind;
                foreach (InventoryElement element in elements)
                {
                    if (element == null) continue;
                    ItemDrop.ItemData item = null;
                    // The item is the one whose grid position matches the slot's; an empty slot
                    // leaves item null, so its ring is hidden.
                    if (marking) At.TryGetValue(Cell(element.Position.x, element.Position.y), out item);
                    MarkBorder.Show(element.transform, name, user.Place, marking && item != null && user.List.Has(item), colour);
                }
                if (!marking) stamped.Remove(grid);
            }
            // Cleared so the map holds no items between redraws.
            At.Clear();
        }

        /// <summary>
        /// Hides the user's rings on both open grids whether or not it drew on them, and forgets
        /// every grid it drew on. It does nothing before Find has set the elements field.
        /// </summary>
        internal static void HideBorders(MarkUser user)
        {
            InventoryGui open = InventoryGui.instance;
            if (open == null || user == null || gridElements == null) return;
            string name = Prefix + user.List.Kind;
            foreach (InventoryGrid grid in new InventoryGrid[] { open.m_playerGrid, open.ContainerGrid })
            {
                if (grid == null) continue;
                List<InventoryElement> elements = gridElements.GetValue(grid) as List<InventoryElement>;
                if (elements == null) continue;
                foreach (InventoryElement element in elements)
                {
                    if (element != null) MarkBorder.Show(element.transform, name, 0, false, Color.clear);
                }
            }
            ShowingIn(user).Clear();
        }

        // The items of the grid being drawn, keyed on their cell's coordinates.
        private static readonly Dictionary<int, ItemDrop.ItemData> At = new Dictionary<int, ItemDrop.ItemData>();
        /// <summary>
        /// For example, cell (3, 2) gives 2 * 1024 + 3 = 2051; keys stay distinct while x is
        /// between 0 and 1023.
        /// </summary>
        private static int Cell(int x, int y) { return y * 1024 + x; }

        /// <summary>
        /// With a list's kind appended this names each user's ring child, such as one ending in
        /// "_Mark_favorites", so that MarkBorder.Show finds the same child again on later redraws.
        /// </summary>
        private static readonly string Prefix = typeof(ItemMarks).Assembly.GetName().Name + "_Mark_";
    }
}
