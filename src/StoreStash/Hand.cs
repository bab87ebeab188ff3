using System;
using System.Collections.Generic;
using HarmonyLib;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// Stacking into one chest: the game's Place stacks button on an open chest, and holding E on a
    /// chest.
    /// </summary>
    internal static class Hand
    {
        /// <summary>
        /// True means the press was handled here and the game's own Place stacks must not run;
        /// false hands it back to the game.
        /// </summary>
        internal static bool PlaceStacks(InventoryGui gui)
        {
            if (!Module.IsOn || !Settings.PlaceStacks.Value) return false;

            Container chest = GameHooks.OpenChest(gui);
            // Unity's overloaded comparison is used so a destroyed chest counts as missing too.
            if (!(chest != null)) return false;

            Player local = Player.m_localPlayer;
            // Stacking while teleporting is left to the game, since the player is between places.
            if (!(local != null) || local.IsTeleporting()) return false;

            // The click on the button also begins a drag of a stack; let go of it now so that stack
            // is not dropped back afterwards.
            GameHooks.LetGoOfDrag(gui);
            return StackInto(chest, holdingE: false);
        }

        /// <summary>
        /// Holding E on a chest stacks into it. False leaves the press to the game.
        /// </summary>
        internal static bool HoldE(Container chest)
        {
            if (!Module.IsOn || !Settings.HoldE.Value || !(chest != null) || Player.m_localPlayer == null) return false;
            return StackInto(chest, holdingE: true);
        }

        /// <summary>
        /// Stack into the one chest with the hand rules, unless it is reserved or the favorites file
        /// can't be read; a stacker that is already busy is reported as the chest being in use.
        /// </summary>
        private static bool StackInto(Container chest, bool holdingE)
        {
            if (Settings.ReservedByHand.Value && ChestReserve.IsReserved(chest))
            {
                Once("This chest is reserved: Place stacks leaves it alone (StoreStash's setting).");
                // True even though nothing moved: the reserved message stands in for the game's
                // own handling, which would stack anyway.
                return true;
            }

            // A file that could not be read would treat every favourite as unknown; say so once.
            if (Favorites.List.Readable == false)
            {
                Once("Your favorites file can't be read, so nothing was stacked (see the log).");
                return true;
            }

            // Start returns false when a stack is already running; the result callback only comes
            // for a started stack, so the message here is the only report in that case.
            if (!ChestStacker.Start(Module.Chests, Settings.HandRules(), new[] { chest },
                    result => Stacked(chest, result, holdingE)))
                Messages.Center("$msg_inuse");

            return true;
        }

        /// <summary>
        /// Say it at most once a frame, so repeated calls within one frame show one message.
        /// </summary>
        private static void Once(string text)
        {
            // Both early returns still report true, so a second call in the same frame is
            // swallowed silently rather than repeated.
            if (Frame() == toldIn) return;
            toldIn = Frame();
            Messages.Center(text);
        }

        private static void Stacked(Container chest, StackResult result, bool holdingE)
        {
            // Nothing moved only because chests were busy or did not answer, so report the chest
            // as in use instead of "nothing to stack".
            if (result.Moved == 0 && result.ChestsInUse + result.ChestsNoAnswer > 0)
            {
                Messages.Center("$msg_inuse");
                return;
            }

            // The Place stacks button gets no message here; the open chest window shows the result
            // itself.
            if (holdingE)
            {
                Messages.Center(result.Moved > 0
                    ? $"$msg_stackall {result.Moved}"
                    : "$msg_stackall_none");

                // The game's sound for moving items, played once when something moved.
                if (result.Moved > 0 && InventoryGui.instance != null && chest != null)
                    InventoryGui.instance.m_moveItemEffects.Create(chest.transform.position, Quaternion.identity);
            }

            // Counted in the player's stats as a stack into a chest.
            if (Game.instance != null)
                Game.instance.IncrementPlayerStat(PlayerStatType.ItemStackChest);
        }

        /// <summary>The frame, as the tests may read it.</summary>
        internal static Func<int> Frame = () => Time.frameCount;

        /// <summary>
        /// Minus one never equals a real frame count, so the first message is always shown.
        /// </summary>
        private static int toldIn = -1;
    }

    /// <summary>
    /// Takes over the game's Place stacks button on an open chest, when the game offers it.
    /// </summary>
    [HarmonyPatch]
    internal static class PlaceStacksButton
    {
        private static bool Prepare() => GameHooks.CanTakeOverPlaceStacks;

        private static System.Reflection.MethodBase TargetMethod() => GameHooks.OnStackAll;

        private static bool Prefix(InventoryGui __instance, bool __runOriginal)
        {
            // Another prefix already skipped the original; keep it skipped and do nothing.
            if (!__runOriginal) return false;

            bool done = false;
            Module.Guard("doing Place stacks", () => done = Hand.PlaceStacks(__instance));
            // Guard swallows failures, leaving done false, so the game's own Place stacks still
            // runs after an error.
            return !done;
        }
    }

    /// <summary>
    /// Answers the game's hold-E stack on a chest; the game's own handling runs when this does not.
    /// </summary>
    [HarmonyPatch]
    internal static class HoldingE
    {
        private static bool Prepare() => GameHooks.StackResponse != null;

        private static System.Reflection.MethodBase TargetMethod() => GameHooks.StackResponse;

        private static bool Prefix(Container __instance, bool __1, bool __runOriginal)
        {
            // The second argument false is not the stacking case; pass it through with the
            // original's run flag unchanged.
            if (!__runOriginal || !__1) return __runOriginal;

            bool done = false;
            Module.Guard("stacking by holding E", () => done = Hand.HoldE(__instance));
            return !done;
        }
    }
}
