using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Chests;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StoreStash
{
    // One stack is the game's quick stack of a single stack: point at one in
    // the inventory and press its key.
    internal static class OneStack
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Frame numbers of the last pointer read, key press, request started and click declined;
        /// -1 means none yet, so the first frame never matches.
        /// </summary>
        private static int pointedIn = -1;
        private static ItemDrop.ItemData pointedAt;
        private static int pressedIn = -1;
        private static int startedIn = -1;
        private static int declinedIn = -1;

        internal static readonly MethodInfo Select = typeof(InventoryGui).GetMethod("OnSelectedItem", AnyInstance, null, new[]
        {
            typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier)
        }, null);
        internal static readonly MethodInfo RightClick = typeof(InventoryGui).GetMethod("OnRightClickItem", AnyInstance, null, new[]
        {
            typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i)
        }, null);

        // `m_dragItem` is the stack the game is carrying after a click picked it up.
        private static readonly FieldInfo DragItem = typeof(InventoryGui).GetField("m_dragItem", AnyInstance);

        internal static Func<bool> Carrying = () => InventoryGui.instance != null && DragItem != null && DragItem.GetValue(InventoryGui.instance) != null;
        internal static Func<bool> Showing = () => InventoryGui.instance != null && InventoryGui.IsVisible();
        internal static Func<bool> ChestOpen = () => InventoryGui.instance != null && GameHooks.OpenChest(InventoryGui.instance) != null;

        // The chest open in the inventory window, if any.
        internal static Func<Container> OpenChest = () => InventoryGui.instance != null ? GameHooks.OpenChest(InventoryGui.instance) : null;

        // Whether the player may put things into a chest.
        internal static Func<Container, bool> MayTouch = ChestAccess.MayTouch;

        /// <summary>
        /// Kept as replaceable delegates so the input and game reads can be swapped out without the
        /// game running.
        /// </summary>
        internal static Func<ItemDrop.ItemData> Pointed = PointedInGame;
        internal static Func<KeyCode, bool> Held = key => ZInput.GetKey(key, false);
        internal static Func<int> Frame = () => Time.frameCount;

        // How a stack's own name reads, in its own language.
        internal static Func<string, string> Localize = name => Localization.instance != null ? Localization.instance.Localize(name) : name;

        // A stack one stack has decided to take, with the fewest it has held since,
        // so that a stack that grew meanwhile is noticed.
        internal sealed class Clicked
        {
            internal readonly ItemDrop.ItemData Stack;
            internal int Most { get; private set; }

            internal Clicked(ItemDrop.ItemData stack)
            {
                Stack = stack;
                Most = stack.m_stack;
            }

            // Whether the item is this stack and holds no more than before; its
            // count becomes the new most.
            internal bool Picks(ItemDrop.ItemData item)
            {
                // A different object, even one with the same item, or a stack that grew since, is
                // refused; a smaller count lowers the most, so a later increase still counts as
                // growth.
                if (!ReferenceEquals(item, Stack) || item.m_stack > Most) return false;
                Most = item.m_stack;
                return true;
            }

            // Whether anything has come onto the stack since it was decided on.
            internal bool Grown => Stack.m_stack > Most;
        }

        // Whether the open chest is this one and the player may only look into it.
        internal static bool LooksOnly(Container chest)
        {
            if (chest == null) return false;
            Container open = OpenChest();
            // A chest that is not the open one is never treated as look-only here, even when it
            // may not be touched.
            return open != null && open == chest && !MayTouch(chest);
        }

        // The item under the mouse in the player's own inventory grid, or the
        // gamepad's selected one.
        private static ItemDrop.ItemData PointedInGame()
        {
            InventoryGui window = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            InventoryGrid grid = window != null ? window.m_playerGrid : null;
            if (grid == null || player == null) return null;

            Inventory inventory = player.GetInventory();
            // Pointing only counts when the grid shows the player's own inventory.
            if (grid.GetInventory() != inventory) return null;

            // With an exclusive gamepad the selected item is used and the mouse is ignored.
            if (ZInput.IsExclusiveGamepadActive())
            {
                ItemDrop.ItemData selected = grid.GetGamepadSelectedItem();
                return selected != null && inventory.ContainsItem(selected) ? selected : null;
            }

            EventSystem events = EventSystem.current;
            if (events == null) return null;
            List<RaycastResult> hit = new List<RaycastResult>();
            events.RaycastAll(new PointerEventData(events) { position = ZInput.pointerPosition }, hit);
            // Only the topmost raycast hit is looked at, so an element covered by another UI
            // object gives nothing.
            if (hit.Count == 0 || hit[0].gameObject == null) return null;
            InventoryElement element = hit[0].gameObject.GetComponentInParent<InventoryElement>();
            // The element must be a direct child of the player grid's root; elements of other
            // grids are ignored.
            if (element == null || grid.m_gridRoot == null || element.transform.parent != grid.m_gridRoot) return null;
            Vector2i position = element.Position;
            return inventory.GetItemAt(position.x, position.y);
        }

        // Whether the key may be used for one stack: never a joystick button; a
        // mouse button only with a modifier and when the game's click can be
        // skipped, and the right one not with the favorite or trash modifier.
        internal static bool Allowed(BepInEx.Configuration.KeyboardShortcut key, KeyCode favoriteModifier, KeyCode trashModifier, bool canSkipLeft, bool canSkipRight)
        {
            // Key codes from 330 up are joystick buttons in Unity's KeyCode numbering, and those
            // are never allowed.
            if ((int)key.MainKey >= 330) return false;
            if (key.MainKey == KeyCode.Mouse0 || key.MainKey == KeyCode.Mouse1)
            {
                // A bare mouse button would take every plain click from the game, so a modifier is
                // required.
                if (!key.Modifiers.Any()) return false;
                // When the game's click method was not found, its click can't be skipped, so that
                // button is refused.
                if (key.MainKey == KeyCode.Mouse0 ? !canSkipLeft : !canSkipRight) return false;
                // The right button with the favorite or trash modifier would clash with those
                // marking clicks.
                if (key.MainKey == KeyCode.Mouse1 && key.Modifiers.Any(modifier => modifier != KeyCode.None && (modifier == favoriteModifier || modifier == trashModifier))) return false;
            }
            return true;
        }

        internal static bool Ready()
        {
            BepInEx.Configuration.KeyboardShortcut key = Settings.OneStackKey.Value;
            if (key.MainKey == KeyCode.None || !Showing()) return false;
            if (!Settings.OneStackWithChestOpen.Value && ChestOpen()) return false;

            KeyCode favoriteModifier = Settings.FavoriteModifier.Value;
            KeyCode trashModifier = TrashSettings.On != null && TrashSettings.On.Value && TrashSettings.Modifier != null
                ? TrashSettings.Modifier.Value : KeyCode.None;
            if (!Allowed(key, favoriteModifier, trashModifier, Select != null, RightClick != null)) return false;
            // A left click while carrying a stack belongs to the game's drop or place.
            if (key.MainKey == KeyCode.Mouse0) return !Carrying();
            return key.MainKey != KeyCode.Mouse1 || ((favoriteModifier == KeyCode.None || !Held(favoriteModifier))
                && (trashModifier == KeyCode.None || !Held(trashModifier)));
        }

        internal static bool Pointing() => Target() != null;

        // The stack under the pointer, read once a frame.
        internal static ItemDrop.ItemData Target()
        {
            int now = Frame();
            // The raycast runs once per frame; later calls in the same frame reuse the result,
            // even if the stack has changed since.
            if (now != pointedIn)
            {
                pointedIn = now;
                pointedAt = Pointed();
            }
            return pointedAt;
        }

        internal static void Press()
        {
            int now = Frame();
            // A click already declined this frame was left to the game, so the key does nothing
            // more in the same frame.
            if (declinedIn == now) return;
            pressedIn = now;

            ItemDrop.ItemData stack = Target();
            Player player = Player.m_localPlayer;
            if (!Module.IsOn || stack == null || player == null) return;

            string why = WhyNot(stack, player);
            if (why != null)
            {
                // With a mouse key the game handles the click itself, so no message is shown for
                // it.
                if (!GameClicks(Settings.OneStackKey.Value.MainKey))
                    Messages.AsSet(Name(stack) + ": " + why);
                return;
            }
            // The frame is recorded only when the request is accepted, so the click patches skip
            // the game's click for the rest of that frame.
            if (QuickStack.AskOne(stack, ToPersonal())) startedIn = now;
        }

        internal static bool ToPersonal() => PersonalHeld(Settings.OneStackPersonalModifier.Value, Settings.OneStackKey.Value, Held);

        // Whether the personal modifier is held and isn't part of the key itself.
        internal static bool PersonalHeld(KeyCode modifier, BepInEx.Configuration.KeyboardShortcut key, Func<KeyCode, bool> held)
        {
            // A modifier that is already part of the key is always held while pressing it, so it
            // does not count as a request for personal chests.
            return modifier != KeyCode.None && modifier != key.MainKey && !key.Modifiers.Contains(modifier) && held(modifier);
        }

        private static bool GameClicks(KeyCode button) => button == KeyCode.Mouse0 || button == KeyCode.Mouse1;

        internal static string Name(ItemDrop.ItemData stack) => Localize(stack.m_shared.m_name) ?? stack.m_shared.m_name;

        // Whether the game's click on this stack belongs to one stack instead.
        internal static bool TakesClick(KeyCode button, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!Module.IsOn || item == null) return false;
            BepInEx.Configuration.KeyboardShortcut key = Settings.OneStackKey.Value;
            // A bare button never takes the game's click; the same rule is in Allowed.
            if (key.MainKey != button || !((IEnumerable<KeyCode>)key.Modifiers).Any()) return false;

            InventoryGui window = InventoryGui.instance;
            if (window == null || grid == null || !ReferenceEquals(grid, window.m_playerGrid)) return false;
            if (!Ready() || !key.Modifiers.All(Held)) return false;

            int now = Frame();
            // The decision is made once per frame: started means take the click, while pressed or
            // declined means leave it to the game.
            if (startedIn == now) return true;
            if (pressedIn == now || declinedIn == now) return false;

            Player player = Player.m_localPlayer;
            bool takes = player != null && Keys.Pressed() == Keys.Which.OneStack && Keys.TakingKeys()
                && !Keys.Asking() && ReferenceEquals(Target(), item)
                && WhyNot(item, player) == null && QuickStack.CanAskOne();
            // A refusal is recorded so that a Press later in the same frame doesn't send the stack
            // after the game has already acted on the click.
            if (!takes) declinedIn = now;
            return takes;
        }

        // Why this stack won't be sent, or nothing once it will.
        internal static string WhyNot(ItemDrop.ItemData stack, Player player)
        {
            return WhyNot(stack, ChestHooks.Worn(player, stack), ChestHooks.InHisHand(stack), StackItems.GameRows(player));
        }

        // The test itself, with the player's parts read beforehand.
        internal static string WhyNot(ItemDrop.ItemData stack, bool worn, bool inHand, int gameRows)
        {
            // Checked in this order, so the first reason that applies is the one shown.
            if (worn || stack.m_equipped) return "you're wearing or holding it";
            if (inHand) return "put it down first";
            if (stack.m_shared.m_questItem) return "it can't go into a chest";
            // Rows from zero up to, but not including, the game's row count are accepted; rows
            // outside that range are refused.
            if (stack.m_gridPos.y < 0 || stack.m_gridPos.y >= gameRows) return "only your inventory's own rows are quick stacked";
            return null;
        }

        // Whether any stack gets a chest in any tier.
        private static bool Routed(List<List<List<int>>> tiers)
        {
            return tiers.Any(item => item.Any(tier => tier.Count > 0));
        }

        // Why one stack sent nothing.
        internal static string WhyNothing(StackResult result, Clicked clicked, StackRules rules, bool personal = false)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData stack = clicked != null ? clicked.Stack : null;
            // Any sign that the stack moved, grew, emptied or left the inventory is reported as a
            // change, before the chests are looked at.
            if (result.NoItems || stack == null || clicked.Grown || stack.m_stack <= 0 || player == null || !player.GetInventory().ContainsItem(stack)) return "it changed meanwhile, try again";

            string where = personal ? "your chests nearby" : "the chests nearby";

            if (player != null && rules != null && stack != null)
            {
                List<Container> chests = new List<Container>();
                List<Inventory> inventories = new List<Inventory>();
                // Chests that are open elsewhere or can't be claimed are left out, just as they
                // would be when sending.
                foreach (Container each in ChestFinder.Find(ChestFinder.Where(player), rules.Chests, false))
                    if (each != null && !ChestFinder.OpenElsewhere(each) && !ChestClaims.CantClaim(each, Module.Chests))
                    {
                        chests.Add(each);
                        inventories.Add(each.GetInventory());
                    }
                // If routing still finds a chest for the stack, chests exist and only room was
                // short.
                if (Routed(StackRouting.Tiers(new[] { stack }, chests, inventories, rules, null))) return "no room for it in " + where + " that take it";
            }

            // Chests that were busy, gave no answer, were out of reach or were reserved mean the
            // stack had somewhere to go but nothing moved.
            if (result.ChestsInUse + result.ChestsNoAnswer + result.ChestsOutOfReach + result.ChestsReserved > 0) return "nothing went";

            if (personal) return rules != null && rules.OnlyWhereHeld ? "none of your chests nearby holds any" : "none of your chests nearby takes it";
            return rules != null && rules.OnlyWhereHeld ? "no chest nearby holds any" : "no chest nearby takes it";
        }
    }

    // The inventory's left click (`OnSelectedItem`) is skipped when one stack
    // takes it.
    [HarmonyPatch]
    internal static class OneStackLeftClick
    {
        private static bool Prepare() => OneStack.Select != null;
        private static MethodBase TargetMethod() => OneStack.Select;

        private static bool Prefix(InventoryGrid __0, ItemDrop.ItemData __1, bool __runOriginal)
        {
            // When another prefix has already skipped the method, this one keeps it skipped and
            // does nothing more.
            if (!__runOriginal) return false;
            bool taken = false;
            // Any exception inside the guard leaves taken false, so the game's click runs.
            Module.Guard("taking a click for one stack", () => taken = OneStack.TakesClick(KeyCode.Mouse0, __0, __1));
            return !taken;
        }
    }

    // The same for the right mouse button, whose `OnRightClickItem` is the
    // game's right-click-to-use.
    [HarmonyPatch]
    internal static class OneStackRightClick
    {
        private static bool Prepare() => OneStack.RightClick != null;
        private static MethodBase TargetMethod() => OneStack.RightClick;

        private static bool Prefix(InventoryGrid __0, ItemDrop.ItemData __1, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            bool taken = false;
            Module.Guard("taking a click for one stack", () => taken = OneStack.TakesClick(KeyCode.Mouse1, __0, __1));
            return !taken;
        }
    }
}
