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

/// <summary>A tame's saddle: using it hands the tame's control to the player.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public Character m_character;
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player)) return false;
        player.StartDoodadControl(this);
        return true;
    }
    public void OnUseStop(Player player) { }
    public bool IsValid() => this != null && m_character != null;
    public Component GetControlledComponent() => m_character;
    public Character GetCharacter() => m_character;
}

/// <summary>A cart: what rides on it moves with it.</summary>
public class Vagon : MonoBehaviour { }
