// Stand-in for the game's station extensions: a piece that raises the level of a crafting station of its kind
// standing near it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StationExtension : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() => m_allExtensions.Add(this);
    private void OnDestroy() => m_allExtensions.Remove(this);

    /// <summary>The station of its kind near enough for it to count, or null.</summary>
    public CraftingStation FindClosestStationInRange(Vector3 point)
    {
        CraftingStation found = null;
        foreach (CraftingStation station in FindObjectsOfType<CraftingStation>())
            if (m_craftingStation != null && station.m_name == m_craftingStation.m_name && Vector3.Distance(station.transform.position, point) <= m_maxStationDistance) found = station;
        return found;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(GetHoverName());

    public string GetHoverName() => GetComponent<Piece>() != null ? GetComponent<Piece>().m_name : name;

    /// <summary>An extension does nothing on E by itself.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>The character's animator values, as the network keeps them.</summary>
public class ZSyncAnimation
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public void SetBool(string name, bool value) => values[name] = value;
    public void SetInt(string name, int value) => values[name] = value;
    public bool GetBool(string name) => values.TryGetValue(name, out object v) && v is bool b && b;
    public int GetInt(string name) => values.TryGetValue(name, out object v) && v is int i ? i : 0;
}
