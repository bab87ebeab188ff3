using System;
using UnityEngine;

namespace HouseTrained.Move;

/// <summary>
///     The plain calls behind following and walking home. They decide where to stand, when to run, how to get
///     around a blocked way and when to rest. They are kept apart from the game so they can be checked on their own.
/// </summary>
internal static class MoveRules
{
    internal const float GameStop = 3f;

    internal const float GameRun = 10f;

    internal const float Resume = 2f;

    internal const float ResumeMoving = 0.5f;

    internal const float MinHeightApart = 1.5f;

    internal const float SlopeApart = 0.7f;

    internal const float RunMargin = 4f;

    internal const float AiStep = 0.05f;

    internal const float BrakeSpare = 0.25f;

    internal const float BackOffClear = 0.5f;

    internal const float StillSpeed = 0.5f;

    internal const float QueueAngle = 50f;

    internal const float MoveAtLeast = 1f;

    internal const float FollowerStuck = 3f;

    internal const float StrayStuck = 4f;

    internal const float SideFor = 1.5f;

    internal const float StraightFor = 3f;

    internal const float SideAngle = 75f;

    internal const float ShortBy = 2f;

    internal const float ShortFor = 1f;

    internal const float ClearOf = 3f;

    internal const float SameEnd = 2f;

    internal const int TriesBeforeRest = 4;

    internal const float RestFor = 20f;

    internal const float Zone = 64f;

    internal const float ReachSpare = 6f;

    internal const float BehindAngle = 110f;

    internal const float Calm = 2f;

    internal const float HandOverAfter = 15f;

    internal const float ArriveWithin = 3f;

    internal const float HurtRuns = 5f;

    /// <summary>The space left between the tame's front and the edge of whoever it follows.</summary>
    internal static float Space(float distance, float front, float hisRadius)
    {
        return distance - front - hisRadius;
    }

    /// <summary>How far apart in height two bodies must be before they no longer count as level with each other.</summary>
    internal static float HeightApart(float bodyHeight)
    {
        return Math.Max(MinHeightApart, bodyHeight);
    }

    /// <summary>Whether the rise between the two is both higher than the given height and steeper than the allowed slope.</summary>
    internal static bool Apart(float rise, float level, float heightApart)
    {
        return rise > heightApart && rise > level * SlopeApart;
    }

    /// <summary>How far a walk keeps going after it is asked to stop, given its speed, how fast it slows and the fixed step.</summary>
    internal static float Braking(float speed, float acceleration, float fixedStep)
    {
        // Zero, negative and NaN speeds all come out as no braking distance.
        if (!(speed > 0f))
        {
            return 0f;
        }

        // A floor on the slowing rate keeps the step count finite when acceleration is zero or
        // negative.
        var per = Math.Max(acceleration, 0.01f);
        var dt = fixedStep > 0f ? fixedStep : 0.02f;
        // Counts the whole steps of slowing by per each step while at least 2*per of speed is
        // left; with speed 5 and per 1 that is floor(3)+1 = 4 steps.
        var steps = speed >= 2f * per ? (int)Math.Floor((speed - 2f * per) / per) + 1 : 0;
        // Sum of the speeds over those steps, speed minus per, minus 2*per and so on; with speed 5
        // and per 1 that is 4*5 - 1*4*5/2 = 10.
        var before = steps * speed - per * steps * (steps + 1) / 2f;
        var last = speed - steps * per;
        // Adds one AI step plus one fixed step at full speed, the distance covered while slowing,
        // and a fixed spare; with speed 5, per 1 and dt 0.02 that is 5*0.07 + 0.02*(10+1) + 0.25 =
        // 0.82.
        return speed * (AiStep + dt) + dt * (before + last) + BrakeSpare;
    }

    /// <summary>What a following tame does this turn: settle, move on or back off.</summary>
    internal static FollowAct Step(bool stopShort, bool settled, bool backing, float distance, float distance3d, float front, float hisRadius, float gap, float braking, bool heStill, bool queued, float rise, float heightApart)
    {
        if (!stopShort)
        {
            // Without stopping short, the game's own 3 m stop distance decides, measured in 3D.
            return distance3d < GameStop ? FollowAct.Settle : FollowAct.Move;
        }
        // When the two are on clearly different levels, the flat space between them means little,
        // so the tame keeps walking to close the height.
        if (Apart(rise, distance, heightApart))
        {
            return FollowAct.Move;
        }

        var asked = Space(distance3d, front, hisRadius);
        // Backs off only from a still target; while already backing it stops only once at least
        // min(gap, 0.5) clear, so it does not flip between backing and settling.
        if (heStill && asked < (backing ? Math.Min(gap, BackOffClear) : 0f))
        {
            return FollowAct.BackOff;
        }

        if (settled || backing)
        {
            // Resuming needs more room than settling (2 m spare if he stands still, 0.5 m if he
            // moves), which keeps a settled tame from twitching on and off at the edge.
            return asked - braking > gap + (heStill ? Resume : ResumeMoving) && !queued ? FollowAct.Move : FollowAct.Settle;
        }

        return asked - braking <= gap || queued ? FollowAct.Settle : FollowAct.Move;
    }

    /// <summary>Whether a following tame runs rather than walks to catch up.</summary>
    internal static bool Runs(bool stopShort, float distance, float distance3d, float front, float hisRadius, float gap)
    {
        // The run threshold never falls below the game's own 10 m and grows with both bodies and
        // the gap, plus a 4 m margin.
        return stopShort

            ? distance > Math.Max(GameRun, front + hisRadius + gap + RunMargin)

            : distance3d > GameRun;
    }

    /// <summary>Whether another still tame already stands between this one and whoever they both follow, close enough that this one waits behind it.</summary>
    internal static bool Queued(bool otherStill, float myToHim, float otherToHim, float angleDegrees, float between, float myFront, float otherFront, float gap, float braking)
    {
        // The other must be still, nearer to him, within 50 degrees of this one's line to him, and
        // its own edge must be within gap plus braking.
        return otherStill && otherToHim < myToHim && angleDegrees <= QueueAngle && between - myFront - otherFront - braking <= gap;
    }

    /// <summary>Which way to try next after a walk got stuck, or none when no kind of try is allowed.</summary>
    internal static Try? NextTry(int tries, bool sideOn, bool straightOn)
    {
        // Negative counts are treated as the first try.
        if (tries < 0)
        {
            tries = 0;
        }

        // With both kinds on the cycle of four runs left, straight, right, straight; with sides
        // only it alternates left and right.
        return sideOn && straightOn ? tries % TriesBeforeRest == 0 ? Try.SideLeft : tries % TriesBeforeRest == 2 ? Try.SideRight : Try.Straight :

            sideOn ? tries % 2 == 0 ? Try.SideLeft : Try.SideRight :

            straightOn ? Try.Straight : null;
    }

    /// <summary>How long a try lasts.</summary>
    internal static float TryFor(Try how)
    {
        return how == Try.Straight ? StraightFor : SideFor;
    }

    /// <summary>The flat direction turned SideAngle degrees to the left or right of the way to the target.</summary>
    internal static Vector3 SideOf(Vector3 toTarget, bool left)
    {
        var forward = new Vector3(toTarget.x, 0f, toTarget.z);
        // A target straight above or below gives no flat direction, so the world forward stands
        // in.
        if (forward.sqrMagnitude < 1e-06f)
        {
            forward = Vector3.forward;
        }

        forward.Normalize();
        var radians = (left ? -SideAngle : SideAngle) * Mathf.Deg2Rad;
        var cos = Mathf.Cos(radians);
        var sin = Mathf.Sin(radians);
        // Rotates about the vertical axis, so a positive angle turns clockwise seen from above;
        // left uses the negative angle.
        return new Vector3(cos * forward.x + sin * forward.z, 0f, -sin * forward.x + cos * forward.z);
    }

    /// <summary>Whether a walk is in trouble: no way found while straight tries are allowed, stuck short of the target, or not moved for too long.</summary>
    internal static bool Troubled(bool noWay, bool straightOn, bool endedShort, float sinceMoved, float stuckAfter)
    {
        // No way found counts as trouble only when a straight try is allowed to answer it.
        return noWay && straightOn || endedShort || sinceMoved >= stuckAfter;
    }

    /// <summary>Whether an arrived walk is still too far from the target or too far below or above it.</summary>
    internal static bool EndedShort(bool arrived, float toTarget, float rise, float riseApart)
    {
        return arrived && (toTarget >= ShortBy || rise > riseApart);
    }

    /// <summary>Whether a walk has stayed short long enough to count as stuck.</summary>
    internal static bool StayedShort(float shortFor)
    {
        return shortFor >= ShortFor;
    }

    /// <summary>Whether enough tries have failed in a row to take a rest.</summary>
    internal static bool Rests(int failedTries)
    {
        return failedTries >= TriesBeforeRest;
    }

    /// <summary>How far from the player a tame can be while staying inside the simulated area for the given setting.</summary>
    internal static float SafeReach(int nearSimulation, bool classic)
    {
        // Setting 1 gives 64 minus 32 = 32 m; any other value gives 96 minus 32 = 64 m.
        var reach = (nearSimulation == 1 ? Zone : 96f) - 32f;
        if (nearSimulation == 2 && !classic)
        {
            // At setting 2 outside classic mode the reach is further capped at 112 minus 32 times
            // root 2, about 66.7 m, which leaves the 64 m unchanged.
            return Math.Min(reach, 112f - 32f * Mathf.Sqrt(2f));
        }

        return reach;
    }

    /// <summary>The setting, capped to stay safely inside the reach.</summary>
    internal static float FarBehind(float setting, float safeReach)
    {
        // Keeps 6 m spare inside the reach, so a safe reach of 32 caps any setting at 26.
        return Math.Min(setting, safeReach - ReachSpare);
    }

    /// <summary>Whether the tame is out of its human's sight: the line is blocked or it is well behind their look.</summary>
    internal static bool OutOfSight(bool lineBlocked, float angleFromHisLook)
    {
        return lineBlocked || angleFromHisLook >= BehindAngle;
    }

    /// <summary>Whether a tame comes up to its human after being left far behind and out of sight for long enough.</summary>
    internal static bool ComesToYou(bool on, bool yours, bool summon, bool inside, float distance, float farBehind, bool outOfSight, float noNearerFor, float after)
    {
        return on && yours && !summon && !inside && distance > farBehind && outOfSight && noNearerFor >= after;
    }

    /// <summary>How far from its human a spot in the given ring lies.</summary>
    internal static float SpotDistance(float hisRadius, float front, float gap, int ring)
    {
        // The ring adds 3 m each, and the gap counts as at least 0.5; radius 0.5, front 1, gap 0
        // and ring 1 give 0.5+1+0.5+2+3 = 7 m.
        return hisRadius + front + Math.Max(gap, 0.5f) + 2f + (3f * ring);
    }

    /// <summary>The offset of a spot at the given angle from the human's look and the given distance.</summary>
    internal static Vector3 SpotOffset(Vector3 hisLook, float angleDegrees, float distance)
    {
        var forward = new Vector3(hisLook.x, 0f, hisLook.z);
        if (forward.sqrMagnitude < 1e-06f)
        {
            forward = Vector3.forward;
        }

        forward.Normalize();
        var radians = angleDegrees * Mathf.Deg2Rad;
        var cos = Mathf.Cos(radians);
        var sin = Mathf.Sin(radians);
        return new Vector3(cos * forward.x + sin * forward.z, 0f, -sin * forward.x + cos * forward.z) * distance;
    }

    /// <summary>Which kind of home a tame has to go back to, if any.</summary>
    internal static HomeKind KindOf(bool following, bool followsByRecord, bool hasSpot, bool groundKept, GroundState ground, bool knowsGroundHome, bool pensOn, bool hasPenHome, bool leftByRider)
    {
        // A tame that follows anyone, live or by its record, has no home to go back to.
        if (following || followsByRecord)
        {
            return HomeKind.None;
        }

        if (hasSpot)
        {
            return HomeKind.Spot;
        }

        // A tame already inside its base needs no walk, and the pen is not considered then either.
        if (groundKept && ground == GroundState.Inside)
        {
            return HomeKind.None;
        }

        if (groundKept && (ground == GroundState.Returning || ground == GroundState.Away) && knowsGroundHome)
        {
            // A base home is dropped for a tame left by its rider, and the pen is not tried
            // instead.
            return leftByRider ? HomeKind.None : HomeKind.Ground;
        }

        return pensOn && hasPenHome && !leftByRider ? HomeKind.Pen : HomeKind.None;
    }

    /// <summary>How far outside a spot's area the tame is.</summary>
    internal static float OutsideSpot(float toSpot, float area)
    {
        return toSpot - area;
    }

    /// <summary>Whether a tame is in a new pen: it had none, or it is too far from the old one.</summary>
    internal static bool NewPen(bool hadOne, float fromOld, float reach)
    {
        return !hadOne || fromOld > reach;
    }

    /// <summary>Whether a tame counts as strayed and should head home.</summary>
    internal static bool Strays(bool on, HomeKind kind, float outside, float margin, bool handedOver, bool already, float calmFor)
    {
        // Starting a stray walk needs the tame to be past the margin, unless it is already strays
        // or has been handed over; it must also have been calm for 2 s.
        return on && kind != HomeKind.None && outside > 0f && calmFor >= Calm && (already || handedOver || outside > margin);
    }

    /// <summary>Whether a tame outside its home has made no progress toward it for long enough.</summary>
    internal static bool HandsOver(float outside, float noProgressFor)
    {
        return outside > 0f && noProgressFor >= HandOverAfter;
    }

    /// <summary>Whether a tame is back home: inside, or close enough to its target.</summary>
    internal static bool Back(float outside, float toTarget)
    {
        // Either being inside or within 3 m of the target ends the walk, so a target that sits
        // outside the area still ends it.
        return outside <= 0f || toTarget <= ArriveWithin;
    }

    /// <summary>Whether a stray runs home rather than walks.</summary>
    internal static bool RunsHome(StrayPace pace, bool alerted, float sinceHurt)
    {
        return pace == StrayPace.Run || alerted || sinceHurt < HurtRuns;
    }

    /// <summary>The angles, from the human's look, at which a tame tries spots to stand.</summary>
    internal static readonly float[] SpotAngles = [180f, 150f, -150f, 120f, -120f, 90f, -90f];
}
