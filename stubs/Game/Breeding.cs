// Stand-in for the game's breeding: Procreation (a tame's love points and pregnancy, and the offspring born by its
// side when a partner is near and the place isn't crowded), EggGrow (an egg warming by a fire under a roof and
// hatching) and Growup (a young one growing up into the grown kind). Each takes its time from its record.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public GameObject m_noPartnerOffspring;
    public GameObject m_seperatePartner;
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public float m_spawnOffset = 2f;
    public float m_spawnOffsetMax;
    public int m_minOffspringLevel;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();
    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tameable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", Random.Range(m_updateInterval, m_updateInterval + m_updateInterval * 0.5f), m_updateInterval);
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    /// <summary>
    /// Now and then on the owner: a fed tame that isn't pregnant gains love from a partner near, unless the place
    /// is crowded, and at enough love may become pregnant; a pregnancy run its time ends in a birth beside it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_tameable == null || !m_tameable.IsTamed() || m_offspring == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            long since = zdo.GetLong(ZDOVars.s_pregnant, 0L);
            if (ZNet.instance == null || (ZNet.instance.GetTime() - new System.DateTime(since)).TotalSeconds < m_pregnancyDuration) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            Vector3 place = transform.position - transform.forward * m_spawnOffset;
            GameObject born = Instantiate(m_offspring, place, Quaternion.LookRotation(-transform.forward, Vector3.up));
            Character young = born.GetComponent<Character>();
            if (young != null)
            {
                young.SetTamed(true);
                young.SetLevel(Mathf.Max(m_minOffspringLevel, m_character != null ? m_character.GetLevel() : 1));
            }
            else born.GetComponent<ItemDrop>()?.SetQuality(Mathf.Max(m_minOffspringLevel, m_character != null ? m_character.GetLevel() : 1));
            m_birthEffects.Create(place, Quaternion.identity);
            return;
        }
        if (m_tameable.IsHungry()) return;
        int around = SpawnSystem.GetNrOfInstances(m_offspring, transform.position, m_totalCheckRange) + SpawnSystem.GetNrOfInstances(Prefab(), transform.position, m_totalCheckRange);
        if (around >= m_maxCreatures) return;
        if (SpawnSystem.GetNrOfInstances(Prefab(), transform.position, m_partnerCheckRange) < 2) return;
        m_loveEffects.Create(transform.position, Quaternion.identity);
        int love = zdo.GetInt(ZDOVars.s_lovePoints, 0) + 1;
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            if (Random.value <= m_pregnancyChance && ZNet.instance != null) zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
        }
        zdo.Set(ZDOVars.s_lovePoints, love);
    }

    private GameObject Prefab() => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) ?? gameObject : gameObject;
}

public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed = true;
    public bool m_requireNearbyFire = true;
    public bool m_requireUnderRoof = true;
    public float m_requireCoverPercentige = 0.7f;
    public float m_updateInterval = 5f;
    private ZNetView m_nview;
    private ItemDrop m_item;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => InvokeRepeating("GrowUpdate", Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);

    /// <summary>Whether it may warm here: a fire near, a roof over it, as it needs.</summary>
    private bool CanGrow()
    {
        if (m_item != null && m_item.m_itemData.m_stack > 1) return false;
        if (m_requireNearbyFire && EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f) == null) return false;
        if (m_requireUnderRoof)
        {
            Cover.GetCoverForPoint(transform.position, out float cover, out bool underRoof, 0.1f);
            if (!underRoof || cover < m_requireCoverPercentige) return false;
        }
        return true;
    }

    /// <summary>Warming since it could, it hatches once its time is run: the grown kind takes its place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
        if (!CanGrow()) { zdo.Set(ZDOVars.s_growStart, 0f); return; }
        float start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
        if (start <= 0f) { zdo.Set(ZDOVars.s_growStart, now); return; }
        if (now - start < m_growTime || m_grownPrefab == null) return;
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character young = grown.GetComponent<Character>();
        if (young != null)
        {
            young.SetTamed(m_tamed);
            young.SetLevel(m_item != null ? m_item.m_itemData.m_quality : 1);
        }
        m_nview.Destroy();
    }
}

public class Growup : MonoBehaviour
{
    [System.Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();
    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        InvokeRepeating("GrowUpdate", Random.Range(10f, 15f), 10f);
    }

    /// <summary>Once its time since it was born is run, the grown kind takes its place, tame and level as it was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        long born = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        if (born == 0L) { m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks); return; }
        if ((ZNet.instance.GetTime() - new System.DateTime(born)).TotalSeconds < m_growTime || m_grownPrefab == null) return;
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (adult != null && m_character != null)
        {
            if (m_inheritTame) adult.SetTamed(m_character.IsTamed());
            adult.SetLevel(m_character.GetLevel());
        }
        m_nview.Destroy();
    }
}
