/*
 * Builds the list of harmful areas that placed building pieces cast on the ground, each as a flat,
 * possibly yawed box with a bottom, a top and a nearby liquid level. Now is the entry point: at
 * most once a second, or when Settings.Version changes, Look refills one shared list from every
 * Aoe instance and from the traps handed in through NoteTrap. The fixed facts of each Aoe or Trap
 * are read once into a ConditionalWeakTable entry and reused. The liquid level is measured again
 * only when a source has moved a metre or more.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HouseTrained.Paths
{
    // Hazards.cs — finds the harmful areas that built pieces put on the ground, for Marks to wall
    // off. What never changes about an area or a trap is read once and kept with the object.
    internal static class Hazards
    {
        /// <summary>
        /// Per-Aoe facts: either trigger colliders, or a box collider, or else a plain radius
        /// around the Aoe's position; Kind None means the area is skipped.
        /// </summary>
        private sealed class AoeFacts
        {
            internal Piece Piece;
            internal HazardKind Kind;
            internal Collider[] Triggers;
            internal BoxCollider Box;
            internal float Radius;
            internal Liquid Liquid;
        }
        /// <summary>
        /// Per-trap facts: its trigger colliders and how far the area it sets off reaches; Piece
        /// stays null when the trap is not a live network object.
        /// </summary>
        private sealed class TrapFacts
        {
            internal Piece Piece;
            internal Collider[] Triggers;
            internal float Reach;
            internal Liquid Liquid;
        }
        /// <summary>
        /// Entries live only as long as their Aoe or Trap, so destroyed objects drop out of the
        /// cache on their own.
        /// </summary>
        private static readonly ConditionalWeakTable<Aoe, AoeFacts> aoeFacts
            = new ConditionalWeakTable<Aoe, AoeFacts>();
        private static readonly ConditionalWeakTable<Aoe, AoeFacts>.CreateValueCallback ReadOnce = Read;
        private static readonly ConditionalWeakTable<Trap, TrapFacts> trapFacts
            = new ConditionalWeakTable<Trap, TrapFacts>();
        private static readonly ConditionalWeakTable<Trap, TrapFacts>.CreateValueCallback ReadTrapOnce
            = ReadTrap;
        /// <summary>
        /// Traps are gathered only through NoteTrap; Look walks this list backwards and drops any
        /// that Unity reports as destroyed.
        /// </summary>
        private static readonly List<Trap> traps = new List<Trap>();
        private static readonly Predicate<Trap> Gone = trap => trap == null;

        const float LookEvery = 1f;

        // How far past a hazard's own extent the water level is sampled.
        const float LiquidSearch = 6f;

        /// <summary>
        /// Once the trap list holds this many entries, destroyed ones are removed before each new
        /// add, which keeps the linear Contains check short.
        /// </summary>
        const int SweepAt = 32;

        /// <summary>
        /// Shared result that Now returns; Look clears and refills it in place, so callers must not
        /// keep it across calls.
        /// </summary>
        private static readonly List<Footprint> current = new List<Footprint>();
        /// <summary>
        /// Negative infinity makes the first Now call, and the first one after Forget, look at
        /// once.
        /// </summary>
        private static float nextLook = float.NegativeInfinity;
        private static int lookedVersion = int.MinValue;
        /// <summary>
        /// The eight compass offsets, corners included, that LiquidNear scales by the search
        /// extents to ring the hazard.
        /// </summary>
        private static readonly float[] SquareX = { 1f, 1f, 0f, -1f, -1f, -1f, 0f, 1f };
        private static readonly float[] SquareZ = { 0f, 1f, 1f, 1f, 0f, -1f, -1f, -1f };

        internal static void NoteTrap(Trap trap)
        {
            // Duplicates are refused here, so each trap appears at most once.
            if (trap == null || traps.Contains(trap)) return;
            // Destroyed traps are swept out once the list grows long.
            if (traps.Count >= SweepAt) traps.RemoveAll(Gone);
            traps.Add(trap);
        }

        // The hazards standing now, looked at again at most once a second or when the settings change.
        internal static List<Footprint> Now(float now)
        {
            // Example: a look at time 10.2 sets nextLook to 11.2, so calls up to 11.2 return the
            // same list unless the settings version moves.
            if (now >= nextLook || lookedVersion != Settings.Version)
            {
                nextLook = now + LookEvery;
                lookedVersion = Settings.Version;
                Look();
            }
            return current;
        }

        internal static void Forget()
        {
            // lookedVersion is left alone; resetting nextLook alone is enough to force a fresh
            // look.
            current.Clear();
            traps.Clear();
            nextLook = float.NegativeInfinity;
        }

        private static void Look()
        {
            current.Clear();
            var spikes = Settings.PathsSpikes.Value;
            var fires = Settings.PathsFires.Value;
            var traps = Settings.PathsTraps.Value;
            // The local traps flag is the setting, while Hazards.traps below is the list of noted
            // traps.
            var everyone = Settings.PathsWhose.Value == WallKind.AnyBuildingPiece;
            if (spikes || fires)
                foreach (var waker in Aoe.Instances)
                    if (waker is Aoe aoe && aoe != null)
                    {
                        // Read runs only the first time an Aoe is seen, so an Aoe read before it
                        // had a ZDO or Piece keeps Kind None for as long as it lives.
                        var facts = aoeFacts.GetValue(aoe, ReadOnce);
                        if (facts.Kind != HazardKind.None && facts.Piece != null
                            && PathRules.Counts(facts.Kind, facts.Piece.IsPlacedByPlayer(),
                                spikes, traps, fires, everyone))
                            AddAoe(aoe, facts);
                    }
            // Walked from the end so that RemoveAt does not shift an entry that has not yet been
            // visited.
            if (traps)
                for (var index = Hazards.traps.Count - 1; index >= 0; index--)
                {
                    var trap = Hazards.traps[index];
                    if (trap == null) { Hazards.traps.RemoveAt(index); continue; }
                    if (!trap.isActiveAndEnabled) continue;
                    // Traps that PathRules does not rate as a hazard, given whom they trigger on
                    // and whether they are armed, are skipped before their facts are read.
                    if (PathRules.TrapKind(trap.m_triggeredByEnemies, trap.IsArmed()) == HazardKind.None)
                        continue;
                    var facts = trapFacts.GetValue(trap, ReadTrapOnce);
                    if (facts.Piece == null || !PathRules.Counts(HazardKind.Trap,
                            facts.Piece.IsPlacedByPlayer(), spikes, traps, fires, everyone))
                        continue;
                    foreach (var collider in facts.Triggers)
                        if (collider != null && collider.enabled && From(collider, HazardKind.Trap, out var mapped))
                        {
                            // A trap's trigger is grown by the reach of the area it sets off.
                            Grow(ref mapped, facts.Reach);
                            // Each trap keeps one Liquid record, created on first use and shared
                            // by all of its triggers.
                            current.Add(Wet(mapped, facts.Liquid ?? (facts.Liquid = new Liquid())));
                        }
                }
        }

        private static void AddAoe(Aoe aoe, AoeFacts facts)
        {
            // Triggers is non-null only for trigger-based areas, as Read leaves it null for the
            // box and radius cases.
            if (facts.Triggers != null)
            {
                foreach (var collider in facts.Triggers)
                    if (collider != null && collider.enabled && From(collider, facts.Kind, out var mapped))
                        current.Add(Wet(mapped, facts.Liquid ?? (facts.Liquid = new Liquid())));
                return;
            }
            var transform = aoe.transform;
            // A null Box means the area was set to use no collider, so it falls through to a round
            // footprint of Radius.
            if (facts.Box != null)
            {
                // The box is brought into the world with its own transform, so its centre is
                // turned and its extent is scaled.
                From(facts.Box, facts.Kind, out var boxed);
                current.Add(Wet(boxed,
                    facts.Liquid ?? (facts.Liquid = new Liquid())));
                return;
            }
            // Round footprint centred on the Aoe itself, with its radius used as the half-width,
            // half-depth and half-height.
            current.Add(Wet(Round(transform.position, facts.Radius, facts.Kind),
                facts.Liquid ?? (facts.Liquid = new Liquid())));
        }

        private static AoeFacts Read(Aoe aoe)
        {
            var facts = new AoeFacts();
            var view = aoe.GetComponentInParent<ZNetView>();
            // Leaving at this point keeps Kind None and Piece null, so Look skips the area.
            if (view == null || view.GetZDO() == null) return facts;
            facts.Piece = aoe.GetComponentInParent<Piece>();
            if (facts.Piece == null) return facts;
            var hit = aoe.m_damage;
            facts.Kind = PathRules.Kind(aoe.m_hitCharacters, aoe.m_useTriggers, aoe.m_hitInterval,
                aoe.m_ttl, hit.m_damage, hit.m_blunt, hit.m_slash, hit.m_pierce, hit.m_chop,
                hit.m_pickaxe, hit.m_fire, hit.m_frost, hit.m_lightning, hit.m_poison, hit.m_spirit);
            // PathRules.Kind rates the area from its hit settings and damage types; areas rated
            // None are not looked at further.
            if (facts.Kind == HazardKind.None) return facts;
            if (aoe.m_useTriggers)
            {
                var list = new List<Collider>();
                foreach (var collider in aoe.GetComponents<Collider>())
                    if (collider != null && collider.isTrigger) list.Add(collider);
                // A trigger-based area with no trigger collider has nothing to measure, so it is
                // marked None.
                if (list.Count == 0) facts.Kind = HazardKind.None;
                facts.Triggers = list.ToArray();
            }
            else
            {
                facts.Box = aoe.m_useCollider;
                facts.Radius = aoe.m_radius;
            }
            return facts;
        }

        private static TrapFacts ReadTrap(Trap trap)
        {
            var facts = new TrapFacts();
            var view = trap.GetComponentInParent<ZNetView>();
            // A trap that is not a live network object gets no triggers.
            if (view == null || view.GetZDO() == null) { facts.Triggers = new Collider[0]; return facts; }
            facts.Piece = trap.GetComponentInParent<Piece>();
            var list = new List<Collider>();
            foreach (var collider in trap.GetComponents<Collider>())
                if (collider != null && collider.isTrigger) list.Add(collider);
            facts.Triggers = list.ToArray();
            var aoe = trap.m_AOE != null ? trap.m_AOE.GetComponent<Aoe>() : null;
            // 0.7 is the reach used when the trap has no Aoe; a negative Aoe radius counts as
            // zero.
            facts.Reach = aoe != null ? Mathf.Max(0f, aoe.m_radius) : 0.7f;
            return facts;
        }

        // A collider brought into the world with its own transform.
        private static bool From(Collider collider, HazardKind kind, out Footprint f)
        {
            // Returns false only for a collider that is neither a box nor a sphere and whose world
            // bounds have zero size; callers then drop it.
            var transform = collider.transform;
            if (collider is BoxCollider box)
            {
                var scale = transform.lossyScale;
                var size = new Vector3(Mathf.Abs(box.size.x * scale.x), Mathf.Abs(box.size.y * scale.y),
                    Mathf.Abs(box.size.z * scale.z)) / 2f;
                f = Turned(transform.TransformPoint(box.center), size, transform.rotation, kind);
                return true;
            }
            if (collider is SphereCollider sphere)
            {
                var scale = transform.lossyScale;
                // A scaled sphere is rounded up to the largest absolute axis scale, so a scale of
                // (1, 3, 2) triples its radius.
                var radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y),
                    Mathf.Abs(scale.z)));
                f = Round(transform.TransformPoint(sphere.center), radius, kind);
                return true;
            }
            // Other shapes fall back to their world-space axis-aligned bounds, so yaw is 0.
            var bounds = collider.bounds;
            f = Upright(bounds.center, bounds.extents, 0f, kind);
            return bounds.size.sqrMagnitude > 0f;
        }

        private static Footprint Turned(Vector3 middle, Vector3 half, Quaternion rotation,
            HazardKind kind)
        {
            Vector3 from;
            // When the box's up axis tilts more than about 8 degrees from vertical, a yawed flat
            // box cannot describe it, so its axis-aligned world extents are used instead.
            if (Mathf.Abs((rotation * Vector3.up).y) < 0.99f)
            {
                var ex = rotation * new Vector3(half.x, 0f, 0f);
                var ey = rotation * new Vector3(0f, half.y, 0f);
                var ez = rotation * new Vector3(0f, 0f, half.z);
                // Each world extent is the sum of the absolute projections of the three turned
                // half-axes; a box tipped 90 degrees about X with half (1, 2, 3) gives (1, 3, 2).
                from = new Vector3(
                    Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                    Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                    Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
                return Upright(middle, from, 0f, kind);
            }
            // Turned only about the vertical: kept as a box rotated by its yaw.
            from = rotation * Vector3.forward;
            // Yaw in degrees measured from +Z towards +X, matching the Euler Y angle that Marks
            // uses for the box.
            var yaw = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
            return Upright(middle, half, yaw, kind);
        }

        private static Footprint Round(Vector3 middle, float radius, HazardKind kind)
        {
            return Upright(middle, new Vector3(radius, radius, radius), 0f, kind);
        }

        private static Footprint Upright(Vector3 middle, Vector3 half, float yaw, HazardKind kind)
        {
            // Negative halves are clamped to zero, and Liquid starts at negative infinity until
            // Wet fills it.
            return new Footprint
            {
                Center = middle,
                HalfX = Mathf.Max(0f, half.x), HalfZ = Mathf.Max(0f, half.z), Yaw = yaw,
                Bottom = middle.y - Mathf.Max(0f, half.y), Top = middle.y + Mathf.Max(0f, half.y),
                Kind = kind,
                Liquid = float.NegativeInfinity
            };
        }

        /// <summary>
        /// A fresh Liquid has At as NaN, which makes the distance NaN and the negated comparison
        /// true, so the first call always measures. Later calls reuse the stored level until the
        /// centre moves a metre or more.
        /// </summary>
        private static Footprint Wet(Footprint f, Liquid liquid)
        {
            // Measured again only where the source has moved a metre or more, or was never measured.
            if (!(Vector3.Distance(liquid.At, f.Center) < 1f))
            {
                liquid.At = f.Center;
                liquid.Level = LiquidNear(f);
            }
            f.Liquid = liquid.Level;
            return f;
        }

        // The liquid level last measured for one source, and where; At is NaN until one is measured.
        private sealed class Liquid
        {
            internal Vector3 At = new Vector3(float.NaN, float.NaN, float.NaN);
            internal float Level = float.NegativeInfinity;
        }

        private static float LiquidNear(Footprint f)
        {
            // Water level from ZoneSystem, with 30 used when there is none; samples are taken half
            // a metre below it as well as at the hazard's bottom.
            var ground = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var at = ground - 0.5f;
            var level = float.NegativeInfinity;
            var ex = f.HalfX + LiquidSearch;
            var ez = f.HalfZ + LiquidSearch;
            // The ring of samples turns with the source.
            var turn = f.Yaw * Mathf.Deg2Rad;
            var cos = Mathf.Cos(turn);
            var sine = Mathf.Sin(turn);
            // Nine columns: index 0 is the centre and 1 to 8 are the ring. With HalfX 1 and HalfZ
            // 2 the ring is 7 by 8 metres out, so index 2 lies at offset (7, 8) before turning.
            for (var index = 0; index < 9; index++)
            {
                var dx = index == 0 ? 0f : SquareX[index - 1] * ex;
                var dz = index == 0 ? 0f : SquareZ[index - 1] * ez;
                // Rotates the offset by the yaw: at 90 degrees cos is 0 and sine is 1, so x gains
                // dz and z loses dx.
                var x = f.Center.x + dx * cos + dz * sine;
                var z = f.Center.z - dx * sine + dz * cos;

                level = Mathf.Max(level, Floating.GetLiquidLevel(new Vector3(x, f.Bottom, z), 0f,
                    LiquidType.All));
                level = Mathf.Max(level, Floating.GetLiquidLevel(new Vector3(x, at, z), 0f,
                    LiquidType.All));
            }
            // Readings at or below -1000 are treated as no liquid found.
            return level > -1000f ? level : float.NegativeInfinity;
        }

        /// <summary>
        /// Widens the footprint by the same amount on every side and above and below: half 1 by 1
        /// grown by 2 becomes 3 by 3, with its bottom and top each moved 2 out.
        /// </summary>
        private static void Grow(ref Footprint f, float by)
        {
            f.HalfX += by;
            f.HalfZ += by;
            f.Bottom -= by;
            f.Top += by;
        }
    }
}
