// Stand-in for the game's item stand: holds one item placed on it; a boss stone's stand also gives its forsaken power.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A stand that holds one item, on a wall or on the floor.</summary>
public class ItemStand : MonoBehaviour, Hoverable
{
    [Flags]
    public enum Orientation { Flat = 1, Wall = 2 }
    public string m_name = "";
    public Orientation m_orientationType = Orientation.Wall;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public bool m_autoAttach;
    public bool m_canBeRemoved = true;
    public StatusEffect m_guardianPower;
    private ItemDrop.ItemData m_attached;

    /// <summary>Places the item on the stand, if it holds none yet.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_attached != null || item == null) return false;
        m_attached = item;
        return true;
    }

    public bool HaveAttachment() => m_attached != null;

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_attach");
    public string GetHoverName() => "$piece_itemstand";

    /// <summary>Whether the item may hang here: not refused, and listed by name or by type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanAttach(ItemDrop.ItemData item)
    {
        string name = item.m_shared.m_name;
        if (m_unsupportedItems.Exists(d => d != null && d.m_itemData.m_shared.m_name == name)) return false;
        if (m_supportedItems.Count > 0 && !m_supportedItems.Exists(d => d != null && d.m_itemData.m_shared.m_name == name)) return false;
        return m_supportedTypes.Contains(item.m_shared.m_itemType);
    }
}
