using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace HouseTrained
{
    /// Rules about fireplaces: how long they burn, whether they were burning, and whether a point
    /// is inside a collider.
    internal static class FireRules
    {
        /// What still proves a fire was burning; see `Burning` for why.
        internal const double SinceSlack = 45d;

        /// The instant a fire's fuel is out: never for an unlit fire, forever for one with infinite
        /// fuel, and otherwise the fuel times its seconds per fuel, measured from its last update.
        internal static double BurnsUntil(bool on, bool infinite, double lastUpdate, float fuel,
                                          float secondsPerFuel) =>
            !on ? double.NegativeInfinity
                : infinite ? double.PositiveInfinity
                : fuel > 0f ? secondsPerFuel > 0f ? lastUpdate + (double)fuel * secondsPerFuel
                    : double.PositiveInfinity
                : double.NegativeInfinity;

        /// Whether a fire was burning from `since` to `until` at the instant `moment`.
        internal static bool Burning(double since, double until, double moment) =>
            moment + SinceSlack >= since && until > moment;

        /// Whether a point is inside a collider, counting a stand-off around it.
        internal static bool Inside(Collider collider, Vector3 point, float margin)
        {
            Transform form = collider.transform;
            Vector3 lossy = form.lossyScale;
            if (collider is SphereCollider sphere)
            {
                // The world radius uses the largest axis of the lossy scale, so a sphere scaled
                // (1, 3, 1) with radius 2 reaches 6 in every direction, never less than the true
                // shape.
                float size = sphere.radius
                    * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
                return Vector3.Distance(form.TransformPoint(sphere.center), point) <= size + margin;
            }
            if (collider is BoxCollider box)
            {
                // The box test runs in the collider's local space, so rotation and scale are
                // handled by the transform rather than by the arithmetic here.
                Vector3 local = form.InverseTransformPoint(point) - box.center;
                Vector3 half = box.size * 0.5f;
                // The margin is given in world units, so it is divided by each axis's scale to
                // land in local units: a margin of 1 on an axis scaled 4 adds 0.25 locally. The
                // 0.0001 floor keeps a zero scale from dividing by zero.
                Vector3 slack = new Vector3(
                    margin / Mathf.Max(0.0001f, Mathf.Abs(lossy.x)),
                    margin / Mathf.Max(0.0001f, Mathf.Abs(lossy.y)),
                    margin / Mathf.Max(0.0001f, Mathf.Abs(lossy.z)));
                return Mathf.Abs(local.x) <= half.x + slack.x && Mathf.Abs(local.y) <= half.y + slack.y
                    && Mathf.Abs(local.z) <= half.z + slack.z;
            }
            if (collider is CapsuleCollider capsule)
            {
                // Unity's capsule direction is 0 for x, 1 for y and 2 for z; any other value falls
                // back to y here.
                Vector3 axis = capsule.direction == 0 ? Vector3.right
                    : capsule.direction == 2 ? Vector3.forward : Vector3.up;
                float gap = capsule.radius
                    * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
                // The ends of the inner segment sit at height/2 minus the radius from the centre;
                // clamping at zero turns a capsule shorter than its diameter into a sphere, as
                // with height 1 and radius 1.
                float along = Mathf.Max(0f, capsule.height / 2f - capsule.radius);
                Vector3 first = form.TransformPoint(capsule.center + axis * along);
                Vector3 second = form.TransformPoint(capsule.center - axis * along);
                Vector3 line = second - first;
                // The point is projected onto the segment and clamped to its ends; a segment of
                // near-zero length (under 1e-8 squared) uses the first end, avoiding a division by
                // zero.
                float spot = line.sqrMagnitude > 1e-08f
                    ? Mathf.Clamp01(Vector3.Dot(point - first, line) / line.sqrMagnitude) : 0f;
                return Vector3.Distance(first + line * spot, point) <= gap + margin;
            }
            // Other collider kinds fall back to their world-space axis-aligned bounds, which can
            // be larger than the shape. Expand grows the total size, so doubling the margin widens
            // each side by the margin.
            Bounds bounds = collider.bounds;
            bounds.Expand(margin * 2f);
            return bounds.Contains(point);
        }
    }

    /// <summary>
    /// Catching up on breeding: when tames this game owns are met after a long time with no one
    /// near, working out what their pen would have bred in that span and writing it in.
    /// The cycle:
    /// - tames this game owns carry a stamp of the last time they were looked after (`StampAll`);
    /// - each tame met is noted (`NoteTame`), and the notes of those other games own are kept up
    ///   to date (`Look`);
    /// - once no tame has been noted for a while, the waiting tames are grouped into pens and the
    ///   first pen not held (`Holds`) is begun: the span is worked out from the stamps
    ///   (`BreedTimes`), the area gathered (`Area`) and the simulation started (`BreedSim`);
    /// - the simulation is stepped a slice of each frame (`Work`);
    /// - when done, the result is written into the tames if they are still as gathered
    ///   (`Finish`), and the newborns are put in a moment later (`PutIn`).
    /// </summary>
    internal static class BreedCatchUp
    {
        /// The name the stamp is filed under on an animal's record.
        internal static readonly int StampHash = "modprojects.housetrained.lastsim".GetStableHashCode();

        /// The records of the tames whose catch-up is being worked out now.
        private static readonly HashSet<ZDOID> Busy = new HashSet<ZDOID>();

        /// Whether a catch-up is being worked out now.
        internal static bool Working => Busy.Count > 0;

        /// Times the worker's slice of each frame.
        private static readonly Stopwatch Watch = new Stopwatch();

        /// Tames worth catching up on, noted as the game meets them (`NoteTame`), and forgotten when
        /// they are gone, dead, no longer tame or held by no player in the session.
        private static readonly Dictionary<ZDOID, TameNote> Pending = new Dictionary<ZDOID, TameNote>();

        /// Eggs this game has seen, with the growth start their record held when last read
        /// (`NoteEgg`).
        private static readonly Dictionary<ZDOID, EggNote> EggNotes = new Dictionary<ZDOID, EggNote>();

        /// Fireplaces this game has seen, with how far each had burnt when last read (`NoteFire`).
        private static readonly Dictionary<ZDOID, FireNote> FireNotes = new Dictionary<ZDOID, FireNote>();

        /// Catch-ups worked out but not yet put in: their newborns wait a second and a couple of
        /// frames (`PutIn`).
        private static readonly List<Later> Queue = new List<Later>();

        /// The catch-up at work, if any (`Work`).
        private static Job job;
        /// Players in the session other than this game, refreshed from the session's player list
        /// each look.
        private static readonly HashSet<long> Players = new HashSet<long>();

        /// When the waiting tames are next looked at.
        private static float nextLook;

        /// When a tame was last noted: no pen is begun until none has been for a while (`Quiet`).
        private static float newest;

        /// When the tames this game owns are next stamped with the time.
        private static float nextStamp;

        /// Cached delegate for `Safely`.
        private static readonly Action look = Look;

        /// Cached delegate for `Safely`.
        private static readonly Action work = Work;

        /// Cached delegate for `Safely`.
        private static readonly Action stamp = StampAll;

        /// Cached delegate for `Safely`.
        private static readonly Action putIn = PutIn;

        /// Cached delegate for `Safely`.
        private static readonly Action skips = Skips.Tick;

        /// Keys to drop from a list of notes, overwritten each time rather than made anew.
        private static readonly List<ZDOID> Dropped = new List<ZDOID>();

        /// How long after the last tame was noted before a pen is begun.
        private const float Quiet = 2f;

        /// How often the waiting tames are looked at.
        private const float LookEvery = 1f;

        /// The most a pen waits on animals near it that another game holds (`BreedTimes.Holds`).
        private const float HoldMost = 10f;

        /// How often the tames this game owns are stamped with the time.
        private const float StampEvery = 30f;

        /// How long after a catch-up is worked out the young wait before being put in (`Later`).
        private const float PutInAfter = 1f;

        /// The least span worth catching up on (`BreedTimes.From`).
        internal const double LeastGap = 180.0;

        /// How close tames must stand to count as one pen.
        private const float Link = 40f;

        /// How much of the time in one frame the worker's steps may take.
        private const double SliceSeconds = 0.003;

        /// How many events the simulation steps at a time.
        private const int SliceEvents = 16;

        /// Whether a component belongs to a tame whose catch-up is being worked out.
        internal static bool Held(Component part)
            => Busy.Count > 0 && part != null && part.GetComponent<ZNetView>() is ZNetView view
                && view != null && view.IsValid()
                && CatchUpHold.Holds(job != null, Busy.Contains(view.GetZDO().m_uid));

        /// Notes a tame as the game meets it, with the times its record holds.
        internal static void NoteTame(Procreation procreation)
        {
            // Only tamed animals with a valid record are noted; wild ones and those without a
            // Character never enter Pending.
            ZNetView view = procreation.GetComponent<ZNetView>();
            ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;
            Character tame = procreation.GetComponent<Character>();
            if (record == null || tame == null || !record.GetBool(ZDOVars.s_tamed, false))
            {
                return;
            }
            // Writing by record id replaces any earlier note of the same tame, so a tame met twice
            // is noted once, with the latest times and a fresh, unset ownership time.
            Pending[record.m_uid] = new TameNote
            {
                Tame = tame,
                View = view,
                Ours = TicksToSeconds(record.GetLong(StampHash, 0L)),
                World = TicksToSeconds(record.GetLong(ZDOVars.s_worldTimeHash, 0L)),
                Fed = TicksToSeconds(record.GetLong(ZDOVars.s_tameLastFeeding, 0L)),
                Pregnant = TicksToSeconds(record.GetLong(ZDOVars.s_pregnant, 0L)),
                Love = record.GetInt(ZDOVars.s_lovePoints, 0),
            };
            // Each note pushes back the start of a pen by Quiet seconds, so a stream of tames
            // coming into range is all noted before any grouping.
            newest = Time.time;
        }

        /// Notes an egg as the game meets it, with the growth start its record holds.
        internal static void NoteEgg(EggGrow egg)
        {
            ZNetView view = egg.GetComponent<ZNetView>();
            ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;
            if (record != null)
            {
                EggNotes[record.m_uid] = new EggNote
                {
                    View = view,
                    Start = record.GetFloat(ZDOVars.s_growStart, 0f),
                };
            }
        }

        /// Notes a fireplace as the game meets it, with what its record holds.
        internal static void NoteFire(Fireplace fire)
        {
            ZNetView view = fire.GetComponent<ZNetView>();
            ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;
            if (record == null || ZNet.instance == null)
            {
                return;
            }
            FireNotes[record.m_uid] = new FireNote
            {
                View = view,
                LastTime = TicksToSeconds(record.GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks)),
                Fuel = record.GetFloat(ZDOVars.s_fuel, 0f),
                State = record.GetInt(ZDOVars.s_state, 1),
            };
        }

        /// Everything this does, to the scheduler's every look: dropped wholesale the moment the
        /// setting goes off.
        internal static void Tick(float now)
        {
            if (!Parts.CatchUpOn)
            {
                // Switching the setting off clears everything at once, so turning it back on
                // starts with no stale notes, jobs or queued newborns.
                if (Pending.Count > 0 || EggNotes.Count > 0 || FireNotes.Count > 0 || Queue.Count > 0
                    || job != null)
                {
                    Forget();
                }
                return;
            }
            // Each step runs under Safely, so one failing step turns the whole catch-up off
            // without throwing into the scheduler.
            Safely("watching the world's clock", skips);
            if (Queue.Count > 0)
            {
                // Queued newborns are put in before a new job is stepped or begun; Look also
                // begins no pen while the queue is non-empty.
                Safely("putting a catch-up's newborns in", putIn);
            }
            if (now >= nextStamp)
            {
                // The next time is set before the step runs, so a failing step is not retried
                // every tick.
                nextStamp = now + StampEvery;
                Safely("stamping the tames this game looks after", stamp);
            }
            if (job != null)
            {
                Safely("catching up on breeding", work);
            }
            if (Pending.Count > 0 && now >= nextLook)
            {
                nextLook = now + LookEvery;
                Safely("looking at the tames waiting to catch up", look);
            }
        }

        /// Runs a step, and on an error turns this part off until the game is started again,
        /// forgetting everything noted: the other parts still work.
        internal static void Safely(string task, Action work)
        {
            // After a failure has turned the part off, later steps in the same tick are skipped.
            if (!Parts.CatchUpOn)
            {
                return;
            }
            try
            {
                work();
            }
            catch (Exception problem)
            {
                Broken.Missing(Feature.CatchUpTames);
                // Everything is forgotten so no half-worked job or held tame is left behind once
                // the part is off.
                Forget();
                Module.Warn("House Trained's breeding catch-up failed while " + task
                    + ", and is off until the game is started again; "
                    + "the rest of House Trained is not affected.\n" + problem);
            }
        }

        /// Everything noted, queued or being worked out.
        internal static void Forget()
        {
            Pending.Clear();
            EggNotes.Clear();
            FireNotes.Clear();
            Queue.Clear();
            // Clearing Busy along with the job releases every held tame, since Held only holds
            // members of Busy.
            job = null;
            Busy.Clear();
            Skips.Forget();
        }

        /// Stamps every tame this game owns and looks after, that is neither waiting to catch up
        /// nor being caught up, with the time; and drops the notes of eggs and fires no longer
        /// loaded.
        private static void StampAll()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            long ticks = ZNet.instance.GetTime().Ticks;
            foreach (Character tame in Character.GetAllCharacters())
            {
                // Only tames that can breed are stamped; players, wild animals and tames without
                // Procreation are skipped.
                if (tame == null || tame.IsPlayer() || !tame.IsTamed()
                    || tame.GetComponent<Procreation>() == null)
                {
                    continue;
                }
                ZNetView view = tame.GetComponent<ZNetView>();
                // Pending and busy tames are left unstamped: stamping them would move their
                // last-looked-after time to now and erase the span they are about to catch up on.
                if (view != null && view.IsValid() && view.IsOwner()
                    && !Pending.ContainsKey(view.GetZDO().m_uid)
                    && !Busy.Contains(view.GetZDO().m_uid))
                {
                    view.GetZDO().Set(StampHash, ticks);
                }
            }
            Prune(EggNotes, note => note.View);
            Prune(FireNotes, note => note.View);
        }

        /// Removes everything whose tracked component is gone; `T` has no shared supertype, so it
        /// is a delegate that takes the component's `ZNetView`.
        private static void Prune<T>(Dictionary<ZDOID, T> notes, Func<T, ZNetView> view)
        {
            // The keys are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            Dropped.Clear();
            foreach (KeyValuePair<ZDOID, T> note in notes)
            {
                ZNetView tracked = view(note.Value);
                if (tracked == null || !tracked.IsValid())
                {
                    Dropped.Add(note.Key);
                }
            }
            foreach (ZDOID id in Dropped)
            {
                notes.Remove(id);
            }
            Dropped.Clear();
        }

        /// Refreshes who is in the world and what other games' records say of the waiting tames,
        /// eggs and fires; then begins the first pen of this game's tames that is not held.
        private static void Look()
        {
            ZNet net = ZNet.instance;
            if (net == null || ZNetScene.instance == null)
            {
                return;
            }
            // Two clocks are kept: Time.time for the real waits (Quiet, HoldMost) and the world
            // clock for game time spans.
            float real = Time.time;
            double at = net.GetTimeSeconds();
            // The player list is refreshed before any note is sorted, since both the fates and the
            // reads elsewhere depend on it.
            LivePlayers(net);

            List<TameNote> ours = new List<TameNote>();
            Dropped.Clear();
            foreach (KeyValuePair<ZDOID, TameNote> found in Pending)
            {
                TameNote note = found.Value;
                bool here = note.View != null && note.View.IsValid() && note.Tame != null
                    && !note.Tame.IsDead() && note.Tame.IsTamed();
                long owner = here ? note.View.GetZDO().GetOwner() : 0L;
                switch (BreedTimes.Fate(
                    here,
                    here && note.View.IsOwner(),
                    owner != 0L && Players.Contains(owner)))
                {
                    case NoteFate.Drop:
                        Dropped.Add(found.Key);
                        break;
                    case NoteFate.Ours:
                        // The first look that finds the tame owned by this game fixes when the
                        // catch-up ends, in world and real time; later looks keep it.
                        if (double.IsNaN(note.OwnedAt))
                        {
                            note.OwnedAt = at;
                            note.OwnedAtReal = real;
                        }
                        ours.Add(note);
                        break;
                    case NoteFate.Elsewhere:
                        ZDO record = note.View.GetZDO();
                        // Max keeps the latest time either game's record has shown, so a record
                        // read later with an older value never moves a time back.
                        note.Ours = Math.Max(note.Ours, TicksToSeconds(record.GetLong(StampHash, 0L)));
                        note.World = Math.Max(note.World,
                            TicksToSeconds(record.GetLong(ZDOVars.s_worldTimeHash, 0L)));
                        note.Fed = Math.Max(note.Fed, TicksToSeconds(record.GetLong(ZDOVars.s_tameLastFeeding, 0L)));
                        note.Pregnant = Math.Max(note.Pregnant,
                            TicksToSeconds(record.GetLong(ZDOVars.s_pregnant, 0L)));
                        // Love is taken as it stands now, not the largest seen, since it can rise
                        // and fall.
                        note.Love = record.GetInt(ZDOVars.s_lovePoints, 0);
                        break;
                }
            }
            foreach (ZDOID id in Dropped)
            {
                Pending.Remove(id);
            }
            Dropped.Clear();
            ReadElsewhere(EggNotes, note => note.View, (note, record) =>
            {
                note.Start = record.GetFloat(ZDOVars.s_growStart, 0f);
            });
            ReadElsewhere(FireNotes, note => note.View, (note, record) =>
            {
                note.LastTime = TicksToSeconds(record.GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks));
                note.Fuel = record.GetFloat(ZDOVars.s_fuel, 0f);
                note.State = record.GetInt(ZDOVars.s_state, 1);
            });

            // A pen is begun only when there is no job, no queued newborns and no tame noted for
            // Quiet seconds; one pen at most per look.
            if (ours.Count == 0 || job != null || Queue.Count > 0 || real - newest < Quiet)
            {
                return;
            }
            foreach (List<TameNote> pen in Pens(ours))
            {
                // A held pen is skipped but kept pending, so a later look can begin it once it
                // stops being held.
                if (Holds(pen, real))
                {
                    continue;
                }
                foreach (TameNote member in pen)
                {
                    // The members leave Pending as the job begins, so they are neither noted as
                    // waiting nor stamped by StampAll; Begin then adds them to Busy.
                    Pending.Remove(member.View.GetZDO().m_uid);
                }
                Begin(pen, at);
                break;
            }
        }

        /// Who is in the world right now: refilled from the session's player list, this game
        /// taken out.
        private static void LivePlayers(ZNet net)
        {
            Players.Clear();
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                Players.Add(info.m_characterID.UserID);
            }
            // This game's own session id is taken out, so Players holds only the other games in
            // the session.
            Players.Remove(ZDOMan.GetSessionID());
        }

        /// Reads every noted thing another player's game in the session owns.
        private static void ReadElsewhere<T>(Dictionary<ZDOID, T> notes, Func<T, ZNetView> view, Action<T, ZDO> read)
        {
            foreach (T note in notes.Values)
            {
                ZNetView tracked = view(note);
                // Things this game owns are skipped: their records were read when noted and are
                // kept current here.
                if (tracked == null || !tracked.IsValid() || tracked.IsOwner())
                {
                    continue;
                }
                long owner = tracked.GetZDO().GetOwner();
                // A record owned by no one, or by a game no longer in the session, is left as last
                // noted, since nothing keeps it current.
                if (owner != 0L && Players.Contains(owner))
                {
                    read(note, tracked.GetZDO());
                }
            }
        }

        /// The waiting tames grouped into the pens they stand in (`Link`).
        private static List<List<TameNote>> Pens(List<TameNote> tames)
        {
            List<Spot> spots = new List<Spot>(tames.Count);
            foreach (TameNote tame in tames)
            {
                spots.Add(SpotOf(tame.Tame.transform.position));
            }
            List<List<TameNote>> pens = new List<List<TameNote>>();
            foreach (List<int> group in BreedGroups.Group(spots, Link))
            {
                List<TameNote> pen = new List<TameNote>(group.Count);
                foreach (int member in group)
                {
                    pen.Add(tames[member]);
                }
                pens.Add(pen);
            }
            return pens;
        }

        /// Whether a pen still waits on breeding or growing animals near it that another game
        /// holds and no player in the session owns (`BreedTimes.Holds`).
        private static bool Holds(List<TameNote> pen, float real)
        {
            // The wait is timed from the earliest meeting in the pen; a NaN meeting time is passed
            // over by Mathf.Min.
            float since = float.MaxValue;
            foreach (TameNote note in pen)
            {
                since = Mathf.Min(since, note.OwnedAtReal);
            }
            int away = 0;
            float reach = Area.ReachNow();
            foreach (Character being in Character.GetAllCharacters())
            {
                if (being == null || being.IsPlayer() || being.IsDead())
                {
                    continue;
                }
                // Only animals that breed or grow up can hold a pen.
                if (being.GetComponent<Procreation>() == null && being.GetComponent<Growup>() == null)
                {
                    continue;
                }
                ZNetView view = being.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.IsOwner())
                {
                    continue;
                }
                long owner = view.GetZDO().GetOwner();
                // Animals owned by a player in the session are not counted: only those held by an
                // owner no longer present, or by no one, hold the pen.
                if (owner != 0L && Players.Contains(owner))
                {
                    continue;
                }
                foreach (TameNote note in pen)
                {
                    // Each outside animal is counted once, however many of the pen's tames are
                    // within reach of it.
                    if (Vector3.Distance(note.Tame.transform.position, being.transform.position) <= reach)
                    {
                        away++;
                        break;
                    }
                }
            }
            return BreedTimes.Holds(away, real - since, HoldMost);
        }

        /// Works out the span a pen has to catch up on, gathers the area around it and starts the
        /// simulation; a pen with nothing to catch up on is only stamped.
        private static void Begin(List<TameNote> pen, double now)
        {
            double since = double.NaN;
            double start = double.PositiveInfinity;
            Dictionary<Character, TameStart> were = new Dictionary<Character, TameStart>();
            foreach (TameNote note in pen)
            {
                double stamp = TicksToSeconds(note.View.GetZDO().GetLong(StampHash, 0L));
                // The stamp is read again from the record, since the tame may have been stamped
                // after it was noted.
                double timed = Math.Max(note.Ours, stamp);
                double world = note.World;
                double fed = note.Fed;
                double pregnant = note.Pregnant;
                double asleep = BreedTimes.LastLookedAfter(timed, world, fed, pregnant);
                if (!double.IsNaN(asleep))
                {
                    // The pen's span starts at the latest time any of its tames was looked after;
                    // tames with no known time do not shorten it.
                    since = double.IsNaN(since) ? asleep : Math.Max(since, asleep);
                }
                start = Math.Min(start, note.OwnedAt);
                were[note.Tame] = new TameStart
                {
                    Fed = fed > 0d ? fed : double.NegativeInfinity,
                    Love = note.Love,
                    Pregnant = pregnant,
                };
            }
            // If no member has a meeting time, the catch-up ends at the current world time.
            if (double.IsInfinity(start) || double.IsNaN(start))
            {
                start = now;
            }
            // From gives NaN when there is nothing worth catching up, as when the span is under
            // LeastGap (180 seconds); the span is limited by the hours setting, such as 24 hours
            // giving 86400 seconds.
            double until = BreedTimes.From(since, start,
                Settings.CatchUpHours.Value * 3600d, LeastGap);
            if (double.IsNaN(until))
            {
                // Stamping the pen now stops the same short gap from being caught up again at the
                // next meeting.
                Stamp(pen, now);
                if (!double.IsNaN(since) && Settings.CatchUpLog.Value)
                {
                    Module.Log.LogInfo("House Trained: a pen of " + pen.Count + " tames was near a player "
                        + Duration(start - since) + " ago; nothing to catch up (breeding catch-up).");
                }
                return;
            }
            Loaded loaded = new Loaded();
            Area gathered = new Area(
                pen.ConvertAll(note => note.Tame),
                were,
                loaded);
            gathered.Gather(until);
            BreedOptions options = new BreedOptions
            {
                Skips = Skips.Between(until, start),
                EggsStack = loaded.Items.Length > 200,
            };
            job = new Job
            {
                Pen = pen,
                Area = gathered,
                Sim = BreedSim.Start(until, start, gathered.Beings, gathered.Food, gathered.Kinds,
                    gathered.YoungKinds, gathered.EggKinds, gathered,
                    Settings.CatchUpMostNew.Value, options),
                Since = since,
                From = until,
                End = start,
                World = ZNet.instance,
            };
            foreach (TameNote member in pen)
            {
                // The tames are held only once the job exists; Held checks that a job is set as
                // well as Busy.
                Busy.Add(member.View.GetZDO().m_uid);
            }
        }

        /// Steps the simulation for a slice of this frame, finishing the catch-up when it is done;
        /// a job from another world is dropped.
        private static void Work()
        {
            // A job begun in one world is dropped if the world changes, as when leaving to the
            // menu or joining another one.
            if (ZNet.instance != job.World || ZNetScene.instance == null)
            {
                job = null;
                Busy.Clear();
                return;
            }
            job.Frames++;
            Watch.Reset();
            Watch.Start();
            bool done = false;
            // At least one step of SliceEvents events runs each frame, then stepping stops once 3
            // ms have gone, so a long catch-up is spread over many frames.
            while (!done && Watch.Elapsed.TotalSeconds < SliceSeconds)
            {
                done = job.Sim.Step(SliceEvents);
            }
            Watch.Stop();
            if (done)
            {
                Finish();
            }
        }

        /// Checks that every tame of the pen is still this game's and their pregnancies are as
        /// gathered; if so, writes the result into them, stamps the pen and queues the newborns,
        /// and otherwise the pen waits to catch up again (`Again`).
        private static void Finish()
        {
            Job finished = job;
            // The job and its hold are cleared before anything is checked, so the pen is free
            // again whether the result is written or the pen waits again.
            job = null;
            Busy.Clear();
            foreach (TameNote tame in finished.Pen)
            {
                if (tame.View == null || !tame.View.IsValid() || !tame.View.IsOwner() || tame.Tame == null
                    || tame.Tame.IsDead())
                {
                    Again(finished, "a pen's tame left or was handed to another game while its catch-up was worked out");
                    return;
                }
            }
            // If another game changed a pregnancy meanwhile, writing the result would overwrite
            // that change, so nothing is written.
            if (!finished.Area.PregnanciesAsGathered())
            {
                Again(finished, "a pen's tame's pregnancy changed while its catch-up was worked out (another game's update)");
                return;
            }
            double now = ZNet.instance.GetTimeSeconds();
            BreedResult result = finished.Sim.Result;
            // The result is written at the current world time, not at the end of the span worked
            // out, so time that passed while it was worked out is not lost.
            finished.Area.WriteTames(result, SecondsToTicks(now));
            Stamp(finished.Pen, now);
            Queue.Add(new Later
            {
                Area = finished.Area,
                Result = result,
                Tames = finished.Pen.Count,
                Made = finished.End - finished.From,
                Away = finished.End - finished.Since,
                Frames = finished.Frames,
                Due = Time.time + PutInAfter,
                Frame = Time.frameCount + 2,
                World = ZNet.instance,
            });
        }

        /// Puts in the newborns of every queued catch-up that is due, and tells what it did.
        private static void PutIn()
        {
            float real = Time.time;
            for (int i = 0; i < Queue.Count; i++)
            {
                Later later = Queue[i];
                if (real < later.Due || Time.frameCount < later.Frame)
                {
                    continue;
                }
                // Removing at i and stepping i back keeps the walk on the next item; items not yet
                // due stay queued in order.
                Queue.RemoveAt(i--);
                // A catch-up from another world is dropped without putting anything in.
                if (later.World == ZNet.instance && ZNetScene.instance != null)
                {
                    later.Area.PutIn(later.Result);
                    Tell(later.Tames, later.Result, later.Made, later.Away, later.Frames);
                }
            }
        }

        /// The pen's tames are noted again, to be caught up afresh; a tame this game no longer
        /// owns has its meeting time cleared.
        private static void Again(Job done, string why)
        {
            foreach (TameNote tame in done.Pen)
            {
                if (tame.View != null && tame.View.IsValid() && tame.Tame != null && !tame.Tame.IsDead())
                {
                    // A tame now owned by another game gets its meeting time cleared, so the span
                    // is measured again once this game owns it.
                    if (!tame.View.IsOwner())
                    {
                        tame.OwnedAt = double.NaN;
                        tame.OwnedAtReal = float.NaN;
                    }
                    // Tames gone or dead are not noted again; the rest return to Pending and are
                    // grouped again at a later look.
                    Pending[tame.View.GetZDO().m_uid] = tame;
                }
            }
            if (Settings.CatchUpLog.Value)
            {
                Module.Log.LogInfo("House Trained: " + why + "; nothing written, the pen waits to catch up again "
                    + "(breeding catch-up).");
            }
        }

        /// Stamps the pen's tames this game owns with the given time.
        private static void Stamp(List<TameNote> pen, double now)
        {
            long ticks = SecondsToTicks(now);
            foreach (TameNote tame in pen)
            {
                ZNetView view = tame.View;
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(StampHash, ticks);
                }
            }
        }

        /// Logs and, if set to, tells the player what a catch-up did.
        private static void Tell(int tames, BreedResult result, double made, double away, int frames)
        {
            string what = BreedTimes.Summary(result, Shown);
            if (Settings.CatchUpLog.Value)
            {
                Module.Log.LogInfo("House Trained: a pen of " + tames + " tames caught up " + Duration(made)
                    + " (last near a player " + Duration(away) + " ago): "
                    + (what.Length > 0 ? what : "nothing came of it") + "; " + result.Births + " births"
                    + (result.HeldBack > 0 ? ", the rest held back by the most at once" : string.Empty) + "; "
                    + result.Events + " events over " + frames + " frames (breeding catch-up).");
            }
            // The player is told only if the setting is on and something came of the catch-up.
            if (Settings.CatchUpSay.Value && what.Length > 0)
            {
                DrareVex.Kit.Say.TopLeft("Your pen caught up " + Duration(made) + ": " + what + ".", false);
            }
        }

        /// The name a prefab is shown as: its creature's or item's name, localized, or the prefab
        /// name itself.
        private static string Shown(string prefab)
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // A creature's name comes first, then an item's; a prefab with neither shows its
            // prefab name.
            string name = found != null
                ? found.GetComponent<Character>() is Character beast && beast != null ? beast.m_name
                    : found.GetComponent<ItemDrop>() is ItemDrop item && item.m_itemData != null
                        && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_name : null
                : null;
            return string.IsNullOrEmpty(name) ? prefab
                : Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// A length of time, in the largest whole units it needs.
        internal static string Duration(double seconds) => BreedTimes.Duration(seconds);

        /// Converts ticks to seconds.
        internal static double TicksToSeconds(long ticks) => ticks / (double)TimeSpan.TicksPerSecond;

        /// Converts seconds to ticks.
        internal static long SecondsToTicks(double seconds) => (long)(seconds * TimeSpan.TicksPerSecond);

        /// Converts a Unity position to a `Spot`.
        internal static Spot SpotOf(Vector3 at) => new Spot(at.x, at.y, at.z);

        /// `SpotOf` back into a Unity coordinate.
        internal static Vector3 PointOf(Spot spot) => new Vector3((float)spot.X, (float)spot.Y, (float)spot.Z);

        /// The growth start noted for an egg, if it was noted.
        internal static bool NotedEgg(ZDOID id, out double start)
        {
            start = 0d;
            if (EggNotes.TryGetValue(id, out EggNote note))
            {
                start = note.Start;
                return true;
            }
            return false;
        }

        /// What was noted for a fireplace, if it was noted.
        internal static bool NotedFire(ZDOID id, out double lastTime, out float fuel, out int state)
        {
            lastTime = 0d;
            fuel = 0f;
            state = 0;
            if (FireNotes.TryGetValue(id, out FireNote note))
            {
                lastTime = note.LastTime;
                fuel = note.Fuel;
                state = note.State;
                return true;
            }
            return false;
        }

        /// A tame waiting to catch up, with the times its record held when last read.
        private sealed class TameNote
        {
            internal Character Tame;
            internal ZNetView View;
            internal double Ours, World, Fed, Pregnant;
            internal int Love;
            /// <summary>
            /// NaN means this game has not yet been seen owning the tame; Look sets both times on
            /// the first look that does.
            /// </summary>
            internal double OwnedAt = double.NaN;
            internal float OwnedAtReal = float.NaN;
        }

        /// An egg this game has seen: where it had come to then.
        private sealed class EggNote
        {
            internal ZNetView View;
            internal double Start;
        }

        /// A fireplace this game has looked at: where it had come to then.
        private sealed class FireNote
        {
            internal ZNetView View;
            internal double LastTime;
            internal float Fuel;
            internal int State;
        }

        /// A catch-up worked out, waiting for its newborns to be put in.
        private sealed class Later
        {
            internal Area Area;
            internal BreedResult Result;
            internal int Tames;
            internal double Made, Away;
            internal float Due;
            internal int Frame;
            internal int Frames;
            internal ZNet World;
        }

        /// A catch-up in the working out.
        private sealed class Job
        {
            internal List<TameNote> Pen;
            internal Area Area;
            internal BreedSim Sim;
            internal double Since, From, End;
            internal ZNet World;
            /// The frames the worker took, shown in the result's log line.
            internal int Frames;
        }

        /// Everything in the world a catch-up needs, as loaded when it is put together.
        internal sealed class Loaded
        {
            /// Every item drop loaded now.
            internal readonly ItemDrop[] Items = UnityEngine.Object.FindObjectsByType<ItemDrop>(
                FindObjectsSortMode.None);

            /// Every fireplace loaded now.
            internal readonly Fireplace[] Fires = UnityEngine.Object.FindObjectsByType<Fireplace>(
                FindObjectsSortMode.None);
        }
    }

    /// What holds a catch-up's animals while it is worked out.
    internal static class CatchUpHold
    {
        /// Whether an animal is held: only while a catch-up is being worked out and the animal is
        /// in its pen.
        internal static bool Holds(bool working, bool inItsPen) => working & inItsPen;

        /// Whether two lists of values are the same, item by item.
        internal static bool StillAsGathered(IList<double> gathered, IList<double> now)
        {
            // Lists of different length never match, even where one is a prefix of the other.
            if (gathered.Count != now.Count)
            {
                return false;
            }
            for (int i = 0; i < gathered.Count; i++)
            {
                // Exact equality is used, so a value stored and read back unchanged matches, and
                // any change at all counts as a change.
                if (gathered[i] != now[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
