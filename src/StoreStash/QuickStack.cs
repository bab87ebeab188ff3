using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StoreStash
{
    /// <summary>
    /// The quick stack: what you carry goes into the chests nearby by the rules (the key, the button), into your
    /// personal chests only (the personal key and button), or one stack alone (one stack). A quick stack asked while
    /// chests are being claimed waits for them a little, then says they are busy.
    /// </summary>
    internal static class QuickStack
    {
        /// <summary>How long a quick stack waits for other claims on chests to end, in seconds.</summary>
        internal const float WaitFor = 5f;

        private sealed class Request
        {
            internal bool Personal;
            internal OneStack.Clicked One;
            internal StackRules Rules;
            internal float Since;
            internal bool Started;
            internal Dictionary<ItemDrop.ItemData, int> Hotbar;
        }

        private static Request current;

        /// <summary>Whether a quick stack is asked for and not yet done.</summary>
        internal static bool Running => current != null;

        internal static Func<float> Clock = () => Time.time;

        /// <summary>Asks for a quick stack of everything the rules let go: into the chests nearby, or your personal ones.</summary>
        internal static void Ask(bool personal = false)
        {
            if (!Module.IsOn || Running) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            if (!Settings.WithChestOpen.Value && InventoryGui.instance != null && GameHooks.OpenChest(InventoryGui.instance) != null) return;
            if (!Favorites.List.Readable)
            {
                Messages.TopLeft("Quick stack: your favorites file can't be read, so nothing was put away (see the log)");
                return;
            }
            Begin(new Request { Personal = personal, Rules = personal ? Settings.PersonalRules() : Settings.Rules() });
        }

        /// <summary>Asks for a quick stack of one stack; true when it is taken on.</summary>
        internal static bool AskOne(ItemDrop.ItemData stack, bool personal)
        {
            if (!Module.IsOn || stack == null || !CanAskOne()) return false;
            OneStack.Clicked clicked = new OneStack.Clicked(stack);
            Begin(new Request { Personal = personal, One = clicked, Rules = Settings.OneStackRules(clicked, personal) });
            return true;
        }

        /// <summary>Whether one stack could be taken on now: nothing else is stacking or claiming chests.</summary>
        internal static bool CanAskOne() => !Running && !ChestStacker.Busy && !ChestClaims.Busy;

        /// <summary>Tries a waiting quick stack again, and gives up on it after a while.</summary>
        internal static void Update()
        {
            if (current == null || current.Started) return;
            if (!Module.IsOn) { current = null; return; }
            if (TryStart(current)) return;
            if (Clock() - current.Since > WaitFor)
            {
                current = null;
                Messages.AsSet("Quick stack: the chests nearby are busy, try again in a moment");
            }
        }

        /// <summary>Forgets a quick stack still waiting; one under way finishes, but says nothing.</summary>
        internal static void Cancel()
        {
            current = null;
        }

        private static void Begin(Request request)
        {
            request.Since = Clock();
            current = request;
            TryStart(request);
        }

        private static bool TryStart(Request request)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { current = null; return true; }
            List<Container> chests = ChestFinder.Find(ChestFinder.Where(player), request.Rules.Chests, false)
                .FindAll(chest => ChestAccess.MayTouch(chest));
            // Where the hotbar's stacks stood, to tell afterwards whether any went.
            request.Hotbar = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_gridPos.y == 0) request.Hotbar[item] = item.m_stack;
            request.Started = true;
            if (ChestStacker.Start(Module.Chests, request.Rules, chests.ToArray(), result => Done(request, result))) return true;
            request.Started = false;
            return false;
        }

        private static void Done(Request request, StackResult result)
        {
            if (current == request) current = null;
            if (!Module.IsOn) return;
            Player player = Player.m_localPlayer;

            if (request.One != null)
            {
                ItemDrop.ItemData stack = request.One.Stack;
                int stayed = player != null && player.GetInventory().ContainsItem(stack) ? stack.m_stack : 0;
                string why = result.Moved == 0 ? OneStack.WhyNothing(result, request.One, request.Rules, request.Personal) : null;
                Messages.AfterQuickStack(result, request.Personal, OneStack.Name(stack), stayed, why);
            }
            else Messages.AfterQuickStack(result, request.Personal);

            if (result.Moved <= 0) return;
            if (Settings.Sound.Value && player != null && InventoryGui.instance != null)
                InventoryGui.instance.m_moveItemEffects?.Create(player.transform.position, Quaternion.identity);
            foreach (Container chest in result.ChestsUsed) LightUp.Light(chest);
            HotbarNote(request, player);
            Tidy.AfterQuickStack(result);
        }

        /// <summary>The first time a quick stack takes something from the hotbar, it says so, once.</summary>
        private static void HotbarNote(Request request, Player player)
        {
            if (request.One != null || Settings.HotbarNoteShown.Value || player == null || request.Hotbar == null) return;
            Inventory inventory = player.GetInventory();
            bool went = request.Hotbar.Any(stack => !inventory.ContainsItem(stack.Key) || stack.Key.m_stack < stack.Value);
            if (!went) return;
            Settings.HotbarNoteShown.Value = true;
            Messages.Center("Quick stack puts away your hotbar's items too, but never your favorites or what you hold (StoreStash's setting \"The hotbar\").");
        }

        /// <summary>Whether the keys are the mod's now: the player is there, and nothing else takes the keyboard.</summary>
        internal static bool TakesKeys()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            return !Typing() && !ManagerWindowOpen();
        }

        /// <summary>Whether a text box has the keys: the game's and most mods' search boxes, signs, map pins.</summary>
        private static bool Typing()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected == null) return false;
            InputField plain = selected.GetComponent<InputField>();
            if (plain != null && plain.isFocused) return true;
            TMP_InputField fancy = selected.GetComponent<TMP_InputField>();
            return fancy != null && fancy.isFocused;
        }

        /// <summary>Whether the configuration manager's window (F1) is open; false when it can't be asked.</summary>
        internal static bool ManagerWindowOpen()
        {
            BaseUnityPlugin manager = ManagerLink.Plugin();
            if (manager == null) return false;
            PropertyInfo open = manager.GetType().GetProperty("DisplayingWindow", BindingFlags.Public | BindingFlags.Instance);
            if (open == null || open.PropertyType != typeof(bool)) return false;
            try { return (bool)open.GetValue(manager, null); }
            catch (Exception) { return false; }
        }
    }
}
