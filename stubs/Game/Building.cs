// Stand-in for the game's building parts: a Piece (every placed piece, listed; what it is called, what it costs,
// where it needs a station, the effect its placing shows), WearNTear (a piece's health, support and wear), the
// PieceTable a building tool offers (its pieces, the ones the player can pick, and the one picked), crafting
// stations, wards (PrivateArea) that keep others from building near them, taking a piece down (it drops what it
// cost), and effect lists that put their effects
// in the world. Each piece's wear is checked from its own Update, every frame; a check counts itself in
// m_wearChecks, and under rain wears the piece a step each minute it stays wet. Support isn't worked out: nothing
// rests on anything in the stand-in, so a piece keeps the support it was placed with.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    /// <summary>Every piece in the world.</summary>
    public static readonly List<Piece> s_allPieces = new List<Piece>();

    /// <summary>The comfort groups a piece can be in; a piece counts once per group.</summary>
    public enum ComfortGroup { None, Carpet, Chair, Fire }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        /// <summary>Needed at an upgrader station rather than at the station the recipe is made at.</summary>
        public bool m_upgraderResource;
        /// <summary>For a recipe that takes any one ingredient: how many more it makes with this one.</summary>
        public int m_extraAmountOnlyOneIngredient;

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
    public ComfortGroup m_comfortGroup;
    /// <summary>What the piece is for, as the build menu files it; walls, architecture, defenses and doors among them.</summary>
    [Flags]
    public enum PieceUsage { None = 0, ForFloor = 1, Wall = 16, Architecture = 64, Defense = 32768, Doors = 262144 }
    public PieceUsage m_usage;
    /// <summary>How much further than the player's reach the piece may be placed.</summary>
    public float m_extraPlacementDistance;
    /// <summary>Whether the piece may sink into whatever is under it, or into the ground.</summary>
    public bool m_clipEverything;
    public bool m_clipGround;
    /// <summary>The comfort it gives where it stands near.</summary>
    public int m_comfort;
    public bool m_repairPiece;
    public bool m_removePiece;
    /// <summary>Off for a piece the game doesn't offer (one only a season switches on).</summary>
    public bool m_enabled = true;
    /// <summary>The downloadable content the piece comes with; empty for the game's own.</summary>
    public string m_dlc = "";

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public string FreeBuildKey() => NoBuildCostKey;

    /// <summary>Whether the piece's ghost shows red, as placing it is refused.</summary>
    public bool m_invalidPlacementHighlight;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
    /// <summary>Whether the piece may be taken down now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;

    /// <summary>Drops what the piece cost that is given back, where it stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement requirement in m_resources)
            if (requirement.m_resItem != null && requirement.m_recover && requirement.m_amount > 0)
                ItemDrop.DropItem(requirement.m_resItem.m_itemData, requirement.m_amount, transform.position + Vector3.up, Quaternion.identity);
    }

    /// <summary>The player id of whoever built it, kept in its record.</summary>
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public long GetCreator() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_creator) ?? 0L;
    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);

    /// <summary>Whether the character being played built it.</summary>
    public bool IsCreator() => Game.instance != null && GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();
}

public class WearNTear : MonoBehaviour
{
    private const float MaxHealth = 100f;
    /// <summary>How long a piece stays wet before the rain wears it a step.</summary>
    private const float RainEvery = 60f;

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = MaxHealth;
    /// <summary>The biome the piece stands in, set where it is placed; None until then.</summary>
    public Heightmap.Biome m_biome;
    public string m_requiredPersistentEvent = "";
    public Heightmap.Biome m_requiredBiome;
    /// <summary>Stand-in record, not the game's: how many wear checks the piece has had.</summary>
    public int m_wearChecks;
    private ZNetView m_nview;
    private float m_support = MaxHealth;
    /// <summary>When the rain began its current step on the piece; 0 while it is dry.</summary>
    private float m_rainTimer;
    private float m_createTime;
    private bool m_addPreSnow;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_createTime = Time.time;
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private void Update() => UpdateWear(Time.time);

    /// <summary>One wear check; the owner's also takes the rain's wear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_wearChecks++;
        if (!m_nview.IsOwner()) return;
        if (!EnvMan.IsWet()) m_rainTimer = 0f;
        else if (m_rainTimer == 0f) m_rainTimer = time;
        else if (time - m_rainTimer > RainEvery)
        {
            m_rainTimer = time;
            m_health -= MaxHealth * 0.05f;
            if (m_health <= 0f) Destroy(null, false);
        }
    }

    /// <summary>The piece breaks: its parts are told (OnDestroyed), and it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData, bool blockDrop)
    {
        m_health = 0f;
        SendMessage("OnDestroyed");
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>Taken down with the hammer: the owner's game drops what it cost and takes it out of the world; another
    /// game asks the owner's to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner())
        {
            m_nview.InvokeRPC("RPC_Remove", blockDrop);
            return;
        }
        if (!blockDrop) GetComponent<Piece>()?.DropResources(null);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>The owner's game tells the piece's new health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_HealthChanged(long sender, float health) => m_health = health;

    /// <summary>Something around the piece changed, so its support is to be worked out again; the stand-in keeps none to forget.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearCachedSupport() { }

    /// <summary>Another player's game asks this one to work the piece's support out again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ClearCachedSupport(long sender) => ClearCachedSupport();
    /// <summary>A hit sent to the piece: to its owner, who takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { m_nview.InvokeRPC("RPC_Damage", hit); return; }
        RPC_Damage(0L, hit);
    }

    /// <summary>A hit landing: the piece loses its damage, and breaks at none left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(hit, false);
    }
}

/// <summary>The pieces a building tool offers, the ones of them the player can pick, and the one picked.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public readonly List<Piece> m_availablePieces = new List<Piece>();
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
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    /// <summary>A station that upgrades items rather than makes them.</summary>
    public bool m_upgrader;
    public Skills.SkillType m_craftingSkill;
    /// <summary>The station's level, raised by its extensions.</summary>
    public int m_level = 1;

    /// <summary>Whether gear made here can be repaired here.</summary>
    public bool m_canRepair = true;
    public EffectList m_repairItemDoneEffects = new EffectList();

    public int GetLevel() => m_level;
    /// <summary>The level, counting the extensions standing near it.</summary>
    public int GetLevel(bool checkExtensions) => m_level + (checkExtensions ? System.Linq.Enumerable.Count(FindObjectsOfType<StationExtension>(), e => e.FindClosestStationInRange(e.transform.position) == this) : 0);

    /// <summary>E: the player stands at the station, and its crafting menu opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance?.Show(null);
        return true;
    }

    /// <summary>Whether the player may use the station: the stand-in has no rules (roof, fire, enemies) against it.</summary>
    public bool CheckUsable(Player player, bool showMessage) => true;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>A station of that name whose building range holds the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }
}

/// <summary>
/// A ward: within its radius only its owner and the players it permits may build and change the ground, while it is
/// switched on (in its record, where it has one). Its placer switches it with E; it shows its radius with its marker.
/// </summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    public bool m_enabled = true;
    public CircleProjector m_areaMarker;
    private ZNetView m_nview;
    public long m_owner;
    public readonly List<long> m_permitted = new List<long>();
    /// <summary>How many times its shield has flashed, to show a player is refused.</summary>
    public int m_flashes;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>Whether it is switched on: as its record says, where it has one.</summary>
    public bool IsEnabled() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_enabled) : m_enabled;

    /// <summary>Put down by the player of that name: it is theirs, and on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_creatorName, name);
        m_nview.GetZDO().Set(ZDOVars.s_enabled, true);
        m_owner = GetComponent<Piece>()?.GetCreator() ?? 0L;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize(m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsEnabled() ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>Its placer switches it on or off; a held key does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        Player player = human as Player;
        if (player == null || player.GetPlayerID() != m_owner) return false;
        bool on = !IsEnabled();
        m_nview.GetZDO().Set(ZDOVars.s_enabled, on);
        m_enabled = on;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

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
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.enabled || !area.IsEnabled() || area.HaveLocalAccess()) continue;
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

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f) => Create(basePos, baseRot, baseParent, scale, -1, ZDOID.None);

    /// <summary>Makes the effects at the place; the record's id names whose they are.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID ownerID)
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
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    private float m_volumeModifier = 1f;
    public void SetVolumeModifier(float v) => m_volumeModifier = v;
    public float GetVolumeModifier() => m_volumeModifier;
}

/// <summary>A thing that has a name to show when the player looks at it.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
    /// <summary>How much further than the player's reach the thing may be used from.</summary>
    float GetHoverOffset() => 0f;
}

/// <summary>A thing the player can use, or use an item on.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

