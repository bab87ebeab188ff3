/*
 * Gets network ownership of a group of stands and reports the outcome once every stand is held,
 * gone or given up on. Start creates the single current Claim, whose entries each follow a small
 * state machine. Each Tick settles the entries against the clock and, once none is still pending,
 * runs the callback with a StandClaimResult. Separately, Hold records per-stand expiry times, and
 * Drop reports true for a request from another peer aimed at a held stand. The clock, session id
 * and server check are read through replaceable delegates.
 */
using System;
using System.Collections.Generic;

namespace Outfitter.Stands
{
    /// <summary>
    /// Counts of the outcome: stands owned at the end, stands whose ownership never came to this
    /// peer, and stands that were missing or became invalid.
    /// </summary>
    internal sealed class StandClaimResult
    {
        internal readonly List<IStand> Held = new List<IStand>();
        internal int NoAnswer;
        internal int Gone;
    }

    internal static class StandClaims
    {
        /// <summary>
        /// Seconds as returned by Clock. AnswerWait runs from each ask, OwnerWait applies to a
        /// stand with no owner, and Deadline runs from an entry's start. AskAgain caps the re-asks
        /// made when the owner changes.
        /// </summary>
        internal const float AnswerWait = 6f;
        internal const float OwnerWait = 5f;
        internal const int AskAgain = 2;
        internal const float Deadline = 10f;

        /// <summary>
        /// Held, NoAnswer and Gone are final; NoOwner and Asked are pending and are the only states
        /// Settle revisits.
        /// </summary>
        private enum State
        {
            Held,
            NoOwner,
            Asked,
            NoAnswer,
            Gone,
        }

        private sealed class Entry
        {
            internal IStand Stand;
            internal State State;
            /// <summary>
            /// Since is reset on every ask while Started stays fixed, so the overall Deadline still
            /// applies after re-asks.
            /// </summary>
            internal float Since;
            /// <summary>
            /// The owner asked last; a different owner later means the stand changed hands and may
            /// be asked again.
            /// </summary>
            internal long AskedOf;
            internal int Asks;
            internal float Started;
        }

        private sealed class Claim
        {
            private readonly Action<StandClaimResult> done;
            private readonly List<Entry> entries = new List<Entry>();

            internal Claim(Action<StandClaimResult> done)
            {
                this.done = done;
            }

            /// <summary>
            /// Missing or invalid stands start as Gone and owned ones as Held. An unowned stand is
            /// taken at once on the server and otherwise waits as NoOwner. A stand owned by another
            /// peer is asked right away.
            /// </summary>
            internal void Add(IStand stand, float now)
            {
                Entry entry = new Entry { Stand = stand, Since = now, Started = now };
                entries.Add(entry);
                if (stand is null || !stand.Valid)
                {
                    entry.State = State.Gone;
                }
                else if (stand.IsOwner)
                {
                    entry.State = State.Held;
                }
                else if (!stand.HasOwner && IsServer())
                {
                    stand.TakeOwnership();
                    entry.State = stand.IsOwner ? State.Held : State.NoOwner;
                }
                else if (!stand.HasOwner)
                {
                    entry.State = State.NoOwner;
                }
                else
                {
                    Ask(entry, now);
                }
            }

            /// <summary>
            /// Each ask records the time, the current owner and the ask count before sending the
            /// request.
            /// </summary>
            private static void Ask(Entry entry, float now)
            {
                entry.State = State.Asked;
                entry.Since = now;
                entry.AskedOf = entry.Stand.Owner;
                entry.Asks++;
                entry.Stand.RequestOwn();
            }

            /// <summary>
            /// Returns true when no entry is still pending. A pending entry becomes Gone if
            /// invalid, Held once owned, or NoAnswer after Deadline; otherwise its per-state timer
            /// decides.
            /// </summary>
            internal bool Settle(float now)
            {
                bool waiting = false;
                foreach (Entry entry in entries)
                {
                    if (entry.State != State.NoOwner && entry.State != State.Asked)
                    {
                        continue;
                    }

                    IStand stand = entry.Stand;
                    if (!stand.Valid)
                    {
                        entry.State = State.Gone;
                    }
                    else if (stand.IsOwner)
                    {
                        entry.State = State.Held;
                    }
                    else if (now - entry.Started > Deadline)
                    {
                        entry.State = State.NoAnswer;
                    }
                    else if (entry.State == State.NoOwner)
                    {
                        // An owner appeared for a stand that had none, so that owner is asked now;
                        // if there is still no owner after OwnerWait, the stand is given up.
                        if (stand.HasOwner)
                        {
                            Ask(entry, now);
                            waiting = true;
                        }
                        else if (now - entry.Since > OwnerWait)
                        {
                            entry.State = State.NoAnswer;
                        }
                        else
                        {
                            waiting = true;
                        }
                    }
                    else
                    {
                        // On the server, an asked stand that has lost its owner is taken directly.
                        if (!stand.HasOwner && IsServer())
                        {
                            stand.TakeOwnership();
                            if (stand.IsOwner)
                            {
                                entry.State = State.Held;
                                continue;
                            }
                        }

                        // Re-asks when ownership moved to another peer. Asks is 1 after the first
                        // ask and a re-ask needs Asks of at most 2, so at most three asks are
                        // sent. Example: asked of A at 0 and owned by B at 2, a second ask goes
                        // out with Since 2; with no reply the entry becomes NoAnswer after 8,
                        // before the Deadline at 10.
                        if (stand.HasOwner && stand.Owner != entry.AskedOf && entry.Asks <= AskAgain)
                        {
                            Ask(entry, now);
                            waiting = true;
                        }
                        else if (now - entry.Since > AnswerWait)
                        {
                            entry.State = State.NoAnswer;
                        }
                        else
                        {
                            waiting = true;
                        }
                    }
                }

                return !waiting;
            }

            /// <summary>
            /// Held entries are checked again, so a stand that lost ownership before the finish
            /// counts as NoAnswer; any state other than Held or NoAnswer counts as Gone. The
            /// callback runs through Module.Guard along with a description of the action.
            /// </summary>
            internal void Finish()
            {
                StandClaimResult result = new StandClaimResult();
                foreach (Entry entry in entries)
                {
                    switch (entry.State)
                    {
                        case State.Held:
                            if (entry.Stand.Valid && entry.Stand.IsOwner)
                            {
                                result.Held.Add(entry.Stand);
                            }
                            else
                            {
                                result.NoAnswer++;
                            }

                            break;
                        case State.NoAnswer:
                            result.NoAnswer++;
                            break;
                        default:
                            result.Gone++;
                            break;
                    }
                }

                Module.Guard("using an armor stand", () => done(result));
            }
        }

        /// <summary>
        /// Only one claim runs at a time; Busy reports whether one is running.
        /// </summary>
        private static Claim current;
        /// <summary>
        /// Expiry times keyed by IStand.Key, which is the ArmorStand for a game stand.
        /// </summary>
        private static readonly Dictionary<object, float> Holds = new Dictionary<object, float>();
        private static bool warnedDrop;

        internal static Func<float> Clock = () => UnityEngine.Time.time;
        internal static Func<long> MyUid = () => ZDOMan.GetSessionID();
        internal static Func<bool> IsServer = () => ZNet.instance != null && ZNet.instance.IsServer();

        internal static bool Busy => current is not null;

        /// <summary>
        /// Returns false without calling done when a claim is already running or done is null.
        /// Start calls Tick at once, so when every stand is already held or gone the callback runs
        /// before Start returns.
        /// </summary>
        internal static bool Start(IEnumerable<IStand> stands, Action<StandClaimResult> done)
        {
            if (current is not null || done is null)
            {
                return false;
            }

            Claim claim = new Claim(done);
            float now = Clock();
            foreach (IStand stand in stands)
            {
                claim.Add(stand, now);
            }

            current = claim;
            Tick();
            return true;
        }

        /// <summary>
        /// current is cleared before Finish, so a callback that calls Start is not refused as busy.
        /// Expired holds are removed only after their keys are collected, since the dictionary
        /// can't change during enumeration.
        /// </summary>
        internal static void Tick()
        {
            float now = Clock();
            if (current is not null && current.Settle(now))
            {
                Claim done = current;
                current = null;
                done.Finish();
            }

            if (Holds.Count > 0)
            {
                List<object> releasing = null;
                foreach (KeyValuePair<object, float> hold in Holds)
                {
                    if (now > hold.Value)
                    {
                        (releasing ?? (releasing = new List<object>())).Add(hold.Key);
                    }
                }

                if (releasing is not null)
                {
                    foreach (object key in releasing)
                    {
                        Holds.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Only stands this peer owns can be held. Negative seconds count as 0, and a longer
        /// existing hold is kept: holding for 5 s while 10 s remain leaves the 10 s expiry.
        /// </summary>
        internal static void Hold(IStand stand, float seconds)
        {
            if (stand == null || !stand.IsOwner)
            {
                return;
            }

            float until = Clock() + Math.Max(0f, seconds);
            if (Holds.TryGetValue(stand.Key, out float had) && had > until)
            {
                return;
            }

            Holds[stand.Key] = until;
        }

        /// <summary>
        /// A hold that is still in the map but past its time counts as not held, even before Tick
        /// removes it.
        /// </summary>
        internal static bool IsHeld(object key)
        {
            return key is not null && Holds.TryGetValue(key, out float until) && Clock() <= until;
        }

        /// <summary>
        /// True only while Stands.Active is set, the sender is another peer and the stand is held.
        /// Any exception gives false, with a warning logged only the first time.
        /// </summary>
        internal static bool Drop(object key, long sender)
        {
            try
            {
                return Stands.Active && sender != MyUid() && IsHeld(key);
            }
            catch (Exception bad)
            {
                if (!warnedDrop)
                {
                    warnedDrop = true;
                    Module.Warn("A request for a held armor stand couldn't be looked at (said once): " + bad);
                }

                return false;
            }
        }

        /// <summary>
        /// Abandons the running claim without calling its callback and clears every hold.
        /// </summary>
        internal static void Forget()
        {
            current = null;
            Holds.Clear();
        }
    }
}
