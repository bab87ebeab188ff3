// Not part of the game: builds a small stand-in world for the example host and the tests, the way the game
// sets itself up when a world is entered (a session in a world of its own, the game and the character's profile, the
// object database, the zone system, the HUDs with the radial menu's data not yet set up, the map, the event system,
// and the local player).
using UnityEngine;

public static class StandInWorld
{
    /// <summary>Enters a world hosted by this game with a local player at the origin.</summary>
    public static Player Enter(string playerName = "Tester")
    {
        new GameObject("_NetScene").AddComponent<ZNet>();
        ZNet.instance.gameObject.AddComponent<ZNetScene>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_GameMain").AddComponent<Game>();
        new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        ZNet.instance.m_world = new World("Stand-in World", 1234L);
        Valheim.UI.RadialData.SO = null;
        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<EnemyHud>();
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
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

    /// <summary>Leaves the world: every object goes, as at the game's logout.</summary>
    public static void Leave() => Engine.Reset();
}
