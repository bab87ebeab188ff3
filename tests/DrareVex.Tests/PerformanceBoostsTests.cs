using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace DrareVex.Tests
{
    public class PerformanceBoostsTests
    {
        private const string Name = "Performance Boosts";

        /// <summary>The main camera, at the origin.</summary>
        private static Transform Camera()
        {
            GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            return camera.transform;
        }

        /// <summary>A built piece in the meadows with one mesh of the given size, as the game places it.</summary>
        private static WearNTear Build(Vector3 at, float size = 2f)
        {
            GameObject piece = new GameObject("wood_wall", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            piece.transform.position = at;
            Mesh(piece, size);
            WearNTear wear = piece.GetComponent<WearNTear>();
            wear.m_biome = Heightmap.Biome.Meadows;
            return wear;
        }

        private static Renderer Mesh(GameObject owner, float size)
        {
            GameObject mesh = new GameObject("mesh", typeof(MeshRenderer));
            mesh.transform.SetParent(owner.transform, false);
            MeshRenderer renderer = mesh.GetComponent<MeshRenderer>();
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * size);
            return renderer;
        }

        private static ShadowCastingMode Shadow(Component owner) => owner.GetComponentInChildren<Renderer>().shadowCastingMode;

        /// <summary>Runs frames until the piece has just had a wear check.</summary>
        private static void UntilChecked(WearNTear piece)
        {
            int checks = piece.m_wearChecks;
            while (piece.m_wearChecks == checks) Engine.Frame();
        }

        [Fact]
        public void AfterTheStartTheModuleIsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Name).Active);
            Assert.True(Pack.Host(Name).IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("[Info:" + Name + "] Performance Boosts 0.1.2 is ready.", log);
            Assert.DoesNotContain(log.Split('\n'), line => line.Contains(":" + Name + "]") && line.Contains("Not found"));
        }

        [Fact]
        public void FarPiecesAndPlantedCropsStopCastingShadowsPastTheLine()
        {
            Pack.NewWorld();
            Transform camera = Camera();
            // A carrot sapling grows into Pickable_Carrot; the prefabs are known to the scene.
            GameObject grown = new GameObject("Pickable_Carrot");
            grown.SetActive(false);
            grown.AddComponent<Pickable>();
            GameObject sapling = new GameObject("sapling_carrot");
            sapling.SetActive(false);
            sapling.AddComponent<Plant>().m_grownPrefabs = new[] { grown };
            ZNetScene.instance.m_prefabs.Add(sapling);

            WearNTear near = Build(new Vector3(30f, 0f, 0f));
            WearNTear far = Build(new Vector3(100f, 0f, 0f));
            GameObject crop = new GameObject("Pickable_Carrot", typeof(ZNetView), typeof(Pickable));
            crop.transform.position = new Vector3(0f, 0f, 100f);
            Mesh(crop, 0.5f);

            Pack.Setting<int>(Name, "FarShadowsBeyond").Value = 50;
            Engine.Frames(3);
            Assert.Equal(ShadowCastingMode.On, Shadow(near));
            Assert.Equal(ShadowCastingMode.Off, Shadow(far));
            // Crops keep their shadows until they are asked for too.
            Assert.Equal(ShadowCastingMode.On, Shadow(crop.transform));
            Pack.Setting<bool>(Name, "PlantingsToo").Value = true;
            Engine.Frames(3);
            Assert.Equal(ShadowCastingMode.Off, Shadow(crop.transform));

            // Nearer again, the piece casts as it did.
            camera.position = new Vector3(90f, 0f, 0f);
            Engine.Frames(3);
            Assert.Equal(ShadowCastingMode.On, Shadow(far));
            Assert.Equal(ShadowCastingMode.Off, Shadow(near));

            // Switched off, the mod puts every shadow back at once.
            Pack.Setting<bool>(Name, "Enabled").Value = false;
            Assert.Equal(ShadowCastingMode.On, Shadow(near));
            Assert.Equal(ShadowCastingMode.On, Shadow(crop.transform));
        }

        [Fact]
        public void FarPiecesGetFewerWearChecksAndABreakWakesThoseAroundIt()
        {
            Pack.NewWorld();
            Camera();
            Engine.FrameSeconds = 0.5f;
            WearNTear near = Build(new Vector3(10f, 0f, 0f));
            WearNTear far = Build(new Vector3(100f, 0f, 0f));
            WearNTear beside = Build(new Vector3(104f, 0f, 0f));
            WearNTear away = Build(new Vector3(200f, 0f, 0f));
            WearNTear besideAway = Build(new Vector3(206f, 0f, 0f));
            // A piece's first 30 s go at the game's pace.
            Engine.Seconds(31f);

            int nearBefore = near.m_wearChecks, farBefore = far.m_wearChecks;
            Engine.Seconds(10f);
            Assert.Equal(20, near.m_wearChecks - nearBefore);
            Assert.InRange(far.m_wearChecks - farBefore, 1, 3);

            // A piece breaks: those around it are checked at the game's pace for a while, the others are not.
            UntilChecked(beside);
            int besideBefore = beside.m_wearChecks, awayBefore = away.m_wearChecks;
            far.Destroy(new HitData(), false);
            Engine.Seconds(3f);
            Assert.True(far == null);
            Assert.Equal(6, beside.m_wearChecks - besideBefore);
            Assert.InRange(away.m_wearChecks - awayBefore, 0, 1);

            // Another player's game breaks one: those around it here are woken too.
            UntilChecked(away);
            awayBefore = away.m_wearChecks;
            ZNetScene.instance.OnZDODestroyed(besideAway.GetComponent<ZNetView>().GetZDO());
            Engine.Seconds(3f);
            Assert.True(besideAway == null);
            Assert.Equal(6, away.m_wearChecks - awayBefore);
        }

        [Fact]
        public void RainAndChangesToAFarPieceBringItsCheckForward()
        {
            Pack.NewWorld();
            Camera();
            Engine.FrameSeconds = 0.5f;
            WearNTear far = Build(new Vector3(100f, 0f, 0f));
            Engine.Seconds(31f);

            // The rain starts: a far piece is checked at its next turn, so it turns wet as in the game.
            UntilChecked(far);
            int checks = far.m_wearChecks;
            EnvMan.instance.m_wet = true;
            Engine.Frame();
            Assert.Equal(checks + 1, far.m_wearChecks);

            // Its support is to be worked out again (here, or in another player's game), or its health changed.
            foreach (System.Action change in new System.Action[]
                     { far.ClearCachedSupport, () => far.RPC_ClearCachedSupport(2L), () => far.RPC_HealthChanged(2L, 60f) })
            {
                UntilChecked(far);
                checks = far.m_wearChecks;
                Engine.Frame();
                Assert.Equal(checks, far.m_wearChecks);
                change();
                Engine.Frame();
                Assert.Equal(checks + 1, far.m_wearChecks);
            }
        }

        [Fact]
        public void RainWearsAFarPieceAtTheGamesPace()
        {
            Pack.NewWorld();
            Camera();
            Engine.FrameSeconds = 0.5f;
            WearNTear near = Build(new Vector3(10f, 0f, 0f));
            WearNTear far = Build(new Vector3(100f, 0f, 0f));
            Engine.Seconds(31f);
            EnvMan.instance.m_wet = true;
            // A step each minute it stays wet: three in a little over three minutes, near or far.
            Engine.Seconds(190f);
            Assert.Equal(85f, near.m_health);
            Assert.Equal(85f, far.m_health);
        }

        [Fact]
        public void TheSharedSettingHoldsBackDalnonosTimedCleanUps()
        {
            Pack.NewWorld();
            Engine.FrameSeconds = 0.5f;
            Engine.Seconds(3f);
            Assert.False(VPOMemoryManager.Enabled);
            Assert.InRange(Time.unscaledTime - GCPatches._lastProactiveUnloadTime, 0f, 1.5f);

            // Off: Dalnono's mod as it comes, its memory manager running again in the world.
            int mark = Pack.LogMark;
            Pack.Setting<bool>("Performance mods (every mod)", "DalnonoNoTimedCleanups").Value = false;
            Engine.Seconds(3f);
            Assert.True(VPOMemoryManager.Enabled);
            Assert.NotNull(VPOMemoryManager.Instance);
            Assert.True(Time.unscaledTime - GCPatches._lastProactiveUnloadTime > 2f);
            Assert.Contains("its timed clean-ups are as that mod has them again", Pack.LogSince(mark));
        }

        [Fact]
        public void TheSharedSettingSwitchesDalnonosNearestFirstSendingOffAndPutsItBack()
        {
            Pack.NewWorld();
            Engine.Frame();
            Assert.False(NetworkOptimizer.PriorityZDOSorting);
            Assert.DoesNotContain("isn't where version 8.2.4 had it", Pack.LogSince(0));

            // Off: Dalnono's mod sends nearest first again.
            Pack.Setting<bool>("Performance mods (every mod)", "DalnonoSendOrder").Value = false;
            Engine.Frame();
            Assert.True(NetworkOptimizer.PriorityZDOSorting);
        }
    }
}
