using System.Collections.Generic;
using Hoarstone.Shapes;
using UnityEngine;

namespace Hoarstone
{
    /// <summary>
    /// Keeps the settlements up to date: follows the pieces and the zones seen, samples the ground of the zones seen,
    /// starts the worker when any of those or the shape settings changed, and hands its result to Coverage.
    /// </summary>
    internal static class World
    {
        private static readonly Dictionary<ZoneId, LandTile> land = new Dictionary<ZoneId, LandTile>();
        /// <summary>When each zone's ground was sampled, as the seen zones held it then.</summary>
        private static readonly Dictionary<ZoneId, long> sampledAt = new Dictionary<ZoneId, long>();
        private static int landVersion;
        private static int seenRead = -1;
        private static int startedRecords = -1, startedLand = -1, startedShape = -1;
        private static ZDOMan worldOf;

        internal static void Tick(float now)
        {
            if (!Module.IsOn) return;
            // Another world: nothing of the last one stands, its outlines shown included.
            if (ZDOMan.instance != worldOf)
            {
                Forget();
                Outlines.Clear();
                worldOf = ZDOMan.instance;
            }
            Land.WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
            Records.Tick(now);
            SeenZones.Tick(now);
            if (SeenZones.Version != seenRead)
            {
                seenRead = SeenZones.Version;
                Sample(SeenZones.Snapshot());
            }

            WorkResult result = Work.Take();
            if (result != null) Take(result);

            if (Work.Running || ZDOMan.instance == null) return;
            if (Records.Version == startedRecords && landVersion == startedLand && Settings.ShapeVersion == startedShape) return;
            startedRecords = Records.Version;
            startedLand = landVersion;
            startedShape = Settings.ShapeVersion;
            Work.Start(Records.Snapshot(), Settings.Options(), new Dictionary<ZoneId, LandTile>(land), WorldGenerator.instance,
                SeenZones.Snapshot(), startedRecords, startedLand, startedShape);
        }

        /// <summary>The ground of each zone seen since it was last sampled, where its ground is loaded.</summary>
        private static void Sample(SeenSnapshot seen)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;
            foreach (KeyValuePair<ZoneId, long> held in seen.Held)
            {
                if (sampledAt.TryGetValue(held.Key, out long at) && at == held.Value) continue;
                Vector3 middle = new Vector3(held.Key.X * ZoneId.Size, 0f, held.Key.Z * ZoneId.Size);
                if (Heightmap.FindHeightmap(middle) == null) continue;
                LandTile tile = new LandTile(held.Key, zones.GetGroundHeight);
                sampledAt[held.Key] = held.Value;
                if (land.TryGetValue(held.Key, out LandTile before) && before.Stamp == tile.Stamp) continue;
                land[held.Key] = tile;
                landVersion++;
            }
        }

        private static void Take(WorkResult result)
        {
            if (result.Error != null)
            {
                Module.Log.LogWarning("Working out the settlements failed; the last ones stand: " + result.Error);
                return;
            }
            Coverage.Publish(result);
            if (!Settings.LogWork.Value) return;
            int kept = result.Settlements.FindAll(settlement => settlement.Kept).Count;
            Module.Log.LogInfo("Worked out " + kept + " settlements from " + result.Points.Count + " pieces: " + result.ShapesWorked
                + " shapes worked (" + result.SquaresWorked + " squares), " + result.TooLarge + " too large, in "
                + result.Milliseconds.ToString("0.0") + " ms.");
        }

        internal static void Forget()
        {
            Records.Forget();
            SeenZones.Forget();
            Work.Forget();
            Coverage.Clear();
            land.Clear();
            sampledAt.Clear();
            landVersion++;
            seenRead = startedRecords = startedLand = startedShape = -1;
            worldOf = null;
        }
    }
}
