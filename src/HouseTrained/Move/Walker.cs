/*
 * Drives one walk toward a target through an IWalkBody, with Step called once per turn, and
 * watches for the walk stalling. The tame counts as stuck when it moves less than a metre for the
 * given time, or when the game's path ends short or is not found for a second. It then starts a
 * timed try, stepping aside or going straight on, checking two metres ahead for walkable ground.
 * Trouble ends once the tame is three metres from where it began or three metres nearer the
 * target. If resting is allowed, four tries running out before that make it rest twenty seconds.
 */
using System;
using UnityEngine;

namespace HouseTrained.Move;

/// <summary>
///     Walks a tame toward a target and notices when it gets stuck. Then it tries a way to the side or straight on
///     for a while, and rests after too many failed tries.
/// </summary>
internal sealed class Walker
{
    /// <summary>
    /// Where the tame last counted as moving; it moves on only after a step of at least
    /// MoveAtLeast, so slow shuffling still runs the stuck timer from markAt.
    /// </summary>
    private Vector3 mark;

    /// <summary>
    /// Set when the first try starts; troubleFrom and troubleTo hold the place and the flat
    /// distance to the target at that moment, and progress of ClearOf against either ends the
    /// trouble.
    /// </summary>
    private bool troubled;

    private Vector3 troubleFrom;

    private float troubleTo;

    /// <summary>
    /// tries picks the next kind of try, while failed counts tries that ran out during one trouble
    /// and leads to a rest; both go back to zero when trouble clears.
    /// </summary>
    private int tries;

    private int failed;

    /// <summary>
    /// What started this turn, or null; Step clears it first, so a caller must read it right after
    /// each call.
    /// </summary>
    internal string Happened;

    /// <summary>
    /// Counts walks that ended short near one place; it restarts when the tame ends short more than
    /// SameEnd from shortAt or gets ClearOf nearer than shortTo.
    /// </summary>
    private int shortTries;

    private Vector3 shortAt;

    private float shortTo;

    private Try doing;

    private bool busy;

    private bool blocked;

    private float busyUntil;

    private float restUntil;

    internal const string NoWayLine = "found no way, and walks straight at where it's going";

    internal const string StraightLine = "got nowhere, and walks straight at where it's going";

    internal const string SideLine = "got nowhere, and steps aside to find a new way";

    internal const string BlockedLine = "got nowhere, and keeps from water, lava or fire ahead";

    internal const string RestLine = "rests a while before it tries again";

    internal bool Resting(float now)
    {
        return now < restUntil;
    }

    internal bool Busy(out Try how)
    {
        how = doing;
        return busy;
    }

    private float markAt = float.NaN;

    /// <summary>
    /// When the path first looked short or missing; NaN while it looks fine.
    /// </summary>
    private float shortSince = float.NaN;

    internal int Tries => tries;

    internal int ShortTries => shortTries;

    internal void Forget()
    {
        markAt = float.NaN;
        troubled = false;
        tries = 0;
        failed = 0;
        shortTries = 0;
        busy = false;
        blocked = false;
        restUntil = 0f;
        shortSince = float.NaN;
        Happened = null;
    }

    /// <summary>
    ///     Counts the tame as having just moved, without dropping the tries it has made.
    /// </summary>
    internal void Touch(Vector3 here, float now)
    {
        mark = here;
        markAt = now;
        shortSince = float.NaN;
    }

    /// <summary>
    ///     Starts over for a new walk.
    /// </summary>
    internal void Reset(Vector3 here, float now)
    {
        Forget();
        mark = here;
        markAt = now;
    }

    /// <summary>
    ///     One turn of the walk toward the target.
    /// </summary>
    internal void Step(IWalkBody body, Vector3 target, bool run, bool sideOn, bool straightOn, float stuckAfter, bool rests, float now, float riseApart)
    {
        Happened = null;
        Vector3 here = body.Position;
        var distance = Utils.DistanceXZ(here, target);
        float heightBetween = Math.Abs(target.y - here.y);
        if (float.IsNaN(markAt))
        {
            mark = here;
            markAt = now;
        }

        if (now < restUntil)
        {
            body.Stop();
            return;
        }

        if (shortTries > 0 && distance <= shortTo - MoveRules.ClearOf)
        {
            shortTries = 0;
        }

        // Example: trouble began 20 m from the target; reaching 17 m, or moving 3 m from that
        // point, ends it and cuts any running try short.
        if (troubled)
        {
            if (Utils.DistanceXZ(here, troubleFrom) >= MoveRules.ClearOf || distance <= troubleTo - MoveRules.ClearOf)
            {
                troubled = false;
                tries = 0;
                failed = 0;
                if (busy)
                {
                    busy = false;
                    body.Replan();
                }
            }
        }

        // A try that runs out counts as failed, then falls through to a normal move with a fresh
        // path and a fresh stuck timer.
        if (busy)
        {
            if (now < busyUntil)
            {
                // A way already found blocked is left alone until the try is over.
                if (!blocked && !Do(body, here, target, run))
                {
                    blocked = true;
                }

                return;
            }

            busy = false;
            tries++;
            failed++;
            mark = here;
            markAt = now;
            body.Replan();
        }

        var arrived = body.MoveTo(target, run);

        if (!sideOn && !straightOn)
        {
            return;
        }

        if (arrived && !MoveRules.EndedShort(true, distance, heightBetween, riseApart))
        {
            mark = here;
            markAt = now;
            shortSince = float.NaN;
            return;
        }

        // Arriving short or finding no path must last ShortFor before it counts; the first sign
        // also asks for a new path.
        var suspect = arrived || !body.LastPathFound;
        if (!suspect)
        {
            shortSince = float.NaN;
        }
        else if (float.IsNaN(shortSince))
        {
            shortSince = now;
            body.Replan();
        }

        var shortOfIt = suspect && MoveRules.StayedShort(now - shortSince);

        bool failing = shortOfIt && !body.LastPathFound;
        if (Utils.DistanceXZ(here, mark) >= MoveRules.MoveAtLeast)
        {
            mark = here;
            markAt = now;
        }

        if (!MoveRules.Troubled(failing, straightOn, shortOfIt, now - markAt, stuckAfter))
        {
            return;
        }

        // With both kinds on, tries 0, 1, 2, 3 give left, straight, right, straight, then left
        // again; no path found with straight tries on means straight.
        Try? how = failing && straightOn ? Try.Straight : MoveRules.NextTry(tries, sideOn, straightOn);
        if (!how.HasValue)
        {
            return;
        }

        if (rests && MoveRules.Rests(failed))
        {
            restUntil = now + MoveRules.RestFor;
            failed = 0;
            tries = 0;
            troubled = false;
            mark = here;
            // The stuck timer starts only once the rest is over.
            markAt = now + MoveRules.RestFor;
            body.Stop();
            Happened = RestLine;
            return;
        }

        if (!troubled)
        {
            troubled = true;
            troubleFrom = here;
            troubleTo = distance;
        }

        shortSince = float.NaN;
        if (shortOfIt)
        {
            if (shortTries > 0 && Utils.DistanceXZ(here, shortAt) > MoveRules.SameEnd)
            {
                shortTries = 0;
            }

            shortTries++;
            shortAt = here;
            shortTo = distance;
        }

        doing = how.Value;
        busy = true;
        busyUntil = now + MoveRules.TryFor(doing);
        body.Replan();
        blocked = !Do(body, here, target, run);

        // Blocked wins over no path, which wins over the kind of try.
        Happened = blocked ? BlockedLine :

            failing ? NoWayLine :

            doing == Try.Straight ? StraightLine : SideLine;
    }

    /// <summary>
    ///     Goes this tick's way of the current try. Returns false and stops when the way ahead is not walkable.
    /// </summary>
    private bool Do(IWalkBody body, Vector3 here, Vector3 target, bool run)
    {
        Vector3 direction = doing == Try.Straight ? target - here : MoveRules.SideOf(target - here, doing == Try.SideLeft);
        direction.y = 0f;
        // The probe lies two metres along the flat way; a near-zero way skips it.
        if (direction.sqrMagnitude > 0.0001f && !body.Walkable(here + direction.normalized * 2f))
        {
            body.Stop();
            return false;
        }

        if (doing != Try.Straight)
        {
            body.MoveTowards(direction, run);
            return true;
        }

        // Straight tries let the game steer round things, so the direction it chose is checked
        // too.
        body.MoveAndAvoid(target, run);
        Vector3 moveDir = body.MoveDir;
        moveDir.y = 0f;
        if (moveDir.sqrMagnitude > 0.0001f && !body.Walkable(here + moveDir.normalized * 2f))
        {
            body.Stop();
            return false;
        }

        return true;
    }
}
