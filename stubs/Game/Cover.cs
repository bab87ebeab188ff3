// Stand-in for the game's cover: how much of the open air about a point is shut off, measured with rays sent out
// from it (straight up and all round, slanting upwards), each covered when it meets a solid thing within 30 m. A
// beehive and a wisp fountain work only while their cover is under their most, and a windmill turns the slower the
// more it is covered; each measures its cover again every few seconds. A beehive keeps its honey in its ZDO and lets
// it all out when emptied.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Cover
{
    private const float RayLength = 30f;
    /// <summary>How far out from the point a ray starts.</summary>
    private const float RayStart = 0.5f;

    private static Vector3[] m_coverRays = MakeRays();
    private static int m_coverRayMask = Physics.DefaultRaycastLayers;

    private static Vector3[] MakeRays()
    {
        Vector3[] rays = new Vector3[9];
        rays[0] = Vector3.up;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * 45f * Mathf.Deg2Rad;
            rays[i + 1] = new Vector3(Mathf.Cos(angle), 1f, Mathf.Sin(angle)).normalized;
        }
        return rays;
    }

    /// <summary>
    /// The share of the rays from the point that meet something; under a roof when the ray straight up does. Each ray
    /// starts the offset out from the point (half a metre unless given).
    /// </summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = RayStart)
    {
        int covered = 0;
        underRoof = false;
        foreach (Vector3 ray in m_coverRays)
        {
            if (!Physics.Raycast(startPos + ray * offset, ray, RayLength - offset, m_coverRayMask)) continue;
            covered++;
            if (ray == Vector3.up) underRoof = true;
        }
        coverPercentage = (float)covered / m_coverRays.Length;
    }

    /// <summary>Whether something solid is straight above the point.</summary>
    public static bool IsUnderRoof(Vector3 startPos)
    {
        GetCoverForPoint(startPos, out float coverPercentage, out bool underRoof);
        return underRoof;
    }
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    /// <summary>The most honey it holds, what honey is, and where it comes out when the hive is emptied.</summary>
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    private ZNetView m_nview;
    public float m_maxCover = 0.25f;
    public Transform m_coverPoint;
    /// <summary>Stand-in record, not the game's: whether the last check found the bees their space.</summary>
    public bool m_haveSpace;

    private void Start() => InvokeRepeating(nameof(UpdateBees), 0f, 2f);

    private void UpdateBees() => m_haveSpace = HaveFreeSpace();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    /// <summary>How much honey it holds, kept in its ZDO.</summary>
    private int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    /// <summary>Its owner lets all its honey out at its spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Extract(long sender)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0 || m_honeyItem == null) return;
        Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
        for (int i = 0; i < level; i++) ItemDrop.DropItem(m_honeyItem.m_itemData, 1, at.position, at.rotation);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + GetHoneyLevel() + "/" + m_maxHoney + ")";
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveFreeSpace()
    {
        if (m_maxCover <= 0f) return true;
        Cover.GetCoverForPoint(m_coverPoint.position, out float cover, out bool underRoof);
        return cover < m_maxCover;
    }
}

public class WispSpawner : MonoBehaviour
{
    public float m_maxCover = 0.25f;
    public Transform m_coverPoint;
    /// <summary>Stand-in record, not the game's: whether the last check found the fountain its space.</summary>
    public bool m_haveSpace;

    private void Start() => InvokeRepeating(nameof(UpdateSpawner), 0f, 2f);

    private void UpdateSpawner() => m_haveSpace = HaveFreeSpace();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveFreeSpace()
    {
        if (m_maxCover <= 0f) return true;
        Cover.GetCoverForPoint(m_coverPoint.position, out float cover, out bool underRoof);
        return cover < m_maxCover;
    }
}

public class Windmill : MonoBehaviour
{
    public Transform m_propeller;
    /// <summary>How covered the propeller is, 0 to 1; a windmill turns at the share of the wind its cover leaves.</summary>
    private float m_cover;
    /// <summary>The wind under which it doesn't turn.</summary>
    public float m_minWindSpeed = 0.1f;

    /// <summary>Its power now: the wind above its least, over what it can use, less what its cover takes.</summary>
    public float GetPowerOutput()
    {
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        return (1f - m_cover) * Mathf.Clamp01((wind - m_minWindSpeed) / (1f - m_minWindSpeed));
    }

    private void Start() => InvokeRepeating(nameof(CheckCover), 0f, 5f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckCover()
    {
        Cover.GetCoverForPoint(m_propeller.position, out m_cover, out bool underRoof);
    }
}
