// Stand-in for the game's creature and fish parts: a creature's AI (seeing the nearest enemy about it: a player for
// a creature, a creature for a player's side; a monster's goes for its target and hits it when in reach, and eats the
// items on its list, looked for within its range; every frame the owner's game runs it), and a Fish, an item that
// lives in the water and bites on its baits, each with a chance.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_sleeping;
    public bool IsSleeping() => m_sleeping;
    protected Character m_character;
    protected ZNetView m_nview;
    public float m_viewRange = 30f;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => true;

    /// <summary>Whether the two are enemies: a player and a creature.</summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.IsPlayer() != b.IsPlayer();

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>The nearest enemy within its sight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    public virtual Character GetTargetCreature() => null;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    /// <summary>How far a tame creature looks for its food.</summary>
    public float m_consumeSearchRange = 5f;
    /// <summary>How near its target it must be to hit it, how hard, and how often (s).</summary>
    public float m_attackRange = 2f;
    public float m_attackDamage = 10f;
    public float m_minAttackInterval = 1f;
    private Character m_targetCreature;
    private float m_timeSinceAttacking;

    public override Character GetTargetCreature() => m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        UpdateTarget(m_character as Humanoid, dt, out bool canHear, out bool canSee);
        m_timeSinceAttacking += dt;
        if (m_targetCreature == null || m_timeSinceAttacking < m_minAttackInterval) return true;
        if (Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_attackRange) return true;
        m_timeSinceAttacking = 0f;
        HitData hit = new HitData { m_point = m_targetCreature.transform.position };
        hit.m_damage.m_damage = m_attackDamage;
        hit.SetAttacker(m_character);
        m_targetCreature.Damage(hit);
        return true;
    }

    /// <summary>Keeps its target while it lives; with none, takes the nearest enemy it sees.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        canHearTarget = canSeeTarget = m_targetCreature != null;
    }
}

public class Fish : MonoBehaviour
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance = 1f;
    }

    public List<BaitSetting> m_baits = new List<BaitSetting>();
    /// <summary>Whether it lies in water (the host or a test sets it).</summary>
    public bool m_inWater;

    public bool IsOutOfWater() => !m_inWater;
}
