/*
 * Coordinates the work an armor stand does with the wearer's inventory: saving what the wearer
 * carries and wears to a stand, hanging worn pieces back, unmarking and posing a stand, and
 * putting a stand's loadout on, whether at the stand, from Outfitter's window or with pieces lent
 * by other stands nearby. Only one job runs at a time, kept in the static field job. Each
 * operation builds a Job, stores it, asks StandClaims to hold its stands, and does its work in the
 * claim callback only if that Job is still the current one. An equip takes the stand's and the
 * lenders' pieces into the inventory and calls Outfitter.Equip.Outfit.Begin. Its Equipped callback
 * claims stands again to hang what came off and to return unused pieces. Tick must run every frame
 * to renew the holds and to end an equip whose callback never comes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Study;
using UnityEngine;

namespace Outfitter.Stands
{
    /// <summary>
    /// One job a stand does at a time: taking the pieces onto itself and hanging
    /// things back, or putting a loadout onto the wearer (at the stand or from the
    /// window). The claim hold ends when Outfitter is free again, so a long equip
    /// keeps the stand to itself.
    /// The stand is checked again when the claim's answer arrives, because that
    /// answer can come a moment later and can be no.
    /// </summary>
    internal static class StandJob
    {
        /// <summary>
        /// How long an equip may stay silent (Outfitter no longer busy, yet no
        /// callback) before the job gives up its stands.
        /// </summary>
        private const float LostEquip = 2f;

        /// <summary>
        /// The job under way, or null when none is. Every claim and equip callback compares its own
        /// Job against this field, so a callback that belongs to an ended or replaced job does
        /// nothing.
        /// </summary>
        private static Job job;
        /// <summary>
        /// Number that Stands returned for the question or name window now open, or 0 when none is.
        /// SwitchedOff uses it to dismiss the window, and each answer clears it only if it still
        /// holds that answer's own number.
        /// </summary>
        private static int asking;
        /// <summary>
        /// Log id of the job that End last closed. Said uses it for text said just after a job
        /// ended.
        /// </summary>
        private static int lastLogId;
        /// <summary>
        /// Clock time at which End last closed a logged job. Because it starts at float.MinValue,
        /// Clock minus this value starts far above Said's 0.05 window, so no text is tied to
        /// lastLogId before a job has ended.
        /// </summary>
        private static float lastEndedAt = float.MinValue;

        /// <summary>True while a stand job is under way: a stand can't start another.</summary>
        internal static bool Busy
        {
            // Covers only this class's own job. Callers check Outfitter.Equip.Outfit.Busy and
            // StandClaims.Busy separately.
            get { return job != null; }
        }

        /// <summary>
        /// Called every frame. Holds the job's stands, and ends an equip job that
        /// Outfitter has stopped working on without calling back.
        /// </summary>
        internal static void Tick()
        {
            // With no job, nothing is held and nothing is timed.
            if (job == null) return;

            // The same clock that TakeAndBegin and EquipLending use to stamp EquipSeen, so the
            // differences below are in one unit.
            float now = Stands.Clock();
            // The hold is renewed every frame with a short length, so it lasts only as long as the
            // job does: once End clears job, Tick stops renewing it and the holds lapse.
            foreach (IStand stand in job.Stands)
                StandClaims.Hold(stand, 1f);

            // Only equip jobs are timed here. Other jobs end inside their claim callbacks.
            if (job.Equipping)
            {
                // Outfitter is still putting things on: the job waits for it.
                if (Outfitter.Equip.Outfit.Busy)
                {
                    // EquipSeen follows the last frame in which Outfitter was busy. For example,
                    // if Outfitter is busy until clock 10.0 and no callback comes, the job ends on
                    // the first frame after 12.0.
                    job.EquipSeen = now;
                    return;
                }
                // A transaction that never settles would leave the stands held
                // forever: after LostEquip seconds the job ends.
                if (now - job.EquipSeen > LostEquip)
                    End();
            }
        }

        /// <summary>
        /// Loadout Stands switched off mid-equip: the transaction finishes what it started
        /// (it isn't interrupted), and nothing more goes onto the stand. The pieces
        /// that came off the stand are left where Outfitter put them - with the wearer.
        /// </summary>
        internal static void SwitchedOff()
        {
            // During an equip, the stand's pieces and any lent pieces are already in the
            // inventory, so the message says where they are.
            if (job != null && job.Equipping)
            {
                // Moved is set only once an equip has taken pieces (TakeAndBegin, or an empty list
                // from EquipLending), so it can still be null here.
                int moved = job.Moved != null ? job.Moved.Count : 0;
                // For example, 3 moved pieces give "the stand's 3 pieces came to your inventory;
                // ".
                string came = moved > 0 ? "the stand's " + Pieces(moved) + " came to your inventory; " : string.Empty;
                if (job.Lent.Count > 0)
                    came = came + Pieces(job.Lent.Count) + " your other stands lent came too; ";
                Said("Loadout Stands is off: Outfitter finishes the equip on its own, and nothing more goes onto a stand ("
                     + came
                     + "what Outfitter doesn't put away stays in your inventory).", false);
            }
            else if (job != null && job.Homing + job.Leftover > 0)
                Said("Loadout Stands is off: " + Pieces(job.Homing + job.Leftover) + " waiting to go onto a stand stayed in your inventory.", false);
            // The job is dropped without End, so no end line is logged and lastLogId stays as it
            // was. Because Tick stops renewing, the holds lapse.
            job = null;
            if (asking != 0)
            {
                // The number is copied before asking is zeroed, so the answer callback, if it
                // still fires, finds asking different from its own number and leaves it alone.
                int number = asking;
                asking = 0;
                Stands.Dismiss(number);
            }
        }

        /// <summary>True when the stand is still there and there's still a wearer.</summary>
        private static bool StillThere(IStand stand)
        {
            // A question's or name's answer is only acted on when all three still hold: the stand
            // feature is on, the stand exists, and there is a wearer.
            return Stands.Active
                && stand != null && stand.Valid
                && Outfitter.Equip.Outfit.WearerOf() != null;
        }

        /// <summary>
        /// A yes/no through Stands' ask. When the answer finds the stand gone
        /// instead, the answer is forgotten and a yes says the stand is gone.
        /// </summary>
        internal static void Ask(IStand stand, string question, string yes, string no, System.Action<bool> then)
        {
            // Declared before the call so the callback can capture it. It holds the real number
            // once Stands.Ask returns.
            int number = 0;
            number = Stands.Ask(question, yes, no, answer =>
            {
                // Only the open question clears asking, so a newer question's number is not wiped
                // by an older answer.
                if (asking == number)
                    asking = 0;
                // The stand was there when the question was asked, but the answer can come later,
                // so it is checked again here.
                if (StillThere(stand))
                {
                    then(answer);
                    return;
                }
                // A "no" to a stand that has gone is dropped silently. Only a "yes" reports it,
                // through SayGone.
                if (answer)
                    SayGone(stand);
            });
            // Stored after Stands.Ask returns, so SwitchedOff can dismiss this window.
            asking = number;
        }

        private static void SayGone(IStand stand)
        {
            // Says "gone" only when the stand itself has gone. If the answer failed because the
            // feature is off or there is no wearer, nothing is said.
            if (Stands.Active && Outfitter.Equip.Outfit.WearerOf() != null && (stand == null || !stand.Valid))
                SaidOutside("The stand is gone.", true);
        }

        /// <summary>A name through the name window, forgotten when the stand goes.</summary>
        private static void AskName(IStand stand, string heading, string filled, System.Action<string> then)
        {
            // A null emptyShows makes the other overload use Stands.Name instead of NameOrEmpty.
            AskName(stand, heading, filled, null, then);
        }

        /// <summary>
        /// A name through the name window (emptyShows lets an empty name show the
        /// caller's placeholder), forgotten when the stand goes.
        /// </summary>
        internal static void AskName(IStand stand, string heading, string filled, string emptyShows, System.Action<string> then)
        {
            int number = 0;
            // Unlike Ask, any answer to a stand that has gone reports it, since a name has no
            // "no".
            System.Action<string> answer = name =>
            {
                // Same rule as in Ask: only the open window's number is cleared.
                if (asking == number)
                    asking = 0;
                if (StillThere(stand))
                    then(name);
                else
                    SayGone(stand);
            };
            // Either call returns the number later stored in asking. Both are given the same
            // answer callback.
            number = emptyShows == null
                ? Stands.Name(heading, filled, answer)
                : Stands.NameOrEmpty(heading, filled, answer, emptyShows);
            asking = number;
        }

        /// <summary>What the stand's own rules still allow (build-only, wards).</summary>
        internal static bool StillMayUse(IStand stand)
        {
            // The same test Ready makes, but with MayUse's second argument false. Claim callbacks
            // use it to recheck a stand after the claim's answer.
            return stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false);
        }

        /// <summary>
        /// Holds the stands while the frame runs, and refuses when Outfitter or
        /// another stand is busy.
        /// </summary>
        internal static bool Claim(IReadOnlyList<IStand> stands, System.Action<StandClaimResult> inFrame, string what = "stand-window-edit")
        {
            // Returns false with no message when the feature is off or there are no stands, so the
            // caller decides what to say.
            if (!Stands.Active || stands == null || stands.Count == 0) return false;
            // Any of three busy states refuses: this class's job, Outfitter's own equip, or a
            // pending StandClaims request.
            if (Busy || Outfitter.Equip.Outfit.Busy || StandClaims.Busy)
            {
                SaidOutside("Outfitter is busy: try again in a moment.", true);
                return false;
            }
            // The job is stored before StandClaims.Start, so Busy is already true while the claim
            // is pending.
            Job current = new Job();
            current.Stands.AddRange(stands);
            // The wearer is logged as the job begins. LogId stays 0 when StudyLog is off, and
            // every later check depends on that 0.
            current.LogId = Logged(what, stands, Outfitter.Equip.Outfit.WearerOf(), null);
            job = current;
            // StandClaims.Start returns false when it cannot begin a claim. When it does begin,
            // the callback runs later with the held result.
            if (!StandClaims.Start(stands, held =>
            {
                // A callback from a job that has since ended or been replaced is ignored.
                if (job != current) return;
                // The job is ended before inFrame runs, so inFrame can start another stand job.
                // End(false) also sets lastLogId and lastEndedAt, so Said calls inside inFrame in
                // the same frame are still logged under this job.
                End(false);
                // The end line is written in finally, after inFrame, so the job's log lines come
                // before it even if inFrame throws.
                try { inFrame(held); }
                finally
                {
                    if (current.LogId > 0)
                        StudyLog.StandEnd(current.LogId, current.Stands, Outfitter.Equip.Outfit.WearerOf(), null);
                }
            }))
            {
                // Here End logs the end line at once, because no callback will come.
                End();
                // Said, not SaidOutside: the job has just ended, so this text is logged under its
                // id.
                Said("Outfitter is busy: try again in a moment.", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lets Claim's callers word a claim that failed, with the same texts this class uses.
        /// </summary>
        internal static string NotHeldWords(StandClaimResult held)
        {
            return NotHeld(held);
        }

        /// <summary>A reset forgot the job: a stand can start again.</summary>
        internal static void Forget()
        {
            // Unlike End, nothing is logged and lastLogId is untouched. An answer to an open
            // window can still arrive, and it then finds asking already 0.
            job = null;
            asking = 0;
        }

        /// <summary>The job is over: release what it holds and ignore the frame.</summary>
        private static void End(bool log = true)
        {
            // The job is cleared first, so Busy is false even if logging below throws. Nothing is
            // released explicitly here: with job null, Tick stops renewing the holds.
            Job was = job;
            job = null;
            // A LogId of 0 means StudyLog was off when the job began, so there is nothing to
            // close.
            if (was != null && was.LogId > 0)
            {
                // Kept so that text said right after this End, in the same frame, is logged under
                // this job.
                lastLogId = was.LogId;
                lastEndedAt = Stands.Clock();
                // Claim-style callers pass false and write the end line themselves after their
                // frame's work.
                if (log)
                    StudyLog.StandEnd(was.LogId, was.Stands, Outfitter.Equip.Outfit.WearerOf(), null);
            }
        }

        /// <summary>
        /// Text said at a stand, and - while Study's log is on - a copy into the log,
        /// marked with the job it's about (or the job that just ended).
        /// </summary>
        internal static void Said(string text, bool isError = false)
        {
            // The id chosen is the current job's, else the job that ended within 0.05 of the
            // clock, else 0. For example, a job ended at 5.00: text at 5.03 goes under its id,
            // text at 5.10 under 0.
            if (StudyLog.On)
                StudyLog.StandSaid(job != null && job.LogId > 0 ? job.LogId : Stands.Clock() - lastEndedAt <= 0.05f ? lastLogId : 0, text);
            Stands.Say(text, isError);
        }

        /// <summary>Text said at no particular job.</summary>
        private static void SaidOutside(string text, bool center)
        {
            // Id 0 means the text is about no job, even if one is running.
            SaidAs(0, text, center);
        }

        private static void SaidAs(int id, string text, bool center)
        {
            if (StudyLog.On)
                StudyLog.StandSaid(id, text);
            Stands.Say(text, center);
        }

        /// <summary>
        /// Returns 0 when the log is off. Every LogId &gt; 0 check in this class relies on that.
        /// </summary>
        private static int Logged(string what, IEnumerable<IStand> stands, Outfitter.Equip.IWearer wearer, string pairs = null)
        {
            return StudyLog.On ? StudyLog.StandBegin(what, stands, wearer, pairs) : 0;
        }

        /// <summary>Wears the stand's loadout, at the stand.</summary>
        internal static void Equip(IStand stand)
        {
            // Ready says its own refusal for busy and may-not-use cases. It returns null silently
            // when the feature is off, the stand is invalid, or the wearer is missing or
            // unavailable.
            Outfitter.Equip.IWearer wearer = Ready(stand);
            if (wearer == null || StandPersonal.Refused(stand)) return;

            // An unmarked stand has no loadout to put on, so the message points to the save key
            // instead.
            StandMark mark = StandMark.Read(stand);
            if (!mark.Marked)
            {
                SaidOutside("This stand holds no loadout: " + StandInput.Text(StandSettings.SaveKey.Value) + " saves what you carry and wear to it.", true);
                return;
            }

            bool mine;
            // mine tells whether the mark is this player's own. The returned loadout can come from
            // the list or from the copy the stand carries.
            Loadout loadout = StandLoadouts.Of(mark, Stands.Me(), out mine);
            // The others-stands setting is checked before whether the loadout was found, so a
            // stand of someone else's is refused with its owner's name.
            if (!mine && StandSettings.Others.Value == OthersStands.LeaveThemAlone)
            {
                SaidOutside("This stand holds " + Whose(mark) + Named(mark) + ": your settings leave others' stands alone.", true);
                return;
            }
            if (loadout == null)
            {
                SaidOutside("This stand's loadout" + Named(mark) + " isn't in your list, and the stand carries no copy of it.", true);
                return;
            }
            // An empty loadout would equip nothing, so the message sends the player to the window
            // key first.
            if (loadout.Items.Count == 0)
            {
                SaidOutside(loadout.Name + " is empty: put items into it in Outfitter's window (" + StandInput.Text(Settings.WindowKey.Value) + ") first.", true);
                return;
            }
            // Checked last, after every test about the stand and loadout, so those reasons take
            // priority in the message.
            if (!wearer.CanEquipNow)
            {
                SaidOutside("Not now: you're busy (fighting, dodging, swimming or eating).", true);
                return;
            }

            // Rules come from the stand's mode setting, through Mode().
            EquipRules rules = Rules();
            List<StandPiece> pieces = StandPlan.Pieces(loadout, stand);
            // StandPlan.Decide chooses between hanging the worn pieces back and putting the
            // loadout on.
            StandAction action = StandPlan.Decide(stand, wearer, pieces, rules);
            if (action == StandAction.HangBack)
            {
                HangBack(stand, loadout, pieces, rules, mine);
                return;
            }
            // A null centre marks this as an equip at the stand, logged as from_window false, and
            // null told means no window receives the result.
            PutOn(stand, wearer, loadout, rules, mine, Mode(), null, null);
        }

        /// <summary>
        /// Puts a window loadout on at its stand nearby. Returns true when it took
        /// the equip over (false: no such stand, the caller runs the plain equip).
        /// </summary>
        internal static bool EquipFromWindow(Loadout loadout, EquipMode mode, System.Action<string> said)
        {
            // Returns false only when there is no stand for this loadout nearby. Every refusal
            // after that returns true through WindowRefused, so the caller does not also run the
            // plain equip.
            Outfitter.Equip.IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            IStand stand = wearer != null ? WindowStand(loadout, wearer.Position) : null;
            if (stand == null) return false;
            // The same three busy states as Claim and Ready.
            if (Busy || Outfitter.Equip.Outfit.Busy || StandClaims.Busy)
                return WindowRefused("Outfitter is busy: try again in a moment.", said);
            // Unavailable is checked before the empty loadout and before CanEquipNow, so that
            // reason is said first.
            if (wearer.Unavailable)
                return WindowRefused("Not now: you can't change just then.", said);
            if (loadout.Items.Count == 0)
                return WindowRefused(loadout.Name + " is empty: put items into it first.", said);
            if (!wearer.CanEquipNow)
                return WindowRefused("Not now: you're busy (fighting, dodging, swimming or eating).", said);
            string name = StandTitle.Read(stand);
            // "<name>'s stand" when the name doesn't already say it: a stand named by
            // what it holds ("Loot Stand") says it; a bare character name doesn't.
            string role = name.Length > 0 ? name : loadout.Name.IndexOf("stand", System.StringComparison.OrdinalIgnoreCase) >= 0 ? loadout.Name : loadout.Name + "'s stand";
            // Said to the window only: SaidOutside is not used for this progress line.
            said?.Invoke("Putting " + loadout.Name + " on at " + role + "...");
            // A clone is passed, so the job works on its own Loadout instance. The rules come from
            // the window's mode, not from the stand's mode setting. mine is true, and the stand's
            // position as centre marks a window equip.
            PutOn(stand, wearer, loadout.Clone(), EquipRules.FromSettings(mode), true, mode, stand.Position, said);
            return true;
        }

        /// <summary>The stand nearby that a window equip of this loadout goes through, if any.</summary>
        internal static IStand WindowStand(Loadout loadout, Vector3 at)
        {
            // A missing WindowEquip setting counts as off, as does the feature being off.
            if (loadout == null || StandSettings.WindowEquip == null || !StandSettings.WindowEquip.Value || !Stands.Active) return null;
            return StandEdits.StandOf(loadout, at, null, true);
        }

        /// <summary>
        /// Fills a window preview's request with where the stands lend from and what
        /// they'd lend; returns the loadout's stand, or null when there's none.
        /// </summary>
        internal static IStand PreviewRequest(EquipRequest request)
        {
            Outfitter.Equip.IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            // No wearer or no loadout means there is nothing to preview, and the request is left
            // unchanged.
            if (wearer == null || request?.Loadout == null) return null;
            IStand stand = WindowStand(request.Loadout, wearer.Position);
            if (stand == null)
            {
                // Without a stand, lending is measured from the wearer. Loans(null, ...) lends
                // only when the lend setting allows any equip.
                request.LendFrom = wearer.Position;
                // Seen is the item as read on the lending stand, which is what the preview shows.
                List<ItemDrop.ItemData> lent = Loans(null, wearer, request).ConvertAll(loan => loan.Seen);
                // Lent stays as it was when nothing would be lent.
                if (lent.Count > 0)
                    request.Lent = lent;
                return null;
            }
            // These fields mirror what Request sets for a real stand equip, so the preview
            // searches and lends the way the equip will.
            request.Centre = stand.Position;
            request.NearFirst = StandSettings.NearFirst.Value ? (Vector3?)stand.Position : null;
            request.NearRange = StandSettings.NearRange.Value;
            request.LendFrom = stand.Position;
            request.LendStand = stand.Key;
            // The stand's own pieces come first, then each loan's piece, all as one Lent list.
            List<ItemDrop.ItemData> onIt = OnIt(stand);
            foreach (Loan loan in Loans(stand, wearer, request))
                onIt.Add(loan.Seen);
            request.Lent = onIt;
            return stand;
        }

        /// <summary>
        /// Used by Equip and Save before any job is made.
        /// </summary>
        private static Outfitter.Equip.IWearer Ready(IStand stand)
        {
            Outfitter.Equip.IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            // These refusals are silent. The busy and may-not-use refusals below are said.
            if (!Stands.Active || stand == null || !stand.Valid || wearer == null || wearer.Unavailable) return null;
            if (Busy || Outfitter.Equip.Outfit.Busy || StandClaims.Busy)
            {
                SaidOutside("Outfitter is busy: try again in a moment.", true);
                return null;
            }
            bool built = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
            // MayUse's second argument is true here, where StillMayUse passes false.
            if (!stand.MayUse(built, true))
            {
                // If the stand would pass without the built-only rule, that rule is named. Any
                // other refusal is reported as a ward.
                SaidOutside(built && stand.MayUse(false, false) ? "You didn't build this stand (your settings: only stands you built)." : "You may not use this stand (a ward).", true);
                return null;
            }
            return wearer;
        }

        internal static EquipRules Rules()
        {
            // Shares Mode() with Equip, so stand equips and hang-backs use the same rules.
            return EquipRules.FromSettings(Mode());
        }

        internal static EquipMode Mode()
        {
            // Maps the stand's own mode setting onto Outfitter's EquipMode.
            switch (StandSettings.Mode.Value)
            {
                case StandMode.FullyReplace:
                    return EquipMode.FullyReplace;
                case StandMode.SwapGearOnly:
                    return EquipMode.SwapGearOnly;
                case StandMode.SwapGearAndAddTheRest:
                    return EquipMode.SwapGearAndAddTheRest;
                // Any other stand mode value falls back to Outfitter's own mode setting.
                default:
                    return Settings.Mode.Value;
            }
        }

        private static string NotHeld(StandClaimResult held)
        {
            // A Gone count above 0 means at least one claimed stand had gone. Otherwise the stand
            // is reported as busy elsewhere.
            return held.Gone <= 0 ? "The stand didn't answer: someone else is using it. Try again in a moment." : "The stand is gone.";
        }

        /// <summary>
        /// Used when several stands were claimed, where Gone might count a lender, so this stand's
        /// own Valid decides.
        /// </summary>
        private static string NotHeld(IStand stand)
        {
            return stand.Valid ? "The stand didn't answer: someone else is using it. Try again in a moment." : "The stand is gone.";
        }

        private static void PutOn(IStand stand, Outfitter.Equip.IWearer wearer, Loadout loadout, EquipRules rules, bool mine, EquipMode mode, Vector3? centre, System.Action<string> told)
        {
            // Homes is planned before the claim, from what the wearer wears and carries now. The
            // home stands are not claimed here: Equipped claims them after the equip.
            Dictionary<ItemDrop.ItemData, Home> home = Homes(stand, wearer, loadout, rules);
            // Loans are planned from a Request built the same way TakeAndBegin later builds the
            // real one.
            List<Loan> loans = Loans(stand, wearer, Request(stand, loadout, mode, centre));
            Job current = new Job { Told = told };
            current.Stands.Add(stand);
            // Each lending stand is claimed once, however many pieces it lends, and is added to
            // the job's Stands so Tick holds it.
            List<IStand> claiming = new List<IStand> { stand };
            foreach (Loan loan in loans)
            {
                if (!claiming.Contains(loan.From))
                {
                    claiming.Add(loan.From);
                    current.Stands.Add(loan.From);
                }
            }
            // Only logging work. It also lists the home stands, though they are not claimed yet.
            if (StudyLog.On)
            {
                List<IStand> logged = new List<IStand>(claiming);
                foreach (Home each in home.Values)
                    if (!logged.Contains(each.Stand))
                        logged.Add(each.Stand);
                current.LogId = Logged("put-on", logged, wearer,
                    LogText.Pair("stand", StudyLog.Id(stand)) + " " + LogText.Pair("loadout", loadout.Id) + " "
                    + LogText.Pair("name", mine ? loadout.Name : "another-player's") + " " + LogText.Pair("mode", mode.ToString()) + " "
                    + LogText.Pair("from_window", centre.HasValue));
                StudyLog.Loans("stand#" + current.LogId.ToString(), stand, loans);
                foreach (KeyValuePair<ItemDrop.ItemData, Home> each in home)
                    StudyLog.StandLine(current.LogId, "home-planned",
                        LogText.Pair("item", Capture.PrefabOf(each.Key) ?? "?") + " " + LogText.Pair("to", StudyLog.Id(each.Value.Stand)) + " " + LogText.Pair("place", each.Value.Place));
            }
            // Set before the claim, so Busy is true while the claim is pending.
            job = current;
            if (!StandClaims.Start(claiming, held =>
            {
                if (job != current) return;
                // Without this stand nothing can be taken, so the whole job is refused, even if
                // some lenders were held.
                if (!held.Held.Contains(stand))
                {
                    End();
                    // With one stand claimed, the claim's Gone count is enough. With several, the
                    // stand's own Valid is checked.
                    Refuse(current, claiming.Count == 1 ? NotHeld(held) : NotHeld(stand));
                    return;
                }
                TakeAndBegin(current, stand, wearer, loadout, home, mine, mode, centre, rules, loans, held);
            }))
            {
                // Start refused at once, so no callback will come. The job ends and the refusal is
                // said and sent to Told.
                End();
                Refuse(current, "Outfitter is busy: try again in a moment.");
            }
        }

        private static void Refuse(Job current, string text)
        {
            // Centered text logged under the job's id, and also passed to the window's callback
            // when there is one.
            SaidAs(current != null ? current.LogId : 0, text, true);
            if (current != null)
                current.Told?.Invoke(text);
        }

        private static EquipRequest Request(IStand stand, Loadout loadout, EquipMode mode, Vector3? centre)
        {
            // TakenOff Away and Source "the stand" are the same for every stand equip. Centre is
            // null for an equip at the stand.
            EquipRequest request = new EquipRequest { Loadout = loadout, Mode = mode, Centre = centre };
            // NearFirst is set only when that setting is on, and points at this stand.
            request.NearFirst = StandSettings.NearFirst.Value ? (Vector3?)stand.Position : null;
            request.NearRange = StandSettings.NearRange.Value;
            request.TakenOff = TakenOffGoes.Away;
            request.Source = "the stand";
            request.LendFrom = stand.Position;
            request.LendStand = stand.Key;
            return request;
        }

        /// <summary>
        /// Runs in the claim's callback: every check here sees the stand as it is after the answer,
        /// not as it was when planned.
        /// </summary>
        private static void TakeAndBegin(Job current, IStand stand, Outfitter.Equip.IWearer wearer, Loadout loadout, Dictionary<ItemDrop.ItemData, Home> home, bool mine, EquipMode mode, Vector3? centre, EquipRules rules, List<Loan> loans, StandClaimResult held)
        {
            // The wearer can no longer equip, so the job ends without a message.
            if (wearer.Gone || wearer.Unavailable)
            {
                End();
                return;
            }
            // The ward and personal state are checked again because they can change while the
            // claim is pending.
            if (!StillMayUse(stand))
            {
                End();
                Refuse(current, "You may not use this stand any more (a ward).");
                return;
            }
            if (StandPersonal.Blocks(stand))
            {
                End();
                Refuse(current, StandPersonal.Refusal(stand));
                return;
            }
            // Refresh rewrites the mark only for the owner's own loadout, so the stand carries the
            // latest copy before its pieces move.
            Refresh(stand, loadout, mine);
            int wanted, foreign;
            // TakeAll moves the stand's pieces into the inventory. It returns null when there is
            // no room for the wanted pieces, and reports in foreign the items it leaves on the
            // stand.
            List<Moved> moved = StandMoves.TakeAll(stand, wearer.Inventory, out wanted, out foreign);
            if (moved == null)
            {
                End();
                // The stand is sent here as well before the refusal, as after a successful take.
                stand.Send();
                Refuse(current, "No room in your inventory for the stand's " + Pieces(wanted) + ": make room, then try again.");
                return;
            }
            // Recorded so SwitchedOff can count the pieces and Equipped can put back what wasn't
            // used.
            current.Moved = moved;
            if (current.LogId > 0)
            {
                foreach (Moved one in moved)
                    StudyLog.StandLine(current.LogId, "came-off-the-stand",
                        LogText.Pair("prefab", Capture.PrefabOf(one.Item) ?? "?") + " " + LogText.Pair("q", one.Item.m_quality) + " " + LogText.Pair("n", one.Amount));
            }
            // Sent, then held for HoldSeconds, so the stand stays this job's while the equip runs.
            stand.Send();
            StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
            // For example, 2 items give "2 items on the stand aren't ones the stands move ...:
            // they stay on it."
            if (foreign > 0)
                Said(Capital(Items(foreign)) + " on the stand " + (foreign == 1 ? "isn't one" : "aren't ones") + " the stands move (from a mod your game doesn't have, or another mod's stack): " + (foreign == 1 ? "it stays" : "they stay") + " on it.", false);
            // Lent pieces are taken after the stand's own pieces, in the same frame, and Carried
            // runs after Borrow because it reads current.Lent.
            Borrow(current, loans, held, wearer, rules);
            Carried(current, loadout, rules);
            // standGear collects what Outfitter must keep in the inventory during the equip:
            // single items from the stand, every lent item, and home items that aren't worn.
            HashSet<ItemDrop.ItemData> standGear = new HashSet<ItemDrop.ItemData>();
            foreach (Moved one in moved)
                if (Matching.Single(one.Item))
                    standGear.Add(one.Item);
            foreach (Lent lent in current.Lent)
                standGear.Add(lent.Moved.Item);
            foreach (ItemDrop.ItemData item in home.Keys)
            {
                if (!Worn(wearer, item))
                {
                    // HomeCarried lets Equipped hang these items even when the equip did not take
                    // them off.
                    current.HomeCarried.Add(item);
                    standGear.Add(item);
                }
            }
            EquipRequest request = Request(stand, loadout, mode, centre);
            request.KeepsTakenOff = home.Count > 0
                ? new System.Func<ItemDrop.ItemData, bool>(item => Stands.Active && job == current && home.ContainsKey(item))
                : null;
            request.Stays = standGear.Count > 0
                ? new System.Func<ItemDrop.ItemData, bool>(item => Stands.Active && job == current && standGear.Contains(item))
                : null;
            // Set before Begin so Tick times the equip from this moment.
            current.Equipping = true;
            current.EquipSeen = Stands.Clock();
            // Equipped runs when Outfitter reports the result. Tick ends the job if that never
            // happens.
            bool began = Outfitter.Equip.Outfit.Begin(request, (EquipResult result) => Equipped(current, stand, wearer, home, result));
            if (began && current.LogId > 0)
                StudyLog.StandLine(current.LogId, "equip", LogText.Pair("equip", "equip#" + Outfitter.Equip.Outfit.LastId.ToString()));
            // If the equip could not begin, the stand's and the lenders' pieces are put back at
            // once, in the same frame, while the stands are still held.
            if (!began)
            {
                current.Equipping = false;
                int back = PutBackNow(stand, moved, wearer);
                GiveBack(current.Lent, held, wearer, "went back onto", "stayed with you", null, true);
                End();
                // PutBackNow returns how many went back. For example, 4 moved and 3 back say "1
                // piece of the stand's stayed with you."
                Refuse(current, back == moved.Count
                    ? "Outfitter couldn't begin: the stand's gear is back on it."
                    : "Outfitter couldn't begin: " + Pieces(moved.Count - back) + " of the stand's stayed with you.");
            }
        }

        /// <summary>
        /// Which of the loadout's carried (not worn) entries the lent and the stand's
        /// pieces answer for: those stay in the inventory after the equip.
        /// </summary>
        private static void Carried(Job current, Loadout loadout, EquipRules rules)
        {
            // Stored on the job for StaysCarried and NotNeeded, which run after the equip.
            current.Loadout = loadout;
            current.Rules = rules;
            // Each carried entry can be answered by one piece only.
            HashSet<LoadoutItem> answered = new HashSet<LoadoutItem>();
            // In SwapGearOnly mode only gear can answer a carried entry. In the other modes any
            // item counts.
            System.Func<ItemDrop.ItemData, bool> counts = item => rules.Mode != EquipMode.SwapGearOnly || Matching.IsGear(item.m_shared.m_itemType, rules);
            // Lent pieces are matched first, each to the loadout entry it was lent for, if that
            // entry is a carried, non-food entry of this loadout.
            foreach (Lent lent in current.Lent)
            {
                LoadoutItem piece = lent.Loan.Item;
                if (piece != null && piece.Food == null && piece.Worn == Outfitter.Loadouts.WornAs.None && loadout.Items.Contains(piece) && counts(lent.Moved.Item) && answered.Add(piece))
                    current.Carries[lent.Moved.Item] = piece;
            }
            // What the stand's own pieces may still answer: shown, carried entries that no lent
            // piece took.
            List<LoadoutItem> carried = loadout.Items.FindAll(item => item.Displayed && item.Worn == Outfitter.Loadouts.WornAs.None && !answered.Contains(item));
            if (carried.Count == 0 || current.Moved == null) return;
            // Each moved piece takes the first open entry it answers, in loadout order.
            foreach (Moved one in current.Moved)
            {
                LoadoutItem piece = counts(one.Item) ? carried.Find(each => !answered.Contains(each) && StandPlan.Answers(one.Item, each, rules)) : null;
                if (piece != null)
                {
                    answered.Add(piece);
                    current.Carries[one.Item] = piece;
                }
            }
        }

        private static bool StaysCarried(Job current, Outfitter.Equip.IWearer wearer, ItemDrop.ItemData item)
        {
            LoadoutItem piece;
            // Only pieces that Carried matched to an entry can stay.
            if (!current.Carries.TryGetValue(item, out piece) || current.Loadout == null) return false;
            // wanted is how many non-food entries of the loadout share the piece's prefab.
            int wanted = current.Loadout.Items.Count(each => each.Food == null && each.Prefab == piece.Prefab);
            // The piece stays while the inventory holds no more answering items than that. For
            // example, with 2 such entries and 3 answering items, 3 <= 2 fails and the piece goes
            // back.
            return wearer.Inventory.GetAllItems().Count(each => each != null && each.m_stack > 0 && StandPlan.Answers(each, piece, current.Rules)) <= wanted;
        }

        /// <summary>What the wearer's other stands nearby would lend to this equip.</summary>
        internal static List<Loan> Loans(IStand stand, Outfitter.Equip.IWearer wearer, EquipRequest request)
        {
            // Always returns a list, empty whenever lending does not apply, so callers can count
            // it.
            List<Loan> loans = new List<Loan>();
            Loadout loadout = request != null ? request.Loadout : null;
            // At a stand, lending needs only the lend setting. Without one, it also needs the
            // any-piece-any-equip setting.
            if (!Lending(stand != null) || wearer == null || loadout == null || stand != null && !stand.Valid) return loans;
            long me = Stands.Me();
            // Without a player id, no stand can be checked as this player's.
            if (me == 0L) return loans;
            EquipRules rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
            // The preview counts the stand's own pieces as already lent, so only what is still
            // missing after them is asked of other stands.
            EquipPlan plan = Outfitter.Equip.Outfit.Preview(Previewing(request, stand != null ? OnIt(stand) : new List<ItemDrop.ItemData>()), false);
            if (plan == null) return loans;
            // In what-the-stand-shows mode, only entries the stand displays may be lent.
            HashSet<LoadoutItem> shown = ShownOnly() ? Shown(loadout, stand) : null;
            List<Want> wants = new List<Want>();
            foreach (Want want in plan.Wants)
            {
                // A want qualifies only if it is gear, has a template, is missing at least one,
                // and has an entry to match.
                if (want.Gear && want.Template != null && want.Missing > 0 && want.Items.Count > 0
                    && (shown == null || shown.Contains(want.First)))
                    wants.Add(want);
            }
            if (wants.Count == 0) return loans;
            // Distance is measured from the stand, else the request's centre, else the wearer.
            Vector3 from = stand != null ? stand.Position : request.Centre ?? wearer.Position;
            // Stands marked with this same loadout are tried before the rest, so their pieces are
            // lent first.
            foreach (IStand other in OwnFirst(Stands.Nearby(from, StandSettings.LendRange.Value), loadout.Id))
            {
                // Once every want is filled, the remaining stands are not read.
                if (wants.Count == 0) break;
                if (Refusal(other, stand, me) != Refused.None) continue;
                StandMark mark = StandMark.Read(other);
                string where = null;
                // Each place lends to at most one want, and each want is filled at most once,
                // because it is removed when lent.
                for (int place = 0; place < other.Places && wants.Count > 0; place++)
                {
                    if (!other.Has(place)) continue;
                    ItemDrop.ItemData seen = other.Read(place);
                    if (!StandMoves.OneOf(seen)) continue;
                    foreach (Want want in wants)
                    {
                        if (!Lendable(seen, want, rules)) continue;
                        // The stand's display name is worked out once, on its first loan.
                        if (where == null)
                            where = Called(other, mark);
                        loans.Add(new Loan { From = other, Place = place, Item = want.First, Seen = seen, Mark = mark, Where = where });
                        // Removing from the list being iterated is followed at once by break, so
                        // the loop never resumes over it.
                        wants.Remove(want);
                        break;
                    }
                }
            }
            return loans;
        }

        private static List<IStand> OwnFirst(List<IStand> near, string loadoutId)
        {
            // Splits the stands into two lists, keeping their order within each, so the ones
            // marked with this loadout come first.
            List<IStand> own = new List<IStand>();
            List<IStand> rest = new List<IStand>();
            foreach (IStand each in near)
            {
                // Null or invalid stands have no mark and go to the rest.
                StandMark mark = each != null && each.Valid ? StandMark.Read(each) : null;
                (mark != null && mark.Marked && mark.Id == loadoutId ? own : rest).Add(each);
            }
            own.AddRange(rest);
            return own;
        }

        internal static bool Lending(bool atStand)
        {
            // A missing Lend setting counts as off. Without a stand, lending also needs Lends to
            // allow any equip.
            return Stands.Active && StandSettings.Lend != null && StandSettings.Lend.Value
                && (atStand || StandSettings.Lends != null && StandSettings.Lends.Value == LendWhat.AnyPieceAnyEquip);
        }

        private static bool ShownOnly()
        {
            // A missing Lends setting counts as not what-the-stand-shows.
            return StandSettings.Lends != null && StandSettings.Lends.Value == LendWhat.WhatTheStandShows;
        }

        private static HashSet<LoadoutItem> Shown(Loadout loadout, IStand stand)
        {
            // Empty when there is no stand, so in what-the-stand-shows mode nothing is shown and
            // no want passes.
            HashSet<LoadoutItem> shown = new HashSet<LoadoutItem>();
            if (stand != null)
                foreach (StandPiece piece in StandPlan.Pieces(loadout, stand))
                    shown.Add(piece.Item);
            return shown;
        }

        internal static bool Lendable(ItemDrop.ItemData item, Want want, EquipRules rules)
        {
            // Any answering item may be lent for a carried want. A worn want also needs an item
            // that can be worn under these rules.
            return item != null && want != null && want.Items.Count > 0 && StandPlan.Answers(item, want.First, rules)
                && (want.Worn == Outfitter.Loadouts.WornAs.None || StandPlan.Wearable(item, rules));
        }

        /// <summary>
        /// The order of checks decides which reason is reported. For example, a ward stand saved by
        /// another player reports Others, not Ward.
        /// </summary>
        internal static Refused Refusal(IStand other, IStand except, long me)
        {
            if (other == null || !other.Valid) return Refused.Gone;
            // Stands are compared by Key, not by reference.
            if (except != null && other.Key == except.Key) return Refused.Itself;
            if (StandPersonal.Blocks(other)) return Refused.PersonalOfAnother;
            StandMark mark = StandMark.Read(other);
            // A stand saved by anyone else, including another character of this player, is not
            // lent from.
            if (mark.Marked && mark.By != me) return Refused.Others;
            if (!other.MayUse(false, false)) return Refused.Ward;
            if (StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt && !other.MayUse(true, false)) return Refused.NotBuilt;
            // An unmarked stand lends only when the lending-stands setting also allows stands this
            // player built, and this one passes the built test.
            if (!mark.Marked
                && (StandSettings.LendingStands == null || StandSettings.LendingStands.Value != LendFrom.AlsoStandsIBuilt || !other.MayUse(true, false)))
                return Refused.NoLoadout;
            return Refused.None;
        }

        /// <summary>
        /// Returns null when there is no player id, and also when lending is off and no stand was
        /// picked.
        /// </summary>
        internal static List<ItemDrop.ItemData> LendableItems(Vector3 from, Loadout picked, IStand pickedStand)
        {
            long me = Stands.Me();
            if (me == 0L) return null;
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            if (pickedStand != null)
                items.AddRange(OnIt(pickedStand));
            if (!Lending(pickedStand != null))
                return pickedStand == null ? null : items;
            HashSet<string> prefabs = null;
            // prefabs stays null when any piece may be lent, which turns the prefab filter below
            // off.
            if (ShownOnly())
            {
                prefabs = new HashSet<string>();
                if (picked != null)
                    foreach (LoadoutItem each in Shown(picked, pickedStand))
                        prefabs.Add(each.Prefab);
            }
            // Searched from the picked stand, or from the given point when none was picked.
            foreach (IStand other in Stands.Nearby(pickedStand != null ? pickedStand.Position : from, StandSettings.LendRange.Value))
            {
                if (Refusal(other, pickedStand, me) != Refused.None) continue;
                for (int place = 0; place < other.Places; place++)
                {
                    ItemDrop.ItemData item = other.Has(place) ? other.Read(place) : null;
                    if (!StandMoves.OneOf(item)) continue;
                    // An item with no prefab is compared as an empty string.
                    if (prefabs != null && !prefabs.Contains(Capture.PrefabOf(item) ?? string.Empty)) continue;
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>Says, for the plan's missing gear, why a stand nearby didn't lend it.</summary>
        internal static void ExplainMissing(EquipRequest request, EquipPlan plan)
        {
            // Without a loadout or a plan there is nothing to explain.
            if (request?.Loadout == null || plan == null) return;
            // Only missing gear whose present reason PlainWhy accepts is explained again.
            List<Want> missing = plan.Wants.FindAll(want => want.Missing > 0 && want.Gear && want.Template != null && want.Items.Count > 0 && Outfitter.Equip.Outfit.PlainWhy(want.Why));
            Outfitter.Equip.IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            if (missing.Count == 0 || wearer == null) return;
            Vector3 from = request.LendFrom ?? wearer.Position;
            // The wider of the two ranges is searched, so a stand beyond lending range can still
            // be named with its distance.
            float range = Math.Max(StandSettings.ListRange.Value, StandSettings.LendRange.Value);
            List<IStand> near = Stands.Nearby(from, range);
            // The request's own stand, if it is nearby. WhyNotLent skips it, because its pieces
            // are not lent.
            IStand at = request.LendStand != null ? near.Find(each => each.Key == request.LendStand) : null;
            EquipRules rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
            bool atStand = request.LendStand != null;
            // With no stand of its own, the shown set is empty, so in what-the-stand-shows mode
            // each want gets that reason.
            HashSet<LoadoutItem> shown = ShownOnly() ? Shown(request.Loadout, at) : null;
            long me = Stands.Me();
            foreach (Want want in missing)
            {
                // A null result leaves the want's existing reason as it was.
                string why = WhyNotLent(want, near, at, atStand, shown, from, rules, me);
                if (why != null)
                    want.Why = why;
            }
        }

        private static string WhyNotLent(Want want, List<IStand> near, IStand at, bool atStand, HashSet<LoadoutItem> shown, Vector3 from, EquipRules rules, long me)
        {
            // The reason with the lowest rank wins across every stand and place that holds a
            // matching item.
            string best = null;
            int bestRank = int.MaxValue;
            foreach (IStand other in near)
            {
                if (other == null || !other.Valid) continue;
                if (at != null && other.Key == at.Key) continue;
                for (int place = 0; place < other.Places; place++)
                {
                    ItemDrop.ItemData item = other.Has(place) ? other.Read(place) : null;
                    if (!StandMoves.OneOf(item) || !StandPlan.Answers(item, want.First, rules)) continue;
                    (int rank, string why) = Why(other, item, want, atStand, shown, from, rules, me);
                    // A stand that could lend the item means no lending reason applies, so the
                    // search stops with null.
                    if (why == null) return null;
                    if (rank < bestRank)
                    {
                        bestRank = rank;
                        best = why;
                    }
                }
            }
            // With no matching item on any stand, it falls back to a stand that shows the piece
            // without holding it.
            return best ?? DrawnOnly(want, near, at, me);
        }

        private static string DrawnOnly(Want want, List<IStand> near, IStand at, long me)
        {
            foreach (IStand other in near)
            {
                if (other == null || !other.Valid) continue;
                StandMark mark = StandMark.Read(other);
                // Only this player's own marked stands are checked.
                if (!mark.Marked || mark.By != me) continue;
                // StandShow.Missing gives the stand's entries that are shown but empty. An entry
                // with the want's prefab means the stand could have had it.
                foreach (LoadoutItem each in StandShow.Missing(other).Values)
                {
                    if (each != null && each.Food == null && each.Prefab == want.First.Prefab)
                        return (at != null && other.Key == at.Key ? "this stand" : Called(other, mark)) + " only shows one: it isn't on it";
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a rank and a reason, or a null reason when the stand would lend. Lower ranks
        /// win: the feature being off 0, settings and distance 1, wearability 2, no loadout 3, ward
        /// or not built 4, personal 5, someone else's 6.
        /// </summary>
        private static (int, string) Why(IStand other, ItemDrop.ItemData item, Want want, bool atStand, HashSet<LoadoutItem> shown, Vector3 from, EquipRules rules, long me)
        {
            if (!Stands.Active)
                return (0, "on an armor stand nearby (Loadout Stands is off)");
            // Refusal is called without an excepted stand, so Itself cannot be returned here, and
            // Gone stands were skipped by the caller.
            switch (Refusal(other, null, me))
            {
                case Refused.PersonalOfAnother:
                    return (5, "on another player's personal stand nearby");
                case Refused.Others:
                    return (6, "on a stand someone else saved (another player, or your other character), nearby");
                case Refused.Ward:
                    return (4, "on a stand nearby you may not use (a ward)");
                case Refused.NotBuilt:
                    return (4, "on a stand nearby you didn't build (your settings: only stands you built)");
                case Refused.NoLoadout:
                    return (3, "on an armor stand nearby that holds no loadout of yours");
            }
            // Only stands that pass Refusal get past the switch to here.
            string called = Called(other, StandMark.Read(other));
            if (StandSettings.Lend == null || !StandSettings.Lend.Value)
                return (1, "on " + called + " (taking pieces from your stands is off)");
            if (!atStand && !Lending(false))
                return (1, "on " + called + " (your stands lend only when you put a stand's loadout on)");
            if (shown != null && !shown.Contains(want.First))
                return (1, "on " + called + " (your stands lend only what a stand shows)");
            // For example, a stand 25 m away with a lend range of 20 says "on X, 25 m away (stands
            // lend within 20 m)". {0:0} rounds to whole metres.
            float distance = Vector3.Distance(from, other.Position);
            if (distance > StandSettings.LendRange.Value)
                return (1, string.Format("on {0}, {1:0} m away (stands lend within {2:0} m)", called, distance, StandSettings.LendRange.Value));
            // Only worn wants can fail here. The message tells a broken item apart from one that
            // cannot be worn now.
            if (want.Worn != Outfitter.Loadouts.WornAs.None && !StandPlan.Wearable(item, rules))
                return (2, Matching.Broken(item) ? "only a broken one, on " + called : "on " + called + ", but you can't wear that one now");
            return (0, null);
        }

        /// <summary>The pieces on the stand that the stands move.</summary>
        internal static List<ItemDrop.ItemData> OnIt(IStand stand)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            // The loop condition also covers a null or invalid stand, which gives an empty list.
            for (int place = 0; stand != null && stand.Valid && place < stand.Places; place++)
            {
                ItemDrop.ItemData item = stand.Has(place) ? stand.Read(place) : null;
                // Items the stands do not move are left out, matching what TakeAll takes.
                if (StandMoves.OneOf(item))
                    items.Add(item);
            }
            return items;
        }

        private static EquipRequest Previewing(EquipRequest request, List<ItemDrop.ItemData> lent)
        {
            // A copy of the request with only Lent replaced. Stays and KeepsTakenOff are not
            // copied, so the preview does not carry them.
            return new EquipRequest
            {
                Loadout = request.Loadout,
                Mode = request.Mode,
                Missing = request.Missing,
                Centre = request.Centre,
                NearFirst = request.NearFirst,
                NearRange = request.NearRange,
                TakenOff = request.TakenOff,
                Source = request.Source,
                LendFrom = request.LendFrom,
                LendStand = request.LendStand,
                Lent = lent
            };
        }

        private static string Called(IStand stand, StandMark mark)
        {
            string title = StandTitle.Read(stand);
            // A stand's own title wins over its loadout's name.
            if (title.Length > 0) return title;
            if (mark.Name.Length == 0) return "another of your stands";
            // For example, "Hunter" becomes "Hunter's stand", while "Loot Stand" is kept as it is.
            if (mark.Name.IndexOf("stand", System.StringComparison.OrdinalIgnoreCase) < 0) return mark.Name + "'s stand";
            return mark.Name;
        }

        /// <summary>
        /// Runs in the claim's callback. Each planned loan is checked again against the stand's
        /// state after the answer.
        /// </summary>
        private static void Borrow(Job current, List<Loan> loans, StandClaimResult held, Outfitter.Equip.IWearer wearer, EquipRules rules)
        {
            List<Lent> took = new List<Lent>();
            foreach (Loan loan in loans)
            {
                IStand from = loan.From;
                string name = Outfitter.Equip.Messages.NameOf(loan.Item);
                string why = null;
                // The first failing check gives the reason, and a failed loan is said, logged and
                // skipped, while the other loans go on.
                if (!held.Held.Contains(from))
                    why = from.Valid ? "the stand didn't answer" : "the stand is gone";
                else if (!StillMayUse(from))
                    why = "you may not use that stand any more";
                else if (StandPersonal.Blocks(from))
                    why = "it's someone else's personal stand now";
                else if (!StandMark.Read(from).SameAs(loan.Mark))
                    why = "that stand changed meanwhile";
                else
                {
                    ItemDrop.ItemData there = from.Has(loan.Place) ? from.Read(loan.Place) : null;
                    // The item must still be one the stands move and still answer the entry it was
                    // lent for.
                    if (!StandMoves.OneOf(there) || !StandPlan.Answers(there, loan.Item, rules))
                        why = "it isn't there any more";
                }
                if (why != null)
                {
                    Said(Capital(name) + " wasn't lent by " + loan.Where + " (" + why + ").", false);
                    StudyLog.Lent(loan, false, why);
                    continue;
                }
                // TakeOne returns null when the inventory has no room. The piece then stays on its
                // stand.
                Moved moved = StandMoves.TakeOne(from, loan.Place, wearer.Inventory);
                if (moved == null)
                {
                    Said("No room in your inventory for " + name + " from " + loan.Where + ": it stays there.", false);
                    StudyLog.Lent(loan, false, "no room in your inventory");
                    continue;
                }
                StudyLog.Lent(loan, true, null);
                // Each lending stand is sent and held again after every piece it lends.
                from.Send();
                StandClaims.Hold(from, StandSettings.HoldSeconds.Value);
                Lent lent = new Lent { Loan = loan, Moved = moved };
                current.Lent.Add(lent);
                took.Add(lent);
            }
            // One "came off" line per lending stand, naming every piece it lent.
            foreach (List<Lent> group in ByStand(took))
                Said(Capital(Names(group)) + " came off " + group[0].Loan.Where + ".", false);
        }

        private static void GiveBack(List<Lent> pieces, StandClaimResult held, Outfitter.Equip.IWearer wearer, string wentWords, string stayedWords, string reason = null, bool sayWent = true)
        {
            // With nothing lent, nothing is said.
            if (pieces.Count == 0) return;
            List<Lent> went = new List<Lent>();
            List<IStand> sent = new List<IStand>();
            foreach (Lent piece in pieces)
            {
                IStand from = piece.Loan.From;
                string name = Outfitter.Equip.Messages.NameOf(piece.Loan.Item);
                // The stand must have answered, still allow use, and not be someone else's
                // personal stand. Otherwise the first failing reason is used.
                string why = !held.Held.Contains(from) ? (from.Valid ? "its stand didn't answer" : "its stand is gone")
                    : !StillMayUse(from) ? "you may not use its stand any more"
                    : StandPersonal.Blocks(from) ? "its stand is someone else's personal stand now"
                    : null;
                // A wearer who has gone gets no message, because the else branch also checks Gone.
                if (why == null && !wearer.Gone && StandMoves.PutBack(from, piece.Moved, wearer))
                {
                    went.Add(piece);
                    if (!sent.Contains(from))
                        sent.Add(from);
                }
                else if (!wearer.Gone)
                    Said(Capital(name) + " " + stayedWords + " (" + (why ?? "its place on its stand was taken") + ").", false);
            }
            // Each stand that got a piece back is sent and held once, after all its pieces.
            foreach (IStand stand in sent)
            {
                stand.Send();
                StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
            }
            // sayWent false silences the "went back" lines, while "stayed" lines are still said.
            foreach (List<Lent> group in sayWent ? ByStand(went) : new List<List<Lent>>())
                Said(Capital(Names(group)) + " " + wentWords + " " + group[0].Loan.Where + (reason != null ? ": " + reason : string.Empty) + ".", false);
        }

        /// <summary>Why a piece wasn't needed by the loadout, or null when it was.</summary>
        private static string NotNeeded(Job current, Outfitter.Equip.IWearer wearer, ItemDrop.ItemData piece)
        {
            Loadout loadout = current.Loadout;
            EquipRules rules = current.Rules;
            // Without a loadout or rules (Carried never ran) it cannot judge, and counts the piece
            // as needed.
            if (loadout == null || rules == null || piece == null) return null;
            bool answers = false;
            bool wornCounted = false;
            foreach (LoadoutItem item in loadout.Items)
            {
                if (item.Food != null || !StandPlan.Answers(piece, item, rules)) continue;
                answers = true;
                bool worn = item.Worn != Outfitter.Loadouts.WornAs.None;
                // If no other inventory item with a stack answers this entry (for a worn entry, no
                // other worn item), the piece was needed, and null is returned.
                if (!wearer.Inventory.GetAllItems().Any(other => other != null && other != piece && other.m_stack > 0 && StandPlan.Answers(other, item, rules) && (!worn || Worn(wearer, other))))
                    return null;
                wornCounted |= worn;
            }
            // A piece that answers no non-food entry at all is incompatible.
            if (!answers) return "incompatible with this stand's loadout";
            // Says "wear" when any entry the piece answered is worn. For example, a helmet
            // answering a worn entry that another worn helmet fills gives "what you wear counted
            // instead".
            return wornCounted ? "not needed, what you wear counted instead" : "not needed, what you carry counted instead";
        }

        private static string ItemNames(List<ItemDrop.ItemData> items)
        {
            List<string> names = items.ConvertAll(each => Outfitter.Equip.Messages.Localize(each.m_shared.m_name));
            // For example, 5 names give "a, b, c and 2 more", 2 names give "a and b", and 1 name
            // gives just that name.
            if (names.Count > 3)
                return string.Join(", ", names.GetRange(0, 3)) + string.Format(" and {0} more", names.Count - 3);
            if (names.Count != 1)
                return string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];
            return names[0];
        }

        private static List<List<Lent>> ByStand(List<Lent> pieces)
        {
            List<List<Lent>> groups = new List<List<Lent>>();
            foreach (Lent lent in pieces)
            {
                // Groups by the lending stand's Key, in the order the stands first appear.
                List<Lent> group = groups.Find(each => each[0].Loan.From.Key == lent.Loan.From.Key);
                if (group == null)
                    groups.Add(group = new List<Lent>());
                group.Add(lent);
            }
            return groups;
        }

        private static string Names(List<Lent> pieces)
        {
            // Unlike ItemNames, every name is listed.
            List<string> names = pieces.ConvertAll(each => Outfitter.Equip.Messages.NameOf(each.Loan.Item));
            if (names.Count != 1)
                return string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];
            return names[0];
        }

        /// <summary>
        /// A window equip with no stand of its own: the wearer's stands nearby lend
        /// what's missing. Returns true when it took the equip over.
        /// </summary>
        internal static bool EquipLending(EquipRequest request, System.Action<string> said)
        {
            Outfitter.Equip.IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            // Returns false, so the caller runs the plain equip, when there is no loadout or
            // wearer or lending is off without a stand.
            if (request?.Loadout == null || wearer == null || !Lending(false)) return false;
            // Lending is measured from the request's centre, or from the wearer, with no stand of
            // its own.
            request.LendFrom = request.Centre ?? wearer.Position;
            request.LendStand = null;
            List<Loan> loans = Loans(null, wearer, request);
            // No stand would lend anything, so the plain equip is left to the caller.
            if (loans.Count == 0) return false;
            // Made before the busy checks only so Refuse can reach Told. It is not stored until
            // the checks pass.
            Job current = new Job { Told = said };
            if (Busy || Outfitter.Equip.Outfit.Busy || StandClaims.Busy)
            {
                Refuse(current, "Outfitter is busy: try again in a moment.");
                // From here on it returns true, even on refusal, so the caller does not also run
                // the plain equip.
                return true;
            }
            if (wearer.Unavailable)
            {
                Refuse(current, "Not now: you can't change just then.");
                return true;
            }
            if (!wearer.CanEquipNow)
            {
                Refuse(current, "Not now: you're busy (fighting, dodging, swimming or eating).");
                return true;
            }
            EquipRules rules = EquipRules.FromSettings(request.Mode ?? Settings.Mode.Value);
            List<IStand> lenders = new List<IStand>();
            foreach (Loan loan in loans)
                if (!lenders.Contains(loan.From))
                    lenders.Add(loan.From);
            current.Stands.AddRange(lenders);
            // An empty list rather than null, so Equipped and SwitchedOff count no stand pieces.
            current.Moved = new List<Moved>();
            current.LogId = Logged("lend-to-the-window's-equip", lenders, wearer, LogText.Pair("loadout", request.Loadout.Id) + " " + LogText.Pair("name", request.Loadout.Name));
            job = current;
            StudyLog.Loans("stand#" + current.LogId.ToString(), null, loans);
            // Only the lenders are claimed, since there is no stand of the loadout's own.
            if (!StandClaims.Start(lenders, held =>
            {
                if (job != current) return;
                // Checked again in the callback, because the wearer can change while the claim is
                // pending.
                if (wearer.Gone || wearer.Unavailable)
                {
                    End();
                    return;
                }
                Borrow(current, loans, held, wearer, rules);
                Carried(current, request.Loadout, rules);
                HashSet<ItemDrop.ItemData> lentGear = new HashSet<ItemDrop.ItemData>();
                foreach (Lent lent in current.Lent)
                    lentGear.Add(lent.Moved.Item);
                // Only lent pieces must stay. There are no home items, so KeepsTakenOff is left
                // unset.
                request.Stays = lentGear.Count > 0
                    ? new System.Func<ItemDrop.ItemData, bool>(item => Stands.Active && job == current && lentGear.Contains(item))
                    : null;
                current.Equipping = true;
                current.EquipSeen = Stands.Clock();
                // A null stand and an empty home map make Equipped only return lent pieces.
                // Nothing taken off is hung.
                bool began = Outfitter.Equip.Outfit.Begin(request, (EquipResult result) => Equipped(current, null, wearer, new Dictionary<ItemDrop.ItemData, Home>(), result));
                if (began && current.LogId > 0)
                    StudyLog.StandLine(current.LogId, "equip", LogText.Pair("equip", "equip#" + Outfitter.Equip.Outfit.LastId.ToString()));
                if (!began)
                {
                    current.Equipping = false;
                    // The lent pieces go back while the lenders are still held from this same
                    // claim.
                    GiveBack(current.Lent, held, wearer, "went back onto", "stayed with you", null, true);
                    End();
                    Refuse(current, "Outfitter couldn't begin: what your stands lent went back onto them.");
                }
            }))
            {
                End();
                Refuse(current, "Outfitter is busy: try again in a moment.");
            }
            return true;
        }

        /// <summary>
        /// The equip is done: what was taken off goes to its stands, and what came
        /// off the stands but wasn't put on goes back (or all of it, when cancelled).
        /// </summary>
        private static void Equipped(Job current, IStand stand, Outfitter.Equip.IWearer wearer, Dictionary<ItemDrop.ItemData, Home> home, EquipResult result)
        {
            // A result from an ended or replaced job is ignored, which also covers a job already
            // ended by Tick.
            if (job != current) return;
            current.Equipping = false;
            // The window hears Outfitter's own result line before any stand message.
            current.Told?.Invoke(result.Line);
            // With the feature off, nothing more is put onto a stand and the pieces stay with the
            // wearer.
            if (!Stands.Active)
            {
                End();
                Said("Loadout Stands was switched off before the stand's part was done: nothing more went onto a stand.", false);
                return;
            }
            if (wearer.Gone)
            {
                End();
                return;
            }
            // Null Moved (an equip that took nothing) is treated as an empty list.
            List<Moved> moved = current.Moved ?? new List<Moved>();
            // A cancelled equip sends every moved and lent piece back, after a fresh claim of the
            // stand and its lenders.
            if (result.Cancelled)
            {
                List<IStand> backTo = new List<IStand>();
                if (stand != null)
                    backTo.Add(stand);
                foreach (Lent lent in current.Lent)
                    if (!backTo.Contains(lent.Loan.From))
                        backTo.Add(lent.Loan.From);
                // Nothing to claim: no stand and no lenders.
                if (backTo.Count == 0)
                {
                    End();
                    return;
                }
                if (!StandClaims.Start(backTo, held =>
                {
                    // Each step requires the one before: the stand answered, then may still be
                    // used, then is not personal to another.
                    bool answered = stand != null && held.Held.Contains(stand);
                    bool mayUse = answered && StillMayUse(stand);
                    bool notPersonal = mayUse && !StandPersonal.Blocks(stand);
                    // When the stand is null, back is 0 and moved is empty, so stayed below is 0
                    // and the stand is never dereferenced.
                    int back = notPersonal && !wearer.Gone ? PutBackNow(stand, moved, wearer) : 0;
                    GiveBack(current.Lent, held, wearer, "went back onto", "stayed with you", null, true);
                    End();
                    int stayed = moved.Count - back;
                    if (stayed > 0 && !wearer.Gone)
                    {
                        // With only this stand claimed, the claim's Gone count decides. With
                        // lenders too, the stand's own Valid decides.
                        string why = !answered
                            ? backTo.Count == 1
                                ? held.Gone > 0 ? "the stand is gone" : "the stand didn't answer"
                                : !stand.Valid ? "the stand is gone" : "the stand didn't answer"
                            : !mayUse ? "you may not use the stand any more"
                            : !notPersonal ? "it's someone else's personal stand now"
                            : "its place on the stand was taken";
                        Said("The stand's " + Pieces(stayed) + " stayed with you (" + why + ").", false);
                    }
                }))
                {
                    End();
                    // For example, 2 moved and 1 lent piece give "The stand's 3 pieces stayed with
                    // you (Outfitter was busy)."
                    Said(stand != null
                        ? "The stand's " + Pieces(moved.Count + current.Lent.Count) + " stayed with you (Outfitter was busy)."
                        : Capital(Pieces(current.Lent.Count)) + " your stands lent stayed with you (Outfitter was busy).", false);
                }
                return;
            }

            // Items grouped by the stand they are to be hung on.
            Dictionary<IStand, List<KeyValuePair<ItemDrop.ItemData, Home>>> going = new Dictionary<IStand, List<KeyValuePair<ItemDrop.ItemData, Home>>>();
            int homing = 0;
            // What the equip took off, plus home items still carried that it did not take off and
            // that aren't worn. Only items with a planned home are kept.
            foreach (ItemDrop.ItemData item in result.TakenOff.Concat(current.HomeCarried.Where(each => !result.TakenOff.Contains(each) && wearer.Inventory.ContainsItem(each) && !Worn(wearer, each))))
            {
                Home to;
                if (!home.TryGetValue(item, out to)) continue;
                List<KeyValuePair<ItemDrop.ItemData, Home>> list;
                if (!going.TryGetValue(to.Stand, out list))
                    going[to.Stand] = list = new List<KeyValuePair<ItemDrop.ItemData, Home>>();
                list.Add(new KeyValuePair<ItemDrop.ItemData, Home>(item, to));
                homing++;
            }
            List<Moved> leftover = new List<Moved>();
            // Leftover is only for a stand's own pieces, so an equip with no stand gets none.
            foreach (Moved one in stand != null ? moved : new List<Moved>())
            {
                // A stand piece goes back if it is a single item, still in the inventory, not
                // worn, and not kept as a carried entry.
                if (Matching.Single(one.Item) && wearer.Inventory.ContainsItem(one.Item) && !Worn(wearer, one.Item) && !StaysCarried(current, wearer, one.Item))
                    leftover.Add(one);
            }
            // The same test for lent pieces, which go back to their own stands.
            List<Lent> lentBack = current.Lent.FindAll(lent => Matching.Single(lent.Moved.Item) && wearer.Inventory.ContainsItem(lent.Moved.Item) && !Worn(wearer, lent.Moved.Item) && !StaysCarried(current, wearer, lent.Moved.Item));
            List<IStand> claiming = new List<IStand>(going.Keys);
            // The main stand is claimed only for leftovers, unless it is already claimed as a
            // home.
            if (leftover.Count > 0 && stand != null && !going.ContainsKey(stand))
                claiming.Add(stand);
            foreach (Lent lent in lentBack)
                if (!claiming.Contains(lent.Loan.From))
                    claiming.Add(lent.Loan.From);
            // Nothing is to be hung or returned, so the job ends.
            if (claiming.Count == 0)
            {
                End();
                return;
            }
            // Added so Tick keeps these stands held while the claim is pending.
            current.Stands.AddRange(claiming);
            // These counts are what SwitchedOff reports if the feature goes off before the claim's
            // answer.
            current.Homing = homing;
            current.Leftover = leftover.Count + lentBack.Count;
            // The hang-back runs in the claim's callback, with everything worked out above.
            if (!StandClaims.Start(claiming, held => HangWhatYouWore(current, stand, wearer, going, leftover, lentBack, held)))
            {
                End();
                Said("What you wore stayed with you (Outfitter was busy).", false);
            }
        }

        private static void HangWhatYouWore(Job current, IStand stand, Outfitter.Equip.IWearer wearer, Dictionary<IStand, List<KeyValuePair<ItemDrop.ItemData, Home>>> going, List<Moved> leftover, List<Lent> lentBack, StandClaimResult held)
        {
            // A callback from an ended or replaced job is ignored.
            if (job != current) return;
            Tally tally = new Tally();
            foreach (KeyValuePair<IStand, List<KeyValuePair<ItemDrop.ItemData, Home>>> pair in going)
            {
                IStand to = pair.Key;
                // If a home stand did not answer, or the wearer has gone, every item headed there
                // counts as NoAnswer.
                bool answered = held.Held.Contains(to) && !wearer.Gone;
                foreach (KeyValuePair<ItemDrop.ItemData, Home> each in pair.Value)
                {
                    if (!answered)
                        tally.NoAnswer++;
                    else
                        HangOne(to, each.Key, each.Value.Place, wearer, tally);
                }
            }
            // Reasons are worked out before any leftover goes back, so each piece is judged
            // against the same inventory.
            Dictionary<ItemDrop.ItemData, string> why = new Dictionary<ItemDrop.ItemData, string>();
            foreach (Moved one in leftover)
                why[one.Item] = NotNeeded(current, wearer, one.Item);
            foreach (Lent lent in lentBack)
                why[lent.Moved.Item] = NotNeeded(current, wearer, lent.Moved.Item);
            int back = 0;
            List<KeyValuePair<ItemDrop.ItemData, string>> notNeeded = new List<KeyValuePair<ItemDrop.ItemData, string>>();
            // Leftovers go back only to the main stand, and only if it answered, the wearer is
            // there, and it may still be used.
            if (stand != null && held.Held.Contains(stand) && !wearer.Gone && StillMayUse(stand) && !StandPersonal.Blocks(stand))
            {
                foreach (Moved one in leftover)
                {
                    // A piece worn meanwhile is not put back.
                    if (!Worn(wearer, one.Item) && StandMoves.PutBack(stand, one, wearer))
                    {
                        back++;
                        // Pieces with a reason are counted separately, so "couldn't put on" and
                        // "not needed" are said apart.
                        if (why[one.Item] != null)
                            notNeeded.Add(new KeyValuePair<ItemDrop.ItemData, string>(one.Item, why[one.Item]));
                    }
                }
            }
            // Not-needed leftovers that did not go back.
            int unneededStayed = leftover.Count(one => why[one.Item] != null) - notNeeded.Count;
            // Lent pieces worn meanwhile stay with the wearer and are not mentioned.
            List<Lent> offHim = lentBack.FindAll(lent => !Worn(wearer, lent.Moved.Item));
            // Needed lent pieces go back with "couldn't put on" wording.
            GiveBack(offHim.FindAll(lent => why[lent.Moved.Item] == null), held, wearer, "you couldn't put on went back onto", "you couldn't put on stayed with you", null, true);
            // Not-needed lent pieces go back in groups by reason, each reason appended. Their
            // "went back" lines are said only when SayNotNeeded is on.
            foreach (IGrouping<string, Lent> group in offHim.Where(lent => why[lent.Moved.Item] != null).GroupBy(lent => why[lent.Moved.Item]))
                GiveBack(group.ToList(), held, wearer, "went back onto", "stayed with you", group.Key, StandSettings.SayNotNeeded.Value);
            // Every held stand is sent and held again, even one that got nothing.
            foreach (IStand each in held.Held)
            {
                each.Send();
                StandClaims.Hold(each, StandSettings.HoldSeconds.Value);
            }
            // Ended before the messages, and they are still logged under this job through
            // lastLogId within 0.05.
            End();
            // "Onto the stand" only when the single home stand is the one the equip was at.
            bool onlyThis = going.Count == 1 && stand != null && going.ContainsKey(stand);
            if (tally.Hung > 0)
                Said(onlyThis
                    ? "What you wore went onto the stand (" + Pieces(tally.Hung) + ")."
                    : "What you wore went back onto its stand (" + Pieces(tally.Hung) + ").", false);
            tally.Tell("of what you wore");
            // back includes not-needed pieces. For example, 3 back with 1 not needed says "2
            // pieces you couldn't put on went back on the stand."
            if (back > notNeeded.Count)
                Said(Capital(Pieces(back - notNeeded.Count)) + " you couldn't put on went back on the stand.", false);
            if (StandSettings.SayNotNeeded.Value)
            {
                foreach (IGrouping<string, KeyValuePair<ItemDrop.ItemData, string>> group in notNeeded.GroupBy(each => each.Value))
                    Said(Capital(ItemNames(group.Select(each => each.Key).ToList())) + " went back on the stand: " + group.Key + ".", false);
            }
            // Needed leftovers that didn't go back. For example, 5 leftovers, 3 back, 2 with
            // reasons of which 1 went back: unneededStayed 1, stayed 5 - 3 - 1 = 1.
            int stayed = leftover.Count - back - unneededStayed;
            if (stayed > 0)
                Said(Capital(Pieces(stayed)) + " of the stand's that you couldn't put on stayed with you.", false);
            if (unneededStayed > 0)
                Said(Capital(Pieces(unneededStayed)) + " of the stand's that the loadout didn't need stayed with you.", false);
        }

        private static bool Worn(Outfitter.Equip.IWearer wearer, ItemDrop.ItemData item)
        {
            // A hidden hand item or a queued equip counts as worn, so those pieces are not hung or
            // put back.
            return wearer.WornAs(item) != Outfitter.Loadouts.WornAs.None || item == wearer.HiddenRight || item == wearer.HiddenLeft || wearer.Queued(item);
        }

        private static void HangOne(IStand stand, ItemDrop.ItemData item, int place, Outfitter.Equip.IWearer wearer, Tally tally)
        {
            // The checks run in this order, and each failure adds to one tally counter.
            if (!wearer.Inventory.ContainsItem(item))
            {
                tally.NotWithHim++;
                return;
            }
            if (!stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false) || StandPersonal.Blocks(stand))
            {
                tally.Refused++;
                return;
            }
            // The planned place is used if still open. Otherwise the stand's own fit for the item
            // is tried once.
            if (!StandPlan.Open(stand, place, Kept(stand)))
            {
                place = stand.FitFor(item);
                if (place < 0 || !StandPlan.Open(stand, place, Kept(stand)))
                {
                    tally.NoPlace++;
                    return;
                }
            }
            Moved stray;
            bool blocked;
            // Hang reports, through blocked, that what was on the place couldn't come off, and
            // through stray, an item that it displaced.
            if (StandMoves.Hang(stand, place, item, wearer, Settings.Effects.Value, out stray, out blocked))
                tally.Hung++;
            else if (blocked)
                tally.Blocked++;
            else
                tally.NoPlace++;
            // A stray is counted whether or not the hang succeeded.
            if (stray != null)
                tally.Strays++;
        }

        /// <summary>
        /// Places where the stand's own loadout already has its pieces, passed to StandPlan.Open.
        /// Empty for an unmarked stand or a loadout that isn't found.
        /// </summary>
        private static HashSet<int> Kept(IStand stand)
        {
            HashSet<int> kept = new HashSet<int>();
            StandMark mark = StandMark.Read(stand);
            bool mine;
            Loadout loadout = mark.Marked ? StandLoadouts.Of(mark, Stands.Me(), out mine) : null;
            if (loadout != null)
                foreach (int place in StandPlan.OnStand(stand, StandPlan.Pieces(loadout, stand), Rules()).Keys)
                    kept.Add(place);
            return kept;
        }

        /// <summary>
        /// Puts every moved piece back and returns how many went. The stand is sent and held once
        /// at the end, even if none went back.
        /// </summary>
        private static int PutBackNow(IStand stand, List<Moved> moved, Outfitter.Equip.IWearer wearer)
        {
            int back = 0;
            foreach (Moved one in moved)
                if (StandMoves.PutBack(stand, one, wearer))
                    back++;
            stand.Send();
            StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
            return back;
        }

        /// <summary>
        /// Where what the equip takes off (and what's carried but not in the loadout)
        /// goes: onto this stand, or onto the wearer's own stands nearby that show it.
        /// </summary>
        internal static Dictionary<ItemDrop.ItemData, Home> Homes(IStand stand, Outfitter.Equip.IWearer wearer, Loadout loadout, EquipRules rules)
        {
            Dictionary<ItemDrop.ItemData, Home> home = new Dictionary<ItemDrop.ItemData, Home>();
            List<ItemDrop.ItemData> comingOff = new List<ItemDrop.ItemData>();
            HashSet<LoadoutItem> answered = new HashSet<LoadoutItem>();
            // A worn item is coming off unless it answers a worn entry of the loadout. Each entry
            // is matched by only one worn item.
            foreach (ItemDrop.ItemData worn in StandPlan.Worn(wearer))
            {
                bool matched = false;
                foreach (LoadoutItem piece in loadout.Items)
                {
                    if (piece.Worn != Outfitter.Loadouts.WornAs.None && !answered.Contains(piece) && StandPlan.Answers(worn, piece, rules))
                    {
                        answered.Add(piece);
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                    comingOff.Add(worn);
            }
            List<ItemDrop.ItemData> carried = new List<ItemDrop.ItemData>();
            HashSet<ItemDrop.ItemData> wornNow = new HashSet<ItemDrop.ItemData>(StandPlan.Worn(wearer));
            System.Func<ItemDrop.ItemData, bool> favourite = Exchange.FavouriteOf();
            // Carried items are homed only in FullyReplace mode. In the other modes the list is
            // empty.
            foreach (ItemDrop.ItemData item in rules.Mode == EquipMode.FullyReplace ? wearer.Inventory.GetAllItemsInGridOrder() : new List<ItemDrop.ItemData>())
            {
                // Skipped: empty slots and stacks, worn items, non-single items, and quest items.
                if (item == null || item.m_stack <= 0 || wornNow.Contains(item) || !Matching.Single(item) || item.m_shared.m_questItem) continue;
                // Favourites stay unless the loadout lets them go, the rules don't leave
                // favourites, or favourite gear swaps and the item is gear.
                if (rules.FavouritesGoFor(loadout) || !rules.LeaveFavourites || favourite == null || !favourite(item)
                    || rules.FavouriteGearSwaps && Matching.IsGear(item.m_shared.m_itemType, rules))
                {
                    string prefab = Capture.PrefabOf(item);
                    // An item whose prefab the loadout asks for, or that is kept in a quick slot,
                    // stays with the wearer.
                    if (!loadout.Items.Exists(each => each.Food == null && each.Prefab == prefab) && !EquipPlanner.KeptInQuickSlot(rules, wearer.Grid, loadout, item))
                        carried.Add(item);
                }
            }
            // Nothing is coming off and nothing is carried, so no homes are needed.
            if (comingOff.Count == 0 && carried.Count == 0) return home;
            // In this mode only worn items that come off are homed, all onto this stand. Carried
            // items get no home.
            if (StandSettings.WhatIWore.Value == WhatIWoreGoes.OntoThisStand)
            {
                foreach (KeyValuePair<ItemDrop.ItemData, int> each in StandPlan.Assign(stand, comingOff, null, null))
                    home[each.Key] = new Home { Stand = stand, Place = each.Value };
                return home;
            }
            long me = Stands.Me();
            bool built = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
            // Otherwise, this player's own marked stands within HomeRange, other than this stand,
            // are searched.
            foreach (IStand other in Stands.Nearby(wearer.Position, StandSettings.HomeRange.Value))
            {
                if (other == null || other.Key == stand.Key || !other.Valid || !other.MayUse(built, false) || StandPersonal.Blocks(other)) continue;
                StandMark mark = StandMark.Read(other);
                bool mine = false;
                Loadout theirs = mark.Marked ? StandLoadouts.Of(mark, me, out mine) : null;
                // Only stands whose mark resolves to this player's own loadout take items.
                if (theirs == null || !mine) continue;
                // Open pieces are the loadout pieces the stand doesn't already hold, and only
                // those can take an item.
                List<StandPiece> pieces = StandPlan.Pieces(theirs, other);
                Dictionary<int, StandPiece> onStand = StandPlan.OnStand(other, pieces, rules);
                List<StandPiece> open = new List<StandPiece>();
                foreach (StandPiece piece in pieces)
                    if (!onStand.ContainsValue(piece))
                        open.Add(piece);
                HashSet<int> taken = new HashSet<int>(onStand.Keys);
                foreach (ItemDrop.ItemData item in comingOff.Concat(carried))
                {
                    // The first stand that fits an item keeps it.
                    if (home.ContainsKey(item)) continue;
                    bool wasWorn = wornNow.Contains(item);
                    foreach (StandPiece piece in open)
                    {
                        // FitFor depends only on the item, so the same place is tried for every
                        // open piece.
                        int place = other.FitFor(item);
                        if (place < 0 || taken.Contains(place)) continue;
                        // An item that was carried only fills a carried entry, never a worn one.
                        if (!wasWorn && piece.Item.Worn != Outfitter.Loadouts.WornAs.None) continue;
                        if (StandPlan.Answers(item, piece.Item, rules) && StandPlan.Open(other, place, onStand.Keys))
                        {
                            home[item] = new Home { Stand = other, Place = place };
                            // Marking the place taken and removing the piece stops two items from
                            // sharing them.
                            taken.Add(place);
                            open.Remove(piece);
                            break;
                        }
                    }
                }
            }
            return home;
        }

        private static void HangBack(IStand stand, Loadout loadout, List<StandPiece> pieces, EquipRules rules, bool mine)
        {
            // The same claim pattern as Claim: the job is stored, the work runs in the callback,
            // and the end line is written in finally.
            Job current = new Job();
            current.Stands.Add(stand);
            current.LogId = Logged("hang-back", current.Stands, Outfitter.Equip.Outfit.WearerOf(),
                LogText.Pair("stand", StudyLog.Id(stand)) + " " + LogText.Pair("loadout", loadout.Id) + " " + LogText.Pair("name", loadout.Name));
            job = current;
            if (!StandClaims.Start(new IStand[] { stand }, held =>
            {
                if (job != current) return;
                // Ended before the work, so the hang-back's messages are logged under this job
                // through lastLogId.
                End(false);
                try { HangBackInFrame(stand, loadout, pieces, rules, mine, held); }
                finally
                {
                    if (current.LogId > 0)
                        StudyLog.StandEnd(current.LogId, current.Stands, Outfitter.Equip.Outfit.WearerOf(), null);
                }
            }))
            {
                End();
                Said("Outfitter is busy: try again in a moment.", true);
            }
        }

        private static void HangBackInFrame(IStand stand, Loadout loadout, List<StandPiece> pieces, EquipRules rules, bool mine, StandClaimResult held)
        {
            // Without the stand held, nothing is hung.
            if (!held.Held.Contains(stand))
            {
                Said(NotHeld(held), true);
                return;
            }
            Outfitter.Equip.IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            // The wearer can't change now, so nothing happens and nothing is said.
            if (wearer == null || wearer.Unavailable) return;
            if (!StillMayUse(stand))
            {
                Said("You may not use this stand any more (a ward).", true);
                return;
            }
            if (StandPersonal.Refused(stand)) return;
            // The owner's mark is brought up to date before pieces go on.
            Refresh(stand, loadout, mine);
            Tally tally = new Tally();
            HangNow(stand, wearer, pieces, rules, tally);
            // Sent and held after the whole hang, including any swap in HangNow.
            stand.Send();
            StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
            if (tally.Hung > 0)
                Said(loadout.Name + ": back on its stand (" + Pieces(tally.Hung) + ").", false);
            else if (tally.NoPlace + tally.Blocked == 0)
                Said("You wear nothing of " + loadout.Name + " to hang back.", true);
            tally.Tell("of it");
        }

        private static void HangNow(IStand stand, Outfitter.Equip.IWearer wearer, List<StandPiece> pieces, EquipRules rules, Tally tally)
        {
            // In OntoThisStand mode the stand's other contents come off and go onto the wearer, so
            // the hang is a swap.
            bool ontoThis = StandSettings.WhatIWore.Value == WhatIWoreGoes.OntoThisStand;
            List<ItemDrop.ItemData> cameOff = new List<ItemDrop.ItemData>();
            // Places already holding the loadout's own pieces.
            Dictionary<int, StandPiece> onStand = StandPlan.OnStand(stand, pieces, rules);
            Dictionary<ItemDrop.ItemData, StandPiece> onHim = StandPlan.OnHim(wearer, pieces, rules, onStand.Values, true);
            // Places for the worn pieces are assigned around the places that are already filled.
            Dictionary<ItemDrop.ItemData, int> places = StandPlan.Assign(stand, onHim.Keys, onStand.Keys, null);
            HashSet<int> hung = new HashSet<int>();
            foreach (ItemDrop.ItemData item in onHim.Keys)
            {
                Moved stray = null;
                bool blocked = false;
                int place;
                // A worn piece with no assigned place counts as NoPlace.
                if (places.TryGetValue(item, out place) && StandMoves.Hang(stand, place, item, wearer, Settings.Effects.Value, out stray, out blocked))
                {
                    tally.Hung++;
                    hung.Add(place);
                }
                else if (blocked)
                    tally.Blocked++;
                else
                    tally.NoPlace++;
                if (stray != null)
                {
                    cameOff.Add(stray.Item);
                    // In swap mode a displaced item will be put on, so it isn't reported as a
                    // stray.
                    if (!ontoThis)
                        tally.Strays++;
                }
            }
            // Outside swap mode, displaced items stay in the inventory and are reported by Tell.
            if (!ontoThis) return;
            for (int place = 0; place < stand.Places; place++)
            {
                // Only places that weren't just hung, don't hold a loadout piece, and hold
                // something.
                if (hung.Contains(place) || onStand.ContainsKey(place) || !stand.Has(place)) continue;
                Moved moved = StandMoves.TakeOne(stand, place, wearer.Inventory);
                if (moved != null)
                    cameOff.Add(moved.Item);
                else if (StandMoves.OneOf(stand.Read(place)))
                    tally.NoRoom++;
            }
            // Everything that came off, strays included, is put on where possible.
            int byHand = PutOnHim(wearer, cameOff);
            if (byHand > 0)
                Said(Capital(Pieces(byHand)) + " that came off the stand " + (byHand == 1 ? "is" : "are") + " in your inventory: you were busy, put " + (byHand == 1 ? "it" : "them") + " on by hand.", false);
        }

        /// <summary>Puts on what came off the stand; returns how many are left to put on by hand.</summary>
        private static int PutOnHim(Outfitter.Equip.IWearer wearer, List<ItemDrop.ItemData> items)
        {
            // Nothing came off, so nothing is left to put on.
            if (items.Count == 0) return 0;
            // If the wearer can't equip now, every item is left to put on by hand.
            if (!wearer.CanEquipNow) return items.Count;
            List<ItemDrop.ItemData> ordered = new List<ItemDrop.ItemData>(items);
            // Weapons and tools first, then off-hand items, then the rest, so a shield finds its
            // weapon already in hand.
            ordered.Sort((a, b) => HandOrder(a).CompareTo(HandOrder(b)));
            foreach (ItemDrop.ItemData item in ordered)
            {
                if (!wearer.Inventory.ContainsItem(item) || !item.IsEquipable()) continue;
                Outfitter.Loadouts.WornAs place = Matching.BodyPlace(item.m_shared.m_itemType);
                // A body place already worn is left alone. Ammo is always put on.
                if (place != Outfitter.Loadouts.WornAs.None && place != Outfitter.Loadouts.WornAs.Ammo && Wears(wearer, place)) continue;
                // Items with no body place go on only when they don't push something out of a
                // hand.
                if (place != Outfitter.Loadouts.WornAs.None || !TakesAHandOff(wearer, item))
                    wearer.Equip(item, Settings.Effects.Value);
            }
            // Items skipped above are not counted, so this path reports 0 to put on by hand.
            return 0;
        }

        private static bool TakesAHandOff(Outfitter.Equip.IWearer wearer, ItemDrop.ItemData item)
        {
            // Any hidden hand item counts as a hand taken off.
            if (wearer.HiddenRight != null || wearer.HiddenLeft != null) return true;
            ItemDrop.ItemData.ItemType? right = wearer.RightItem?.m_shared.m_itemType;
            ItemDrop.ItemData.ItemType? left = wearer.LeftItem?.m_shared.m_itemType;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                    // A shield fits beside an empty left hand with a right hand that is empty or
                    // holds a one-handed weapon or torch.
                    return left.HasValue
                        || right.HasValue && right != ItemDrop.ItemData.ItemType.OneHandedWeapon && right != ItemDrop.ItemData.ItemType.Torch;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    // A one-handed weapon fits an empty right hand, or beside a right-hand torch
                    // with an empty left, provided the left is empty or holds a shield or torch.
                    return right.HasValue && (right != ItemDrop.ItemData.ItemType.Torch || left.HasValue)
                        || left.HasValue && left != ItemDrop.ItemData.ItemType.Shield && left != ItemDrop.ItemData.ItemType.Torch;
                case ItemDrop.ItemData.ItemType.Torch:
                    // A torch fits unless the right hand holds a one-handed weapon with the left
                    // empty, and it fits with both hands empty or the left holding a shield.
                    return (right != ItemDrop.ItemData.ItemType.OneHandedWeapon || left.HasValue)
                        && (right.HasValue || left.HasValue && left != ItemDrop.ItemData.ItemType.Shield);
            }
            // For any other hand item, any occupied hand means one comes off.
            return right.HasValue || left.HasValue;
        }

        private static bool Wears(Outfitter.Equip.IWearer wearer, Outfitter.Loadouts.WornAs place)
        {
            // True when any inventory item is worn in that body place.
            foreach (ItemDrop.ItemData item in wearer.Inventory.GetAllItems())
                if (wearer.WornAs(item) == place)
                    return true;
            return false;
        }

        /// <summary>Saves what the wearer carries and wears to the stand.</summary>
        internal static void Save(IStand stand)
        {
            // Ready and the personal check refuse before any question is asked.
            if (Ready(stand) == null || StandPersonal.Refused(stand)) return;
            StandMark mark = StandMark.Read(stand);
            // An unmarked stand goes straight to naming a new loadout.
            if (!mark.Marked)
            {
                Name(stand, mark);
                return;
            }
            bool mine;
            Loadout loadout = StandLoadouts.Of(mark, Stands.Me(), out mine);
            bool hangsNow = StandSettings.Saving.Value == StandSaving.RecordsItAndHangsMyGearNow;
            // For the player's own stand, the question is whether to save over. A "no" offers to
            // unmark it instead.
            if (mine)
            {
                string name = loadout != null ? loadout.Name : mark.Name;
                int foodSlots = loadout != null ? loadout.FoodSlots : 0;
                // For example, 1 slot gives " Its 1 food slot stays." and 2 give " Its 2 food
                // slots stay."
                string stays = foodSlots > 0 ? string.Format(" Its {0} food slot{1} stay{2}.", foodSlots, foodSlots == 1 ? "" : "s", foodSlots == 1 ? "s" : "") : string.Empty;
                Ask(stand, "This stand holds your loadout " + name + ".\n\nSave what you carry and wear now over it?" + stays, "Save over it", "No", yes =>
                {
                    if (yes)
                    {
                        // Saving over keeps the mark's id, so the loadout in the list is replaced,
                        // not added.
                        Record(stand, mark, mark.Id, name, true, loadout);
                        return;
                    }
                    Ask(stand, "Make it an ordinary stand again instead?\n\nIts gear stays on it, and " + name + " stays in your list.", "Unmark it", "Cancel", unmark =>
                    {
                        if (unmark)
                            Unmark(stand, mark, name);
                    });
                });
                return;
            }
            // Another player's stand: saving makes a new loadout with its own id through Name.
            string theirsComes = hangsNow ? " Where your gear goes on, theirs comes to you." : string.Empty;
            Ask(stand, "This stand holds " + Whose(mark) + Named(mark) + ".\n\nSave yours over it? It becomes your stand." + theirsComes, "Save over it", "Cancel", yes =>
            {
                if (yes)
                    Name(stand, mark);
            });
        }

        private static void Name(IStand stand, StandMark seen)
        {
            // NextName is used as the filled-in name whether or not the window is shown.
            string filled = NextName();
            if (StandSettings.Naming.Value == StandNaming.UseTheNameFilledIn)
            {
                // This setting saves at once under the filled-in name, without a window.
                Record(stand, seen, null, filled, false, null);
                return;
            }
            // The window's answer is dropped if the stand goes. Otherwise it saves under the name
            // typed.
            AskName(stand, "Name this stand's loadout", filled, name => Record(stand, seen, null, name, false, null));
        }

        internal static bool StillSeen(IStand stand, StandMark seen)
        {
            // The mark must match the one seen before the question, or nothing is written.
            if (StandMark.Read(stand).SameAs(seen)) return true;
            Said("This stand's loadout changed meanwhile (someone else saved to it, or unmarked it): nothing changed. Point at it to see it now.", true);
            return false;
        }

        internal static string NextName()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (Loadout each in Outfitter.Loadouts.Store.All)
                names.Add(each.Name);
            // The first "Stand N" not yet in the list. For example, with "Stand 1" and "Stand 3"
            // taken, it returns "Stand 2".
            int number = 1;
            while (names.Contains("Stand " + number.ToString()))
                number++;
            return "Stand " + number.ToString();
        }

        private static void Record(IStand stand, StandMark seen, string id, string name, bool saveOver, Loadout was = null)
        {
            // Reached from a question or name answer, so the feature and busy state are checked
            // again.
            if (!Stands.Active) return;
            if (Busy || Outfitter.Equip.Outfit.Busy || StandClaims.Busy)
            {
                SaidOutside("Outfitter is busy: try again in a moment.", true);
                return;
            }
            // The same claim pattern as HangBack, logged as a save or a save over.
            Job current = new Job();
            current.Stands.Add(stand);
            current.LogId = Logged(saveOver ? "save-over-at-a-stand" : "save-to-a-stand", current.Stands, Outfitter.Equip.Outfit.WearerOf(),
                LogText.Pair("stand", StudyLog.Id(stand)) + " " + LogText.Pair("name", name ?? string.Empty));
            job = current;
            if (!StandClaims.Start(new IStand[] { stand }, held =>
            {
                if (job != current) return;
                End(false);
                try { RecordInFrame(stand, seen, id, name, saveOver, was, held); }
                finally
                {
                    if (current.LogId > 0)
                        StudyLog.StandEnd(current.LogId, current.Stands, Outfitter.Equip.Outfit.WearerOf(), null);
                }
            }))
            {
                End();
                Said("Outfitter is busy: try again in a moment.", true);
            }
        }

        private static void RecordInFrame(IStand stand, StandMark seen, string id, string name, bool saveOver, Loadout was, StandClaimResult held)
        {
            // The stand, its ward, its personal state and its mark are all checked again after the
            // claim's answer.
            if (!held.Held.Contains(stand))
            {
                Said(NotHeld(held), true);
                return;
            }
            if (!StillMayUse(stand))
            {
                Said("You may not use this stand any more (a ward).", true);
                return;
            }
            if (StandPersonal.Refused(stand) || !StillSeen(stand, seen)) return;
            Outfitter.Equip.IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            // Nothing is captured without an able wearer, and the save ends silently.
            Loadout captured = wearer != null && !wearer.Unavailable ? Stands.CaptureFor(StandSettings.Saves.Value, name) : null;
            string kept = null;
            if (captured == null) return;
            if (captured.Items.Count == 0)
            {
                Said("Nothing to save: you carry and wear nothing that a loadout keeps.", true);
                return;
            }
            // Saving over keeps the old id, food slots and the loadout's own settings. The old
            // loadout comes from the list, else the copy read from the stand.
            if (saveOver && id != null)
            {
                captured.Id = id;
                Loadout old = Outfitter.Loadouts.Store.Find(id) ?? was;
                string why;
                // KeepFoodSlots can refuse, returning null and a reason, and can report what it
                // kept.
                captured = LoadoutEdit.KeepFoodSlots(old, captured, wearer.Grid, out why, out kept, Settings.FoodStatAtLeast.Value);
                if (captured == null)
                {
                    Said("Not saved: " + why, true);
                    return;
                }
                captured = LoadoutEdit.KeepOwnSettings(old, captured);
            }
            // The store can refuse a save, and gives its own reason.
            if (!Outfitter.Loadouts.Store.Save(captured))
            {
                Said("Not saved: " + Outfitter.Loadouts.Store.WhyNotSaved, true);
                return;
            }
            // The stored version is read back, so the mark is written from what the store holds.
            Loadout saved = Outfitter.Loadouts.Store.Find(captured.Id) ?? captured;
            // The mark is written only after a successful save, with this player's id and name.
            StandMark.Write(stand, StandMark.For(saved, Stands.Me(), Stands.MyName()));
            StandPersonal.Become(stand);
            Tally tally = new Tally();
            // In this saving mode the wearer's matching pieces go onto the stand at once.
            if (StandSettings.Saving.Value == StandSaving.RecordsItAndHangsMyGearNow)
                HangNow(stand, wearer, StandPlan.Pieces(saved, stand), Rules(), tally);
            // Sent and held after the mark, the personal state and any hang.
            stand.Send();
            StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
            // For example, "Saved Stand 2 to this stand; 3 pieces went onto it."
            Said((saveOver ? "Saved over " + saved.Name + (kept != null ? " (" + kept + ")" : string.Empty) : "Saved " + saved.Name + " to this stand")
                + (tally.Hung > 0 ? "; " + Pieces(tally.Hung) + " went onto it." : "."), false);
            tally.Tell("of what you wear");
        }

        private static void UnmarkInFrame(IStand stand, StandMark seen, string name, StandClaimResult held, int logId)
        {
            // The same rechecks as RecordInFrame, before the mark is cleared.
            if (!held.Held.Contains(stand))
            {
                Said(NotHeld(held), true);
                return;
            }
            if (!StillMayUse(stand))
            {
                Said("You may not use this stand any more (a ward).", true);
                return;
            }
            if (StandPersonal.Refused(stand) || !StillSeen(stand, seen)) return;
            // Only the mark is cleared. The stand's gear and the loadout in the list are not
            // touched.
            StandMark.Clear(stand);
            stand.Send();
            StandClaims.Hold(stand, StandSettings.HoldSeconds.Value);
            Said("An ordinary stand again (" + name + " stays in your list).", false);
            // Logged under the given id, because End(false) has already run.
            if (logId > 0)
                StudyLog.StandLine(logId, "unmarked", LogText.Pair("stand", StudyLog.Id(stand)));
        }

        private static void Unmark(IStand stand, StandMark seen, string name)
        {
            if (!Stands.Active) return;
            // A claim is started only when no stand job and no StandClaims request is under way.
            if (Busy || StandClaims.Busy)
            {
                SaidOutside("Outfitter is busy: try again in a moment.", true);
                return;
            }
            Job current = new Job();
            current.Stands.Add(stand);
            current.LogId = Logged("unmark", current.Stands, Outfitter.Equip.Outfit.WearerOf(), LogText.Pair("stand", StudyLog.Id(stand)));
            job = current;
            if (!StandClaims.Start(new IStand[] { stand }, held =>
            {
                if (job != current) return;
                End(false);
                // The log id is passed in, so the unmark line is written under this job.
                try { UnmarkInFrame(stand, seen, name, held, current.LogId); }
                finally
                {
                    if (current.LogId > 0)
                        StudyLog.StandEnd(current.LogId, current.Stands, Outfitter.Equip.Outfit.WearerOf(), null);
                }
            }))
            {
                End();
                Said("Outfitter is busy: try again in a moment.", true);
            }
        }

        /// <summary>Turns a marked stand to its next pose.</summary>
        internal static void Pose(IStand stand)
        {
            // Posing is silent for a stand that is missing or invalid, or when the feature or the
            // pose setting is off.
            if (!Stands.Active || !StandSettings.ChangePose.Value || stand == null || !stand.Valid) return;
            StandMark mark = StandMark.Read(stand);
            // Only marked stands, not refused as personal, and not someone else's when others'
            // stands are left alone.
            if (!mark.Marked || StandPersonal.Refused(stand) || mark.By != Stands.Me() && StandSettings.Others.Value == OthersStands.LeaveThemAlone) return;
            if (!stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, true))
            {
                SaidOutside("You may not use this stand.", true);
                return;
            }
            // Max guards against a count of 0. For example, with 3 poses, pose 2 turns to 0.
            int poses = Math.Max(1, stand.PoseCount);
            stand.SetPose((stand.Pose + 1) % poses);
        }

        private static void Refresh(IStand stand, Loadout loadout, bool mine)
        {
            // Only the stand's owner rewrites the mark, and only with the player's own loadout.
            if (mine && loadout != null && stand.IsOwner)
                StandMark.Write(stand, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
        }

        private static string Whose(StandMark mark)
        {
            // A mark without an owner's name is called "another player's loadout".
            return mark.ByName.Length <= 0 ? "another player's loadout" : mark.ByName + "'s loadout";
        }

        private static string Named(StandMark mark)
        {
            // A leading space, so it can follow Whose directly.
            return mark.Name.Length <= 0 ? string.Empty : " " + mark.Name;
        }

        internal static string Pieces(int n)
        {
            // 0 and 2 or more give "n pieces", and 1 gives "1 piece".
            return n != 1 ? string.Format("{0} pieces", n) : "1 piece";
        }

        internal static string Items(int n)
        {
            return n != 1 ? string.Format("{0} items", n) : "1 item";
        }

        private static string Capital(string text)
        {
            // Only the first character is raised. An empty text is returned as it is.
            return text.Length != 0 ? char.ToUpperInvariant(text[0]).ToString() + text.Substring(1) : text;
        }

        /// <summary>
        /// Always returns true, so the window caller treats the equip as taken over and doesn't run
        /// its own.
        /// </summary>
        private static bool WindowRefused(string text, System.Action<string> said)
        {
            SaidOutside(text, true);
            said?.Invoke(text);
            return true;
        }

        /// <summary>The order pieces go on in: weapons and tools, then off-hand pieces, then the rest.</summary>
        internal static int HandOrder(ItemDrop.ItemData item)
        {
            // The numbers only order the items: lower goes on first.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Tool:
                    return 0;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 1;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// State of the single stand job, shared by its claim callback, the equip callback, Tick
        /// and SwitchedOff.
        /// </summary>
        private sealed class Job
        {
            /// <summary>
            /// StudyLog id for the job, or 0 when the log was off at its start.
            /// </summary>
            internal int LogId;
            /// <summary>
            /// True only between Outfit.Begin and the Equipped callback, and it is what Tick times.
            /// </summary>
            internal bool Equipping;
            /// <summary>
            /// Clock time Outfitter was last seen busy, or the time the equip began.
            /// </summary>
            internal float EquipSeen;
            /// <summary>
            /// What came off the stand into the inventory. It is null until an equip takes pieces.
            /// </summary>
            internal List<Moved> Moved;
            /// <summary>
            /// Counts set before the hang-back claim, reported by SwitchedOff if the feature goes
            /// off meanwhile.
            /// </summary>
            internal int Homing;
            internal int Leftover;
            /// <summary>
            /// The loadout and rules Carried ran with, used by StaysCarried and NotNeeded.
            /// </summary>
            internal Loadout Loadout;
            internal EquipRules Rules;
            /// <summary>
            /// Window callback for refusals and the equip's result line, or null for stand equips.
            /// </summary>
            internal System.Action<string> Told;
            /// <summary>
            /// Stands Tick holds for the job. Equipped adds the hang-back stands too.
            /// </summary>
            internal readonly List<IStand> Stands = new List<IStand>();
            internal readonly List<StandJob.Lent> Lent = new List<StandJob.Lent>();
            /// <summary>
            /// Pieces Carried matched to a carried loadout entry, each with its entry.
            /// </summary>
            internal readonly Dictionary<ItemDrop.ItemData, LoadoutItem> Carries = new Dictionary<ItemDrop.ItemData, LoadoutItem>();
            /// <summary>
            /// Home items that were carried, not worn, so Equipped hangs them even when the equip
            /// didn't take them off.
            /// </summary>
            internal readonly HashSet<ItemDrop.ItemData> HomeCarried = new HashSet<ItemDrop.ItemData>();
        }

        /// <summary>
        /// One planned loan: the stand and place, the entry it answers, the item seen there, the
        /// mark at planning time for SameAs, and the stand's display name.
        /// </summary>
        internal sealed class Loan
        {
            internal IStand From;
            internal int Place;
            internal LoadoutItem Item;
            internal ItemDrop.ItemData Seen;
            internal StandMark Mark;
            internal string Where;
        }

        /// <summary>
        /// A loan that went through: the loan and what TakeOne moved for it.
        /// </summary>
        internal sealed class Lent
        {
            internal Loan Loan;
            internal Moved Moved;
        }

        /// <summary>
        /// Counters for one hang, turned into messages by Tell, with one line for each counter
        /// above 0.
        /// </summary>
        private sealed class Tally
        {
            internal int Hung;
            internal int NoAnswer;
            internal int NoPlace;
            internal int NotWithHim;
            internal int Refused;
            internal int Blocked;
            internal int NoRoom;
            internal int Strays;

            internal void Tell(string what)
            {
                // what names whose pieces these are, such as "of what you wore".
                if (NoAnswer > 0)
                    Said(Capital(Pieces(NoAnswer)) + " " + what + " stayed with you (its stand didn't answer, or is gone).", false);
                if (NoPlace > 0)
                    Said(Capital(Pieces(NoPlace)) + " " + what + " stayed with you (no place for " + (NoPlace == 1 ? "it" : "them") + " on the stand).", false);
                if (NotWithHim > 0)
                    Said(Capital(Pieces(NotWithHim)) + " " + what + " " + (NotWithHim == 1 ? "wasn't" : "weren't") + " with you any more to hang up.", false);
                if (Refused > 0)
                    Said(Capital(Pieces(Refused)) + " " + what + " stayed with you (you may not use " + (Refused == 1 ? "its" : "their") + " stand now).", false);
                if (Blocked > 0)
                    Said(Capital(Pieces(Blocked)) + " " + what + " stayed with you (what's on the stand in " + (Blocked == 1 ? "its place" : "their places") + " can't come off: no room in your inventory, or another mod's item).", false);
                // NoRoom and Strays count items, not pieces, so they use Items.
                if (NoRoom > 0)
                    Said(Capital(Items(NoRoom)) + " stayed on the stand (no room in your inventory).", false);
                if (Strays > 0)
                    Said(Capital(Items(Strays)) + " that " + (Strays == 1 ? "was" : "were") + " on the stand came to you.", false);
            }
        }

        /// <summary>
        /// Where a piece is to be hung: the stand and the place index on it.
        /// </summary>
        internal sealed class Home
        {
            internal IStand Stand;
            internal int Place;
        }

        /// <summary>
        /// Returned by Refusal. None means the stand may lend. Why ranks these reasons by its own
        /// numbers, not by these values.
        /// </summary>
        internal enum Refused
        {
            None = 0,
            Gone = 1,
            Itself = 2,
            PersonalOfAnother = 3,
            Others = 4,
            NoLoadout = 5,
            Ward = 6,
            NotBuilt = 7,
        }
    }
}
