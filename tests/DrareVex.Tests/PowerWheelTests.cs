/*
 * Tests for the Power Wheel module, which puts the forsaken powers on a radial menu opened by
 * holding the power key. NewWorld adds seven powers to the object database, each with a 1200 s
 * cooldown, so a use shows up as that cooldown. HoldOpen holds F past the tap-or-hold wait.
 * Element finds a power's wheel entry by its "PowerWheel_" name, and PointAt moves the pointer
 * onto it. The tests drive keys and frames through Input and Engine, then check the wheel's state,
 * the player's power and cooldown, messages, and the log.
 */
using System.Linq;
using DrareVex.Kit;
using PowerWheel;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Xunit;

namespace DrareVex.Tests
{
    public class PowerWheelTests
    {
        /// <summary>
        /// Each name becomes a power id with the "GP_" prefix, which SetGuardianPower, Element and
        /// the assertions all use.
        /// </summary>
        private static readonly string[] Bosses = { "Eikthyr", "TheElder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };

        private static RadialBase Radial => Hud.instance.m_radialMenu;

        /// <summary>A fresh world whose object database holds the game's seven forsaken powers.</summary>
        private static Player NewWorld()
        {
            Player player = Pack.NewWorld();
            foreach (string boss in Bosses)
            {
                StatusEffect power = ScriptableObject.CreateInstance<StatusEffect>();
                power.name = "GP_" + boss;
                power.m_name = boss;
                power.m_tooltip = boss + "'s blessing";
                // A used power shows as this cooldown, while 0 means it was not used.
                power.m_cooldown = 1200f;
                power.m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), Vector2.zero);
                ObjectDB.instance.m_StatusEffects.Add(power);
            }
            return player;
        }

        /// <summary>Holds F until the wheel opens.</summary>
        private static void HoldOpen()
        {
            Input.Hold(KeyCode.F);
            // Half a second outlasts the 0.33 s the module waits to tell a tap from a hold, so the
            // wheel is open when this returns.
            Engine.Seconds(0.5f);
        }

        /// <summary>
        /// First throws when no open wheel entry has the name, so asking for a power that isn't
        /// shown fails.
        /// </summary>
        private static RadialMenuElement Element(string power)
            => Engine.Objects.Select(go => go.GetComponent<RadialMenuElement>()).First(e => e != null && e.name == "PowerWheel_" + power);

        /// <summary>Moves the pointer onto the power's icon, for the next frame.</summary>
        private static void PointAt(string power) => Input.MoveMouse(Element(power).ElementTransform.position);

        [Fact]
        public void AfterTheStartPowerWheelIsActiveWithNoMissingPart()
        {
            NewWorld();
            ModuleHost host = Pack.Host("PowerWheel");
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            // Only log lines tagged with this module are kept, so other modules' warnings can't
            // fail the test.
            string log = string.Join("\n", Pack.LogSince(0).Split('\n').Where(line => line.Contains(":PowerWheel]")));
            Assert.Contains("PowerWheel 0.3.0 is ready.", log);
            Assert.DoesNotContain("Not found", log);
            Assert.DoesNotContain("is off", log);
        }

        [Fact]
        public void TappingFUsesThePowerAndHoldingItOpensTheWheel()
        {
            Player player = NewWorld();
            player.SetGuardianPower("GP_Eikthyr");
            // The press is taken from the game; the tap uses the power as F is let go.
            Input.Press(KeyCode.F);
            Engine.Frame();
            // Right after the press the cooldown is still 0, because the press is kept from the
            // game.
            Assert.Equal(0f, player.m_guardianPowerCooldown);
            Engine.Frame();
            // One frame later the key counts as let go, and the tap has used the power.
            Assert.Equal(1200f, player.m_guardianPowerCooldown, 0);

            player.m_guardianPowerCooldown = 0f;
            HoldOpen();
            Assert.True(Hud.InRadial());
            // Holding opens the wheel and never uses the power.
            Assert.Equal(0f, player.m_guardianPowerCooldown);
            Assert.Equal("Forsaken powers", Radial.CurrentConfig.LocalizedName);
            // The wheel opens with the power already set on the character as its selected entry.
            Assert.Same(Element("GP_Eikthyr"), Radial.Selected);

            // Switched off, the wheel closes and F is the game's again: it uses the power as it goes down.
            Pack.Setting<bool>("PowerWheel", "Enabled").Value = false;
            Engine.Frame();
            // Switching the module off closes the open wheel on the next frame.
            Assert.False(Hud.InRadial());
            Input.Release(KeyCode.F);
            Engine.Frame();
            Input.Press(KeyCode.F);
            Engine.Frame();
            // Once F is let go and pressed again, the game uses the power on its own, as the key
            // goes down.
            Assert.Equal(1200f, player.m_guardianPowerCooldown, 0);
        }

        [Fact]
        public void TheWheelPicksByReleaseOrClickAndSaysSo()
        {
            Player player = NewWorld();
            player.SetGuardianPower("GP_Eikthyr");
            // Giving the player this unique key unlocks TheElder, so the wheel will pick it.
            player.AddUniqueKey("GP_TheElder");

            // Letting go of F on a power picks it, without using it.
            HoldOpen();
            PointAt("GP_TheElder");
            Engine.Frame();
            Input.Release(KeyCode.F);
            Engine.Frames(2);
            Assert.False(Hud.InRadial());
            Assert.Equal("GP_TheElder", player.GetGuardianPowerName());
            // Picking by release leaves the cooldown at 0.
            Assert.Equal(0f, player.m_guardianPowerCooldown);
            // The message goes through MessageHud's shown list by default.
            Assert.Equal("Power selected: TheElder", MessageHud.instance.m_shown.Last());

            // A left click picks and uses, as its setting says, and the message goes top left.
            Pack.Setting<LeftClickChoice>("PowerWheel", "LeftClick").Value = LeftClickChoice.PicksAndUses;
            Pack.Setting<MessageChoice>("PowerWheel", "Message").Value = MessageChoice.TopLeft;
            HoldOpen();
            PointAt("GP_Eikthyr");
            Engine.Frame();
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            Assert.False(Hud.InRadial());
            Assert.Equal("GP_Eikthyr", player.GetGuardianPowerName());
            // A left click here both picks and uses, so the cooldown is set.
            Assert.Equal(1200f, player.m_guardianPowerCooldown, 0);
            // Set to top left, the message is written to the HUD's message text.
            Assert.Equal("Power selected: Eikthyr", MessageHud.instance.m_messageText.text);

            // With the key still held after the click, letting it go opens nothing and uses nothing more.
            Input.Release(KeyCode.F);
            Engine.Frames(2);
            // The click already closed the wheel, so the release afterwards neither opens it again
            // nor uses the power.
            Assert.False(Hud.InRadial());
        }

        [Fact]
        public void TheWheelShowsTheCooldownNamesAndWhatAPowerDoes()
        {
            Player player = NewWorld();
            player.SetGuardianPower("GP_Eikthyr");
            player.m_guardianPowerCooldown = 90f;
            Pack.Setting<NamesChoice>("PowerWheel", "Names").Value = NamesChoice.Always;
            Pack.Setting<bool>("PowerWheel", "ShowWhatItDoes").Value = true;
            HoldOpen();

            RadialMenuElement eikthyr = Element("GP_Eikthyr");
            TMPro.TMP_Text centre = Radial.m_elementInfo.m_subTitle;
            string first = centre.text;
            // The power's subtitle is the game's time string for the 90 s left.
            Assert.Equal(StatusEffect.GetTimeString(player.m_guardianPowerCooldown), eikthyr.SubTitle);
            // The centre counts down with the pointer resting on the power.
            Engine.Seconds(2f);
            Assert.NotEqual(first, centre.text);
            // Two seconds later the centre text has changed and still matches the entry's
            // subtitle, so the centre follows the countdown.
            Assert.Equal(eikthyr.SubTitle, centre.text);

            Assert.Equal("Eikthyr", eikthyr.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Single(t => t.name == "PowerWheel_Name").text);
            // Moder is locked, and its entry has no name label even with names always shown.
            Assert.Empty(Element("GP_Moder").GetComponentsInChildren<TMPro.TextMeshProUGUI>());
            GameObject panel = Radial.transform.Find("PowerWheel_Description").gameObject;
            Assert.True(panel.activeSelf);
            // The description panel shows the name in orange over the tooltip.
            Assert.Equal("<color=orange>Eikthyr</color>\nEikthyr's blessing", panel.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        }

        [Fact]
        public void UnearnedPowersAreLockedAndLookIt()
        {
            Player player = NewWorld();
            player.SetGuardianPower("GP_Eikthyr");

            // At first a locked power is a padlock with no name, and a click on it is refused.
            HoldOpen();
            RadialMenuElement moder = Element("GP_Moder");
            Assert.Equal("Locked", moder.Name);
            Assert.Equal("Its trophy isn't on its stone yet", moder.SubTitle);
            // The icon's texture width is checked against 24 * 4.
            Assert.Equal(24 * 4, moder.Icon.sprite.texture.width);
            PointAt("GP_Moder");
            Engine.Frame();
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            // A click on a locked power is refused: the wheel stays open and the set power is
            // unchanged.
            Assert.True(Hud.InRadial());
            Assert.Equal("GP_Eikthyr", player.GetGuardianPowerName());
            Assert.Equal("This power is locked: place its boss's trophy on its stone first", MessageHud.instance.m_shown.Last());
            Input.Press(KeyCode.Mouse1);
            Input.Release(KeyCode.F);
            // A right click and then letting go of F closes the wheel without picking.
            Engine.Frames(2);
            Assert.False(Hud.InRadial());

            // Dimmed with a padlock, the locked power keeps its icon and name.
            Pack.Setting<LockedLookChoice>("PowerWheel", "LockedLook").Value = LockedLookChoice.DimmedWithPadlock;
            HoldOpen();
            moder = Element("GP_Moder");
            Assert.Equal("Moder", moder.Name);
            // Dimmed means a CanvasGroup at 0.35 alpha on the icon, with a padlock image beside
            // it.
            Assert.Equal(0.35f, moder.Icon.GetComponent<CanvasGroup>().alpha);
            Assert.NotNull(moder.transform.Find("PowerWheel_Padlock").GetComponent<Image>().sprite);
            Input.Release(KeyCode.F);
            // The wheel is closed before the next settings change, so the following HoldOpen opens
            // it afresh.
            Engine.Frames(2);

            // A boss beaten counts under BossBeatenInWorld; EarnedOnly shows only what is earned.
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            Pack.Setting<EarnedChoice>("PowerWheel", "Earned").Value = EarnedChoice.BossBeatenInWorld;
            Pack.Setting<ShowChoice>("PowerWheel", "WhichPowers").Value = ShowChoice.EarnedOnly;
            HoldOpen();
            string[] shown = Engine.Objects.Where(go => go.name.StartsWith("PowerWheel_GP_")).Select(go => go.name).ToArray();
            // With the dragon beaten in the world, Moder is earned, and earned-only shows just it
            // and Eikthyr, in that order.
            Assert.Equal(new[] { "PowerWheel_GP_Eikthyr", "PowerWheel_GP_Moder" }, shown);
            // An earned power isn't dimmed, so its icon has no CanvasGroup.
            Assert.Null(Element("GP_Moder").Icon.GetComponent<CanvasGroup>());
        }

        [Fact]
        public void ATrophyOnItsStoneIsRecordedForTheWorldOnTheCharacter()
        {
            Player player = NewWorld();
            ItemStand stand = new GameObject("BossStone_Bonemass").AddComponent<ItemStand>();
            stand.m_guardianPower = ObjectDB.instance.GetStatusEffect("GP_Bonemass".GetStableHashCode());
            stand.gameObject.AddComponent<BossStone>().m_itemStand = stand;
            // Using the stand records the trophy through the module's BossStone hook.
            stand.UseItem(player, new ItemDrop.ItemData());
            Engine.Frame();
            long world = ZNet.instance.GetWorld().m_uid;
            // The key is tied to the world's uid, so the record belongs to this world only.
            Assert.Equal("GP_Bonemass", player.m_customData["PowerWheel_TrophiesOnStones_" + world]);

            HoldOpen();
            Assert.Equal("Bonemass", Element("GP_Bonemass").Name);
            Input.Release(KeyCode.F);
            Engine.Frames(2);

            // In another world the trophy hasn't been seen.
            ZNet.instance.m_world = new World("Another world", world + 1000);
            HoldOpen();
            Assert.Equal("Locked", Element("GP_Bonemass").Name);
        }

        [Fact]
        public void TheGamesDropHintsAreHiddenUnderTheWheel()
        {
            NewWorld();
            HoldOpen();
            // While the wheel is open the throw hint is off, both the flag and the hint's object.
            Assert.False(Radial.ShowThrowHint);
            Assert.False(Radial.m_throwHint.activeSelf);
            // A right click and then letting go of F closes the wheel without a pick.
            Input.Press(KeyCode.Mouse1);
            Input.Release(KeyCode.F);
            Engine.Frames(2);

            // The game's own pages keep them.
            Radial.Open(ScriptableObject.CreateInstance<OpenRadialConfig>(), null);
            Engine.Frame();
            Assert.True(Radial.m_throwHint.activeSelf);
        }

        [Fact]
        public void TheKeyLogSaysWhatItSeesAndWarnsWhenItsPatchStopsRunning()
        {
            Player player = NewWorld();
            // The mark makes LogSince return only what was logged from here on.
            int mark = Pack.LogMark;
            Pack.Setting<bool>("PowerWheel", "LogKeys").Value = true;
            Input.Press(KeyCode.F);
            Engine.Frames(3);
            string log = Pack.LogSince(mark);
            Assert.Contains("The key log is on. Key: the game's power key (<Keyboard>/f)", log);
            Assert.Contains("It sees your character's frames (its patch on Player.Update runs", log);
            Assert.Contains("The game's power key (<Keyboard>/f) went down: waiting 0.33 s to tell a tap from a hold", log);
            // The press and its release a frame later come to 0.02 s, well under the wait, so it
            // counts as a tap.
            Assert.Contains("The game's power key (<Keyboard>/f) let go after 0.02 s: a tap, so it uses the power", log);

            // The character's frames go on without the patch: a warning with the patch's owners, once.
            player.enabled = false;
            // Six seconds outlasts the 5 s the warning waits for.
            Engine.Seconds(6f);
            log = Pack.LogSince(mark);
            Assert.Contains("Its patch on Player.Update hasn't run for 5 s with your character in the world", log);
            Assert.Contains("prefix PowerWheel.PlayerUpdatePatch.Prefix by obtetia.drarevex.powerwheel", log);
            player.enabled = true;
            Engine.Frame();
            // Re-enabling the player lets the patch run again, and that return is logged.
            Assert.Contains("Its patch on Player.Update runs again.", Pack.LogSince(mark));
        }
    }
}
