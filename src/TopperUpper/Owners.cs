using UnityEngine;

namespace TopperUpper
{
    // Decides who looks after a piece that isn't this game's own. It covers when this game may feed such a piece by
    // hand, and when this game stands aside after the server has taken an ownerless piece over.
    internal static class Owners
    {
        internal const float StandAsideFor = 60f;
        internal const float HandEvery = 10f;

        // A piece another game owns is fed by hand only when that game doesn't run the mod, the setting allows it,
        // HandEvery has passed since the last hand feed, and this player is the one chosen among those nearby.
        // `Why` says what held it back.
        internal static bool MayFeedByHand(Fed fed, float range, float now)
        {
            long owner = fed.Zdo.GetOwner();
            // Owner 0 means no game holds it yet, so no one feeds it by hand.
            if (owner == 0L) { fed.Why = "No game looks after it yet"; return false; }
            if (Hello.RunsTheMod(owner)) { fed.Why = "A friend's game with Topper-Upper looks after it"; return false; }
            if (Settings.Friends.Value != FriendsWithout.FeedThemAsAHandWould)
            { fed.Why = "A friend's game looks after it"; return false; }
            // No `Why` here: the wait between hand feeds isn't a reason worth showing.
            if (now - fed.HandFedAt < HandEvery) return false;
            if (!Hello.ChosenToFeedByHand(fed.Position, range))
            { fed.Why = "Another player near feeds it"; return false; }
            return true;
        }

        // Notes when a piece in this client's active area goes from owned to ownerless, which is the server taking
        // it over.
        internal static void Watch(Fed fed, float now)
        {
            long owner = fed.Zdo.GetOwner();

            // Only a non-server client notes the takeover, and only for a piece in its own active
            // area, where its owner dropping to 0 means the server took it.
            if (owner == 0 && fed.LastOwner != 0 && Settings.StandAside.Value && ZNet.instance != null
                && !ZNet.instance.IsServer() && ZNetScene.InActiveArea(fed.Position, ZNet.instance.GetReferencePosition()))
            { fed.ServerTookAt = now; }

            fed.LastOwner = owner;
        }

        // True for StandAsideFor seconds after the server took the piece over.
        internal static bool StandingAside(Fed fed, float now)
        {
            // The last check keeps a ServerTookAt from ahead of `now`, such as after the clock
            // restarts, from counting as standing aside.
            return Settings.StandAside.Value && now - fed.ServerTookAt < StandAsideFor && now >= fed.ServerTookAt;
        }
    }
}
