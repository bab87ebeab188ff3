/*
 * Reads the ground height at an integer point, plus any level, smooth and painted terrain changes
 * there, from the heightmap whose grid covers that point. Read turns the point into a zone key and
 * looks it up in a dictionary that is cleared whenever the frame count changes. Find runs only on
 * a miss, so each zone is searched at most once per frame. A failed search is cached as null,
 * which stops later points in the same zone from searching again that frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Terraformer
{
    /// <summary>Ground heights and terrain changes read point by point, with the zones cached for one frame.</summary>
    internal static class GroundLookup
    {
        private const int ZoneSize = 64, Half = ZoneSize / 2;

        private static readonly Dictionary<long, Zone> Zones = new Dictionary<long, Zone>();
        private static int frame = -1;

        internal static readonly GroundReader Reader = Read;

        private static bool Read(int x, int z, out PointState state)
        {
            state = new PointState();
            if (frame != Time.frameCount)
            {
                Zones.Clear();
                frame = Time.frameCount;
            }
            // Zone centres sit on multiples of 64, so adding Half before floor division picks the
            // nearest centre: x = -33 gives FloorDiv(-1, 64) = -1, and x = 31 gives 0.
            int zoneX = FloorDiv(x + Half, ZoneSize), zoneZ = FloorDiv(z + Half, ZoneSize);
            // Casting zoneZ to uint keeps a negative z from sign-extending into the high 32 bits,
            // which hold zoneX.
            long key = ((long) zoneX << 32) ^ ((uint) zoneZ);
            if (!Zones.TryGetValue(key, out Zone zone))
            {
                zone = Find(zoneX, zoneZ);
                Zones[key] = zone;
            }
            if (zone == null) return false;

            // The grid has 65 points a side, so column and row may each reach 64. For example, x =
            // -32 in zone 0 gives column 0.
            int column = x - zone.OriginX, row = z - zone.OriginZ, side = ZoneSize + 1;
            int index = row * side + column;
            if (column < 0 || row < 0 || column > ZoneSize || row > ZoneSize || index >= zone.Heights.Count) return false;
            state.Height = zone.Heights[index] + zone.Y;
            if (zone.Level != null && index < zone.Level.Length && index < zone.Smooth.Length)
            {
                state.Level = zone.Level[index];
                state.Smooth = zone.Smooth[index];
            }
            if (zone.Painted != null && index < zone.Painted.Length) state.Painted = zone.Painted[index];
            return true;
        }

        /// <summary>The zone whose grid covers a point, found among the live heightmaps by where they stand.</summary>
        private static Zone Find(int zoneX, int zoneZ)
        {
            Vector3 centre = new Vector3(zoneX * ZoneSize, 0f, zoneZ * ZoneSize);
            List<Heightmap> maps = Heightmap.GetAllHeightmaps();
            if (maps == null) return null;
            foreach (Heightmap map in maps)
            {
                // The index arithmetic in Read assumes a 64-wide grid at scale 1, so other maps
                // are skipped.
                if (map == null || map.IsDistantLod || map.m_width != ZoneSize || Mathf.Abs(map.m_scale - 1f) > 0.0001f) continue;
                Vector3 position = map.transform.position;
                if (Mathf.Abs(position.x - centre.x) > 0.01f || Mathf.Abs(position.z - centre.z) > 0.01f) continue;
                List<float> heights = GameHooks.Heights(map);
                if (heights == null || heights.Count < (ZoneSize + 1) * (ZoneSize + 1)) return null;

                Zone zone = new Zone { Map = map, Heights = heights, OriginX = zoneX * ZoneSize - Half, OriginZ = zoneZ * ZoneSize - Half, Y = position.y };
                TerrainComp terraform = TerrainComp.FindTerrainCompiler(centre);
                if (terraform != null)
                {
                    zone.Level = GameHooks.LevelDelta(terraform);
                    zone.Smooth = GameHooks.SmoothDelta(terraform);
                    zone.Painted = GameHooks.ModifiedPaint(terraform);
                    // Level and Smooth are kept only as a pair, because Read reads both under one
                    // check.
                    if (zone.Level == null || zone.Smooth == null) { zone.Level = null; zone.Smooth = null; }
                }
                return zone;
            }
            return null;
        }

        /// <summary>Floor division, which rounds downwards where C# rounds towards zero.</summary>
        private static int FloorDiv(int value, int by) => value < 0 ? -((-value + by - 1) / by) : value / by;

        /// <summary>
        /// OriginX and OriginZ are the world coordinates of grid point 0, and Y is the map's world
        /// height, which is added to every stored height.
        /// </summary>
        private sealed class Zone
        {
            public Heightmap Map;
            public List<float> Heights;
            public float[] Level, Smooth;
            public bool[] Painted;
            public int OriginX, OriginZ;
            public float Y;
        }
    }
}
