// Stand-in for the game's creature minds: BaseAI (moving, following, idling about its spawn or patrol point,
// seeing and hearing, who is whose enemy) and MonsterAI (a target to go for and attack, with its weapon or, with
// none, its body; fighting back when hurt, eating what it likes). A creature moves straight where it is told; every
// frame its mind runs UpdateAI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    protected Character m_character;
    protected ZNetView m_nview;
    public Pathfinding.AgentType m_pathAgentType;
    public float m_viewRange = 30f;
    public float m_hearRange = 10f;
    public float m_randomMoveRange = 10f;
    public float m_randomMoveInterval = 5f;
    public float m_moveMinAngle = 10f;
    public float m_jumpInterval;
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    protected Vector3 m_randomMoveTarget;
    protected bool m_reachedRandomMoveTarget = true;
    protected float m_randomMoveUpdateTimer;
    protected bool m_lastFindPathResult;
    protected float m_lastFindPathTime;
    protected List<Vector3> m_path = new List<Vector3>();
    protected float m_timeSinceHurt = 99999f;
    protected bool m_alerted;
    public bool m_sleeping;
    protected Vector3 m_spawnPoint;
    protected Vector3 m_patrolPoint;
    protected bool m_patrol;
    protected ZDOID m_targetInfo;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    public static List<BaseAI> GetAllInstances() => s_instances;

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (m_character == null || m_character.IsDead()) return;
        float dt = Time.deltaTime;
        m_timeSinceHurt += dt;
        UpdateAI(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        IdleMovement(dt);
        return true;
    }

    /// <summary>Whether the two are enemies: on different sides, a tame on the players' side.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return SideOf(a) != SideOf(b);
    }

    private static Character.Faction SideOf(Character c)
        => c.IsPlayer() || c.IsTamed() || c.GetFaction() == Character.Faction.PlayerSpawned ? Character.Faction.Players : c.GetFaction();

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Whether the creature sees the target: within its view range, with nothing solid between.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        Vector3 eye = m_character.GetEyePoint();
        Vector3 at = target.GetCenterPoint();
        if (Vector3.Distance(eye, at) > m_viewRange) return false;
        // Fences and walls of pieces are seen over and through; only the ground and the world's solid rock block the view.
        return !Physics.Linecast(eye, at, LayerMask.GetMask("static_solid", "terrain", "viewblock"), QueryTriggerInteraction.Ignore);
    }

    public bool CanHearTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    public bool CanSenseTarget(Character target) => CanHearTarget(target) || CanSeeTarget(target);
    public bool CanUseAttack(ItemDrop.ItemData item) => item != null;
    public virtual Character GetTargetCreature() => null;
    public bool IsAlerted() => m_alerted;
    public bool IsSleeping() => m_sleeping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetTargetInfo(ZDOID targetID) => m_targetInfo = targetID;

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.normalized);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    /// <summary>Walks toward the point along the path found to it, found again each second; true once within the distance of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 way = point - transform.position;
        way.y = 0f;
        if (way.magnitude <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        if (Time.time - m_lastFindPathTime > 1f || m_path.Count == 0 || Vector3.Distance(m_path[m_path.Count - 1], point) > 1f) FindPath(point);
        Vector3 next = point;
        for (int i = 1; i < m_path.Count; i++)
        {
            Vector3 corner = m_path[i] - transform.position;
            corner.y = 0f;
            if (corner.magnitude > 0.5f) { next = m_path[i]; break; }
        }
        Vector3 toward = next - transform.position;
        toward.y = 0f;
        MoveTowards(toward, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run) => MoveTo(dt, point, dist, run);

    /// <summary>Finds the way to the point that the pathfinding finds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool FindPath(Vector3 target)
    {
        m_lastFindPathTime = Time.time;
        m_path.Clear();
        m_lastFindPathResult = Pathfinding.instance == null || Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType, false, true, false);
        return m_lastFindPathResult;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool IsValidRandomMovePoint(Vector3 point) => Vector3.Distance(point, transform.position) > 0.5f;

    /// <summary>The point it stays about: its patrol point when it has one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrol ? m_patrolPoint : m_spawnPoint;
        return m_patrol;
    }

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_patrol, true); m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point); }
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
    }

    public void ResetRandomMovement()
    {
        m_reachedRandomMoveTarget = true;
        m_randomMoveUpdateTimer = 0f;
    }

    /// <summary>Wanders about its patrol or spawn point: a new point within its range now and then.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        GetPatrolPoint(out Vector3 center);
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            Vector3 point = center + new Vector3(offset.x, 0f, offset.y);
            if (IsValidRandomMovePoint(point))
            {
                m_randomMoveTarget = point;
                m_reachedRandomMoveTarget = false;
            }
        }
        if (m_reachedRandomMoveTarget) { StopMoving(); return; }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, false)) m_reachedRandomMoveTarget = true;
    }

    /// <summary>Keeps within a few metres of what it follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) { StopMoving(); return; }
        MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    /// <summary>The nearest enemy it can see.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(other) || !CanSeeTarget(other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>Hurt: it knows, and turns on its attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    internal void Hurt(float damage, Character attacker) => OnDamaged(damage, attacker);
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 20f;
    public float m_minAttackInterval = 1f;
    /// <summary>A creature with no weapons (not a humanoid) hits with its body: how near it must be, and how hard.</summary>
    public float m_attackRange = 2f;
    public float m_attackDamage = 10f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;
    public EffectList m_sleepEffects = new EffectList();
    public EffectList m_wakeupEffects = new EffectList();
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private float m_timeSinceAttacking;
    private float m_timeSinceSensedTargetCreature;
    private float m_consumeSearchTimer;
    private ItemDrop m_consumeTarget;
    private GameObject m_follow;

    public override Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHear, out bool canSee);
        if (UpdateConsumeItem(humanoid, dt)) return true;
        if (m_targetCreature != null)
        {
            m_timeSinceAttacking += dt;
            float reach = humanoid != null && humanoid.GetCurrentWeapon() != null ? humanoid.GetCurrentWeapon().m_shared.m_aiAttackRange : m_attackRange;
            if (MoveTo(dt, m_targetCreature.transform.position, reach, true) && m_timeSinceAttacking >= m_minAttackInterval)
            {
                if (humanoid != null) { if (humanoid.StartAttack(m_targetCreature, false)) m_timeSinceAttacking = 0f; }
                else BodyHit(m_targetCreature);
            }
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    /// <summary>A hit with its body at the target.</summary>
    private void BodyHit(Character target)
    {
        m_timeSinceAttacking = 0f;
        HitData hit = new HitData { m_point = target.transform.position };
        hit.m_damage.m_damage = m_attackDamage;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }

    /// <summary>Keeps its target while it lives and is sensed now and then; with none, takes the nearest enemy it sees.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        // The leash: a follower lets go of a target past its alert range from what it follows, a staying one from its spot.
        if (m_targetCreature != null)
        {
            Vector3 anchor = m_follow != null ? m_follow.transform.position : m_patrolPoint;
            if ((m_follow != null || m_patrol) && Vector3.Distance(m_targetCreature.transform.position, anchor) > m_alertRange)
            {
                m_targetCreature = null;
                SetTargetInfo(ZDOID.None);
            }
        }
        if (m_targetCreature == null && !m_character.m_aiCannotTargetOthers)
        {
            Character enemy = FindEnemy();
            if (enemy != null && Vector3.Distance(enemy.transform.position, transform.position) <= m_alertRange)
            {
                m_targetCreature = enemy;
                SetTargetInfo(enemy.GetZDOID());
            }
        }
        if (m_targetCreature == null) return;
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        if (canHearTarget || canSeeTarget)
        {
            m_timeSinceSensedTargetCreature = 0f;
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
        }
        else
        {
            m_timeSinceSensedTargetCreature += dt;
            if (m_timeSinceSensedTargetCreature > 30f) { m_targetCreature = null; SetTargetInfo(ZDOID.None); }
        }
    }

    /// <summary>Hurt by a creature while after nothing: it goes for the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(attacker))
        {
            m_targetCreature = attacker;
            SetTargetInfo(attacker.GetZDOID());
        }
    }

    /// <summary>A hungry tame looks for food it likes within its search range, walks to it and eats it. True while it does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        Tameable tame = GetComponent<Tameable>();
        if (tame == null || !tame.IsHungry()) { m_consumeTarget = null; return false; }
        m_consumeSearchTimer += dt;
        if (m_consumeTarget == null && m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        if (!MoveTo(dt, m_consumeTarget.transform.position, 1f, false)) return true;
        ItemDrop eaten = m_consumeTarget;
        m_consumeTarget = null;
        if (eaten.RemoveOne()) m_onConsumedItem?.Invoke(eaten);
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float range)
    {
        ItemDrop best = null;
        float bestDistance = range;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null || !m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance <= bestDistance) { best = drop; bestDistance = distance; }
        }
        return best;
    }
}
