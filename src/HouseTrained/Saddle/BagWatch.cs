using System;
using System.Collections.Generic;

namespace HouseTrained.Saddle
{
    internal static class BagWatch
    {
        // The name under which copies of this patch speak to one another about saddle bags.
        internal const string Name = "modprojects.housetrained.saddlebags";

        // The version written first in every word, then its kind: 0 asks another copy for
        // its toggles and 1 answers; 2 claims the bags of a tame that left the world, and
        // 3 says those bags were dropped. Kinds a copy does not know are skipped.
        internal const int Protocol = 1;
        private const int Hello = 0;
        private const int Answer = 1;
        private const int Claim = 2;
        private const int Dropped = 3;

        private static ZRoutedRpc registeredOn;
        private static bool listening;

        // Whether this copy's toggles have been said on this connection, and which ones.
        private static bool said;
        private static (bool patch, bool opens) saidAs;
        private static int playersSeen;

        // Saddle bags of a tame that left the world on another game, held until it is
        // settled who drops them.
        private sealed class Waiting
        {
            internal long Sender;
            internal byte[] Bag;
            internal UnityEngine.Vector3 At;
            internal float DueAt;
            // Who is being waited on right now.
            internal long WaitingFor;
            // Those who were waited on and ran out of time.
            internal readonly HashSet<long> GivenUp = new HashSet<long>();
            internal readonly HashSet<long> Claimants = new HashSet<long>();
            internal string What;
        }
        private static readonly Dictionary<ZDOID, Waiting> waiting = new Dictionary<ZDOID, Waiting>();
        // Claims heard before the removal they are about. They wait a while to be matched, no longer.
        private static readonly Dictionary<ZDOID, (float at, HashSet<long> who)> early =
            new Dictionary<ZDOID, (float, HashSet<long>)>();
        // Saddle bags another copy said it dropped, by when it was said.
        private static readonly Dictionary<ZDOID, float> droppedHeard = new Dictionary<ZDOID, float>();

        // Sends a word to one player, or to everyone with 0.
        internal static Action<long, string, ZPackage> Send = (target, name, package) =>
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, name, package);
        };

        /// <summary>
        /// True only once a word has gone out on the instance currently in use, not on a connection
        /// that has since been replaced.
        /// </summary>
        internal static bool SaidSo => said && listening && registeredOn != null && ReferenceEquals(registeredOn, ZRoutedRpc.instance);

        // Whether the given game opens saddle bags; a game never heard from does not.
        internal static bool OpensBags(long game) =>
            game != 0
                ? game == ZNet.GetUID() ? SaddleParts.Opens : heard.TryGetValue(game, out var theirs) && theirs.opens
                : false;

        /// <summary>
        /// This game is answered from its own toggles; any other game counts only if its word was
        /// heard and said it drops bags.
        /// </summary>
        internal static bool DropsBags(long game) =>
            game != ZNet.GetUID() ? heard.TryGetValue(game, out var theirs) && theirs.patch : SaddleParts.Carries;

        internal static bool Alone =>
            ZNet.instance == null || BagRules.Alone(ZNet.instance.GetPlayerList()?.Count ?? 0, ZNet.instance.IsServer());

        private static readonly Dictionary<long, (bool patch, bool opens)> heard = new Dictionary<long, (bool, bool)>();

        // Called every frame.
        internal static void Tick(float now)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            // A new routed RPC instance means a new connection, so the handler is registered on it
            // and all state from the old one is dropped.
            if (!ReferenceEquals(rpc, registeredOn))
                Register(rpc);

            // Until a game is in the world there is nobody to tell.
            if (listening && ZNet.instance != null && (Player.m_localPlayer != null || ZNet.instance.IsDedicated()))
            {
                List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
                int count = players?.Count ?? 0;

                // A word goes out the first time, whenever somebody arrives, and whenever
                // this copy's toggles change.
                bool somebodyArrived = count > playersSeen;
                playersSeen = count;
                var current = (SaddleParts.DropPatchOn, SaddleParts.Opens);
                if (!said || somebodyArrived || saidAs.patch != current.Item1 || saidAs.opens != current.Item2)
                {
                    said = true;
                    saidAs = current;
                    // Broadcast to everyone; the same word again only refreshes the record.
                    Say(0, Hello, current);
                }
            }

            Settle(now);
        }

        private static void Register(ZRoutedRpc rpc)
        {
            registeredOn = rpc;

            // A new connection starts with nothing heard and nothing waiting.
            heard.Clear();
            waiting.Clear();
            early.Clear();
            droppedHeard.Clear();
            said = false;
            playersSeen = 0;
            listening = false;

            try
            {
                rpc.Register<ZPackage>(Name, OnMessage);
                listening = true;
            }
            catch (ArgumentException)
            {
                // Registering a name that is already taken throws ArgumentException; this copy
                // then stays silent and warns only once per run.
                if (!toldNotListening)
                {
                    toldNotListening = true;
                    Module.Warn("Another copy of House Trained speaks for this game about saddle bags; " +
                                "this copy watches no other game's removals.");
                }
            }
        }

        private static bool toldNotListening;

        private static void Say(long target, int kind, (bool patch, bool opens) what)
        {
            ZPackage package = new ZPackage();
            package.Write(Protocol);
            package.Write(kind);
            package.Write(what.patch);
            package.Write(what.opens);
            Send(target, Name, package);
        }

        // Tells every game which saddle bags the word is about.
        private static void SayAbout(int kind, ZDOID id)
        {
            ZPackage package = new ZPackage();
            package.Write(Protocol);
            package.Write(kind);
            package.Write(id);
            Send(0, Name, package);
        }

        private static void OnMessage(long sender, ZPackage package)
        {
            try
            {
                // Not the copy that wrote whatever this is.
                if (sender == ZNet.GetUID())
                    return;

                int version = package.ReadInt();
                int kind = package.ReadInt();
                // A word from a copy older than this language.
                if (version < BagWatch.Protocol)
                    return;

                // Kinds 2 and 3 carry an object id rather than toggles, so they must be handled
                // before the two booleans are read.
                if (kind == Claim)
                {
                    Claimed(sender, package.ReadZDOID(), UnityEngine.Time.time);
                    return;
                }
                if (kind == Dropped)
                {
                    HeardDropped(package.ReadZDOID(), UnityEngine.Time.time);
                    return;
                }
                // Some later kind this copy does not speak.
                if (kind != Hello && kind != Answer)
                    return;

                bool patch = package.ReadBool();
                bool opens = package.ReadBool();

                // Hello and answer both record the sender's toggles; only a hello is answered, and
                // only to its sender, so answers do not echo back and forth.
                heard[sender] = (patch, opens);

                // Whoever asked is answered with this game's word.
                if (kind == Hello && listening)
                    Say(sender, Answer, (SaddleParts.DropPatchOn, SaddleParts.Opens));
            }
            catch (Exception detail)
            {
                Module.Warn("A friend's word on saddle bags couldn't be read: " + detail.Message);
            }
        }

        // The game is about to throw away a persistent saddled tame it owns, so whatever
        // its bags hold is dropped where it stood.
        internal static void Removing(ZDO zdo)
        {
            // Only the owner of a persistent tame drops its bags, so the same removal seen by
            // other games drops nothing there.
            if (zdo == null || !zdo.IsOwner() || !zdo.Persistent)
                return;

            if (!BagRecord.Rideable(zdo.GetPrefab(), out Tameable kind))
                return;

            byte[] record = zdo.GetByteArray(ZDOVars.s_items);
            BagRecord.Survey survey = BagRecord.Read(record, BagRecord.Known);
            if (!BagRules.DropsOnRemoval(SaddleParts.Carries, rideable: true, survey.Items))
                return;

            var at = BagRecord.SaddleDropPoint(zdo, kind);
            string what = $"a {Kind(kind)} that left the world on this game";

            // Emptied before it goes, so that a saddle which somehow lives again with
            // its old record cannot drop the same bags a second time.
            zdo.Set(ZDOVars.s_items, BagRecord.Empty());
            Drop(record, at, what);
        }

        // Another game is removing persistent objects. Those that are saddled tames this
        // copy may claim are held, and the claim is said to every game.
        internal static void Removed(long sender, ZPackage package)
        {
            ZDOMan zdoman = ZDOMan.instance;
            // The package is left untouched when this copy is not listening, since claims it could
            // not hear settled would only leave bags waiting.
            if (package == null || zdoman == null || !SaddleParts.WatchOn || !listening)
                return;

            int position = package.GetPos();
            try
            {
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    ZDO zdo = zdoman.GetZDO(id);
                    // A tame already waiting is not claimed again, so a repeated removal word adds
                    // no second entry or claim.
                    if (zdo == null || waiting.ContainsKey(id) || !BagRecord.Rideable(zdo.GetPrefab(), out Tameable kind))
                        continue;

                    byte[] record = zdo.GetByteArray(ZDOVars.s_items);
                    BagRecord.Survey survey = BagRecord.Read(record, BagRecord.Known);

                    ZNetView instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    bool inHand = instance != null;
                    if (!BagRules.Claims(sender == ZNet.GetUID(), DropsBags(sender), SaddleParts.Carries,
                            rideable: true, survey.Items, inHand, Player.m_localPlayer != null,
                            droppedHeard.ContainsKey(id)))
                        continue;

                    // The record is copied because the object is being removed and its ZDO may not
                    // outlive this call; the drop point is taken now from the live instance for
                    // the same reason.
                    waiting[id] = new Waiting
                    {
                        Sender = sender,
                        Bag = (byte[])record.Clone(),
                        At = instance.transform.TransformPoint(kind.m_dropSaddleOffset),
                        DueAt = UnityEngine.Time.time + BagRules.ClaimWait,
                        What = $"a {Kind(kind)} removed by another game"
                    };
                    // This game counts itself among the claimants, so the settling rule weighs it
                    // alongside the others who claimed the same bags.
                    waiting[id].Claimants.Add(ZNet.GetUID());
                    // Claims that arrived before this removal are folded in here, so no claimant
                    // is missed whatever order the words came in.
                    if (early.TryGetValue(id, out var earlier))
                    {
                        waiting[id].Claimants.UnionWith(earlier.who);
                        early.Remove(id);
                    }

                    SayAbout(Claim, id);
                }
            }
            finally
            {
                // Whoever reads the package next starts where this one did.
                package.SetPos(position);
            }
        }

        // Another game claims the bags of a removed tame.
        private static void Claimed(long game, ZDOID id, float now)
        {
            if (waiting.TryGetValue(id, out Waiting bag))
            {
                bag.Claimants.Add(game);
                return;
            }

            // It can be said before this game has heard of the removal at all.
            if (!early.TryGetValue(id, out var who))
                early[id] = who = (now, new HashSet<long>());
            who.who.Add(game);
        }

        private static void HeardDropped(ZDOID id, float now)
        {
            // Remembering the drop for a minute stops a late removal word for the same tame from
            // being claimed again.
            droppedHeard[id] = now;
            waiting.Remove(id);
        }

        private static readonly List<ZDOID> due = new List<ZDOID>();

        private static void Settle(float now)
        {
            if (waiting.Count > 0)
            {
                // The keys are collected first because a dictionary cannot lose entries while it
                // is being enumerated. The list is shared with the later sweeps, which clear it
                // before use.
                due.Clear();
                foreach (KeyValuePair<ZDOID, Waiting> entry in waiting)
                    if (BagRules.Due(now, entry.Value.DueAt))
                        due.Add(entry.Key);

                foreach (ZDOID id in due)
                {
                    Waiting bag = waiting[id];

                    // Whoever was waited on ran out of time.
                    if (bag.WaitingFor != 0)
                        bag.GivenUp.Add(bag.WaitingFor);

                    // The rule decides whether to stand down, drop the bags here, or
                    // wait on the next claimant.
                    switch (BagRules.Settle(ZNet.GetUID(), bag.Claimants, bag.GivenUp, DropsBags(bag.Sender), droppedHeard.ContainsKey(id), out long next))
                    {
                        case ClaimNext.StandDown:
                            waiting.Remove(id);
                            break;
                        case ClaimNext.Drop:
                            waiting.Remove(id);
                            // With no scene there is nowhere to drop, so the bag is let go without
                            // a word.
                            if (ZNetScene.instance != null)
                            {
                                // The dropped word goes out before the items drop, so other
                                // holders stand down, and a bag held elsewhere is cleared by
                                // HeardDropped.
                                SayAbout(Dropped, id); // so whoever else holds it stands down
                                Drop(bag.Bag, bag.At, bag.What);
                            }
                            break;
                        default:
                            bag.WaitingFor = next;
                            // Each claimant waited on gets a fresh ten seconds, so with three
                            // claimants ahead of this one, settling may take up to about thirty
                            // seconds.
                            bag.DueAt = now + BagRules.ClaimWait;
                            break;
                    }
                }
            }

            // Claims heard before their removal are kept for a minute at most.
            Forget(early, now);

            // Drops heard from other games are kept for a minute.
            if (droppedHeard.Count > 0)
            {
                due.Clear();
                foreach (KeyValuePair<ZDOID, float> claim in droppedHeard)
                    if (now - claim.Value > 60f)
                        due.Add(claim.Key);
                foreach (ZDOID id in due)
                    droppedHeard.Remove(id);
            }
        }

        // Forgets every word older than a minute.
        private static void Forget(Dictionary<ZDOID, (float at, HashSet<long> who)> words, float now)
        {
            if (words.Count == 0)
                return;
            due.Clear();
            foreach (KeyValuePair<ZDOID, (float at, HashSet<long> who)> word in words)
                if (now - word.Value.at > 60f)
                    due.Add(word.Key);
            foreach (ZDOID id in due)
                words.Remove(id);
        }

        private static void Drop(byte[] bag, UnityEngine.Vector3 at, string what)
        {
            Inventory inventory = BagRecord.Items(bag);
            int tried = inventory.NrOfItems();
            int dropped = BagRecord.DropAll(inventory, at);
            Module.Log?.LogInfo($"House Trained: the saddle bag of {what} dropped {dropped} of its {tried} stacks at {BagRecord.Place(at)}.");
        }

        // The tame's localised name, or "tame" when it has none.
        private static string Kind(Tameable kind)
        {
            Character beast = kind != null ? kind.GetComponent<Character>() : null;
            string name = beast != null ? beast.m_name : kind?.name;
            // The raw name is used when there is no localization, and "tame" when there is no name
            // at all.
            return Localization.instance != null && !string.IsNullOrEmpty(name) ? Localization.instance.Localize(name) : (name ?? "tame");
        }
    }
}
