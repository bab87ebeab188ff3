// Stand-in for the game's characters: Character, Humanoid and Player with the state the pack reads (movement,
// sitting, lying, emotes, the ship or saddle being controlled, the forsaken power and its cooldown, the inventory
// and the item in hand, what the player knows, building). Player.Update moves by the W, A, S and D keys, uses the
// power with the game's power button and places the picked piece of a building tool in hand.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>The side a creature is on.</summary>
    public enum Faction { Players, AnimalsVeg, PlayerSpawned }

    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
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
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual string GetHoverName() => m_name;
    // What the creature is and how it moves: its side, tameness, level and health, speed, and the effects it makes.
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 100f;
    public float m_speed = 2f;
    public float m_runSpeed = 6f;
    public float m_turnSpeed = 300f;
    public float m_acceleration = 1f;
    public bool m_flying;
    public bool m_swimming;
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
    private bool m_tamedHere;
    private int m_levelHere = 1;
    private Vector3 m_aiMoveDir;
    private bool m_run;
    private int m_animHash;
    private bool m_jumped;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed) : m_tamedHere;

    public void SetTamed(bool tamed)
    {
        m_tamedHere = tamed;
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

    public Vector3 GetCenterPoint() => GetCollider() != null ? GetCollider().bounds.center : transform.position + Vector3.up;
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
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_run;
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

    /// <summary>A creature moves the way its mind set, and finds what it stands on.</summary>
    private void Update()
    {
        if (IsDead()) return;
        float dt = Time.deltaTime;
        if (m_aiMoveDir != Vector3.zero)
        {
            Vector3 flat = new Vector3(m_aiMoveDir.x, 0f, m_aiMoveDir.z);
            transform.position += flat.normalized * (m_run ? m_runSpeed : m_speed) * dt;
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

    public bool IsInHand(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);
    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        // What is in hand shows on the record, by its prefab, as the game's look of a character keeps it.
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
    }
    public virtual void UnequipItem(ItemDrop.ItemData item) { if (m_rightItem == item) m_rightItem = null; }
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

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        EquipItem(item);
        return true;
    }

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

    /// <summary>Uses an item: on what the player points at when that takes items, else it is eaten or equipped.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hovering = (this as Player)?.GetHoverObject();
        Interactable target = hovering != null ? hovering.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) (inventory ?? m_inventory).RemoveOneItem(item);
        else EquipItem(item);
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

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_playerID = ++s_lastPlayerID;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public Inventory GetInventory() => m_inventory;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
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
        SetControls(move.normalized, take && ZInput.GetButtonDown("Attack"), take && ZInput.GetButton("Attack"), take && Input.GetKeyDown(KeyCode.Mouse2), take && Input.GetKey(KeyCode.Mouse2),
            take && Input.GetKeyDown(KeyCode.Mouse1), take && Input.GetKey(KeyCode.Mouse1), take && ZInput.GetButtonDown("Jump"), false, Input.GetKey(KeyCode.LeftShift), false);
        if (take && ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        AutoPickup(Time.deltaTime);
        if (IsRiding()) m_moveDir = Vector3.zero;
        // Moving stands the player up, as in the game.
        if (m_moveDir != Vector3.zero)
        {
            StopEmote();
            if (m_attached && !InBed()) AttachStop();
        }
        transform.position += m_moveDir * 4f * Time.deltaTime;
        if (ZInput.GetButtonDown("Crouch")) m_crouchToggled = !m_crouchToggled;
        UpdatePlacement(true, Time.deltaTime);
        // A click flashes the ward that refuses it.
        UpdatePlacementGhost(InPlaceMode() && ZInput.GetButtonDown("Attack"));
    }

    // Building: a building tool in the right hand offers its pieces; the picked one's ghost stands where the
    // player points (m_placeDistance ahead, on the ground), turned by the wheel in steps of 22.5 degrees, and the
    // Attack button places it there when nothing forbids it and its cost is carried.
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, ExtensionMissingStation, Other }

    private static long s_lastPlayerID;
    public long m_playerID;
    public float m_placeDistance = 3f;
    private PieceTable m_buildPieces;
    private int m_placeRotation;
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

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item != null ? item.m_shared.m_buildPieces : null;
        if (m_buildPieces != null) UpdateKnownRecipesList();
        SetupPlacementGhost();
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        base.UnequipItem(item);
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
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanRotatePiece()
    {
        Piece piece = GetSelectedPiece();
        return piece != null && piece.m_canRotate;
    }

    /// <summary>Makes the picked piece's ghost: a copy that neither changes the ground nor has a record.</summary>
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
        if (ZoneSystem.instance != null)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            if (piece.m_groundPiece && piece.m_allowAltGroundPlacement && !ZInput.GetButton("AltPlace")) at.y = ZoneSystem.instance.GetGroundHeight(transform.position);
        }
        m_placementGhost.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
        m_placementGhost.SetActive(true);
        m_placementStatus = !PrivateArea.CheckAccess(at, 0f, flashGuardStone) ? PlacementStatus.NoBuildZone
            : Location.IsInsideNoBuildLocation(at) ? PlacementStatus.Other : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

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
        if (showEffect) piece.m_placeEffect.Create(pos, rot, made != null ? made.transform : null);
    }

    public Vector3 GetMoveDir() => m_moveDir;

    /// <summary>Whether the player's keys reach the character: not while the inventory window is open.</summary>
    private bool TakeInput() => !InventoryGui.IsVisible();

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
    // What the player points at and reaches, and the states that hold his controls.
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;
    private int m_autoPickupMask = LayerMask.GetMask("item");
    private int m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    /// <summary>Where the player looks, apart from where he walks.</summary>
    public Vector3 m_lookDir = Vector3.forward;
    public float m_stamina = 100f;
    public bool m_teleporting;
    public bool m_inCutscene;
    public bool m_inDodge;
    public bool m_inMinorAction;
    public bool m_encumbered;
    public bool m_knockedBack;
    public bool m_staggering;

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InDodge() => m_inDodge;
    public bool InMinorAction() => m_inMinorAction;
    public bool IsEncumbered() => m_encumbered;
    public bool IsKnockedBack() => m_knockedBack;
    public bool IsStaggering() => m_staggering;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public bool CanMove() => !IsDead() && !m_teleporting && !m_inCutscene;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    /// <summary>Turns the look by the mouse's move: sideways about the up axis.</summary>
    public void SetMouseLook(Vector2 mouseLook) => m_lookDir = Quaternion.Euler(0f, mouseLook.x, 0f) * m_lookDir;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players) if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players) if (Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    /// <summary>What the player points at: the first thing his look meets within reach, and the creature it belongs to.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        foreach (RaycastHit hit in Physics.RaycastAll(GetEyePoint(), m_lookDir, 50f, m_interactMask))
        {
            if (hit.collider.transform.root == transform.root) continue;
            Character creature = hit.collider.GetComponentInParent<Character>();
            if (creature != null) m_hoveringCreature = creature;
            if (hit.distance <= m_maxInteractDistance) m_hovering = hit.collider.gameObject;
            break;
        }
    }

    /// <summary>The player's controls for this frame, handed to what he rides or steers.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController is Sadle saddle && saddle.IsValid())
        {
            saddle.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            if (jump || attack || secondaryAttack) StopDoodadControl();
            return;
        }
        m_moveDir = movedir;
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

    /// <summary>E on what the player points at.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }
}
