using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper.Loose
{
    // Telling laid eggs apart from other eggs, for "hens only": an egg spawned next to a hen while it procreates is marked as laid.
    internal static class EggMarks
    {
        // Set on a laid egg's network data.
        internal const string Key = "modprojects.topperupper.laid";

        // How near its parent a spawned egg must be to count as laid.
        internal const float NearParent = 10f;

        // Once marking fails, it stops, and the note says so once.
        private static bool lost;

        private static bool warned;

        internal static bool Laid(ZDO zdo)
        {
            return zdo != null && zdo.GetBool(Key);
        }

        // How many items are loaded before laying; -1 when marking is off or the list can't be read.
        internal static int Before()
        {
            if (lost || !Module.IsOn)
            {
                return -1;
            }

            List<ItemDrop> loaded = GameWorld.Loaded();

            if (loaded == null)
            {
                Lose("the game's list of loaded items wasn't found (ItemDrop.s_instances)", null);
                return -1;
            }

            return loaded.Count;
        }

        // Marks the eggs loaded since Before was taken that lie near the hen and are owned by this game.
        internal static void After(Procreation tame, int before)
        {
            // A negative count means Before turned marking off or failed, so nothing is marked.
            if (before < 0 || tame == null)
            {
                return;
            }

            try
            {
                List<ItemDrop> loaded = GameWorld.Loaded();
                if (loaded == null)
                {
                    return;
                }

                Vector3 at = tame.transform.position;

                // Only items past the count taken before Procreate are looked at, which rests on
                // new items being added at the end of the list.
                for (int i = before; i < loaded.Count; i++)
                {
                    ItemDrop item = loaded[i];
                    if (item == null || item.GetComponent<EggGrow>() == null)
                    {
                        continue;
                    }

                    // Squared distances avoid a square root: 10 units from the hen gives 100.
                    if ((item.transform.position - at).sqrMagnitude > NearParent * NearParent)
                    {
                        continue;
                    }

                    ZNetView view = item.GetComponent<ZNetView>();
                    // Only the owner writes the mark, so a game that doesn't own the egg leaves it
                    // alone.
                    if (view != null && view.IsValid() && view.IsOwner())
                    {
                        view.GetZDO().Set(Key, true);
                    }
                }
            }
            catch (Exception error)
            {
                // Any failure stops marking for the rest of the session, through the flag Lose
                // sets.
                Lose("marking a laid egg failed", error);
            }
        }

        // Called with the patch's outcome: when it failed, undoes this mod's patches on the method and raises the same note as
        // any other failure here.
        internal static Exception Patching(MethodBase original, Exception error, Harmony harmony)
        {
            if (error == null)
            {
                return null;
            }

            try
            {
                if (original != null && harmony != null)
                {
                    // Only this mod's own patches on the method are removed, by its Harmony id.
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
                }
            }
            catch (Exception)
            {
            }

            Lose($"the game's {original?.DeclaringType?.Name}.{original?.Name} couldn't be changed (another mod's patch on it may have failed first)", error);
            // Returning null swallows the error, so the failed patch doesn't stop the game
            // loading.
            return null;
        }

        private static void Lose(string why, Exception error)
        {
            // Lost is set on every failure, but the warning is written once only.
            lost = true;

            if (warned)
            {
                return;
            }

            // Set before warning so a failure inside the warning can't make it repeat.
            warned = true;

            try
            {
                Module.Warn($"Topper-Upper: {why}. Until the game is started again, eggs laid now aren't marked as laid, so while \"Only eggs " +
                            $"hens laid\" is on they stay on the ground. Everything else goes on." +
                            (error == null ? string.Empty : "\n" + error));
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class MarkLaidEggs
    {
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => EggMarks.Patching(original, ex, harmony);

        /// <summary>
        /// The count is passed from prefix to postfix through Harmony's per-call state.
        /// </summary>
        private static void Prefix(out int __state) => __state = EggMarks.Before();

        private static void Postfix(Procreation __instance, int __state) => EggMarks.After(__instance, __state);
    }
}
