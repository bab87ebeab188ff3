/*
 * Plugs the reserve feature into its host module: settings, hook lookup, the per-frame order and
 * the undo steps. Each frame, ChestClaims.Tick runs before Mark.Update, so claim results land
 * before the key path looks at pending; the button comes last. Undo cancels the pending request,
 * removes the button, then releases held chests. Two Harmony prefixes let Place stacks, by button
 * or by holding E, go ahead only when PlaceStacks.Allows agrees.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using DrareVex.Chests;
using DrareVex.Kit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static BepInEx.BepInDependency;

namespace ReserveStock
{
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.reservestock";
        internal const string Name = "Reserve Stock";
        internal const string Version = "0.1.18";

        /// <summary>
        /// Set by the constructor; Log, IsOn and Guard all reach the host through it.
        /// </summary>
        static Module current;

        internal Module() => current = this;

        internal override string Id => "ReserveStock";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        /// <summary>
        /// Log and IsOn are passed as lambdas, so ChestUser reads them at each use rather than when
        /// this field is set.
        /// </summary>
        internal static readonly ChestUser Chests = new ChestUser(Name, () => Log, Guard, () => IsOn);

        internal override string EnabledDescription =>
            "Turns the mod on or off. Off: no button in the chest window, no key, no hover line, and " +
            "HexQuickStackStorage's quick stack uses reserved chests again. The chests keep their mark, " +
            "and StoreStash, Craft from Chests and Add to Cart still leave them alone. On brings it all back.";
        internal override string SwitchedOffNote => "Reserved chests keep their mark: StoreStash, Craft from Chests and Add to Cart still leave them " +
                                                    "alone, but HexQuickStackStorage's quick stack uses them.";

        internal static ManualLogSource Log => current.Host.Log;
        /// <summary>
        /// Checks current and Host for null, so code running before the module exists sees it as
        /// off.
        /// </summary>
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        internal override string UpdateTask => "reserving chests";

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            ChestHooks.Resolve(missing, Chests);
            GameHooks.Resolve(missing, missingOptional);
            Hex.Resolve(missingOptional);
        }

        internal override string ReadyMessage => "Reserve Stock " + Version + " is ready. " + Hex.Status;

        internal override void Update()
        {
            ChestClaims.Tick();
            Mark.Update();
            WindowButton.Update();
        }

        internal override IEnumerable<Action> UndoSteps
        {
            get
            {
                yield return Mark.Cancel;
                yield return WindowButton.Remove;
                yield return ChestClaims.ReleaseHolds;
            }
        }
    }

    // Place stacks in the chest window.
    [HarmonyPatch]
    internal static class PlaceStacksButton
    {
        /// <summary>
        /// When Prepare returns false, Harmony skips this patch because the hook wasn't found.
        /// </summary>
        static bool Prepare() => GameHooks.OnStackAll != null;
        static MethodBase TargetMethod() => GameHooks.OnStackAll;

        /// <summary>
        /// VeryHigh priority orders this prefix ahead of lower-priority ones; returning false skips
        /// the game's Place stacks.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(InventoryGui __instance) => PlaceStacks.Allows(GameHooks.OpenChest(__instance));
    }

    // Holding E: the chest's answer, ahead of StoreStash's hold-E prefix there, which leaves a skipped one skipped.
    [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
    internal static class PlaceStacksByHoldingE
    {
        /// <summary>
        /// Returning false drops the stacking reply for a reserved chest while the block setting is
        /// on.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(Container __instance) => PlaceStacks.Allows(__instance);
    }
}
