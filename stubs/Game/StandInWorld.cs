// Not part of the game: builds a small stand-in world for the example host and the tests, the way the game
// sets itself up when a world is entered (a session in a world of its own and its messages, the game's clock, the
// character's profile, the HUDs with the radial menu's data not yet set up, the inventory screen, the map, the ground
// of the zones around the origin, the item database, the camera, the event system, and the local player).
using UnityEngine;

public static class StandInWorld
{
    /// <summary>Enters a world hosted by this game with a local player at the origin.</summary>
    public static Player Enter(string playerName = "Tester")
    {
        new GameObject("_NetScene").AddComponent<ZNet>();
        new ZDOMan(ZNet.LocalUid);
        new ZRoutedRpc(true);
        GameObject game = new GameObject("_GameMain");
        game.AddComponent<Game>();
        game.AddComponent<EnvMan>();
        new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
        ZNet.instance.m_world = new World("Stand-in World", 1234L);
        Valheim.UI.RadialData.SO = null;
        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<EnemyHud>();
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        MakeGround();
        MakeObjectDB();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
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
        Container chest = go.AddComponent<Container>();
        return chest;
    }

    /// <summary>An item prefab in the object database: its name, its shared name and how many stack.</summary>
    public static ItemDrop MakeItem(string prefab, string sharedName, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        GameObject go = new GameObject(prefab);
        go.SetActive(false);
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
    /// through a heightmap's base heights), the zone system, the loading scene and the grass.
    /// </summary>
    public static void MakeGround(int zonesOut = 1)
    {
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
        for (int x = -zonesOut; x <= zonesOut; x++)
            for (int z = -zonesOut; z <= zonesOut; z++)
            {
                GameObject zone = new GameObject("_Zone " + x + "," + z);
                zone.transform.position = new Vector3(x * ZoneSystem.ZoneSize, 0f, z * ZoneSystem.ZoneSize);
                zone.AddComponent<Heightmap>();
            }
    }

    /// <summary>The item database, holding the stand-in game's items.</summary>
    public static ObjectDB MakeObjectDB()
    {
        GameObject go = new GameObject("_ObjectDB");
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        db.m_items.AddRange(StandInPrefabs.Items);
        go.SetActive(true);
        return db;
    }

    /// <summary>Leaves the world: every object goes, as at the game's logout.</summary>
    public static void Leave() => Engine.Reset();
}
