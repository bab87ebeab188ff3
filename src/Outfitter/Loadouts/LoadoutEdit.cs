using System;
using System.Collections.Generic;
using Outfitter.Equip;

namespace Outfitter.Loadouts
{
    // The work of opening a loadout in the menu and changing it.
    //
    // A LoadoutEdit method never changes the loadout it is given: it returns a changed copy, or null when there is
    // nothing to do. WHY, set when the method returns null, is the sentence the window tells a player.
    internal static class LoadoutEdit
    {
        // Set by the plugin to the plugin's own item table: an item imported into a loadout is worn of the
        // prefab it names, never of another prefab that is called the same.
        internal static Func<string, ItemDrop.ItemData> TemplateOf = prefab => Codes.Template(prefab);

        // The item whose own place is this cell, or null.
        internal static LoadoutItem At(Loadout loadout, GridShape grid, int x, int y)
        {
            if (loadout == null) return null;
            foreach (var item in loadout.Items)
                if (Places.CellFor(item, grid, out var ix, out var iy) && ix == x && iy == y) return item;
            return null;
        }

        // What the cell takes. An ordinary cell or a quick-use slot takes anything; a gear slot takes only the
        // type of piece it wears.
        internal static bool Takes(GridShape grid, int x, int y, ItemDrop.ItemData.ItemType type)
        {
            if (!grid.Usable(x, y)) return false;
            var slot = grid.SlotAt(x, y);
            // A null slot is an ordinary cell, and any slot whose name starts with "Quick" is a
            // quick-use slot, so both take any type.
            if (slot == null || slot.StartsWith("Quick", StringComparison.Ordinal)) return true;
            switch (slot)
            {
                case "Helmet": return type == ItemDrop.ItemData.ItemType.Helmet;
                case "Chest": return type == ItemDrop.ItemData.ItemType.Chest;
                case "Legs": return type == ItemDrop.ItemData.ItemType.Legs;
                case "Shoulder": return type == ItemDrop.ItemData.ItemType.Shoulder;
                case "Utility2":
                case "Utility3":
                case "Utility": return type == ItemDrop.ItemData.ItemType.Utility;
                case "Trinket": return type == ItemDrop.ItemData.ItemType.Trinket;
                // A slot name not listed here takes nothing, so a new gear slot must be added both
                // here and in SlotWears.
                default: return false;
            }
        }

        // What a gear slot's cell is worn as, or None for an ordinary cell.
        internal static WornAs SlotWears(GridShape grid, int x, int y)
        {
            switch (grid.SlotAt(x, y))
            {
                case "Helmet": return WornAs.Helmet;
                case "Chest": return WornAs.Chest;
                case "Legs": return WornAs.Legs;
                // The Shoulder slot is worn as a cape.
                case "Shoulder": return WornAs.Cape;
                case "Utility2":
                case "Utility3":
                // All three utility slots wear the same place, so they compete for WornAs.Utility
                // when Unwear runs.
                case "Utility": return WornAs.Utility;
                case "Trinket": return WornAs.Trinket;
                // A quick slot or an ordinary cell is not a gear slot and wears nothing.
                default: return WornAs.None;
            }
        }

        // Put one item of the player's on the loadout. Putting it on a cell that holds an item replaces it.
        // In a gear slot whatever else is worn as that slot's place is taken off, and the new item is worn.
        // wearIfFree wears the piece when its place or a hand is free; a torch in the right hand moves to the left
        // when a one-handed weapon comes.
        internal static Loadout Put(Loadout loadout, GridShape grid, int x, int y, Putting putting, bool wearIfFree, out string why)
        {
            why = null;
            if (loadout == null || putting?.Template == null || string.IsNullOrEmpty(putting.Prefab))
            { why = "That item isn't in this game."; return null; }
            var type = putting.Template.m_shared.m_itemType;
            // The refusal is checked before cloning so that a refused put copies nothing.
            if (!Takes(grid, x, y, type))
            {
                why = grid.SlotAt(x, y) != null
                    ? "The " + grid.SlotAt(x, y) + " slot doesn't take that."
                    : "There's no cell there.";
                return null;
            }
            var clone = loadout.Clone();
            // The item already on the cell is removed first, so replacing an item in a full
            // loadout is not refused by the limit below.
            var existing = At(clone, grid, x, y);
            if (existing != null) clone.Items.Remove(existing);
            // Counted after the replaced item is gone: with 128 items, putting onto an occupied
            // cell still works, while putting onto a free one is refused.
            if (clone.Items.Count >= 128)
            { why = string.Format("A loadout holds at most {0} items.", 128); return null; }
            var item = new LoadoutItem
            {
                Prefab = putting.Prefab,
                Quality = Math.Max(1, putting.Quality),
                Variant = Math.Max(0, putting.Variant),
                Count = Stackable(putting.Template) ? Clamp(putting.Count, putting.Template) : 1,
            };
            Places.Of(x, y, grid, item);
            var body = SlotWears(grid, x, y);
            if (body != WornAs.None)
            {
                // keepSlot leaves worn any other gear slot of the same place, so two utility slots
                // can both stay worn.
                Unwear(clone, grid, body, keepSlot: true);
                item.Worn = body;
            }
            else if (wearIfFree)
            {
                item.Worn = FreeWear(clone, type, out var torch);
                // FreeWear only names the torch here; the change is made to the clone's item,
                // because FreeWear read the clone.
                if (torch != null) torch.Worn = WornAs.LeftHand;
            }
            // The item is added last, so Unwear and FreeWear above never see the new item.
            clone.Items.Add(item);
            return clone;
        }

        // Move the item at a cell to another, swapping with what is there.
        internal static Loadout Move(Loadout loadout, GridShape grid, int fromX, int fromY, int toX, int toY,
                                     Func<string, ItemDrop.ItemData> template, out string why)
        {
            why = null;
            // Moving onto the same cell is no edit and gives null without a reason.
            if (fromX == toX && fromY == toY) return null;
            var clone = loadout?.Clone();
            var item = At(clone, grid, fromX, fromY);
            // A null loadout also ends here, because At returns null for a null clone.
            if (item == null) return null;
            var other = At(clone, grid, toX, toY);
            var type = TypeOf(item, template);
            if (!Takes(grid, toX, toY, type))
            {
                why = grid.SlotAt(toX, toY) != null
                    ? "The " + grid.SlotAt(toX, toY) + " slot doesn't take that."
                    : "There's no cell there.";
                return null;
            }
            // For a swap, the item coming back must fit the cell being left, or the whole move is
            // refused.
            if (other != null && !Takes(grid, fromX, fromY, TypeOf(other, template)))
            {
                why = "The " + grid.SlotAt(fromX, fromY) + " slot doesn't take what's there.";
                return null;
            }
            Places.Of(toX, toY, grid, item);
            // Both places are set before any wearing changes, so Unwear below sees the items in
            // their new cells.
            if (other != null) Places.Of(fromX, fromY, grid, other);
            var moved = SlotWears(grid, toX, toY);
            if (moved != WornAs.None)
            {
                // except keeps the moved item from being taken off by its own place.
                Unwear(clone, grid, moved, keepSlot: true, except: item);
                item.Worn = moved;
            }
            // The swapped item gets the wearing of its new cell only when that cell is a gear
            // slot; otherwise it keeps what it wore.
            var left = other != null ? SlotWears(grid, fromX, fromY) : WornAs.None;
            if (left != WornAs.None)
            {
                Unwear(clone, grid, left, keepSlot: true, except: other);
                other.Worn = left;
            }
            return clone;
        }

        // A loadout with the item at the cell taken out (taking out is removing the item from the loadout).
        internal static Loadout Remove(Loadout loadout, GridShape grid, int x, int y)
        {
            var clone = loadout?.Clone();
            var item = At(clone, grid, x, y);
            if (item == null) return null;
            clone.Items.Remove(item);
            return clone;
        }

        // A loadout with how many is worn set. Nothing to change gives null.
        internal static Loadout SetCount(Loadout loadout, GridShape grid, int x, int y, int count,
                                         ItemDrop.ItemData template)
        {
            var clone = loadout?.Clone();
            var item = At(clone, grid, x, y);
            if (item?.Food != null)
            {
                // A food slot's count is held to 1 to 100, whatever template is passed.
                var allowed = Math.Max(1, Math.Min(count, 100));
                if (allowed == item.Count) return null;
                item.Count = allowed;
                return clone; // a food slot's count is how many it may take, not how many it has
            }
            // A non-stackable item's count stays 1, so a count change on it is no edit.
            if (item == null || template == null || !Stackable(template)) return null;
            var n = Clamp(count, template);
            if (n == item.Count) return null;
            item.Count = n;
            return clone;
        }

        // A loadout with the item at the cell worn or put away. why is set only when
        // the edit changes nothing because of a rule, so the window can say so.
        internal static Loadout SetWorn(Loadout loadout, GridShape grid, int x, int y, bool worn,
                                        ItemDrop.ItemData template, out string why)
        {
            why = null;
            var clone = loadout?.Clone();
            var item = At(clone, grid, x, y);
            if (item == null || template == null) return null;
            // Read before any wearing changes, so whether it is shown stays the same after Worn
            // changes.
            var displayed = item.Displayed;
            // In a gear slot the game always shows what the slot wears: putting it away is done by moving it to an
            // ordinary cell.
            if (SlotWears(grid, x, y) != WornAs.None)
            {
                why = "An item in a gear slot is always worn.";
                return null;
            }
            if (!worn)
            {
                if (item.Worn == WornAs.None) return null;
                item.Worn = WornAs.None;
                KeepDisplayed(item, displayed);
                return clone;
            }
            // Wearing an item that is already worn is no edit.
            if (item.Worn != WornAs.None) return null;
            var type = template.m_shared.m_itemType;
            var body = Matching.BodyPlace(type);
            // No InGearSlot check is made for a utility piece, so it can be worn alongside utility
            // pieces in gear slots.
            if (body == WornAs.Utility) { /* a utility piece is worn without looking at the gear slots */ }
            else if (body == WornAs.None)
            {
                if (!Held(type)) { why = "That isn't something to wear or hold."; return null; }
                WearInHands(clone, item, type);
                KeepDisplayed(item, displayed);
                return clone;
            }
            else if (InGearSlot(clone, grid, body, item))
            {
                // The game would show the piece in the gear slot instead.
                why = "The piece in the gear slot is the one worn there: move this one into the slot to wear it.";
                return null;
            }
            // Other pieces of this place outside gear slots are taken off; a gear slot's piece is
            // left alone.
            Unwear(clone, grid, body, keepSlot: true, except: item);
            item.Worn = body;
            KeepDisplayed(item, displayed);
            return clone;
        }

        // Shown or hidden on the character; the cell is kept.
        internal static Loadout SetShown(Loadout loadout, GridShape grid, int x, int y, bool shown)
        {
            var clone = loadout?.Clone();
            var item = At(clone, grid, x, y);
            // A food slot has no shown state; setting what is already shown is no edit.
            if (item == null || item.Food != null || item.Displayed == shown) return null;
            KeepDisplayed(item, shown);
            return clone;
        }

        // Shown is stored only when it differs from what being worn implies.
        internal static void KeepDisplayed(LoadoutItem item, bool displayed)
        {
            // Shown is null when the item is shown exactly when it is worn. For example, a worn
            // item shown gives null, and an unworn item shown gives true.
            item.Shown = displayed == (item.Worn != WornAs.None) ? (bool?)null : displayed;
        }

        // The settings that live in the loadout are taken from the loadout the player has open and put on a copy
        // of the other.
        internal static Loadout KeepOwnSettings(Loadout from, Loadout into)
        {
            // With either loadout missing, the other is returned as is, without being copied.
            if (from == null || into == null) return into;
            var kept = into.Clone();
            kept.FavouritesGo = from.FavouritesGo;
            // A shown or hidden item is matched to an item of the same prefab, preferring one that is worn the
            // same way, and each item is matched once.
            var used = new HashSet<LoadoutItem>();
            foreach (var was in from.Items)
            {
                // Only items with an explicit shown state are carried over; a food slot never is.
                if (was.Food != null || was.Shown == null) continue;
                var worn = was.Worn != WornAs.None;
                // First choice is an unmatched item of the same prefab that is worn the same way;
                // failing that, any unmatched item of the same prefab.
                var mate = kept.Items.Find(item => item.Food == null && item.Shown == null && !used.Contains(item) && item.Prefab == was.Prefab && (item.Worn != WornAs.None) == worn)
                        ?? kept.Items.Find(item => item.Food == null && item.Shown == null && !used.Contains(item) && item.Prefab == was.Prefab);
                if (mate == null) continue;
                // Marked used so that two shown items of one prefab never land on the same mate.
                used.Add(mate);
                KeepDisplayed(mate, was.Displayed);
            }
            return kept;
        }

        // What the game does with the hands: a one-handed weapon and a shield or torch fill them, a torch
        // then a one-handed weapon passes the torch to the left hand, and a bow or two-handed weapon takes both.
        private static void WearInHands(Loadout loadout, LoadoutItem item, ItemDrop.ItemData.ItemType type)
        {
            // Only Worn is cleared: a taken-off item stays in the loadout at its cell.
            void Off(LoadoutItem held) { if (held != null) held.Worn = WornAs.None; }
            LoadoutItem right = null, left = null;
            foreach (var held in loadout.Items)
            {
                if (held == item) continue;
                // Only the first item found in each hand counts; any later one in the same hand is
                // ignored.
                if (held.Worn == WornAs.RightHand && right == null) right = held;
                else if (held.Worn == WornAs.LeftHand && left == null) left = held;
            }
            var a = right != null ? (ItemDrop.ItemData.ItemType?)HandType(right) : null;
            var b = left != null ? (ItemDrop.ItemData.ItemType?)HandType(left) : null;
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    // A torch goes to the free left hand beside a one-handed weapon; otherwise it
                    // takes the right hand and keeps only a shield on the left.
                    if (a == ItemDrop.ItemData.ItemType.OneHandedWeapon && left == null) item.Worn = WornAs.LeftHand;
                    else { Off(right); if (b != ItemDrop.ItemData.ItemType.Shield) Off(left); item.Worn = WornAs.RightHand; }
                    return;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    // The torch in the right hand is passed to the left hand, which is free here,
                    // so no null check on right is needed.
                    if (a == ItemDrop.ItemData.ItemType.Torch && left == null) { right.Worn = WornAs.LeftHand; item.Worn = WornAs.RightHand; }
                    else { Off(right); if (b != ItemDrop.ItemData.ItemType.Shield && b != ItemDrop.ItemData.ItemType.Torch) Off(left); item.Worn = WornAs.RightHand; }
                    return;
                case ItemDrop.ItemData.ItemType.Shield:
                    // A shield keeps a one-handed weapon or torch in the right hand and takes off
                    // anything else there.
                    Off(left); if (a != ItemDrop.ItemData.ItemType.OneHandedWeapon && a != ItemDrop.ItemData.ItemType.Torch) Off(right);
                    item.Worn = WornAs.LeftHand; return;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // A bow and a left-handed two-handed weapon are stored in the left hand, but
                    // they still clear both hands.
                    Off(right); Off(left); item.Worn = WornAs.LeftHand; return;
                default: // a two-handed weapon, a tool, or an item the templates show nothing for
                    Off(right); Off(left); item.Worn = WornAs.RightHand; return;
            }
        }

        /// <summary>
        /// True when another item worn as body sits in a gear slot of this grid.
        /// </summary>
        private static bool InGearSlot(Loadout loadout, GridShape grid, WornAs body, LoadoutItem except)
        {
            foreach (var other in loadout.Items)
                if (other != except && other.Worn == body && InGearSlotHere(other, grid)) return true;
            return false;
        }

        // True when the item sits in one of the grid's gear slots, not a quick slot.
        internal static bool InGearSlotHere(LoadoutItem item, GridShape grid)
            => item.Cell == CellKind.Slot && !Places.IsQuickSlot(item) && item.SlotId != null
               && grid.Slots.ContainsKey(item.SlotId);

        // True when an item of this place is worn outside the loadout's gear slots.
        internal static bool WornOutsideSlots(Loadout loadout, GridShape grid, WornAs body)
        {
            if (loadout == null || body == WornAs.None) return false;
            foreach (var item in loadout.Items)
                if (item.Worn == body && !InGearSlotHere(item, grid)) return true;
            return false;
        }

        /// <summary>
        /// Items that go in the hands when worn, as opposed to on the body.
        /// </summary>
        private static bool Held(ItemDrop.ItemData.ItemType type)
            => type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow
            || type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool
            || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

        // The first cell of the grid the item fits, for the add menu: a free gear slot of its own place first,
        // leaving the quick slots alone. Otherwise the grid is read row by row from the left, from the
        // top for gear and tools and from the bottom for the rest. False when nothing in the grid takes it.
        internal static bool FirstFree(Loadout loadout, GridShape grid, ItemDrop.ItemData template, bool toSlot,
                                       out int x, out int y)
        {
            x = y = -1;
            if (template == null) return false;
            var type = template.m_shared.m_itemType;
            // The gear slot is skipped when a piece of this place is already worn outside the
            // slots, so the new piece is not added to a slot that would show it.
            if (toSlot && !WornOutsideSlots(loadout, grid, Matching.BodyPlace(type)))
            {
                foreach (var cell in grid.Slots)
                {
                    if (cell.Key.StartsWith("Quick", StringComparison.Ordinal)) continue;
                    if (!Takes(grid, cell.Value.X, cell.Value.Y, type)) continue;
                    // Only a gear slot that is empty is taken; otherwise the search goes on to the
                    // grid rows.
                    if (At(loadout, grid, cell.Value.X, cell.Value.Y) != null) continue;
                    x = cell.Value.X;
                    y = cell.Value.Y;
                    return true;
                }
            }
            var topFirst = TopFirst(type);
            for (var i = 0; i < grid.Rows; i++)
            {
                // For example, with 4 rows, bottom-first reads rows 3, 2, 1, 0.
                var ry = topFirst ? i : grid.Rows - 1 - i;
                for (var ix = 0; ix < grid.Width; ix++)
                    if (At(loadout, grid, ix, ry) == null) { x = ix; y = ry; return true; }
            }
            return false;
        }

        // A loadout with nothing in it.
        internal static Loadout Empty(string id, string name, long savedBy, string savedByName)
            => new Loadout { Id = id, Name = name, SavedBy = savedBy, SavedByName = savedByName ?? string.Empty };

        // Put this loadout's food slots on a copy of another loadout, taking out of that copy the foods the slots
        // are given.
        //
        // said tells in words what happened: what was kept, what was left to the slots, and which slots moved to a
        // free cell. why is set only when the food slots cannot be kept.
        internal static Loadout KeepFoodSlots(Loadout from, Loadout into, GridShape grid, out string why,
                                              out string said, int statAtLeast = 1)
        {
            why = null;
            said = null;
            // A loadout with no food slots gives the other loadout back unchanged, with said left
            // null.
            if (from == null || into == null || from.FoodSlots == 0) return into;
            var slots = new List<LoadoutItem>();
            var ordinary = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in from.Items)
            {
                if (item.Food != null) { slots.Add(item); continue; }
                var t = TemplateOf(item.Prefab);
                // Foods this loadout wears as items are kept out of the slots below, matched by
                // their shared name, not prefab.
                if (t != null) ordinary.Add(t.m_shared.m_name);
            }
            var clone = into.Clone();
            // The foods the slots may take, as the loadout being opened has them, once each.
            var foods = new List<FoodKind>();
            var byName = new Dictionary<string, FoodKind>(StringComparer.Ordinal);
            foreach (var item in clone.Items)
            {
                var t = item.Food == null ? TemplateOf(item.Prefab) : null;
                if (!FoodPick.IsFood(t) || ordinary.Contains(t.m_shared.m_name)) continue; // a slot never takes a food worn as an item
                var name = t.m_shared.m_name;
                if (!byName.TryGetValue(name, out var kind))
                {
                    byName.Add(name, kind = new FoodKind { Name = name, Prefab = item.Prefab, Template = t });
                    foods.Add(kind);
                }
                else if (string.CompareOrdinal(item.Prefab, kind.Prefab) < 0)
                {
                    kind.Prefab = item.Prefab; // the same one whatever order the loadout lists them in
                    kind.Template = t;
                }
                // Each item adds at least 1 even when its count is 0 or less.
                kind.Carried += Math.Max(1, item.Count);
            }
            var taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kind in FoodPick.Assign(slots, foods, statAtLeast))
                if (kind != null) taken.Add(kind.Name);
            // A food the slots take is not kept as an item as well.
            var leftOut = new List<string>();
            clone.Items.RemoveAll(item =>
            {
                // Templates are looked up only when some food was assigned, so an empty assignment
                // removes nothing.
                var t = item.Food == null && taken.Count > 0 ? TemplateOf(item.Prefab) : null;
                if (t == null || !taken.Contains(t.m_shared.m_name)) return false;
                leftOut.Add(Messages.NameOf(item) + (item.Count > 1 ? " x" + item.Count : string.Empty));
                return true;
            });
            var copies = new List<LoadoutItem>();
            var misplaced = new List<(LoadoutItem slot, LoadoutItem blocker)>();
            foreach (var slot in slots)
            {
                var copy = slot.Clone();
                // A slot with no cell is never blocked; one whose place is held by an item is
                // moved later.
                LoadoutItem blocker = copy.Cell == CellKind.None ? null : clone.Items.Find(item => SamePlace(item, copy));
                if (blocker == null) clone.Items.Add(copy);
                else misplaced.Add((copy, blocker));
                copies.Add(copy);
            }
            var moved = new List<string>();
            foreach (var (copy, blocker) in misplaced)
            {
                // Each free cell is found after the earlier moved slots have been added, so two
                // slots never get the same cell.
                if (grid == null || !FreeFromBottom(clone, grid, out var cell))
                { why = into.Name + "'s food slot's cell holds your " + Messages.NameOf(blocker)
                      + ", and no cell is free to move the slot to: free one first."; return null; }
                Places.Of(cell.x, cell.y, grid, copy);
                clone.Items.Add(copy);
                moved.Add(Messages.NameOf(blocker));
            }
            // Taken out and added back so that the slot copies end up last, after the opened
            // loadout's items, in slot order.
            clone.Items.RemoveAll(item => item.Food != null && copies.Contains(item));
            clone.Items.AddRange(copies);
            // The limit is checked after the slots are added, because the foods taken out may make
            // room for them.
            if (clone.Items.Count > 128)
            {
                why = string.Format("With its {0} food slot{1} kept, {2} would hold more than {3} items: pick fewer cells.",
                                    slots.Count, slots.Count == 1 ? "" : "s", into.Name, 128);
                return null;
            }
            var bits = new List<string> { string.Format("its {0} food slot{1} kept", slots.Count, slots.Count == 1 ? "" : "s") };
            if (leftOut.Count > 0) bits.Add(string.Join(", ", leftOut) + " left to " + (slots.Count == 1 ? "it" : "them") + ", not saved as items");
            if (moved.Count > 0) bits.Add((moved.Count == 1 ? "a slot" : moved.Count + " slots") + " moved to a free cell, as your " + string.Join(", ", moved) + " lay in " + (moved.Count == 1 ? "its" : "theirs"));
            said = string.Join("; ", bits);
            return clone;
        }

        // The first cell of the grid no item is in, reading rows from the bottom and each row from the left, for a
        // food slot to be moved to.
        internal static bool FreeFromBottom(Loadout loadout, GridShape grid, out Vector2i cell)
        {
            for (var y = grid.Rows - 1; y >= 0; y--)
                for (var x = 0; x < grid.Width; x++)
                    if (At(loadout, grid, x, y) == null)
                    { cell = new Vector2i(x, y); return true; }
            // With no free cell, cell is (-1, -1) and should not be used.
            cell = new Vector2i(-1, -1);
            return false;
        }

        private static bool SamePlace(LoadoutItem a, LoadoutItem b)
            => a.Cell == b.Cell && a.Column == b.Column && a.RowsUp == b.RowsUp
               && string.Equals(a.SlotId ?? string.Empty, b.SlotId ?? string.Empty, StringComparison.Ordinal);

        // Turn an empty cell, or a cell holding a food, into a food slot. why is set when the
        // cell cannot take it.
        internal static Loadout MakeFoodSlot(Loadout loadout, GridShape grid, int x, int y, int count,
                                             Func<string, ItemDrop.ItemData> template, out string why)
        {
            why = null;
            if (loadout == null) return null;
            // Checked as a consumable, so a gear slot refuses a food slot while a quick slot or an
            // ordinary cell accepts it.
            if (!Takes(grid, x, y, ItemDrop.ItemData.ItemType.Consumable))
            {
                why = grid.SlotAt(x, y) != null
                    ? "The " + grid.SlotAt(x, y) + " slot doesn't take a food slot."
                    : "There's no cell there.";
                return null;
            }
            var clone = loadout.Clone();
            var existing = At(clone, grid, x, y);
            var item = new LoadoutItem();
            if (existing != null)
            {
                if (existing.Food != null) { why = "That cell is a food slot already."; return null; }
                var worn = template != null ? template(existing.Prefab) : null;
                if (!FoodPick.IsFood(worn)) { why = "Only an empty cell or a food can become a food slot."; return null; }
                foreach (var other in clone.Items)
                {
                    // Another item with the same food name would be kept as an item, which
                    // KeepFoodSlots skips when it gives foods to slots, so the slot would never
                    // take it.
                    var t = !ReferenceEquals(other, existing) && other.Food == null ? template(other.Prefab) : null;
                    if (t != null && t.m_shared.m_name == worn.m_shared.m_name)
                    { why = "Another cell of this loadout holds this food too, which would keep the slot from " +
                            "ever taking it: take that one out first."; return null; }
                }
                // A food turned into a slot takes only that food and keeps its count.
                item.Food = FoodRule.OnlyThis(existing.Prefab);
                item.Count = existing.Count;
            }
            else
            {
                // The limit applies only when a new item is added; replacing a food in place keeps
                // the count the same.
                if (loadout.Items.Count >= 128)
                { why = string.Format("A loadout holds at most {0} items.", 128); return null; }
                item.Food = FoodRule.AnyFood();
                item.Count = count;
            }
            // Checked on the clone before the new slot is added, so 16 food slots is the most
            // there can be.
            if (clone.FoodSlots >= 16)
            { why = string.Format("A loadout holds at most {0} food slots.", 16); return null; }
            // For example, a count of 250 becomes 100, and 0 becomes 1.
            item.Count = Math.Max(1, Math.Min(item.Count, 100));
            Places.Of(x, y, grid, item);
            // Replaced at the same index, so the item order stays the same.
            if (existing != null) clone.Items[clone.Items.IndexOf(existing)] = item;
            else clone.Items.Add(item);
            return clone;
        }

        // Change what a food slot may take. why: when the cell isn't a food slot or the rule isn't valid.
        internal static Loadout SetFoodRule(Loadout loadout, GridShape grid, int x, int y, FoodRule rule, out string why)
        {
            why = null;
            var clone = loadout?.Clone();
            var item = At(clone, grid, x, y);
            // A cell that is not a food slot gives a reason, while a null rule gives null without
            // one.
            if (item?.Food == null) { why = "That cell isn't a food slot."; return null; }
            if (rule == null) return null;
            why = rule.WhyNotValid();
            if (why != null) return null;
            // An equal rule is no edit; a rule that is stored is cloned so that the caller's rule
            // is not shared with the loadout.
            if (item.Food.SameAs(rule)) return null;
            item.Food = rule.Clone();
            return clone;
        }

        // The foods among templates, each prefab once, with what they give.
        internal static List<FoodInfo> FoodsAmong(IEnumerable<KeyValuePair<string, ItemDrop.ItemData>> templates)
        {
            var list = new List<FoodInfo>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null input gives an empty list, not null.
            if (templates == null) return list;
            foreach (var kind in templates)
            {
                // seen.Add runs last, so only prefabs that pass the food check are counted as
                // seen.
                if (string.IsNullOrEmpty(kind.Key) || !FoodPick.IsFood(kind.Value) || !seen.Add(kind.Key)) continue;
                var shared = kind.Value.m_shared;
                list.Add(new FoodInfo
                {
                    Prefab = kind.Key,
                    Template = kind.Value,
                    Health = shared.m_food,
                    Stamina = shared.m_foodStamina,
                    Eitr = shared.m_foodEitr,
                });
            }
            return list;
        }

        // Whether the game counts out the prefab in stacks rather than worn singly.
        internal static bool Stackable(ItemDrop.ItemData template)
            => template != null && template.m_shared.m_maxStackSize > 1;

        private static int Clamp(int count, ItemDrop.ItemData template)
            => Math.Max(1, Math.Min(count, Math.Max(1, template.m_shared.m_maxStackSize)));

        // Weapons, tools, gear and misc items fill a grid from the top; the rest from the bottom.
        private static bool TopFirst(ItemDrop.ItemData.ItemType type)
            => type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool
            || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Utility
            || type == ItemDrop.ItemData.ItemType.Misc || type == ItemDrop.ItemData.ItemType.Trinket;

        private static ItemDrop.ItemData.ItemType TypeOf(LoadoutItem item, Func<string, ItemDrop.ItemData> template)
        {
            // A food slot counts as a consumable, so it fits wherever a food slot could be made.
            if (item.Food != null) return ItemDrop.ItemData.ItemType.Consumable;
            var t = template != null ? template(item.Prefab) : null;
            // An item the templates don't know counts as Misc, which no gear slot takes.
            return t != null ? t.m_shared.m_itemType : ItemDrop.ItemData.ItemType.Misc;
        }

        // What a piece is worn as when it is added: its own place when nothing else is worn there, or a free hand.
        // None when the place or the hands it needs are taken.
        internal static WornAs FreeWear(Loadout loadout, ItemDrop.ItemData.ItemType type, out LoadoutItem torchMovesLeft)
        {
            torchMovesLeft = null;
            var body = Matching.BodyPlace(type);
            if (body != WornAs.None)
            {
                foreach (var held in loadout.Items)
                    if (held.Worn == body) return WornAs.None; // the place is taken: the piece stays unworn
                return body;
            }
            LoadoutItem right = null, left = null;
            foreach (var item in loadout.Items)
            {
                if (item.Worn == WornAs.RightHand && right == null) right = item;
                else if (item.Worn == WornAs.LeftHand && left == null) left = item;
            }
            var a = right != null ? (ItemDrop.ItemData.ItemType?)HandType(right) : null;
            var b = left != null ? (ItemDrop.ItemData.ItemType?)HandType(left) : null;
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    if (a == ItemDrop.ItemData.ItemType.OneHandedWeapon && left == null) return WornAs.LeftHand;
                    // A torch is left unworn when the right hand is taken, or when the left hand
                    // holds anything but a shield.
                    return a != null || (b != null && b != ItemDrop.ItemData.ItemType.Shield) ? WornAs.None : WornAs.RightHand;
                case ItemDrop.ItemData.ItemType.Shield:
                    return b != null || (a != null && a != ItemDrop.ItemData.ItemType.OneHandedWeapon
                                         && a != ItemDrop.ItemData.ItemType.Torch)
                        ? WornAs.None : WornAs.LeftHand;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    // The torch is only named here; the caller moves it to the left hand.
                    if (a == ItemDrop.ItemData.ItemType.Torch && left == null) { torchMovesLeft = right; return WornAs.RightHand; }
                    return a != null || (b != null && b != ItemDrop.ItemData.ItemType.Shield && b != ItemDrop.ItemData.ItemType.Torch)
                        ? WornAs.None : WornAs.RightHand;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Tool:
                    // These need both hands free, and a bow is stored as left-handed, matching
                    // WearInHands.
                    return a == null && b == null ? WornAs.RightHand : WornAs.None;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return a == null && b == null ? WornAs.LeftHand : WornAs.None;
                default: // nothing to wear or hold
                    return WornAs.None;
            }
        }

        // The type of what a hand holds; an item the templates don't know counts as a one-handed weapon.
        private static ItemDrop.ItemData.ItemType HandType(LoadoutItem item)
        {
            var t = TemplateOf(item.Prefab);
            // An item the templates don't know is treated as a one-handed weapon, which lets a
            // torch or shield go beside it.
            return t != null ? t.m_shared.m_itemType : ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        // Takes off every item but except that is worn as body; with keepSlot an item in a gear slot stays worn.
        internal static void Unwear(Loadout loadout, GridShape grid, WornAs body, bool keepSlot, LoadoutItem except = null)
        {
            // ReferenceEquals is used so that only that very object is spared, not one that
            // compares equal to it.
            foreach (var item in loadout.Items)
                if (!ReferenceEquals(item, except) && item.Worn == body && (!keepSlot || !InGearSlotHere(item, grid)))
                    item.Worn = WornAs.None;
        }
    }
}
