/*
 * Checks World Settings as it sets the game's day, night, weather and wind lengths, both as a
 * client following a server and in a world the player runs. Joined and Answer play the server side
 * by feeding a hand-built package into the routed RPC receiver. Line reads back the status text
 * the module draws beside its Enabled switch. The lengths themselves are checked in seconds on
 * EnvMan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class WorldSettingsTests
    {
        private const string Section = "World Settings";
        /// <summary>
        /// Peer id of the server side; the hello must go to it and answers are received from it.
        /// </summary>
        private const long Server = 99L;

        private static ConfigEntry<T> Setting<T>(string key) => Pack.Setting<T>(Section, key);

        private static EnvMan Env => EnvMan.instance;

        /// <summary>The settings window: draws the Enabled switch with the drawer the module gave it.</summary>
        private sealed class Window : MonoBehaviour
        {
            private void OnGUI()
            {
                ConfigEntry<bool> enabled = Setting<bool>("Enabled");
                ModuleSettings.HintsOf(enabled).CustomDrawer(enabled);
            }
        }

        private static string Line()
        {
            // Each call adds a new window object; the drawn controls' texts are joined with " | ".
            new GameObject("SettingsWindow").AddComponent<Window>();
            Engine.Frame();
            return string.Join(" | ", IMGUI.Drawn.Select(control => control.Text));
        }

        /// <summary>The world entered as a client of a server, which answers the hello with World Settings (Server) and its day.</summary>
        private static void Joined(bool runs, params (string key, string value)[] pairs)
        {
            Pack.NewWorld();
            // Made a client with one server peer before any time passes, so the module sends its
            // hello to that peer during the following second.
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_peers.Add(new ZNetPeer(Server, true));
            Engine.Seconds(1f);
            Answer(runs, pairs);
        }

        private static void Answer(bool runs, params (string key, string value)[] pairs)
        {
            ZPackage answer = new ZPackage();
            // Layout: a format number, the pack's name, the module count, then per module its id,
            // version, whether it runs there and its key/value pairs; the friend test reads the
            // reply in the same order.
            answer.Write(1);
            answer.Write("telsalix's Server-Side QoL Pack 1.0.0");
            answer.Write(1);
            answer.Write("WorldSettingsServer");
            answer.Write("0.2.5");
            answer.Write(runs);
            answer.Write(pairs.Length);
            foreach ((string key, string value) in pairs)
            {
                answer.Write(key);
                answer.Write(value);
            }
            // Two frames after receiving let the module apply the answer.
            ZRoutedRpc.instance.Receive(Server, "modprojects.drarevex.serverpack", answer);
            Engine.Frames(2);
        }

        [Fact]
        public void WorldSettingsStartsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            ModuleHost host = Pack.Host(Section);
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("World Settings 0.2.5 is ready.", log);
            Assert.DoesNotContain("[Warning:World Settings]", log);
        }

        [Fact]
        public void OnAServerRunningItsServerHalfTheSkyFollowsTheServersDay()
        {
            Joined(true, ("day", "600"), ("night", "300"), ("weather", "120"));
            // Day 600 plus night 300 make the 900-second cycle, and weather 120 is used as is; the
            // status line gives them as 10, 5 and 2 minutes.
            Assert.Equal(900L, Env.m_dayLengthSec);
            Assert.Equal(120L, Env.m_environmentDuration);
            Assert.Contains("This server sets the day: your sky follows it (a day of 10 min, a night of 5 min and each weather 2 min; the wind the game's own).", Line());
            // The hello went to the server.
            Assert.Contains(ZRoutedRpc.instance.m_sent, sent => sent.Target == Server && sent.Method == "modprojects.serverpack.hello");

            // Its server half switched off there: the game's own again.
            Answer(false);
            // An answer with the server half off and no pairs puts back the game's 1200 and 20.
            Assert.Equal(1200L, Env.m_dayLengthSec);
            Assert.Equal(20L, Env.m_environmentDuration);
            Assert.Contains("This server doesn't set the day (it's off or missing there)", Line());
        }

        [Fact]
        public void InYourOwnWorldTheSettingsSetTheCycleOnceSettledAndFriendsAreServedIt()
        {
            Pack.NewWorld();
            Setting<float>("OwnDayMinutes").Value = 30f;
            Setting<float>("OwnNightMinutes").Value = 10f;
            Setting<float>("OwnWindMinutes").Value = 5f;
            // A change waits until it has stood still for a second.
            Engine.Seconds(0.5f);
            // After half a second the default 1200 still holds; a second later 30 plus 10 minutes
            // give 2400, and the 5-minute wind gives 300.
            Assert.Equal(1200L, Env.m_dayLengthSec);
            Assert.Contains("A change applies once it has stood still for a second.", Line());
            Engine.Seconds(1f);
            Assert.Equal(2400L, Env.m_dayLengthSec);
            Assert.Equal(300L, Env.m_windPeriodDuration);
            Assert.Contains("Your own world (your game runs it): a day of 30 min, a night of 10 min and the wind holding 5 min; the weather the game's own, by \"Your own world\" below.", Line());

            // A friend who joins with the pack is answered with it.
            ZNet.instance.m_peers.Add(new ZNetPeer(77L, false) { m_playerName = "Friend" });
            // A frame lets the module see the new peer before its hello arrives.
            Engine.Frame();
            ZPackage hello = new ZPackage();
            hello.Write(1);
            hello.Write("modprojects.friend.answer");
            hello.Write("Friend's pack 1.0");
            hello.Write(0);
            ZRoutedRpc.instance.Receive(77L, "modprojects.serverpack.hello", hello);
            // The reply is the last message sent to peer 77; reading it skips the format number
            // and the pack name first.
            ZPackage answer = (ZPackage)ZRoutedRpc.instance.m_sent.Last(each => each.Target == 77L).Parameters[0];
            answer.SetPos(0);
            answer.ReadInt();
            answer.ReadString();
            Dictionary<string, string> served = null;
            for (int modules = answer.ReadInt(); modules > 0; modules--)
            {
                string id = answer.ReadString();
                answer.ReadString();
                bool on = answer.ReadBool();
                Dictionary<string, string> read = new Dictionary<string, string>();
                for (int n = answer.ReadInt(); n > 0; n--) read[answer.ReadString()] = answer.ReadString();
                // Only the pairs of a running World Settings server module are kept.
                if (id == "WorldSettingsServer" && on) served = read;
            }
            // Minutes become seconds: 30 to 1800, 10 to 600 and the wind's 5 to 300; the weather,
            // left the game's own, is served as 0.
            Assert.Equal(new[] { "1800", "600", "0", "300" }, new[] { served["day"], served["night"], served["weather"], served["wind"] });

            // Switched off: the game's own at once.
            Setting<bool>("Enabled").Value = false;
            // Switched off, the defaults return on this one frame, with the wind back to 10.
            Engine.Frame();
            Assert.Equal(1200L, Env.m_dayLengthSec);
            Assert.Equal(10L, Env.m_windPeriodDuration);
            Assert.Contains("Switched off: the day, night, weather and wind are the game's own everywhere.", Line());
        }
    }
}
