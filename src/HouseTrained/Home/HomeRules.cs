using System;
using System.Collections.Generic;
using HouseTrained.Pack;
using UnityEngine;

namespace HouseTrained.Home
{
    // The rules for tames walking home far away, apart from the game: how far inside the area a
    // game runs a point is, when a tame at its edge is put home, when a friend takes it over, and
    // where it lands. Pure: every fact comes in as an argument.
    internal static class HomeRules
    {
        /// <summary>Within this many metres of the edge of the area a game runs, a tame is at the edge.</summary>
        internal const float Edge = 4f;

        /// <summary>A walk heard of within this many seconds still goes on.</summary>
        internal const float WalkGap = 1.5f;

        /// <summary>A tame walked lately when heard of within this many seconds; past it, it is no longer watched.</summary>
        internal const float WalkedGap = 5f;

        /// <summary>A tame first met this soon after the area moved was loaded by the move, not walked to the edge, s.</summary>
        internal const float AreaMoveGap = 2f;

        /// <summary>Stands for a home at the world's very middle, since a zero home means none on the record.</summary>
        internal static readonly Vector3 ZeroStandIn = new Vector3(0f, 0.01f, 0f);

        /// <summary>
        /// Whether a tame walking home is put home now: the rule says so, this game owns it, it
        /// still walks, its home is known, no friend's game holds it deeper, it came to the edge
        /// from inside, and it is at the edge.
        /// </summary>
        internal static bool PutsHome(AtTheEdge rule, bool ours, bool walking, bool knownHome, bool friendTakesOver,
            bool cameFromInside, float inside)
            => rule == AtTheEdge.PutHome && ours && walking && knownHome && !friendTakesOver && cameFromInside && inside <= Edge;

        /// <summary>Whether a tame still walking home as you leave the world is put home.</summary>
        internal static bool PutsHomeLeaving(AtTheEdge rule, bool ours, bool walking, bool knownHome, bool friendKeeps)
            => rule == AtTheEdge.PutHome && ours && walking && knownHome && !friendKeeps;

        /// <summary>What becomes of a watched tame this tick.</summary>
        internal static Watch Look(bool walkedLately, bool walkingNow, bool owner, bool holdDalnono, bool partOn,
            AtTheEdge rule, bool knownHome, bool friendTakesOver, bool cameFromInside, float inside)
        {
            if (!walkedLately || !partOn) return Watch.Done;
            if (PutsHome(rule, owner, walkingNow, knownHome, friendTakesOver, cameFromInside, inside)) return Watch.PutHome;
            return HoldsOff(holdDalnono, partOn, owner, walkingNow) ? Watch.Watching : Watch.WalkingGiven;
        }

        /// <summary>Whether a home is known: set, and not the zero that means none.</summary>
        internal static bool KnownHome(Vector3 home) => !float.IsNaN(home.x) && !float.IsNaN(home.z) && home != Vector3.zero;

        /// <summary>Whether a friend's game holds the tame deeper inside its area than ours, and well inside.</summary>
        internal static bool FriendTakesOver(float inside, float friendInside) => friendInside > Edge && friendInside > inside;

        /// <summary>Whether the tame came to the edge from inside: it was deeper in once, and more so for one met as the area moved.</summary>
        internal static bool CameFromInside(float mostInside, bool metAsAreaMoved) => mostInside > (metAsAreaMoved ? 2f * Edge : Edge);

        internal static bool WalkedLately(float now, float lastWalk) => now - lastWalk <= WalkedGap && now >= lastWalk;

        internal static bool WalkingNow(float now, float lastWalk) => now - lastWalk <= WalkGap && now >= lastWalk;

        /// <summary>Whether a tame gone from this game was still walking: heard of lately, more leniently under the AI throttle's once-a-second updates.</summary>
        internal static bool WalkingWhenGone(float now, float lastWalk, bool throttled)
            => now >= lastWalk && now - lastWalk <= (throttled ? 2f * WalkGap + 1f : WalkGap);

        /// <summary>Whether a friend's game keeps a tame gone from ours: his area holds it, now or just before, deeper than ours.</summary>
        internal static bool GoneFriendKeeps(float inside, float friendBefore, float friendNow)
            => FriendTakesOver(inside, friendNow) || FriendTakesOver(inside, friendBefore);

        /// <summary>Whether Dalnono's brakes are kept off a tame: the setting, the part on, this game owns it and it walks.</summary>
        internal static bool HoldsOff(bool setting, bool partOn, bool owner, bool walking) => setting && partOn && owner && walking;

        /// <summary>
        /// How far inside the area a game runs a point is, from the middle of the game's zone
        /// (negative outside): a square of zones <paramref name="near"/> zones each way, or in the
        /// newer way a circle of that many zones and a half.
        /// </summary>
        internal static float InsideBy(float dx, float dz, float near, bool classic, float zoneSize)
        {
            var half = (near + 0.5f) * zoneSize;
            if (classic) return half - Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz));
            return half - Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// How far inside the area of any other player's game a point is, the deepest of them;
        /// negative infinity when no other player is known. Players of this session are ours.
        /// </summary>
        internal static float FriendInside(Vector3 point, List<Seen> known, long session, Func<Vector3, Vector3> middleOf,
            float near, bool classic, float zoneSize)
        {
            var best = float.NegativeInfinity;
            foreach (var seen in known)
            {
                if (seen.Local || seen.UserId == session) continue;
                var middle = middleOf(seen.At);
                best = Mathf.Max(best, InsideBy(point.x - middle.x, point.z - middle.z, near, classic, zoneSize));
            }
            return best;
        }

        /// <summary>The first place around <paramref name="at"/>, on rings a step apart, at least <paramref name="apart"/> from every place taken.</summary>
        internal static Vector3 Spread(Vector3 at, List<Vector3> taken, float apart)
        {
            if (Free(at, taken, apart)) return at;
            for (var ring = 1; ring <= 6; ring++)
            {
                var radius = ring * apart;
                var count = 6 * ring;
                for (var i = 0; i < count; i++)
                {
                    var angle = 2f * Mathf.PI * i / count;
                    var place = new Vector3(at.x + radius * Mathf.Cos(angle), at.y, at.z + radius * Mathf.Sin(angle));
                    if (Free(place, taken, apart)) return place;
                }
            }
            return at;
        }

        private static bool Free(Vector3 place, List<Vector3> taken, float apart)
        {
            foreach (var other in taken)
            {
                var x = other.x - place.x;
                var z = other.z - place.z;
                if (x * x + z * z < apart * apart) return false;
            }
            return true;
        }

        /// <summary>Where a tame put home lands: its home, a little above the ground so it doesn't sink.</summary>
        internal static Vector3 Landing(Vector3 home) => home + Vector3.up * 0.5f;

        /// <summary>How far apart tames put home land: a body's width and some, never less than a metre and a half.</summary>
        internal static float Apart(float bodyRadius) => Mathf.Max(1.5f, 2f * bodyRadius + 0.5f);

        internal static bool MetAsAreaMoved(float now, float areaMovedAt) => now - areaMovedAt <= AreaMoveGap && now >= areaMovedAt;

        /// <summary>Whether a tame with a home, outside it, is about to walk home.</summary>
        internal static bool AboutToWalk(bool hasHome, float outside) => hasHome && outside > 0f;

        /// <summary>A place two metres from the stone toward the tame, since the stone itself is no place to stand.</summary>
        internal static Vector3 BesideStone(Vector3 stone, Vector3 from)
        {
            var way = from - stone;
            way.y = 0f;
            if (way.sqrMagnitude < 0.0001f) way = Vector3.forward;
            return stone + way.normalized * 2f;
        }

        /// <summary>Whether a tame stuck a long while forgets its home: no way there, while its home lies in the area run, with a player about.</summary>
        internal static bool ForgetsHome(float nearestPlayer, bool homeInside, bool route)
            => !route && homeInside && !float.IsInfinity(nearestPlayer);
    }
}
