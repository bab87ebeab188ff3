using System.Linq;
using PickMeNot;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class PickMeNotTests
    {
        private const string Section = "Pick Me Not";

        /// <summary>
        /// Set anew by each World call and read by Bush, which would throw on a null item before
        /// any World call; sharing it between tests is sound only because the assembly turns off
        /// parallel test runs.
        /// </summary>
        private static ItemDrop berries;

        /// <summary>A fresh world with a raspberry bush two steps in front of the player, who looks at it.</summary>
        private static Pickable World()
        {
            Pack.NewWorld();
            berries = StandInWorld.MakeItem("Raspberry", "$item_raspberries");
            // The three frames let the player's hover settle on the bush, so tests can read the
            // hover text straight after World.
            Pickable bush = Bush(new Vector3(0f, 0f, 2f));
            Engine.Frames(3);
            return bush;
        }

        private static Pickable Bush(Vector3 at)
        {
            GameObject go = new GameObject("RaspberryBush");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 1f);
            Pickable bush = go.AddComponent<Pickable>();
            bush.m_itemPrefab = berries.gameObject;
            // A long respawn time keeps a picked bush picked for the rest of a test.
            bush.m_respawnTimeMinutes = 300f;
            return bush;
        }

        /// <summary>
        /// The extra frame after releasing Left Alt keeps the modifier from still counting as held,
        /// so a later Use is a plain E press and not another lock toggle.
        /// </summary>
        private static void LockKey()
        {
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            Engine.Frame();
        }

        private static void Use()
        {
            Input.Press(KeyCode.E);
            Engine.Frames(2);
        }

        /// <summary>
        /// Null when nothing has been shown yet, since LastOrDefault is used.
        /// </summary>
        private static string Said => MessageHud.instance.m_shown.LastOrDefault();

        /// <summary>
        /// The lock state lives in this record, so tests read it here and can also write a lock
        /// into it directly, without the key.
        /// </summary>
        private static ZDO Record(Component thing) => thing.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void PickMeNotStartsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("[Info:Pick Me Not] Pick Me Not 0.1.2 is ready.", log);
            // A substring check over the whole log, so no line of the module may report a missing
            // part.
            Assert.DoesNotContain(":Pick Me Not] Not found", log);
        }

        [Fact]
        public void TheKeyLocksAndUnlocksThePlantPointedAt()
        {
            Pickable bush = World();
            LockKey();
            Assert.Equal("Locked: only you can unlock it.", Said);
            Assert.Equal((int)Unlocker.OnlyMe, Record(bush).GetInt("obtetia.pickmenot.lock"));
            Assert.Equal("tester", Record(bush).GetString("obtetia.pickmenot.lockbyname"));
            LockKey();
            Assert.Equal("Unlocked.", Said);
            Assert.Equal(0, Record(bush).GetInt("obtetia.pickmenot.lock"));

            // Another's lock stays, unless he let anyone unlock it, or the host unlocks anything.
            Record(bush).Set("obtetia.pickmenot.lock", (int)Unlocker.OnlyMe);
            // An owner id and name other than the local player's, so the local player is not the
            // locker and the key is refused.
            Record(bush).Set("obtetia.pickmenot.lockby", 99L);
            Record(bush).Set("obtetia.pickmenot.lockbyname", "Ada");
            LockKey();
            Assert.Equal("Only Ada can unlock it.", Said);
            // With this on, the same key press that was refused now unlocks another's lock.
            Pack.Setting<bool>(Section, "UnlockAnything").Value = true;
            LockKey();
            Assert.Equal("Unlocked.", Said);

            // A ward that doesn't let the player build keeps him from locking there.
            PrivateArea ward = new GameObject("Ward").AddComponent<PrivateArea>();
            // The ward stands two steps beyond the bush; its flash count shows the refusal reached
            // it once.
            ward.transform.position = new Vector3(0f, 0f, 4f);
            LockKey();
            Assert.Equal("You can't lock it: the ward here doesn't let you build.", Said);
            Assert.Equal(1, ward.m_flashes);
            Assert.Equal(0, Record(bush).GetInt("obtetia.pickmenot.lock"));
        }

        [Fact]
        public void ALockedPlantIsntPickedHereNorByAFriendWithoutTheMod()
        {
            Pickable bush = World();
            LockKey();
            Use();
            Assert.False(bush.GetPicked());
            Assert.Equal("Locked by you. Left Alt + E unlocks it.", Said);
            // A friend's game without the mod asks the plant's owner, which refuses too.
            bush.GetComponent<ZNetView>().Receive(77L, "RPC_Pick", 0);
            Assert.False(bush.GetPicked());
            // Unlocked, it picks as ever; and switched off, the mod keeps nothing.
            LockKey();
            Use();
            Assert.True(bush.GetPicked());
            Pickable other = Bush(new Vector3(2f, 0f, 0f));
            // Written straight into the record, so this bush is locked without any key press
            // before the mod is switched off.
            Record(other).Set("obtetia.pickmenot.lock", (int)Unlocker.OnlyMe);
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            other.Interact(Player.m_localPlayer, false, false);
            Assert.True(other.GetPicked());
        }

        [Fact]
        public void ALockedPlantIsntRemovedWithTheHammer()
        {
            Pickable bush = World();
            // A Piece makes the bush a target for the hammer's remove, pressed with the middle
            // mouse button.
            bush.gameObject.AddComponent<Piece>();
            Player player = Player.m_localPlayer;
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1));
            LockKey();
            Input.Press(KeyCode.Mouse2);
            Engine.Frames(2);
            Assert.True(bush != null);
            Assert.Equal("It's locked: unlock it before removing it.", Said);
            Pack.Setting<bool>(Section, "NoRemoving").Value = false;
            Input.Press(KeyCode.Mouse2);
            Engine.Frames(2);
            Assert.True(bush == null);
        }

        [Fact]
        public void ALockedPlantIsntRemovedWithPlantEverythingsCultivator() => Pack.InOwnGame(() =>
        {
            // The lambda captures nothing, so its process can rebuild it from the token; loading
            // the other mod before the pack changes only that process.
            Pack.Start(null, typeof(Advize_PlantEverything.Plugin));
            Pickable bush = World();
            bush.gameObject.AddComponent<Piece>();
            Player player = Player.m_localPlayer;
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1));
            LockKey();
            Input.Press(KeyCode.Mouse2);
            Engine.Frames(2);
            Assert.True(bush != null);
            Assert.Equal("It's locked: unlock it before removing it.", Said);
            // The second key press unlocks, so the next remove goes through.
            LockKey();
            Input.Press(KeyCode.Mouse2);
            Engine.Frames(2);
            Assert.True(bush == null);
        });

        [Fact]
        public void APlantPlantedStartsLockedAndItsLockGoesOnToWhatItGrowsInto()
        {
            World();
            Player player = Player.m_localPlayer;
            GameObject shelf = new GameObject("Prefabs");
            // The inactive parent keeps both templates out of play; the copies made below are
            // placed on their own, with no parent.
            shelf.SetActive(false);
            GameObject grown = new GameObject("Pickable_Carrot", typeof(ZNetView));
            grown.transform.SetParent(shelf.transform);
            grown.AddComponent<Pickable>().m_itemPrefab = berries.gameObject;
            GameObject seed = new GameObject("sapling_carrot", typeof(ZNetView));
            seed.transform.SetParent(shelf.transform);
            seed.AddComponent<Piece>();
            Plant plant = seed.AddComponent<Plant>();
            plant.m_grownPrefabs = new[] { grown };
            plant.m_growTime = 5f;

            // Planted while only listed plants start locked, and it is listed.
            Pack.Setting<StartLocking>(Section, "StartLocked").Value = StartLocking.Listed;
            Pack.Setting<string>(Section, "StartLockedList").Value = "sapling_carrot";
            GameObject planted = Object.Instantiate(seed, new Vector3(5f, 0f, 5f), Quaternion.identity);
            planted.GetComponent<Piece>().SetCreator(player.GetPlayerID());
            Assert.Equal((int)Unlocker.OnlyMe, Record(planted.transform).GetInt("obtetia.pickmenot.lock"));
            GameObject other = Object.Instantiate(seed, new Vector3(8f, 0f, 5f), Quaternion.identity);
            // The list is cleared after the second copy exists but before its creator is set, so
            // that copy stays unlocked. This shows the list is read when the creator is set, not
            // when the copy is made.
            Pack.Setting<string>(Section, "StartLockedList").Value = "";
            other.GetComponent<Piece>().SetCreator(player.GetPlayerID());
            Assert.Equal(0, Record(other.transform).GetInt("obtetia.pickmenot.lock"));

            // Six seconds outlast the five-second grow time, so the first copy has become a carrot
            // at the same spot, and it is found there by position.
            Engine.Seconds(6f);
            Pickable carrot = Object.FindObjectsOfType<Pickable>().Single(each => each.transform.position == new Vector3(5f, 0f, 5f));
            Assert.Equal((int)Unlocker.OnlyMe, Record(carrot).GetInt("obtetia.pickmenot.lock"));
            Assert.Equal("tester", Record(carrot).GetString("obtetia.pickmenot.lockbyname"));
        }

        [Fact]
        public void TheHoverTextSaysWhoLockedItAndTheKey()
        {
            World();
            // With no key hint, only the game's own name and pick line show.
            Assert.Equal("$item_raspberries\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup", Hud.instance.m_hoverName.text);
            Pack.Setting<bool>(Section, "ShowKeyHint").Value = true;
            Engine.Frame();
            Assert.EndsWith("[<color=yellow><b>Left Alt + E</b></color>] Lock", Hud.instance.m_hoverName.text);
            LockKey();
            // The game's pick line goes; who locked it, and the key to unlock, show.
            Assert.Equal("$item_raspberries\n<color=#FF9E1F>Locked</color> by you\n[<color=yellow><b>Left Alt + E</b></color>] Unlock", Hud.instance.m_hoverName.text);
            Pack.Setting<bool>(Section, "ShowWho").Value = false;
            Engine.Frame();
            // With the name hidden, the Locked line ends before "by you".
            Assert.StartsWith("$item_raspberries\n<color=#FF9E1F>Locked</color>\n", Hud.instance.m_hoverName.text);
        }

        [Fact]
        public void PadlocksShowOverLockedPlantsWhileTheModifierIsHeld()
        {
            World();
            GameObject eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<Camera>();
            // The camera stands behind and above the player so the bush is in view for the padlock
            // drawing.
            eye.transform.position = new Vector3(0f, 1.5f, -3f);
            LockKey();
            Engine.Frame();
            Assert.DoesNotContain(IMGUI.Drawn, control => control.Kind == "Texture" && control.Text == "PickMeNot_Padlock");
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frames(2);
            // Exactly one padlock, for the one locked bush, once the modifier has been held for
            // two frames.
            Assert.Single(IMGUI.Drawn, control => control.Kind == "Texture" && control.Text == "PickMeNot_Padlock");
            Pack.Setting<PadlockShow>(Section, "Padlocks").Value = PadlockShow.Never;
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            // Left Alt is still held through the frames run after the setting change, so this
            // checks the Never setting and not the release.
            Assert.DoesNotContain(IMGUI.Drawn, control => control.Kind == "Texture" && control.Text == "PickMeNot_Padlock");
        }
    }
}
