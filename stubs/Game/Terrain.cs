// Stand-in for the game's terrain: each zone's Heightmap (the ground's heights on a one-meter grid, the world's
// own ground plus the changes made to it), the TerrainComp that keeps a zone's changes (level and smooth deltas,
// paint) and saves them in its ZDO, the TerrainOp of a placed terrain piece that sends its operation to the
// zones it reaches, and the grass that is reset where the ground changes. Heights are real: an operation levels,
// raises, smooths and paints the points it reaches, and the heightmap shows the result.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation, Eitr, Rake }
}

public class TerrainOp : MonoBehaviour
{
    /// <summary>Set while a ghost is made, so a piece's operation isn't applied by its ghost.</summary>
    public static bool m_forceDisableTerrainOps;

    /// <summary>What an operation does, within which radius of where it is placed.</summary>
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public bool m_halfOffset;
        public bool m_rotation;
        public bool m_sides;

        /// <summary>The widest of the parts it does.</summary>
        public float GetRadius()
        {
            float radius = 0f;
            if (m_level) radius = Mathf.Max(radius, m_levelRadius);
            if (m_raise) radius = Mathf.Max(radius, m_raiseRadius);
            if (m_smooth) radius = Mathf.Max(radius, m_smoothRadius);
            if (m_paintCleared) radius = Mathf.Max(radius, m_paintRadius);
            return radius;
        }

        /// <summary>Writes which terrain piece the operation is, by its prefab's hash.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(ZPackage pkg, GameObject prefab)
        {
            pkg.Write(prefab != null ? Utils.GetPrefabName(prefab.name).GetStableHashCode() : 0);
        }

        /// <summary>Reads which terrain piece it is: that piece's own settings, as the item database has them; null for a piece this game doesn't know.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg)
        {
            int hash = pkg.ReadInt();
            return ObjectDB.instance != null && ObjectDB.instance.m_terrainOpsByHash.TryGetValue(hash, out TerrainOp op) && op != null ? op.m_settings : null;
        }
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;
    public int m_maxSpawned = 1;
    public bool m_spawnAtMaxLevelDepth = true;

    /// <summary>Placed: sends its operation to every zone it reaches, shows its effect, drops what it spawns, and is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        List<Heightmap> reached = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), reached);
        foreach (Heightmap map in reached)
        {
            TerrainComp compiler = map.GetAndCreateTerrainCompiler();
            if (compiler != null) compiler.ApplyOperation(this);
        }
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
        if (m_spawnOnPlaced != null && UnityEngine.Random.value <= m_chanceToSpawn)
            for (int i = 0; i < m_maxSpawned; i++) Instantiate(m_spawnOnPlaced, transform.position + Vector3.up, Quaternion.identity);
        Destroy(gameObject);
    }
}

/// <summary>One zone's changes to the ground: a level and a smooth delta and a paint colour for each grid point.</summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private const string DataKey = "TCData";

    public int m_width = 64;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    /// <summary>The paint's hash as last saved; where the paint no longer has it, the zone is saved again.</summary>
    private int m_lastHash;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        int points = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[points];
        m_smoothDelta = new float[points];
        m_modifiedHeight = new bool[points];
        m_paintMask = new Color[points];
        m_modifiedPaint = new bool[points];
        m_hmap = Heightmap.FindHeightmap(transform.position);
        m_lastHash = ComputePaintMaskHash();
        if (m_nview != null) m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Update()
    {
        if (m_nview != null && m_nview.IsOwner() && ComputePaintMaskHash() != m_lastHash) Save(false);
    }

    /// <summary>The zone's changes whose square holds the point.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        foreach (TerrainComp compiler in s_instances)
        {
            if (compiler == null) continue;
            float half = compiler.m_width / 2f;
            Vector3 centre = compiler.transform.position;
            if (point.x >= centre.x - half && point.x <= centre.x + half && point.z >= centre.z - half && point.z <= centre.z + half) return compiler;
        }
        return null;
    }

    /// <summary>Sends an operation to the zone's owner: where it is, which way it faces and which piece it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp modifier)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        pkg.Write(modifier.transform.forward);
        modifier.m_settings.Serialize(pkg, modifier.gameObject);
        m_nview.InvokeRPC("ApplyOperation", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        Vector3 pos = pkg.ReadVector3();
        Vector3 rot = pkg.ReadVector3();
        TerrainOp.Settings settings = TerrainOp.Settings.Deserialize(pkg);
        if (settings == null || !m_nview.IsOwner()) return;
        DoOperation(pos, rot, settings);
    }

    /// <summary>Applies the operation, saves the zone and rebuilds its ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        InternalDoOperation(pos, rot, modifier);
        Save(false);
        if (m_hmap != null) m_hmap.Poke(0, false);
    }

    /// <summary>
    /// Levels the points within the level radius to the operation's height plus its offset, raises (or digs) those
    /// within the raise radius by the delta, fading by the raise power, smooths those within the smooth radius
    /// toward that height, fading by the smooth power, and paints those within the paint radius. A point is never
    /// moved more than 8 m from the world's own ground, nor by smoothing more than 1 m.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        Vector3 origin = transform.position;
        int x0 = Mathf.RoundToInt(origin.x) - m_width / 2, z0 = Mathf.RoundToInt(origin.z) - m_width / 2;
        int cx = Mathf.FloorToInt(pos.x + 0.5f), cz = Mathf.FloorToInt(pos.z + 0.5f);
        int px = cx, pz = cz;
        if (modifier.m_halfOffset) { px = Mathf.FloorToInt(pos.x); pz = Mathf.FloorToInt(pos.z); }
        float target = pos.y - origin.y + modifier.m_levelOffset;
        float reach = modifier.GetRadius();
        int extent = Mathf.CeilToInt(reach) + 1;
        for (int z = cz - extent; z <= cz + extent; z++)
        {
            for (int x = cx - extent; x <= cx + extent; x++)
            {
                int column = x - x0, row = z - z0;
                if (column < 0 || row < 0 || column > m_width || row > m_width) continue;
                int index = row * (m_width + 1) + column;
                float d = Distance(modifier.m_square, x - cx, z - cz);
                float height = m_hmap != null ? m_hmap.GetHeight(column, row) : 0f;
                if (modifier.m_level && d <= modifier.m_levelRadius) Move(index, target - height);
                if (modifier.m_raise && d <= modifier.m_raiseRadius)
                {
                    float weight = modifier.m_raisePower <= 0f ? 1f : Mathf.Pow(1f - d / modifier.m_raiseRadius, modifier.m_raisePower);
                    float to = pos.y - origin.y + modifier.m_raiseDelta * weight;
                    if (modifier.m_raiseDelta > 0f && to > height) Move(index, Mathf.Min(to, height + modifier.m_raiseDelta * weight) - height);
                    if (modifier.m_raiseDelta < 0f && to < height) Move(index, to - height);
                }
                if (modifier.m_smooth && d <= modifier.m_smoothRadius)
                {
                    float weight = Mathf.Clamp01(1f - Mathf.Pow(d / modifier.m_smoothRadius, modifier.m_smoothPower));
                    m_smoothDelta[index] = Mathf.Clamp(m_smoothDelta[index] + (target - height) * weight, -1f, 1f);
                    m_modifiedHeight[index] = true;
                }
                if (modifier.m_paintCleared && Distance(modifier.m_square, x - px, z - pz) < modifier.m_paintRadius)
                {
                    Color colour = m_paintMask[index];
                    Color paint = PaintOf(modifier.m_paintType);
                    colour.r = paint.r; colour.g = paint.g; colour.b = paint.b;
                    m_paintMask[index] = colour;
                    m_modifiedPaint[index] = true;
                }
            }
        }
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = reach;
        if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, reach);
    }

    /// <summary>Moves a point by a height, the smooth delta folded into the level delta.</summary>
    private void Move(int index, float by)
    {
        m_levelDelta[index] = Mathf.Clamp(m_levelDelta[index] + m_smoothDelta[index] + by, -8f, 8f);
        m_smoothDelta[index] = 0f;
        m_modifiedHeight[index] = true;
    }

    private static float Distance(bool square, int dx, int dz) => square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);

    /// <summary>The paint mask's colour for each kind of paint: dirt red, cultivated green, paved blue, and none of them for the world's own ground.</summary>
    public static Color PaintOf(TerrainModifier.PaintType type)
    {
        switch (type)
        {
            case TerrainModifier.PaintType.Cultivate: return new Color(0f, 1f, 0f, 1f);
            case TerrainModifier.PaintType.Paved: return new Color(0f, 0f, 1f, 1f);
            case TerrainModifier.PaintType.Reset:
            case TerrainModifier.PaintType.Eitr:
            case TerrainModifier.PaintType.Rake: return new Color(0f, 0f, 0f, 1f);
            default: return new Color(1f, 0f, 0f, 1f);
        }
    }

    /// <summary>The change to the ground at a grid point, as the heightmap adds it: none where the point is unmodified.</summary>
    public float HeightChangeAt(int index) => m_modifiedHeight[index] ? Mathf.Clamp(m_levelDelta[index] + m_smoothDelta[index], -8f, 8f) : 0f;

    /// <summary>Writes the zone's changes into its ZDO.</summary>
    private void Save(bool force)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_operations);
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            pkg.Write(m_levelDelta[i]);
            pkg.Write(m_smoothDelta[i]);
            pkg.Write(m_modifiedPaint[i]);
            pkg.Write(m_paintMask[i].r);
            pkg.Write(m_paintMask[i].g);
            pkg.Write(m_paintMask[i].b);
        }
        m_nview.GetZDO().Set(DataKey, pkg.GetArray());
        m_lastHash = ComputePaintMaskHash();
    }

    private int ComputePaintMaskHash()
    {
        int hash = 17;
        for (int i = 0; i < m_paintMask.Length; i++)
        {
            if (!m_modifiedPaint[i]) continue;
            hash = hash * 31 + i;
            hash = hash * 31 + m_paintMask[i].GetHashCode();
        }
        return hash;
    }
}

/// <summary>One zone's ground: a grid of (width + 1) by (width + 1) heights, one meter apart, around where it stands.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    /// <summary>The world's own ground at each grid point, as the world was made, before any change.</summary>
    public float[] m_baseHeights;
    /// <summary>The ground as it stands: the world's own plus the zone's changes.</summary>
    private List<float> m_heights = new List<float>();

    public bool IsDistantLod => m_isDistantLod;

    private void Awake()
    {
        s_heightmaps.Add(this);
        if (m_baseHeights == null) m_baseHeights = new float[(m_width + 1) * (m_width + 1)];
        Regenerate();
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    /// <summary>The heightmap under the point.</summary>
    /// <summary>The ground's height under the point, where a heightmap is there.</summary>
    public static bool GetHeight(Vector3 p, out float height)
    {
        height = 0f;
        Heightmap map = FindHeightmap(p);
        return map != null && map.GetWorldHeight(p, out height);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps) if (map != null && !map.m_isDistantLod && map.Covers(point, 0f)) return map;
        return null;
    }

    /// <summary>Every heightmap whose square comes within the radius of the point.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps) if (map != null && !map.m_isDistantLod && map.Covers(point, radius)) heightmaps.Add(map);
    }

    private bool Covers(Vector3 point, float radius)
    {
        float half = m_width * m_scale / 2f;
        Vector3 centre = transform.position;
        float dx = Mathf.Max(0f, Mathf.Abs(point.x - centre.x) - half), dz = Mathf.Max(0f, Mathf.Abs(point.z - centre.z) - half);
        return dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>The height at a grid point, from the heightmap's own height.</summary>
    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    /// <summary>The ground's world height at a point in its square, between its grid points.</summary>
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (!Covers(point, 0f)) return false;
        float half = m_width * m_scale / 2f;
        float fx = (point.x - transform.position.x + half) / m_scale, fz = (point.z - transform.position.z + half) / m_scale;
        int x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), z = Mathf.Clamp(Mathf.FloorToInt(fz), 0, m_width - 1);
        float tx = fx - x, tz = fz - z;
        float low = Mathf.LerpUnclamped(GetHeight(x, z), GetHeight(x + 1, z), tx);
        float high = Mathf.LerpUnclamped(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), tx);
        height = transform.position.y + Mathf.LerpUnclamped(low, high, tz);
        return true;
    }

    /// <summary>The zone's changes, made the first time they're wanted.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null) return compiler;
        GameObject made = new GameObject("_TerrainCompiler", typeof(ZNetView));
        made.transform.position = transform.position;
        return made.AddComponent<TerrainComp>();
    }

    /// <summary>Tells the heightmap its zone's changes have changed: it shows the ground anew.</summary>
    public void Poke(int delay, bool delayed) => Regenerate();

    private void Regenerate()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        int points = (m_width + 1) * (m_width + 1);
        m_heights.Clear();
        for (int i = 0; i < points; i++) m_heights.Add(m_baseHeights[i] + (compiler != null ? compiler.HeightChangeAt(i) : 0f));
    }
}

/// <summary>The grass: where the ground changed, it is laid again.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    /// <summary>Every place the grass was laid again, and how far around.</summary>
    public readonly List<(Vector3 Point, float Radius)> m_resets = new List<(Vector3, float)>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ResetGrass(Vector3 center, float radius) => m_resets.Add((center, radius));
}
