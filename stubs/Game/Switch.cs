// Stand-in for the game's switches: a part of a piece the player aims at and uses on its own, such as an armor
// stand's slot.
using System;
using UnityEngine;

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "";
    public string m_name = "";
    /// <summary>What using it does, with the item held, if any.</summary>
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;

    public string GetHoverText() => Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}
