using System;
using System.Collections.Generic;
using DrareVex.Kit;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper
{
    // The feed mark and the link list a player puts on a piece. Both are kept on the piece's ZDO, so every game reads
    // them the same way. A change to a piece that another game owns waits here until it is sent to that game or this
    // game takes the piece over.
    internal static class Marks
    {
        internal const string Key = "obtetia.topperupper.feed";
        internal const float SentShownFor = 10f;

        /// <summary>
        /// Keyed by piece and by which value changed, so a pending feed mark and a pending link
        /// list on the same piece don't replace each other.
        /// </summary>
        private static readonly Dictionary<(ZDOID Uid, int What), Pending> Waiting =
            new Dictionary<(ZDOID, int), Pending>();

        private sealed class Pending
        {
            internal int Feed;
            internal string Links = string.Empty;
            /// <summary>
            /// Below zero means kept here, waiting for ownership; zero or more is the time it was
            /// sent.
            /// </summary>
            internal float SentAt = -1f;
        }

        private const int WhatFeed = 1;
        private const int WhatLinks = 2;

        // The world it last saw, so a new world starts without anything still owed to the one before it.
        private static ZNet world;

        // A change that hasn't reached the piece yet wins over what the piece carries, so the mark doesn't flip back
        // while the change is on its way.
        internal static int Feed(Fed fed)
        {
            Pending pending;
            if (Waiting.TryGetValue((fed.Zdo.m_uid, WhatFeed), out pending)) return pending.Feed;

            return FeedMark.Clean(fed.Zdo.GetInt(Key, 0));
        }

        internal static string LinkText(Fed fed)
        {
            Pending pending;
            if (Waiting.TryGetValue((fed.Zdo.m_uid, WhatLinks), out pending)) return pending.Links;

            return fed.Zdo.GetString("obtetia.topperupper.links", string.Empty) ?? string.Empty;
        }

        // Each returns what became of the change: nothing when it was written here, otherwise a note on where it went.
        internal static string SetFeed(Fed fed, int mark) { return Set(fed, WhatFeed, FeedMark.Clean(mark), null); }
        internal static string SetLinks(Fed fed, string text) { return Set(fed, WhatLinks, 0, text ?? string.Empty); }

        // Called every frame. It forgets what was owed to a previous world, retries what's waiting, and handles the
        // hotkeys that step the feed mark of what's under the crosshair.
        internal static void Update()
        {
            // A new ZNet instance means a new world, so anything still waiting belongs to the old
            // one and is dropped.
            if (!ReferenceEquals(world, ZNet.instance))
            {
                world = ZNet.instance;
                Waiting.Clear();
            }

            // Nothing is retried and no hotkey is read while the module is off; waiting changes
            // stay in Waiting.
            if (!Module.IsOn) return;
            WriteWaiting();

            if (!Keys.TakesKeys()) return;

            bool light = Keys.Pressed(Settings.LightKey.Value);
            bool station = Keys.Pressed(Settings.StationKey.Value);
            if (!light && !station) return;

            Player player = Player.m_localPlayer;
            Fed fed = Registry.Pointed(player != null ? player.GetHoverObject() : null);
            // Each key only works on its own kind: the light key on lights and fires, the station
            // key on stations.
            if (fed == null || (fed.IsLight ? !light : !station) || !Toggleable(fed)) return;

            bool kind = fed.IsLight ? Lights.KindSaysFed(fed) : Stations.KindSaysFed(fed);
            int current = Feed(fed);
            int next = FeedMark.Next(current, kind, fed.IsLight ? Settings.LightKeySteps.Value : Settings.StationKeySteps.Value);
            // SetFeed says where the change went: nothing when it was written here, or a note when it was sent or kept.
            string where = SetFeed(fed, next);
            // Mark 2 leaves the piece alone, 1 feeds it whatever its kind's switch says, and any
            // other cleaned value follows the kind.
            string verb = next == 2 ? "left alone" : next == 1 ? "fed (whatever its kind's switch says)"
                        : kind ? "fed, as its kind" : "not fed, as its kind";
            string off = ((fed.IsLight ? !Settings.FeedLights.Value : !Settings.FeedStations.Value) && next != 2)
                       ? " (nothing is fed while \"" + (fed.IsLight ? "Feed lights and fires" : "Feed stations")
                         + "\" is off)"
                       : string.Empty;
            Show(Names.Of(fed) + ": " + verb + where + off);
            // The piece is looked at again at once, and its count of empty looks starts over.
            fed.Due = 0f;
            fed.Barren = 0;
        }

        internal static bool Toggleable(Fed fed)
        {
            Lights.State state;
            return fed.IsLight ? Lights.Read(fed, out state) : Stations.Feedable(fed);
        }

        internal static void Forget() { Waiting.Clear(); }

        internal static void Received(long sender, ZPackage package)
        {
            ZDOID uid = package.ReadZDOID();
            int what = package.ReadInt();
            int mark = package.ReadInt();
            string text = package.ReadString();

            ZDO zdo = ZDOMan.instance?.GetZDO(uid);
            // Only the owner writes a received change; a packet for a piece this game doesn't own
            // is dropped.
            if (zdo == null || !zdo.IsOwner()) return;

            // Only a piece that this game owns and tends, so a packet can't write anywhere else.
            GameObject go = ZNetScene.instance?.FindInstance(uid);
            Fed fed = go != null ? Registry.Pointed(go) : null;
            if (fed == null || fed.Zdo != zdo || !Toggleable(fed)) return;

            // The mark is cleaned again, and a link list is only written if it parses.
            if (what == WhatFeed)
            {
                Write(zdo, Key, FeedMark.Clean(mark));
            }
            else if (what == WhatLinks)
            {
                List<Link> parsed = Logic.LinkText.Parse(text, out bool valid);
                if (valid) Write(zdo, "obtetia.topperupper.links", Logic.LinkText.Write(parsed));
            }
        }

        // On this game's own piece the change is written at once. Otherwise it is kept in Waiting and sent to the
        // owner when that game runs the mod. `what` is WhatFeed for the feed mark and WhatLinks for the link list.
        private static string Set(Fed fed, int what, int mark, string text)
        {
            ZDO zdo = fed.Zdo;

            if (fed.Mine)
            {
                // A write here replaces anything still waiting for the same value, so an older
                // pending change can't overwrite it later.
                Waiting.Remove((zdo.m_uid, what));
                if (what == WhatFeed) Write(zdo, Key, mark);
                else Write(zdo, "obtetia.topperupper.links", text);

                return string.Empty;
            }

            Pending pending;
            if (!Waiting.TryGetValue((zdo.m_uid, what), out pending))
                Waiting[(zdo.m_uid, what)] = pending = new Pending();
            if (what == WhatFeed) pending.Feed = mark;
            else pending.Links = text;

            long owner = zdo.GetOwner();
            // Owner 0 is no game at all, and an owner without the mod couldn't act on the packet,
            // so in both cases the change is kept here.
            if (owner != 0L && Hello.RunsTheMod(owner))
            {
                ZPackage package = new ZPackage();
                package.Write(zdo.m_uid);
                package.Write(what);
                package.Write(mark);
                package.Write(text ?? string.Empty);
                Hello.SendMark(owner, package);

                pending.SentAt = Time.time;
                return " (sent to the friend's game that looks after it)";
            }

            // A change sent earlier that now finds no owner running the mod goes back to being
            // kept, so it is written once this game owns the piece.
            pending.SentAt = -1f;
            return " (kept here until your game looks after it)";
        }

        // A sent change is dropped once SentShownFor has passed. A kept change is written as soon as this game owns
        // the piece.
        private static void WriteWaiting()
        {
            if (Waiting.Count <= 0 || ZDOMan.instance == null) return;

            List<(ZDOID, int)> finished = null;
            float now = Time.time;
            foreach (KeyValuePair<(ZDOID Uid, int What), Pending> waiting in Waiting)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(waiting.Key.Uid);
                // A piece whose ZDO isn't loaded is skipped and stays waiting.
                if (zdo == null) continue;

                if (waiting.Value.SentAt >= 0f)
                {
                    // A sent change is never written here; it only keeps winning over the piece's
                    // own value for SentShownFor seconds, 10 by default, then is dropped.
                    if (now - waiting.Value.SentAt > SentShownFor) (finished ?? (finished = new List<(ZDOID, int)>())).Add(waiting.Key);
                }
                else if (zdo.IsOwner())
                {
                    if (waiting.Key.What == WhatFeed) Write(zdo, Key, waiting.Value.Feed);
                    else Write(zdo, "obtetia.topperupper.links", waiting.Value.Links);

                    (finished ?? (finished = new List<(ZDOID, int)>())).Add(waiting.Key);
                }
            }

            // Removed after the loop, since the dictionary can't change while it is being
            // enumerated.
            if (finished != null) foreach ((ZDOID uid, int what) in finished) Waiting.Remove((uid, what));
        }

        // Writes only when the value changes, and sends the ZDO out at once.
        private static void Write(ZDO zdo, string key, int value)
        {
            // A missing key reads as 0, so setting 0 on a piece that never had a mark writes
            // nothing.
            if (zdo.GetInt(key, 0) == value) return;
            zdo.Set(key, value);
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        }

        private static void Write(ZDO zdo, string key, string text)
        {
            text = text ?? string.Empty;
            if ((zdo.GetString(key, string.Empty) ?? string.Empty) == text) return;
            zdo.Set(key, text);
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        }

        internal static void Show(string text) { Say.Center(text); }
    }
}
