/*
 * Puts the player in a fresh world at a chosen hour of the sky with his own bed. He lies down
 * through the bed's Interact, and the test checks the nap flag on his network object, the clock,
 * the messages, and the text the settings window would draw. SetHour turns an hour into the
 * network time, and World runs frames after it so the module sees the new hour and the owned bed
 * before the test acts. Line draws the module's Enabled switch through a short-lived
 * settings-window object for one frame and joins every IMGUI control's text.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;
using DrareVex.Naps;
using NapTime;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class NapTimeTests
    {
        private const string Section = "Nap Time";

        /// <summary>A fresh world at that hour of the sky, with the player's own bed beside him.</summary>
        private static Bed World(double hour, out Player player)
        {
            player = Pack.NewWorld();
            SetHour(hour);
            Bed bed = new GameObject("bed").AddComponent<Bed>();
            // The bed's owner is set to the player's ID, making it his own bed.
            bed.m_owner = player.GetPlayerID();
            // Two frames let the module see the bed and the hour before the test uses them.
            Engine.Frames(2);
            return bed;
        }

        /// <summary>The world's clock at that hour of the sky, a few days in.</summary>
        private static void SetHour(double hour)
        {
            double sky = hour / 24.0;
            // The three pieces meet at 0.25 → 0.15 and 0.75 → 0.85, so the hours before 6:00 fill
            // the first 0.15 of the raw fraction, daytime fills 0.15–0.85, and the hours after
            // 18:00 fill the last 0.15. At 10:00, sky = 0.4167 gives (0.1667 / 0.5) × 0.7 + 0.15 ≈
            // 0.383.
            double raw = sky < 0.25 ? sky * 0.6 : sky > 0.75 ? 0.85 + (sky - 0.75) * 0.6 : (sky - 0.25) / 0.5 * 0.7 + 0.15;
            // Three whole 1200-second days come first, so 10:00 sets the time to 3600 + 0.383 ×
            // 1200 ≈ 4060 seconds.
            ZNet.instance.m_netTime = 1200.0 * 3 + raw * 1200.0;
            Engine.Frame();
        }

        /// <summary>
        /// Turns the environment's day fraction back into hours on the same 0–24 scale SetHour was
        /// given.
        /// </summary>
        private static double Hour() => EnvMan.instance.GetDayFraction() * 24.0;

        /// <summary>
        /// The nap flag is read from the player's ZDO under this key, so it reflects the synced
        /// state rather than any module field.
        /// </summary>
        private static bool Napping(Player player) => player.GetComponent<ZNetView>().GetZDO().GetBool("modprojects.naptime.nap");

        /// <summary>
        /// Matches any part of any message the HUD has shown, not just the latest.
        /// </summary>
        private static bool Said(string part) => MessageHud.instance.m_shown.Any(line => line.Contains(part));

        /// <summary>The settings window, drawing one module's Enabled switch with the drawer the module gave it.</summary>
        private sealed class Window : MonoBehaviour
        {
            /// <summary>
            /// Static so that OnGUI, which Unity calls with no arguments, can reach the entry the
            /// test chose.
            /// </summary>
            internal static ConfigEntryBase Shown;
            /// <summary>
            /// Uses the drawer the module put in the entry's hints, so the text tested is what the
            /// settings window would draw.
            /// </summary>
            private void OnGUI() => ModuleSettings.HintsOf(Shown).CustomDrawer(Shown);
        }

        /// <summary>What the settings window shows under the module's Enabled switch.</summary>
        private static string Line(string section)
        {
            Window.Shown = Pack.Setting<bool>(section, "Enabled");
            GameObject window = new GameObject("SettingsWindow");
            window.AddComponent<Window>();
            // One frame lets OnGUI run and fill IMGUI.Drawn. Destroying the object after that
            // keeps it from drawing in later frames.
            Engine.Frame();
            Object.Destroy(window);
            // Every drawn control's text is joined with " | ", so asserts can look for a sentence
            // anywhere under the switch.
            return string.Join(" | ", IMGUI.Drawn.Select(control => control.Text));
        }

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            // Only log lines tagged with this module's section are kept, so other modules'
            // warnings don't fail this test.
            string[] own = Pack.LogSince(0).Split('\n').Where(line => line.Contains(":" + Section + "]")).ToArray();
            Assert.Contains(own, line => line.Contains("is ready"));
            Assert.DoesNotContain(own, line => line.Contains("Warning") || line.Contains("Error"));
        }

        [Fact]
        public void LyingDownByDayNapsUntilDuskAndSaysGoodEvening()
        {
            Bed bed = World(10.0, out Player player);
            Assert.True(bed.Interact(player, false, false));
            Assert.True(player.InBed());
            Assert.True(Napping(player));
            // Twenty seconds of game time starting at 10:00 must bring the player out of bed. The
            // 17.9–18.5 window allows the nap to end just past 18:00.
            Engine.Seconds(20f);
            Assert.False(player.InBed());
            Assert.InRange(Hour(), 17.9, 18.5);
            Assert.True(Said("Good evening"));
        }

        [Fact]
        public void InTheAfternoonTheSecondKeyNapsAndPlainESleeps()
        {
            Bed bed = World(15.0, out Player player);
            Assert.Contains("Left Alt + E", bed.GetHoverText());
            Assert.True(bed.Interact(player, false, false));
            // A plain E in the afternoon puts him to bed the game's way, with no nap flag.
            // AttachStop gets him up before the second try.
            Assert.False(Napping(player));
            player.AttachStop();
            // Alt and E are held across a frame so the module sees the combination down when
            // Interact is called.
            Input.Hold(KeyCode.LeftAlt);
            Input.Hold(KeyCode.E);
            Engine.Frame();
            Assert.True(bed.Interact(player, false, false));
            Input.Release(KeyCode.E);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(Napping(player));
        }

        [Fact]
        public void TheBedOpensInTheAfternoonOnlyWithItsSettingAndTheOwnWorldsNaps()
        {
            Bed bed = World(15.0, out Player player);
            // Each change is followed by two frames so the module applies it before the bed is
            // used.
            Pack.Setting<bool>(Section, "AnyTime").Value = false;
            Engine.Frames(2);
            Assert.False(bed.Interact(player, false, false));
            Assert.True(Said("$msg_cantsleep"));
            Pack.Setting<bool>(Section, "AnyTime").Value = true;
            Engine.Frames(2);
            Assert.True(bed.Interact(player, false, false));
            player.AttachStop();

            // Naps off in your own world: there are no rules to nap by, and the game's night rule stands.
            Pack.Setting<bool>(Section, "OwnWorldNaps").Value = false;
            Engine.Frames(2);
            Assert.False(bed.Interact(player, false, false));
        }

        [Fact]
        public void TheLineUnderTheSwitchSaysWhetherYouCanNapInYourOwnWorld()
        {
            World(10.0, out _);
            // With the defaults at 10:00, the own-world nap window is 6:00 until 18:00.
            Assert.Contains("Your own world (your game runs it): you can nap here (from 6:00 until 18:00), by \"Your own world\" below."
                + " Friends who join with the pack can too.", Line(Section));
            // Naps starting at 12 and the afternoon sent on to the next morning leave no hour for
            // a nap. The line then says the bed is the game's own, even at 10:00.
            Pack.Setting<float>(Section, "OwnNapFrom").Value = 12f;
            Pack.Setting<AfternoonRule>(Section, "OwnAfternoon").Value = AfternoonRule.NextMorning;
            Assert.Contains("Your own world: the hours and the afternoon below allow no nap, so your bed is the game's own here.", Line(Section));
            Pack.Setting<bool>(Section, "OwnWorldNaps").Value = false;
            // With OwnWorldNaps off, the text names that switch as the reason instead of the
            // hours.
            Assert.Contains("\"Naps in your own world\" below is off, so your bed is the game's own here.", Line(Section));
        }

        [Fact]
        public void HostingBesideTheServerHalfTheBedFollowsItsNapTimeServer()
        {
            Pack.InOwnGame(() =>
            {
                // Starts the server-side pack's plug-in with this pack, so both halves of the bed
                // logic run in one game.
                Pack.Start(null, typeof(ServerSideQoLPack.Plugin));
                Bed bed = World(11.0, out Player player);
                // The server half's config is reached through the chainloader by its GUID.
                // BoxedValue sets entries without this assembly knowing their types.
                ConfigFile half = Chainloader.PluginInfos["obtetia.serversideqolpack"].Instance.Config;
                half["Nap Time (Server)", "NapUntil"].BoxedValue = 14f;
                // "Your own world" would allow no nap at eleven; the server half's hours do.
                Pack.Setting<float>(Section, "OwnNapFrom").Value = 12f;
                Engine.Frames(2);
                Assert.Contains("its Nap Time (Server) runs the naps (from 6:00 until 14:00) by its own settings", Line(Section));
                Assert.True(bed.Interact(player, false, false));
                Assert.True(Napping(player));
                player.AttachStop();

                // Its Nap Time (Server) off: the game's own bed, which takes nobody in the morning.
                half["Nap Time (Server)", "Enabled"].BoxedValue = false;
                Engine.Frames(2);
                Assert.Contains("with its Nap Time (Server) off, so your bed is the game's own", Line(Section));
                // At 11:00 the game's own bed turns the player away.
                Assert.False(bed.Interact(player, false, false));

                // World Settings leaves the day to its World Settings (Server), not to "Your own world".
                Pack.Setting<float>("World Settings", "OwnDayMinutes").Value = 30f;
                Engine.Seconds(1.5f);
                // After a second and a half the day length is still 1200 seconds, the length
                // SetHour assumes. The own-world 30-minute setting has no effect while the server
                // half runs.
                Assert.Equal(1200L, EnvMan.instance.m_dayLengthSec);
                Assert.Contains("telsalix's Server-Side QoL Pack 1.0.0 is in your game and decides here: the day follows its World Settings (Server)", Line("World Settings"));
            });
        }
    }
}
