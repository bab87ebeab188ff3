// Stand-in for the game's characters: Character, Humanoid and Player with the state the pack reads (movement,
// sitting, lying, emotes, the ship or saddle being controlled, the forsaken power and its cooldown, the inventory
// and the item in hand, what the player knows, building, hits taken). Player.Update moves by the W, A, S and D keys,
// uses the power with the game's power button, places the picked piece of a building tool in hand, and uses (E) what
// he points at.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>The side a creature is on.</summary>
    public enum Faction { Players, AnimalsVeg, PlayerSpawned }

    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    /// <summary>The world key set when the character is killed (a boss's "defeated" key).</summary>
    public string m_defeatSetGlobalKey = "";
    public Vector3 m_currentVel;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool m_dead;
    public bool IsDead() => m_dead;
    public Vector3 GetVelocity() => m_currentVel;
    /// <summary>Whether the creature has been tamed.</summary>
    public bool m_tamed;
    /// <summary>The middle of the character's body: of its collider, else a metre above its feet.</summary>
    public Vector3 GetCenterPoint()
    {
        Collider body = GetComponentInChildren<Collider>();
        return body != null ? body.bounds.center : transform.position + Vector3.up;
    }
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual string GetHoverName() => m_name;
    /// <summary>The game that looks after the character.</summary>
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    // What the creature is and how it moves: its side, tameness, level and health, speed, and the effects it makes.
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 100f;
    public float m_speed = 2f;
    public float m_runSpeed = 6f;
    public float m_turnSpeed = 300f;
    public float m_acceleration = 1f;
    public bool m_flying;
    public bool m_swimming;
    public bool m_running;
    public bool m_inInterior;
    public bool m_aiSkipTarget;
    public bool m_aiCannotTargetOthers;
    public Transform m_eye;
    public int InNumShipVolumes;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_waterEffects = new EffectList();
    public EffectList m_tarEffects = new EffectList();
    public EffectList m_slideEffects = new EffectList();
    public EffectList m_flyingContinuousEffect = new EffectList();
    public EffectList m_pheromoneLoveEffect = new EffectList();
    protected Rigidbody m_body;
    protected BaseAI m_baseAI;
    protected HitData m_lastHit;
    protected bool m_groundContact;
    protected Vector3 m_groundContactPoint;
    protected Collider m_lowestContactCollider;
    protected Vector3 m_lastGroundNormal = Vector3.up;
    private int m_levelHere = 1;
    private Vector3 m_aiMoveDir;
    private int m_animHash;
    private bool m_jumped;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public BaseAI GetBaseAI() => m_baseAI != null ? m_baseAI : m_baseAI = GetComponent<BaseAI>();
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => m_swimming;
    public bool InInterior() => m_inInterior;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public virtual bool InAttack() => false;
    public Collider GetCollider() => GetComponent<Collider>();

    /// <summary>Half the width of its body: its capsule's radius, else half a metre.</summary>
    public float GetRadius() => GetComponent<Collider>() is CapsuleCollider capsule ? capsule.radius * transform.localScale.x : 0.5f;

    public Vector3 GetTopPoint() => GetCollider() != null ? new Vector3(transform.position.x, GetCollider().bounds.max.y, transform.position.z) : transform.position + Vector3.up * 2f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Quaternion GetLookYaw() => Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
    public Vector3 GetLastGroundNormal() => m_lastGroundNormal;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));
        else m_health = health;
    }

    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_levelHere) : m_levelHere;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        m_levelHere = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    public bool HaveRider() { Tameable tame = GetComponent<Tameable>(); return tame != null && tame.HaveRider(); }

    public void SetMoveDir(Vector3 dir) => m_aiMoveDir = dir;
    public Vector3 GetMoveDir() => m_aiMoveDir;
    public void SetRun(bool run) => m_running = run;
    public bool IsRunning() => m_running;
    public bool Jump(bool force = false) { m_jumped = true; m_jumpEffects.Create(transform.position, transform.rotation, transform); return true; }

    /// <summary>A hit sent to the creature: to its owner, who takes it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    /// <summary>A hit landing: health goes down by its damage, its mind hears who did it, and at none left it dies.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        GetBaseAI()?.Hurt(damage, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Whether it stood on something this frame, and on what; the contact is cleared for the next.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        if (!m_groundContact) return;
        m_lastGroundNormal = Vector3.up;
        ResetGroundContact();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ResetGroundContact()
    {
        m_lowestContactCollider = null;
        m_groundContact = false;
        m_groundContactPoint = Vector3.zero;
    }

    private int GetNextOrCurrentAnimHash() => m_animHash;

    /// <summary>A creature moves the way its mind set, at the velocity it reports, and finds what it stands on.</summary>
    private void Update()
    {
        if (IsDead()) return;
        float dt = Time.deltaTime;
        m_currentVel = Vector3.zero;
        if (m_aiMoveDir != Vector3.zero)
        {
            Vector3 flat = new Vector3(m_aiMoveDir.x, 0f, m_aiMoveDir.z);
            m_currentVel = flat.normalized * (m_running ? m_runSpeed : m_speed);
            transform.position += m_currentVel * dt;
            if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
        }
        if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out RaycastHit ground, 0.6f, Physics.AllLayers, QueryTriggerInteraction.Ignore) && ground.collider.gameObject != gameObject)
        {
            m_groundContact = true;
            m_groundContactPoint = ground.point;
            m_lowestContactCollider = ground.collider;
        }
        UpdateGroundContact(dt);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    /// <summary>The item in the right hand, or null.</summary>
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    /// <summary>What is worn in each place of the body, and the hands' items put away (on the belt).</summary>
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    /// <summary>The character's state the game won't put gear on in, set by what it does.</summary>
    public bool m_inAttack;
    public bool m_inDodge;
    public bool m_onGround = true;
    public bool m_inMinorAction;
    /// <summary>The pieces waiting in the game's queue to go on, in order, and when the first is on.</summary>
    protected readonly List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();
    protected float m_equipQueueTime;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    public Inventory GetInventory() => m_inventory;
    /// <summary>The gesture of using a thing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void DoInteractAnimation(GameObject target) => m_lastInteracted = target;

    /// <summary>Stand-in record, not the game's: what the last use gesture was made at.</summary>
    public GameObject m_lastInteracted;

    public bool IsInHand(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem || item == m_legItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    /// <summary>
    /// Puts the item on in its place, taking off what was there. The hands as the game pairs them: a one-handed
    /// weapon beside a shield or a torch (a torch in the right hand moves left for it), a torch beside a one-handed
    /// weapon, a bow or a two-handed weapon (or anything else held) alone.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (item == m_hiddenRightItem) m_hiddenRightItem = null;
        if (item == m_hiddenLeftItem) m_hiddenLeftItem = null;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        ItemDrop.ItemData.ItemType? right = m_rightItem?.m_shared.m_itemType, left = m_leftItem?.m_shared.m_itemType;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Off(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: Off(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: Off(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: Off(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: Off(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: Off(m_trinketItem); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: Off(m_ammoItem); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch:
                if (right == ItemDrop.ItemData.ItemType.OneHandedWeapon && left == null) { m_leftItem = item; break; }
                Off(m_rightItem);
                if (left != ItemDrop.ItemData.ItemType.Shield) Off(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                if (right == ItemDrop.ItemData.ItemType.Torch && left == null) { m_leftItem = m_rightItem; m_rightItem = item; break; }
                Off(m_rightItem);
                if (left != ItemDrop.ItemData.ItemType.Shield && left != ItemDrop.ItemData.ItemType.Torch) Off(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Off(m_leftItem);
                if (right != ItemDrop.ItemData.ItemType.OneHandedWeapon && right != ItemDrop.ItemData.ItemType.Torch) Off(m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Off(m_rightItem); Off(m_leftItem); m_leftItem = item;
                break;
            default:
                Off(m_rightItem); Off(m_leftItem); m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        NoteRightItem();
        return true;
    }

    private void Off(ItemDrop.ItemData item)
    {
        if (item != null) UnequipItem(item, false);
    }

    /// <summary>What is in the right hand shows on the record, by its prefab, as the game's look of a character keeps it.</summary>
    private void NoteRightItem()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        NoteRightItem();
    }

    /// <summary>Puts the hands' items away (R): they are held on the belt, not in the hands.</summary>
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
    }

    /// <summary>
    /// Uses an item from the inventory: on what the player points at when that takes items, else food is eaten, and
    /// gear goes into the game's queue, to go on in turn (or comes off when worn).
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        GameObject hovering = (this as Player)?.GetHoverObject();
        Interactable target = hovering != null ? hovering.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) { (inventory ?? m_inventory).RemoveOneItem(item); return; }
        if (!item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) return;
        if (IsItemEquiped(item)) { UnequipItem(item); return; }
        if (m_equipQueue.Contains(item)) return;
        if (m_equipQueue.Count == 0) m_equipQueueTime = Time.time + item.m_shared.m_equipDuration;
        m_equipQueue.Add(item);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_equipQueue.Contains(item);

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.Remove(item);

    /// <summary>The queue's first piece goes on once its time is up, and the next one's time starts.</summary>
    protected void UpdateEquipQueue()
    {
        if (m_equipQueue.Count == 0 || Time.time < m_equipQueueTime) return;
        ItemDrop.ItemData item = m_equipQueue[0];
        m_equipQueue.RemoveAt(0);
        if (m_inventory.ContainsItem(item)) EquipItem(item);
        if (m_equipQueue.Count > 0) m_equipQueueTime = Time.time + m_equipQueue[0].m_shared.m_equipDuration;
    }

    public bool InDodge() => m_inDodge;
    public bool IsOnGround() => m_onGround;
    public bool InMinorAction() => m_inMinorAction;

    [System.Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [System.Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    // What it may carry, and its attacks.
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public EffectList m_consumeItemEffects = new EffectList();
    protected Attack m_currentAttack;
    protected float m_lastAttackTime = -1000f;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;
    public override bool InAttack() => m_inAttack || m_currentAttack != null && !m_currentAttack.IsDone();

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
    }

    /// <summary>Starts an attack with the weapon in hand at the target; it lands at once. False while another goes on or with nothing in hand.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        if (!attack.Start(this, m_body, null, null, null, weapon, m_currentAttack, GetTimeSinceLastAttack(), 1f)) return false;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        attack.m_target = target;
        attack.Trigger();
        return true;
    }

    /// <summary>A hit taken on the shield or weapon: blocked when something is in hand, which wears a little.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = m_leftItem ?? m_rightItem;
        if (blocker == null) return false;
        blocker.m_durability = Mathf.Max(0f, blocker.m_durability - 1f);
        hit.m_damage.Modify(0f);
        return true;
    }
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    bool IsValid();
    Component GetControlledComponent();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Whether debug mode (the cheats' fly and build freely) is on.</summary>
    public static bool m_debugMode;
    private static readonly List<Player> s_players = new List<Player>();

    public Vector3 m_moveDir;
    public bool m_crouchToggled;
    public bool m_attached;
    public bool m_attachedToShip;
    public string m_attachAnimation = "";
    public Transform m_attachPoint;
    public string m_emoteState = "";
    private IDoodadController m_doodadController;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Values the character keeps under its own keys, as other mods set them.</summary>
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    public bool m_inCutscene;
    /// <summary>The forsaken power the player has, the status effect behind it, and the time until it can be used again.</summary>
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    /// <summary>The recipes and materials the player has learned, by their name tokens.</summary>
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    /// <summary>The build menu's favourites and lists of this character.</summary>
    private readonly FavoritePieceList m_favoritePieces = new FavoritePieceList();
    /// <summary>Not the game's: the favourites, for the stand-in's build menu.</summary>
    internal FavoritePieceList FavoritePieces => m_favoritePieces;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_playerID = ++s_lastPlayerID;
        m_zanim = GetComponent<ZSyncAnimation>() ?? gameObject.AddComponent<ZSyncAnimation>();
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        }
    }

    // What the player points at: the thing the camera looks at within reach (what can be used, picked or read), and
    // a creature looked at further off.
    public float m_maxInteractDistance = 2.5f;
    /// <summary>What the look finds: everything but a placement's ghost.</summary>
    private int m_interactMask = Physics.DefaultRaycastLayers & ~(1 << LayerMask.NameToLayer("ghost"));
    private GameObject m_hovering;
    private Character m_hoveringCreature;

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateHover()
    {
        FindHoverObject(out GameObject hover, out Character hoverCreature);
        m_hovering = hover;
        m_hoveringCreature = hoverCreature;
    }

    /// <summary>
    /// The first thing but the player on the camera's look, 50 m at most: within reach of the eye (with the thing's own
    /// allowance), its hoverable's object, else its body's, else its own; a creature is the hovered creature, near or far.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        GameCamera camera = GameCamera.instance;
        if (camera == null) return;
        foreach (RaycastHit hit in Physics.RaycastAll(camera.transform.position, camera.transform.forward, 50f, m_interactMask))
        {
            Rigidbody body = hit.collider.attachedRigidbody;
            if (body != null && body.gameObject == gameObject) continue;
            hoverCreature = body != null ? body.GetComponent<Character>() : hit.collider.GetComponent<Character>();
            Hoverable hoverable = hit.collider.GetComponentInParent<Hoverable>();
            float reach = m_maxInteractDistance + (hoverable != null ? hoverable.GetHoverOffset() : 0f);
            if (Vector3.Distance(m_eye.position, hit.point) < reach)
                hover = hit.collider.GetComponent<Hoverable>() != null ? hit.collider.gameObject : body != null ? body.gameObject : hit.collider.gameObject;
            return;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    private readonly Skills m_skills = new Skills();
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    /// <summary>How much the player carries before being encumbered.</summary>
    public float m_maxCarryWeight = 300f;
    public bool m_teleporting;
    public bool IsTeleporting() => m_teleporting;
    /// <summary>The no-cost cheat: building and crafting cost nothing and every recipe and piece is offered.</summary>
    public bool m_noPlacementCost;
    public bool NoCostCheat() => m_noPlacementCost;
    /// <summary>The seasons the game knows, each switching some recipes and pieces on, and the one on now (or null).</summary>
    public List<SeasonalItemGroup> m_seasonalItemGroups = new List<SeasonalItemGroup>();
    public SeasonalItemGroup CurrentSeason { get; set; }
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;
    public override string GetHoverName() => m_name;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - Time.deltaTime);
        if (TakeInput() && ZInput.GetButtonDown("GP")) StartGuardianPower();
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) move += Vector3.back;
        if (Input.GetKey(KeyCode.A)) move += Vector3.left;
        if (Input.GetKey(KeyCode.D)) move += Vector3.right;
        UpdateHover();
        bool take = TakeInput();
        bool attack = take && ZInput.GetButtonDown("Attack") && !InPlaceMode();
        SetControls(move.normalized, attack, take && ZInput.GetButton("Attack") && !InPlaceMode(), take && Input.GetKeyDown(KeyCode.Mouse2), take && Input.GetKey(KeyCode.Mouse2),
            take && Input.GetKeyDown(KeyCode.Mouse1), take && Input.GetKey(KeyCode.Mouse1), take && ZInput.GetButtonDown("Jump"), false, Input.GetKey(KeyCode.LeftShift), false);
        UpdateActionQueue(Time.deltaTime);
        UpdateEquipQueue();
        if (take && ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        AutoPickup(Time.deltaTime);
        if (IsRiding()) m_moveDir = Vector3.zero;
        // Moving stands the player up, as in the game.
        if (m_moveDir != Vector3.zero)
        {
            StopEmote();
            if (m_attached && !InBed()) AttachStop();
        }
        m_currentVel = m_moveDir * 4f;
        transform.position += m_currentVel * Time.deltaTime;
        if (ZInput.GetButtonDown("Crouch")) m_crouchToggled = !m_crouchToggled;
        UpdatePlacement(true, Time.deltaTime);
        // A click flashes the ward that refuses it.
        UpdatePlacementGhost(InPlaceMode() && ZInput.GetButtonDown("Attack"));
    }

    // Building: a building tool in the right hand offers its pieces; the picked one's ghost stands where the
    // camera's ray meets a collider within reach of the eye (PieceRayTest), else m_placeDistance ahead on the
    // ground, turned by the wheel in steps of m_placeRotationDegrees, and the Attack button places it there when
    // nothing forbids it and its cost is carried.
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, ExtensionMissingStation, Other }

    private static long s_lastPlayerID;
    public long m_playerID;
    public float m_placeDistance = 3f;
    /// <summary>How far from the eye a piece may be placed.</summary>
    public float m_maxPlaceDistance = 8f;
    private PieceTable m_buildPieces;
    private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
    /// <summary>The layers the placing ray meets, and with water too.</summary>
    private int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    private int m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "Water", "vehicle");
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;

    /// <summary>The game's alternative placement, on a gamepad.</summary>
    public bool AlternativePlacementActive { get; set; }

    public long GetPlayerID() => m_playerID;
    public PieceTable GetBuildTool() => m_buildPieces;
    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public GameObject GetPlacementGhost() => m_placementGhost;
    public bool IsPlacementGhostValid() => m_placementGhostValid;

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool on = base.EquipItem(item, triggerEquipEffects);
        m_buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (m_buildPieces != null) UpdateKnownRecipesList();
        SetupPlacementGhost();
        return on;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        if (m_rightItem != null) return;
        m_buildPieces = null;
        SetupPlacementGhost();
    }

    public void SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces != null && m_buildPieces.SetSelected(piece)) SetupPlacementGhost();
    }

    public void SetBuildCategory(int index)
    {
        if (m_buildPieces == null) return;
        m_buildPieces.SetCategory(index);
        SetupPlacementGhost();
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>Lists again the pieces the building tool offers.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList() => m_buildPieces?.UpdateAvailable();

    /// <summary>The wheel turns the piece that can turn; the Attack button places it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput || Hud.IsPieceSelectionVisible()) return;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f && CanRotatePiece()) m_placeRotation += wheel > 0f ? 1 : -1;
        if (ZInput.GetButtonDown("Attack")) TryPlacePiece(piece);
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    /// <summary>Takes down the piece the player points at, where it may be: a worn piece by its own Remove, else it drops its cost and goes.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        GameObject hovering = GetHoverObject();
        Piece piece = hovering != null ? hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || !piece.CanBeRemoved()) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources(null);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
            else Destroy(piece.gameObject);
        }
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanRotatePiece()
    {
        Piece piece = GetSelectedPiece();
        return piece != null && piece.m_canRotate;
    }

    /// <summary>Makes the picked piece's ghost: a copy that neither changes the ground nor has a record, on the ghost layer.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        TerrainOp.m_forceDisableTerrainOps = true;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(piece.gameObject);
        }
        finally
        {
            TerrainOp.m_forceDisableTerrainOps = false;
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = piece.gameObject.name;
        // The ghost is on the ghost layer, which the placing ray passes through.
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = ghostLayer;
        // A ghost's ward keeps no one from anything.
        PrivateArea ghostArea = m_placementGhost.GetComponent<PrivateArea>();
        if (ghostArea != null) ghostArea.enabled = false;
    }

    /// <summary>Where the piece would go, on the ground where the player points; a ground piece levels at the player's feet unless AltPlace is held.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = GetSelectedPiece();
        if (piece == null || m_placementGhost == null)
        {
            if (m_placementGhost != null) m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        Vector3 at = transform.position + transform.forward * m_placeDistance;
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece onPiece, out Heightmap onGround, out Collider waterSurface, false)) at = point;
        else if (ZoneSystem.instance != null)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            if (piece.m_groundPiece && piece.m_allowAltGroundPlacement && !ZInput.GetButton("AltPlace")) at.y = ZoneSystem.instance.GetGroundHeight(transform.position);
        }
        m_placementGhost.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f));
        m_placementGhost.SetActive(true);
        m_placementStatus = !PrivateArea.CheckAccess(at, 0f, flashGuardStone) ? PlacementStatus.NoBuildZone
            : Location.IsInsideNoBuildLocation(at) ? PlacementStatus.Other : PlacementStatus.Valid;
        StationExtension extension = piece.GetComponent<StationExtension>();
        if (m_placementStatus == PlacementStatus.Valid && extension != null && extension.FindClosestStationInRange(at) == null) m_placementStatus = PlacementStatus.ExtensionMissingStation;
        piece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>
    /// What the camera's ray meets first on the placing layers, within reach of the eye: the point and its normal,
    /// the piece or the ground it belongs to, and the water's surface when water counts.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        GameCamera camera = GameCamera.instance;
        if (camera == null) return false;
        Transform eye = m_eye != null ? m_eye : camera.transform;
        Transform from = camera.transform;
        float reach = Vector3.Distance(from.position, eye.position) + m_maxPlaceDistance;
        if (!Physics.Raycast(from.position, from.forward, out RaycastHit hit, reach, water ? m_placeWaterRayMask : m_placeRayMask)
            || hit.collider == null || Vector3.Distance(eye.position, hit.point) > m_maxPlaceDistance) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Water")) waterSurface = hit.collider;
        return true;
    }

    /// <summary>Places the piece at its ghost when nothing forbids it there, its station is near and its cost is carried (and paid).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        Vector3 at = m_placementGhost.transform.position;
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, at) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        bool free = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        if (!free)
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(0))
                {
                    Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    return false;
                }
            }
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(0));
        }
        PlacePiece(piece, at, m_placementGhost.transform.rotation, true, true);
        return true;
    }

    /// <summary>Puts a copy of the piece in the world, with its placing effect.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool showEffect)
    {
        GameObject made = Instantiate(piece.gameObject, pos, rot);
        if (Hud.instance != null) Hud.instance.m_buildUi.m_recent.Add(piece);
        made.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        made.GetComponent<PrivateArea>()?.Setup(GetPlayerName());
        if (showEffect) piece.m_placeEffect.Create(pos, rot, made != null ? made.transform : null);
    }

    /// <summary>Equips the item, or takes it off when it is equipped; as using it from the hotbar does.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (IsInHand(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public Vector3 GetMoveDir() => m_moveDir;


    // Actions: equipping and the like take a while, one after another, each with its bar; an attack, a dodge or a
    // stagger hold the queue back. Controls are set each frame from the keys (SetControls).
    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload, Repair }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
        public string m_progressText = "";
        public string m_animation = "";
    }

    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private float m_actionQueuePause;
    public bool m_autoRun;
    public bool m_staggering;
    public EffectList m_equipStartEffects = new EffectList();
    private ZSyncAnimation m_zanim;

    public bool IsStaggering() => m_staggering;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public int GetActionQueueCount() => m_actionQueue.Count;

    /// <summary>Queues an action with its bar, such as equipping an item.</summary>
    public void QueueAction(MinorActionData action) => m_actionQueue.Add(action);

    /// <summary>Runs the first queued action's bar; when it is full the action is done.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueuePause > 0f) { m_actionQueuePause -= dt; return; }
        if (m_actionQueue.Count == 0 || InAttack()) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip && action.m_item != null) EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip && action.m_item != null) UnequipItem(action.m_item);
    }

    /// <summary>The bar of the first queued action, or nothing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        name = null;
        progress = 0f;
        data = null;
        if (m_actionQueue.Count == 0) return;
        data = m_actionQueue[0];
        name = data.m_progressText;
        progress = data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 1f;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ClearActionQueue() => m_actionQueue.Clear();

    /// <summary>What the keys ask of the character this frame.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // Riding, the controls go to the saddle, and a jump or an attack gets off.
        if (m_doodadController is Sadle saddle && saddle.IsValid())
        {
            saddle.ApplyControlls(movedir, GetLookDir(), run, autoRun, blockHold);
            if (jump || attack || secondaryAttack) StopDoodadControl();
            return;
        }
        m_moveDir = movedir;
        m_autoRun = autoRun;
        m_running = run && movedir != Vector3.zero;
    }

    // Crafting: the station the player stands at, the skills it raises, and whether what the player carries pays
    // for a recipe (the station at its level, and each requirement, or any one of them for a recipe that takes one).
    private CraftingStation m_currentStation;
    /// <summary>The crafting stations the player has been near, by name, with the highest level seen.</summary>
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
        if (station != null && (!m_knownStations.TryGetValue(station.m_name, out int level) || level < station.GetLevel())) m_knownStations[station.m_name] = station.GetLevel();
    }

    /// <summary>The pieces the building tool in hand offers, or null.</summary>
    public List<Piece> GetBuildPieces() => m_buildPieces != null ? m_buildPieces.GetAvailablePieces() : null;

    /// <summary>Whether the player stands at the station the recipe needs, at its level.</summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation needed = recipe.GetRequiredStation(qualityLevel);
        return needed == null || m_currentStation != null && m_currentStation.m_name == needed.m_name
            && (!checkLevel || m_currentStation.GetLevel() >= recipe.m_minStationLevel);
    }

    /// <summary>Whether the player may make the recipe <paramref name="amount"/> times with what it carries.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        if (recipe.m_requireOnlyOneIngredient) return GetFirstRequiredItem(m_inventory, recipe, qualityLevel, out _, out _, amount) != null;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!Counts(req)) continue;
            int need = discover ? 1 : req.GetAmount(qualityLevel) * amount;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    /// <summary>The first ingredient of a recipe that takes any one, of which the inventory holds enough, with how many it takes.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!Counts(req)) continue;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            ItemDrop.ItemData held = inventory.GetAllItems().Find(item => item.m_shared.m_name == req.m_resItem.m_itemData.m_shared.m_name);
            if (held == null || inventory.CountItems(held.m_shared.m_name) < need) continue;
            amount = need;
            extraAmount = req.m_extraAmountOnlyOneIngredient;
            return held;
        }
        return null;
    }

    /// <summary>Takes a craft's materials out of the inventory.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
            if (Counts(req)) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier);
    }

    /// <summary>Whether a requirement counts at the station the player stands at: an upgrader's at an upgrader, the others elsewhere.</summary>
    private bool Counts(Piece.Requirement req)
        => req != null && req.m_resItem != null && (m_currentStation != null ? m_currentStation.m_upgrader == req.m_upgraderResource : !req.m_upgraderResource);

    /// <summary>Whether the player's keys reach the character: not while the inventory window is open.</summary>
    private bool TakeInput() => !InventoryGui.IsVisible();

    /// <summary>E (with the game's alternate key, or not) at what the player points at: its thing to use, if it has one, is used.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable thing = go != null ? go.GetComponentInParent<Interactable>() : null;
        thing?.Interact(this, hold, alt);
    }

    public bool InCutscene() => m_inCutscene;

    /// <summary>What the player may carry: his own, and what his worn gear adds.</summary>
    public float GetMaxCarryWeight()
    {
        float most = m_maxCarryWeight;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (IsItemEquiped(item) && item.m_shared.m_equipStatusEffect is SE_Stats stats) most += stats.m_addMaxCarryWeight;
        return most;
    }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public string GetGuardianPowerName() => m_guardianPower;

    /// <summary>Makes the power the player's, by the name of its status effect; the player keeps a record of every power it had.</summary>
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
        if (m_guardianSE != null) AddUniqueKey(name);
    }

    /// <summary>Uses the power: refused with a message while it cools down, else its cooldown starts.</summary>
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    private bool m_sleeping;
    /// <summary>The world time the player last woke at.</summary>
    public double m_wakeupTime;
    public bool m_encumbered;
    public bool m_inWater;

    public bool IsSleeping() => m_sleeping;
    public bool IsEncumbered() => m_encumbered;
    public bool InWater() => m_inWater;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (!sleep && ZNet.instance != null) m_wakeupTime = ZNet.instance.GetTimeSeconds();
    }

    public bool InBed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inBed);
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachedToShip = onShip;
        m_attachAnimation = attachAnimation;
        if (isBed && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, true);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        m_attachPoint = null;
        m_attachAnimation = "";
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
    }

    /// <summary>Starts an emote by its chat name; a looping one (sit, rest, relax, kneel) is held until the player moves.</summary>
    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emoteState = emote;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_emote, emote);
    }

    public void StopEmote()
    {
        if (m_emoteState.Length == 0) return;
        m_emoteState = "";
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_emote, "");
    }

    public bool InEmote() => m_emoteState.Length > 0;

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    public void StopDoodadControl()
    {
        m_doodadController?.OnUseStop(this);
        m_doodadController = null;
    }
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;
    public Ship GetControlledShip() => m_doodadController != null && m_doodadController.IsValid() ? m_doodadController.GetControlledComponent() as Ship : null;
    // What the player picks up by walking over it, where he looks, and the states that hold his controls.
    public float m_autoPickupRange = 2f;
    private int m_autoPickupMask = LayerMask.GetMask("item");
    public float m_stamina = 100f;
    public bool m_knockedBack;

    /// <summary>Where the player looks: his body, and the camera behind it, face that way.</summary>
    public Vector3 GetLookDir() => transform.forward;
    public void SetLookDir(Vector3 dir) => transform.rotation = Quaternion.LookRotation(dir.normalized);
    public bool IsKnockedBack() => m_knockedBack;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public bool CanMove() => !IsDead() && !m_teleporting && !m_inCutscene;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    /// <summary>Turns the look by the mouse's move: sideways about the up axis.</summary>
    public void SetMouseLook(Vector2 mouseLook) => SetLookDir(Quaternion.Euler(0f, mouseLook.x, 0f) * GetLookDir());

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players) if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players) if (Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    /// <summary>Picks up the loose items within reach that may be picked up by walking over them.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AutoPickup(float dt)
    {
        foreach (Collider item in Physics.OverlapSphere(transform.position + Vector3.up, m_autoPickupRange, m_autoPickupMask))
        {
            ItemDrop drop = item.GetComponentInParent<ItemDrop>();
            if (drop != null && drop.m_autoPickup && drop.CanPickup()) drop.Pickup(this);
        }
    }
}
