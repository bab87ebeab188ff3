// Stand-in for the game's building pieces: Piece (every placed piece, listed) and WearNTear (a piece's health,
// support and wear). Each piece's wear is checked from its own Update, every frame; a check counts itself in
// m_wearChecks, and under rain wears the piece a step each minute it stays wet. Support isn't worked out: nothing
// rests on anything in the stand-in, so a piece keeps the support it was placed with.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    /// <summary>Every piece in the world.</summary>
    public static readonly List<Piece> s_allPieces = new List<Piece>();

    /// <summary>The comfort groups a piece can be in; a piece counts once per group.</summary>
    public enum ComfortGroup { None, Carpet }
    public string m_name = "";
    public ComfortGroup m_comfortGroup;
    public string m_description = "";
    public Sprite m_icon;
    public bool m_repairPiece;
    public bool m_removePiece;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    /// <summary>The player id of whoever built it, kept in its record.</summary>
    public long GetCreator() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_creator) ?? 0L;
    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);
}

public class WearNTear : MonoBehaviour
{
    private const float MaxHealth = 100f;
    /// <summary>How long a piece stays wet before the rain wears it a step.</summary>
    private const float RainEvery = 60f;

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = MaxHealth;
    /// <summary>The biome the piece stands in, set where it is placed; None until then.</summary>
    public Heightmap.Biome m_biome;
    public string m_requiredPersistentEvent = "";
    public Heightmap.Biome m_requiredBiome;
    /// <summary>Stand-in record, not the game's: how many wear checks the piece has had.</summary>
    public int m_wearChecks;
    private ZNetView m_nview;
    private float m_support = MaxHealth;
    /// <summary>When the rain began its current step on the piece; 0 while it is dry.</summary>
    private float m_rainTimer;
    private float m_createTime;
    private bool m_addPreSnow;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_createTime = Time.time;
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private void Update() => UpdateWear(Time.time);

    /// <summary>One wear check; the owner's also takes the rain's wear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_wearChecks++;
        if (!m_nview.IsOwner()) return;
        if (!EnvMan.IsWet()) m_rainTimer = 0f;
        else if (m_rainTimer == 0f) m_rainTimer = time;
        else if (time - m_rainTimer > RainEvery)
        {
            m_rainTimer = time;
            m_health -= MaxHealth * 0.05f;
            if (m_health <= 0f) Destroy(null, false);
        }
    }

    /// <summary>The piece breaks: it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData, bool blockDrop)
    {
        m_health = 0f;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    /// <summary>The owner's game tells the piece's new health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_HealthChanged(long sender, float health) => m_health = health;

    /// <summary>Something around the piece changed, so its support is to be worked out again; the stand-in keeps none to forget.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearCachedSupport() { }

    /// <summary>Another player's game asks this one to work the piece's support out again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ClearCachedSupport(long sender) => ClearCachedSupport();
}
