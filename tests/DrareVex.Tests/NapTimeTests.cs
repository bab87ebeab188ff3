using System.Linq;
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
            bed.m_owner = player.GetPlayerID();
            Engine.Frames(2);
            return bed;
        }

        /// <summary>The world's clock at that hour of the sky, a few days in.</summary>
        private static void SetHour(double hour)
        {
            double sky = hour / 24.0;
            double raw = sky < 0.25 ? sky * 0.6 : sky > 0.75 ? 0.85 + (sky - 0.75) * 0.6 : (sky - 0.25) / 0.5 * 0.7 + 0.15;
            ZNet.instance.m_netTime = 1200.0 * 3 + raw * 1200.0;
            Engine.Frame();
        }

        private static double Hour() => EnvMan.instance.GetDayFraction() * 24.0;

        private static bool Napping(Player player) => player.GetComponent<ZNetView>().GetZDO().GetBool("modprojects.naptime.nap");

        private static bool Said(string part) => MessageHud.instance.m_shown.Any(line => line.Contains(part));

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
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
            Assert.False(Napping(player));
            player.AttachStop();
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
    }
}
