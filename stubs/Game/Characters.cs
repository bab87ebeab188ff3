// Stand-in for the game's characters: Character, Humanoid and Player with the state the pack reads (movement,
// sitting, lying, emotes, the ship or saddle being controlled, the forsaken power and its cooldown, the player's
// inventory and what the player knows). Player.Update moves by the W, A, S and D keys and uses the power with the
// game's power button.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public Vector3 m_currentVel;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public Vector3 GetVelocity() => m_currentVel;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual string GetHoverName() => m_name;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public bool IsInHand(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);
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
    /// <summary>True while a build tool (hammer, hoe, cultivator) is in the player's hand.</summary>
    public bool m_placeMode;
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    /// <summary>The recipes and materials the player has learned, by their name tokens.</summary>
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    /// <summary>The build menu's favourites and lists of this character.</summary>
    private readonly FavoritePieceList m_favoritePieces = new FavoritePieceList();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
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
        m_moveDir = move.normalized;
        // Moving stands the player up, as in the game.
        if (m_moveDir != Vector3.zero)
        {
            StopEmote();
            if (m_attached && !InBed()) AttachStop();
        }
        transform.position += m_moveDir * 4f * Time.deltaTime;
    }

    public Vector3 GetMoveDir() => m_moveDir;

    /// <summary>Whether the player's keys reach the character: not while the inventory window is open.</summary>
    private bool TakeInput() => !InventoryGui.IsVisible();
    public bool InPlaceMode() => m_placeMode;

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
}
