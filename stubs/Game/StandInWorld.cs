// Not part of the game: builds a small stand-in world for the example host and the tests, the way the game
// sets itself up when a world is entered (a session in a world of its own and its messages, the game's clock, the
// character's profile, the HUDs with the radial menu's data not yet set up and the key hints, the inventory screen, the map, the ground
// of the zones around the origin, the pathfinding, the item database, the camera, the event system, and the local player), the
// trader's window and the chat.
using UnityEngine;

public static class StandInWorld
{
    /// <summary>Enters a world hosted by this game with a local player at the origin.</summary>
    public static Player Enter(string playerName = "Tester")
    {
        Localization.instance.Forget();
        // The game's project names its own layers; the one the stand-in's items lie on.
        LayerMask.Define(ItemLayer, "item");
        new GameObject("_NetScene").AddComponent<ZNet>();
        new ZDOMan(ZNet.LocalUid);
        new ZRoutedRpc(true);
        GameObject game = new GameObject("_GameMain");
        game.AddComponent<Game>();
        game.AddComponent<EnvMan>();
        new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
        ZNet.instance.m_world = new World("Stand-in World", 1234L);
        Valheim.UI.RadialData.SO = null;
        Terminal.m_binds.Clear();
        Player.m_debugMode = false;
        ZInput.s_IsRebindActive = false;
        PlatformPrefs.DeleteAll();
        Localization.instance.ForgetWords();
        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<EnemyHud>();
        new GameObject("KeyHints", typeof(RectTransform)).AddComponent<KeyHints>().transform.SetParent(hud.transform, false);
        hud.AddComponent<DamageText>();
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("Store").AddComponent<StoreGui>();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        MakeGround();
        new GameObject("_Pathfinding").AddComponent<Pathfinding>();
        MakeObjectDB();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        new GameObject("_MaterialMan").AddComponent<MaterialMan>();
        Player player = MakePlayer(playerName, Vector3.zero);
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Another player's character, loaded in this world at <paramref name="at"/>.</summary>
    public static Player MakePlayer(string name, Vector3 at)
    {
        GameObject go = new GameObject("Player", typeof(ZNetView));
        go.transform.position = at;
        Player player = go.AddComponent<Player>();
        player.m_name = name;
        return player;
    }

    /// <summary>A chest at <paramref name="at"/>, a piece with its network record.</summary>
    public static Container MakeChest(string name, Vector3 at)
    {
        GameObject go = new GameObject(name, typeof(ZNetView));
        go.transform.position = at;
        go.AddComponent<Piece>();
        return go.AddComponent<Container>();
    }

    /// <summary>
    /// An armor stand at <paramref name="at"/>, built by the local character: a piece with its record and its
    /// places, each a switch of its own, taking a helmet, a chest piece, legs, a cape, a belt, a one-handed weapon or
    /// a tool (on its back) and a shield (on its back), shown on its figure. The scene knows the armor stand's
    /// prefab from then on.
    /// </summary>
    public static ArmorStand MakeArmorStand(Vector3 at)
    {
        if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab("ArmorStand") == null)
        {
            GameObject prefab = new GameObject("ArmorStand");
            prefab.SetActive(false);
            StandParts(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
        }
        GameObject go = new GameObject("ArmorStand(Clone)", typeof(ZNetView));
        go.transform.position = at;
        go.SetActive(false);
        go.AddComponent<Piece>().m_name = "$piece_armorstand";
        ArmorStand stand = StandParts(go);
        go.SetActive(true);
        if (Game.instance != null) go.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
        return stand;
    }

    internal static ArmorStand StandParts(GameObject go)
    {
        ArmorStand stand = go.AddComponent<ArmorStand>();
        GameObject figure = new GameObject("Figure");
        figure.transform.SetParent(go.transform, false);
        stand.m_visEquipment = figure.AddComponent<VisEquipment>();
        stand.m_visEquipment.m_isArmorStand = true;
        (VisSlot, ItemDrop.ItemData.ItemType[])[] places =
        {
            (VisSlot.Helmet, new[] { ItemDrop.ItemData.ItemType.Helmet }),
            (VisSlot.Chest, new[] { ItemDrop.ItemData.ItemType.Chest }),
            (VisSlot.Legs, new[] { ItemDrop.ItemData.ItemType.Legs }),
            (VisSlot.Shoulder, new[] { ItemDrop.ItemData.ItemType.Shoulder }),
            (VisSlot.Utility, new[] { ItemDrop.ItemData.ItemType.Utility }),
            (VisSlot.BackRight, new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.Tool }),
            (VisSlot.BackLeft, new[] { ItemDrop.ItemData.ItemType.Shield }),
        };
        foreach ((VisSlot slot, ItemDrop.ItemData.ItemType[] types) in places)
        {
            GameObject place = new GameObject("Slot " + slot);
            place.transform.SetParent(go.transform, false);
            Switch use = place.AddComponent<Switch>();
            use.m_hoverText = "$piece_armorstand";
            use.m_name = "$piece_armorstand";
            ArmorStand.ArmorStandSlot one = new ArmorStand.ArmorStandSlot { m_switch = use, m_slot = slot };
            one.m_supportedTypes.AddRange(types);
            stand.m_slots.Add(one);
        }
        return stand;
    }

    /// <summary>
    /// An item prefab in the object database: its name, its shared name and how many stack. Like the game's items, it
    /// has a network record, a body and a collider on the item layer; it is kept under a switched-off holder so it
    /// never wakes itself, while what is made from it does.
    /// </summary>
    public static ItemDrop MakeItem(string prefab, string sharedName, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        if (itemPrefabs == null)
        {
            itemPrefabs = new GameObject("_StandInItems");
            itemPrefabs.SetActive(false);
        }
        GameObject go = new GameObject(prefab, typeof(ZNetView));
        go.transform.SetParent(itemPrefabs.transform, false);
        go.layer = ItemLayer;
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>().radius = 0.2f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero) };
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    /// <summary>
    /// The zones around the origin, each a flat heightmap at height 0 (a test reshapes the world's own ground
    /// through a heightmap's base heights) with its zone control, the zone system, the world's generator, the loading
    /// scene with the pieces it knows, and the grass.
    /// </summary>
    public static void MakeGround(int zonesOut = 1)
    {
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>().m_prefabs.AddRange(StandInPrefabs.Pieces);
        WorldGenerator.instance = new WorldGenerator();
        new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
        for (int x = -zonesOut; x <= zonesOut; x++)
            for (int z = -zonesOut; z <= zonesOut; z++)
            {
                GameObject zone = new GameObject("_Zone " + x + "," + z);
                zone.transform.position = new Vector3(x * ZoneSystem.ZoneSize, 0f, z * ZoneSystem.ZoneSize);
                zone.AddComponent<Heightmap>();
                // The zone's control, which holds its spawn system.
                GameObject control = new GameObject("_ZoneCtrl");
                control.transform.position = zone.transform.position;
                control.AddComponent<ZNetView>();
                control.AddComponent<SpawnSystem>();
            }
    }

    /// <summary>The item database, holding the stand-in game's items and its status effect of being encumbered.</summary>
    public static ObjectDB MakeObjectDB()
    {
        GameObject go = new GameObject("_ObjectDB");
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        db.m_items.AddRange(StandInPrefabs.Items);
        StatusEffect encumbered = ScriptableObject.CreateInstance<StatusEffect>();
        encumbered.name = "Encumbered";
        encumbered.m_name = "$se_encumbered_name";
        encumbered.m_icon = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);
        db.m_StatusEffects.Add(encumbered);
        go.SetActive(true);
        return db;
    }

    private static GameObject itemPrefabs;
    private const int ItemLayer = 12;

    /// <summary>Leaves the world: every object goes, as at the game's logout.</summary>
    public static void Leave() => Engine.Reset();
    /// <summary>
    /// A creature at <paramref name="at"/>, as the game's creature prefabs are made: its record, its body on the
    /// character layer, a humanoid with a mind that may target others, and its tameness.
    /// </summary>
    public static Humanoid MakeCreature(string name, Vector3 at, bool tamed = true)
    {
        GameObject go = new GameObject(name, typeof(ZNetView));
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = at;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.5f, 0f);
        body.height = 1f;
        body.radius = 0.4f;
        Humanoid creature = go.AddComponent<Humanoid>();
        creature.m_name = "$enemy_" + name.ToLowerInvariant();
        go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>();
        go.SetActive(true);
        creature.SetTamed(tamed);
        return creature;
    }
}
