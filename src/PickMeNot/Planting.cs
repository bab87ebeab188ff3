using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PickMeNot;

// Locking on creation, and carrying a lock from a growing plant to what it grows into.
internal static class Planting
{
    // What a plant's lock carries over to the pickable it grows into.
    internal sealed class Carried
    {
        internal int Value;
        internal long By;
        internal string User;
        internal string Name;
    }

    // Whether a plant you just put down starts locked (StartLocking), judged by its prefab name.
    internal static void Placed(Piece piece, long creator)
    {
        Player me = Player.m_localPlayer;
        // Only plants placed by the local player count, matched by either player id.
        if (me == null || piece == null || (creator != me.GetPlayerID() && creator != Locks.MyId()))
        {
            return;
        }

        GameObject target = piece.gameObject;
        // Only the owner writes, and an existing lock is left as it is.
        if (!Plants.On(target, out Target plants) || !plants.View.IsOwner()
            || LockRules.IsLocked(Locks.Value(plants.View)))
        {
            return;
        }

        if (LockRules.StartsLocked(Settings.StartLocked.Value, Settings.StartLockedList.Value,
            Utils.GetPrefabName(target)))
        {
            Locks.Lock(plants.View, Settings.WhoMayUnlock.Value);
        }
    }

    // The lock a growing plant carries, or null when it has none.
    internal static Carried From(Plant plant)
    {
        ZNetView view = plant.GetComponent<ZNetView>();
        int value = Locks.Value(view);
        // Null means no lock, so Grow's postfix does nothing.
        return LockRules.IsLocked(value)
            ? new Carried { Value = value, By = Locks.By(view), User = Locks.ByUser(view), Name = Locks.ByName(view) }
            : null;
    }

    // Onto the pickable a plant grew into.
    internal static void To(GameObject grown, Carried carried)
    {
        // Only a grown object with a Pickable takes the lock.
        if (grown == null || grown.GetComponent<Pickable>() == null)
        {
            return;
        }

        ZNetView view = grown.GetComponent<ZNetView>();
        if (Locks.Valid(view))
        {
            Locks.Copy(view, carried.Value, carried.By, carried.User, carried.Name);
        }
    }
}

[HarmonyPatch]
internal static class StartLockedPatch
{
    private static bool Prepare()
    {
        // The patch is skipped when the creator hook wasn't found.
        return GameHooks.SetCreator != null;
    }

    private static MethodBase TargetMethod()
    {
        return GameHooks.SetCreator;
    }

    private static void Postfix(Piece __instance, long __0)
    {
        if (!Module.IsOn || __instance == null || Settings.StartLocked.Value == StartLocking.Off)
        {
            return;
        }

        Module.Guard("locking a plant you planted", () =>
        {
            Planting.Placed(__instance, __0);
        });
    }
}

// The lock goes along when a plant grows into its pickable.
[HarmonyPatch(typeof(Plant), "Grow")]
internal static class LockGrowsOn
{
    private static void Prefix(Plant __instance, out Planting.Carried __state)
    {
        // __state is set before any early return, since Harmony needs the out value.
        __state = null;
        if (!Module.IsActive || __instance == null)
        {
            return;
        }

        Planting.Carried carried = null;
        Module.Guard("keeping a growing plant's lock", () =>
        {
            carried = Planting.From(__instance);
        });
        // The lock is read in the prefix because Grow replaces the plant, and it is gone once the
        // grown object exists.
        __state = carried;
    }

    private static void Postfix(GameObject __result, Planting.Carried __state)
    {
        if (__state == null || __result == null || !Module.IsActive)
        {
            return;
        }

        Module.Guard("keeping a grown plant's lock", () =>
        {
            Planting.To(__result, __state);
        });
    }
}
