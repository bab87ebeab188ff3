using System;
using HarmonyLib;
using UnityEngine;

namespace TopperUpper.Loose
{
    /// <summary>
    /// Another game's ask for an item on the ground that this game no longer looks after is skipped without the
    /// game's log lines, and one line a minute says how many were skipped.
    /// </summary>
    internal static class QuietRepeatAsk
    {
        private static readonly AskTally Tally = new AskTally();

        /// <summary>Whether the game's own handling of the ask is skipped: the setting is on and this game isn't the item's owner.</summary>
        internal static bool Skip(ItemDrop drop, long asker)
        {
            if (!Module.IsOn || !Settings.SkipRepeatAskLog.Value || drop == null) return false;
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.IsOwner()) return false;
            Tally.Add(asker, Time.realtimeSinceStartup);
            return true;
        }

        internal static void Tick()
        {
            string line = Tally.Due(Time.realtimeSinceStartup);
            if (line != null) Module.Log.LogInfo(line);
        }

        internal static void Forget() => Tally.Clear();
    }

    /// <summary>An ask for an item's ownership, skipped when this game no longer looks after the item.</summary>
    [HarmonyPatch(typeof(ItemDrop), "RPC_RequestOwn")]
    internal static class QuietRepeatAskPatch
    {
        private static bool Prefix(ItemDrop __instance, long __0)
        {
            bool skip = false;
            if (Module.IsOn) Module.Guard("skipping a repeat ownership request", () => skip = QuietRepeatAsk.Skip(__instance, __0));
            return !skip;
        }
    }
}
