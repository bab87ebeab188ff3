// Stand-in for the game's world layout: ZoneSystem (the ground's height anywhere, from the zones' heightmaps, the sea's
// height, which zones are loaded, and the world's global keys), WorldGenerator (the height the world is made with,
// where the deep north lies) and Location (a place in the world where building may be forbidden, or some spawn
// points kept from spawning). StandInWorld.MakeGround lays out the zones.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const int ZoneSize = 64;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The ground's height under the point, or its own height where no zone is there.</summary>
    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float height) ? height : p.y;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        Heightmap map = Heightmap.FindHeightmap(p);
        return map != null && map.GetWorldHeight(p, out height);
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public float m_zoneSize = ZoneSize;
    /// <summary>The sea's level: the stand-in world's flat ground at 0 lies above it.</summary>
    public float m_waterLevel = -10f;

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    /// <summary>Whether a zone's ground is loaded.</summary>
    public bool IsZoneLoaded(Vector2s zone) => Heightmap.FindHeightmap(GetZonePos(zone)) != null;

    /// <summary>Whether the zone lies within the radius (in zones) of the one about which it is asked.</summary>
    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool oneLess)
    {
        int dx = zone.x - center.x, dy = zone.y - center.y;
        int reach = oneLess ? radius - 1 : radius;
        return dx * dx + dy * dy <= reach * reach;
    }

    /// <summary>Whether the point lies in lava: no lava in the stand-in's world.</summary>
    public bool IsLava(Vector3 point, bool defaultTrue = false) => false;
}

public class WorldGenerator
{
    /// <summary>The world's generator, while a world is entered.</summary>
    public static WorldGenerator instance = new WorldGenerator();
    /// <summary>The biome the stand-in world is made of.</summary>
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    /// <summary>The sector of the world a point is in.</summary>
    public BiomeSector GetBiomeSector(Vector3 point, bool useCache = true) => new BiomeSector(m_biome);
    /// <summary>The height the world is made with at a point: the stand-in world is flat, at the height given.</summary>
    public float m_height;

    public float GetHeight(float wx, float wy) => m_height;

    /// <summary>How far north the deep north begins.</summary>
    public static float m_deepNorthStart = 7000f;

    public static bool IsDeepnorth(float x, float y) => y > m_deepNorthStart;
}

/// <summary>A place in the world, some of which forbid building within their radius.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    /// <summary>The spawn groups whose fixed spawn points don't spawn within the location.</summary>
    public List<int> m_blockSpawnGroups = new List<int>();

    /// <summary>The location the point lies in, or null.</summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations) if (location != null && location.IsInside(point, 0f)) return location;
        return null;
    }

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    /// <summary>Whether the point, or a circle of the radius about it, reaches into the location.</summary>
    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.magnitude <= m_exteriorRadius + radius;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations) if (location != null && location.m_noBuild && location.IsInside(point, 0f, true)) return true;
        return false;
    }
}
