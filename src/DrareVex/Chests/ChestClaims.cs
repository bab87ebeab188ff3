using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>How a claim on chests ended: the chests held by this game, and why the others weren't.</summary>
    internal sealed class ClaimResult
    {
        internal readonly List<Container> Held = new List<Container>();
        /// <summary>Chests someone had open, or a cart being pulled.</summary>
        internal int InUse;
        /// <summary>Chests whose game didn't hand them over in time.</summary>
        internal int NoAnswer;
        internal int Gone;
        /// <summary>What each chest open elsewhere gave through its owner's game.</summary>
        internal readonly List<ShareResult> Shared = new List<ShareResult>();
    }

    /// <summary>
    /// Who may change a chest, and getting chests handed to this game before a mod changes them. Only the
    /// game that holds a chest's record may change it: a claim asks the holder's game to hand each chest over
    /// (or, for a chest no game answers for, takes it where the mod may claim far chests), waits for the
    /// answers, and tells the mod which chests it holds. One claim runs at a time. A chest changed here is held
    /// for a while, so another game's ask for it is turned down until its change has gone out.
    /// </summary>
    internal static class ChestClaims
    {
        internal const string AskRpc = "obtetia.drarevex.chestclaim";
        internal const string ShareRpc = "obtetia.drarevex.chestshare";
        internal const string SharedRpc = "obtetia.drarevex.chestshared";
        /// <summary>How long an asked game has to answer, and the most a claim waits, in seconds.</summary>
        internal const float AnswerWait = 6f;
        internal const float Deadline = 10f;
        /// <summary>How long a chest changed here is kept from other games, in seconds.</summary>
        internal const float HoldFor = 10f;
        /// <summary>How long a chest kept for a running craft stays kept without being kept again.</summary>
        internal const float KeepFor = 2f;
        /// <summary>How long another game's ask makes a chest count as waited on.</summary>
        internal const float WaitedFor = 3f;
        /// <summary>The server hands a chest only to a player within this many meters of it.</summary>
        internal const float HandOut = 64f;

        internal static Func<float> Clock = () => Time.time;

        private enum State { Held, Asked, InUse, NoAnswer, Gone }

        private sealed class Entry
        {
            internal Container Chest;
            internal State State;
            internal float Since;
        }

        private sealed class Claim
        {
            internal ChestUser User;
            internal readonly List<Entry> Entries = new List<Entry>();
            internal readonly List<ShareResult> Shares = new List<ShareResult>();
            internal Action<ClaimResult> Done;
            internal string Task;
            internal bool LogMissed;
            internal float Started;
        }

        private static Claim current;
        private static readonly Dictionary<Container, float> Holds = new Dictionary<Container, float>();
        private static readonly Dictionary<Container, float> ClaimedAt = new Dictionary<Container, float>();
        private static readonly Dictionary<Container, KeyValuePair<ChestUser, float>> Kept = new Dictionary<Container, KeyValuePair<ChestUser, float>>();
        private static readonly Dictionary<Container, float> Asked = new Dictionary<Container, float>();
        private static ZRoutedRpc registeredOn;

        /// <summary>Whether a claim is running; a new one can't start until it ends.</summary>
        internal static bool Busy => current != null;

        /// <summary>The id of the character played, which marks what it built and its personal chests.</summary>
        internal static long PlayerId()
        {
            Game game = Game.instance;
            return game != null && game.GetPlayerProfile() != null ? game.GetPlayerProfile().GetPlayerID() : 0L;
        }

        /// <summary>Whether this game may change the chest for the mod now: it holds the chest, nobody else has
        /// it open, and a chest claimed here beyond the server's reach is one the mod may use.</summary>
        internal static bool MayChange(Container chest, ChestUser user)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            return FarUse.UsableFor(true, ClaimedHere(chest) && BeyondHandOut(chest), user);
        }

        /// <summary>Whether any mod of the pack may change the chest now.</summary>
        internal static bool MayChangeAnyMod(Container chest) => MayChange(chest, null);

        /// <summary>Whether this game took the chest itself, rather than the server handing it over.</summary>
        internal static bool ClaimedHere(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            return view != null && view.IsValid() && view.IsOwner() && ClaimedAt.ContainsKey(chest);
        }

        /// <summary>Whether no player is near enough to the chest for the server to hand it to anyone.</summary>
        internal static bool BeyondHandOut(Container chest)
        {
            if (chest == null) return true;
            Vector3 at = chest.transform.position;
            Player me = Player.m_localPlayer;
            if (me != null && Vector3.Distance(me.transform.position, at) <= HandOut) return false;
            ZNet net = ZNet.instance;
            if (net != null)
                foreach (ZNetPeer peer in net.GetPeers())
                    if (!peer.m_server && Vector3.Distance(peer.m_refPos, at) <= HandOut) return false;
            return true;
        }

        /// <summary>Whether the server keeps the chest with the player here: he stands within its hand-out distance.</summary>
        internal static bool KeptWithHim(Container chest)
        {
            Player me = Player.m_localPlayer;
            return chest != null && me != null && Vector3.Distance(me.transform.position, chest.transform.position) <= HandOut;
        }

        /// <summary>Whether the chest, held by no game near it, can only come by this game claiming it.</summary>
        internal static bool NeedsFarClaim(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            return view != null && view.IsValid() && !view.IsOwner() && BeyondHandOut(chest);
        }

        /// <summary>Whether the chest rides on a cart or a ship.</summary>
        internal static bool OnVehicle(Container chest)
            => chest != null && (chest.GetComponentInParent<Ship>() != null || chest.GetComponentInParent<Vagon>() != null);

        /// <summary>Whether this game can claim far chests at all: it is connected to a server that takes its word.</summary>
        internal static bool FarPossible()
        {
            ZNet net = ZNet.instance;
            return net != null && (net.IsServer() || net.GetServerPeer() != null);
        }

        /// <summary>Whether another game has asked for the chest and waits for it.</summary>
        internal static bool IsWaitedOn(Container chest)
            => chest != null && Asked.TryGetValue(chest, out float at) && Clock() - at <= WaitedFor;

        /// <summary>Whether the chest can't come to this game for the mod: beyond everyone's reach where far
        /// claims can't be made, or claimed here beyond reach for a mod that doesn't claim far chests.</summary>
        internal static bool CantClaim(Container chest, ChestUser user)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid()) return true;
            bool beyond = BeyondHandOut(chest);
            return FarUse.CantGet(view.IsOwner(), ClaimedHere(chest) && beyond, !view.GetZDO().HasOwner() || NeedsFarClaim(chest),
                beyond, OnVehicle(chest), FarPossible(), user);
        }

        /// <summary>What the chest is doing for the log: whose game has it, and whether it can come here.</summary>
        internal static string Situation(Container chest, ChestUser user)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid()) return "gone";
            bool inUse = view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
            if (view.IsOwner())
            {
                if (ClaimedHere(chest) && BeyondHandOut(chest))
                    return FarUse.Refuses(user) ? "claimed by your game beyond the server's reach, and " + ChestSettings.FarOffWords(user, false)
                        : "claimed by your game beyond the server's reach";
                return inUse ? "yours, and open here" : "yours";
            }
            string whose = Whose(view.GetZDO().GetOwner());
            if (inUse) return "open in " + whose;
            if (IsWaitedOn(chest)) return "about to be opened by another player";
            if (CantClaim(chest, user))
                return OnVehicle(chest) ? "a cart's or a ship's, beyond the server's reach"
                    : "beyond the server's reach, and " + (FarPossible() ? ChestSettings.FarOffWords(user, false) : "no far claim can be made");
            return "held by " + whose;
        }

        private static string Whose(long owner)
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(owner) : null;
            if (peer != null && peer.m_server) return "the server's game";
            return peer != null && !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName + "'s game" : "another game";
        }

        /// <summary>Keeps a chest changed here from other games until its change has gone out.</summary>
        internal static void Hold(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            float until = Clock() + HoldFor;
            if (!Holds.TryGetValue(chest, out float had) || had < until) Holds[chest] = until;
        }

        /// <summary>Lets go of every chest held, kept and claimed here, and drops a running claim.</summary>
        internal static void ReleaseHolds()
        {
            Holds.Clear();
            Kept.Clear();
            ClaimedAt.Clear();
            current = null;
        }

        /// <summary>Keeps a chest for a running craft a little longer; a mod that doesn't claim far chests keeps it only within reach.</summary>
        internal static void KeepForCraft(Container chest, ChestUser user)
        {
            if (chest == null || !MayChange(chest, user)) return;
            Kept.TryGetValue(chest, out KeyValuePair<ChestUser, float> had);
            Kept[chest] = new KeyValuePair<ChestUser, float>(FarUse.KeptFor(user, had.Key), Clock() + KeepFor);
            Hold(chest);
        }

        internal static bool IsKeptForCraft(Container chest)
            => chest != null && Kept.TryGetValue(chest, out KeyValuePair<ChestUser, float> kept) && Clock() <= kept.Value;

        /// <summary>Whether any of the chests is still being confirmed as this game's: taken here, beyond the
        /// server's reach, where the mod may use it.</summary>
        internal static bool Confirming(IEnumerable<Container> chests, ChestUser user)
        {
            foreach (Container chest in chests)
                if (chest != null && ClaimedHere(chest) && BeyondHandOut(chest) && !FarUse.Refuses(user)) return true;
            return false;
        }

        internal static bool Start(ChestUser user, IEnumerable<Container> chests, Action<ClaimResult> done)
            => Start(user, chests, null, null, done, null, true);

        /// <summary>
        /// Starts a claim on the chests, and asks the games that have the shared chests open for what each
        /// share wants; <paramref name="done"/> hears the result once every chest is settled. False when a
        /// claim is running already. With <paramref name="logMissed"/>, the chests that couldn't be had go to
        /// the mod's log under <paramref name="task"/>.
        /// </summary>
        internal static bool Start(ChestUser user, IEnumerable<Container> chests, IEnumerable<ShareTake> shares, ChestRules rules,
            Action<ClaimResult> done, string task, bool logMissed = true)
        {
            if (current != null || done == null) return false;
            Register();
            float now = Clock();
            Claim claim = new Claim { User = user, Done = done, Task = task, LogMissed = logMissed, Started = now };
            HashSet<Container> seen = new HashSet<Container>();
            foreach (Container chest in chests ?? new Container[0])
                if (seen.Add(chest)) claim.Entries.Add(Sort(chest, user, now));
            foreach (ShareTake share in shares ?? new ShareTake[0])
                claim.Shares.Add(share.Result = Ask(share));
            current = claim;
            Step();
            return true;
        }

        private static Entry Sort(Container chest, ChestUser user, float now)
        {
            Entry entry = new Entry { Chest = chest, Since = now };
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid()) { entry.State = State.Gone; return entry; }
            ZDO zdo = view.GetZDO();
            if (view.IsOwner()) { entry.State = State.Held; return entry; }
            if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1) { entry.State = State.InUse; return entry; }
            ZNet net = ZNet.instance;
            if (!zdo.HasOwner() && net != null && net.IsServer())
            {
                view.ClaimOwnership();
                entry.State = State.Held;
                return entry;
            }
            if (!zdo.HasOwner() || NeedsFarClaim(chest))
            {
                // No game answers for the chest: this game takes it, where the mod may and it isn't a vehicle's.
                if (FarUse.Refuses(user) || OnVehicle(chest) || !FarPossible()) { entry.State = State.NoAnswer; return entry; }
                view.ClaimOwnership();
                ClaimedAt[chest] = now;
                entry.State = State.Held;
                return entry;
            }
            entry.State = State.Asked;
            ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetOwner(), AskRpc, zdo.m_uid.UserID, (long)zdo.m_uid.ID);
            return entry;
        }

        private static int tickedFrame = -1;

        /// <summary>Settles the running claim, and lets go of holds and keeps that have run out. Called every frame, by
        /// several callers; does its work at most once a frame.</summary>
        internal static void Tick()
        {
            if (tickedFrame == Time.frameCount) return;
            tickedFrame = Time.frameCount;
            Step();
        }

        private static void Step()
        {
            Register();
            float now = Clock();
            Claim claim = current;
            if (claim != null && Settle(claim, now))
            {
                current = null;
                Finish(claim);
            }
            Prune(Holds, now);
            Prune(Asked, now - WaitedFor);
            List<Container> gone = null;
            foreach (KeyValuePair<Container, KeyValuePair<ChestUser, float>> kept in Kept)
                if (kept.Key == null || now > kept.Value.Value) (gone ??= new List<Container>()).Add(kept.Key);
            if (gone != null) foreach (Container chest in gone) Kept.Remove(chest);
            gone = null;
            foreach (Container chest in ClaimedAt.Keys)
            {
                ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
                if (view == null || !view.IsValid() || !view.IsOwner()) (gone ??= new List<Container>()).Add(chest);
            }
            if (gone != null) foreach (Container chest in gone) ClaimedAt.Remove(chest);
        }

        private static void Prune(Dictionary<Container, float> until, float now)
        {
            List<Container> gone = null;
            foreach (KeyValuePair<Container, float> each in until)
                if (each.Key == null || now > each.Value) (gone ??= new List<Container>()).Add(each.Key);
            if (gone != null) foreach (Container chest in gone) until.Remove(chest);
        }

        private static bool Settle(Claim claim, float now)
        {
            bool waiting = false;
            bool late = now - claim.Started > Deadline;
            foreach (Entry entry in claim.Entries)
            {
                if (entry.State != State.Asked) continue;
                ZNetView view = entry.Chest != null ? ChestHooks.NetView(entry.Chest) : null;
                if (view == null || !view.IsValid()) entry.State = State.Gone;
                else if (view.IsOwner()) entry.State = State.Held;
                else if (late || now - entry.Since > AnswerWait) entry.State = State.NoAnswer;
                else waiting = true;
            }
            foreach (ShareResult share in claim.Shares)
            {
                if (share.Status != ShareStatus.Waiting) continue;
                if (late || now - claim.Started > AnswerWait) share.Status = ShareStatus.NoAnswer;
                else waiting = true;
            }
            return !waiting;
        }

        private static void Finish(Claim claim)
        {
            ClaimResult result = new ClaimResult();
            List<Container> missed = new List<Container>();
            foreach (Entry entry in claim.Entries)
            {
                ZNetView view = entry.Chest != null ? ChestHooks.NetView(entry.Chest) : null;
                bool held = entry.State == State.Held && view != null && view.IsValid() && view.IsOwner();
                if (held) { result.Held.Add(entry.Chest); continue; }
                missed.Add(entry.Chest);
                if (entry.State == State.InUse) result.InUse++;
                else if (entry.State == State.Gone) result.Gone++;
                else result.NoAnswer++;
            }
            result.Shared.AddRange(claim.Shares);
            if (claim.LogMissed && !string.IsNullOrEmpty(claim.Task) && missed.Count > 0) ChestExplain.LogClaim(claim.User, claim.Task, missed);
            if (claim.User != null) claim.User.Guard(claim.Task ?? "claiming chests", () => claim.Done(result));
            else claim.Done(result);
        }

        /// <summary>Registers this game's answers to other games' asks, once per connection.</summary>
        private static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || router == registeredOn) return;
            registeredOn = router;
            Asked.Clear();
            router.Register<long, long>(AskRpc, OnAsked);
            router.Register<ZPackage>(ShareRpc, OnShareAsked);
            router.Register<ZPackage>(SharedRpc, OnShared);
        }

        /// <summary>Another game asks for a chest this game holds: it is handed over unless it is held, kept or open here.</summary>
        private static void OnAsked(long sender, long user, long id)
        {
            Container chest = ChestOf(new ZDOID(user, (uint)id));
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || sender == ZDOMan.GetSessionID()) return;
            Asked[chest] = Clock();
            if (Holds.ContainsKey(chest) || IsKeptForCraft(chest) || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return;
            view.GetZDO().SetOwner(sender);
            ClaimedAt.Remove(chest);
        }

        private static Container ChestOf(ZDOID id)
        {
            // A cart's or ship's chest sits below the object that holds the ZDO.
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            return found != null ? found.GetComponentInChildren<Container>() : null;
        }

        private static ShareResult Ask(ShareTake share)
        {
            ShareResult result = new ShareResult { Chest = share.Chest, Status = ShareStatus.NotSent };
            foreach (KeyValuePair<string, int> want in share.Wants) result.Asked[want.Key] = want.Value;
            ZNetView view = share.Chest != null ? ChestHooks.NetView(share.Chest) : null;
            if (view == null || !view.IsValid()) { result.Status = ShareStatus.Gone; return result; }
            if (view.IsOwner()) { result.Status = ShareStatus.NotOwner; return result; }
            ZDO zdo = view.GetZDO();
            ZPackage ask = new ZPackage();
            ask.Write(zdo.m_uid.UserID);
            ask.Write((long)zdo.m_uid.ID);
            ask.Write(share.Wants.Count);
            foreach (KeyValuePair<string, int> want in share.Wants)
            {
                ask.Write(want.Key);
                ask.Write(want.Value);
            }
            result.Status = ShareStatus.Waiting;
            ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetOwner(), ShareRpc, ask);
            return result;
        }

        /// <summary>
        /// Another game asks what a chest open here can give: where this game holds it, the items come out of
        /// the chest and are dropped at the asking player's feet, and the answer says what was given.
        /// </summary>
        private static void OnShareAsked(long sender, ZPackage ask)
        {
            ZDOID id = new ZDOID(ask.ReadLong(), (uint)ask.ReadLong());
            int count = ask.ReadInt();
            Container chest = ChestOf(id);
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            ShareStatus status = view == null ? ShareStatus.Gone
                : !view.IsOwner() ? ShareStatus.NotOwner
                : !ChestShare.CanShare(chest) || Holds.ContainsKey(chest) ? ShareStatus.Refused : ShareStatus.Given;
            ZPackage answer = new ZPackage();
            answer.Write(id.UserID);
            answer.Write((long)id.ID);
            List<KeyValuePair<string, int>> given = new List<KeyValuePair<string, int>>();
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            Vector3 at = peer != null ? peer.m_refPos : chest != null ? chest.transform.position : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                string key = ask.ReadString();
                int want = ask.ReadInt();
                if (status != ShareStatus.Given) continue;
                Inventory handed = new Inventory("share", null, 8, 4);
                int took = ChestStock.Take(chest, handed, key, want, LastOneSettings.SharedLeaveOne, false);
                foreach (ItemDrop.ItemData item in handed.GetAllItems()) ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
                given.Add(new KeyValuePair<string, int>(key, took));
            }
            answer.Write((int)status);
            answer.Write(given.Count);
            foreach (KeyValuePair<string, int> each in given)
            {
                answer.Write(each.Key);
                answer.Write(each.Value);
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, SharedRpc, answer);
        }

        /// <summary>The answer to a share this game asked for.</summary>
        private static void OnShared(long sender, ZPackage answer)
        {
            ZDOID id = new ZDOID(answer.ReadLong(), (uint)answer.ReadLong());
            ShareStatus status = (ShareStatus)answer.ReadInt();
            int count = answer.ReadInt();
            ShareResult result = current?.Shares.Find(share => share.Status == ShareStatus.Waiting && share.Chest != null
                && ChestHooks.NetView(share.Chest)?.GetZDO()?.m_uid == id);
            for (int i = 0; i < count; i++)
            {
                string key = answer.ReadString();
                int amount = answer.ReadInt();
                if (result != null && amount > 0) result.Given[key] = result.GivenOf(key) + amount;
            }
            if (result != null) result.Status = status;
        }
    }
}
