/*
 * Tracks, on a client joined to someone else's world, the spans of time the local player was
 * online there. It also reports how much of a given time range falls inside those spans. Tick must
 * be called repeatedly: it opens a session, merges spans saved on the player, and every ten real
 * seconds folds the session into the kept list, caching it and writing it to the player's custom
 * data. Played reads the same static state through Own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using DrareVex.Chests;
using TopperUpper.Logic;
namespace TopperUpper {

    /// <summary>
    /// Harmony runs Prefix before Smelter.UpdateSmelter, and a false result skips the original
    /// update for that call.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    internal static class CatchUpBeforeUpdate {
        private static bool Prefix(Smelter __instance) { return CatchUps.BeforeUpdate(__instance); }
    }

    internal static class PlayTime {
        internal const string ServerModule = "TopperUpperServer";
        internal const string KeyPrefix = "modprojects.topperupper.online.";
        internal const float NoteEvery = 10f;
        internal const int MostSpans = 64;
        /// <summary>
        /// Keyed by world, and kept across a change of ZNet, so rejoining a world in the same game
        /// run resumes its spans.
        /// </summary>
        private static readonly Dictionary<string, List<Span>> Remembered =
            new Dictionary<string, List<Span>>(StringComparer.Ordinal);
        private static ZNet world; private static string key;
        private static double sessionStart = double.NaN;
        private static List<Span> kept = new List<Span>();   // owned here, so it may grow
        private static Player notedOn; private static float notedAt = float.NegativeInfinity;
        private static bool toldBad;

        internal static void Tick() {
            ZNet net = ZNet.instance; Player body = Player.m_localPlayer;
            // A different ZNet means a new connection, so the key, session and spans are dropped
            // to keep worlds apart.
            if (net != world) {
                world = net; key = null; sessionStart = double.NaN;
                kept = new List<Span>(); notedOn = null;
            }
            // the flag is the gate: off, the session is closed and nothing is written.
            if (!Module.IsOn) { sessionStart = double.NaN; return; }
            if (net == null || net.IsServer() || body == null) return;
            // If the world UID can't be read, the key stays null and the next tick tries again.
            if (key == null) { key = KeyOf(net); if (key == null) return; }
            double now = net.GetTimeSeconds();
            if (double.IsNaN(sessionStart)) {
                sessionStart = now;
                // The session starts from a copy of what this run remembered for the world.
                kept = Remembered.TryGetValue(key, out List<Span> remembered)
                    ? new List<Span>(remembered) : new List<Span>();
            }
            if (body != notedOn) {
                // Negative infinity lets the timer check below pass, so a new body is written on
                // this same tick.
                notedOn = body; notedAt = float.NegativeInfinity;
                if (body.m_customData != null && body.m_customData.TryGetValue(key, out string saw)) {
                    if (PlayClock.TryParse(saw, out List<Span> had)) kept.AddRange(had);
                    else if (!toldBad) {
                        // The flag is never cleared, so this warning appears at most once per game
                        // run.
                        toldBad = true;
                        Module.Warn("Topper-Upper's note of your time online in this world "
                                    + "couldn't be read; it starts again from now.");
                    }
                }
            }
            if (Time.realtimeSinceStartup - notedAt < NoteEvery) return;
            notedAt = Time.realtimeSinceStartup;
            // Folds the open session, from its start up to now, into kept, passing MostSpans as
            // the cap.
            kept = PlayClock.Online(kept, sessionStart, now, 604800d, MostSpans);
            Remembered[key] = kept;
            if (body.m_customData != null) body.m_customData[key] = PlayClock.Format(kept);
        }

        internal static double Played(double from, double to, out string clock) {
            ZNet net = ZNet.instance;
            // Alone or hosting, time played equals elapsed world time, clamped so that a range
            // from 100 to 40 gives 0, not -60.
            if (net == null || net.IsServer()) { clock = "the world's own time (alone or hosting)";
                return Math.Max(0d, to - from); }
            List<Span> mine = Own(to);
            // All three checks must pass, otherwise the player's own spans are used.
            if (ServerPack.Runs(ServerModule)
                && PlayClock.TryParse(ServerPack.Value(ServerModule, "clock.gaps"), out List<Span> gaps)
                && PlayClock.TryNumber(ServerPack.Value(ServerModule, "clock.since"), out double since)) {
                clock = "the server pack's clock";
                return PlayClock.WithGaps(from, to, gaps, since, mine);
            }
            clock = "your own time online in this world";
            return PlayClock.Overlap(from, to, mine);
        }
        private static List<Span> Own(double now) {
            // Without an open session this returns a copy of kept; with one, it includes the
            // session up to now without storing the result.
            return double.IsNaN(sessionStart)
                ? new List<Span>(kept)
                : PlayClock.Online(kept, sessionStart, now, 604800d, MostSpans); }
        private static string KeyOf(ZNet net) {
            // The invariant culture keeps the key the same whatever the machine's locale.
            try { return KeyPrefix + net.GetWorldUID().ToString(
                System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }
    }
}
