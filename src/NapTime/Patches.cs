/*
 * Two Harmony patches hook the game's bed and sleep. One adds the nap keys to a bed's hover text
 * once server rules are known; the other follows the local player lying down and waking. The wake
 * patch's prefix works out in __state whether the call wakes a sleeper, and its postfix uses that
 * to say a waking line and clear LastLieDownNap.
 */
using HarmonyLib;
using DrareVex.Kit;
using DrareVex.Naps;
using UnityEngine;

namespace NapTime
{
    // The bed's hover text names the nap keys where naps are answered.
    [HarmonyPatch(typeof(Bed), "GetHoverText")]
    internal static class BedHoverPatch
    {
        private static void Postfix(Bed __instance, ref string __result)
        {
            if (!Module.IsOn || Server.Now == null || string.IsNullOrEmpty(__result)) return;
            string text = __result;
            // Beds.Hover writes into a local copy, so if it throws under Guard, the game's own
            // text stands.
            Module.Guard("showing the bed's nap keys", () => { text = Beds.Hover(__instance, text); });
            __result = text;
        }
    }

    // The local player lying down and waking: when they lay down, that they woke, and the line said on waking.
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class WakePatch
    {
        private static void Prefix(Player __instance, bool sleep, out bool __state)
        {
            // Read before the game changes IsSleeping: true only when someone asleep is woken.
            __state = !sleep && __instance.IsSleeping();
            if (__instance != Player.m_localPlayer) return;
            if (__state)
            {
                // Starts the wait for a fresh clock reading in this ZNet world.
                Clock.Woke(ZNet.instance);
                return;
            }
            // Only a lie-down from awake stamps SleptAt; a repeated sleep call keeps the first
            // time.
            if (sleep && !__instance.IsSleeping()) Beds.SleptAt = Time.time;
        }

        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state || __instance != Player.m_localPlayer) return;
            if (Module.IsOn && Settings.Messages.Value)
            {
                Module.Guard("saying good evening", () =>
                {
                    Served rules = Server.Now;
                    if (NapRules.WokeFromNap(rules, Beds.SkyFromClock()))
                    {
                        Say.Center("Good evening");
                        return;
                    }
                    string line = Beds.NoNapLine(rules);
                    if (line != null) Say.Center(line);
                });
            }
            // Cleared on every local wake, even with the module or messages off.
            Beds.LastLieDownNap = false;
        }
    }
}
