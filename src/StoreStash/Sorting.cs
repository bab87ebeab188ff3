using BepInEx.Bootstrap;
using HarmonyLib;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StoreStash
{
    // The only place that changes anything.
    internal static class Sorting
    {
        // The chest last sorted as it opened, so it is sorted once per opening.
        private static Container openSorted;

        // Whether the multi-user chest mod is loaded, looked for and reported once.
        private static bool lookedForMultiUserChest, multiUserChest, toldCantSort;

        // The scene the biome table was last built for.
        private static ZNetScene biomesAskedFor;

        // A grave is never sorted.
        internal static Func<Container, bool> IsGrave = chest => chest.GetComponentInParent<TombStone>() != null;

        // Whether the chest was built by this player.
        internal static Func<Container, bool> BuiltByMe = chest =>
        {
            var piece = chest.GetComponentInParent<Piece>();
            return piece != null && Game.instance != null && piece.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();
        };

        // A chest marked by someone other than the player at it, for the setting that keeps
        // other people's chests.
        internal static Func<Container, bool> MarkedByOther = chest =>
            ChestMine.MarkedByOther(chest, ChestClaims.PlayerId());

        // A chest sorted as it opens is reloaded first.
        internal static Action<Container> Reload = ChestHooks.Reload;

        // Whatever is being dragged is let go before a sort.
        internal static Action<InventoryGui> LetGo = GameHooks.LetGoOfDrag;

        internal static Action Sound = () =>
        {
            var player = Player.m_localPlayer;
            if (player != null && InventoryGui.instance != null)
                InventoryGui.instance.m_moveItemEffects?.Create(player.transform.position, Quaternion.identity);
        };

        internal static Func<Container, bool> MayTouch = ChestAccess.MayTouch;

        /// <summary>
        /// Forgets the chest sorted on opening once a different chest, or none, is shown, so
        /// opening it again sorts it again.
        /// </summary>
        internal static void Update()
        {
            var gui = InventoryGui.instance;
            var chest = gui != null ? GameHooks.OpenChest(gui) : null;
            if (chest != openSorted) openSorted = null;
        }

        internal static bool KeyLive() => SortSettings.On.Value && InventoryGui.instance != null && InventoryGui.IsVisible();

        // Which grid the key sorts, for the setting held — and your inventory when there's
        // no chest to sort, so the key always does something.
        internal static void KeyPressed()
        {
            var gui = InventoryGui.instance;
            if (!Module.IsOn || !KeyLive()) return;
            var shown = GameHooks.OpenChest(gui);
            // A chest that can't be sorted counts as no chest, so the key falls through to the
            // player's inventory below.
            var chest = Shown(shown) && Sortable(shown) ? shown : null;
            switch (SortSettings.KeyWithChest.Value)
            {
                case SortKeyWithChest.TheChest:
                    if (chest != null) { SortChest(chest, fromButton: true); return; }
                    break;
                case SortKeyWithChest.Both:
                    // The chest is sorted before the player's inventory, and both sorts pass
                    // fromButton, so each can report a refusal or play the sound.
                    if (chest != null) { SortChest(chest, fromButton: true); SortMine(fromButton: true); return; }
                    break;
            }
            SortMine(fromButton: true);
        }

        /// <summary>
        /// Only a chest this client owns and that is in use counts as shown.
        /// </summary>
        internal static bool Shown(Container chest) => chest != null && chest.IsOwner() && chest.IsInUse();

        // ---------- sorting on your own ----------

        internal static bool SortMine(bool fromButton)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || !CanSort()) return false;
            bool keepFavorites = SortSettings.KeepFavorites.Value;
            bool mergeFavorites = SortSettings.MergeFavorites.Value;
            // Favorites matter to this sort, so an unreadable favorites file stops it.
            if (keepFavorites || !mergeFavorites) { if (!Favorites.List.Readable) { Messages.TopLeft("Sort: your favorites file can't be read, so nothing was sorted (see the log)"); return false; } }

            // Anything on the cursor is dropped before items move under it.
            LetGo(InventoryGui.instance);
            // A boundary of 1 starts the sort at row 1, which leaves row 0, the hotbar, untouched.
            bool keepWorn = SortSettings.KeepWorn.Value; int boundary = SortSettings.KeepHotbar.Value ? 1 : 0;
            int rows = StackItems.GameRows(player);

            MineRules(keepWorn, keepFavorites, mergeFavorites, item => ChestHooks.Worn(player, item),
                      Favorites.IsFavorite, ChestHooks.InHisHand, out var pinned, out var unmerged, out var mergeInPlace);
            return After(Sorter.Sort(player.GetInventory(), boundary, rows, pinned, Rules(), unmerged, mergeInPlace), "your inventory", fromButton);
        }

        // What stays where it is, what isn't joined to other stacks, and what is topped up where it lies.
        internal static void MineRules(bool keepWorn, bool keepFavorites, bool mergeFavorites,
                                       Func<ItemDrop.ItemData, bool> worn, Func<ItemDrop.ItemData, bool> favorite,
                                       Func<ItemDrop.ItemData, bool> inHand,
                                       out Func<ItemDrop.ItemData, bool> pinned,
                                       out Func<ItemDrop.ItemData, bool> unmerged,
                                       out Func<ItemDrop.ItemData, bool> mergeInPlace)
        {
            // An item in the hand is always pinned, whatever the settings say.
            pinned = item => (keepWorn && worn(item)) || (keepFavorites && favorite(item)) || inHand(item);
            // Worn items are never merged, even when the keep-worn setting is off and they are
            // free to move.
            unmerged = item => worn(item) || (!mergeFavorites && favorite(item));
            // A favorite that is pinned but may merge is topped up where it lies instead of being
            // moved.
            mergeInPlace = item => mergeFavorites && keepFavorites && favorite(item) && !inHand(item);
        }

        // ---------- sorting a chest ----------

        // From the chest's own button or the key.
        internal static bool SortChest(Container chest, bool fromButton)
        {
            if (!Sortable(chest) || !CanSort()) return false;
            // Checked after Sortable, so a chest owned elsewhere is refused without the cursor
            // being let go.
            if (!chest.IsOwner()) return false;
            LetGo(InventoryGui.instance);
            return SortChestNow(chest, fromButton);
        }

        // ---------- a chest sorted the moment it's opened ----------

        // The same inventory object is reused for every chest, so the comparison
        // is the component's reference, not a picture of it.
        internal static void AsItOpens(InventoryGui gui)
        {
            if (!Module.IsOn || !SortSettings.On.Value || SortSettings.OnOpen.Value == SortOnOpenChoice.Off) return;
            var chest = GameHooks.OpenChest(gui);
            // A chest that is already in use as this runs is skipped here, and so is one already
            // handled during this opening.
            if (chest == null || chest == openSorted || !chest.IsOwner() || chest.IsInUse()) return;
            // Recorded before the remaining guards, so a chest that is refused is not checked
            // again on every frame while it stays open.
            openSorted = chest;
            if (!Sortable(chest) || !SortHooks.CanSort) return;
            if (SortSettings.OnOpen.Value == SortOnOpenChoice.ChestsIBuilt && !BuiltByMe(chest)) return;
            if (!SortSettings.OthersMarked.Value && MarkedByOther(chest)) return;
            // The chest is reloaded before it is sorted, so the sort works on current contents.
            Reload(chest);
            SortChestNow(chest, fromButton: false);
        }

        // Sorting after a tidy: the key's rules, and nothing more — the tidy and the key
        // must sort a chest the same way.
        internal static bool SortForTidy(Container chest)
        {
            // Uses neither the sound nor the on-screen message, and a refusal goes only to the
            // log.
            if (!Sortable(chest) || !SortHooks.CanSort || !chest.IsOwner()) return false;
            var inventory = chest.GetInventory();
            var moved = Sorter.Sort(inventory, 0, inventory.GetHeight(), ChestHooks.InHisHand, Rules(), null, null);
            if (moved.Refused != null)
            {
                Module.Log.LogWarning("Sorting a chest after a tidy was stopped before anything moved: " + moved.Refused + ".");
                return false;
            }
            return moved.AnyChange;
        }

        private static bool SortChestNow(Container chest, bool fromButton)
        {
            var inventory = chest.GetInventory();
            return After(Sorter.Sort(inventory, 0, inventory.GetHeight(), ChestHooks.InHisHand, Rules(), null, null), "the chest", fromButton);
        }

        // ---------- the guards ----------

        internal static bool Sortable(Container chest)
        {
            if (chest == null) return false;
            if (IsGrave(chest)) return false;
            if (!MayTouch(chest)) return false;
            return !MultiUserChestLoaded();
        }

        /// <summary>
        /// The plugin table is read once. Both the answer and the log line come from that first
        /// look.
        /// </summary>
        private static bool MultiUserChestLoaded()
        {
            if (!lookedForMultiUserChest)
            {
                lookedForMultiUserChest = true;
                multiUserChest = Chainloader.PluginInfos.TryGetValue("com.maxsch.valheim.MultiUserChest", out var info) && info.Instance != null;
                if (multiUserChest) Module.Log.LogInfo("MultiUserChest is loaded, so chests aren't sorted (it lets two players have one chest open, each with a copy). Your inventory still is.");
            }
            return multiUserChest;
        }

        private static bool CanSort()
        {
            if (SortHooks.CanSort) return true;
            // The message is shown only the first time a sort is refused for this reason.
            if (!toldCantSort) { toldCantSort = true; Messages.TopLeft("Sort: the game has changed, so sorting is off (see the log)"); }
            return false;
        }

        // ---------- the rules and the outcome ----------

        private static SortRules Rules()
        {
            var rules = SortRules.FromSettings();
            // The biome table is built again whenever the scene object changes, and only for the
            // recommended order, the one that reads biomes.
            if (rules.Order == SortOrderChoice.PacksOrder && biomesAskedFor != ZNetScene.instance)
            {
                biomesAskedFor = ZNetScene.instance;
                DrareVex.Catalogue.Biomes.Build(line => Module.Log.LogInfo(line));
            }
            return rules;
        }

        // A refused sort is logged (and said when it came from a button); a sort that moved
        // something from a button plays the move sound.
        private static bool After(SortOutcome outcome, string what, bool fromButton)
        {
            if (outcome.Refused != null)
            {
                Module.Log.LogWarning("Sorting " + what + " was stopped before anything moved: " + outcome.Refused + ".");
                if (fromButton) Messages.TopLeft("Sort: stopped before anything moved (see the log)");
                return false;
            }
            // A sort that moved nothing makes no sound.
            if (outcome.AnyChange && fromButton && SortSettings.Sound.Value) Sound();
            return outcome.AnyChange;
        }
    }

    // Sorting a chest as the inventory shows it.
    [HarmonyPatch]
    internal static class SortAsItOpens
    {
        /// <summary>
        /// Without the target method the patch is not applied, and chests are simply not sorted as
        /// they open.
        /// </summary>
        private static bool Prepare() => SortHooks.UpdateContainer != null;
        private static MethodBase TargetMethod() => SortHooks.UpdateContainer;
        private static void Prefix(InventoryGui __instance)
        {
            if (Module.IsOn) Module.Guard("sorting a chest as it opens", () => Sorting.AsItOpens(__instance));
        }
    }
}
