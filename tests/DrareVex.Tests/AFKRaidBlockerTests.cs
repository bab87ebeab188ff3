using System.Collections.Generic;
using AFKRaidBlocker;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class AFKRaidBlockerTests
    {
        private const string Section = "AFK Raid Blocker";

        /// <summary>A fresh world, away after one minute idle, with frames of half a second.</summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            Pack.Setting<int>(Section, "AwayAfterMinutes").Value = 1;
            Engine.FrameSeconds = 0.5f;
            return player;
        }

        [Fact]
        public void IdleMinutesMakeYouAwayAndAKeyOrMovingBringsYouBack()
        {
            World();
            Assert.True(Pack.Host(Section).Active);
            Engine.Seconds(50f);
            Assert.False(Away.HoldsOff);
            // A key press restarts the minutes while input counts.
            Input.Press(KeyCode.M);
            Engine.Seconds(30f);
            Assert.False(Away.HoldsOff);
            Engine.Seconds(35f);
            Assert.True(Away.HoldsOff);
            // With movement only counting, a key doesn't bring you back, but walking does.
            Pack.Setting<InputCounts>(Section, "InputCounts").Value = InputCounts.MovementOnly;
            Input.Press(KeyCode.M);
            Engine.Frames(2);
            Assert.True(Away.HoldsOff);
            Input.Press(KeyCode.W);
            Engine.Frames(2);
            Assert.False(Away.HoldsOff);
        }

        [Fact]
        public void SeatsThatCountMakeYouAwayAtOnce()
        {
            Player player = World();
            // An emote in the list, held.
            player.StartEmote("sit", false);
            Engine.Frames(2);
            Assert.True(Away.HoldsOff);
            Input.Press(KeyCode.W);
            Engine.Frames(2);
            Assert.False(Away.HoldsOff);

            // A chair counts while its setting is on.
            Chair chair = new GameObject("chair").AddComponent<Chair>();
            chair.Interact(player, false, false);
            Engine.Frames(2);
            Assert.True(Away.HoldsOff);
            Pack.Setting<bool>(Section, "ChairsCount").Value = false;
            Engine.Frames(2);
            Assert.False(Away.HoldsOff);
            player.AttachStop();

            // A bed.
            new GameObject("bed").AddComponent<Bed>().Interact(player, false, false);
            Engine.Frames(2);
            Assert.True(Away.HoldsOff);
            player.AttachStop();
            Engine.Frames(2);
            Assert.False(Away.HoldsOff);
        }

        [Fact]
        public void ShipSeatsHelmAndSaddleCountOnlyWhileStill()
        {
            Player player = World();
            Ship ship = new GameObject("ship").AddComponent<Ship>();
            ShipControlls helm = new GameObject("helm").AddComponent<ShipControlls>();
            helm.m_ship = ship;
            Pack.Setting<bool>(Section, "HelmCounts").Value = true;
            helm.Interact(player, false, false);
            ship.m_speed = Ship.Speed.Half;
            Engine.Seconds(70f);
            // Steering a ship under way keeps you there, however long.
            Assert.False(Away.HoldsOff);
            ship.m_speed = Ship.Speed.Stop;
            Engine.Seconds(3f);
            Assert.False(Away.HoldsOff);
            Engine.Seconds(3f);
            Assert.True(Away.HoldsOff);
            player.StopDoodadControl();

            // A ship's bench: a chair on the ship.
            Chair bench = new GameObject("bench").AddComponent<Chair>();
            bench.transform.SetParent(ship.transform);
            bench.Interact(player, false, false);
            ship.m_speed = Ship.Speed.Full;
            Engine.Frames(4);
            Assert.False(Away.HoldsOff);
            Pack.Setting<ShipSeatRule>(Section, "ShipSeats").Value = ShipSeatRule.Always;
            Engine.Frames(2);
            Assert.True(Away.HoldsOff);
            player.AttachStop();
            Input.Press(KeyCode.W);
            Engine.Frames(2);

            // A saddle on a tame that stands still, with saddles on: got on with House Trained's key, W held walks it,
            // and let go, House Trained stops it.
            Sadle saddle = HouseTrainedTests.Mount("Lox", player.transform.position + new Vector3(0f, 0f, 2f));
            Pack.Setting<bool>(Section, "SaddleCounts").Value = true;
            HouseTrainedTests.PointAt(player, saddle.transform.position);
            HouseTrainedTests.Press(KeyCode.E, KeyCode.LeftAlt);
            Input.Hold(KeyCode.W);
            Engine.Seconds(6f);
            Assert.False(Away.HoldsOff);
            Input.Release(KeyCode.W);
            Engine.Seconds(6f);
            Assert.True(Away.HoldsOff);
        }

        [Fact]
        public void RaidsAreHeldOffInTheReportSentWhileNobodyNearIsPlaying()
        {
            World();
            ZNet net = ZNet.instance;
            net.m_isServer = false;
            ZNetPeer server = new ZNetPeer(99L, true);
            net.m_peers.Add(server);
            net.m_serverSyncedPlayerData["baseValue"] = "4";
            net.m_serverSyncedPlayerData["possibleEvents"] = "army_theelder";
            Engine.Seconds(65f);
            Assert.True(Away.HoldsOff);
            Engine.Seconds(3f);
            // The server got a report with no base; the game's own copy is put back.
            Assert.Equal("0", server.m_serverSyncedPlayerData["baseValue"]);
            Assert.Equal("army_theelder", server.m_serverSyncedPlayerData["possibleEvents"]);
            Assert.Equal("4", net.m_serverSyncedPlayerData["baseValue"]);

            // Every random event: the possible events are dropped from what is sent.
            Pack.Setting<HeldOff>(Section, "HeldOff").Value = HeldOff.EveryRandomEvent;
            Engine.Seconds(3f);
            Assert.False(server.m_serverSyncedPlayerData.ContainsKey("possibleEvents"));
            Assert.Equal("4", server.m_serverSyncedPlayerData["baseValue"]);

            // Another player playing within reach lifts the hold.
            StandInWorld.MakePlayer("Friend", new Vector3(50f, 0f, 0f));
            Engine.Seconds(3f);
            Assert.False(Away.HoldsOff);
            Assert.Equal("army_theelder", server.m_serverSyncedPlayerData["possibleEvents"]);
        }

        [Fact]
        public void HostingTheOwnReportIsReadWithNoBaseWhileAway()
        {
            World();
            ZNet net = ZNet.instance;
            net.m_serverSyncedPlayerData["baseValue"] = "4";
            RandEventSystem.PlayerEventData data = default;
            Assert.True(RandEventSystem.RetrievePlayerEventData(net.m_serverSyncedPlayerData, Vector3.zero, ref data));
            Assert.Equal(4, data.baseValue);
            int refreshed = RandEventSystem.RefreshRequests;
            Engine.Seconds(65f);
            Assert.True(RandEventSystem.RefreshRequests > refreshed);
            Assert.True(RandEventSystem.RetrievePlayerEventData(net.m_serverSyncedPlayerData, Vector3.zero, ref data));
            Assert.Equal(0, data.baseValue);
            // Another player's report read by this server passes unchanged.
            var other = new Dictionary<string, string> { ["baseValue"] = "4" };
            Assert.True(RandEventSystem.RetrievePlayerEventData(other, Vector3.zero, ref data));
            Assert.Equal(4, data.baseValue);
            // Every random event: the own data is dropped.
            Pack.Setting<HeldOff>(Section, "HeldOff").Value = HeldOff.EveryRandomEvent;
            Assert.False(RandEventSystem.RetrievePlayerEventData(net.m_serverSyncedPlayerData, Vector3.zero, ref data));
        }

        [Fact]
        public void TheAFKSignShowsWhileAwayAndHidesWithTheHud()
        {
            World();
            Engine.Seconds(65f);
            Assert.True(Icon.Showing);
            Assert.Equal("AFK", GameObject.Find("AFKRaidBlocker_IconText").GetComponent<UnityEngine.UI.Text>().text);
            Input.Hold(KeyCode.LeftControl);
            Input.Press(KeyCode.F3);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftControl);
            Assert.False(Icon.Showing);
        }

        [Fact]
        public void AwayAndBackMessagesShowWhereTheSettingSays()
        {
            World();
            Engine.Seconds(65f);
            List<string> shown = MessageHud.instance.m_shown;
            Assert.Equal("Away: raids won't start on you while nobody near you is playing", shown[shown.Count - 1].Replace("\n", " "));
            Assert.Equal(shown[shown.Count - 1], MessageHud.instance.m_messageCenterText.text);
            Pack.Setting<MessagePlace>(Section, "Message").Value = MessagePlace.TopLeft;
            Input.Press(KeyCode.W);
            Engine.Frames(2);
            Assert.Equal("Back: raids can start on you again", MessageHud.instance.m_messageText.text);
        }

        [Fact]
        public void OtherPlayersAwayMarkShowsByTheirName()
        {
            Player player = World();
            Player friend = StandInWorld.MakePlayer("Friend", new Vector3(5f, 0f, 0f));
            ZDO record = friend.GetComponent<ZNetView>().GetZDO();
            Engine.Frames(2);
            Assert.Equal("Friend", EnemyHud.instance.LabelOf(friend).text);
            record.Set(Mark.AwayKey.GetStableHashCode(), true);
            record.Set(Mark.ShowKey.GetStableHashCode(), true);
            Engine.Frames(2);
            Assert.Equal("Friend <color=#A8A8A8>(AFK)</color>", EnemyHud.instance.LabelOf(friend).text);

            // Your own flags are written while you're away, the show flag as the setting says.
            Pack.Setting<bool>(Section, "ShowMyMark").Value = true;
            Engine.Seconds(65f);
            ZDO mine = player.GetComponent<ZNetView>().GetZDO();
            Assert.True(mine.GetBool(Mark.AwayKey.GetStableHashCode()));
            Assert.True(mine.GetBool(Mark.ShowKey.GetStableHashCode()));
        }
    
        [Fact]
        public void RulesSeatTimingNearbyMarginMouseTravelAndEmoteNames()
        {
            // After the same minutes: a counting seat makes you away only once you've sat the minutes.
            var rules = new AwayRules();
            var after = new Rules { Minutes = 1, Chairs = true, Timing = SeatTiming.AfterSameMinutes };
            rules.Step(new Sample { Now = 0, Still = true, Seat = Seat.Chair, Input = true }, after);
            Assert.False(rules.Away);
            Assert.True(rules.Step(new Sample { Now = 61, Still = true, Seat = Seat.Chair, Input = true }, after));
            Assert.Equal(Why.Chair, rules.Reason);

            // Someone found last time counts a little farther, so the answer doesn't flicker at the edge.
            var others = new List<Other> { new Other { Dx = 98f, Dz = 0f }, new Other { Dx = 1f, Dz = 1f, Away = true } };
            Assert.False(Nearby.AnyoneThere(others, 96f));
            Assert.True(Nearby.AnyoneThere(others, 96f, wasThere: true));
            Assert.False(Nearby.AnyoneThere(others, 0f, wasThere: true));

            // Mouse travel adds up within a second and starts over after it.
            Vector2 sum = Vector2.zero;
            double since = 0;
            Assert.False(InputSeen.Travelled(ref sum, ref since, new Vector2(40f, 0f), 0.0));
            Assert.False(InputSeen.Travelled(ref sum, ref since, new Vector2(30f, 0f), 1.2));
            Assert.True(InputSeen.Travelled(ref sum, ref since, new Vector2(36f, 48f), 1.5));

            // Emote names: separators, slashes and case.
            var emotes = new EmoteList();
            emotes.Read(" /Sit; rest,,/ ");
            Assert.Equal(2, emotes.Count);
            Assert.True(emotes.Has("sit") && emotes.Has("REST"));
        }
    }
}
