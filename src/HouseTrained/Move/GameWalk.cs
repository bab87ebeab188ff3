using System;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Move;

/// <summary>
///     The game's own walking for one tame, handed to a walk for one turn. It also tells whether a point
///     is walkable and clear of hazards the tame keeps away from.
/// </summary>
internal sealed class GameWalk : IWalkBody
{
    private static int pathsListVersion = int.MinValue;

    private BaseAI ai;

    private Character tame;

    private float dt;

    private static Names pathsList;

    /// <summary>
    /// One shared instance is set again each turn by For, so it holds only the last tame given.
    /// </summary>
    internal static readonly GameWalk Shared = new GameWalk();

    /// <summary>
    ///     Sets the tame and time step for this turn.
    /// </summary>
    internal GameWalk For(BaseAI forAi, Character forTame, float forDt)
    {
        ai = forAi;
        tame = forTame;
        dt = forDt;
        return this;
    }

    public Vector3 Position => tame.transform.position;

    public bool MoveTo(Vector3 target, bool run)
    {
        return MoveHooks.MoveTo(ai, dt, target, 0f, run);
    }

    public bool LastPathFound => MoveHooks.LastPathFound(ai);

    public void Replan()
    {
        Replan(ai);
    }

    public void MoveTowards(Vector3 direction, bool run)
    {
        ai.MoveTowards(direction, run);
    }

    public void MoveAndAvoid(Vector3 target, bool run)
    {
        MoveHooks.MoveAndAvoid(ai, dt, target, 0.5f, run);
    }

    public Vector3 MoveDir => tame.GetMoveDir();

    public void Stop()
    {
        ai.StopMoving();
    }

    public bool Walkable(Vector3 point)
    {
        // The game's own check for a valid point comes first.
        if (MoveHooks.ValidPoint != null && !MoveHooks.ValidPoint(ai, point))
        {
            return false;
        }

        // A tame that does not keep clear of hazards needs only the game's own check.
        if (!KeepsClearOfDefenses(tame))
        {
            return true;
        }

        Vector3 at = tame.transform.position;
        var radius = Tames.Of(tame).BodyRadius * tame.transform.localScale.y + Settings.PathsMargin.Value;
        foreach (Paths.Footprint hazard in Paths.Hazards.Now(Time.time))
        {
            var toThere = Paths.PathRules.SegmentDistance(hazard, at, point);
            // A point is refused only if it comes within the body radius plus margin of a hazard
            // and brings the tame nearer than it is now, so a tame already near one can still step
            // away.
            if (toThere < radius && toThere < Paths.PathRules.SegmentDistance(hazard, at, at) - 0.05f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    ///     Makes the game plan a new path on the next move.
    /// </summary>
    internal static void Replan(BaseAI forAi)
    {
        // Pushing the last path time far into the past makes the game treat its path as stale.
        MoveHooks.LastPathTime(forAi) = -1000f;
    }

    /// <summary>
    ///     Whether this tame keeps clear of hazards, going by the paths settings and list.
    /// </summary>
    internal static bool KeepsClearOfDefenses(Character forTame)
    {
        if (!Paths.TamePaths.On || forTame == null)
        {
            return false;
        }

        // The list is parsed again only when the settings change.
        if (pathsListVersion != Settings.Version || pathsList == null)
        {
            pathsListVersion = Settings.Version;
            pathsList = Names.From(Settings.PathsList.Value);
        }

        TameInfo info = Tames.Of(forTame);
        return Names.Chooses(Settings.PathsWhich.Value, pathsList, info.Prefab, info.Token, info.Shown);
    }
}
