using System.Reflection;
using BepInEx.Configuration;
using BarNone;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class BarNoneTests
    {
        private const string Section = "Bar None";

        /// <summary>
        /// Shorthand for this module's settings; a key not in the section fails inside
        /// Pack.Setting.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => Pack.Setting<T>(Section, key);

        /// <summary>A fresh world, with the player at the origin looking north (+z) and the camera behind.</summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            // One frame is stepped before a test places anything, so every test starts after a
            // first update.
            Engine.Frame();
            return player;
        }

        /// <summary>A piece in the world, named as its prefab, filling a box of that size about the point.</summary>
        private static GameObject Piece(string prefab, Vector3 at, Vector3 size)
        {
            // The object's name is what the piece lists compare against, so it must be the prefab
            // name exactly.
            GameObject go = new GameObject(prefab);
            go.transform.position = at;
            go.AddComponent<Piece>();
            // The box size is the full extent, so the piece reaches half of it each way from the
            // point.
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>The layer loose items are on, apart from the pieces'.</summary>
        private const int ItemLayer = 12;

        /// <summary>
        /// Reads a field of the object's runtime type by name, public or not; a misspelt name makes
        /// GetField return null and the call throw.
        /// </summary>
        private static T Field<T>(object on, string name) => (T)on.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(on);

        [Fact]
        public void TheModuleStartsActiveWithEveryPartFound()
        {
            World();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("Bar None 0.3.3 is ready.", log);
            Assert.DoesNotContain("[Warning:Bar None] Not found", log);
            Assert.DoesNotContain("Bar None is off", log);
        }

        [Fact]
        public void WhatIsBehindAListedPieceCanBeReachedAndSeen()
        {
            Player player = World();
            // The wall stands between the player at the origin and the chest 2 m north, so
            // reaching the chest shows the wall is on the default list.
            Piece("iron_wall_1x1", new Vector3(0f, 1.5f, 1f), new Vector3(2f, 3f, 0.1f));
            Container chest = StandInWorld.MakeChest("piece_chest_wood", new Vector3(0f, 1.5f, 2f));
            chest.gameObject.AddComponent<BoxCollider>();
            Engine.Frame();
            Assert.Same(chest.gameObject, player.GetHoverObject());

            // Off, or while its key isn't held, the wall is in the way as in the game.
            Setting<KeyboardShortcut>("ReachKey").Value = new KeyboardShortcut(KeyCode.G);
            Engine.Frame();
            Assert.Equal("iron_wall_1x1", player.GetHoverObject().name);
            Input.Hold(KeyCode.G);
            Engine.Frame();
            Assert.Same(chest.gameObject, player.GetHoverObject());
            Input.Release(KeyCode.G);

            // A creature behind the bars shows beyond reach; not while creatures are left out.
            Setting<KeyboardShortcut>("ReachKey").Value = KeyboardShortcut.Empty;
            chest.transform.position = new Vector3(5f, 0f, 0f);
            Character boar = new GameObject("Boar").AddComponent<Character>();
            boar.transform.position = new Vector3(0f, 1.5f, 8f);
            boar.gameObject.AddComponent<BoxCollider>();
            Engine.Frame();
            // The boar at 8 m is past reach, so nothing is hovered, yet it is still found as the
            // hovered creature.
            Assert.Null(player.GetHoverObject());
            Assert.Same(boar, player.GetHoverCreature());
            Setting<bool>("ReachCreatures").Value = false;
            Engine.Frame();
            Assert.Equal("iron_wall_1x1", player.GetHoverObject().name);
        }

        [Fact]
        public void SmokePassesListedPiecesAndFiresBurnUnderThem()
        {
            World();
            // The grate spans heights 0.95 to 1.05, and the puff at 1.2 sits just above it.
            Collider grate = Piece("iron_grate", new Vector3(0f, 1f, 5f), new Vector3(2f, 0.1f, 2f)).GetComponent<Collider>();
            Setting<bool>("SmokeThrough").Value = false;
            Engine.Frame();
            GameObject puff = new GameObject("smoke");
            puff.transform.position = new Vector3(0f, 1.2f, 5f);
            SphereCollider body = puff.AddComponent<SphereCollider>();
            puff.AddComponent<Smoke>();
            Assert.False(Physics.GetIgnoreCollision(body, grate));
            // Switched on, the puffs about pass the listed pieces they touch; new puffs are made to.
            Setting<bool>("SmokeThrough").Value = true;
            Engine.Frame();
            Assert.True(Physics.GetIgnoreCollision(body, grate));
            Assert.NotNull(new GameObject("smoke").AddComponent<Smoke>().GetComponent<SmokePasser>());
            // A puff rising from below passes the grate as it meets it.
            GameObject rising = new GameObject("smoke", typeof(Rigidbody));
            rising.transform.position = new Vector3(0f, 0f, 5f);
            SphereCollider risingBody = rising.AddComponent<SphereCollider>();
            rising.AddComponent<Smoke>();
            Engine.Frame();
            Assert.False(Physics.GetIgnoreCollision(risingBody, grate));
            Engine.Seconds(1f);
            Assert.True(Physics.GetIgnoreCollision(risingBody, grate));
            Object.Destroy(rising);
            // A piece taken off the list blocks the smoke again.
            Setting<string>("SmokePieces").Value = "iron_floor_1x1";
            Engine.Frame();
            Assert.False(Physics.GetIgnoreCollision(body, grate));
            Object.Destroy(puff);

            // A fire under a listed piece keeps burning; under another, or with the part off, it is covered.
            Fireplace fire = new GameObject("fire_pit").AddComponent<Fireplace>();
            fire.transform.position = new Vector3(0f, 0.2f, 5f);
            Engine.Seconds(0.5f);
            Assert.True(fire.m_blocked);
            Setting<string>("SmokePieces").Value = "iron_grate";
            Engine.Seconds(0.5f);
            Assert.False(fire.m_blocked);
            Setting<bool>("FiresUnderPieces").Value = false;
            Engine.Seconds(0.5f);
            Assert.True(fire.m_blocked);
            // With no clear space asked for, no piece covers a fire.
            Setting<float>("FireClearSpace").Value = 0f;
            Engine.Seconds(0.5f);
            Assert.False(fire.m_blocked);
        }

        [Fact]
        public void WithSmokeCollisionInstalledTheSmokePartStandsAside()
        {
            Pack.InOwnGame(() =>
            {
                // Starting the other smoke plugin first makes this module skip only its smoke part
                // and stay active otherwise.
                Pack.Start(null, typeof(SmokeCollision.Plugin));
                World();
                Assert.Contains("Smoke_Collision (ExampleAuthor) is installed, so Bar None's smoke part stands aside", Pack.LogSince(0));
                Assert.True(Pack.Host(Section).Active);
                Assert.Null(new GameObject("smoke").AddComponent<Smoke>().GetComponent<SmokePasser>());
            });
        }

        [Fact]
        public void ProjectilesPassListedPiecesByShooterAndSize()
        {
            Player player = World();
            // LogHits writes each pass-or-hit decision, which the log check below relies on.
            Setting<bool>("LogHits").Value = true;
            Collider grate = Piece("iron_grate", new Vector3(0f, 1f, 5f), new Vector3(2f, 2f, 0.2f)).GetComponent<Collider>();
            Collider target = Piece("wood_wall", new Vector3(0f, 1f, 8f), new Vector3(2f, 2f, 0.2f)).GetComponent<Collider>();

            // Each shot is a new arrow fired from 2 m north toward the grate at 5 m and the wall
            // at 8 m. It runs ten frames before its hit collider is read.
            Projectile Shoot(Character owner, HitData.HitType type, float radius = 0.05f)
            {
                Projectile shot = new GameObject("arrow_wood").AddComponent<Projectile>();
                shot.transform.position = new Vector3(0f, 1f, 2f);
                shot.m_hitType = type;
                shot.m_rayRadius = radius;
                shot.Setup(owner, new Vector3(0f, 0f, 60f));
                Engine.Frames(10);
                return shot;
            }

            int mark = Pack.LogMark;
            Assert.Same(target, Shoot(player, HitData.HitType.PlayerHit).m_hitCollider);
            // The logged line gives the projectile's name, its radius, whose shot it was, the
            // piece name and the result.
            Assert.Contains("Projectile arrow_wood (size 0.05 m, a player's) hit the piece iron_grate, a listed piece: passes through.", Pack.LogSince(mark));
            // A ballista's shots hit it, as do shots larger than the largest let through.
            Assert.Same(grate, Shoot(null, HitData.HitType.Turret).m_hitCollider);
            Setting<float>("LargestProjectile").Value = 0.1f;
            // With a radius of 0.2 above the 0.1 limit, the shot is stopped by the grate.
            Assert.Same(grate, Shoot(player, HitData.HitType.PlayerHit, 0.2f).m_hitCollider);
            Character enemy = new GameObject("Skeleton").AddComponent<Character>();
            // An enemy's shot also passes the grate and reaches the wall.
            Assert.Same(target, Shoot(enemy, HitData.HitType.EnemyHit).m_hitCollider);
        }

        [Fact]
        public void CropsBeehivesAndWindmillsSeeTheSkyThroughListedPieces()
        {
            World();
            // The floor is 3 m above the crop; a healthy crop shows the floor is listed for sky by
            // default.
            Piece("iron_floor_2x2", new Vector3(0f, 3f, 10f), new Vector3(6f, 0.2f, 6f));
            Plant crop = new GameObject("sapling_turnip").AddComponent<Plant>();
            crop.transform.position = new Vector3(0f, 0f, 10f);
            Engine.Frame();
            Assert.Equal(Plant.Status.Healthy, crop.GetStatus());
            // Without the floor on the list, the crop is shaded and reports NoSun.
            Setting<string>("SkyPieces").Value = "wood_floor";
            Engine.Frame();
            Assert.Equal(Plant.Status.NoSun, crop.GetStatus());

            // A listed piece takes no growing space while that is switched on.
            Setting<string>("SkyPieces").Value = Settings.SkyDefault + ",wood_beam";
            // The beam stands 1 m from the crop and fills its growing space until SkyGrowSpace is
            // switched on.
            Piece("wood_beam", new Vector3(1f, 0.5f, 10f), new Vector3(0.2f, 1f, 0.2f));
            Engine.Frame();
            Assert.Equal(Plant.Status.NotEnoughSpace, crop.GetStatus());
            Setting<bool>("SkyGrowSpace").Value = true;
            Engine.Frame();
            Assert.Equal(Plant.Status.Healthy, crop.GetStatus());

            // A beehive under the floor has its space, and a windmill's cover leaves the floor out once it is listed again.
            Beehive hive = new GameObject("Beehive").AddComponent<Beehive>();
            // The cover point and propeller are set to the objects' own transforms so their checks
            // start from the placed point.
            hive.m_coverPoint = hive.transform;
            hive.transform.position = new Vector3(0f, 1f, 10f);
            Windmill mill = new GameObject("windmill").AddComponent<Windmill>();
            mill.m_propeller = mill.transform;
            mill.transform.position = new Vector3(0f, 1f, 10f);
            Setting<string>("SkyPieces").Value = "wood_floor";
            Engine.Frames(2);
            Assert.True(Field<float>(mill, "m_cover") > 0f);
            Setting<string>("SkyPieces").Value = Settings.SkyDefault;
            // The wait of 2.1 seconds lets the windmill compute its cover again after the list
            // changes.
            Engine.Seconds(2.1f);
            Assert.Equal(0f, Field<float>(mill, "m_cover"));
            Assert.True(hive.m_haveSpace);
        }

        [Fact]
        public void ItemsFallThroughListedPiecesButNotTheExceptedOnes()
        {
            World();
            Collider floor = Piece("iron_floor_1x1", new Vector3(0f, 0f, 5f), new Vector3(2f, 0.2f, 2f)).GetComponent<Collider>();

            Collider Drop(string prefab)
            {
                // Items are put on their own layer with a ZNetView and Rigidbody, as the module's
                // item handling expects.
                GameObject go = new GameObject(prefab, typeof(ZNetView), typeof(Rigidbody)) { layer = ItemLayer };
                // The 0.3 m box at 0.2 m overlaps the floor's top at 0.1 m, so the item rests on
                // it.
                go.transform.position = new Vector3(0f, 0.2f, 5f);
                Collider body = go.AddComponent<BoxCollider>();
                body.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
                go.AddComponent<ItemDrop>();
                return body;
            }

            Collider resting = Drop("Stone");
            Setting<bool>("ItemsThrough").Value = true;
            Engine.Frame();
            // Items already lying on the floor are let through on the frame after the setting is
            // switched on.
            Assert.True(Physics.GetIgnoreCollision(resting, floor));
            // One dropped now falls through at its next check, unless it is an item excepted.
            Setting<string>("ExceptItems").Value = "wood";
            Collider stone = Drop("Stone"), wood = Drop("Wood");
            // Two seconds give newly dropped items time for their next check.
            Engine.Seconds(2f);
            Assert.True(Physics.GetIgnoreCollision(stone, floor));
            Assert.False(Physics.GetIgnoreCollision(wood, floor));
            // Switched off, every item lands again.
            Setting<bool>("ItemsThrough").Value = false;
            // Switching off undoes the ignored pairs for items placed earlier.
            Engine.Frame();
            Assert.False(Physics.GetIgnoreCollision(resting, floor));
        }
    }
}
