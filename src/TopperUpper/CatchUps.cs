/*
 * Catches up fed smelters and fermenters for the time their area was unloaded. Smelters come in
 * through BeforeUpdate, which holds the game's own update. Fermenters registered by Watch are
 * polled from Tick about once a second. Either way a station is judged against the settings,
 * checked for a large enough gap, and given a few seconds for the local player, the server pack's
 * answer and chest claims, then queued; Tick runs one queued station per allowance of Turn. Each
 * run plans with CatchUpSim, takes from chests through Supply, plans again if the chests gave
 * less, writes the station's ZDO, then stows products and leftovers through a scratch inventory or
 * drops them at the station. Any exception in Tick or BeforeUpdate calls Lose, which sets the
 * shared lost flag and empties the static list, queue and set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Chests;
using DrareVex.Kit;
using TopperUpper.Logic;
using TopperUpper.Loose;
using UnityEngine;

namespace TopperUpper
{
    // Catches fed smelters and fermenters up for the time nobody was near them: takes from the
    // chests with the feeder's rules, makes what the time, fuel and stock allow, and puts the
    // products away or lays them down at the station.
    internal static class CatchUps
    {
        /// <summary>
        /// Once the local player exists, this many seconds of waiting for the server pack and for
        /// chest claims is the most WaitTurn allows before the pass goes ahead anyway.
        /// </summary>
        internal const float WaitAtMost = 5f;
        /// <summary>
        /// Seconds after a station loaded that WaitTurn waits for a local player, and that Judge
        /// waits for the server pack's word, before the station is settled without a pass.
        /// </summary>
        internal const float WaitForHimAtMost = 120f;
        /// <summary>
        /// Seconds of world time; a smaller gap since the station last ran, or fewer played seconds
        /// for a fermenter, settles it with no catch-up.
        /// </summary>
        internal const double LeastGap = 60;
        /// <summary>
        /// Passed to Hearing.Pending as its time limit; a fermenter owned by another peer is also
        /// marked done once it has been loaded longer than this.
        /// </summary>
        internal const float PendingAtMost = 135f;
        /// <summary>
        /// Real seconds after the server pack first spoke during which its answer is still
        /// expected.
        /// </summary>
        internal const float AnswerMayCome = 10f;
        internal const float FermenterEvery = 1f;
        /// <summary>
        /// Height above the station, in metres, for the floating message.
        /// </summary>
        internal const float SayHeight = 2f;

        /// <summary>
        /// Set only by Lose and cleared nowhere here, so after one error Tick, BeforeUpdate and
        /// Pending stop doing anything.
        /// </summary>
        private static bool lost;

        /// <summary>
        /// Fermenters polled by Tick; entries that are dead or done are dropped there.
        /// </summary>
        private static readonly List<Fed> Fermenters = new List<Fed>();
        /// <summary>
        /// Stations cleared to run, in arrival order; InLine holds the same members so a station is
        /// queued once and its turns can see it is waiting.
        /// </summary>
        private static readonly Queue<Fed> Ready = new Queue<Fed>();
        private static readonly HashSet<Fed> InLine = new HashSet<Fed>();
        /// <summary>
        /// Meters out the queued runs so at most what OnePerFrame allows runs in a frame.
        /// </summary>
        private static readonly OnePerFrame Turn = new OnePerFrame();

        internal static bool Lost => lost;

        // The catch-up's settings, with the server pack's deciding where it runs. The cap is set
        // in hours and is one week at most.
        internal static CatchUpRules Rules()
        {
            // Decide gets the local values plus whether to follow the server pack and a lookup
            // into it. Worked example: a cap of 24 hours becomes 86400 seconds, and a larger
            // setting is cut to MostCap.
            return CatchUpChoice.Decide(new CatchUpRules
            {
                On = Settings.CatchUp.Value,
                CapSeconds = Math.Min(Settings.CatchUpMost.Value * 3600.0, CatchUpChoice.MostCap),
                Wind = Settings.CatchUpWind.Value,
                Smelters = Settings.CatchUpSmelters.Value,
                Fermenter = Settings.CatchUpFermenter.Value
            }, Settings.FollowServerPack.Value, ServerPack.Runs("TopperUpperServer"),
            key => ServerPack.Value("TopperUpperServer", key));
        }

        // A station whose catch-up just hasn't run yet, for what the status panes have to say.
        internal static bool Pending(Fed fed) => Pending(fed, out _);

        // The same, and whether it is only the server pack that may still make it run.
        internal static bool Pending(Fed fed, out bool forTheServer)
        {
            // Cleared first so every early return leaves it false.
            forTheServer = false;
            if (fed == null || lost || !Module.IsOn) return false;
            if (fed.IsLight || (fed.Type != FedType.Smelter && fed.Type != FedType.Fermenter)) return false;
            if (fed.CatchUpDone) return false;
            var rules = Rules();
            // Whether the settings alone would run a catch-up for this kind of station.
            bool speaks = rules.On && (fed.Type == FedType.Smelter ? rules.Smelters : rules.Fermenter);
            // Hearing.Pending weighs whether the station is done, whether this peer owns it, how
            // long it has been loaded against PendingAtMost, the settings and whether the server
            // pack's answer may still come.
            bool pending = Hearing.Pending(fed.CatchUpDone, fed.Mine, Time.time - fed.LoadedAt, PendingAtMost,
                speaks, MayStillHear());
            // True when the station is pending even though the local settings would not run it, so
            // only an answer from the server pack could start it.
            forTheServer = pending && !speaks;
            return pending;
        }

        /// <summary>
        /// Registers a fermenter for Tick's polling; null and stations already listed are ignored.
        /// </summary>
        internal static void Watch(Fed fed)
        {
            if (fed == null || Fermenters.Contains(fed)) return;
            Fermenters.Add(fed);
        }

        /// <summary>
        /// Empties the watched list and the queue but leaves the lost flag as it is.
        /// </summary>
        internal static void Forget()
        {
            Fermenters.Clear();
            Ready.Clear();
            InLine.Clear();
        }

        internal static void Tick()
        {
            // After an error nothing more runs.
            if (lost) return;
            try
            {
                // one of the stations waiting in line, if the per-frame allowance allows
                if (Ready.Count > 0 && Module.IsOn && Turn.Try(Time.frameCount))
                {
                    // Taken out of InLine before Run so that, if Run finds the station still
                    // waiting, its next turn can queue it again.
                    var fed = Ready.Dequeue();
                    InLine.Remove(fed);
                    Run(fed);
                }
                // Walks backward so RemoveAt does not skip the entry that moves into the freed
                // slot.
                for (int i = Fermenters.Count - 1; i >= 0; i--)
                {
                    var fed = Fermenters[i];
                    if (fed == null || !fed.Alive || fed.CatchUpDone)
                    {
                        Fermenters.RemoveAt(i);
                        continue;
                    }
                    // With the module off, a fermenter is marked done, so its lost time is never
                    // made up later.
                    if (!Module.IsOn) { fed.CatchUpDone = true; continue; }
                    // Queued fermenters wait for their run, and the others are looked at no more
                    // than once per FermenterEvery second.
                    if (InLine.Contains(fed) || Time.time - fed.CatchUpLookedAt < FermenterEvery) continue;
                    fed.CatchUpLookedAt = Time.time;
                    FermenterTurn(fed);
                }
            }
            catch (Exception e)
            {
                // Any error stops all catch-ups through Lose instead of repeating every frame.
                Lose(e);
            }
        }

        // Runs before the smelter's own per-frame update; false skips the game's update for that frame.
        internal static bool BeforeUpdate(Smelter smelter)
        {
            // True lets the game's update run as usual.
            if (lost || !Module.IsOn || smelter == null) return true;
            var fed = Registry.Of(smelter);
            // Stations the registry does not know, and stations already caught up or settled, run
            // normally.
            if (fed == null || fed.CatchUpDone) return true;
            try
            {
                return SmelterTurn(fed);
            }
            catch (Exception e)
            {
                // After an error the game's own update goes ahead.
                Lose(e);
                return true;
            }
        }

        /// <summary>
        /// Go means run the pass, Waiting means ask again later, Settled means the station is done
        /// and won't catch up.
        /// </summary>
        private enum Verdict { Go, Waiting, Settled }

        /// <summary>
        /// No means go ahead now, Yes means try again on a later turn, GiveUp means settle the
        /// station.
        /// </summary>
        private enum Wait { No, Yes, GiveUp }

        /// <summary>
        /// The result is returned from BeforeUpdate: false holds the game's smelter update while
        /// the station is queued or waiting, so the game does not act on the station before the
        /// pass reads its record.
        /// </summary>
        private static bool SmelterTurn(Fed fed)
        {
            var view = fed.View;
            if (view == null || !view.IsValid()) return true;
            var zdo = view.GetZDO();
            // Only the owner catches up; a peer owning it elsewhere is noted so Judge settles the
            // station later.
            if (!view.IsOwner())
            {
                NoteOwner(fed, zdo);
                return true;
            }
            if (InLine.Contains(fed)) return false;
            var rules = Rules();
            var judged = Judge(fed, rules);
            // Waiting holds the game's update (false); Settled lets it run (true).
            if (judged != Verdict.Go) return judged == Verdict.Settled;
            // The start time is stored in 100-nanosecond ticks, and zero or less means the station
            // has never run.
            long reckoned = zdo.GetLong(ZDOVars.s_startTime, 0L);
            if (reckoned <= 0L) { Settle(fed, rules, "it hasn't run before"); return true; }
            // Worked example: a start of 600,000,000 ticks is 60 seconds; if the world clock is
            // now 100 seconds, the gap of 40 is below LeastGap and the station settles silently.
            if (ZNet.instance.GetTimeSeconds() - reckoned / 1e7 < LeastGap) { Settle(fed, rules, null); return true; }
            switch (WaitTurn(fed))
            {
                case Wait.Yes: return false;
                case Wait.GiveUp: Settle(fed, rules, "your character wasn't in the world yet"); return true;
            }
            Enter(fed);
            return false;
        }

        /// <summary>
        /// Runs the same checks as SmelterTurn, but from Tick's polling, so it has no game update
        /// to hold.
        /// </summary>
        private static void FermenterTurn(Fed fed)
        {
            var fermenter = (Fermenter)fed.Component;
            var view = fed.View;
            if (view == null || !view.IsValid()) return;
            var zdo = view.GetZDO();

            if (!view.IsOwner())
            {
                NoteOwner(fed, zdo);
                // A fermenter owned elsewhere is dropped from polling once it has been loaded
                // longer than PendingAtMost.
                if (Time.time - fed.LoadedAt > PendingAtMost) fed.CatchUpDone = true;
                return;
            }

            var rules = Rules();
            if (Judge(fed, rules) != Verdict.Go) return;

            int content = zdo.GetInt(ZDOVars.s_content, 0);
            long startTicks = zdo.GetLong(ZDOVars.s_startTime, 0L);
            // An empty fermenter, or one never started, has nothing to catch up.
            if (content == 0 || startTicks <= 0L) { Settle(fed, rules, null); return; }
            double recorded = startTicks / 1e7;
            // If it is not yet past its fermentation time, the game's own timer covers the gap.
            if (ZNet.instance.GetTimeSeconds() - recorded <= fermenter.m_fermentationDuration) { Settle(fed, rules, null); return; }
            switch (WaitTurn(fed))
            {
                case Wait.Yes: return;
                case Wait.GiveUp: Settle(fed, rules, "your character wasn't in the world yet"); return;
            }
            Enter(fed);
        }

        // Whether the station's pass is due, is still waiting for the server pack's word, or has been settled.
        private static Verdict Judge(Fed fed, CatchUpRules rules)
        {
            // A reason from the station settles it at once, whatever the server pack says.
            string why = StationsReason(fed);
            if (why != null) { Settle(fed, rules, why); return Verdict.Settled; }
            why = RulesReason(fed, rules);
            if (why == null) return Verdict.Go;
            // A reason from the settings settles at once only when no server pack answer can still
            // come. Example: loaded 30 seconds ago with an answer still possible gives Waiting;
            // from 120 seconds on it settles with the reason.
            if (!MayStillHear()) { Settle(fed, rules, why); return Verdict.Settled; }
            if (Time.time - fed.LoadedAt < CatchUps.WaitForHimAtMost) return Verdict.Waiting;
            Settle(fed, rules, why);
            return Verdict.Settled;
        }

        /// <summary>
        /// HashSet.Add is false for a station already queued, so each station is queued once.
        /// </summary>
        private static void Enter(Fed fed)
        {
            if (InLine.Add(fed)) Ready.Enqueue(fed);
        }

        private static void Run(Fed fed)
        {
            // Checked again because the station may have been unloaded, finished or changed hands
            // while queued.
            if (fed == null || !fed.Alive || fed.CatchUpDone || !fed.Mine) return;
            var rules = Rules();
            if (Judge(fed, rules) != Verdict.Go) return;
            // Marked done before the work so the station is never run twice, even if the work
            // throws.
            fed.CatchUpDone = true;

            if (fed.Component is Smelter smelter)
            {
                CatchUpSmelter(fed, smelter, fed.Zdo, rules);
            }
            else if (fed.Component is Fermenter fermenter)
            {
                CatchUpFermenter(fed, fermenter, fed.Zdo, rules);
            }
        }

        #region Smelter and blast furnace

        /// <summary>
        /// Works out the played seconds, simulates the smelter over them with what the chests can
        /// give, takes the inputs, writes the new state and delivers the output. A replan happens
        /// if the chests give less than planned.
        /// </summary>
        private static void CatchUpSmelter(Fed fed, Smelter smelter, ZDO zdo, CatchUpRules rules)
        {
            double now = ZNet.instance.GetTimeSeconds();
            long recordedTicks = zdo.GetLong(ZDOVars.s_startTime, 0L);
            double recorded = recordedTicks / 1e7;
            double gap = now - recorded;
            // Checked again here because the record may have changed since SmelterTurn looked.
            if (recordedTicks <= 0L || gap < LeastGap) return;

            // Counts only the seconds within the gap during which players were on; profileNote
            // says how that was known, for the log.
            double played = PlayTime.Played(recorded, now, out string profileNote);
            // Splits the time into fed seconds and gift seconds from the played time, the cap, the
            // stored accumulator and the gap.
            CatchUpSim.Seconds(played, rules.CapSeconds, zdo.GetFloat(ZDOVars.s_accTime, 0f), gap, out int fedSeconds, out int giftSeconds);

            var products = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            var inputs = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            var kind = KindOf(smelter, products, inputs);
            var state = StateOf(zdo);
            // True when no roof is needed or there is no point to test it from.
            bool roofed = !smelter.m_requiresRoof || smelter.m_roofCheckPoint == null
                          || Cover.IsUnderRoof(smelter.m_roofCheckPoint.position);
            bool smokeBlocked = smelter.m_smokeSpawner != null && smelter.m_smokeSpawner.IsBlocked();
            // Both powers stay 1 unless the smelter has a windmill; then nowPower is the
            // windmill's output at this moment and gamePower comes from Winds.Power over the gap.
            float nowPower = 1f;
            float gamePower = 1f;
            string windNote = null;
            if (smelter.m_windmill != null)
            {
                nowPower = smelter.m_windmill.GetPowerOutput();
                gamePower = Winds.Power(fed, smelter, rules.Wind, out windNote);
            }
            // Either cheat flag on the record makes the products carry the cheated mark, unless
            // the profile bypasses cheat checks.
            bool cheated = zdo.GetBool(ZDOVars.s_cheatedQueued, false) || zdo.GetBool(ZDOVars.s_cheated, false);
            bool markCheated = cheated && !PlayerProfile.s_bypassCheatChecks;
            // LookEvery is the station interval rounded, and at least 1: a setting of 0.4 rounds
            // to 0 and becomes 1.
            var times = new CatchUpTimes
            {
                Fed = fedSeconds,
                Gift = giftSeconds,
                FedPower = gamePower,
                GiftPower = nowPower,
                LookEvery = Math.Max(1, Mathf.RoundToInt(Settings.StationsEvery.Value))
            };
            var supply = new Supply(fed);
            var fuelLane = FuelLane(smelter);
            // The book records what each lane's chests hold and can give at the start, which the
            // simulation plans against.
            var book = Book(fed, supply, Stations.InputLanes(fed, smelter), fuelLane);
            var planned = CatchUpSim.Smelter(kind, state, book, times, roofed, smokeBlocked);
            // Only the planned inputs are needed here, to know how much to take from the chests.
            CatchUpSim.Flows(planned.Book, planned.Made, out var plannedInputs, out _);
            Dictionary<string, int> inputAmounts = null;
            Dictionary<string, int> productAmounts = null;
            Dictionary<string, int> used = null;
            SmelterOutcome outcome = null;
            bool wrote = false;
            Delivered delivered = null;
            try
            {
                foreach (var take in plannedInputs)
                {
                    // Fuel goes through TakeFuel so it may also come from nearby chests; other
                    // inputs come only from the input chests.
                    if (fuelLane != null && take.Key == fuelLane.Input) supply.TakeFuel(take.Key, take.Value);
                    else supply.TakeInput(take.Key, take.Value);
                }
                used = supply.Totals();
                // If any input came up short, the simulation runs again with each lane limited to
                // what was actually taken. Example: 20 ore planned and 12 given means a replan
                // with 12.
                outcome = Short(plannedInputs, used) ? CatchUpSim.Smelter(kind, state, Limited(planned.Book, used), times, roofed, smokeBlocked) : planned;
                CatchUpSim.Flows(outcome.Book, outcome.Made,
                    out inputAmounts, out productAmounts);
                // Only after this write does wrote become true; before that the finally delivers
                // no products and returns everything taken.
                WriteSmelter(zdo, outcome.State, QueuedAny(outcome.Book));
                wrote = true;
            }
            finally
            {
                // whatever came out is delivered and whatever was taken but not used goes back,
                // even when the pass broke off
                used = supply.Totals();
                try
                {
                    // Unused gives what was taken minus what the outcome used, and with null used
                    // it gives everything taken.
                    delivered = Deliver(fed, wrote ? productAmounts : null, products, inputs,
                        Unused(used, wrote ? inputAmounts : null), supply.Removed(), markCheated);
                }
                finally
                {
                    // The supply is finished even if delivery throws.
                    supply.Finish();
                }
            }
            // Not reached when the pass throws, since the exception leaves the method after the
            // finally.
            Ledger(inputAmounts, outcome.Book.Queued);

            string line = CatchUpChoice.Line(Names.Of(fed), outcome.FedSeconds,
                CatchUpChoice.Made(outcome.Made, Names.Item));
            // A message is shown only if something was made or taken.
            Say(fed, line, outcome.Made.Count > 0 || outcome.Book.Taken.Count > 0);

            if (Settings.LogCatchUps.Value)
                Module.Log.LogInfo(
                    $"Catch-up: {Describe(fed)} last ran {gap:0} s of world time ago; {played:0} s with players on by {profileNote}, " +
                    $"{rules.CapSeconds:0} s at most{(rules.FromServer ? " (the server pack's settings)" : string.Empty)}: " +
                    $"{outcome.FedSeconds} s fed, {outcome.GiftSeconds} s more as the game's own catch-up of what was in it, " +
                    $"{outcome.ExtraSeconds} s more so it finished no less of that than the game alone would" +
                    $"{(outcome.GameAloneFinished >= 0 ? $" ({outcome.OriginalsFinished} of {outcome.GameAloneFinished} needed)" : string.Empty)}" +
                    $"{(windNote != null ? $"; wind: {windNote}, the game's own {nowPower:0.00} power" : string.Empty)}" +
                    $"{(!roofed ? "; no roof" : string.Empty)}{(smokeBlocked ? "; smoke blocked" : string.Empty)}. " +
                    $"Took {Listed(inputAmounts)} from {supply.ChestsUsed} chest(s){Back(used, inputAmounts)}; made {Listed(outcome.Made)}; " +
                    $"{(delivered?.Describe() ?? "nothing put away")}. {line}.");
        }

        // The station's conversions and fuel, as the game's data has them; fills in the
        // products and inputs by their shared names.
        private static SmelterKind KindOf(Smelter smelter, Dictionary<string, ItemDrop> products, Dictionary<string, ItemDrop> inputs)
        {
            // Each conversion keeps its input prefab name, its product's shared name and the
            // product's stack size, which is 1 when there is no product.
            var conversions = new List<(string from, string to, int producesStack)>();
            foreach (var raw in smelter.m_conversion)
            {
                if (raw == null) continue;
                string to = raw.m_to != null ? raw.m_to.m_itemData.m_shared.m_name : null;
                // Products and inputs are keyed by shared name, and the first prefab seen for a
                // name is the one kept.
                if (raw.m_to != null && !products.ContainsKey(to)) products[to] = raw.m_to;
                if (raw.m_from != null && !inputs.ContainsKey(raw.m_from.m_itemData.m_shared.m_name)) inputs[raw.m_from.m_itemData.m_shared.m_name] = raw.m_from;
                conversions.Add((raw.m_from != null ? raw.m_from.gameObject.name : null, to, raw.m_to != null ? raw.m_to.m_itemData.m_shared.m_maxStackSize : 1));
            }
            // Fuel is listed among the inputs so unused fuel can be handed back with its prefab.
            if (smelter.m_fuelItem != null && !inputs.ContainsKey(smelter.m_fuelItem.m_itemData.m_shared.m_name))
                inputs[smelter.m_fuelItem.m_itemData.m_shared.m_name] = smelter.m_fuelItem;
            return new SmelterKind
            {
                MaxOre = smelter.m_maxOre,
                MaxFuel = smelter.m_maxFuel,
                FuelPerProduct = smelter.m_fuelPerProduct,
                SecPerProduct = smelter.m_secPerProduct,
                SpawnStack = smelter.m_spawnStack,
                RequiresRoof = smelter.m_requiresRoof
            }.WithConversions(conversions);
        }

        private static SmelterState StateOf(ZDO zdo)
        {
            var state = new SmelterState
            {
                Fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f),
                BakeTimer = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f),
                Accumulator = zdo.GetFloat(ZDOVars.s_accTime, 0f),
                SpawnOre = zdo.GetString(ZDOVars.s_spawnOre, "") ?? string.Empty,
                SpawnAmount = zdo.GetInt(ZDOVars.s_spawnAmount, 0)
            };
            // the queue as recorded, with a cap on a count that may be off
            int to = zdo.GetInt(ZDOVars.s_queued, 0);
            // Queued items are stored as entries item0, item1 and so on, with their count in
            // s_queued.
            for (int i = 0; i < to && i < 1000; i++)
                state.Queue.Add(zdo.GetString("item" + i, "") ?? string.Empty);
            return state;
        }

        /// <summary>
        /// Writes the state the simulation ended with, then pushes the ZDO to the other peers at
        /// once.
        /// </summary>
        private static void WriteSmelter(ZDO zdo, SmelterState state, bool queuedSome)
        {
            zdo.Set(ZDOVars.s_fuel, state.Fuel);
            // Entries past the new count are not cleared; like StateOf, readers go only up to
            // s_queued.
            for (int i = 0; i < state.Queue.Count; i++) zdo.Set("item" + i, state.Queue[i]);
            zdo.Set(ZDOVars.s_queued, state.Queue.Count);
            // what this pass queued is its own, not a cheated recording's
            if (queuedSome) zdo.Set(ZDOVars.s_cheatedQueued, false);
            zdo.Set(ZDOVars.s_bakeTimer, state.BakeTimer);
            zdo.Set(ZDOVars.s_accTime, state.Accumulator);
            zdo.Set(ZDOVars.s_spawnOre, state.SpawnOre ?? string.Empty);
            zdo.Set(ZDOVars.s_spawnAmount, state.SpawnAmount);
            // The start time becomes now, so the time just covered is not counted again; the next
            // gap starts here.
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        }

        /// <summary>
        /// The fuel lane is null when the smelter takes no fuel or holds none.
        /// </summary>
        private static Lane FuelLane(Smelter smelter)
        {
            if (smelter.m_fuelItem == null || smelter.m_maxFuel <= 0) return null;
            var vent = Stations.Sourceless(smelter);
            return new Lane
            {
                Input = smelter.m_fuelItem.m_itemData.m_shared.m_name,
                Prefab = smelter.m_fuelItem.gameObject.name,
                Product = vent?.m_to != null ? vent.m_to.m_itemData.m_shared.m_name : null,
                UnitsPerProduct = Math.Max(1, smelter.m_fuelPerProduct)
            };
        }

        // whether the outcome took anything for its ore lanes
        private static bool QueuedAny(FeedBook book)
        {
            // Fuel isn't an ore lane, so taking fuel alone leaves this false.
            foreach (var lane in book.OreLanes)
                if (book.Taken.TryGetValue(lane.Input, out var amount) && amount > 0) return true;
            return false;
        }
        #endregion

        #region Fermenter

        /// <summary>
        /// Works out the played seconds since the fermenter was ready, runs the fermenter
        /// simulation, takes bases from the chests, writes the new content and delivers what was
        /// tapped.
        /// </summary>
        private static void CatchUpFermenter(Fed fed, Fermenter fermenter, ZDO zdo, CatchUpRules rules)
        {
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            long recordedTicks = zdo.GetLong(ZDOVars.s_startTime, 0L);
            double now = ZNet.instance.GetTimeSeconds();
            double recorded = recordedTicks / 1e7;
            double fermentationDuration = fermenter.m_fermentationDuration;
            // A conversion is only looked up for a fermenter that is filled, started and past its
            // fermentation time; otherwise it is null and the station settles silently.
            var conversion = content != 0 && recordedTicks > 0L && now - recorded > fermentationDuration
                              ? Stations.ConversionOf(fermenter, content) : null;
            if (conversion?.m_from == null || conversion.m_to == null) { Settle(fed, rules, conversion == null ? null : "what's in it isn't a mead base this fermenter knows"); return; }
            // Measures cover at the roof check point, or at the fermenter itself when there is
            // none, passing 0.5 as the last argument.
            Cover.GetCoverForPoint(fermenter.m_roofCheckPoint != null ? fermenter.m_roofCheckPoint.position : fermenter.transform.position, out float cover, out bool underRoof, 0.5f);
            // Needs a roof, cover of at least 0.7 and ward access, or it settles with the reason.
            if (!underRoof || cover < 0.7f || !PrivateArea.CheckAccess(fermenter.transform.position, 0f, false, false))
            { Settle(fed, rules, "it can't be filled where it stands (no roof, out in the open, or behind a ward you aren't on)"); return; }
            double readyAt = recorded + fermentationDuration;
            // Counted from when the brew became ready. Example: started at 10,000 with a
            // 2,400-second duration gives ready at 12,400; at 20,000 that is at most 7,600 played
            // seconds, then cut to the cap.
            double played = PlayTime.Played(readyAt, now, out string profileNote);
            double seconds = Math.Min(played, rules.CapSeconds);
            if (seconds < LeastGap) { Settle(fed, rules, null); return; }

            var supply = new Supply(fed);
            var downstairs = Stations.FermenterLanes(fed, fermenter);
            var downstairsInputs = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            foreach (var taps in fermenter.m_conversion)
                if (taps?.m_from != null && !downstairsInputs.ContainsKey(taps.m_from.m_itemData.m_shared.m_name)) downstairsInputs[taps.m_from.m_itemData.m_shared.m_name] = taps.m_from;
            var book = Book(fed, supply, downstairs, null);
            string basePrefab = conversion.m_from.gameObject.name;
            var planned = CatchUpSim.Fermenter(basePrefab, seconds, fermentationDuration, book);
            Dictionary<string, int> took = null;
            FermentOutcome outcome = null;
            FeedBook usedBook = null;
            bool wrote = false;
            Dictionary<string, int> made = new Dictionary<string, int>(StringComparer.Ordinal);
            var tapInputs = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            bool markCheated = (zdo.GetBool(ZDOVars.s_cheatedQueued, false) || zdo.GetBool(ZDOVars.s_cheated, false)) && !PlayerProfile.s_bypassCheatChecks;
            Delivered delivered = null;
            try
            {
                // Takes everything the plan's book took.
                foreach (var take in book.Taken) supply.TakeInput(take.Key, take.Value);
                // the chests gave less than the book planned on: plan again from what they gave
                if (Short(book.Taken, took = supply.Totals()))
                {
                    usedBook = Limited(book, took);
                    outcome = CatchUpSim.Fermenter(basePrefab, seconds, fermentationDuration, usedBook);
                }
                else
                {
                    usedBook = book;
                    outcome = planned;
                }
                // Each tap adds the conversion's produced count, never below zero, under its
                // product's shared name. Example: two taps of a conversion making 6 give 12.
                foreach (string tappedPrefab in outcome.Tapped)
                {
                    var tapped = ConversionByPrefab(fermenter, tappedPrefab);
                    if (tapped?.m_to == null) continue;
                    string key = tapped.m_to.m_itemData.m_shared.m_name;
                    tapInputs[key] = tapped.m_to;
                    made[key] = made.TryGetValue(key, out int seen) ? seen + Math.Max(0, tapped.m_producedItems) : Math.Max(0, tapped.m_producedItems);
                }
                WriteFermenter(zdo, outcome);
                wrote = true;
            }
            finally
            {
                // Taken again so inputs removed before a break are counted.
                took = supply.Totals();
                try
                {
                    // The tapped products are delivered only once the record was written; the
                    // unused bases go back either way.
                    delivered = Deliver(fed, wrote ? made : null, tapInputs, downstairsInputs, Unused(took, wrote ? usedBook.Taken : null), supply.Removed(), markCheated);
                }
                finally
                {
                    supply.Finish();
                }
            }
            Ledger(usedBook.Taken, usedBook.Queued);

            // The seconds are truncated to whole seconds for the message.
            string line = CatchUpChoice.Line(Names.Of(fed), (int)seconds, CatchUpChoice.Made(made, Names.Item));
            Say(fed, line, made.Count > 0);

            if (Settings.LogCatchUps.Value)
                Module.Log.LogInfo(
                    $"Catch-up: {Describe(fed)} was ready {now - readyAt:0} s of world time ago; {played:0} s with players on by {profileNote}, " +
                    $"{rules.CapSeconds:0} s at most{(rules.FromServer ? " (the server pack's settings)" : string.Empty)}: tapped " +
                    $"{outcome.Tapped.Count} time(s), filled {outcome.Fills.Count} time(s)" +
                    $"{(outcome.Content != null ? $", {outcome.Content.Prefab} in it for {outcome.Fermented:0} s" : ", empty")}. " +
                    $"Took {Listed(usedBook.Taken)} from {supply.ChestsUsed} chest(s){Back(took, usedBook.Taken)}; made {Listed(made)}; " +
                    $"{(delivered?.Describe() ?? "nothing put away")}. {line}.");
        }

        /// <summary>
        /// Leaves the fermenter either holding a base or empty, and clears the cheated-queued flag
        /// in both cases.
        /// </summary>
        private static void WriteFermenter(ZDO zdo, FermentOutcome outcome)
        {
            if (outcome.Content != null)
            {
                // The content is stored as the stable hash of the base prefab name.
                zdo.Set(ZDOVars.s_content, StringExtensionMethods.GetStableHashCode(outcome.Content.Prefab));
                // Backdates the start so the game sees the base as fermenting for the simulated
                // time. Example: 300 seconds fermented gives now minus 3,000,000,000 ticks.
                zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - (long)(outcome.Fermented * 1e7));
                zdo.Set(ZDOVars.s_cheatedQueued, false);
            }
            else
            {
                zdo.Set(ZDOVars.s_content, 0);
                zdo.Set(ZDOVars.s_startTime, 0);
                zdo.Set(ZDOVars.s_cheatedQueued, false);
            }
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        }

        /// <summary>
        /// Returns the first conversion whose input prefab name matches, or null.
        /// </summary>
        private static Fermenter.ItemConversion ConversionByPrefab(Fermenter fermenter, string prefab)
        {
            foreach (var conversion in fermenter.m_conversion)
                if (conversion?.m_from != null && conversion.m_from.gameObject.name == prefab) return conversion;
            return null;
        }
        #endregion

        #region Waiting

        // Whether the pass should wait a while longer: for the local player to be there, for the
        // server pack's answer and for the chests around the station to be claimable.
        private static Wait WaitTurn(Fed fed)
        {
            float now = Time.time;
            // Without a local player the pass waits, up to WaitForHimAtMost seconds after the
            // station loaded, then gives up.
            if (Player.m_localPlayer == null)
            {
                if (now - fed.LoadedAt >= WaitForHimAtMost) return Wait.GiveUp;
                return Wait.Yes;
            }
            // A negative value means this station's wait has not started; the clock starts on the
            // first turn with a player.
            if (fed.CatchUpWaitSince < 0f) fed.CatchUpWaitSince = now;
            // After WaitAtMost seconds the pass goes ahead even if the server pack or the chests
            // are still not ready.
            if (now - fed.CatchUpWaitSince >= WaitAtMost) return Wait.No;
            if (AwaitingServerPack() || ChestsNotYetOurs(fed)) return Wait.Yes;
            return Wait.No;
        }

        private static bool MayStillHear()
        {
            var net = ZNet.instance;
            bool onDedicated = net != null && !net.IsServer();
            // Negative infinity means the server pack has not spoken yet, and then the elapsed
            // time passed on is 0.
            float heard = ServerPack.FirstSaidAt;
            return Hearing.MayStillCome(Settings.FollowServerPack.Value, onDedicated, Player.m_localPlayer != null,
                ServerPack.Answered, !float.IsNegativeInfinity(heard),
                float.IsNegativeInfinity(heard) ? 0f : Time.realtimeSinceStartup - heard, AnswerMayCome);
        }

        /// <summary>
        /// True only on a client still lacking an answer: either nothing has been heard, or less
        /// than AnswerMayCome seconds have passed since it first spoke. WaitTurn's limit bounds how
        /// long this can hold a station.
        /// </summary>
        private static bool AwaitingServerPack()
        {
            var net = ZNet.instance;
            if (net == null || net.IsServer() || ServerPack.Answered) return false;
            float heard = ServerPack.FirstSaidAt;
            return float.IsNegativeInfinity(heard) || Time.realtimeSinceStartup - heard < AnswerMayCome;
        }

        // Whether any chest the pass would use can't be changed yet.
        private static bool ChestsNotYetOurs(Fed fed)
        {
            Links.Resolve(fed, out var linkedIn, out var linkedOut);
            // Covers linked chests, chests within station reach and, when the output reach is
            // wider, the further chests holding one of this station's products.
            IEnumerable<Container> extra = ChestFinder.Find(fed.Position, Settings.Rules(Settings.StationReach));
            if (Settings.StationOutputReach > Settings.StationReach)
            {
                var products = Stations.ProductsOf(fed);
                extra = extra.Concat(ChestFinder.Find(fed.Position, Settings.Rules(Settings.StationOutputReach)).Where(chest => HoldsAny(chest, products)));
            }
            foreach (var chest in linkedIn.Concat(linkedOut).Concat(extra))
                if (chest != null && !Obliterator.Is(chest) && !ChestClaims.MayChangeAnyMod(chest)) return true;
            return false;
        }

        private static bool HoldsAny(Container chest, HashSet<string> names)
        {
            var inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null || names == null) return false;
            foreach (string name in names)
                if (inventory.ContainsItemByName(name)) return true;
            return false;
        }

        private static void NoteOwner(Fed fed, ZDO zdo)
        {
            // An owner of 0, this session or the server does not count as another player.
            long owner = zdo.GetOwner();
            if (owner != 0L && owner != ZDOMan.GetSessionID()
                && owner != ServerPack.ServerId())
                fed.OwnedElsewhere = true;
        }
        #endregion

        #region Common

        // What stands in the way of the module running a station's catch-up at all.
        private static string StationsReason(Fed fed)
        {
            // The checks run in order, and the first that matches is the reason logged.
            if (fed.IsLight || fed.Type is not (FedType.Smelter or FedType.Fermenter))
                return "not a station that catches up";
            if (fed.OwnedElsewhere)
                return "another player's game looked after it here first, so it has run";
            if (!Settings.FeedStations.Value) return "\"Feed stations\" is off";
            if (!Stations.Feedable(fed)) return "not a station Topper-Upper feeds";
            if (!Stations.IsFed(fed)) return "it's left alone, or its kind isn't fed";
            if (Rivals.Any) return $"{string.Join(" and ", Rivals.Found)} feeds stations";
            if (fed.Type == FedType.Fermenter && !Settings.TapFermenter.Value)
                return "\"Tap the fermenter when it's ready\" is off";
            return null;
        }

        // What the catch-up settings have against the station's pass.
        private static string RulesReason(Fed fed, CatchUpRules rules)
        {
            if (!rules.On)
                return rules.FromServer ? "the server pack's catch-up is set for nobody" : "the catch-up is off";
            if (fed.Type == FedType.Smelter ? !rules.Smelters : !rules.Fermenter)
                return "its kind doesn't catch up (a setting)";
            return null;
        }

        private static void Settle(Fed fed, CatchUpRules rules, string why)
        {
            // Always marks the station done; a null reason settles it without logging.
            fed.CatchUpDone = true;
            if (why != null && rules.On && Settings.LogCatchUps.Value && !fed.IsLight)
                Module.Log.LogInfo($"Catch-up: {Describe(fed)} doesn't catch up: {why}.");
        }

        /// <summary>
        /// Builds the feed book the simulation plans against: lanes, top-up and fuel settings, and,
        /// per lane, what is held, counted and available at the start.
        /// </summary>
        private static FeedBook Book(Fed fed, Supply supply, List<Lane> oreLanes, Lane fuel)
        {
            var tally = Counts.For(fed);
            var book = new FeedBook
            {
                OreLanes = oreLanes,
                FuelLane = fuel,
                TopUpAt = Settings.StationTopUpAt.Value,
                FuelOnlyWhileWorking = Settings.FuelOnlyWhileWorking.Value,
                Never = RuleLists.Never,
                Uncounted = !Counts.Covers(tally, fed),
                OutputsBack = !supply.Linked && Settings.NoLinkedOutput.Value == NoOutputChoice.PutAwayLikeTheQuickStack
            };
            foreach (var lane in oreLanes) Start(book, tally, lane, supply.CanGiveInput(lane.Input));
            if (fuel != null) Start(book, tally, fuel, supply.CanGiveFuel(fuel.Input));
            // Free room in linked outputs is recorded only when a full output is set to stop
            // feeding and linked outputs exist.
            if (Settings.LinkedOutputFull.Value == FullOutputChoice.StopFeedingTheStation && supply.LinkedOutputs.Count > 0)
            {
                book.LinkedRoomAtStart = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (string product in Stations.ProductsOf(fed))
                    book.LinkedRoomAtStart[product] = Products.LinkedRoom(supply.LinkedOutputs, product);
            }
            return book;
        }

        /// <summary>
        /// Records the start counts for a lane's input and product, and how much of the input the
        /// chests can give; lanes with no input are skipped.
        /// </summary>
        private static void Start(FeedBook book, Tally tally, Lane lane, int canGive)
        {
            if (lane?.Input == null) return;
            Count(book, tally, lane.Input);
            book.CanGiveAtStart[lane.Input] = canGive;
            if (lane.Product != null) Count(book, tally, lane.Product);
        }

        private static void Count(FeedBook book, Tally tally, string key)
        {
            book.HeldAtStart[key] = tally.HeldOf(key);
            book.CountedAtStart[key] = tally.CountedOf(key);
            int? reserve = RuleLists.ReserveOf(key);
            // Reserves and maximums are recorded only for items the rule lists name.
            if (reserve != null) book.Reserves[key] = reserve.Value;
            int? maximum = RuleLists.MaximumOf(key);
            if (maximum != null) book.Maximums[key] = maximum.Value;
        }

        /// <summary>
        /// One amount of one item for delivery, either made by the pass or being returned, at the
        /// world level it should carry.
        /// </summary>
        private sealed class Lot
        {
            internal string Key;
            internal ItemDrop Prefab;
            internal int Amount;
            internal bool Made;
            internal int Level;
        }

        /// <summary>
        /// True if any planned key is missing from what was taken, or was taken short; extra keys
        /// don't count. Example: planned 5 and took 3 gives true.
        /// </summary>
        private static bool Short(Dictionary<string, int> planned, Dictionary<string, int> took)
        {
            foreach (var want in planned)
                if (!took.TryGetValue(want.Key, out int has) || has < want.Value) return true;
            return false;
        }

        /// <summary>
        /// A copy of the book with each key's available amount set to what was actually taken, and
        /// 0 for keys not taken.
        /// </summary>
        private static FeedBook Limited(FeedBook book, Dictionary<string, int> took)
        {
            var limited = book.Fresh();
            // The keys are copied with ToList because the dictionary is changed inside the loop.
            foreach (string key in limited.CanGiveAtStart.Keys.ToList())
                limited.CanGiveAtStart[key] = took.TryGetValue(key, out int has) ? has : 0;
            return limited;
        }

        /// <summary>
        /// Per key, taken minus used, keeping only positive remainders. Example: took 10 coal and
        /// used 7 leaves 3; with null used all 10 count.
        /// </summary>
        private static Dictionary<string, int> Unused(Dictionary<string, int> took, Dictionary<string, int> used)
        {
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            if (took == null) return left;
            foreach (var give in took)
            {
                int given = used != null && used.TryGetValue(give.Key, out int u) ? u : 0;
                if (give.Value - given > 0) left[give.Key] = give.Value - given;
            }
            return left;
        }

        private static void Ledger(Dictionary<string, int> taken, Dictionary<string, int> queued)
        {
            // Taken inputs and queued items are recorded through two different Counts.Took
            // overloads.
            if (taken != null) foreach (var took in taken) Counts.Took(took.Key, took.Value);
            if (queued != null) foreach (var took in queued) Counts.Took(null, 0, took.Key, took.Value);
        }
        #endregion

        #region Delivery

        /// <summary>
        /// Collects, for the log line, the chests that were stowed into, the total moved and what
        /// was left at the station.
        /// </summary>
        private sealed class Delivered
        {
            private readonly HashSet<Container> chests = new HashSet<Container>();
            private readonly Dictionary<string, int> left = new Dictionary<string, int>(StringComparer.Ordinal);
            private int into;

            internal void Moved(StowResult result)
            {
                foreach (var dropped in result.Into) chests.Add(dropped.Key);
                into += result.Total;
            }

            internal void Left(string key, int amount)
            {
                left.TryGetValue(key, out int had);
                left[key] = had + amount;
            }

            internal string Describe()
            {
                string text = $"{into} into {chests.Count} chest(s)";
                if (left.Count > 0) text += $", left at the station: {Listed(left)}";
                return text;
            }
        }

        // Puts what the pass made into the station's linked outputs or nearby chests, and what
        // was taken but not used back into the chests it came from; whatever finds no room is
        // laid down at the station.
        private static Delivered Deliver(Fed fed, Dictionary<string, int> made, Dictionary<string, ItemDrop> products, Dictionary<string, ItemDrop> inputs, Dictionary<string, int> back, Dictionary<string, List<KeyValuePair<int, int>>> removed, bool cheated)
        {
            // Made products are stamped with the world level; returned inputs are split back into
            // the levels they were removed at.
            var delivered = new Delivered();
            var lots = new List<Lot>();
            if (made != null)
                foreach (var produce in made)
                {
                    var prefab = products.TryGetValue(produce.Key, out var name) ? name : RuleLists.ItemByShared(produce.Key);
                    Add(lots, new Lot { Key = produce.Key, Prefab = prefab, Amount = produce.Value, Made = true, Level = Game.m_worldLevel });
                }
            if (back != null)
                foreach (var give in back)
                {
                    var prefab = inputs.TryGetValue(give.Key, out var name) ? name : RuleLists.ItemByShared(give.Key);
                    int left = give.Value;
                    if (removed != null && removed.TryGetValue(give.Key, out var levels))
                        for (int i = levels.Count - 1; i >= 0 && left > 0; i--)
                        {
                            int portion = Math.Min(left, levels[i].Value);
                            Add(lots, new Lot { Key = give.Key, Prefab = prefab, Amount = portion, Made = false, Level = levels[i].Key });
                            left -= portion;
                        }
                    Add(lots, new Lot { Key = give.Key, Prefab = prefab, Amount = left, Made = false, Level = Game.m_worldLevel });
                }
            if (lots.Count == 0) return delivered;
            int holds = 0;
            // Counts the stacks every lot needs, so the scratch inventory has room for all of
            // them.
            foreach (var lot in lots) holds += CatchUpChoice.Stacks(lot.Amount, lot.Prefab.m_itemData.m_shared.m_maxStackSize).Count;
            // Eight columns and holds/8 + 2 rows: 17 stacks give 4 rows, 32 slots.
            var scratch = new Inventory("TopperUpper_CatchUp", null, 8, holds / 8 + 2);
            try
            {
                foreach (var lot in lots)
                    foreach (int stack in CatchUpChoice.Stacks(lot.Amount, lot.Prefab.m_itemData.m_shared.m_maxStackSize))
                    {
                        var item = lot.Prefab.m_itemData.Clone();
                        item.m_stack = stack;
                        item.m_dropPrefab = lot.Prefab.gameObject;
                        item.m_worldLevel = lot.Level;
                        // Only products carry the cheated mark; returned inputs do not.
                        item.m_cheated = lot.Made && cheated;
                        item.m_equipped = false;
                        scratch.AddItem(item);
                    }
                Links.Resolve(fed, out var linkedIn, out var linkedOut);
                var at = fed.Position;
                var linked = Settings.Rules(Settings.StationOutputReach);
                // Nearby chests exclude linked outputs, which are handled on their own.
                var near = ChestFinder.Find(at, linked).Where(chest => !linkedOut.Contains(chest)).ToList();
                List<Container> far = null;
                var asked = new HashSet<string>(StringComparer.Ordinal);
                foreach (var lot in lots)
                {
                    // Each key is handled once for products and once for returns, because StacksOf
                    // picks up every stack of that name in one go.
                    if (!asked.Add((lot.Made ? "+" : "-") + lot.Key)) continue;
                    if (lot.Made)
                    {
                        var stacks = StacksOf(scratch, lot.Key);
                        // Decides how much goes into linked outputs and how much is put away
                        // nearby, from the total, whether there are linked outputs and their room.
                        var plan = OutputChoice.Decide(stacks.Sum(item => item.m_stack), linkedOut.Count > 0, Products.LinkedRoom(linkedOut, lot.Key), Settings.NoLinkedOutput.Value, Settings.LinkedOutputFull.Value);
                        if (plan.IntoLinked > 0)
                        {
                            // Nearest linked outputs first, and reserved chests may be used.
                            var into = linkedOut.OrderBy(chest => (chest.transform.position - at).sqrMagnitude).ToList();
                            var withReserve = Stow.Rules(Settings.Rules(250f), false, false, false);
                            withReserve.Chests.UseReserved = true;
                            delivered.Moved(Stow.FromInventory(scratch, stacks, into, withReserve));
                        }
                        if (plan.PutAway > 0)
                        {
                            var rules = Stow.Rules(linked, Settings.OnlyWhereHeld.Value, Settings.FollowSetups.Value, Settings.LeaveOthersMarked.Value);
                            // Stacks are looked up again because the linked step may already have
                            // moved some.
                            delivered.Moved(Stow.FromInventory(scratch, StacksOf(scratch, lot.Key), near, rules));
                        }
                    }
                    else
                    {
                        var rules = Settings.Rules(Settings.StationReach);
                        // The station-reach chests are found once and reused for every returned
                        // input.
                        far ??= ChestFinder.Find(at, rules).Where(chest => !linkedOut.Contains(chest)).ToList();
                        // Returned inputs go to linked input chests first, then to other chests in
                        // reach that are not already in the list.
                        var toChests = linkedIn.Concat(far.Where(chest => !linkedIn.Contains(chest))).ToList();
                        var removal = Stow.Rules(rules, true, false, false);
                        delivered.Moved(Stow.FromInventory(scratch, StacksOf(scratch, lot.Key), toChests, removal));
                    }
                }
            }
            finally { LayDown(fed, scratch, delivered); }
            return delivered;
        }

        private static void Add(List<Lot> lots, Lot lot)
        {
            // Zero and negative amounts add nothing.
            if (lot.Amount <= 0) return;
            // An item with no shared data can't be made, so it is skipped with a warning.
            if (lot.Prefab?.m_itemData?.m_shared == null)
            {
                Module.Warn($"Topper-Upper's catch-up couldn't make {lot.Amount} of {lot.Key}: the game has no such item.");
                return;
            }
            lots.Add(lot);
        }

        private static List<ItemDrop.ItemData> StacksOf(Inventory scratch, string key)
            => scratch.GetAllItems().Where(item => item.m_shared.m_name == key && item.m_stack > 0).ToList();

        // Drops whatever is left at the station's output point, scattered a little around it.
        private static void LayDown(Fed fed, Inventory scratch, Delivered delivered)
        {
            var at = Stations.OutputOf(fed);
            var origin = at != null ? at.position : fed.Position + Vector3.up;
            var rotation = at != null ? at.rotation : Quaternion.identity;
            // A copy is walked; the scratch items are read only and the inventory is discarded
            // afterwards.
            foreach (var item in scratch.GetAllItems().ToList())
            {
                if (item?.m_dropPrefab == null || item.m_stack <= 0) continue;
                // Each stack lands within 0.2 metres of the output point, or one metre above the
                // station if it has none.
                var spawned = UnityEngine.Object.Instantiate(item.m_dropPrefab, origin + UnityEngine.Random.insideUnitSphere * 0.2f, rotation);
                var drop = spawned.GetComponent<ItemDrop>();
                if (drop == null) continue;
                drop.m_itemData.m_stack = item.m_stack;
                // The level is set after OnCreateNew, together with the stack and cheated mark
                // carried over.
                ItemDrop.OnCreateNew(drop, item.m_cheated);
                drop.m_itemData.m_worldLevel = item.m_worldLevel;
                delivered.Left(item.m_shared.m_name, item.m_stack);
            }
        }
        #endregion

        private static void Say(Fed fed, string text, bool worthIt)
        {
            if (!worthIt) return;
            // Any other setting says nothing.
            switch (Settings.CatchUpSayMade.Value)
            {
                case CatchUpSay.OverTheStation:
                    // Falls back to the top-left message when the floating text can't be shown.
                    if (!PutText.OverTheChest(fed.Position + Vector3.up * SayHeight, text)) DrareVex.Kit.Say.TopLeft(text, true);
                    break;
                case CatchUpSay.InTheLogOnly:
                    Module.Log.LogInfo(text);
                    break;
            }
        }

        private static string Describe(Fed fed)
        {
            var at = fed.Position;
            return $"{Names.Of(fed)} ({fed.Prefab} at {at.x:0},{at.y:0},{at.z:0})";
        }

        private static string Listed(Dictionary<string, int> amounts)
        {
            if (amounts == null || amounts.Count == 0) return "nothing";
            return string.Join(", ", amounts.Select(each => $"{each.Value} {Names.Item(each.Key)}"));
        }

        private static string Back(Dictionary<string, int> took, Dictionary<string, int> used)
        {
            var unused = Unused(took, used);
            if (unused.Count <= 0) return string.Empty;
            return " (" + Listed(unused) + " of it unused, after the chests gave less than planned, put back)";
        }

        private static void Lose(Exception error)
        {
            // Station flags such as CatchUpDone are left as they are; only the shared lists and
            // queue are emptied.
            lost = true;
            Fermenters.Clear();
            Ready.Clear();
            InLine.Clear();
            Module.Warn("Topper-Upper's catch-up stopped after an error; it stays off until the game is started again. Lights, stations and " +
                $"loose items go on as before.\n{error}");
        }

        /// <summary>
        /// Where a pass takes its inputs: linked input chests when there are any, otherwise chests
        /// within station reach; it keeps what was removed, by level, so leftovers can be returned.
        /// </summary>
        private sealed class Supply
        {
            internal readonly List<Container> LinkedOutputs;
            private readonly Taking inputs;
            private readonly Taking nearby;

            internal bool Linked { get; }

            internal Supply(Fed fed)
            {
                Links.Resolve(fed, out var linkedInputs, out LinkedOutputs);
                // Linked is true when any linked chest, input or output, exists.
                Linked = linkedInputs.Count > 0 || LinkedOutputs.Count > 0;
                var surface = Settings.Rules(Settings.StationReach);
                if (linkedInputs.Count > 0)
                {
                    inputs = new Taking(linkedInputs, Settings.LinkedKeepOne.Value,
                        Settings.Reserved.Value == ReservedChests.UsedLikeAnyOther);
                    // With linked inputs, nearby chests outside the links are used only for fuel,
                    // and only when that setting is chosen.
                    if (Settings.FuelWhenLinkedEmpty.Value == LinkedFuel.FromChestsNearby)
                        nearby = new Taking(ChestFinder.Find(fed.Position, surface).Where(chest => !linkedInputs.Contains(chest)),
                            surface.LeaveOne, surface.UseReserved);
                }
                else inputs = new Taking(ChestFinder.Find(fed.Position, surface),
                    surface.LeaveOne, surface.UseReserved);
            }

            internal int CanGiveInput(string key) => inputs.CanGive(key);

            // fuel may also come from around the station when the linked chests run out
            internal int CanGiveFuel(string key) => inputs.CanGive(key) + (nearby?.CanGive(key) ?? 0);

            internal void TakeInput(string key, int amount) => inputs.Take(key, amount);

            internal void TakeFuel(string key, int amount)
            {
                int from = inputs.Take(key, amount);
                // Linked chests are tried first and the rest comes from nearby. Example: 10 coal
                // needed and 6 given by linked chests means 4 from nearby.
                if (from < amount && nearby != null) nearby.Take(key, amount - from);
            }

            internal Dictionary<string, int> Totals()
            {
                var totals = new Dictionary<string, int>(StringComparer.Ordinal);
                // Adds up every level's amount for each key.
                foreach (var taking in Removed()) totals[taking.Key] = taking.Value.Sum(level => level.Value);
                return totals;
            }

            // Every stack taken, by the level it came out at.
            internal Dictionary<string, List<KeyValuePair<int, int>>> Removed()
            {
                var removed = new Dictionary<string, List<KeyValuePair<int, int>>>(StringComparer.Ordinal);
                // Linked or input chests come first and nearby second, so Deliver returns nearby
                // portions first.
                foreach (var taking in new[] { inputs, nearby })
                {
                    if (taking == null) continue;
                    foreach (var given in taking.Removed)
                    {
                        if (!removed.TryGetValue(given.Key, out var levels)) removed[given.Key] = levels = new List<KeyValuePair<int, int>>();
                        levels.AddRange(given.Value);
                    }
                }
                return removed;
            }

            internal int ChestsUsed => (inputs.ChangedCount) + (nearby?.ChangedCount ?? 0);

            internal void Finish()
            {
                // Nearby chests are finished even if finishing the input chests throws.
                try { inputs.Finish(); } finally { nearby?.Finish(); }
            }
        }
    }
}
