using System;
using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained;

/// <summary>
/// Tells the other games whether this one deals friendly fire, and hears theirs. A
/// hello goes to everyone when the state changes, when a player joins, and again after
/// <see cref="Every"/>; a hello heard is answered directly, at most once per
/// <see cref="Every"/> per peer. What is heard is kept in <see cref="Peers"/>.
/// </summary>
internal static class Hello
{
    internal const string Name = "modprojects.housetrained.hello";
    internal const int Protocol = 1;

    /// <summary>The seconds after which a hello is said, or answered, again.</summary>
    internal const float Every = 60f;

    /// <summary>The heard directory.</summary>
    internal static readonly Peers Peers = new();

    /// <summary>seam: the routed invoke, replaced by the tests.</summary>
    internal static Action<long, string, ZPackage> Send = (target, name, package) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(target, name, package);

    private static readonly Dictionary<long, float> Answered = new();
    private static ZRoutedRpc registeredOn;
    private static bool listening;
    private static bool toldNotListening;
    private static bool saidOn;
    private static bool onNow;
    private static float lastSaid = float.NegativeInfinity;

    // Join detection: the connection count seen at the last Tick.
    private static int playersSeen;

    /// <summary>
    /// Once per frame. The routed handler is registered here, on first sight of each
    /// game connection.
    /// </summary>
    internal static void Tick(float now, bool moduleOn, bool friendlyFireOn)
    {
        // Updated before the early returns so OnHello answers with the current state even before
        // the route is up.
        onNow = moduleOn && friendlyFireOn;
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null)
            return;

        if (rpc != registeredOn)
            Register(rpc);

        if (!listening || Player.m_localPlayer == null || ZNet.instance == null)
            return;

        // Only a rising count counts as a join; a leave and a join in the same frame cancel out
        // and go unnoticed.
        int connections = ZNet.instance.GetPlayerList()?.Count ?? 0;
        bool joined = connections > playersSeen;
        playersSeen = connections;

        if (ToSay(onNow, saidOn, joined, now, lastSaid) is { } change)
        {
            saidOn = change;
            lastSaid = now;
            // Target 0 sends to every peer.
            Say(0L, change, reply: false);
        }
    }

    /// <summary>
    /// Whether this frame's friendly-fire state is one to say, pure. Off is said once
    /// after on was said. On is said when not yet said, when a player joined, or again
    /// after <see cref="Every"/>.
    /// </summary>
    internal static bool? ToSay(bool onNow, bool saidOn, bool joined, float now, float lastSaid)
    {
        if (!onNow)
            return saidOn ? false : (bool?)null;
        // Example: with Every at 60, on said at 10 is said again at 70 or later, unless a join
        // brings it sooner.
        return !saidOn || joined || now - lastSaid >= Every ? true : (bool?)null;
    }

    /// <summary>
    /// Whether every player in range of <paramref name="point"/> is known to deal with this
    /// game; a player with no owner counts as not dealing.
    /// </summary>
    internal static bool EveryoneNearbyDeals(Vector3 point, float distance, float now)
    {
        long local = ZNet.GetUID();
        Nearby.Clear();
        Player.GetPlayersInRange(point, distance, Nearby);
        foreach (Player player in Nearby)
        {
            // Unity's bool operator also catches a Player that has been destroyed.
            long peer = player ? player.GetOwner() : 0L;
            if (peer == 0L || !Peers.Deals(peer, local, now))
            {
                Nearby.Clear();
                return false;
            }
        }
        Nearby.Clear();
        return true;
    }

    /// <summary>
    /// Sign-off: say off if on was said, and forget everything heard.
    /// </summary>
    internal static void Forget()
    {
        onNow = false;
        try
        {
            // Only sent on the connection the route was registered on, since sending on a new
            // connection would send to games that never heard on.
            if (saidOn && listening && ZRoutedRpc.instance is { } rpc
                && rpc == registeredOn && Player.m_localPlayer != null)
                Say(0L, false, reply: false);
        }
        finally
        {
            saidOn = false;
            Peers.Clear();
            Answered.Clear();
        }
    }

    /// <summary>
    /// First sight of this game connection: what was heard and said goes, and the route
    /// is registered.
    /// </summary>
    private static void Register(ZRoutedRpc rpc)
    {
        registeredOn = rpc;
        Peers.Clear();
        Answered.Clear();
        saidOn = false;
        playersSeen = 0;
        listening = false;
        try
        {
            rpc.Register<ZPackage>(Name, OnHello);
            listening = true;
        }
        catch (ArgumentException)
        {
            if (!toldNotListening)
            {
                toldNotListening = true;
                Module.Warn("Another copy of House Trained answers the other games' hellos; this "
                            + "copy counts no other game as dealing friendly fire.");
            }
        }
    }

    private static void Say(long target, bool friendlyFireOn, bool reply)
    {
        ZPackage package = new();
        package.Write(Protocol); // the first word, for a future layout
        package.Write(friendlyFireOn);
        package.Write(reply);
        Send(target, Name, package);
    }

    private static void OnHello(long sender, ZPackage package)
    {
        try
        {
            // A broadcast can come back to the game that sent it, and answering it would mean
            // talking to itself.
            if (sender == ZNet.GetUID()) // our own send coming back around
                return;

            int protocol = package.ReadInt();
            bool theirCut = package.ReadBool();
            bool reply = package.ReadBool();
            float now = Time.time;

            // A peer on an older protocol is recorded as not dealing, whatever it said.
            Peers.Hear(sender, now, protocol >= Protocol && theirCut);

            // Replies aren't answered, so two games can't keep answering each other forever.
            if (!reply && onNow && Module.IsOn)
            {
                // Replied at most once per Every per peer.
                if (!Answered.TryGetValue(sender, out float last) || now - last >= Every)
                {
                    Answered[sender] = now;
                    Say(sender, true, reply: true);
                }
            }
        }
        catch (Exception failure)
        {
            Module.Warn($"A friend's hello couldn't be read: {failure.Message}");
        }
    }

    // Scratch for the nearby players, cleared after each use.
    private static readonly List<Player> Nearby = new();
}
