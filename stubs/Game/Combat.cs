// Stand-in for the game's attacks and what they leave: Attack (a swing, bite or shot of a weapon: it starts,
// then its trigger hits what is in reach), Aoe (an area that hurts what is in it), Destructible (a crop
// or a rock that breaks) and Trap.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Area }

    public AttackType m_attackType;
    public bool m_hitFriendly;
    public bool m_multiHit;
    public float m_attackRange = 2f;
    public float m_damage = 10f;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private bool m_done;
    /// <summary>What the attack is aimed at.</summary>
    public Character m_target;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsDone() => m_done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_done = false;
        if (weapon != null) weapon.m_lastAttackTime = Time.time;
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    internal void Trigger() => OnAttackTrigger();

    /// <summary>
    /// The attack lands: its target, when in reach and one it may hit (an enemy, a friend for an attack that hits
    /// friends, or a tame for a player's), takes the hit, and the weapon wears.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        m_done = true;
        if (m_weapon != null) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - 1f);
        if (m_target == null || m_character == null) return;
        if (Vector3.Distance(m_target.transform.position, m_character.transform.position) > m_attackRange + m_target.GetRadius()) return;
        if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, m_target) && !(m_character.IsPlayer() && m_target.IsTamed())) return;
        HitData hit = new HitData { m_point = m_target.GetCenterPoint(), m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None };
        hit.m_damage.m_slash = m_damage;
        hit.SetAttacker(m_character);
        m_target.Damage(hit);
    }
}

/// <summary>An area that hurts the characters in it, as its flags allow.</summary>
public class Aoe : MonoBehaviour
{
    public static readonly List<Aoe> Instances = new List<Aoe>();
    public HitData.DamageTypes m_damage;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitSame;
    public bool m_hitCharacters = true;
    public bool m_useTriggers;
    /// <summary>The box it hurts in, where it has one rather than its radius.</summary>
    public BoxCollider m_useCollider;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;
    public float m_radius = 4f;
    private Character m_owner;

    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null) m_damage = hitData.m_damage;
    }

    /// <summary>Hurts each character in its radius it may hit: friends and enemies of its owner by its flags, never the owner.</summary>
    public void Hit()
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c == m_owner || Vector3.Distance(c.transform.position, transform.position) > m_radius) continue;
            bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, c);
            if (enemy ? !m_hitEnemy : !m_hitFriendly) continue;
            if (!m_hitSame && m_owner != null && c.m_name == m_owner.m_name) continue;
            HitData hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint() };
            hit.SetAttacker(m_owner);
            c.Damage(hit);
        }
    }
}

/// <summary>Something that breaks when hit enough: a crop, a rock, a tree.</summary>
public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        float health = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
        health -= hit.GetTotalDamage();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
        if (health <= 0f) Object.Destroy(gameObject);
    }
}

/// <summary>A trap: armed or sprung, and the area it makes when it springs.</summary>
public class Trap : MonoBehaviour
{
    public GameObject m_AOE;
    public bool m_triggeredByEnemies = true;
    public bool m_triggeredByPlayers;
    private bool m_armed = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public bool IsArmed() => m_armed;
    public void SetArmed(bool armed) => m_armed = armed;
}
