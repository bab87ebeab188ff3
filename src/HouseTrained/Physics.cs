using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// Where a tame has actually come to rest, for keeping it off whatever it stands on.
    /// </summary>
    internal static class GroundRule
    {
        /// <summary>
        /// Whether the contact point is at or above the other thing's centre.
        /// </summary>
        internal static bool OnTop(float contactY, float otherCentreY)
        {
            return contactY >= otherCentreY;
        }

        /// <summary>
        /// Feet to ground distance: the game's contact point less where the feet would be, less the part of the body radius a sloped surface hides.
        /// </summary>
        internal static float Height(float contactY, float rootY, float footOffset, float scale, float bodyRadius, float surfaceUp)
        {
            // A fully level surface (up = 1) hides nothing; on a steeper one more of the scaled
            // body radius sits below the contact point.
            float sunk = bodyRadius * scale * (1f - Mathf.Clamp01(surfaceUp));
            return contactY - (rootY + (footOffset * scale)) - sunk;
        }

        /// <summary>
        /// How upright the surface is. The face normal counts only when it matches the contact normal; otherwise the surface is taken as level.
        /// </summary>
        internal static float SlopeUp(bool metFace, Vector3 faceNormal, Vector3 contactNormal)
        {
            const float sameSurface = 0.95f;
            // Below a dot of 0.95 the face normal and the contact normal are taken to be different
            // surfaces, and the slope is ignored.
            return metFace && Vector3.Dot(faceNormal, contactNormal) > sameSurface
                ? faceNormal.y
                : 1f;
        }

        /// <summary>
        /// Whether the tame is pushed off what it stands on: any creature when stacking is off, and
        /// a wall piece only when climbing is off and the piece stands higher than a step.
        /// </summary>
        internal static bool Clears(GroundKind kind, float heightAboveFeet, float step, bool noStacking, bool noClimbing)
        {
            switch (kind)
            {
                case GroundKind.Creature:
                    return noStacking;
                case GroundKind.WallPiece:
                    return noClimbing && heightAboveFeet > step;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// How nicely the way home and the way the stick goes line up, from what the puppeteer works out.
    /// </summary>
    internal static class Heading
    {
        internal const float Widest = 30f;

        /// <summary>
        /// Whether the horizontal move is strong enough to count as heading somewhere.
        /// </summary>
        internal static bool Aimed(Vector3 move, float moveMinAngle)
        {
            move.y = 0f;
            // The bigger the minimum angle, the stronger the move must be. Example: an angle of 60
            // gives 1 - 30/60 = 0.5; at 30 or less any move above the tiny floor counts.
            float loosest = 1f - Mathf.Clamp01(Widest / Mathf.Max(1f, moveMinAngle));
            return move.sqrMagnitude > 0.0001f && move.magnitude >= loosest - 0.0001f;
        }

        /// <summary>
        /// Any horizontal way at all, for creatures steered by their own movement model.
        /// </summary>
        internal static bool Creeping(Vector3 move)
        {
            move.y = 0f;
            return move.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// A fresh walk always counts as fresh, whatever the move.
        /// </summary>
        internal static WalkPhase Phase(bool fresh, Vector3 move, float moveMinAngle)
        {
            if (fresh)
            {
                return WalkPhase.Fresh;
            }

            return Aimed(move, moveMinAngle) ? WalkPhase.Heading : WalkPhase.Turning;
        }
    }

    /// <summary>
    /// Which patch a tame wanders around: its patrol point when it has one, unless the far-home setting keeps a tame that is not commandable near where it is.
    /// </summary>
    internal static class WanderCentre
    {
        internal static Vector3 Of(Vector3 here, bool hasPatrol, Vector3 patrol, bool commandable, bool farHomeOn, float range, out bool far)
        {
            // With the far-home setting on, a tame that is not commandable keeps wandering where
            // it is unless the patrol point is more than twice the range away on the level.
            Vector3 use = hasPatrol && (commandable || !farHomeOn || Level(patrol - here) > range * 2f)
                ? patrol
                : here;
            // Far is measured on the centre chosen, so when it stays here far is always false.
            far = Level(use - here) > range * 2f;
            return use;
        }

        private static float Level(Vector3 offset)
        {
            return Mathf.Sqrt((offset.x * offset.x) + (offset.z * offset.z));
        }
    }

    /// <summary>
    /// Where a command to go somewhere lets it stop, so it does not creep or push.
    /// </summary>
    internal static class Travel
    {
        internal const float LookGap = 0.16f;

        /// <summary>
        /// How far a creature slides at this speed before its acceleration stops it.
        /// </summary>
        internal static float Slide(float speed, float acceleration)
        {
            // Example: speed 5 and acceleration 0.5 slide 25 / 50 = 0.5 m. With no acceleration
            // there is no slide.
            return acceleration > 0f ? (speed * speed) / (100f * acceleration) : 0f;
        }

        /// <summary>
        /// The distance a command needs to reach: the distance to stop inside, plus a margin, plus how far its speed could take it in one look, plus how far it slides.
        /// </summary>
        internal static float Ahead(float reach, float margin, float speed, float acceleration, float every)
        {
            // Example: reach 2, margin 0.5, speed 4, acceleration 1, every 0.16 give 2 + 0.5 +
            // 0.64 + 0.16 = 3.3.
            return reach + margin + (speed * every) + Slide(speed, acceleration);
        }

        /// <summary>
        /// How far a creature overshoots after it is told to stop, less a small allowance.
        /// </summary>
        internal static float PastArrival(float speed, float acceleration)
        {
            return Mathf.Max(0f, Slide(speed, acceleration) - 0.5f);
        }
    }

    /// <summary>
    /// The near side of the reach check: the height band, between the feet and the top of the reach, that a head cast sweeps through.
    /// </summary>
    internal static class HeadCast
    {
        internal static void Band(Reach reach, float foot, out float low, out float high, out float radius)
        {
            // The radius is never below 0.05, so the sweep always has some width.
            radius = Mathf.Max(0.05f, reach.Radius);
            // The low end sits at most half a metre above the feet, or halfway up the reach if
            // that is lower, and one radius more so the sphere clears the feet.
            low = foot + Mathf.Min(0.5f, (reach.Top - foot) * 0.5f) + radius;
            // On a short reach high can't fall below low, so the band is never turned upside down.
            high = Mathf.Max(low, reach.Top - radius);
        }

        internal static float Sweep(float distance, float radius)
        {
            return Mathf.Max(0f, distance - radius);
        }
    }
}
