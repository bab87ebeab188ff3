// Not part of the game: the stand-in game's own assets, the prefabs its item database holds (a hoe, a cultivator
// and a shovel with their terrain pieces, saplings and the trees they grow into, stone, a sharpening stone, a
// hammer with a wooden wall and a ward and what a ward is made of, a workbench, a stonecutter, the item stands and the
// armor stand), made once and kept across worlds as assets are. Their values are this stand-in's own, not the game's.
using System.Collections.Generic;
using UnityEngine;

public static class StandInPrefabs
{
    private static GameObject root;
    private static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();

    /// <summary>The item prefabs the item database is filled with.</summary>
    public static List<GameObject> Items
    {
        get
        {
            Make();
            return new List<GameObject> { made["Hoe"], made["Cultivator"], made["Shovel"], made["Stone"], made["SharpeningStone"], made["Hammer"], made["FineWood"], made["GreydwarfEye"], made["SurtlingCore"] };
        }
    }

    /// <summary>The pieces the scene knows besides the building tools' own: the crafting stations, the stands, and the hammer's wall and ward.</summary>
    public static List<GameObject> Pieces
    {
        get
        {
            Make();
            return new List<GameObject> { made["piece_workbench"], made["piece_stonecutter"], made["itemstand"], made["itemstandh"], made["ArmorStand"], made["wood_wall"], made["guard_stone"] };
        }
    }

    /// <summary>A prefab by its name.</summary>
    public static GameObject Get(string name)
    {
        Make();
        return made.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    private static void Make()
    {
        if (root != null) return;
        root = new GameObject("_StandInAssets");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);

        GameObject dust = Prefab("vfx_ground_dust");
        dust.AddComponent<ParticleSystem>();
        GameObject sound = Prefab("sfx_dig");
        sound.AddComponent<ZSFX>();
        GameObject stone = Item("Stone", "$item_stone", 50, null);
        Item("SharpeningStone", "$item_sharpeningstone", 20, null).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        GameObject workbench = Prefab("piece_workbench");
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        CraftingStation station = workbench.GetComponent<CraftingStation>();
        Prefab("piece_stonecutter").AddComponent<CraftingStation>().m_name = "$piece_stonecutter";
        ItemStand wall = Prefab("itemstand", typeof(ZNetView)).AddComponent<ItemStand>();
        wall.m_orientationType = ItemStand.Orientation.Wall;
        wall.m_supportedTypes.AddRange(new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Shield });
        ItemStand flat = Prefab("itemstandh", typeof(ZNetView)).AddComponent<ItemStand>();
        flat.m_orientationType = ItemStand.Orientation.Flat;
        flat.m_supportedTypes.AddRange(new[] { ItemDrop.ItemData.ItemType.Trophy, ItemDrop.ItemData.ItemType.Misc });
        StandInWorld.StandParts(Prefab("ArmorStand", typeof(ZNetView)));

        GameObject level = Terrain("mud_road_v2", "$piece_levelground", new Color(0.5f, 0.4f, 0.3f), dust, sound, s =>
        {
            s.m_level = true; s.m_levelRadius = 1.5f; s.m_smooth = true; s.m_smoothRadius = 3f; s.m_smoothPower = 3f;
            s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 2.5f;
        });
        level.GetComponent<Piece>().m_groundPiece = true;
        level.GetComponent<Piece>().m_allowAltGroundPlacement = true;
        GameObject raise = Terrain("raise_v2", "$piece_raise", new Color(0.6f, 0.6f, 0.6f), dust, sound, s =>
        {
            s.m_raise = true; s.m_raiseRadius = 2f; s.m_raisePower = 1f; s.m_raiseDelta = 0.5f;
            s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 2.5f;
        });
        raise.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 2 } };
        raise.GetComponent<Piece>().m_craftingStation = station;
        GameObject path = Terrain("path_v2", "$piece_path", new Color(0.55f, 0.35f, 0.2f), dust, sound, s =>
        {
            s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 2f; s.m_halfOffset = true;
        });
        GameObject paved = Terrain("paved_road_v2", "$piece_pavedroad", new Color(0.7f, 0.7f, 0.75f), dust, sound, s =>
        {
            s.m_level = true; s.m_levelRadius = 1.5f; s.m_smooth = true; s.m_smoothRadius = 3f; s.m_smoothPower = 3f;
            s.m_paintType = TerrainModifier.PaintType.Paved; s.m_paintRadius = 2.5f;
        });
        paved.GetComponent<Piece>().m_groundPiece = true;
        paved.GetComponent<Piece>().m_allowAltGroundPlacement = true;
        GameObject cultivate = Terrain("cultivate_v2", "$piece_cultivate", new Color(0.35f, 0.25f, 0.15f), dust, sound, s =>
        {
            s.m_level = true; s.m_levelRadius = 1.5f; s.m_smooth = true; s.m_smoothRadius = 3f; s.m_smoothPower = 3f;
            s.m_paintType = TerrainModifier.PaintType.Cultivate; s.m_paintRadius = 2.5f;
        });
        GameObject replant = Terrain("replant_v2", "$piece_replant", new Color(0.3f, 0.7f, 0.3f), dust, sound, s =>
        {
            s.m_paintType = TerrainModifier.PaintType.Reset; s.m_paintRadius = 2f;
        });
        GameObject dig = Terrain("digg_v3", "$piece_dig", new Color(0.4f, 0.3f, 0.2f), dust, sound, s =>
        {
            s.m_raise = true; s.m_raiseRadius = 1.5f; s.m_raisePower = 1f; s.m_raiseDelta = -0.5f;
            s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 2f;
        });
        TerrainOp digOp = dig.GetComponent<TerrainOp>();
        digOp.m_spawnOnPlaced = stone;
        digOp.m_chanceToSpawn = 0.33f;

        GameObject birch = Sapling("BirchSapling", "$piece_sapling_birch", 0.5f, 1f, 2f, Tree("Birch1"), Tree("Birch2"));
        GameObject oak = Sapling("OakSapling", "$piece_sapling_oak", 0.7f, 1f, 3f, Tree("Oak1"));

        // What a ward is made of.
        Item("FineWood", "$item_finewood", 50, null);
        Item("GreydwarfEye", "$item_greydwarfeye", 50, null);
        Item("SurtlingCore", "$item_surtlingcore", 50, null);
        GameObject woodWall = Prefab("wood_wall", typeof(ZNetView));
        woodWall.AddComponent<Piece>().m_name = "$piece_woodwall";
        woodWall.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 1 } };
        woodWall.AddComponent<WearNTear>();
        GameObject ward = Prefab("guard_stone", typeof(ZNetView));
        Piece wardPiece = ward.AddComponent<Piece>();
        wardPiece.m_name = "$piece_guardstone";
        wardPiece.m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 5 } };
        ward.AddComponent<WearNTear>();
        GameObject dash = Prefab("circle_dash");
        dash.AddComponent<MeshRenderer>();
        GameObject marker = new GameObject("AreaMarker");
        marker.transform.SetParent(ward.transform, false);
        CircleProjector circle = marker.AddComponent<CircleProjector>();
        circle.m_prefab = dash;
        circle.m_radius = 32f;
        ward.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 1f);
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_areaMarker = circle;

        Item("Hoe", "$item_hoe", 1, Table("_HoePieces", level, raise, path, paved));
        Item("Hammer", "$item_hammer", 1, Table("_HammerPieces", woodWall, ward));
        Item("Cultivator", "$item_cultivator", 1, Table("_CultivatorPieces", cultivate, replant, birch, oak));
        Item("Shovel", "$item_shovel", 1, Table("_ShovelPieces", dig));
    }

    /// <summary>A prefab under the inactive root, so its parts never wake.</summary>
    private static GameObject Prefab(string name, params System.Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        foreach (System.Type type in components) go.AddComponent(type);
        made[name] = go;
        return go;
    }

    private static GameObject Item(string name, string shownName, int stackSize, PieceTable table)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = shownName;
        drop.m_itemData.m_shared.m_maxStackSize = stackSize;
        drop.m_itemData.m_shared.m_buildPieces = table;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static PieceTable Table(string name, params GameObject[] pieces)
    {
        PieceTable table = Prefab(name).AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        return table;
    }

    /// <summary>A terrain piece: its picture, its ghost's round marker, its dust and sound, and its operation.</summary>
    private static GameObject Terrain(string name, string shownName, Color colour, GameObject dust, GameObject sound, System.Action<TerrainOp.Settings> settings)
    {
        GameObject go = Prefab(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = shownName;
        piece.m_description = shownName + "_description";
        piece.m_canRotate = false;
        piece.m_icon = Icon(colour);
        piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = dust }, new EffectList.EffectData { m_prefab = sound } };
        TerrainOp op = go.AddComponent<TerrainOp>();
        settings(op.m_settings);
        op.m_onPlacedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = dust } };
        GameObject ghostOnly = new GameObject("_GhostOnly");
        ghostOnly.transform.SetParent(go.transform, false);
        GameObject marker = new GameObject("marker");
        marker.transform.SetParent(ghostOnly.transform, false);
        marker.AddComponent<ParticleSystem>().main.startSize = 2f * op.m_settings.GetRadius();
        GameObject shard = new GameObject("shard");
        shard.transform.SetParent(marker.transform, false);
        shard.AddComponent<MeshRenderer>();
        return go;
    }

    private static GameObject Sapling(string name, string shownName, float minScale, float maxScale, float growRadius, params GameObject[] grown)
    {
        GameObject go = Prefab(name, typeof(ZNetView));
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = shownName;
        piece.m_icon = Icon(new Color(0.2f, 0.6f, 0.2f));
        Plant plant = go.AddComponent<Plant>();
        plant.m_grownPrefabs = grown;
        plant.m_minScale = minScale;
        plant.m_maxScale = maxScale;
        plant.m_growRadius = growRadius;
        return go;
    }

    /// <summary>A grown tree: a trunk drawn with a textured material.</summary>
    private static GameObject Tree(string name)
    {
        GameObject go = Prefab(name, typeof(ZNetView));
        GameObject trunk = new GameObject("trunk");
        trunk.transform.SetParent(go.transform, false);
        trunk.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_trunk" };
        Material bark = new Material(Shader.Find("Standard")) { name = name + "_bark" };
        bark.mainTexture = Icon(new Color(0.4f, 0.3f, 0.2f)).texture;
        trunk.AddComponent<MeshRenderer>().sharedMaterial = bark;
        return go;
    }

    /// <summary>A 64-pixel picture: a disc of the colour on a clear ground.</summary>
    private static Sprite Icon(Color colour)
    {
        Texture2D texture = new Texture2D(64, 64);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                texture.SetPixel(x, y, (x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f) < 26f * 26f ? colour : Color.clear);
        return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(32f, 32f), 100f);
    }
}
