using System;
using System.Collections.Generic;
using HouseTrained;
using HouseTrained.Fight;
using HouseTrained.Home;
using HouseTrained.Pack;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    /// <summary>The rules House Trained's fighting, walking home and breeding catch-up rest on.</summary>
    public class HouseTrainedRulesTests
    {
        private static readonly Vector3 Nowhere = new Vector3(float.NaN, float.NaN, float.NaN);

        private static Tame Staying(float now) => new Tame
        {
            Post = Post.Stay,
            Here = Vector3.zero,
            Spot = Vector3.zero,
            Now = now,
            HeeledAt = float.NegativeInfinity,
            GaveUpAt = float.NegativeInfinity,
            GaveUpWorld = double.NegativeInfinity,
            Limits = new Limits { Area = 10f, Chase = 5, SicChase = 60, DefendReach = 30, FollowReach = 20f },
        };

        private static Candidate At(Why why, Vector3 at, Vector3 player) => new Candidate
        {
            Why = why, At = at, Player = player, Anchor = Nowhere, HitAt = float.NegativeInfinity, ThreatHitAt = double.NaN,
        };

        [Fact]
        public void FightingKeepsToEachReasonsDistanceAndHoldsOffWhatItWasCalledBackFrom()
        {
            Tame tame = Staying(100f);
            // A staying tame goes as far as its area and its chase beyond.
            Assert.True(FightRules.MayGoFor(tame, At(Why.HitBy, new Vector3(14f, 0f, 0f), Nowhere), null));
            Assert.False(FightRules.MayGoFor(tame, At(Why.HitBy, new Vector3(16f, 0f, 0f), Nowhere), null));
            // Sent at it, the distance is from the player, whatever its post.
            Assert.True(FightRules.MayGoFor(tame, At(Why.Sic, new Vector3(50f, 0f, 0f), new Vector3(0f, 0f, 5f)), null));
            Assert.False(FightRules.MayGoFor(tame, At(Why.Sic, new Vector3(50f, 0f, 0f), Nowhere), null));
            // Called back: held off it until the hold runs out, unless it hits the tame since.
            tame.HeeledAt = 95f;
            tame.HeeledUntil = 103f;
            Candidate heeled = At(Why.HitBy, new Vector3(5f, 0f, 0f), Nowhere);
            heeled.HeeledFrom = true;
            Assert.False(FightRules.MayGoFor(tame, heeled, null));
            heeled.HitAt = 99f;
            Assert.True(FightRules.MayGoFor(tame, heeled, null));
            // Given up on: held off, unless it hit the player since or the weapon reaches it.
            tame = Staying(100f);
            tame.GaveUpAt = 90f;
            tame.GaveUpUntil = 120f;
            tame.GaveUpWorld = 5000d;
            Candidate given = At(Why.Defend, new Vector3(5f, 0f, 0f), Vector3.zero);
            given.GaveUpOn = true;
            Assert.False(FightRules.MayGoFor(tame, given, null));
            given.ThreatHitAt = 5001d;
            Assert.True(FightRules.MayGoFor(tame, given, null));
            given.ThreatHitAt = double.NaN;
            given.InReach = true;
            Assert.True(FightRules.MayGoFor(tame, given, null));
        }

        [Fact]
        public void WhatATameFightsForAndWhenItStops()
        {
            Assert.Equal(Post.Plain, FightRules.PostOf(false, true, false, false, true));
            Assert.Equal(Post.Following, FightRules.PostOf(true, true, true, true, true));
            Assert.Equal(Post.Patrol, FightRules.PostOf(true, false, true, true, false));
            Assert.Equal(Post.Stay, FightRules.PostOf(true, false, true, false, true));
            Assert.Equal(Post.Ground, FightRules.PostOf(true, false, false, false, true));
            // What it was sent at beats who threatens, which beats what hit it, which beats a hunt.
            Assert.True(FightRules.Beats(Why.Sic, Why.Defend));
            Assert.True(FightRules.Beats(Why.Defend, Why.HitBy));
            Assert.True(FightRules.Beats(Why.HitBy, Why.Hunt));
            Assert.False(FightRules.Beats(Why.Hunt, Why.HitBy));
            Assert.False(FightRules.Beats(Why.None, Why.Game));
            // The key: on the target, call back; on another creature, send; anywhere else, call back only while an Attack is on.
            Assert.Equal(FightRules.Press.Heel, FightRules.OnPress(true, true, true, true, false));
            Assert.Equal(FightRules.Press.Sic, FightRules.OnPress(true, true, false, true, true));
            Assert.Equal(FightRules.Press.Heel, FightRules.OnPress(false, false, false, true, true));
            Assert.Equal(FightRules.Press.Nothing, FightRules.OnPress(false, false, false, false, true));
            Assert.True(FightRules.NextSeq(5L, 2000d) > 5L);
            Assert.Equal(6L, FightRules.NextSeq(5L, double.NaN));
            Assert.False(FightRules.InCommand(7L, 7L, true));
            // A chase that got no nearer and struck nothing is given up, sooner when the enemy isn't sensed.
            Assert.True(FightRules.GivesUp(false, 11f, 11f));
            Assert.False(FightRules.GivesUp(true, 11f, 11f));
            Assert.False(FightRules.GivesUp(true, 30f, 1f));
            // A threat counts while its hit is remembered; one only after the player counts with TargetedYou.
            Assert.True(FightRules.Threat(DefendWhen.AttackedYou, 95d, double.NaN, 100d, 10));
            Assert.False(FightRules.Threat(DefendWhen.AttackedYou, 80d, 99d, 100d, 10));
            Assert.True(FightRules.Threat(DefendWhen.TargetedYou, double.NaN, 99d, 100d, 10));
            Assert.Equal(float.PositiveInfinity, FightRules.Beyond(p => p.x < 0f, new Vector3(30f, 0f, 0f), new Vector3(-10f, 0f, 0f), 5f));
            Assert.Equal(3.5f, FightRules.Beyond(p => p.x < 0f, new Vector3(3.2f, 0f, 0f), new Vector3(-10f, 0f, 0f), 5f), 3);
        }

        [Fact]
        public void TheAttackWordAndThreatsGoOntoRecordsAndWearOff()
        {
            Assert.True(FightRecords.ReadSic(FightRecords.WriteSic(new SicCommand(42L, new ZDOID(7L, 9u))), out SicCommand read));
            Assert.Equal(42L, read.Seq);
            Assert.Equal(new ZDOID(7L, 9u), read.Target);
            Assert.False(FightRecords.ReadSic(new byte[] { 1, 2 }, out _));

            List<Threat> threats = new List<Threat>();
            ZDOID troll = new ZDOID(1L, 1u), wolf = new ZDOID(1L, 2u), boar = new ZDOID(1L, 3u);
            Assert.True(FightRecords.Note(threats, troll, false, 100d, 2));
            // Going for him again changes nothing worth sending; a hit does.
            Assert.False(FightRecords.Note(threats, troll, false, 101d, 2));
            Assert.True(FightRecords.Note(threats, troll, true, 102d, 2));
            Assert.True(FightRecords.Note(threats, wolf, false, 103d, 2));
            // Full: the one heard of longest ago makes room.
            Assert.True(FightRecords.Note(threats, boar, false, 104d, 2));
            Assert.DoesNotContain(threats, t => t.Who == troll);
            List<Threat> back = new List<Threat>();
            FightRecords.ReadThreats(FightRecords.WriteThreats(threats), back);
            Assert.Equal(threats, back);
            // No longer after him: it stops counting as after him, and then goes.
            threats.Clear();
            FightRecords.Note(threats, troll, true, 100d, 8);
            FightRecords.Note(threats, wolf, false, 100d, 8);
            Assert.True(FightRecords.Prune(threats, 110d, 60d, 5d));
            Assert.Single(threats);
            Assert.True(FightRecords.Prune(threats, 200d, 60d, 5d));
            Assert.Empty(threats);
        }

        [Fact]
        public void ATameIsPutHomeOnlyAtTheEdgeHavingComeFromInsideAndNoFriendHoldingIt()
        {
            // The classic square of zones, and the circle: a point 99 m off along a diagonal lies inside one and not the other.
            Assert.Equal(96f - 64f, HomeRules.InsideBy(64f, 30f, 1f, true, 64f));
            Assert.True(HomeRules.InsideBy(70f, 70f, 1f, true, 64f) > 0f);
            Assert.True(HomeRules.InsideBy(70f, 70f, 1f, false, 64f) < 0f);
            Assert.True(HomeRules.PutsHome(AtTheEdge.PutHome, true, true, true, false, true, 2f));
            Assert.False(HomeRules.PutsHome(AtTheEdge.StopThere, true, true, true, false, true, 2f));
            Assert.False(HomeRules.PutsHome(AtTheEdge.PutHome, true, true, true, true, true, 2f));
            Assert.False(HomeRules.PutsHome(AtTheEdge.PutHome, true, true, true, false, true, 20f));
            Assert.False(HomeRules.PutsHome(AtTheEdge.PutHome, true, true, false, false, true, 2f));
            // Met just as the area moved, it must have been deeper in.
            Assert.True(HomeRules.CameFromInside(5f, false));
            Assert.False(HomeRules.CameFromInside(5f, true));
            Assert.False(HomeRules.KnownHome(Vector3.zero));
            Assert.True(HomeRules.KnownHome(HomeRules.ZeroStandIn));
            // A friend's area counts; this game's own player and session don't.
            List<Seen> known = new List<Seen>
            {
                new Seen(new Vector3(0f, 0f, 0f), 1L, SeenBy.Loaded, true),
                new Seen(new Vector3(200f, 0f, 0f), 2L, SeenBy.LastHeard, false),
                new Seen(new Vector3(0f, 0f, 200f), 9L, SeenBy.SharedMap, false),
            };
            float friend = HomeRules.FriendInside(new Vector3(190f, 0f, 0f), known, 9L, p => p, 1f, true, 64f);
            Assert.Equal(86f, friend);
            Assert.True(HomeRules.FriendTakesOver(2f, friend));
            // Landed apart from those put home lately.
            List<Vector3> taken = new List<Vector3> { new Vector3(0f, 0f, 0f) };
            Assert.True(Vector3.Distance(HomeRules.Spread(Vector3.zero, taken, 2f), Vector3.zero) >= 2f);
        }

        /// <summary>A tame world of the catch-up: draws from a seed, every food reachable, eggs warm while a fire burns till then.</summary>
        private sealed class World : IBreedWorld
        {
            internal double WarmTill = double.PositiveInfinity;
            public double Random(int being, long draw) => BreedRandom.Of(99UL, being, draw);
            public bool Pathable(Being eater, FoodStack food) => true;
            public double WarmUntil(Spot at, EggKind egg, double from) => WarmTill;
        }

        private static Being Adult(int id, double x, double fed) => new Being
        {
            Id = id, Prefab = "Boar", Form = Form.Adult, Spot = new Spot(x, 0, 0), Tamed = true, Acts = true, LastFed = fed, Source = id,
        };

        private static BreedResult Run(List<Being> beings, List<FoodStack> food, World world, int mostNew = 40, BreedOptions options = null, double span = 3600, int crowd = 5)
        {
            var kinds = new Dictionary<string, BreedKind>
            {
                ["Boar"] = new BreedKind { Prefab = "Boar", Offspring = "Boar_piggy", Interval = 10, SkipChance = 0, LovePoints = 2, Pregnancy = 60, FedDuration = 600, Most = crowd, Eats = { "$item_carrot" }, SearchRange = 5, EatInterval = 10 },
            };
            var young = new Dictionary<string, YoungKind> { ["Boar_piggy"] = new YoungKind { Prefab = "Boar_piggy", Grown = "Boar", GrowTime = 1000 } };
            BreedSim sim = BreedSim.Start(0d, span, beings, food, kinds, young, new Dictionary<string, EggKind>(), world, mostNew, options ?? new BreedOptions());
            while (!sim.Step(16)) { }
            return sim.Result;
        }

        [Fact]
        public void TheCatchUpBreedsFedPartnersUpToTheCrowdAndGrowsTheYoung()
        {
            World world = new World();
            BreedResult bred = Run(new List<Being> { Adult(1, 0, 0), Adult(2, 1, 0) }, new List<FoodStack>(), world);
            // Fed at the start, for ten minutes: love at each update while fed, so births, until the pen is crowded.
            Assert.True(bred.Births > 0);
            Assert.True(bred.Births < Run(new List<Being> { Adult(1, 0, 0), Adult(2, 1, 0) }, new List<FoodStack>(), world, crowd: 50).Births);
            Assert.True(bred.GrewUp > 0);
            Assert.Contains(BreedPlan.ToPutIn(bred.Beings, b => true), b => b.Form == Form.Adult && b.Grew);
            // Never fed, and no food: nothing.
            Assert.Equal(0, Run(new List<Being> { Adult(1, 0, double.NegativeInfinity), Adult(2, 1, double.NegativeInfinity) }, new List<FoodStack>(), world).Births);
            // Hungry with food in reach: they eat it, and breed.
            var food = new List<FoodStack> { new FoodStack { Id = 1, Name = "$item_carrot", Spot = new Spot(2, 0, 0), Count = 3 } };
            BreedResult fed = Run(new List<Being> { Adult(1, 0, double.NegativeInfinity), Adult(2, 1, double.NegativeInfinity) }, food, world);
            Assert.Equal(3, food[0].Eaten);
            Assert.Equal(3, fed.Meals["$item_carrot"]);
            Assert.True(fed.Births > 0);
            // No partner beside it: no love.
            Assert.Equal(0, Run(new List<Being> { Adult(1, 0, 0), Adult(2, 50, 0) }, new List<FoodStack>(), world).Births);
            // The most new ones at once: the rest wait.
            BreedResult held = Run(new List<Being> { Adult(1, 0, 0), Adult(2, 1, 0) }, new List<FoodStack>(), world, mostNew: 1);
            Assert.Equal(1, held.Births);
            Assert.True(held.HeldBack > 0);
        }

        [Fact]
        public void SkippedSleepDoesntCountAndTheSameDrawsGiveTheSameResult()
        {
            World world = new World();
            // An hour slept through of the first hour and a half: no more than half an hour of play.
            BreedOptions slept = new BreedOptions { Skips = new SkipClock(new[] { new KeyValuePair<double, double>(0, 3600) }) };
            BreedResult played = Run(new List<Being> { Adult(1, 0, 0), Adult(2, 1, 0) }, new List<FoodStack>(), world, options: slept, span: 3700);
            BreedResult awake = Run(new List<Being> { Adult(1, 0, 0), Adult(2, 1, 0) }, new List<FoodStack>(), world, span: 3700);
            Assert.True(played.Events < awake.Events);
            Assert.Equal(awake.Births, Run(new List<Being> { Adult(1, 0, 0), Adult(2, 1, 0) }, new List<FoodStack>(), world, span: 3700).Births);
            double a = BreedRandom.Of(5UL, 1, 0), b = BreedRandom.Of(5UL, 1, 1);
            Assert.Equal(a, BreedRandom.Of(5UL, 1, 0));
            Assert.NotEqual(a, b);
            Assert.InRange(a, 0d, 1d);
            // The feeding written is the later of the worked one and what the record holds now.
            Assert.Equal(300d, BreedPlan.MealToWrite(200d, 300d));
        }
    }
}
