using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopperUpper;

/// <summary>
/// Topper-Upper's ZRoutedRpc channel. Two things pass down it.
///
/// A hello: what this game's settings feed, and that it runs the mod. A game that never
/// sent a hello counts as one without the mod.
///
/// And the mark itself, sent to the game that owns the object (Marks.Received reads it).
///
/// When another copy of the mod already registered these names, this copy listens to
/// nothing and sends no marks.
/// </summary>
internal static class Hello
{
    internal const string Name = "modprojects.topperupper.hello";
    internal const string MarkName = "modprojects.topperupper.mark";
    internal const int Protocol = 1;

    // A hello is said again this often, and a friend's hello is believed this long.
    internal const float Every = 60f;
    internal const float Lasts = 180f;

    // What Flags can say.
    internal const int On = 8;
    internal const int FeedsLights = 1;
    internal const int FeedsStations = 2;
    internal const int FeedsByHand   = 4;

    private readonly struct Heard
    {
        internal readonly float At;
        internal readonly int Protocol;
        internal readonly int Flags;

        internal Heard(float at, int protocol, int flags) { At = at; Protocol = protocol; Flags = flags; }
    }

    private static readonly Dictionary<long, Heard> Peers = new Dictionary<long, Heard>();

    // When each friend's hello was last answered: so a hello is answered once, not
    // answered back again.
    private static readonly Dictionary<long, float> Answered = new Dictionary<long, float>();
    private static float lastSaid = float.NegativeInfinity;

    // What was last said to the friends' games. -1 until something is said; Forget sets it back.
    private static int saidFlags = -1;

    private static ZRoutedRpc registeredOn;
    private static bool listening;
    private static bool toldNotListening;
    private static int playersSeen;

    internal static void Tick()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;

        if (rpc == null) { return; }   // not connected: back at the menu, or between games

        if (!ReferenceEquals(rpc, registeredOn)) { Register(rpc); }
        // Past this point a hello is only sent while the channel was registered here and a local
        // player and ZNet exist; a copy that lost the registration never speaks.
        if (!listening || Player.m_localPlayer == null || ZNet.instance == null) { return; }

        int flags = Flags();
        int count = ZNet.instance.GetPlayerList() == null ? 0 : ZNet.instance.GetPlayerList().Count;
        // A rise in the player count means someone joined: a hello goes out at once rather than up
        // to Every seconds later. A fall only lowers the count.
        bool arrived = count > playersSeen;
        playersSeen = count;

        float now = Time.time;

        if (flags < 0)   // the switch went off in the settings: say that to anyone playing on
        {
            // Only a hello that said something (flags above zero) is taken back, and only once:
            // saidFlags becomes 0, so the next tick with the switch off sends nothing.
            if (saidFlags > 0) { Say(ZRoutedRpc.Everybody, 0, false); saidFlags = 0; }
            return;
        }

        // A hello goes out when the flags change, when a player arrives, or once Every (60 s) has
        // passed since the last one; at 60 s apart, a friend's hello lasting 180 s survives two
        // lost sends.
        if (flags != saidFlags || arrived || now - lastSaid >= Every)
        {
            // lastSaid is set on every send, so a send caused by a change or an arrival also
            // pushes the next timed send back by a full Every.
            saidFlags = flags;
            lastSaid = now;
            Say(ZRoutedRpc.Everybody, flags, false);
        }
    }

    /// <summary>Whether that game runs Topper-Upper: it is this game itself, or its hello
    /// said so and still lasts.</summary>
    internal static bool RunsTheMod(long game) =>
        game == ZNet.GetUID()
        || Peers.TryGetValue(game, out Heard heard)
           && Time.time - heard.At <= Lasts
           && heard.Protocol >= Protocol
           && (heard.Flags & On) != 0;

    /// <summary>Whether that game's last hello, while it lasts, says it feeds this kind.</summary>
    internal static bool Feeds(long game, int flag) =>
        Peers.TryGetValue(game, out Heard heard) && Time.time - heard.At <= Lasts
        && (heard.Flags & flag) != 0;

    /// <summary>Whether this game is the one to feed by hand: its player is within the range,
    /// and of the players in range whose games feed by hand it has the lowest id.</summary>
    internal static bool ChosenToFeedByHand(Vector3 at, float range)
    {
        // The lowest id among the players in range decides, so every game in range reaches the
        // same answer without talking.
        long own = ZNet.GetUID();
        bool ownInRange = false;
        long nearest = long.MaxValue;

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null) { continue; }

            long game;

            // Squared distances are compared, which spares a square root: a range of 10 compares
            // against 100.
            if ((player.transform.position - at).sqrMagnitude > range * range) { continue; }

            game = player.GetOwner();

            // The own game counts even when its hello says nothing; any other game counts only if
            // its lasting hello says it feeds by hand.
            if (game == own) { ownInRange = true; }
            else if (!Feeds(game, Hello.FeedsByHand)) { continue; }

            nearest = Math.Min(nearest, game);
        }

        // Returns false when the own player is out of range, even when nobody else in range feeds
        // by hand.
        return ownInRange && nearest == own;
    }

    /// <summary>Sends this game's mark for a fireplace or a station to the game that owns it.</summary>
    internal static void SendMark(long owner, ZPackage package)
    {
        if (listening && ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, MarkName, package);
        }
    }

    /// <summary>Tells everyone that this game no longer feeds, if it said otherwise, and
    /// forgets what the friends told it.</summary>
    internal static void Forget()
    {
        // The finally clears the state even when the goodbye throws, so the next session never
        // starts with old peers or old flags.
        try
        {
            // The goodbye only goes out on the same ZRoutedRpc this copy registered on; a new
            // instance means the old session has ended.
            if (saidFlags > 0 && listening
                && ZRoutedRpc.instance != null && ReferenceEquals(ZRoutedRpc.instance, registeredOn)
                && Player.m_localPlayer != null)
            {
                Say(ZRoutedRpc.Everybody, 0, false);
            }
        }
        finally
        {
            // -1 rather than 0, so the first Tick after this counts as a change and says the flags
            // again.
            saidFlags = -1;
            Peers.Clear();
            Answered.Clear();
        }
    }

    /// <summary>What this game's settings feed: bit flags. Minus one when the switch that
    /// turns the mod on is off.</summary>
    private static int Flags()
    {
        // Minus one can't collide with a real value: every value sent while on has the On bit (8)
        // set, for example 8 | 1 | 2 = 11 for lights and stations.
        if (!Module.IsOn) { return -1; }

        int flags = On;

        if (Settings.FeedLights.Value) { flags |= FeedsLights; }
        if (Settings.FeedStations.Value) { flags |= FeedsStations; }
        if (Settings.Friends.Value == FriendsWithout.FeedThemAsAHandWould) { flags |= FeedsByHand; }

        return flags;
    }

    /// <summary>
    /// Runs once for each new ZRoutedRpc instance, that is once per session, and drops everything
    /// learnt about the last one.
    /// </summary>
    private static void Register(ZRoutedRpc rpc)
    {
        registeredOn = rpc;
        Peers.Clear();
        Answered.Clear();
        // -1 here makes the first Tick of the session send a hello, whatever the flags are.
        saidFlags = -1;   // new session, new peers
        playersSeen = 0;
        // Stays false when the names are already taken, so Tick, SendMark and Forget all go quiet
        // for this copy.
        listening = false;

        try
        {
            rpc.Register<ZPackage>(Name, OnHello);
            rpc.Register<ZPackage>(MarkName, OnMark);
            // Only set once both names are registered; if the second one throws, listening stays
            // false.
            listening = true;
        }
        catch (ArgumentException)
        {
            // Another copy of Topper-Upper registered these names first: warned about once.
            if (!toldNotListening)
            {
                toldNotListening = true;
                Module.Warn("Another copy of Topper-Upper answers the other games' hellos; this copy " +
                            "sends no marks to friends' games.");
            }
        }
    }

    /// <summary>The protocol, then flags, then whether this message answers a hello.</summary>
    private static void Say(long target, int flags, bool reply)
    {
        // OnHello reads the fields in the same order: an int, an int, then a bool. Changing one
        // side without the other breaks every peer.
        ZPackage package = new ZPackage();

        package.Write(Protocol);
        package.Write(flags);
        package.Write(reply);

        ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, package);
    }

    private static void OnHello(long sender, ZPackage package)
    {
        try
        {
            // A hello sent to Everybody can come back to its own sender; storing it would make
            // this game its own peer.
            if (sender == ZNet.GetUID()) { return; }   // our own mail coming back

            int protocol = package.ReadInt();
            int flags = package.ReadInt();
            bool reply = package.ReadBool();
            float now = Time.time;

            // Every hello is stored, replies and goodbyes too, so a flags value of 0 shows at once
            // as not running the mod.
            Peers[sender] = new Heard(now, protocol, flags);

            // A reply is never answered, which stops two games from answering each other forever.
            // A game whose switch is off answers nothing.
            if (!reply && Flags() >= 0)
            {
                // Another game running Topper-Upper is here: answer once, which spares it
                // the wait for this game's next hello.
                if (!Answered.TryGetValue(sender, out float answered) || now - answered >= Every)
                {
                    Answered[sender] = now;
                    Say(sender, Flags(), true);
                }
            }
        }
        catch (Exception error)
        {
            Module.Warn("A friend's hello couldn't be read: " + error.Message);
        }
    }

    private static void OnMark(long sender, ZPackage package)
    {
        try
        {
            // With the switch off, a friend's mark is read and dropped.
            if (!Module.IsOn) { return; }   // the mod is switched off

            Module.Guard("writing a mark a friend set", () => Marks.Received(sender, package));
        }
        catch (Exception error)
        {
            Module.Warn("A friend's mark couldn't be read: " + error.Message);
        }
    }
}
