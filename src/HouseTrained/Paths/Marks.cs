/*
 * Adds modifier boxes to the navmesh around the hazards that Hazards reports, in the areas listed
 * in PathRules.MarkOrder, so agents of the marked types route around them. Facts reads each agent
 * type's settings once per Pathfinding and caches them in byType. NoteBody and Rebuild then pick
 * tiles to build again through PickTile, using statics that hold only for the span of a BuildAgain
 * call. AddTo runs while a tile's sources are gathered and only while Building(true) is in effect;
 * it records which tiles got marks. After the first area-30 mark, Check samples the navmesh a few
 * seconds later and logs once whether the marks were kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.AI;

namespace HouseTrained.Paths
{
    // Marks.cs — adds marked areas around hazards to the navmesh, so tames path around them.
    internal static class Marks
    {
        // The facts of each agent type, kept for the Pathfinding they were read from.
        private static Pathfinding factsFor;
        /// <summary>
        /// Indexed by the AgentType's integer value; types at 64 or above are not cached and get
        /// null.
        /// </summary>
        private static readonly AgentFacts[] byType = new AgentFacts[64];

        /// <summary>
        /// Gates AddTo, so boxes are added only while this is set.
        /// </summary>
        internal static void Building(bool now) { building = now; }

        internal static AgentFacts Facts(Pathfinding.AgentType type)
        {
            var paths = Pathfinding.instance;
            var at = (int)type;
            // Null is also returned when PathHooks has no agent-id hook, so every caller must
            // allow for null facts.
            if (paths == null || at < 0 || at >= byType.Length || PathHooks.AgentId == null) return null;
            NewWorld(paths);
            var known = byType[at];
            if (known != null) return known;
            var facts = new AgentFacts { Type = type };
            // A failed id read still caches the bare facts, so the read is not tried again in this
            // world.
            try { facts.Id = PathHooks.AgentId(paths, type); } catch (Exception) { return byType[at] = facts; }
            PathHooks.AgentSettings(paths, type, out facts.Swims, out facts.SwimDepth, out facts.AreaMask);
            // Radius and Height come from the navmesh build settings for that id, not from any
            // single creature.
            var settings = NavMesh.GetSettingsByID(facts.Id);
            facts.Radius = settings.agentRadius;
            facts.Height = settings.agentHeight;
            return byType[at] = facts;
        }
        // Another Pathfinding means another world: what was known of the last one is dropped.
        private static void NewWorld(Pathfinding paths)
        {
            // Reference equality: the cache is kept for as long as the same Pathfinding instance
            // is live.
            if (paths == factsFor) return;
            System.Array.Clear(byType, 0, byType.Length);
            MarkedTiles.Clear();
            factsFor = paths;
        }

        // Notes a tame's body on its agent type; the first tame seen on a type rebuilds that type's tiles.
        internal static bool NoteBody(AgentFacts facts, float reach, float height)
        {
            // Reach and height only ever grow, so the largest tame seen so far sets the widening.
            facts.TameReach = Math.Max(facts.TameReach, reach);
            facts.TameHeight = Math.Max(facts.TameHeight, height);
            // Only the first tame on a walking type triggers a rebuild, and only of that type's
            // tiles.
            if (facts.TameSeen || !facts.Walks) return false;
            facts.TameSeen = true;
            Rebuild(true, (int)facts.Type);
            return true;
        }

        /// <summary>
        /// Reach and height are kept; only the seen flag is cleared, so Marked again follows the
        /// area mask alone.
        /// </summary>
        internal static void ForgetTames()
        {
            foreach (var facts in byType)
                if (facts != null) facts.TameSeen = false;
        }

        // Rebuilds the tiles that need it, for one agent type or all of them.
        internal static int Rebuild(bool on, int type = -1)
        {
            var paths = Pathfinding.instance;
            if (paths == null) return 0;
            NewWorld(paths);
            // These statics pass the pass's inputs to PickTile, which BuildAgain calls for each
            // tile key; they hold only until the finally block runs.
            rebuildOn = on; rebuildType = type;

            // the live source for this pass: gathered once, read by every tile PickTile judges
            rebuildHazards = on ? Hazards.Now(Time.time) : null;
            rebuildMargin = on && Settings.PathsMargin != null ? Settings.PathsMargin.Value : 0f;
            rebuildPaths = paths;
            // Clearing the hazards and Pathfinding afterwards keeps stale lists from being read
            // later. Switching all types off also forgets every marked tile.
            try { return PathHooks.BuildAgain(paths, pickTile); }
            finally { rebuildHazards = null; rebuildPaths = null; if (type < 0 && !on) MarkedTiles.Clear(); }
        }

        // The tiles last built with marks, by (x, z, agent type).
        private static readonly HashSet<Vector3Int> MarkedTiles = new HashSet<Vector3Int>();
        private static bool rebuildOn;
        private static int rebuildType;
        private static List<Footprint> rebuildHazards;
        private static float rebuildMargin;
        private static Pathfinding rebuildPaths;
        /// <summary>
        /// Held in a field so each Rebuild passes the same delegate instead of creating a new one.
        /// </summary>
        private static readonly System.Func<Vector3Int, bool> pickTile = PickTile;

        private static bool PickTile(Vector3Int key)
        {
            // The key's z holds the agent type, so a single-type rebuild skips other types' tiles.
            if (rebuildType >= 0 && key.z != rebuildType) return false;
            var marked = MarkedTiles.Contains(key);
            // Facts not yet cached count as unmarked, so such a tile is not kept.
            var facts = key.z >= 0 && key.z < byType.Length ? byType[key.z] : null;
            var keep = rebuildOn && facts != null && facts.Marked;

            // Whether any hazard, widened by the agent's reach and the margin, reaches this tile.
            var need = false;
            if (keep && rebuildHazards != null)
            {
                var center = rebuildPaths.GetTilePos(key);
                var half = rebuildPaths.m_tileSize / 2f;
                // Tiles are judged by the widening of area 28 alone, which PickTile treats as
                // enough for the area to reach a tile.
                var widen = PathRules.Widening(28, facts.Reach, rebuildMargin);
                for (var index = 0; index < rebuildHazards.Count && !need; index++)
                    need = PathRules.Reaches(rebuildHazards[index], widen, center.x, center.z, half);
            }
            // PathRules decides from whether the tile had marks, whether it should have them and
            // whether a hazard reaches it.
            return PathRules.BuildAgain(marked, keep, need);
        }

        // Adds a marking box to a tile's build sources for every hazard that reaches it.
        internal static void AddTo(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds local)
        {
            // Runs inside the game's tile build; unless Building(true) is set, sources pass
            // through untouched.
            if (!building || data == null || sources == null) return;
            var facts = FactsById(settings.agentTypeID);
            if (facts == null) return;

            // World centre of the tile being built, from which its key in MarkedTiles is taken;
            // the tile size defaults to 32.
            var at = data.position + local.center;
            var paths = Pathfinding.instance;
            var tile = PathRules.TileOf(at.x, at.z, (int)facts.Type, paths != null ? paths.m_tileSize : 32f);
            var added = 0;
            // An unmarked agent type leaves the tile without marks, so it is removed from
            // MarkedTiles.
            if (!facts.Marked) { MarkedTiles.Remove(tile); return; }
            Spent.Start();
            try
            {
                var hazards = Hazards.Now(Time.time);
                // Returning here still runs the finally block, which removes the tile because
                // nothing was added.
                if (hazards.Count == 0) return;

                // Area costs are reset before any box is added, so the new areas never cost more
                // than ground.
                KeepCosts();
                // The larger horizontal half-extent of the tile stands in for its half-size when
                // testing reach.
                var stretch = Math.Max(local.extents.x, local.extents.z);
                var reach = facts.Reach;
                var margin = Settings.PathsMargin.Value;
                var tall = facts.BodyHeight;
                // Each hazard gets one box per mark area, each widened for that area by the
                // agent's reach and the margin.
                foreach (var mark in PathRules.MarkOrder)
                {
                    var widen = PathRules.Widening(mark, reach, margin);
                    for (var index = 0; index < hazards.Count; index++)
                    {
                        var footprint = hazards[index];
                        if (!PathRules.Reaches(footprint, widen, at.x, at.z, stretch)
                            || !PathRules.MarkBox(footprint, widen, tall, out var box, out var body)) continue;

                        sources.Add(new NavMeshBuildSource
                        {
                            shape = NavMeshBuildSourceShape.ModifierBox, transform = Matrix4x4.TRS(box,
                                Quaternion.Euler(0f, footprint.Yaw, 0f), Vector3.one), size = body,
                            area = mark
                        }); added++;
                        // The first mark of area 30 is checked against the built navmesh a little later.
                        if (mark == 30 && !checkDone && !checkWaiting)
                        {
                            checkWaiting = true; checkFootprint = footprint;
                            checkWiden = widen; checkHeight = tall; checkAgent = facts.Id;
                            checkWhen = Time.time + 3f;
                        }
                    }
                }
                // Running totals kept across all builds; nothing here resets them.
                if (added > 0) { TilesMarked++; BoxesAdded += added; }
            }
            finally { Spent.Stop(); if (added > 0) MarkedTiles.Add(tile); else MarkedTiles.Remove(tile); }
        }

        // Three seconds after a mark was laid: samples the navmesh inside it and logs, once, whether
        // the marks were kept.
        internal static void Check(float now)
        {
            // One pending check at a time; AddTo schedules another only while checkDone is false.
            if (!checkWaiting || now < checkWhen) return;
            // Clearing this lets the next area-30 mark schedule a retry if this sample misses.
            checkWaiting = false;
            var footprint = checkFootprint;
            var where = new NavMeshQueryFilter { agentTypeID = checkAgent, areaMask = NavMesh.AllAreas };
            var floor = new Vector3(footprint.Center.x, footprint.Bottom, footprint.Center.z);
            PathRules.MarkBox(footprint, checkWiden, checkHeight, out var box, out var body);
            // The sample must land at least 0.3 inside the widened hazard horizontally and 0.2
            // inside the box vertically; otherwise it counts as a miss, and after 20 misses
            // checking stops for good.
            if (!NavMesh.SamplePosition(floor, out var found, 3f, where)
                || !(PathRules.DistanceTo(footprint, found.position.x, found.position.z)
                    <= checkWiden - 0.3f)
                || !(Mathf.Abs(found.position.y - box.y) <= body.y / 2f - 0.2f))
            { if (++checkTries >= 20) checkDone = true; return; }
            checkDone = true;
            where = new NavMeshQueryFilter { agentTypeID = checkAgent, areaMask = 1 << 30 };
            // Areas 28 and 29 are the other marks, tried when area 30 is not found at the sampled
            // point.
            var outside = new NavMeshQueryFilter
            { agentTypeID = checkAgent, areaMask = 1 << 28 | 1 << 29 };

            // All three probes search 0.5 around the same point, so the result reflects which area
            // the navmesh kept there.
            if (NavMesh.SamplePosition(found.position, out _, 0.5f, where))
                Module.Log?.LogInfo("House Trained: tames' paths around your defenses: the navmesh holds the marks around them.");
            else if (NavMesh.SamplePosition(found.position, out _, 0.5f, outside))
                Module.Warn("House Trained: tames' paths around your defenses: the navmesh keeps only " +
                    "the widest of the marks where they overlap, so tames keep the whole margin where " +
                    "there's room, and go the game's own way where there isn't.");
            else
                Module.Warn("House Trained: tames' paths around your defenses: the navmesh didn't " +
                    "keep the marks around a defense, so tames walk the game's own paths there.");
        }
        /// <summary>
        /// MarkedTiles, checkDone and the counters stay; because factsFor becomes null, the next
        /// NewWorld call clears MarkedTiles anyway.
        /// </summary>
        internal static void Forget()
        {
            building = false;
            checkWaiting = false;
            System.Array.Clear(byType, 0, byType.Length);
            factsFor = null;
        }

        /// <summary>
        /// Walks every AgentType value through Facts, which also fills the cache, and returns the
        /// first whose id matches.
        /// </summary>
        private static AgentFacts FactsById(int id)
        {
            foreach (var type in Types)
            {
                var facts = Facts(type);
                if (facts != null && facts.Id == id) return facts;
            }
            return null;
        }

        private static readonly Pathfinding.AgentType[] Types
            = (Pathfinding.AgentType[])System.Enum.GetValues(typeof(Pathfinding.AgentType));
        /// <summary>
        /// Total time spent inside AddTo, across every tile.
        /// </summary>
        internal static readonly Stopwatch Spent = new Stopwatch();
        internal static int TilesMarked, BoxesAdded;

        // Every mark area costs what the ground costs, so no other creature's path changes.
        private static void KeepCosts()
        {
            // Area 0's cost is copied to every mark area that differs, each time AddTo adds marks.
            var ground = NavMesh.GetAreaCost(0);
            foreach (var mark in PathRules.MarkOrder)
                if (NavMesh.GetAreaCost(mark) != ground)
                {
                    NavMesh.SetAreaCost(mark, ground);
                    // Only the first change is logged, once for the life of the process.
                    if (!costsSaid)
                    {
                        costsSaid = true;
                        Module.Log?.LogInfo($"House Trained: tames' paths around your defenses: area {mark}'s " +
                            $"cost set to ground's ({ground}), so no wild creature's path changes.");
                    }
                }
        }
        private static bool costsSaid;

        private static bool building;
        /// <summary>
        /// checkDone ends checking for good, after a result or after 20 misses; checkWaiting means
        /// a check is scheduled.
        /// </summary>
        private static bool checkDone, checkWaiting;
        private static Footprint checkFootprint;
        private static float checkWiden, checkHeight;
        private static int checkAgent;
        private static float checkWhen;
        /// <summary>
        /// Counts misses in Check and is never reset, so the limit of 20 holds across worlds.
        /// </summary>
        private static int checkTries;
    }
}
