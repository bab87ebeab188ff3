using System;
using System.Collections.Generic;
using DrareVex.Chests;
using UnityEngine;

namespace TopperUpper.Loose
{
    /// <summary>
    /// The loose-item sweep: every so often it begins, looks at a few items on the ground each frame, groups what may
    /// be put away by kind, then puts a few of them into chests each frame, one line per chest, and leaves what found
    /// no room to wait a while.
    /// </summary>
    internal static class Pickup
    {
        /// <summary>How long an item that found no room is left before it is tried again, in seconds.</summary>
        internal const float WaitForRoom = 30f;
        /// <summary>The server pack's module, and its pair that says whether the server picks up loose items itself.</summary>
        internal const string ServerModule = "TopperUpperServer", ServerPickupKey = "pickup";

        private static readonly ILooseWorld World = new GameWorld();
        private static readonly Waits Waits = new Waits();
        private static readonly List<Found> Gathered = new List<Found>();
        private static readonly Queue<Job> Jobs = new Queue<Job>();
        private static readonly HashSet<object> ChestsUsed = new HashSet<object>();
        private static readonly ServerPickup Server = new ServerPickup();
        private static Phase phase;
        private static double nextSweep = double.NegativeInfinity;
        private static int total, cursor, puttingAt;
        private static SweepReport report;
        private static bool lost;

        /// <summary>Set after an error: the pickup stays off for the rest of the session.</summary>
        internal static bool Lost => lost;

        internal static void Resolve(List<string> missingOptional) => GameWorld.Resolve(missingOptional);

        internal static void Tick()
        {
            if (lost) return;
            try
            {
                if (!Module.IsOn || !Settings.PickUpLoose.Value || Player.m_localPlayer == null || ZNet.instance == null)
                {
                    if (phase != Phase.Idle) Forget();
                    return;
                }
                TellServerPickup();
                double now = World.Now;
                switch (phase)
                {
                    case Phase.Idle:
                        if (now < nextSweep) return;
                        nextSweep = now + Settings.LooseEvery.Value;
                        Waits.Expire(now);
                        Begin();
                        break;
                    case Phase.Gathering:
                        Gather();
                        break;
                    case Phase.Putting:
                        Put(now);
                        break;
                }
            }
            catch (Exception error) { Lose(error); }
        }

        internal static void Forget()
        {
            phase = Phase.Idle;
            Gathered.Clear();
            Jobs.Clear();
            ChestsUsed.Clear();
            Waits.Clear();
            ((GameWorld)World).Forget();
            nextSweep = double.NegativeInfinity;
            Server.Reset();
        }

        private static void Begin()
        {
            Gathered.Clear();
            Jobs.Clear();
            ChestsUsed.Clear();
            report = new SweepReport();
            total = World.Begin();
            cursor = 0;
            phase = total > 0 ? Phase.Gathering : Phase.Idle;
        }

        /// <summary>Looks at the next few items; once all are looked at, what may go is grouped by kind.</summary>
        private static void Gather()
        {
            int look = Settings.LooseScanPerFrame.Value;
            for (int i = 0; i < look && cursor < total; i++, cursor++)
            {
                report.Looked++;
                if (World.Look(cursor, Waits, out Found found) == Left.None && found != null) Gathered.Add(found);
            }
            if (cursor < total) return;
            report.Found = Gathered.Count;
            foreach (Job job in Group(Gathered)) Jobs.Enqueue(job);
            puttingAt = 0;
            phase = Phase.Putting;
            if (Jobs.Count == 0) Finish();
        }

        /// <summary>One job per kind of item: the middle of where they lie, and how far from it the farthest lies.</summary>
        private static List<Job> Group(List<Found> found)
        {
            var byName = new Dictionary<string, Job>(StringComparer.Ordinal);
            var jobs = new List<Job>();
            foreach (Found one in found)
            {
                if (!byName.TryGetValue(one.Name, out Job job))
                {
                    byName[one.Name] = job = new Job { Name = one.Name };
                    jobs.Add(job);
                }
                job.Items.Add(one);
            }
            foreach (Job job in jobs)
            {
                float x = 0f, y = 0f, z = 0f;
                foreach (Found one in job.Items) { x += one.At.X; y += one.At.Y; z += one.At.Z; }
                int count = job.Items.Count;
                job.Centre = new Spot(x / count, y / count, z / count);
                foreach (Found one in job.Items) job.Radius = Math.Max(job.Radius, one.At.Distance(job.Centre));
            }
            return jobs;
        }

        /// <summary>Puts up to the frame's items into up to the frame's chests, one line per chest; what stays waits.</summary>
        private static void Put(double now)
        {
            int puts = Settings.LoosePutsPerFrame.Value;
            int chests = Settings.LooseChestsPerFrame.Value;
            bool worked = false;
            while (puts > 0 && chests > 0 && Jobs.Count > 0)
            {
                Job job = Jobs.Peek();
                int take = Math.Min(puts, job.Items.Count - puttingAt);
                List<Found> chunk = job.Items.GetRange(puttingAt, take);
                puttingAt += take;
                puts -= take;
                worked = true;
                PutOutcome outcome = World.Put(job, chunk, chests);
                var perChest = new Dictionary<object, List<KeyValuePair<string, int>>>();
                var order = new List<object>();
                foreach ((object chest, string name, int amount) in outcome.Moved)
                {
                    if (!perChest.TryGetValue(chest, out List<KeyValuePair<string, int>> what))
                    {
                        perChest[chest] = what = new List<KeyValuePair<string, int>>();
                        order.Add(chest);
                    }
                    what.Add(new KeyValuePair<string, int>(name, amount));
                    report.Units += amount;
                }
                foreach (object chest in order)
                {
                    World.Say(chest, perChest[chest]);
                    ChestsUsed.Add(chest);
                }
                chests -= order.Count;
                foreach (Found stayed in outcome.Unmoved)
                {
                    Waits.Add(stayed.Key, now + WaitForRoom);
                    report.Waiting++;
                }
                if (puttingAt >= job.Items.Count) { Jobs.Dequeue(); puttingAt = 0; }
            }
            if (worked) report.PutFrames++;
            if (Jobs.Count == 0) Finish();
        }

        private static void Finish()
        {
            report.Chests = ChestsUsed.Count;
            ChestsUsed.Clear();
            phase = Phase.Idle;
            World.Finished(report);
        }

        /// <summary>Says once in the log what the server pack answered about its own pickup, and on screen when it picks up.</summary>
        private static void TellServerPickup()
        {
            bool seen = ServerPack.Answered;
            bool on = ServerPack.Value(ServerModule, ServerPickupKey) == "1";
            (bool log, bool say) = Server.Next(seen, on);
            string line = on
                ? "The server picks up loose items itself: it asks your game for them and takes them before Topper-Upper puts them away."
                : "The server doesn't pick up loose items itself: Topper-Upper puts away what your game looks after.";
            if (log) Module.Log.LogInfo(line);
            if (say) DrareVex.Kit.Say.TopLeft(line, true);
        }

        private static void Lose(Exception error)
        {
            lost = true;
            phase = Phase.Idle;
            Gathered.Clear();
            Jobs.Clear();
            Module.Warn("Topper-Upper's loose-item pickup stopped after an error; it stays off until the game is started again. "
                + "Lights and stations go on as before.\n" + error);
        }
    }
}
