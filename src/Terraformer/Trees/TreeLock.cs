using System;
using System.Collections.Generic;
using UnityEngine;

namespace Terraformer.Trees;

/// <summary>
///     Carries the tree picked for a sapling from the click that plants it to the plant's Awake, which writes it into
///     the plant's ZDO; Plant.Grow reads it back from there.
/// </summary>
internal static class TreeLock
{
    private static readonly LockWindow Window = new();

    /// <summary>Arms the window with the pick to write when this click plants a previewed sapling, or disarms it.</summary>
    internal static void BeforePlacing(Piece piece, bool previewing)
    {
        // The click is judged by TreeRules from two facts: whether the piece is a sapling and
        // whether the preview is showing.
        ClickAction action = TreeRules.ClickFor(piece != null && TreeControls.SaplingOf(piece) != null, previewing);
        if (action == ClickAction.Disarm)
        {
            Window.Disarm();
        }
        else if (action == ClickAction.Arm)
        {
            // The window is keyed by the piece's prefab name hash and stamped with time and frame,
            // so only a plant waking soon after this click can take the pick.
            Window.Arm(
                piece.gameObject.name.GetStableHashCode(), TreeControls.PickToWrite(piece), Time.unscaledTime, Time.frameCount);
        }
    }

    /// <summary>Lets an armed window run out.</summary>
    internal static void Expire()
    {
        Window.Expire(Time.unscaledTime, Time.frameCount);
    }

    /// <summary>Drops whatever pick is armed.</summary>
    internal static void Forget()
    {
        Window.Disarm();
    }

    /// <summary>Whether a pick is waiting for the plant about to wake.</summary>
    internal static bool Waiting => Window.Open(Time.unscaledTime, Time.frameCount);

    /// <summary>Whether this plant was just planted: a pick is armed, this client owns its ZDO and it has no plant time yet.</summary>
    internal static bool IsFresh(Plant? plant)
    {
        // A cheap check comes first: without an armed pick no ZDO is looked at.
        if (!Window.Armed || plant == null)
        {
            return false;
        }

        ZNetView? view = plant.GetComponent<ZNetView>();
        ZDO? zdo = view != null ? view.GetZDO() : null;
        // A plant time of 0 means the plant hasn't been set up yet, which is how a sapling just
        // placed differs from one loaded from the world; only the owner may write.
        return zdo is not null && zdo.IsOwner() && zdo.GetLong(ZDOVars.s_plantTime) == 0L;
    }

    /// <summary>Writes the armed pick into a freshly planted sapling's ZDO.</summary>
    internal static void AfterWaking(Plant? plant, bool fresh)
    {
        if (!fresh || plant == null)
        {
            return;
        }

        ZNetView? view = plant.GetComponent<ZNetView>();
        ZDO? zdo = view != null ? view.GetZDO() : null;
        if (zdo is null || !zdo.IsOwner())
        {
            return;
        }

        var record = new ZdoRecord(zdo);
        // Take matches the woken plant's prefab against the armed one and passes along whether the
        // ZDO already holds a lock, so a second plant can't take a pick meant for another.
        Pick? took = Window.Take(zdo.GetPrefab(), true, TreeRules.IsLocked(record), Time.unscaledTime, Time.frameCount);
        if (took is { } fix)
        {
            TreeRules.Write(record, fix);
        }
    }

    /// <summary>
    ///     The tree Plant.Grow puts down: the one locked in the plant's ZDO, or the game's own roll when there is none
    ///     or it can't be read.
    /// </summary>
    internal static int GrowTree(int min, int max, Plant? plant)
    {
        try
        {
            Pick pick = PickOf(plant);
            if (pick.Tree is not null)
            {
                return TreeRules.ChooseTree(min, max, pick, NamesOf(plant!), UnityEngine.Random.Range);
            }
        }
        catch (Exception error)
        {
            WarnGrow(error);
        }

        // Any failure or an empty pick falls back to the same roll the game makes, so growth never
        // stops.
        return UnityEngine.Random.Range(min, max);
    }

    internal static float GrowTurn(float min, float max, Plant? plant)
    {
        try
        {
            Pick pick = PickOf(plant);
            if (pick.Turn is not null)
            {
                return TreeRules.ChooseTurn(min, max, pick, UnityEngine.Random.Range);
            }
        }
        catch (Exception error)
        {
            WarnGrow(error);
        }

        return UnityEngine.Random.Range(min, max);
    }

    internal static float GrowSize(float min, float max, Plant? plant)
    {
        try
        {
            Pick pick = PickOf(plant);
            if (pick.Size is not null)
            {
                return TreeRules.ChooseSize(min, max, pick, UnityEngine.Random.Range);
            }
        }
        catch (Exception error)
        {
            WarnGrow(error);
        }

        return UnityEngine.Random.Range(min, max);
    }

    /// <summary>The pick held in the plant's ZDO; empty without one.</summary>
    private static Pick PickOf(Plant? plant)
    {
        ZNetView? view = plant != null ? plant.GetComponent<ZNetView>() : null;
        ZDO? zdo = view != null ? view.GetZDO() : null;
        return zdo is null ? default : TreeRules.Read(new ZdoRecord(zdo));
    }

    /// <summary>The names of the trees the plant can grow into.</summary>
    private static IList<string?> NamesOf(Plant plant)
    {
        GameObject[]? grown = plant.m_grownPrefabs;
        string?[] names = new string?[grown?.Length ?? 0];
        for (int i = 0; i < names.Length; i++)
        {
            // A null entry keeps its slot, so index i still lines up with m_grownPrefabs[i].
            names[i] = grown![i] != null ? grown[i].name : null;
        }

        return names;
    }

    /// <summary>Logs a failed read once per session.</summary>
    private static void WarnGrow(Exception error)
    {
        // Grow runs for many plants; only the first failure in a session is logged.
        if (warnedGrow)
        {
            return;
        }

        warnedGrow = true;

        try
        {
            Module.Log.LogWarning("A sapling's locked tree couldn't be read as it grew, so the game picked it: " + error);
        }
        catch (Exception)
        {
        }
    }

    private static bool warnedGrow;

    /// <summary>One plant's ZDO as a record TreeRules reads and writes.</summary>
    internal sealed class ZdoRecord(ZDO zdo) : IRecord
    {
        public bool TryInt(int key, out int value) => zdo.GetInt(key, out value);

        public bool TryFloat(int key, out float value) => zdo.GetFloat(key, out value);

        /// <summary>
        /// The ZDO overload called with false is kept as it stands.
        /// </summary>
        public void SetInt(int key, int value) => zdo.Set(key, value, false);

        public void SetFloat(int key, float value) => zdo.Set(key, value);
    }
}
