/*
 * Hooks the game's code and Hex's quick-stack methods through Harmony. A chest's hover text gets
 * the reserve line and key hint appended last. Container.Interact is skipped while the reserve key
 * is held at a reservable chest, so that E press toggles the mark instead of opening the chest.
 * Hex's container check and single-chest stack are narrowed for reserved or untouchable chests.
 * PlaceStacks holds the shared block rule and its once-a-frame message.
 */
using HarmonyLib;
using DrareVex.Chests;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ReserveStock
{
    // The reserve line and the key hint in a chest's hover text.
    internal static class Hover
    {
        /// <summary>
        /// Computed once from ReserveLock's colour as a #RRGGBB tag.
        /// </summary>
        static readonly string ReservedColor = "#" + ColorUtility.ToHtmlStringRGB(ReserveLock.ReservedColor);

        internal static string Add(Container chest, string text)
        {
            // Same exact-type test as Mark.Reservable, so derived containers keep their text
            // unchanged.
            if (chest.GetType() != typeof(Container)) return text;
            bool reserved = ChestReserve.IsReserved(chest);
            if (reserved && Settings.ShowHoverLine.Value) text += "\n<color=" + ReservedColor + ">Reserved</color>";
            // The hint shows only when the key would act now: WhyNot is asked about the opposite
            // of the current mark.
            if (Settings.ShowKeyHint.Value && Settings.Key.Value.MainKey != KeyCode.None && Mark.Reservable(chest) && Mark.WhyNot(chest, !reserved) == null)
                text += "\n[<color=yellow><b>" + Settings.KeyText(Settings.Key.Value) + "</b></color>] " + (reserved ? "Unreserve" : "Reserve");
            return text;
        }
    }

    // Adds the reserve line and the key hint to a chest's hover text.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class SayReservedWhenPointing
    {
        /// <summary>
        /// Last priority, so these lines come after every other postfix's text.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Container __instance, ref string __result)
        {
            if (!Module.IsOn || __instance == null || __result == null) return;
            if (!Settings.ShowHoverLine.Value && !Settings.ShowKeyHint.Value) return;
            // Copied to a local, since a ref parameter can't be captured by the lambda that Guard
            // runs.
            string result = __result;
            Module.Guard("showing a chest's reserve in its hover text", () => result = Hover.Add(__instance, result));
            __result = result;
        }
    }

    // While the key is held, E at a reservable chest doesn't open it.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class KeyDoesntOpenTheChest
    {
        static bool Prefix(Container __instance, Humanoid character, ref bool __result)
        {
            // Only the local player's own Interact is affected; other characters pass through.
            if (!Module.IsOn || character == null || character != (Humanoid)Player.m_localPlayer) return true;
            if (!Settings.Held(Settings.Key.Value) || !Mark.Reservable(__instance)) return true;
            // With the original skipped, false tells the caller that the interaction didn't
            // happen.
            __result = false;
            return false;
        }
    }

    // HexQuickStackStorage's quick stack leaves reserved chests alone.
    [HarmonyPatch]
    internal static class QuickStackLeavesReservedChestsAlone
    {
        static bool Prepare() => Hex.CanUseContainer != null;
        static MethodBase TargetMethod() => Hex.CanUseContainer;

        static void Postfix(Container __0, ref bool __result)
        {
            // Only a true result is examined, so this can turn a usable chest unusable but never
            // the reverse.
            if (!__result || !Module.IsOn) return;
            bool usable = __result;
            Module.Guard("keeping quick stack out of reserved chests", () => usable = Hex.MayUse(__0, usable));
            __result = usable;
        }
    }

    internal static class PlaceStacks
    {
        /// <summary>
        /// Frame of the last message; -1 before any.
        /// </summary>
        static int toldIn = -1;

        // Whether the setting blocks Place stacks at this chest.
        internal static bool Blocks(Container chest, bool setting) => setting && Module.IsOn && chest != null && ChestReserve.IsReserved(chest);

        // Says why at most once a frame.
        internal static bool Blocked(Container chest)
        {
            if (!Blocks(chest, Settings.BlockPlaceStacks.Value)) return false;
            // One message per frame, even when several blocked calls arrive in it.
            if (Time.frameCount != toldIn)
            {
                toldIn = Time.frameCount;
                Messages.Center("This chest is reserved: Place stacks leaves it alone (Reserve Stock's setting).");
            }
            return true;
        }

        internal static bool Allows(Container chest)
        {
            // Starts false, so Place stacks goes ahead unless Blocked sets it.
            bool blocked = false;
            Module.Guard("keeping Place stacks out of a reserved chest", () => blocked = Blocked(chest));
            return !blocked;
        }
    }

    // HexQuickStackStorage's Place stacks: blocked at a reserved chest when set, and always at another player's personal chest.
    [HarmonyPatch]
    internal static class HexPlaceStacks
    {
        static bool Prepare() => Hex.QuickStackOne != null;
        static MethodBase TargetMethod() => Hex.QuickStackOne;

        /// <summary>
        /// &amp;&amp; stops at the first refusal, so only one message is shown.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(Container __1) => PlaceStacks.Allows(__1) && Touchable(__1);

        static bool Touchable(Container chest)
        {
            bool allowed = true;
            Module.Guard("keeping Place stacks out of another player's personal chest", () =>
            {
                if (Module.IsOn && chest != null && !ChestAccess.MayTouch(chest))
                {
                    allowed = false;
                    Messages.Center(ChestMine.Whose(chest, true) + " personal chest:\nlook, don't touch.");
                }
            });
            return allowed;
        }
    }
}
