// Stand-in for the game's seats and carriers: chairs (and beds, which are chairs that lay you down), ships with
// their speed setting and helm, a tame's saddle, and a cart.
using UnityEngine;

public class Chair : MonoBehaviour
{
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }
}

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
    /// <summary>The player whose bed it is; a bed nobody has is taken by the first to use it.</summary>
    public long m_owner;

    /// <summary>Whether it is the local player's own bed.</summary>
    public bool IsCurrent() => Player.m_localPlayer != null && m_owner == Player.m_localPlayer.GetPlayerID();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText() => "$piece_bed" + (IsCurrent() ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep" : "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_setspawn");

    /// <summary>E: the player's bed lays him down to sleep, when the time of day lets him; a bed nobody has becomes his.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player)) return false;
        if (m_owner == 0L) m_owner = player.GetPlayerID();
        if (!IsCurrent()) return false;
        if (!EnvMan.CanSleep())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        player.AttachStart(m_spawnPoint != null ? m_spawnPoint : transform, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return true;
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public Speed m_speed;
    public Speed GetSpeedSetting() => m_speed;
    public void Forward() { if (m_speed < Speed.Full) m_speed++; }
    public void Backward() { if (m_speed > Speed.Stop) m_speed--; }
}

/// <summary>A ship's helm: using it hands the ship's control to the player.</summary>
public class ShipControlls : MonoBehaviour, IDoodadController
{
    public Ship m_ship;
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player)) return false;
        player.StartDoodadControl(this);
        return true;
    }
    public void OnUseStop(Player player) { }
    public bool IsValid() => this != null && m_ship != null;
    public Component GetControlledComponent() => m_ship;
    public Ship GetShip() => m_ship;
}

/// <summary>A tame's saddle: using it asks the tame's owner for control, which is handed to the player; the
/// player's controls then steer the tame each frame.</summary>
public class Sadle : MonoBehaviour, IDoodadController, Interactable, Hoverable
{
    public Character m_character;
    public Transform m_attachPoint;
    public float m_maxUseRange = 10f;
    private Tameable m_tambable;
    private ZNetView m_nview;
    private Player m_rider;
    private Vector3 m_controlDir;
    /// <summary>The pace the rider set: 0 standing, 1 walking, 2 running.</summary>
    private int m_pace;

    private void Awake()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
        m_tambable = GetComponentInParent<Tameable>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<long>("RequestControl", RPC_RequestControl);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player)) return false;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        else player.StartDoodadControl(this);
        return true;
    }

    /// <summary>On the tame's owner: control goes to the asking player when nobody rides it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (HaveValidUser() && GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.GetPlayerID() != playerID) continue;
            m_rider = player;
            player.StartDoodadControl(this);
        }
    }

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;
    public bool HaveValidUser() => m_rider != null && GetUser() != 0L;

    public void OnUseStop(Player player)
    {
        m_rider = null;
        m_pace = 0;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }

    public bool IsValid() => this != null && m_character != null;
    public Component GetControlledComponent() => m_character;
    public Character GetCharacter() => m_character;
    public Tameable GetTameable() => m_tambable;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_tambable != null ? m_tambable.GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride" : "";

    public string GetHoverName() => m_tambable != null ? m_tambable.GetHoverName() : "";

    /// <summary>An item used on the saddle is used on its tame.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_tambable != null && m_tambable.UseItem(user, item);

    /// <summary>
    /// The rider's controls: forward sets the tame going (running with run held), back stops it, and with neither it
    /// keeps its pace; it goes the way the rider looks.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (moveDir.z > 0.5f) m_pace = run || autoRun ? 2 : 1;
        else if (moveDir.z < -0.5f) m_pace = 0;
        m_controlDir = new Vector3(lookDir.x, 0f, lookDir.z);
    }

    private void Update()
    {
        if (HaveValidUser()) UpdateRiding(Time.deltaTime);
    }

    /// <summary>Steers the tame by the rider's controls and carries the rider along. True while ridden.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool UpdateRiding(float dt)
    {
        if (m_character == null || m_rider == null) return false;
        m_character.SetRun(m_pace == 2);
        m_character.SetMoveDir(m_pace > 0 ? m_controlDir : Vector3.zero);
        m_rider.transform.position = m_attachPoint != null ? m_attachPoint.position : m_character.transform.position + Vector3.up;
        return true;
    }
}

/// <summary>A cart: what rides on it moves with it.</summary>
public class Vagon : MonoBehaviour { }
