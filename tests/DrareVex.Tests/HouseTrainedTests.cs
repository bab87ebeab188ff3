using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    /// <summary>House Trained's jobs, each from the plug-in's start, acting as the player and the game would.</summary>
    public class HouseTrainedTests
    {
        private const string Name = "House Trained";

        private static ConfigEntry<T> Setting<T>(string part, string key) => Pack.Setting<T>(Name + " - " + part, key);

        private static Humanoid Creature(string name, Vector3 at, bool tamed = true) => StandInWorld.MakeCreature(name, at, tamed);

        /// <summary>A weapon of that prefab, its attack of that kind and skill.</summary>
        private static ItemDrop.ItemData Weapon(string prefab, string sharedName, Skills.SkillType skill, Attack.AttackType type = Attack.AttackType.Horizontal)
        {
            ItemDrop.ItemData item = StandInWorld.MakeItem(prefab, sharedName, 1, ItemDrop.ItemData.ItemType.OneHandedWeapon).m_itemData.Clone();
            item.m_shared.m_skillType = skill;
            item.m_shared.m_attack = new Attack { m_attackType = type, m_damage = 10f, m_attackRange = 3f };
            return item;
        }

        private static HitData Hit(Character attacker, float damage, Skills.SkillType skill = Skills.SkillType.None)
        {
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
            string log = Pack.LogSince(0);
            Assert.Contains("House Trained 0.9.0 is ready.", log);
            Assert.DoesNotContain("Not found, so left out", log);
            Assert.DoesNotContain("[Warning:House Trained]", log);
            Assert.DoesNotContain("[Error:House Trained]", log);
        }

        [Fact]
        public void TamesSpareWhatPlayersBuiltButWildCreaturesDoNot()
        {
            Player player = Pack.NewWorld();
            GameObject wall = new GameObject("wood_wall", typeof(ZNetView));
            wall.AddComponent<Piece>().SetCreator(player.GetPlayerID());
            WearNTear wear = wall.AddComponent<WearNTear>();
            Humanoid wolf = Creature("Wolf", new Vector3(2f, 0f, 0f));
            Humanoid troll = Creature("Troll", new Vector3(3f, 0f, 0f), tamed: false);
            Engine.Frame();

            wear.Damage(Hit(wolf, 20f));
            Assert.Equal(100f, wear.m_health);
            wear.Damage(Hit(troll, 20f));
            Assert.Equal(80f, wear.m_health);
            // A share lets that much of a tame's hit land, worked out where it lands.
            Setting<int>("Tames spare buildings", "SpareShare").Value = 25;
            Engine.Frame();
            wear.Damage(Hit(wolf, 20f));
            Assert.Equal(75f, wear.m_health);
            Setting<bool>("Tames spare buildings", "SpareBuildings").Value = false;
            Engine.Frame();
            wear.Damage(Hit(wolf, 20f));
            Assert.Equal(55f, wear.m_health);
        }

        [Fact]
        public void AWildCreaturesAreaAttackHurtsTheCreaturesAroundItButNeverPlayers()
        {
            Pack.NewWorld();
            Humanoid troll = Creature("Troll", Vector3.zero, tamed: false);
            Humanoid greydwarf = Creature("Greydwarf", new Vector3(1f, 0f, 0f), tamed: false);
            troll.EquipItem(Weapon("TrollStomp", "$troll_stomp", Skills.SkillType.Clubs, Attack.AttackType.Area));
            Engine.Frame();

            Assert.True(troll.StartAttack(greydwarf, false));
            Assert.True(greydwarf.GetHealth() < 100f);

            // Off: the game's own attack, which spares the troll's friends.
            Setting<bool>("Friendly fire", "FriendlyFire").Value = false;
            Engine.Seconds(1f);
            float before = greydwarf.GetHealth();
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
            piglet.gameObject.AddComponent<Growup>();
            Humanoid boar = Creature("Boar", new Vector3(0f, 0f, 1f));
            Humanoid wild = Creature("Deer", new Vector3(-1f, 0f, 0f), tamed: false);
            Engine.Frame();

            player.StartAttack(piglet, false);
            Assert.Equal(100f, piglet.GetHealth());
            Assert.Equal(100f, knife.m_durability);
            player.StartAttack(wild, false);
            Assert.True(wild.GetHealth() < 100f);
            Assert.Equal(100f, knife.m_durability);

            // Kept with the Keep key while pointing at it: the knife does nothing to it either.
            player.SetLookDir(new Vector3(0f, -1f, 1f));
            Engine.Frame();
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.H);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(HouseTrained.Keep.Kept.IsKept(boar));
            player.StartAttack(boar, false);
            Assert.Equal(100f, boar.GetHealth());

            Setting<bool>("Butcher knife", "KnifeNoWear").Value = false;
            Engine.Frame();
            player.StartAttack(wild, false);
            Assert.True(knife.m_durability < 100f);
        }
    }
}
