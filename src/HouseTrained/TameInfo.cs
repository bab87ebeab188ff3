/*
 * Holds one tame's data in a single object. Species and body measurements, cached answers about
 * its shape, and the short-lived timers, flags and positions of its walking, pen, ground, sight,
 * heal and hunt logic sit in plain fields. Per-creature watches are created once and never
 * replaced. Float times and vectors use NaN to mean "not set", and version counters start at
 * int.MinValue.
 */
using UnityEngine;

namespace HouseTrained {
// Everything known about one tame: its species and its shape, and the mode's per-tame state.
internal sealed class TameInfo {
    internal string Prefab;       // the species' prefab name
    internal string Token;        // the species' localization token
    internal string Shown;        // its shown name - null until first asked

    /// <summary>
    /// Starts at int.MinValue, as PenVersion and GroundVersion do, rather than at a reachable small
    /// number.
    /// </summary>
    internal int Version = int.MinValue;
    internal bool Spared, Penned, FriendlyNever, HasTrample;
    internal Reach Reach; internal Transform Model; internal float OwnStep, BodyRadius, BodyHeight, FootOffset;

    // Cached shape answers.
    internal bool Commandable, Summon, Follows, Grounded, Young, Passes;
    internal int PensEpoch;

    internal readonly StuckWatch Stuck = new StuckWatch();
    internal readonly NudgeWatch Nudge = new NudgeWatch();
    internal readonly LetGoWatch LetGo = new LetGoWatch();
    internal readonly LogGate Log = new LogGate();
    internal readonly FarMemory Far = new FarMemory();

    // The kept position (NaN = not kept).
    internal Vector3 Picked = new Vector3(float.NaN, float.NaN, float.NaN);

    /// <summary>
    /// NaN marks that no time has been recorded yet, as LastInsideAt and HomeStuckSince do below.
    /// </summary>
    internal float HealLast = float.NaN;
    internal int PenVersion = int.MinValue, PenSaid = -1;
    internal int GroundVersion = int.MinValue;
    internal float NextHeadCast;
    internal Vector3 LastInside, HomeTarget;
    internal float LastInsideAt = float.NaN;
    internal bool WallWasAhead;
    internal bool FreshWalk;
    internal float NextEaseOut;
    internal readonly StuckWatch HomeWalk = new StuckWatch();
    internal float NextLetGoCheck;
    internal float HomeStuckSince = float.NaN;
    internal Character SightTarget;
    internal float SightUntil;
    internal bool SightBlocked;
    internal bool OnOwnMesh;
    internal float OwnMeshUntil;
    internal float NextHeal;
    internal bool HealSeen;
    internal float PenUntil;
    internal bool InPen;
    internal GroundState Ground;
    internal float GroundUntil;
    internal readonly LogGate GroundLog = new LogGate();
    internal readonly FarMemory GuardFar = new FarMemory();

    /// <summary>
    /// WalksHomeFrame starts at -1 and PenSaid starts at -1.
    /// </summary>
    internal int WalksHomeFrame = -1;
    internal Vector3 WanderChecked = new Vector3(float.NaN, float.NaN, float.NaN);
    internal Vector3 HomeFor = new Vector3(float.NaN, float.NaN, float.NaN);
    internal Character Hunting;
    internal float HuntCloser, HuntCloserAt;
    internal Vector3 HuntSentTo;
    internal float CanFightUntil;
    internal bool CanFight;
    internal float GuardPenUntil;
    internal bool GuardPenned;
    internal float GateUntil;
    internal bool GateOpen;
    internal Vector3 EdgeWas;
    internal float EdgeUntil;
    internal bool EdgeHold;
    internal bool ReturnWay;
    internal float ReturnWayUntil;
    internal float RepickAt;
    internal bool StayMark;
    internal float StayMarkUntil;
    internal Vector3 HomeStallAt;
    internal float ReplanAt;
    internal bool LeftNoted;

    // The measured Reach, scaled by the tame's own scale and its model's.
    internal Reach ReachNow(Transform root) {
        // The root's y scale is multiplied by the model's z scale. With no model the model scale
        // is 1. For example, root y 2 with model z 0.5 gives s = 1, so Reach is returned
        // unchanged.
        float tame = root.localScale.y, model = Model != null ? Model.localScale.z : 1f;
        float s = tame * model;
        return new Reach(Reach.Ahead * s, Reach.Top * s, Reach.Radius * s);
    }

    // One creature's cast state cleared.
    internal void ForgetPens() {
        // Only the walk and cast state is reset here. Nudge, HomeWalk, GroundLog, GuardFar, the
        // shape caches and the pen and ground fields keep their values.
        Stuck.Restart(Vector3.zero, float.NaN);
        LetGo.Reset();
        // These timers are set to 0, not to NaN.
        NextHeadCast = NextEaseOut = NextLetGoCheck = OwnMeshUntil = 0f;
        WallWasAhead = FreshWalk = false;
        Log.Clear();
        Far.Clear();
        // Picked is set back to NaN on every axis, the not-kept marker.
        Picked = new Vector3(float.NaN, float.NaN, float.NaN);
        SightTarget = null;
        SightUntil = 0f;
    }
}
}
