// Stand-in for the game's switch: a thing in the world the player uses with E, as a part of a bigger piece (an
// armor stand's place, a station's ore, fuel or food door), showing its words when pointed at; using it calls what
// its piece set for it, and its piece may set what its words are.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    /// <summary>What it does when used: its piece's handler, given the switch, the user and the item he uses on it (none with E).</summary>
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
    /// <summary>The words shown when the player points at it, a $ word the game's localization turns into text.</summary>
    public string m_hoverText = "";
    /// <summary>Its piece's words for it, in place of its own, when its piece sets them.</summary>
    public Func<string> m_onHover;
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText) + "\n[<color=yellow><b>E</b></color>] $piece_use";

    /// <summary>An item used on it: its piece's handler is given the item.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    public string GetHoverName() => m_name;
}
