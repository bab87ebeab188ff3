using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DrareVex.HoarstoneGround;
using Hoarstone;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class HoarstoneTests
    {
        private const string Section = "Hoarstone";

        private static string Part(string part) => Section + " - " + part;

        /// <summary>A fresh world above the sea, with the stone a Hoarstone costs in the player's pack.</summary>
        internal static Player World()
        {
            Player player = Pack.NewWorld();
            ZoneSystem.instance.m_waterLevel = -10f;
            Pack.Setting<string>(Part("The Hoarstone"), "Cost").Value = "Stone:3";
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
            return player;
        }

        /// <summary>Walls a player put up, a row of `across` by `down`, `apart` metres apart from the corner given.</summary>
        private static List<GameObject> Walls(float x, float z, int across, int down, float apart = 6f)
        {
            List<GameObject> walls = new List<GameObject>();
            for (int i = 0; i < across; i++)
                for (int j = 0; j < down; j++)
                {
                    GameObject wall = Object.Instantiate(StandInPrefabs.Get("wood_wall"), new Vector3(x + i * apart, 0f, z + j * apart), Quaternion.identity);
                    wall.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
                    walls.Add(wall);
                }
            return walls;
        }

        /// <summary>Lets a pass over the world's pieces go by and the shapes be worked out.</summary>
        internal static void Settle(float seconds = 9f)
        {
            Engine.Seconds(seconds);
            for (int i = 0; i < 1000 && (i < 2 || Work.Running); i++)
            {
                Thread.Sleep(2);
                Engine.Frame();
            }
        }

        /// <summary>The player, with the hammer in hand, puts a Hoarstone down in front of him.</summary>
        internal static PrivateArea PlaceStone(Player player)
        {
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1));
            Engine.Frame();
            player.SetSelectedPiece(player.GetBuildTool().GetAvailablePieces().Find(piece => piece.name == "Hoarstone"));
            Engine.Frame();
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            return PrivateAreas().Single(area => area.enabled && area.GetComponent<ZNetView>().GetZDO().GetBool("obtetia.drarevex.hoarstone"));
        }

        private static IEnumerable<PrivateArea> PrivateAreas() => Object.FindObjectsOfType<PrivateArea>();

        private static bool SpawnsAt(float x, float z)
        {
            SpawnSystem system = SpawnSystem.m_instances.First(each => each.GetComponent<ZNetView>() != null);
            Vector3 point = new Vector3(x, 0f, z);
            return system.IsSpawnPointGood(new SpawnSystem.SpawnData { m_name = "Greyling" }, ref point);
        }

        [Fact]
        public void HoarstoneStartsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("[Info:Hoarstone] Hoarstone 0.3.1 is ready.", log);
            Assert.DoesNotContain(":Hoarstone] Not found", log);
        }

        [Fact]
        public void MonstersDontSpawnInASettlementThatKeepsThemOut()
        {
            Player player = World();
            Walls(-12f, 0f, 5, 3);
            Settle();
            // Without a Hoarstone the settlement keeps nothing out, until every settlement does.
            Assert.True(SpawnsAt(0f, 6f));
            Pack.Setting<WhichSettlements>(Section, "Where").Value = WhichSettlements.EverySettlement;
            Assert.False(SpawnsAt(0f, 6f));
            Assert.True(SpawnsAt(60f, 60f));
            Pack.Setting<WhichSettlements>(Section, "Where").Value = WhichSettlements.OnlyWithAHoarstone;

            PlaceStone(player);
            Settle(1f);
            Assert.False(SpawnsAt(0f, 6f));
            // The margin keeps the ground just outside the walls too.
            Assert.False(SpawnsAt(17f, 6f));
            Assert.True(SpawnsAt(30f, 6f));
            // What the game lets into a base may spawn inside, and so may a raid's monsters when asked.
            Vector3 point = new Vector3(0f, 0f, 6f);
            SpawnSystem system = SpawnSystem.m_instances.First(each => each.GetComponent<ZNetView>() != null);
            Assert.True(system.IsSpawnPointGood(new SpawnSystem.SpawnData { m_insidePlayerBase = true }, ref point));
            SpawnSystem.SpawnData raider = new SpawnSystem.SpawnData { m_name = "Raider" };
            RandEventSystem.instance.m_activeEvent = new RandEventSystem.RandomEvent { m_spawn = { raider } };
            Assert.False(system.IsSpawnPointGood(raider, ref point));
            Pack.Setting<bool>(Part("Spawns"), "RaidMonsters").Value = false;
            Assert.True(system.IsSpawnPointGood(raider, ref point));
            Pack.Setting<bool>(Section, "KeepSpawnsOut").Value = false;
            Assert.True(SpawnsAt(0f, 6f));
        }

        /// <summary>A ring of walls 40 m across about (0, 30), 4 m apart, with a gate 12 m wide in its south side.</summary>
        private static void Ring()
        {
            for (int k = -5; k <= 5; k++)
            {
                if (k < -1 || k > 1) Walls(k * 4f, 10f, 1, 1);
                Walls(k * 4f, 50f, 1, 1);
                if (k > -5 && k < 5) { Walls(-20f, 30f + k * 4f, 1, 1); Walls(20f, 30f + k * 4f, 1, 1); }
            }
        }

        private static bool Inside(float x, float z) => Ground.Inside(new Vector3(x, 0f, z), Ground.WithAHoarstone | Ground.WithoutAHoarstone);

        [Fact]
        public void AShapeClosesNarrowGapsFillsWhatTheyEncloseAndKeepsAMargin()
        {
            World();
            Pack.Setting<int>(Part("Shape"), "Margin").Value = 0;
            Pack.Setting<int>(Part("Shape"), "GapsToClose").Value = 6;
            Ring();
            Settle();
            // The gaps between the walls close, but the gate is wider, so the yard stays outside.
            Assert.True(Inside(-19.5f, 30.5f));
            Assert.False(Inside(0f, 30f));
            Pack.Setting<int>(Part("Shape"), "GapsToClose").Value = 30;
            Settle(1f);
            Assert.True(Inside(0f, 30f));
            Assert.False(Inside(0f, 56f));
            Pack.Setting<int>(Part("Shape"), "Margin").Value = 8;
            Settle(1f);
            Assert.True(Inside(0f, 56f));
            Assert.False(Inside(0f, 62f));
        }

        [Fact]
        public void TheShapeReachesOutOverWater()
        {
            World();
            ZoneSystem.instance.m_waterLevel = 10f;
            Walls(-12f, 0f, 5, 3);
            Settle();
            // 8 m of margin and 20 more over the water.
            Assert.True(Inside(40f, 6f));
            Assert.False(Inside(45f, 6f));
            Pack.Setting<int>(Part("Shape"), "ShoreMargin").Value = 0;
            Settle(1f);
            Assert.False(Inside(30f, 6f));
        }

        [Fact]
        public void TooFewPiecesOrPiecesThatNeverCountMakeNoSettlementUnlessAHoarstoneStandsThere()
        {
            Player player = World();
            Walls(-6f, 0f, 3, 2);
            Settle();
            Assert.False(Inside(0f, 3f));
            Pack.Setting<int>(Part("Settlements"), "SmallestSettlement").Value = 6;
            Settle(1f);
            Assert.True(Inside(0f, 3f));
            Pack.Setting<string>(Part("Settlements"), "NeverCount").Value = "wood_wall";
            Settle();
            Assert.False(Inside(0f, 3f));
            // A Hoarstone makes a settlement of itself.
            PrivateArea stone = PlaceStone(player);
            Settle(1f);
            Assert.True(Inside(0f, 3f));
            Assert.True(Ground.NearestStone(new Vector3(10f, 0f, 10f), 20f, out Vector3 nearest));
            Assert.Equal(stone.transform.position.x, nearest.x, 3);
            Assert.False(Ground.NearestStone(new Vector3(60f, 0f, 60f), 20f, out _));
        }

        /// <summary>Looks at the thing from a step away and lets the HUD say what it is.</summary>
        private static string Pointing(Player player, Component at)
        {
            player.transform.position = at.transform.position - new Vector3(0f, 0f, 2f);
            Engine.Frames(3);
            return Hud.instance.m_hoverName.text;
        }

        [Fact]
        public void TheHoarstoneSitsBesideTheWardIsPaidForTintedAndGivesBackWhatItCost()
        {
            Player player = World();
            PrivateArea stone = PlaceStone(player);
            List<string> menu = player.GetBuildTool().GetAvailablePieces().Select(piece => piece.name).ToList();
            Assert.Equal(menu.IndexOf("guard_stone") + 1, menu.IndexOf("Hoarstone"));
            Assert.Equal(7, player.GetInventory().CountItems("$item_stone"));
            // Placed, it is the game's own Ward, marked, and switched off.
            Assert.Equal("guard_stone", Utils.GetPrefabName(stone.gameObject));
            Assert.False(stone.IsEnabled());
            Assert.Equal("Hoarstone", stone.GetHoverName());
            Settle(2f);
            Assert.Equal(Pack.Setting<Color>(Part("The Hoarstone"), "Tint").Value, MaterialMan.instance.GetValue(stone.gameObject, ShaderProps._Color));

            // E shows its settlement's outline instead of switching it on.
            string said = Pointing(player, stone);
            Assert.StartsWith("Hoarstone\nPlaced by Tester\nIts settlement: 1 piece", said);
            Assert.EndsWith("Show its settlement's outline", said);
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Assert.False(stone.IsEnabled());
            Assert.EndsWith("Hide its settlement's outline", Hud.instance.m_hoverName.text);
            // As a ward, E switches it on.
            Pack.Setting<bool>(Part("The Hoarstone"), "AlsoAWard").Value = true;
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Assert.True(stone.IsEnabled());

            // Taken down, it gives back what it cost then, not what it costs now.
            Pack.Setting<string>(Part("The Hoarstone"), "Cost").Value = "Stone:5";
            stone.GetComponent<WearNTear>().Remove();
            Engine.Frame();
            Assert.Equal(3, ItemDrop.s_instances.Where(drop => drop.m_itemData.m_shared.m_name == "$item_stone").Sum(drop => drop.m_itemData.m_stack));
            Assert.Equal(5, player.GetBuildTool().GetAvailablePieces().Find(piece => piece.name == "Hoarstone").m_resources[0].m_amount);
            Pack.Setting<bool>(Part("The Hoarstone"), "InHammerMenu").Value = false;
            Engine.Frame();
            Assert.DoesNotContain(player.GetBuildTool().GetAvailablePieces(), piece => piece.name == "Hoarstone");
        }

        [Fact]
        public void TheKeyOutlinesEverySettlementOnTheGroundAndTheMap()
        {
            Player player = World();
            Walls(-12f, 0f, 5, 3);
            PrivateArea stone = PlaceStone(player);
            Walls(30f, 60f, 3, 3);
            // Pointing at the Hoarstone shows its outline; turned away, nothing shows.
            Settle(2f);
            Pointing(player, stone);
            Engine.Frame();
            Assert.NotEmpty(Dashes());
            player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Settle();
            Assert.Empty(Dashes());
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.F3);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            int both = Dashes().Count;
            Assert.True(both > 20);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Engine.Frame();
            Transform layer = Minimap.instance.m_mapImageLarge.transform.Find("Hoarstone_LargeMap");
            Assert.True(layer.GetComponentInChildren<OutlineGraphic>().builtMesh.currentVertCount > 0);
            // The settlement without a Hoarstone is drawn only with the others asked for.
            Pack.Setting<bool>(Part("Outlines"), "ShowOthers").Value = false;
            Engine.Frame();
            Assert.InRange(Dashes().Count, 1, both - 1);
            Pack.Setting<OutlinePlace>(Part("Outlines"), "Where").Value = OutlinePlace.OnTheMap;
            Engine.Frame();
            Assert.Empty(Dashes());
            Assert.True(layer.gameObject.activeSelf);
            // Off, the outlines go, and the Hoarstone leaves the hammer's menu.
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            Engine.Frame();
            Assert.Null(Minimap.instance.m_mapImageLarge.transform.Find("Hoarstone_LargeMap"));
            Assert.DoesNotContain(player.GetBuildTool().GetAvailablePieces(), piece => piece.name == "Hoarstone");
        }

        private static List<GameObject> Dashes() => Object.FindObjectsOfType<MeshRenderer>().Select(r => r.gameObject).Where(go => go.name == "Hoarstone_Dash").ToList();

        [Fact]
        public void ListedCreaturesLeaveAPlayerInsideAlone()
        {
            Player player = World();
            Walls(-12f, 0f, 5, 3);
            PlaceStone(player);
            Settle();
            player.transform.position = new Vector3(0f, 0f, 6f);
            GameObject made = new GameObject("Deathsquito", typeof(ZNetView));
            made.transform.position = new Vector3(1f, 0f, 6f);
            Character squito = made.AddComponent<Character>();
            MonsterAI mind = made.AddComponent<MonsterAI>();
            Engine.Seconds(3f);
            Assert.Null(mind.GetTargetCreature());
            Assert.Equal(100f, player.GetHealth());
            HitData sting = new HitData();
            sting.m_damage.m_pierce = 10f;
            sting.SetAttacker(squito);
            player.Damage(sting);
            Assert.Equal(100f, player.GetHealth());

            // Outside, it goes for him.
            player.transform.position = made.transform.position = new Vector3(70f, 0f, 70f);
            Engine.Seconds(3f);
            Assert.Same(player, mind.GetTargetCreature());
            Assert.True(player.GetHealth() < 100f);
        }

        [Fact]
        public void FixedSpawnPointsAndAskedForNestsInsideDontSpawn()
        {
            World();
            Pack.Setting<WhichSettlements>(Section, "Where").Value = WhichSettlements.EverySettlement;
            Pack.Setting<bool>(Part("Spawns"), "Nests").Value = true;
            Walls(-12f, 0f, 5, 3);
            Settle();
            GameObject shelf = new GameObject("Prefabs");
            shelf.SetActive(false);
            GameObject creature = new GameObject("Greyling");
            creature.transform.SetParent(shelf.transform);
            creature.AddComponent<ZNetView>();
            CreatureSpawner Point(float x)
            {
                GameObject spot = new GameObject("Spawner", typeof(ZNetView));
                spot.SetActive(false);
                spot.transform.position = new Vector3(x, 0f, 6f);
                spot.AddComponent<CreatureSpawner>().m_creaturePrefab = creature;
                spot.SetActive(true);
                return spot.GetComponent<CreatureSpawner>();
            }
            Point(0f);
            Point(60f);
            GameObject nest = new GameObject("Nest", typeof(ZNetView));
            nest.transform.position = new Vector3(0f, 0f, 6f);
            SpawnArea area = nest.AddComponent<SpawnArea>();
            area.m_prefab = creature;
            area.m_spawnRadius = 1f;
            area.m_spawnIntervalSec = 1f;
            Engine.Seconds(3f);
            List<Vector3> spawned = Object.FindObjectsOfType<ZNetView>().Where(view => Utils.GetPrefabName(view.gameObject) == "Greyling").Select(view => view.transform.position).ToList();
            Assert.Equal(new[] { 60f }, spawned.Select(at => at.x));
        }

        [Fact]
        public void LogWorkTellsWhatWasWorkedOutAsPiecesComeAndGo()
        {
            World();
            Pack.Setting<bool>(Section, "LogWork").Value = true;
            List<GameObject> walls = Walls(-12f, 0f, 5, 3);
            int mark = Pack.LogMark;
            Settle();
            Assert.Contains("Worked out 1 settlements from 15 pieces", Pack.LogSince(mark));
            // Taken down, they are gone from the settlements at once.
            mark = Pack.LogMark;
            foreach (GameObject wall in walls) wall.GetComponent<WearNTear>().Remove();
            Settle(1f);
            Assert.Contains("Worked out 0 settlements from 0 pieces", Pack.LogSince(mark));
            Assert.False(Inside(0f, 6f));
            // Each part's settings sit under the module's heading, behind the part's own switch.
            Assert.Equal(Section, Kit.ModuleSettings.HintsOf(Pack.Setting<int>(Part("Settlements"), "JoinDistance")).Category);
            Assert.True(Kit.ModuleSettings.HintsOf(Pack.Setting<bool>(Part("Settlements"), "Unfolded")).HideSettingName);
        }
    }
}
