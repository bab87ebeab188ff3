// Stand-in for the game's building parts: a Piece (what it is called, what it costs, where it needs a station,
// the effect its placing shows), the PieceTable a building tool offers (its pieces, the ones the player can
// pick, and the one picked), crafting stations, wards (PrivateArea) that keep others from building near them,
// and effect lists that put their effects in the world.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount a piece of that quality level costs; the first level (0 or 1) the base amount.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    /// <summary>The world's global key under which building costs nothing.</summary>
    public const string NoBuildCostKey = "nobuildcost";

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canRotate = true;
    public bool m_groundPiece;
    public bool m_allowAltGroundPlacement;
    public int m_category;
    public EffectList m_placeEffect = new EffectList();

    public string FreeBuildKey() => NoBuildCostKey;
}

/// <summary>The pieces a building tool offers, the ones of them the player can pick, and the one picked.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private int m_selectedPiece;
    private int m_selectedCategory;

    public List<Piece> GetAvailablePieces() => m_availablePieces;

    /// <summary>Lists again the pieces that can be picked; the pick stays at its place in the list.</summary>
    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null) m_availablePieces.Add(piece);
        }
    }

    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;

    public bool SetSelected(Piece piece)
    {
        int at = m_availablePieces.IndexOf(piece);
        if (at < 0) return false;
        m_selectedPiece = at;
        return true;
    }

    public int GetSelectedCategory() => m_selectedCategory;
    public void SetCategory(int category) => m_selectedCategory = category;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    /// <summary>A station of that name whose building range holds the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }
}

/// <summary>A ward: within its radius only its owner and the players it permits may build and change the ground.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_owner;
    public readonly List<long> m_permitted = new List<long>();
    /// <summary>How many times its shield has flashed, to show a player is refused.</summary>
    public int m_flashes;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public bool HaveLocalAccess()
    {
        long self = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return self == m_owner || m_permitted.Contains(self);
    }

    public void FlashShield(bool flashConnected) => m_flashes++;

    /// <summary>Whether the local player may build at the point, or anywhere within the radius of it; a refusing ward flashes when asked to.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool allowed = true;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area == null || !area.m_enabled || area.HaveLocalAccess()) continue;
            Vector3 d = point - area.transform.position;
            d.y = 0f;
            if (d.magnitude > area.m_radius + radius) continue;
            allowed = false;
            if (flash) area.FlashShield(false);
        }
        return allowed;
    }
}

/// <summary>The effects a thing shows: each a prefab put in the world where it happens, while it's enabled.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>A sound effect.</summary>
public class ZSFX : MonoBehaviour { }

/// <summary>A thing that has a name to show when the player looks at it.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
