// Stand-in for the game's switch: a part of a piece the player uses (a station's ore, fuel or food door). What it
// does and what its hover says are its piece's, handed to it as callbacks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public string m_name = "";
    public string m_hoverText = "";
    public Callback m_onUse;
    public TooltipCallback m_onHover;

    /// <summary>The use key on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);

    /// <summary>An item from the hands used on it.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
    public string GetHoverName() => m_name;
}
