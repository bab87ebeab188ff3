// Not part of the game: builds a small stand-in world for the example host and the tests, the way the game
// sets itself up when a world is entered (a session, the HUDs, the event system, and the local player).
using UnityEngine;

public static class StandInWorld
{
    /// <summary>Enters a world hosted by this game with a local player at the origin.</summary>
    public static Player Enter(string playerName = "Tester")
    {
        new GameObject("_NetScene").AddComponent<ZNet>();
        new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<EnemyHud>();
        MakeGround();
        MakeObjectDB();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        new GameObject("RadialWheel").AddComponent<Valheim.UI.RadialBase>();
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
