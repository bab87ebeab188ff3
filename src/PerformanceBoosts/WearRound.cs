// The far piece turns about once a round, not every frame. A piece near the player, or
// standing where something broke, keeps the game's own pace.

using System.Collections.Generic;
using PerformanceBoosts.Pure;
using UnityEngine;

namespace PerformanceBoosts
{
    /// <summary>
    /// Lets far building pieces skip the game's wear turns between rounds, while pieces near the
    /// camera, woken by a break or caught by a weather change keep the game's pace.
    /// </summary>
    internal static class WearRound
    {
        private const float WakeRadius = 12f;

        /// <summary>
        /// Keys are compared by reference, so a destroyed piece keeps its entry until Tidy drops
        /// it.
        /// </summary>
        private static readonly Dictionary<WearNTear, WearMark> marks =
            new Dictionary<WearNTear, WearMark>(ByReference<WearNTear>.Instance);
        private static readonly WakeZones zones = new WakeZones();

        private static readonly RoundMeter meter = new RoundMeter();

        private static ZNetScene sceneSeen;
        private static bool running;
        private static float round;
        /// <summary>
        /// Squared so the per-piece distance test needs no square root.
        /// </summary>
        private static float nearSquared;

        private static Vector3 camera;

        private static int weatherTurns;

        private static bool wetBefore;

        /// <summary>
        /// The piece between Before and After, with what was read off it before its turn; only one
        /// is ever in flight.
        /// </summary>
        private static WearNTear visiting;
        private static WearMark visitingMark;
        private static bool visitingOwned;       // this client is the one that computes its wear in multiplayer
        private static float rainBefore;      // its rain counter as the game left it
        private static float supportBefore;   // and its support, for a post pulled out

        internal static bool Running => running;

        internal static void Tick(bool on)
        {
            ZNetScene scene = ZNetScene.instance;
            // A new or vanished scene means a different world, so every stored clock and wake
            // point is dropped.
            if (scene != sceneSeen)
            {
                sceneSeen = scene;
                Forget();   // the clocks do not belong to the next world or the last
            }

            float wantIt = on && GameHooks.WearReady ? Settings.FarWearRound.Value : 0f;
            Camera main = wantIt > 0f && scene != null ? Utils.GetMainCamera() : null;
            bool working = main != null;
            // On each switch from off to on, marks start empty and the weather count starts from
            // the present state.
            if (working && !running)
            {
                Forget();
                wetBefore = EnvMan.IsWet();   // starting from what is there now, not from a past spell
            }
            running = working;
            if (!running) { return; }

            bool wet = EnvMan.IsWet();
            // Each flip between wet and dry counts as a turn, which makes every owned piece
            // compute once more in the new weather.
            if (wet != wetBefore) { wetBefore = wet; weatherTurns++; }

            round = wantIt;
            float near = Settings.NearWithin.Value;
            nearSquared = near * near;
            camera = main.transform.position;

            // Tidy runs only when the marks outgrow twice the live pieces plus 2000, so the scan
            // is rare.
            if (marks.Count > WearNTear.GetAllInstances().Count * 2 + 2000) { Tidy(); }
        }

        internal static void Stop()
        {
            running = false;
            visiting = null;
            Forget();
        }

        // True: let the game wear the piece. False: the piece has already been done for
        // this round.
        internal static bool Before(WearNTear piece, float time)
        {
            ZNetView view = GameHooks.WearView(piece);   // the game's field, read as is
            if (view == null || !view.IsValid()) { return true; }

            WearMark mark;
            if (!marks.TryGetValue(piece, out mark))
            {
                mark = new WearMark();
                marks.Add(piece, mark);
            }
            // A new mark has no position yet, so it is placed before its first distance test.
            if (!mark.Placed) { Place(mark, piece); }

            bool owned = view.IsOwner();
            // A young owned piece goes at the game's pace but still feeds the meter, so the round
            // stays measured.
            if (owned && GameHooks.CreateTime != null &&
                WearClock.IsYoung(GameHooks.CreateTime(piece), time, GameHooks.AddPreSnow(piece)))
            {
                WearClock.Pass(mark, time);
                meter.Observe(mark.Gap);
                return true;
            }
            float dx = mark.X - camera.x, dy = mark.Y - camera.y, dz = mark.Z - camera.z;
            bool near = dx * dx + dy * dy + dz * dz <= nearSquared;

            // Near pieces are never held, and the zone scan runs only when some zone exists.
            bool held = !near && (zones.HoldsAll(time) || zones.Count > 0 &&
                                  zones.Holds(mark.X, mark.Y, mark.Z, time));

            Heightmap.Biome biome = GameHooks.WearBiome(piece);
            bool hard = biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth;
            bool treasure = !string.IsNullOrEmpty(piece.m_requiredPersistentEvent) ||
                            piece.m_requiredBiome != Heightmap.Biome.None;
            // A different turn of rain or snow since this piece was last computed. Owner
            // only in multiplayer.
            bool weather = owned && mark.Weather != weatherTurns;

            bool gamePace = WearClock.KeepsGamePace(owned, biome != Heightmap.Biome.None,
                                                    hard, treasure, near, held | weather);
            bool wear = WearClock.Visit(mark, time, round, gamePace);
            meter.Observe(mark.Gap);

            // A skipped piece keeps its old weather turn and nothing from before its turn is
            // recorded.
            if (!wear) { return false; }

            mark.SawWeather(weatherTurns);

            visiting = piece;
            visitingMark = mark;
            visitingOwned = owned;
            rainBefore = GameHooks.RainTimer(piece);
            supportBefore = GameHooks.WearSupport(piece);
            return true;
        }

        internal static void After(WearNTear piece, float time)
        {
            if (piece != visiting) { return; }
            visiting = null;
            WearMark mark = visitingMark;
            visitingMark = null;
            if (mark == null) { return; }
            if (piece.m_health <= 0f) { return; }   // broke this turn

            // where the turn has left the piece may be elsewhere (fell, was raised)
            Place(mark, piece);

            // A non-owner's piece still gets its position updated, but its rain counter and
            // support are left alone.
            if (!visitingOwned) { return; }   // only the owner keeps the turn's results

            float after = GameHooks.RainTimer(piece);
            float repaired = WearClock.RainTimer(time, rainBefore, after, mark.PrevReal, mark.Gap);
            // NaN means the game's own value stands.
            if (!float.IsNaN(repaired)) { GameHooks.RainTimer(piece) = repaired; }

            // its support dropped in this turn: its neighbours are woken where it stands
            if (GameHooks.WearSupport(piece) < supportBefore - 0.0001f && !float.IsNaN(mark.PrevReal))
            {
                float until = time + meter.WakeFor;
                zones.Wake(mark.X, mark.Y, mark.Z, WakeRadius, until, time);
            }
        }

        internal static void Broke(WearNTear piece)
        {
            if (!running || piece == null) { return; }
            Vector3 p = piece.transform.position;
            float now = Time.time;
            zones.Wake(p.x, p.y, p.z, WakeRadius, now + meter.WakeFor, now);
        }

        internal static void DestroyedElsewhere(ZNetScene scene, ZDO zdo)
        {
            if (!running || scene == null || zdo == null) { return; }
            ZNetView view = scene.FindInstance(zdo);
            if (view == null) { return; }
            WearNTear piece = view.GetComponent<WearNTear>();
            if (piece != null) { Broke(piece); }
        }

        internal static void Changed(WearNTear piece)
        {
            // The piece in its own turn is left out so that its own changes do not mark it due
            // again.
            if (!running || piece == null || piece == visiting) { return; }

            if (piece.m_health <= 0f)
            {
                Broke(piece);
                return;
            }

            WearMark mark;
            // Out of turn at its next visit; a piece with no mark goes at once anyway.
            if (marks.TryGetValue(piece, out mark)) { mark.DueNow = true; }
        }

        private static void Place(WearMark mark, WearNTear piece)
        {
            Vector3 p = piece.transform.position;
            mark.Place(p.x, p.y, p.z);
        }

        // Back to a stock turn for everything, the pending ones included.
        private static void Forget()
        {
            marks.Clear();
            zones.Clear();
            visiting = null;
            visitingMark = null;
        }

        // Drops the clocks of destroyed pieces.
        private static readonly List<WearNTear> gone = new List<WearNTear>();
        private static void Tidy()
        {
            gone.Clear();
            foreach (WearNTear piece in marks.Keys)
            {
                if (piece == null) { gone.Add(piece); }
            }
            foreach (WearNTear piece in gone) { marks.Remove(piece); }
            gone.Clear();
        }
    }
}
