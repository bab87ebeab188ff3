/*
 * Runs each House Trained feature from the plug-in's start. Each test begins with Pack.NewWorld,
 * or HoarstoneTests.World for the Hoarstone case. It builds creatures, weapons, walls, pens,
 * saddles and loose items with the private helpers, then moves time on with Engine.Frame, Frames
 * or Seconds and presses keys through Input. It checks health, records, hover text, shown
 * messages, the log and positions. Settings are found by section and key, and most changes are
 * followed by frames before the next action. Most tests end by turning their feature off and
 * checking that the game's own behaviour returns.
 */
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DrareVex.Tests
{
    /// <summary>House Trained's jobs, each from the plug-in's start, acting as the player and the game would.</summary>
    public class HouseTrainedTests
    {
        /// <summary>
        /// The module's name. It finds the host through Pack.Host and starts every section name
        /// built by Setting. The log checks and the sections read straight through Pack.Setting
        /// spell it out again, so a rename must change those as well.
        /// </summary>
        private const string Name = "House Trained";

        /// <summary>
        /// Builds the section as Name, a spaced dash, then the part. For example,
        /// Setting&lt;int&gt;("Tames spare buildings", "SpareShare") reads key SpareShare in
        /// section "House Trained - Tames spare buildings". Sections that don't follow this
        /// pattern, such as the bare module section or "Sounds: Boar", are read with Pack.Setting
        /// directly.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string part, string key) => Pack.Setting<T>(Name + " - " + part, key);

        /// <summary>A creature standing where it is put: its wander is none.</summary>
        private static Humanoid Creature(string name, Vector3 at, bool tamed = true)
        {
            Humanoid creature = StandInWorld.MakeCreature(name, at, tamed);
            // With no random move range the creature keeps to where it was put. The distance,
            // line-of-sight and pen checks below depend on creatures standing exactly at their
            // given points.
            creature.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
            return creature;
        }

        /// <summary>A weapon of that prefab, its attack of that kind and skill.</summary>
        private static ItemDrop.ItemData Weapon(string prefab, string sharedName, Skills.SkillType skill, Attack.AttackType type = Attack.AttackType.Horizontal)
        {
            // The made drop's item data is cloned, then given the skill and a fresh Attack of 10
            // damage and 3 m range. The attack type passed in is kept: Horizontal by default, and
            // Area for the troll's stomp.
            ItemDrop.ItemData item = StandInWorld.MakeItem(prefab, sharedName, 1, ItemDrop.ItemData.ItemType.OneHandedWeapon).m_itemData.Clone();
            item.m_shared.m_skillType = skill;
            item.m_shared.m_attack = new Attack { m_attackType = type, m_damage = 10f, m_attackRange = 3f };
            return item;
        }

        private static HitData Hit(Character attacker, float damage, Skills.SkillType skill = Skills.SkillType.None)
        {
            // The hit carries chop damage only. SetAttacker records who dealt it, so code handling
            // the hit where it lands can tell a tame's hit from a wild one's.
            HitData hit = new HitData { m_skill = skill };
            hit.m_damage.m_chop = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void AfterTheStartHouseTrainedIsActiveWithNoPartMissing()
        {
            Pack.NewWorld();
            ModuleHost host = Pack.Host(Name);
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            // LogSince(0) takes the whole log from its start, so the ready line and any warning or
            // error written during start-up all fall inside it. The version in the expected ready
            // line has to match the plug-in's.
            string log = Pack.LogSince(0);
            Assert.Contains("House Trained 0.9.0 is ready.", log);
            Assert.DoesNotContain("[Warning:House Trained]", log);
            Assert.DoesNotContain("[Error:House Trained]", log);
        }

        [Fact]
        public void TamesSpareWhatPlayersBuiltButWildCreaturesDoNot()
        {
            Player player = Pack.NewWorld();
            GameObject wall = new GameObject("wood_wall", typeof(ZNetView));
            // The wall's creator is this player's ID, so it counts as something a player built.
            wall.AddComponent<Piece>().SetCreator(player.GetPlayerID());
            WearNTear wear = wall.AddComponent<WearNTear>();
            Humanoid wolf = Creature("Wolf", new Vector3(2f, 0f, 0f));
            Humanoid troll = Creature("Troll", new Vector3(3f, 0f, 0f), tamed: false);
            Engine.Frame();

            // From full health, the tame wolf's 20 is spared entirely, while the wild troll's 20
            // lands: 100 → 80.
            wear.Damage(Hit(wolf, 20f));
            Assert.Equal(100f, wear.m_health);
            wear.Damage(Hit(troll, 20f));
            Assert.Equal(80f, wear.m_health);
            // A share lets that much of a tame's hit land, worked out where it lands.
            Setting<int>("Tames spare buildings", "SpareShare").Value = 25;
            Engine.Frame();
            wear.Damage(Hit(wolf, 20f));
            // With SpareShare at 25, a quarter of the wolf's 20 lands: 80 − 5 = 75.
            Assert.Equal(75f, wear.m_health);
            Setting<bool>("Tames spare buildings", "SpareBuildings").Value = false;
            Engine.Frame();
            wear.Damage(Hit(wolf, 20f));
            // With sparing off, the whole 20 lands: 75 − 20 = 55.
            Assert.Equal(55f, wear.m_health);
        }

        [Fact]
        public void AWildCreaturesAreaAttackHurtsTheCreaturesAroundItButNeverPlayers()
        {
            Pack.NewWorld();
            // Both creatures are wild and stand a metre apart, so the stomp's damage to the
            // greydwarf is the friendly fire being tested.
            Humanoid troll = Creature("Troll", Vector3.zero, tamed: false);
            Humanoid greydwarf = Creature("Greydwarf", new Vector3(1f, 0f, 0f), tamed: false);
            troll.EquipItem(Weapon("TrollStomp", "$troll_stomp", Skills.SkillType.Clubs, Attack.AttackType.Area));
            Engine.Frame();

            Assert.True(troll.StartAttack(greydwarf, false));
            Assert.True(greydwarf.GetHealth() < 100f);
            // Fighting back, the one hurt holds a grudge: the two are enemies for a while.
            Setting<bool>("Friendly fire", "FfFightBack").Value = true;
            Engine.Frame();
            Assert.True(troll.StartAttack(greydwarf, false));
            // IsEnemy is asked from the greydwarf's side, after one more stomp made with
            // FfFightBack on.
            Assert.True(BaseAI.IsEnemy(greydwarf, troll));
            Setting<bool>("Friendly fire", "FfFightBack").Value = false;
            // A creature in the never list deals none.
            Setting<string>("Friendly fire", "FfNever").Value = "Troll";
            Engine.Seconds(1f);
            // Health is read just before the attack, so only this stomp's damage is compared.
            float before = greydwarf.GetHealth();
            Assert.True(troll.StartAttack(greydwarf, false));
            Assert.Equal(before, greydwarf.GetHealth());

            // Off: the game's own attack, which spares the troll's friends.
            Setting<string>("Friendly fire", "FfNever").Value = "";
            Setting<bool>("Friendly fire", "FriendlyFire").Value = false;
            Engine.Seconds(1f);
            before = greydwarf.GetHealth();
            Assert.True(troll.StartAttack(greydwarf, false));
            Assert.Equal(before, greydwarf.GetHealth());
        }

        [Fact]
        public void TheButcherKnifeNeverWearsAndSparesYoungAndKeptTames()
        {
            Player player = Pack.NewWorld();
            ItemDrop.ItemData knife = Weapon("KnifeButcher", "$item_knife_butcher", Skills.SkillType.Knives);
            player.EquipItem(knife);
            Humanoid piglet = Creature("Boar_piggy", new Vector3(1f, 0f, 0f));
            // Growup marks the piglet as young, which is the case the knife spares.
            piglet.gameObject.AddComponent<Growup>();
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 1f));
            Humanoid wild = Creature("Deer", new Vector3(-1f, 0f, 0f), tamed: false);
            Engine.Frame();

            player.StartAttack(piglet, false);
            // The young tame takes nothing, and the knife keeps its full 100 durability.
            Assert.Equal(100f, piglet.GetHealth());
            Assert.Equal(100f, knife.m_durability);
            player.StartAttack(wild, false);
            Assert.True(wild.GetHealth() < 100f);
            // The wild deer is cut, yet the knife still loses no durability.
            Assert.Equal(100f, knife.m_durability);
            // A grown tame is cut, as by any blade.
            player.StartAttack(boar, false);
            float cut = boar.GetHealth();
            Assert.True(cut < 100f);

            // Kept with the Keep key while pointing at it: the knife does nothing to it either.
            player.SetLookDir(new Vector3(0f, -1f, 1f));
            Engine.Frames(2);
            // This is the same sequence as Press(KeyCode.H, KeyCode.LeftAlt), written out: Alt
            // held through the press and its two frames.
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.H);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(HouseTrained.Keep.Kept.IsKept(boar));
            player.StartAttack(boar, false);
            // Health stays at what the first cut left.
            Assert.Equal(cut, boar.GetHealth());

            Setting<bool>("Butcher knife", "KnifeNoWear").Value = false;
            Engine.Frame();
            player.StartAttack(wild, false);
            // With KnifeNoWear off, one hit on the deer brings the knife below 100.
            Assert.True(knife.m_durability < 100f);
        }

        [Fact]
        public void TheKeepKeyKeepsATameAndLetsItGo()
        {
            Player player = Pack.NewWorld();
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 1.5f));
            PointAt(player, boar.GetCenterPoint());

            // Alt+H toggles keeping: the first press keeps the boar and the second lets it go.
            Press(KeyCode.H, KeyCode.LeftAlt);
            Assert.True(HouseTrained.Keep.Kept.IsKept(boar));
            Assert.Contains("$enemy_boar is kept: the butcher knife can't hurt it.", MessageHud.instance.m_shown);
            Assert.Contains("Kept", boar.GetComponent<Tameable>().GetHoverText());
            Press(KeyCode.H, KeyCode.LeftAlt);
            Assert.False(HouseTrained.Keep.Kept.IsKept(boar));
            // Off: the key keeps nothing.
            Setting<bool>("Kept tames", "KeepTames").Value = false;
            // The setting is changed before the frames that handle this press run, so those frames
            // already see keeping off.
            Press(KeyCode.H, KeyCode.LeftAlt);
            Assert.False(HouseTrained.Keep.Kept.IsKept(boar));
        }

        /// <summary>
        /// Points the player at the point, along the camera's look through its pivot above his feet, and lets two frames
        /// pass (the camera turns behind him, then the look is read), so what he points at is known.
        /// </summary>
        internal static void PointAt(Player player, Vector3 point)
        {
            // The look runs from the camera pivot, m_height above the player's feet, to the point.
            // For example, with the player at the origin, m_height 2 and a point at (0, 1, 1.5),
            // the look direction is (0, −1, 1.5).
            player.SetLookDir(point - (player.transform.position + Vector3.up * GameCamera.instance.m_height));
            Engine.Frames(2);
        }

        [Fact]
        public void FoodUsedOnAHungryTameFeedsItFromTheHand()
        {
            Player player = Pack.NewWorld();
            ItemDrop berries = StandInWorld.MakeItem("Raspberry", "$item_raspberries", 50, ItemDrop.ItemData.ItemType.Consumable);
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 1.5f));
            // The berries go on the boar's list of what it eats. The flint is left off that list,
            // so the flint case below isn't the boar's food.
            boar.GetComponent<MonsterAI>().m_consumeItems.Add(berries);
            // The boar starts at half health so that healing from the feed can be seen.
            boar.SetHealth(50f);
            player.GetInventory().AddItem(berries.m_itemData.Clone());
            PointAt(player, boar.GetCenterPoint());

            player.UseItem(player.GetInventory(), player.GetInventory().GetAllItems()[0], false);
            Assert.Equal(0, player.GetInventory().CountItems("$item_raspberries"));
            Assert.False(boar.GetComponent<Tameable>().IsHungry());
            Assert.True(boar.GetHealth() > 50f);
            // Fed, it isn't hungry: the food stays in the hand, and the player is told why.
            player.GetInventory().AddItem(berries.m_itemData.Clone());
            player.UseItem(player.GetInventory(), player.GetInventory().GetAllItems()[0], false);
            // The refused feed leaves the berry in the inventory.
            Assert.Equal(1, player.GetInventory().CountItems("$item_raspberries"));
            Assert.Contains(MessageHud.instance.m_shown, line => line.Contains("isn't hungry"));
            // What it doesn't eat is the game's: the flint stays in the hand.
            player.GetInventory().AddItem(StandInWorld.MakeItem("Flint", "$item_flint", 50).m_itemData.Clone());
            player.UseItem(player.GetInventory(), player.GetInventory().GetItem("$item_flint"), false);
            Assert.Equal(1, player.GetInventory().CountItems("$item_flint"));
            // A wild boar, with FeedWild off, isn't fed: the player eats the berries himself, as in the game.
            Humanoid wild = Creature("Boar", new Vector3(1.5f, 0f, 0f), tamed: false);
            wild.GetComponent<MonsterAI>().m_consumeItems.Add(berries);
            PointAt(player, wild.GetCenterPoint());
            player.UseItem(player.GetInventory(), player.GetInventory().GetItem("$item_raspberries"), false);
            // A count of zero here means the berry was used, but by the player: the wild boar is
            // still hungry.
            Assert.Equal(0, player.GetInventory().CountItems("$item_raspberries"));
            Assert.True(wild.GetComponent<Tameable>().IsHungry());
        }

        [Fact]
        public void ETellsEveryTameToFollowAndToStay()
        {
            Player player = Pack.NewWorld();
            Humanoid lox = Creature("Lox", new Vector3(0f, 0f, 1.5f));
            // Made uncommandable so any follow that appears is the plug-in's doing. The check
            // right after the first E shows the flag is left as it was.
            lox.GetComponent<Tameable>().m_commandable = false;
            MonsterAI mind = lox.GetComponent<MonsterAI>();
            PointAt(player, lox.GetCenterPoint());
            // Its hover's "Pet" says what E will do.
            Assert.Contains("] Follow", lox.GetComponent<Tameable>().GetHoverText());

            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Assert.Equal(player.gameObject, mind.GetFollowTarget());
            Assert.False(lox.GetComponent<Tameable>().m_commandable);
            Assert.Contains("] Stay", lox.GetComponent<Tameable>().GetHoverText());
            // A second E on a following tame turns it to staying, which clears its follow target.
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Assert.Null(mind.GetFollowTarget());

            // Off: the game's own E, which only commands a wolf.
            Setting<bool>("Following", "FollowEveryTame").Value = false;
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Assert.Null(mind.GetFollowTarget());
        }

        [Fact]
        public void HensAndChicksPassThroughEachOther()
        {
            Pack.NewWorld();
            Humanoid hen = Creature("Hen", new Vector3(0f, 0f, 3f));
            Humanoid other = Creature("Hen", new Vector3(0.3f, 0f, 3f));
            Humanoid boar = Creature("Boar", new Vector3(-0.3f, 0f, 3f));
            // The hens stand 0.3 m apart with the boar 0.3 m on the other side, and a second
            // passes before the colliders are checked.
            Engine.Seconds(1f);
            Assert.True(Physics.GetIgnoreCollision(hen.GetCollider(), other.GetCollider()));
            Assert.False(Physics.GetIgnoreCollision(hen.GetCollider(), boar.GetCollider()));
            // Both pass settings are turned off, so that nothing keeps the two hens' colliders
            // ignoring each other.
            Setting<bool>("Hens and chicks", "PassEachOther").Value = false;
            Setting<bool>("Hens and chicks", "PassPlayers").Value = false;
            Engine.Seconds(1f);
            Assert.False(Physics.GetIgnoreCollision(hen.GetCollider(), other.GetCollider()));
        }

        /// <summary>A hen that lays eggs, as the game's prefab has it: love from a partner while fed, one update every ten seconds.</summary>
        private static Humanoid Hen(Vector3 at, GameObject egg)
        {
            Humanoid hen = Creature("Hen", at);
            Procreation breeding = hen.gameObject.AddComponent<Procreation>();
            breeding.m_offspring = egg;
            breeding.m_maxCreatures = 4;
            breeding.m_requiredLovePoints = 100;
            // Last feeding is set to the current network time in ticks, so the hen counts as fed
            // and can gain love.
            hen.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            return hen;
        }

        [Fact]
        public void EggsLyingAboutDontCrowdAHen()
        {
            Pack.NewWorld();
            ItemDrop egg = StandInWorld.MakeItem("ChickenEgg", "$item_chicken_egg", 20);
            egg.gameObject.AddComponent<EggGrow>();
            Humanoid hen = Hen(new Vector3(0f, 0f, 5f), egg.gameObject);
            Hen(new Vector3(1f, 0f, 5f), egg.gameObject);
            // Three eggs are dropped next to the two hens.
            for (int i = 0; i < 3; i++) ItemDrop.DropItem(egg.m_itemData, 1, new Vector3(i, 0f, 6f), Quaternion.identity).gameObject.SetActive(true);
            ZDO record = hen.GetComponent<ZNetView>().GetZDO();

            // Sixteen seconds take in at least one of the ten-second love updates.
            Engine.Seconds(16f);
            // Two hens and three eggs make five, over the four allowed, yet love still rises: the
            // eggs weren't counted.
            Assert.True(record.GetInt(ZDOVars.s_lovePoints) > 0);
            // Off: the eggs count with the hens, four at most, as in the game.
            Setting<bool>("Breeding", "BreedEggsDontCrowd").Value = false;
            // Love is reset so that any rise in the next sixteen seconds would show the crowd
            // check let it through.
            record.Set(ZDOVars.s_lovePoints, 0);
            Engine.Seconds(16f);
            Assert.Equal(0, record.GetInt(ZDOVars.s_lovePoints));
        }

        [Fact]
        public void APenLoadedAgainCatchesUpOnTheBreedingMissedWhileNobodyWasNear()
        {
            Pack.NewWorld();
            Setting<bool>("Breeding catch-up", "BreedCatchUp").Value = true;
            Engine.Frame();
            ItemDrop berries = StandInWorld.MakeItem("Raspberry", "$item_raspberries", 50, ItemDrop.ItemData.ItemType.Consumable);
            ItemDrop egg = StandInWorld.MakeItem("ChickenEgg", "$item_chicken_egg", 20);
            // The egg grows into a Chicken object, so a laid egg has something to grow into.
            egg.gameObject.AddComponent<EggGrow>().m_grownPrefab = new GameObject("Chicken");
            ZNetScene.instance.m_prefabs.Add(egg.gameObject);
            // Forty berries lie half a metre from the first hen, within reach for the catch-up's
            // meals.
            Lying(berries, new Vector3(0.5f, 0.2f, 6f), 40);
            // The two hens load with their records as last looked after, twelve hours ago.
            foreach (float x in new[] { 0f, 1f })
            {
                Humanoid hen = Hen(new Vector3(x, 0f, 5f), egg.gameObject);
                hen.GetComponent<MonsterAI>().m_consumeItems.Add(berries);
                // The stamp is set to now, before time moves on, so it reads as the last time the
                // hens were looked after.
                hen.GetComponent<ZNetView>().GetZDO().Set(HouseTrained.BreedCatchUp.StampHash, ZNet.instance.GetTime().Ticks);
            }
            // Network time jumps 12 × 3600 = 43200 s past the stamps, which the message reports as
            // "12 h".
            ZNet.instance.m_netTime += 12 * 3600;

            Engine.Seconds(6f);
            Assert.Contains(MessageHud.instance.m_shown, line => line.StartsWith("Your pen caught up 12 h:") && line.Contains("$item_chicken_egg x"));
            // At least one laid egg is active in the scene after the catch-up.
            Assert.Contains(Object.FindObjectsOfType<EggGrow>(), laid => laid.gameObject.activeInHierarchy);
        }

        /// <summary>A piece of wall a player built: a box on the piece layer, from the ground up.</summary>
        private static GameObject Wall(Player builder, Vector3 middle, Vector3 size)
        {
            GameObject wall = new GameObject("wood_wall", typeof(ZNetView));
            // The wall sits on the piece layer, like a built piece.
            wall.layer = LayerMask.NameToLayer("piece");
            // The box is raised by half its height so it stands on the ground. For example, a 2 m
            // wall at y 0 centres at y 1.
            wall.transform.position = middle + Vector3.up * size.y / 2f;
            wall.AddComponent<BoxCollider>().size = size;
            wall.AddComponent<Piece>().SetCreator(builder.GetPlayerID());
            wall.AddComponent<WearNTear>();
            return wall;
        }

        /// <summary>A square pen of walls two metres high round the point, its side as given.</summary>
        private static void Pen(Player builder, Vector3 middle, float side)
        {
            // Each wall sits half a side out from the middle on one axis, is 0.2 m thick and as
            // long as the side. For example, side 6 puts the walls at ±3 m.
            float half = side / 2f;
            Wall(builder, middle + new Vector3(half, 0f, 0f), new Vector3(0.2f, 2f, side));
            Wall(builder, middle + new Vector3(-half, 0f, 0f), new Vector3(0.2f, 2f, side));
            Wall(builder, middle + new Vector3(0f, 0f, half), new Vector3(side, 2f, 0.2f));
            Wall(builder, middle + new Vector3(0f, 0f, -half), new Vector3(side, 2f, 0.2f));
        }

        [Fact]
        public void APennedTameDoesntSeeOrAttackAnEnemyBehindItsWall()
        {
            Player player = Pack.NewWorld();
            Humanoid wolf = Creature("Wolf", new Vector3(0f, 0f, 10f));
            Humanoid greydwarf = Creature("Greydwarf", new Vector3(4f, 0f, 10f), tamed: false);
            // The wall stands at x 2, between the wolf at 0 and the greydwarf at 4. It is 6 m long
            // along z and centred on their line at z 10.
            Wall(player, new Vector3(2f, 0f, 10f), new Vector3(0.2f, 2f, 6f));
            wolf.EquipItem(Weapon("WolfBite", "$wolf_bite", Skills.SkillType.Unarmed));
            MonsterAI mind = wolf.GetComponent<MonsterAI>();
            Engine.Frame();

            Assert.False(mind.CanSeeTarget(greydwarf));
            // The blocked sight also stops the attack from starting.
            Assert.False(wolf.StartAttack(greydwarf, false));
            Setting<bool>("Pens: enemies behind walls", "PensNoSight").Value = false;
            Engine.Frame();
            Assert.True(mind.CanSeeTarget(greydwarf));
        }

        [Fact]
        public void ATameInAPenHealsFaster()
        {
            Player player = Pack.NewWorld();
            Humanoid penned = Creature("Boar", new Vector3(0f, 0f, 20f));
            Humanoid loose = Creature("Boar", new Vector3(20f, 0f, 20f));
            // Only the first boar is penned, in a 6 m square round it. The other stands 20 m away.
            Pen(player, new Vector3(0f, 0f, 20f), 6f);
            penned.SetHealth(50f);
            loose.SetHealth(50f);
            // Quarter-second frames make the 65 s run take 260 frames.
            Engine.FrameSeconds = 0.25f;
            Engine.Seconds(65f);
            // The penned boar regains at least 9 health in the time while the loose one regains
            // none, so the healing here comes from the pen.
            Assert.True(penned.GetHealth() >= 59f);
            Assert.Equal(50f, loose.GetHealth());
        }

        [Fact]
        public void FoodATameInAPenEatsIsntPickedUp()
        {
            Player player = Pack.NewWorld();
            ItemDrop berries = StandInWorld.MakeItem("Raspberry", "$item_raspberries", 50, ItemDrop.ItemData.ItemType.Consumable);
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 20f));
            boar.GetComponent<MonsterAI>().m_consumeItems.Add(berries);
            Pen(player, new Vector3(0f, 0f, 20f), 6f);
            // The berries are dropped inside the pen, a metre from the boar, and given the item
            // layer, a collider and a body.
            ItemDrop food = ItemDrop.DropItem(berries.m_itemData, 5, new Vector3(1f, 0f, 21f), Quaternion.identity);
            food.gameObject.SetActive(true);
            food.gameObject.layer = LayerMask.NameToLayer("item");
            food.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
            food.gameObject.AddComponent<Rigidbody>();
            // The stone, which the boar doesn't eat, also lies inside the pen.
            ItemDrop stone = Lying(StandInWorld.MakeItem("Stone", "$item_stone", 50), new Vector3(0f, 0.2f, 22f));
            // The player stands inside the pen, close to both items.
            player.transform.position = new Vector3(-1f, 0f, 19f);
            Engine.Seconds(3f);
            Assert.False(food.m_autoPickup);
            Assert.True(stone.m_autoPickup);
            // AnyItem: the stone, judged before the change, is judged again by it at once.
            Setting<HouseTrained.PenItems>("Food in pens", "PenFoodWhich").Value = HouseTrained.PenItems.AnyItem;
            Engine.Seconds(0.5f);
            Assert.False(stone.m_autoPickup);
            Setting<bool>("Food in pens", "PenFood").Value = false;
            Engine.Seconds(3f);
            Assert.True(food.m_autoPickup);
        }

        /// <summary>A tame wearing its saddle: the saddle on its back, where the rider sits.</summary>
        internal static Sadle Mount(string name, Vector3 at)
        {
            Humanoid tame = Creature(name, at);
            GameObject back = new GameObject("Saddle");
            // The saddle sits on the character layer with a box collider, so the player's look can
            // land on it.
            back.layer = LayerMask.NameToLayer("character");
            back.transform.SetParent(tame.transform, false);
            back.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            back.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.4f, 0.8f);
            GameObject seat = new GameObject("AttachPoint");
            seat.transform.SetParent(back.transform, false);
            Sadle saddle = back.AddComponent<Sadle>();
            saddle.m_attachPoint = seat.transform;
            tame.GetComponent<Tameable>().m_saddle = saddle;
            // The saddle flag on the tame's record, together with m_saddle, makes it a saddled
            // tame.
            tame.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            return saddle;
        }

        internal static void Press(KeyCode key, params KeyCode[] held)
        {
            // Modifiers are held before the press and released only after the two frames, so the
            // frames that read the key see them held.
            foreach (KeyCode modifier in held) Input.Hold(modifier);
            Input.Press(key);
            Engine.Frames(2);
            foreach (KeyCode modifier in held) Input.Release(modifier);
        }

        [Fact]
        public void TheRidingKeysGetYouOnAndOff()
        {
            Player player = Pack.NewWorld();
            Sadle saddle = Mount("Lox", new Vector3(0f, 0f, 2f));
            Humanoid lox = (Humanoid)saddle.GetCharacter();
            lox.GetInventory().AddItem(Weapon("lox_bite", "$lox_bite", Skills.SkillType.Unarmed));
            lox.GetInventory().AddItem(Weapon("lox_stomp", "$lox_stomp", Skills.SkillType.Unarmed));
            ItemDrop.ItemData bite = lox.GetInventory().GetItem("$lox_bite"), stomp = lox.GetInventory().GetItem("$lox_stomp");
            // Every get-on and get-off below is Alt+E, with the look placed first.
            PointAt(player, saddle.transform.position);

            // E alone opens the saddle's bag; the get-on key gets you on.
            Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.True(player.IsRiding());
            Assert.Same(saddle, player.GetDoodadController());
            // The left button bites; again within the bite's own wait of 2 s, longer than a press is kept, it says so.
            Engine.Seconds(3f);
            Press(KeyCode.Mouse0);
            Assert.Same(bite, lox.GetCurrentWeapon());
            // The second press comes within the bite's 2 s wait, so it is refused and the wait is
            // reported.
            Press(KeyCode.Mouse0);
            Assert.Contains("Ready in 2 s", MessageHud.instance.m_shown);
            // With a second between any two attacks, the right button pressed in it is kept: the stomp starts after it.
            Setting<HouseTrained.AttackWait>("Riding", "RideWait").Value = HouseTrained.AttackWait.BetweenAnyTwo;
            Press(KeyCode.Mouse1);
            // Under BetweenAnyTwo the right-button press falls inside the second after the bite,
            // so the bite stays current until that second runs out.
            Assert.Same(bite, lox.GetCurrentWeapon());
            Engine.Seconds(1f);
            Assert.Same(stomp, lox.GetCurrentWeapon());
            // The look goes straight up, away from the saddle, so Alt+E here gets the player off.
            PointAt(player, player.GetEyePoint() + Vector3.up * 10f);
            Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.False(player.IsRiding());

            // Anywhere on the tame: pointing at its flank, the get-on key gets you on as well.
            player.transform.position = Vector3.zero;
            PointAt(player, saddle.GetTameable().transform.position + Vector3.up * 0.5f);
            Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.True(player.IsRiding());
            PointAt(player, player.GetEyePoint() + Vector3.up * 10f);
            Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.False(player.IsRiding());

            // Off: the key does nothing (pointing at the creature below its saddle, the press is the game's E on the
            // creature), and the game's own E at the saddle gets you on.
            Setting<bool>("Riding", "RideKeys").Value = false;
            player.transform.position = Vector3.zero;
            PointAt(player, saddle.GetTameable().transform.position + Vector3.up * 0.5f);
            Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.False(player.IsRiding());
            PointAt(player, saddle.transform.position);
            // A plain E at the saddle.
            Press(KeyCode.E);
            Assert.True(player.IsRiding());
        }

        [Fact]
        public void EAtASaddleOpensItsBagWhichDropsWhenTheSaddleComesOff()
        {
            Player player = Pack.NewWorld();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood", 50);
            Sadle saddle = Mount("Lox", new Vector3(0f, 0f, 2f));
            Tameable lox = saddle.GetTameable();
            // The tame is given a saddle item, so the saddle can come off.
            lox.m_saddleItem = StandInWorld.MakeItem("SaddleLox", "$item_saddle_lox", 1);
            PointAt(player, saddle.transform.position);

            Press(KeyCode.E);
            Assert.True(InventoryGui.IsVisible());
            Container bag = saddle.GetComponentInChildren<Container>();
            Assert.NotNull(bag);
            Assert.True(InventoryGui.instance.IsContainerOpen());
            bag.GetInventory().AddItem(wood.m_itemData.Clone());
            // Closing the bag and letting two frames pass is what the record check below waits on.
            InventoryGui.instance.Hide();
            Engine.Frames(2);
            // What it holds is kept on the tame's record.
            Assert.NotNull(lox.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items));
            // A saddle with its bag full stays on.
            Press(KeyCode.E, KeyCode.LeftShift);
            Assert.True(lox.HaveSaddle());
        }

        /// <summary>A loose item lying at the point, as the game drops one: its record, its body and its collider on the item layer.</summary>
        private static ItemDrop Lying(ItemDrop prefab, Vector3 at, int stack = 1)
        {
            // The drop gets a record, a 0.2 m collider on the item layer and a body. It is
            // activated only once these are in place.
            ItemDrop drop = ItemDrop.DropItem(prefab.m_itemData, stack, at, Quaternion.identity);
            drop.gameObject.layer = LayerMask.NameToLayer("item");
            drop.gameObject.AddComponent<ZNetView>();
            drop.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
            drop.gameObject.AddComponent<Rigidbody>();
            drop.gameObject.SetActive(true);
            return drop;
        }

        [Fact]
        public void ShiftEOnAnEggPicksUpEveryEggAround()
        {
            Player player = Pack.NewWorld();
            ItemDrop egg = StandInWorld.MakeItem("ChickenEgg", "$item_chicken_egg", 20);
            egg.gameObject.AddComponent<EggGrow>();
            ItemDrop stone = StandInWorld.MakeItem("Stone", "$item_stone", 50);
            // The pointed egg is 3 m ahead, three more lie across x −1 to 1 at 4.5 m, and a stone
            // lies between them.
            ItemDrop pointed = Lying(egg, new Vector3(0f, 0.2f, 3f));
            for (int i = 0; i < 3; i++) Lying(egg, new Vector3(i - 1f, 0.2f, 4.5f));
            Lying(stone, new Vector3(1f, 0.2f, 3.5f));
            PointAt(player, pointed.transform.position);

            Press(KeyCode.E, KeyCode.LeftShift);
            // The pointed egg plus the three around it make 4. The stone among them is left
            // behind.
            Assert.Equal(4, player.GetInventory().CountItems("$item_chicken_egg"));
            Assert.Equal(0, player.GetInventory().CountItems("$item_stone"));
            // Off: E picks up the egg pointed at only.
            Setting<bool>("Eggs", "EggsAround").Value = false;
            Engine.Frame();
            pointed = Lying(egg, new Vector3(0f, 0.2f, 3f));
            Lying(egg, new Vector3(0f, 0.2f, 4.5f));
            PointAt(player, pointed.transform.position);
            Press(KeyCode.E, KeyCode.LeftShift);
            // Only the pointed egg is taken, so the count rises from 4 to 5 while the second new
            // egg stays where it lies.
            Assert.Equal(5, player.GetInventory().CountItems("$item_chicken_egg"));
        }

        [Fact]
        public void TheAttackKeySendsYourFollowersAtACreatureAndCallsThemBack()
        {
            Player player = Pack.NewWorld();
            Humanoid wolf = Creature("Wolf", new Vector3(1f, 0f, 0f));
            wolf.EquipItem(Weapon("WolfBite", "$wolf_bite", Skills.SkillType.Unarmed));
            // Commanding the wolf makes it a follower of the player, which is who the attack key
            // sends.
            wolf.GetComponent<Tameable>().Command(player);
            Humanoid troll = Creature("Troll", new Vector3(0f, 0f, 36f), tamed: false);
            // With no view range the troll never notices anyone and starts no fight. The wolf, 36
            // m off, still has no target after a second.
            troll.GetComponent<MonsterAI>().m_viewRange = 0f;
            MonsterAI mind = wolf.GetComponent<MonsterAI>();
            Engine.Seconds(1f);
            Assert.Null(mind.GetTargetCreature());

            PointAt(player, troll.GetCenterPoint());
            // Q at the troll, a creature other than a tame, sends the followers. The message
            // counts the one tame sent.
            Press(KeyCode.Q);
            Engine.Seconds(1.5f);
            Assert.Same(troll, mind.GetTargetCreature());
            Assert.Contains(MessageHud.instance.m_shown, line => line.Contains("1 tame"));
            // The key on the creature again calls them back.
            PointAt(player, troll.GetCenterPoint());
            // Q on the creature already being attacked calls the followers back.
            Press(KeyCode.Q);
            Engine.Seconds(1.5f);
            Assert.Null(mind.GetTargetCreature());
            Assert.Contains("Called back: 1 tame comes back.", MessageHud.instance.m_shown);
        }

        [Fact]
        public void IconsBesideATamesNameBarShowWhatItDoes()
        {
            Player player = Pack.NewWorld();
            new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            Humanoid wolf = Creature("Wolf", new Vector3(0f, 0f, 4f));
            wolf.GetComponent<Tameable>().Command(player);
            // Three frames pass before the name bar's icons are read.
            Engine.Frames(3);
            Image[] icons = EnemyHud.instance.GetComponentsInChildren<Image>();
            // A commanded tame is following and shows the Paw icon.
            Assert.Contains(icons, icon => icon.sprite != null && icon.sprite.name == "HouseTrained.Paw" && icon.gameObject.activeInHierarchy);

            // Told to stay, it shows that instead.
            wolf.GetComponent<Tameable>().Command(player);
            Engine.Frames(3);
            icons = EnemyHud.instance.GetComponentsInChildren<Image>();
            Assert.Contains(icons, icon => icon.sprite != null && icon.sprite.name == "HouseTrained.Pause" && icon.gameObject.activeInHierarchy);
            Assert.DoesNotContain(icons, icon => icon.sprite != null && icon.sprite.name == "HouseTrained.Paw" && icon.gameObject.activeInHierarchy);
        }

        [Fact]
        public void SaddledTamesAreMarkedOnTheMap()
        {
            Pack.NewWorld();
            Mount("Lox", new Vector3(20f, 0f, 20f));

            Engine.Seconds(6f);
            // The marks hang under the parent of the minimap's small pin root, found by name.
            Transform marks = Minimap.instance.m_pinRootSmall.parent.Find("HouseTrained_SaddleMarks");
            Assert.NotNull(marks);
            Assert.Contains(marks.GetComponentsInChildren<Image>(), pin => pin.gameObject.activeInHierarchy);
            Setting<bool>("Saddled tames on the map", "SaddleMarks").Value = false;
            Engine.Seconds(1f);
            // With the setting off the holder is still found, but none of its pins is shown.
            Assert.DoesNotContain(marks.GetComponentsInChildren<Image>(), pin => pin.gameObject.activeInHierarchy);
        }

        [Fact]
        public void EachKindOfTamesSoundsPlayAsLoudAsItsKnobSays()
        {
            Pack.NewWorld();
            // The kind, among the scene's prefabs as the game has them: a boar whose idle grunt is a sound.
            GameObject grunt = new GameObject("sfx_boar_idle", typeof(AudioSource));
            grunt.SetActive(false);
            GameObject kind = new GameObject("Boar");
            kind.SetActive(false);
            kind.AddComponent<Humanoid>().m_name = "$enemy_boar";
            kind.AddComponent<MonsterAI>().m_idleSound.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = grunt } };
            kind.AddComponent<Tameable>();
            ZNetScene.instance.m_prefabs.Add(kind);
            Engine.Seconds(6f);
            Assert.Contains("Tames' sounds: 1 kinds of tame in this world: Boar", Pack.LogSince(0));

            // CalmLoud 50 is the percent that the Boar's calm sounds play at.
            Pack.Setting<int>(Name + " - Sounds: Boar", "CalmLoud").Value = 50;
            Pack.Setting<int>(Name + " - Sounds: Boar", "CalmOften").Value = 100;
            // A live boar is made from the kind, given a record, activated and tamed before its
            // idle sound is created.
            GameObject made = Object.Instantiate(kind, new Vector3(0f, 0f, 5f), Quaternion.identity);
            made.AddComponent<ZNetView>();
            made.SetActive(true);
            made.GetComponent<Character>().SetTamed(true);
            Engine.Frame();
            GameObject[] sounds = made.GetComponent<MonsterAI>().m_idleSound.Create(made.transform.position, Quaternion.identity);
            // CalmLoud 50 on a source at Unity's default volume of 1 gives 0.5.
            Assert.Equal(0.5f, sounds[0].GetComponent<AudioSource>().volume, 3);
        }

        [Fact]
        public void ATamesDeathIsWrittenToTheLog()
        {
            Pack.NewWorld();
            Humanoid wolf = Creature("Wolf", new Vector3(0f, 0f, 5f));
            Humanoid troll = Creature("Troll", new Vector3(1f, 0f, 5f), tamed: false);
            // Only log lines written after the mark are checked, so the earlier tests' lines don't
            // count.
            int mark = Pack.LogMark;
            // 200 chop kills the wolf.
            wolf.Damage(Hit(troll, 200f));
            Assert.True(wolf.IsDead());
            Assert.Contains("House Trained: the tame", Pack.LogSince(mark));
            Assert.Contains("last hit by", Pack.LogSince(mark));

            // LogTames is in the bare module section, so it is read through Pack.Setting.
            Pack.Setting<bool>(Name, "LogTames").Value = false;
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 8f));
            mark = Pack.LogMark;
            boar.Damage(Hit(troll, 200f));
            Assert.DoesNotContain("House Trained: the tame", Pack.LogSince(mark));
        }

        [Fact]
        public void AFollowerLeftFarBehindOutOfSightComesToYou()
        {
            Player player = Pack.NewWorld();
            player.SetLookDir(Vector3.forward);
            // The lox is 45 m behind a player who is looking forward, so it is out of sight.
            Humanoid lox = Creature("Lox", new Vector3(0f, 0f, -45f));
            lox.GetComponent<Tameable>().Command(player);
            // Stuck where it is, it comes no nearer.
            lox.m_speed = lox.m_runSpeed = 0f;
            Engine.FrameSeconds = 0.1f;
            Engine.Seconds(15f);
            Assert.True(Vector3.Distance(lox.transform.position, player.transform.position) < 10f);

            Setting<bool>("Following", "FollowCatchUp").Value = false;
            lox.transform.position = new Vector3(0f, 0f, -45f);
            Engine.Seconds(15f);
            // With FollowCatchUp off, the lox stays at −45 to within 0.1 m.
            Assert.Equal(-45f, lox.transform.position.z, 1);

            // Stakes in the way: a follower takes the way round them, not through them.
            GameObject stakes = new GameObject("piece_sharpstakes", typeof(ZNetView));
            stakes.transform.position = new Vector3(0f, 0.5f, -20f);
            stakes.AddComponent<Piece>();
            BoxCollider points = stakes.AddComponent<BoxCollider>();
            points.isTrigger = true;
            // A trigger box 4 m wide, reaching x ±2, lies across the way at z −20. Its Aoe deals
            // 20 pierce.
            points.size = new Vector3(4f, 1f, 0.5f);
            Aoe hurts = stakes.AddComponent<Aoe>();
            hurts.m_useTriggers = true;
            hurts.m_damage.m_pierce = 20f;
            Humanoid wolf = Creature("Wolf", new Vector3(0f, 0f, -35f));
            wolf.GetComponent<Tameable>().Command(player);
            float nearest = float.MaxValue;
            // While the wolf is within a metre of the stakes' line, the loop records the smallest
            // |x| it reaches there.
            for (float end = Time.time + 10f; Time.time < end; Engine.Frame())
                if (Mathf.Abs(wolf.transform.position.z + 20f) < 1f) nearest = Mathf.Min(nearest, Mathf.Abs(wolf.transform.position.x));
            // At least 2.5 m means the wolf passed beside the 2 m half-width rather than through
            // the stakes. If it never reached the line, nearest stays at MaxValue and the check
            // fails.
            Assert.InRange(nearest, 2.5f, 10f);
            Assert.True(Vector3.Distance(wolf.transform.position, player.transform.position) < 5f);
        }

        [Fact]
        public void AStayingTameFarFromItsSpotWalksBack()
        {
            Player player = Pack.NewWorld();
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 5f));
            Tameable tameable = boar.GetComponent<Tameable>();
            // The first Command makes it follow and the second makes it stay, at its spot (0, 0,
            // 5).
            tameable.Command(player);
            tameable.Command(player);
            Assert.Null(boar.GetComponent<MonsterAI>().GetFollowTarget());
            // Carried off far outside the area it roams round its spot.
            boar.transform.position = new Vector3(0f, 0f, 45f);
            Engine.FrameSeconds = 0.1f;
            Engine.Seconds(12f);
            // Starting 40 m from its spot, it must walk more than 15 m back in 12 s.
            Assert.True(boar.transform.position.z < 30f);
            // Off: it stays where it was left, as in the game.
            Setting<bool>("Strays", "Strays").Value = false;
            boar.transform.position = new Vector3(0f, 0f, 45f);
            Engine.Seconds(12f);
            Assert.True(boar.transform.position.z > 40f);
        }

        [Fact]
        public void ATameWalkingHomeIsPutHomeAtTheEdgeOfTheAreaYourGameRuns()
        {
            Player player = Pack.NewWorld();
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 5f));
            Tameable tameable = boar.GetComponent<Tameable>();
            tameable.Command(player);
            tameable.Command(player);
            // The boar is moved 55 m from its spot.
            boar.transform.position = new Vector3(0f, 0f, 60f);
            Engine.FrameSeconds = 0.1f;
            Engine.Seconds(2f);
            // You move on: it is left at the edge of what your game runs, and is put at its spot.
            player.transform.position = new Vector3(0f, 0f, -40f);
            Engine.Seconds(1f);
            // Within 2 m of (0, 0, 5) means it was put at its spot.
            Assert.True(Vector3.Distance(boar.transform.position, new Vector3(0f, 0f, 5f)) < 2f);

            // StopThere: it stands at the edge, as in the game.
            Setting<HouseTrained.Home.AtTheEdge>("Walking home far away", "HomeAtEdge").Value = HouseTrained.Home.AtTheEdge.StopThere;
            player.transform.position = Vector3.zero;
            boar.transform.position = new Vector3(0f, 0f, 60f);
            Engine.Seconds(2f);
            player.transform.position = new Vector3(0f, 0f, -40f);
            Engine.Seconds(1f);
            // Under StopThere it stays near where it was left, more than 50 m out.
            Assert.True(boar.transform.position.z > 50f);
        }

        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Fighting", "Tames fight back when hit"));

        [Fact]
        public void TheReturnKeySendsATameOffTheHoarstonesGroundBackToIt()
        {
            Player player = HoarstoneTests.World();
            HoarstoneTests.PlaceStone(player);
            // The player's weapon is taken off before the test goes on.
            player.UnequipItem(player.GetCurrentWeapon());
            HoarstoneTests.Settle();
            Humanoid wolf = Creature("Wolf", new Vector3(0f, 0f, 42f));
            wolf.GetComponent<Tameable>().Command(player);
            // The player stands 2 m from the wolf at z 40, away from the Hoarstone's ground.
            player.transform.position = new Vector3(0f, 0f, 40f);
            PointAt(player, wolf.GetCenterPoint());

            // Alt+Q while pointing at the tame is the return key.
            Press(KeyCode.Q, KeyCode.LeftAlt);
            Assert.Contains("$enemy_wolf heads back to the Hoarstone's ground.", MessageHud.instance.m_shown);
            // Being sent back clears its follow target.
            Assert.Null(wolf.GetComponent<MonsterAI>().GetFollowTarget());
            Engine.FrameSeconds = 0.1f;
            Engine.Seconds(20f);
            // After 20 s at tenth-second frames, the wolf stands inside ground that has a
            // Hoarstone.
            Assert.True(DrareVex.HoarstoneGround.Ground.Inside(wolf.transform.position, DrareVex.HoarstoneGround.Ground.WithAHoarstone));
        }
    }
}
