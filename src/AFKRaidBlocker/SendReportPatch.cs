using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AFKRaidBlocker
{
    /// <summary>
    /// Holds random events off in the report this client sends about itself to the server, while you're
    /// away: the report is masked before sending and put back as it was afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class SendReportPatch
    {
        private static MethodBase TargetMethod() => GameHooks.SendReport;

        /// <summary>
        /// __state stays null when nothing is held off, and the Finalizer then has nothing to put
        /// back.
        /// </summary>
        private static void Prefix(ZNet __instance, out ReportMask __state)
        {
            __state = null;
            if (!Away.HoldsOff || !Module.IsOn) return;

            ReportMask mask = new ReportMask();
            __state = mask;
            Dictionary<string, string> report = __instance.m_serverSyncedPlayerData;
            HeldOff what = Settings.HeldOff.Value;
            // Values are read here so the masking uses the settings as they stood at this send.
            Module.Guard("holding off raids in your report to the server", () => mask.Apply(report, what));
        }

        /// <summary>
        /// Runs even if sending throws, so the real report is always put back; the original
        /// exception is passed on unchanged.
        /// </summary>
        private static Exception Finalizer(ZNet __instance, ReportMask __state, Exception __exception)
        {
            if (__state != null && __state.Changed)
            {
                try { __state.Restore(__instance.m_serverSyncedPlayerData); }
                catch (Exception ex) { Module.Log.LogError("Couldn't put your report to the server back as it was: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return __exception;
        }
    }

    /// <summary>
    /// Holds random events off when this game, acting as the server, reads the local player's own report
    /// directly from its own synced data rather than from a sent copy.
    /// </summary>
    [HarmonyPatch]
    internal static class ReadReportPatch
    {
        private static MethodBase TargetMethod() => GameHooks.ReadReport;

        private static void Postfix(Dictionary<string, string> playerData,
            ref RandEventSystem.PlayerEventData eventData, ref bool __result)
        {
            if (!__result || !Away.HoldsOff || !Module.IsOn) return;
            ZNet net = ZNet.instance;
            // Only the local player's own data is touched; other players' reports read by this
            // server pass unchanged.
            if (net == null || playerData != net.m_serverSyncedPlayerData) return;

            // A copy is taken because a ref parameter can't be captured by the lambda.
            RandEventSystem.PlayerEventData reading = eventData;
            // If the guard catches an error, kept stays true and the data goes through unchanged.
            bool kept = true;
            Module.Guard("holding off raids in your own report, read by your game as the server", () => kept = ReportMask.Held(true, ref reading.baseValue, Settings.HeldOff.Value));
            // Dropped data is cleared and reported as not found, so the player is left out of
            // random events.
            eventData = kept ? reading : default;
            __result = kept;
        }
    }

    /// <summary>
    /// Adds the away mark to other players' name labels after the game has updated them.
    /// </summary>
    [HarmonyPatch]
    internal static class NameLabelsPatch
    {
        /// <summary>
        /// The patch is skipped entirely when the label hook can't be found.
        /// </summary>
        private static bool Prepare() => GameHooks.CanShowMarks;
        private static MethodBase TargetMethod() => GameHooks.UpdateHuds;
        private static void Postfix(EnemyHud __instance)
        {
            if (!Module.IsOn || !Settings.SeeMarks.Value) return;
            Mark.OnHuds(__instance);
        }
    }
}
