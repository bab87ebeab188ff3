/*
 * Puts one loadout on at a time as a staged job moved forward by Tick. The job waits until the
 * player can change, plans from the nearby chests, then asks the missing-items, last-ones and
 * confirm questions as needed through the pop-up delegates. After that an Exchange trades items
 * with the chests, the player is dressed, and the result is reported. The static current holds the
 * running Job: Begin sets it, End clears it, and a Job that is no longer current stops at its next
 * Step. Answers arrive through callbacks that act only while their job is current and still in the
 * Asking stage. Preview and Wears plan or check without moving anything.
 */
using Outfitter.Loadouts;
using DrareVex.Chests;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ItemDrop;
using Kit = DrareVex.Kit;

namespace Outfitter.Equip
{
    /// <summary>
    /// Equips a loadout from the chests: asks where anything is missing, where it would take the last ones from chests and,
    /// when set to, for a confirm; then exchanges with the chests, dresses the player and reports.
    /// </summary>
    internal static class Outfit
    {
        /// <summary>The outfit being done, if there is one. Only one at a time.</summary>
        private static Job current;

        /// <summary>The number given to the last outfit started.</summary>
        private static int lastId;

        /// <summary>The pop-ups that ask, and the one that takes a question down when the outfit ends while asking.</summary>
        internal static Func<string, string, string, Action<bool>, int> Ask;
        /// <summary>
        /// Like Ask, but takes a ListQuestion to draw as a list; each asking delegate returns a
        /// number for the open question, which the job keeps so Dismiss can take it down.
        /// </summary>
        internal static Func<ListQuestion, string, string, Action<bool>, int> AskList;
        /// <summary>
        /// Given the number an asking delegate returned, when the job ends while its question is
        /// still open.
        /// </summary>
        internal static Action<int> Dismiss;

        /// <summary>The three-answer question the last ones ask: take it anyway, take all but one, cancel.</summary>
        internal static Func<ListQuestion, string, string, string, Action<int>, int> AskThree;

        /// <summary>Called with each plan that is checked for missing items.</summary>
        internal static Action<EquipRequest, EquipPlan> ExplainMissing;

        /// <summary>Why the player couldn't change while the game was busy with them.</summary>
        private const string BusyWords = "you were busy (fighting, dodging, swimming, eating, or the game was still changing your gear)";

        /// <summary>Whether a reason only says that none was found.</summary>
        internal static bool PlainWhy(string why)
        {
            // Finish uses this to let a more telling reason found after dressing replace one of
            // these plain ones.
            return why == null || why == "none nearby" || why == "none in the chests set up for it" || why == "only broken ones nearby";
        }

        /// <summary>Whether an outfit is being done right now.</summary>
        internal static bool Busy { get { return current != null; } }

        /// <summary>The number of the last outfit started.</summary>
        internal static int LastId { get { return lastId; } }

        /// <summary>
        /// Starts putting an outfit on; <paramref name="done"/> gets the result when it's over.
        /// False when one is already going, the module is off, or there's nobody to dress.
        /// </summary>
        internal static bool Begin(EquipRequest request, Action<EquipResult> done)
        {
            // A second outfit is refused while one runs, not queued; a null request, loadout or
            // callback is refused too.
            if (Busy || !Module.IsOn || request?.Loadout == null || done == null) return false;
            IWearer wearer = WearerOf();
            if (wearer == null) return false;
            // The job becomes current before its first Step, because Step stops any job that is
            // not current.
            current = new Job(request, done, wearer, Clock());
            // Steps once right away, so a player who can change now gets the first question or the
            // start without waiting for the next Tick.
            current.Step(Clock());
            return true;
        }

        /// <summary>What putting the loadout on would do, planned from the chests nearby without moving anything.</summary>
        internal static EquipPlan Preview(EquipRequest request, bool explain = true)
        {
            IWearer wearer = WearerOf();
            if (wearer == null || request?.Loadout == null) return null;
            EquipRules rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
            // This exchange gets a callback that does nothing, since it is used only to build the
            // planner input and never runs.
            Exchange exchange = new Exchange(request, rules, wearer, x => { });
            List<ChestView> views = Exchange.Found(request, wearer);
            ChestView lent = Exchange.LentView(request.Lent);
            // The lent view is put at the front of the chest list.
            if (lent != null) views.Insert(0, lent);
            EquipPlan plan = EquipPlanner.Plan(exchange.Input(views));
            // Lets ExplainMissing fill in the reasons for missing items; callers can pass explain
            // as false to skip it.
            if (explain) ExplainMissing?.Invoke(request, plan);
            return plan;
        }

        /// <summary>
        /// Whether the player shows every worn piece the loadout asks for (checked without taking anything off).
        /// False for a loadout with nothing worn in it.
        /// </summary>
        internal static bool Wears(Player player, Loadout loadout)
        {
            if (player == null || loadout == null) return false;
            EquipRules rules = EquipRules.FromSettings(Settings.Mode.Value);
            bool any = false;
            // Items hidden on the belt in either hand count as shown, along with equipped ones.
            ItemData beltMain = GameHooks.HiddenRight(player), beltOff = GameHooks.HiddenLeft(player);
            foreach (LoadoutItem line in loadout.Items)
            {
                // Food lines and lines not worn are skipped; if no line is worn, any stays false
                // and the result is false.
                if (line.Worn == WornAs.None || line.Food != null) continue;
                any = true;
                bool found = false;
                string name = Codes.Template(line.Prefab)?.m_shared.m_name;
                foreach (ItemData item in player.GetInventory().GetAllItems())
                {
                    bool shown = player.IsItemEquiped(item) || item == beltMain || item == beltOff;
                    // Items are first filtered by the template's shared name; when the template is
                    // unknown the name is null and only the prefab and rule match decide.
                    if (!shown || (name != null && item.m_shared.m_name != name)) continue;
                    if (Capture.PrefabOf(item) == line.Prefab && Matching.Answers(item, line, rules)) { found = true; break; }
                }
                // One worn line with no matching shown item is enough to fail.
                if (!found) return false;
            }
            return any;
        }

        /// <summary>Advances the outfit currently getting done; does nothing while between outfits.</summary>
        internal static void Tick()
        {
            current?.Step(Clock());
        }

        /// <summary>Drops the outfit.</summary>
        internal static void Abandon()
        {
            current = null;
        }

        /// <summary>The local player as a wearer, or null.</summary>
        internal static Func<IWearer> WearerOf = () =>
            Player.m_localPlayer == null ? null : new PlayerWearer(Player.m_localPlayer);

        /// <summary>
        /// Unscaled time keeps the wait limits in real seconds even when the game's time scale
        /// changes.
        /// </summary>
        internal static Func<float> Clock = () => Time.unscaledTime;

        /// <summary>Shows the result to the player.</summary>
        internal static Action<EquipResult> Say = Messages.Show;

        /// <summary>One outfit, from the moment the player asked for it to the report.</summary>
        private sealed class Job
        {
            private readonly EquipRequest request;
            private readonly Action<EquipResult> done;
            private readonly IWearer wearer;
            private readonly float started;
            private readonly EquipRules rules;
            private readonly Exchange exchange;
            /// <summary>
            /// The stage starts as Waiting, the enum's first value.
            /// </summary>
            private Stage stage;
            /// <summary>
            /// When the current stage began; Starting and Dressing measure their time limits from
            /// it.
            /// </summary>
            private float stageSince;
            /// <summary>
            /// Set by Settled when dressing right after the exchange did not finish, so the job
            /// moves on to Dressing.
            /// </summary>
            private bool undressed;
            /// <summary>
            /// The number of the open pop-up, given to Dismiss if the job ends while asking.
            /// </summary>
            private int question;
            /// <summary>
            /// Which setting answered the last-ones question; SayAnswered stays quiet when it is
            /// Ask.
            /// </summary>
            private LastOneAnswer answeredBySetting;
            private List<KeyValuePair<string, string>> lastNames;
            /// <summary>
            /// A copy of the last-one allowances made when a setting answered, so SayAnswered can
            /// tell which were used.
            /// </summary>
            private Dictionary<string, int> lastAllowedAtStart;

            internal readonly int Id;

            internal Job(EquipRequest request, Action<EquipResult> done, IWearer wearer, float now)
            {
                this.request = request;
                this.done = done;
                this.wearer = wearer;
                started = now;
                stageSince = now;
                rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
                // Raises the shared counter and keeps the new value, so the first job is 1.
                Id = lastId = lastId + 1;
                // The exchange calls Settled when it settles, which is when the first dressing try
                // happens.
                exchange = new Exchange(request, rules, wearer, Settled) { LogId = Id };
                Outfitter.Study.StudyLog.Begin(Id, request, rules, wearer);
            }

            internal void Step(float now)
            {
                // A finished job ignores further ticks.
                if (stage == Stage.Over) return;
                // A job replaced or dropped by Abandon ends quietly, with no report.
                if (current != this) { stage = Stage.Over; return; }
                if (!Module.IsOn) { Cancel("Outfitter was switched off"); return; }
                if (wearer.Gone) { Cancel("you weren't there any more"); return; }
                switch (stage)
                {
                    case Stage.Waiting:
                        // Instant rules also need the player to be able to equip right now, not
                        // only be available.
                        if (wearer.Unavailable || (rules.Instant && !wearer.CanEquipNow))
                        {
                            // This wait is measured from when the job started; for example, with
                            // WaitSeconds 10 a player busy for 11 seconds gets a cancel naming
                            // why.
                            if (now - started > Settings.WaitSeconds.Value)
                                Cancel(wearer.Unavailable ? "you couldn't change just then" : BusyWords);
                        }
                        else Ready(now);
                        break;
                    case Stage.Asking:
                        // Nothing happens here; the pop-up callbacks move the job on.
                        break;
                    case Stage.Starting:
                        Start(now);
                        break;
                    case Stage.Exchanging:
                        if (exchange.Over)
                        {
                            // When Settled could not dress the player, the job goes to Dressing
                            // and steps again at once for a first retry.
                            Enter(undressed ? Stage.Dressing : Stage.Over, now);
                            if (stage == Stage.Over) Finish();
                            else Step(now);
                        }
                        break;
                    case Stage.Dressing:
                        // Dressing is retried each tick until it works or WaitSeconds pass since
                        // the stage began; then the result notes it and the job finishes anyway.
                        if (!wearer.Unavailable && DressNow()) Finish();
                        else if (now - stageSince > Settings.WaitSeconds.Value)
                        {
                            exchange.Result.NotPutOn.Add((wearer.Unavailable ? "you couldn't change just then" : BusyWords)
                                + ", so some pieces weren't put on");
                            Finish();
                        }
                        break;
                }
            }

            private void Ready(float now)
            {
                // This plan is built from the chests found now, and the questions that follow are
                // based on it.
                EquipPlan preview = exchange.PlanFound(Exchange.Found(request, wearer));
                ExplainMissing?.Invoke(request, preview);
                Outfitter.Study.StudyLog.Plan(Id, "asked", preview, null);
                int missingCount = preview.MissingCount;
                MissingItems choice = request.Missing ?? Settings.Missing.Value;
                // With EquipWhatsHere chosen, missing items are not asked about and the job goes
                // on.
                if (missingCount > 0 && choice != MissingItems.EquipWhatsHere)
                {
                    // A Cancel choice, or no pop-up to ask with, ends the job with the missing
                    // items recorded in the result.
                    if (choice == MissingItems.Cancel || Ask == null)
                    {
                        AddMissing(preview);
                        Cancel(Messages.MissingWords(preview, 3) + (choice == MissingItems.Cancel ? "" : " (no pop-up to ask with)"));
                    }
                    else
                    {
                        Enter(Stage.Asking, now);
                        Action<bool> answer = yes => Answered(yes, preview, Asked.Missing);
                        ListQuestion list = Messages.MissingList(request.Loadout, preview, rules.Mode);
                        Outfitter.Study.StudyLog.Question(Id, "missing items", list.Text());
                        // The list pop-up is used when there is one, and the text question
                        // otherwise.
                        question = AskList != null ? AskList(list, "Equip what's here", "Cancel", answer)
                            : Ask(Messages.MissingQuestion(request.Loadout, preview, rules.Mode), "Equip what's here", "Cancel", answer);
                    }
                }
                else Next(preview, Asked.Missing, now);
            }

            private void Next(EquipPlan preview, Asked done, float now)
            {
                // With nothing that would take a last one, the last-ones rule is turned off so the
                // exchange doesn't apply it.
                if (done == Asked.Missing && rules.LastOnes && !EquipPlanner.TakesLastOnes(preview)) rules.LastOnes = false;
                if (done == Asked.Missing && rules.LastOnes && EquipPlanner.TakesLastOnes(preview))
                {
                    // A setting that already answers skips the pop-up; the names are kept so
                    // SayAnswered can report them at the end.
                    if (rules.LastAnswer == LastOneAnswer.TakeItAnyway || rules.LastAnswer == LastOneAnswer.TakeAllButOne)
                    {
                        // Uses the same numbering as the three-answer pop-up: 0 takes them anyway,
                        // 1 takes all but one.
                        int answer = rules.LastAnswer == LastOneAnswer.TakeItAnyway ? 0 : 1;
                        Outfitter.Study.StudyLog.Line(Id, "answer", "question=last-ones answer="
                            + (answer == 0 ? "take-it-anyway" : "take-all-but-one") + " by=setting");
                        answeredBySetting = rules.LastAnswer;
                        lastNames = Messages.LastOnesNames(preview);
                        LastOnesChosen(answer, preview, now);
                        return;
                    }
                    else if (AskThree == null)
                    {
                        // Without a three-answer pop-up, the last-ones rule is turned off and the
                        // job goes on to the confirm step.
                        rules.LastOnes = false;
                        Outfitter.Study.StudyLog.Line(Id, "last-ones", Outfitter.Study.LogText.Pair("answer", "take-all-but-one") + " " + Outfitter.Study.LogText.Pair("why", "no-pop-up"));
                    }
                    else
                    {
                        Enter(Stage.Asking, now);
                        ListQuestion list = Messages.LastOnesList(request.Loadout, preview);
                        Outfitter.Study.StudyLog.Question(Id, "last ones", list.Text());
                        question = AskThree(list, "Take it anyway", "Take all but one", "Cancel",
                            answer => LastOnesAnswered(answer, preview));
                        return;
                    }
                }
                // The confirm is asked only once, only when the setting wants it, and only when
                // there is a pop-up for it.
                if (done != Asked.Confirm && Settings.Confirm.Value && Ask != null)
                {
                    Enter(Stage.Asking, now);
                    string text = Messages.ConfirmQuestion(request.Loadout, preview);
                    Outfitter.Study.StudyLog.Question(Id, "confirm", text);
                    question = Ask(text, "Equip", "Cancel", yes => Answered(yes, preview, Asked.Confirm));
                    return;
                }
                // Starting is entered before Start so its 5-second grace counts from now.
                Enter(Stage.Starting, now);
                Start(now);
            }

            private void Answered(bool yes, EquipPlan preview, Asked about)
            {
                // Module.Guard runs the answer under a description of what is being done.
                Module.Guard("answering Outfitter's question", () =>
                {
                    // A late answer, after the job ended or moved on, is ignored.
                    if (current != this || stage != Stage.Asking) return;
                    Outfitter.Study.StudyLog.Line(Id, "answer", "question=" + (about == Asked.Missing ? "missing-items" : "confirm") + " answer=" + (yes ? "yes" : "no"));
                    float now = Clock();
                    if (!yes)
                    {
                        // Saying no to the missing-items question records those items in the
                        // result before cancelling.
                        if (about == Asked.Missing) AddMissing(preview);
                        // The reason names whichever holds first: the module off, the player gone,
                        // or a plain cancel.
                        Cancel(!Module.IsOn ? "Outfitter was switched off" : wearer.Gone ? "you weren't there any more" : "you canceled it");
                        return;
                    }
                    Next(preview, about, now);
                });
            }

            private void LastOnesAnswered(int answer, EquipPlan preview)
            {
                Module.Guard("answering Outfitter's question", () =>
                {
                    if (current != this || stage != Stage.Asking) return;
                    Outfitter.Study.StudyLog.Line(Id, "answer", "question=last-ones answer=" + (answer == 0 ? "take-it-anyway" : answer == 1 ? "take-all-but-one" : "cancel") + " by=pop-up");
                    float now = Clock();
                    // Any answer other than 0 or 1 counts as cancel.
                    if (answer != 0 && answer != 1)
                    {
                        Cancel(!Module.IsOn ? "Outfitter was switched off" : wearer.Gone ? "you weren't there any more" : "you canceled it");
                        return;
                    }
                    LastOnesChosen(answer, preview, now);
                });
            }

            private void LastOnesChosen(int answer, EquipPlan preview, float now)
            {
                if (answer == 0)
                {
                    // Allowances are added up per key, so two wants with the same key and 1 and 2
                    // last ones allow 3.
                    rules.LastAllowed = new Dictionary<string, int>();
                    foreach (Want want in preview.Wants)
                        if (EquipPlanner.LastOnesOf(want) > 0)
                        {
                            int had; rules.LastAllowed.TryGetValue(want.Key, out had);
                            rules.LastAllowed[want.Key] = had + EquipPlanner.LastOnesOf(want);
                        }
                    // Only a setting's answer keeps this copy, since only then does SayAnswered
                    // report what was taken.
                    if (answeredBySetting != LastOneAnswer.Ask) lastAllowedAtStart = new Dictionary<string, int>(rules.LastAllowed);
                    Next(preview, Asked.LastOnes, now);
                }
                else
                {
                    rules.LastOnes = false;
                    // Taking all but one can leave more missing, so the chests are planned again
                    // with the last-ones rule off.
                    EquipPlan again = exchange.PlanFound(Exchange.Found(request, wearer));
                    ExplainMissing?.Invoke(request, again);
                    Outfitter.Study.StudyLog.Plan(Id, "asked-all-but-one", again, null);
                    MissingItems choice = request.Missing ?? Settings.Missing.Value;
                    // Asks again only when the new plan misses more than before; for example, 2
                    // missing before and 3 now brings back the missing-items question.
                    if (again.MissingCount > preview.MissingCount && choice != MissingItems.EquipWhatsHere)
                    {
                        if (choice == MissingItems.Cancel || Ask == null)
                        {
                            AddMissing(again);
                            Cancel(Messages.MissingWords(again, 3) + (choice == MissingItems.Cancel ? "" : " (no pop-up to ask with)"));
                        }
                        else
                        {
                            Enter(Stage.Asking, now);
                            Action<bool> next = yes => Answered(yes, again, Asked.Missing);
                            ListQuestion list = Messages.MissingList(request.Loadout, again, rules.Mode);
                            Outfitter.Study.StudyLog.Question(Id, "missing items", list.Text());
                            question = AskList != null ? AskList(list, "Equip what's here", "Cancel", next)
                                : Ask(Messages.MissingQuestion(request.Loadout, again, rules.Mode), "Equip what's here", "Cancel", next);
                        }
                    }
                    else Next(again, Asked.LastOnes, now);
                }
            }

            private void Start(float now)
            {
                if (wearer.Unavailable)
                {
                    // A player not free to change gets 5 seconds from entering Starting before the
                    // job is cancelled.
                    if (now - stageSince > 5f) Cancel("you couldn't change just then");
                    return;
                }
                // When the exchange can't begin a round, the job stays in Starting and tries again
                // on the next Tick for up to 5 seconds.
                if (!exchange.NextRound())
                {
                    if (now - stageSince > 5f) Cancel("the chests nearby are busy");
                    return;
                }
                Enter(Stage.Exchanging, now);
                Step(now);
            }

            private void Settled(Exchange exchange)
            {
                // Dressing is tried as soon as the chests settle; a failure leaves undressed set
                // so Step moves to Dressing.
                undressed = !DressNow();
            }

            /// <summary>True once the player is wearing as much of the loadout as there is gear for.</summary>
            private bool DressNow()
            {
                if (wearer.Gone) return false;
                // An empty chest list plans from what the player holds now.
                PlanInput plan = exchange.Input(new List<ChestView>());
                return Dress.Run(EquipPlanner.Plan(plan), plan, wearer, rules, exchange.Result, exchange.StayOn, exchange.OffHands);
            }

            private void AddMissing(EquipPlan plan)
            {
                foreach (Want want in plan.Wants)
                    if (want.Missing > 0) exchange.Result.Missing.Add(new MissingItem { Item = want.First, Count = want.Missing, Why = want.Why });
            }

            private void Enter(Stage next, float now)
            {
                stage = next;
                stageSince = now;
            }

            private void Cancel(string why)
            {
                EquipResult result = exchange.Result;
                result.Cancelled = true;
                result.WhyCancelled = why;
                End(result);
            }

            private void Finish()
            {
                EquipResult result = exchange.Result;
                EquipPlan last = exchange.LastPlan;
                if (last != null)
                {
                    // What each one is still short of by the end, with the reason that explains it best.
                    EquipPlan now = EquipPlanner.Plan(exchange.Input(new List<ChestView>()));
                    // Keeps each want's reason from before ExplainMissing runs, since that call
                    // can change them.
                    Dictionary<Want, string> beforeTheDress = new Dictionary<Want, string>();
                    foreach (Want want in now.Wants) beforeTheDress[want] = want.Why;
                    ExplainMissing?.Invoke(request, now);
                    foreach (Want want in now.Wants)
                    {
                        if (want.Missing <= 0) continue;
                        // A reason that ExplainMissing changed is kept aside, to be used if
                        // nothing better explains the gap.
                        string letGo = want.Why != beforeTheDress[want] ? want.Why : null;
                        string why = beforeTheDress[want];
                        foreach (Want beforeTheFetch in last.Wants)
                            if (ReferenceEquals(beforeTheFetch.First, want.First) && beforeTheFetch.Why != null) why = beforeTheFetch.Why;
                        // A generic reason is swapped for one the exchange recorded for that item,
                        // if it has one.
                        if (why == null || why == "none nearby" || why == "not enough nearby"
                            || why == "none in the chests set up for it" || why == "not enough in the chests set up for it")
                            if (exchange.Reasons.TryGetValue(want.First, out string saidSomewhere)) why = saidSomewhere;
                        // A plain not-found reason gives way to the one ExplainMissing gave.
                        if (letGo != null && PlainWhy(why)) why = letGo;
                        result.Missing.Add(new MissingItem { Item = want.First, Count = want.Missing, Why = why ?? "none nearby" });
                    }
                }
                SayAnswered();
                End(result);
            }

            /// <summary>Says what the setting's answer to the last-ones question took, naming the items it was about.</summary>
            private void SayAnswered()
            {
                // Reports only when a setting answered, names were kept, and the say setting asks
                // for it.
                if (answeredBySetting == LastOneAnswer.Ask || lastNames == null || !LastOneSettings.SaysOf(Settings.SayGivenAnswer)) return;
                List<string> items = new List<string>();
                foreach (KeyValuePair<string, string> pair in lastNames)
                {
                    // Under all-but-one every named item counts as having had its last ones taken.
                    bool taken = answeredBySetting == LastOneAnswer.TakeAllButOne;
                    int allowed;
                    if (!taken && lastAllowedAtStart != null && lastAllowedAtStart.TryGetValue(pair.Key, out allowed))
                    {
                        // Under take-anyway an item counts when its allowance shrank; for example,
                        // 3 allowed at start and 1 left means 2 were taken.
                        int left; taken = allowed - (rules.LastAllowed != null && rules.LastAllowed.TryGetValue(pair.Key, out left) ? left : 0) > 0;
                    }
                    // Each name is listed once even when several keys share it.
                    if (taken && !items.Contains(pair.Value)) items.Add(pair.Value);
                }
                string line = LastOneSettings.AnsweredLine(answeredBySetting, items);
                if (line != null) Kit.Say.TopLeft(line);
            }

            private void End(EquipResult result)
            {
                // Read before the stage changes, so the open pop-up can still be taken down.
                bool asking = stage == Stage.Asking;
                stage = Stage.Over;
                // Stops the exchange, and clears current only if this job still holds it.
                exchange.Cancel();
                if (current == this) current = null;
                if (asking) Dismiss?.Invoke(question);
                // The summary is built from the final result, after the missing items and any
                // cancel reason were set.
                result.Line = Messages.Line(request, result);
                Outfitter.Study.StudyLog.End(Id, request, result, wearer, exchange.LastPlan,
                    () => EquipPlanner.Plan(exchange.Input(new List<ChestView>())));
                // The player is told before the caller's callback gets the result.
                Say?.Invoke(result);
                done(result);
            }

            /// <summary>Which question was answered: the missing-items one, the last-ones one, or the confirm one.</summary>
            private enum Asked
            {
                /// <summary>The list of items that aren't in the chests.</summary>
                Missing,

                /// <summary>The question about taking the last ones.</summary>
                LastOnes,

                /// <summary>The question asked before the move, when the setting wants to be asked.</summary>
                Confirm
            }
        }

        /// <summary>
        /// Waiting is first so a new job begins by waiting until the player can change.
        /// </summary>
        private enum Stage { Waiting, Asking, Starting, Exchanging, Dressing, Over }
    }
}
