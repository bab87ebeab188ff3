// Stand-in for the game's visible equipment: what a figure (a character, or an armor stand's) is drawn wearing,
// slot by slot. Its owner says what it is to wear; every frame, after the updates, the figure puts that on, each
// slot through its own setter, which keeps the item (by its prefab's hash) it shows now.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The places a figure shows an item in.</summary>
public enum VisSlot { HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility, Trinket }

public class VisEquipment : MonoBehaviour
{
    private const int Slots = 10;

    /// <summary>The figure is an armor stand's.</summary>
    public bool m_isArmorStand;

    private readonly int[] m_wanted = new int[Slots];
    private readonly int[] m_wantedVariant = new int[Slots];
    private readonly int[] m_wantedQuality = new int[Slots];
    private readonly int[] m_shown = new int[Slots];
    private readonly int[] m_shownVariant = new int[Slots];

    /// <summary>What the figure is to wear in a slot: an item prefab's hash (0: nothing), its style and quality.</summary>
    public void SetItem(VisSlot slot, int hash, int variant = 0, int quality = 1)
    {
        m_wanted[(int)slot] = hash;
        m_wantedVariant[(int)slot] = variant;
        m_wantedQuality[(int)slot] = quality;
    }

    /// <summary>The item the figure shows in a slot now (its prefab's hash; 0: nothing).</summary>
    public int GetShown(VisSlot slot) => m_shown[(int)slot];

    private void LateUpdate() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        SetHelmetEquipped(m_wanted[(int)VisSlot.Helmet]);
        SetChestEquipped(m_wanted[(int)VisSlot.Chest]);
        SetLegEquipped(m_wanted[(int)VisSlot.Legs]);
        SetUtilityEquipped(m_wanted[(int)VisSlot.Utility]);
        SetTrinketEquipped(m_wanted[(int)VisSlot.Trinket]);
        SetShoulderEquipped(m_wanted[(int)VisSlot.Shoulder], m_wantedVariant[(int)VisSlot.Shoulder], m_wantedQuality[(int)VisSlot.Shoulder]);
        SetLeftHandEquipped(m_wanted[(int)VisSlot.HandLeft], m_wantedVariant[(int)VisSlot.HandLeft], m_wantedQuality[(int)VisSlot.HandLeft]);
        SetRightHandEquipped(m_wanted[(int)VisSlot.HandRight], m_wantedVariant[(int)VisSlot.HandRight], m_wantedQuality[(int)VisSlot.HandRight]);
        SetBackEquipped(m_wanted[(int)VisSlot.BackLeft], m_wanted[(int)VisSlot.BackRight], m_wantedVariant[(int)VisSlot.BackLeft],
            m_wantedQuality[(int)VisSlot.BackLeft], m_wantedQuality[(int)VisSlot.BackRight]);
    }

    private bool Show(VisSlot slot, int hash, int variant)
    {
        if (m_shown[(int)slot] == hash && m_shownVariant[(int)slot] == variant) return false;
        m_shown[(int)slot] = hash;
        m_shownVariant[(int)slot] = variant;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetHelmetEquipped(int hash) => Show(VisSlot.Helmet, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetChestEquipped(int hash) => Show(VisSlot.Chest, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLegEquipped(int hash) => Show(VisSlot.Legs, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetUtilityEquipped(int hash) => Show(VisSlot.Utility, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetTrinketEquipped(int hash) => Show(VisSlot.Trinket, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetShoulderEquipped(int hash, int variant, int quality) => Show(VisSlot.Shoulder, hash, variant);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLeftHandEquipped(int hash, int variant, int quality) => Show(VisSlot.HandLeft, hash, variant);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetRightHandEquipped(int hash, int variant, int quality) => Show(VisSlot.HandRight, hash, variant);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetBackEquipped(int leftItem, int rightItem, int leftVariant, int leftQuality, int rightQuality)
    {
        bool left = Show(VisSlot.BackLeft, leftItem, leftVariant);
        bool right = Show(VisSlot.BackRight, rightItem, 0);
        return left || right;
    }
}
