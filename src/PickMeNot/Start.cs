using System.Reflection;
using HarmonyLib;
using DrareVex.Kit;

namespace PickMeNot;

// A locked plant isn't picked; with the key held on a plant the pick goes to the key instead.
[HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
internal static class PickByHand
{
    private static bool Prefix(Pickable __instance, Humanoid character, bool repeat, ref bool __result)
    {
        if (!Module.IsOn || __instance == null)
        {
            return true;
        }

        // If the guarded work fails, the answer stays Game and the game's own pick goes ahead.
        PickAnswer answer = PickAnswer.Game;
        Module.Guard("keeping a locked plant from being picked", () =>
        {
            answer = Picking.Answer(__instance, character, repeat);
        });

        if (answer == PickAnswer.Game)
        {
            return true;                                    // the game's own pick
        }

        // Skipping the original with false reports that nothing was picked.
        __result = false;
        return false;
    }
}

// The owner refuses a pick of a locked plant that isn't being removed.
[HarmonyPatch]
internal static class OwnerRefusesPick
{
    private static bool Prepare()
    {
        // Only patched when the pick RPC was found.
        return GameHooks.RpcPick != null;
    }

    private static MethodBase TargetMethod()
    {
        return GameHooks.RpcPick;
    }

    private static bool Prefix(Pickable __instance)
    {
        if (!Module.IsOn || __instance == null)
        {
            return true;
        }

        bool refuse = false;
        Module.Guard("refusing a pick of a locked plant", () =>
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            // This runs on the owner, so a peer without the mod is still refused when the owner
            // has it.
            refuse = LockRules.RefusedByOwner(true, Locks.Value(view),
                Removal.Removing);
        });

        return !refuse;
    }
}
