using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PowerWheel
{
    // Warns when the patch on Player.Update isn't being reached.
    //
    // Another mod's prefix may stop the method before our patch runs, while
    // our patch is still registered. Then F works as in the game and the mod's
    // own key does nothing; this notices it and warns once, with the list of
    // what does patch Player.Update.
    internal static class PatchCheck
    {
        // seconds a character must be in the world before it's judged
        private const float Patience = 5f;
        /// <summary>
        /// Both times must pass, so a few slow frames or a burst of fast ones do not trigger a
        /// warning early.
        /// </summary>
        private const int PatienceFrames = 30;

        private static Player seen;
        private static float lastRun;
        private static int lastRunFrame;
        private static bool warned;

        internal static void Ran()
        {
            lastRun = Time.unscaledTime;
            lastRunFrame = Time.frameCount;
            // A later run clears the warning, so the warning can come again if the patch stops
            // once more.
            if (warned) { warned = false; Module.Log.LogInfo("Its patch on Player.Update runs again."); }
        }

        internal static void LateTick()
        {
            Player player = Player.m_localPlayer;
            // A new or absent character restarts the wait, so loading into the world is never
            // judged.
            if (player == null || !ReferenceEquals(player, seen))
            {
                seen = player;
                lastRun = Time.unscaledTime;
                lastRunFrame = Time.frameCount;
                return;
            }
            if (warned || Time.unscaledTime - lastRun < Patience || Time.frameCount - lastRunFrame < PatienceFrames) return;
            warned = true;
            Module.Log.LogWarning("Its patch on Player.Update hasn't run for " + Patience.ToString("0")
                + " s with your character in the world, so the key never reaches it: F works as in the game and its own key does nothing. "
                + Listed());
        }

        // what does patch Player.Update, from Harmony's own record
        internal static string Listed()
        {
            // With no target method, or no Harmony record for it, the list says none.
            Patches patches = GameHooks.PlayerUpdate != null ? Harmony.GetPatchInfo(GameHooks.PlayerUpdate) : null;
            List<string> listed = new List<string>();
            if (patches != null)
            {
                listed.AddRange(patches.Prefixes.Select(p => Of("prefix", p)));
                listed.AddRange(patches.Postfixes.Select(p => Of("postfix", p)));
                listed.AddRange(patches.Transpilers.Select(p => Of("transpiler", p)));
                listed.AddRange(patches.Finalizers.Select(p => Of("finalizer", p)));
            }
            return "The Harmony patches on Player.Update (hooks made another way aren't listed): "
                + (listed.Count > 0 ? string.Join("; ", listed) : "none") + ".";
        }

        private static string Of(string kind, Patch patch)
        {
            // Missing method information prints as empty text, not as an error.
            return kind + " " + patch.PatchMethod?.DeclaringType?.FullName + "." + patch.PatchMethod?.Name
                + " by " + patch.owner + " (priority " + patch.priority + ")";
        }
    }
}
