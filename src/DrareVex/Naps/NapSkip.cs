/*
 * Decides, on the server, whether a group sleep in daylight becomes a nap to sunset instead of the
 * game's own sleep. Served carries the nap window and afternoon rule, read from and written
 * through key/value callbacks. NapRules holds the pure hour arithmetic and decisions. NapSkip
 * finds the game's members by reflection once, then its Start runs from a Harmony prefix on
 * Game.UpdateSleeping and, for a nap, sets EnvMan's skip fields toward the next sunset and flags
 * the game as sleeping. Resolve must succeed before TryStart acts, and Watch clears nap state
 * whenever the ZNet instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DrareVex.Naps
{
    /// <summary>The nap hours and afternoon rule a server serves, with the world time a running nap goes to.</summary>
    internal sealed class Served : IEquatable<Served>
    {
        /// <summary>
        /// Every input is made usable. Hours outside 6–18 are clamped into that range, and NaN or
        /// infinite hours fall back to sunrise and sunset, so From can still end up at or past
        /// Until, which gives a window nothing falls in. An undefined AfternoonRule becomes the
        /// enum default. A negative, NaN or infinite NapTo becomes 0, which ToString and
        /// WokeFromNap treat as no nap.
        /// </summary>
        internal Served(double from, double until, AfternoonRule afternoon, double napTo = 0d)
        {
            From = NapRules.CleanHour(from, NapRules.Sunrise);
            Until = NapRules.CleanHour(until, NapRules.Sunset);
            Afternoon = Enum.IsDefined(typeof(AfternoonRule), afternoon) ? afternoon : default(AfternoonRule);
            NapTo = double.IsNaN(napTo) || double.IsInfinity(napTo) || napTo < 0d ? 0d : napTo;
        }

        internal double From { get; }
        internal double Until { get; }
        internal AfternoonRule Afternoon { get; }
        internal double NapTo { get; }

        /// <summary>
        /// value maps a key to its text, possibly null. Missing or unparsable entries fall back to
        /// sunrise, sunset, the picks rule and 0, then pass through the constructor's clamping.
        /// </summary>
        internal static Served Read(Func<string, string> value)
        {
            return new Served(
                NapRules.Number(value(NapRules.FromKey), NapRules.Sunrise),
                NapRules.Number(value(NapRules.UntilKey), NapRules.Sunset),
                NapRules.ReadRule(value(NapRules.AfternoonKey)),
                NapRules.Number(value(NapRules.NapToKey), 0d));
        }

        /// <summary>
        /// The rule is written as the text ReadRule maps back to it.
        /// </summary>
        internal void Write(Action<string, double> number, Action<string, string> text)
        {
            number(NapRules.FromKey, From);
            number(NapRules.UntilKey, Until);
            text(NapRules.AfternoonKey, NapRules.RuleText(Afternoon));
            number(NapRules.NapToKey, NapTo);
        }

        public bool Equals(Served other)
        {
            // Compares the four values exactly; GetHashCode mixes the same four, so equal
            // instances hash alike.
            return other != null && other.From == From && other.Until == Until && other.Afternoon == Afternoon && other.NapTo == NapTo;
        }

        public override bool Equals(object obj) => Equals(obj as Served);

        public override int GetHashCode()
        {
            // * binds tighter than ^, so each term is scaled before the XOR.
            return From.GetHashCode() ^ Until.GetHashCode() * 7 ^ (int)Afternoon * 31 ^ NapTo.GetHashCode() * 13;
        }

        public override string ToString()
        {
            // Example: From 6.5, Until 18, Sunset rule and NapTo 0 give "naps from 6:30 until
            // 18:00, the afternoon: Sunset"; a positive NapTo is appended rounded to a whole
            // number.
            return string.Format("naps from {0} until {1}, the afternoon: {2}", NapRules.HourText(From), NapRules.HourText(Until), Afternoon)
                + (NapTo > 0d ? ", napping until world time " + NapTo.ToString("0", CultureInfo.InvariantCulture) : string.Empty);
        }
    }

    internal static class NapRules
    {
        internal const string ServerModuleId = "NapTimeServer";

        internal const string FromKey = "from";
        internal const string UntilKey = "until";
        internal const string AfternoonKey = "afternoon";
        internal const string NapToKey = "napto";
        internal const string MarkKey = "modprojects.naptime.nap";

        /// <summary>
        /// Hours of a 24-hour day; From and Until always lie between Sunrise and Sunset.
        /// </summary>
        internal const double Sunrise = 6.0;
        internal const double Noon = 12.0;
        internal const double Sunset = 18.0;

        /// <summary>
        /// Sky fraction of 18:00, since 0.75 × 24 = 18.
        /// </summary>
        internal const float SunsetFraction = 0.75f;

        /// <summary>
        /// SkipSeconds is how long a nap skip aims to last; SleepAgainAfter is the world seconds
        /// that must pass since the last sleep; HoldBefore starts the morning hold just before
        /// 6:00.
        /// </summary>
        internal const double SkipSeconds = 12.0;
        internal const double SleepAgainAfter = 10.0;
        internal const double HoldBefore = 0.001;

        /// <summary>
        /// skyFraction is the rescaled day fraction from 0 to 1, so 0.5 gives 12.0.
        /// </summary>
        internal static double Hour(float skyFraction) => skyFraction * 24.0;

        internal static double CleanHour(double hour, double fallback)
        {
            if (double.IsNaN(hour) || double.IsInfinity(hour)) return fallback;
            return Math.Min(Sunset, Math.Max(Sunrise, hour));
        }

        internal static bool InWindow(double hour, double from, double until)
        {
            // Half-open: 18:00 and Until itself are outside, and a From not below Until gives a
            // window that is always false.
            return hour >= Sunrise && hour < Sunset && hour >= from && hour < until;
        }

        internal static bool IsAfternoon(double hour) => hour >= Noon;

        /// <summary>
        /// With everyone in bed, morning hours in the window always nap. Afternoons follow the
        /// served rule, and everyoneInBedNaps is called only under the picks rule.
        /// </summary>
        internal static bool ServerNaps(double hour, Served served, bool everyoneInBed, Func<bool> everyoneInBedNaps)
        {
            if (!everyoneInBed || served == null || !InWindow(hour, served.From, served.Until)) return false;
            if (!IsAfternoon(hour)) return true;
            switch (served.Afternoon)
            {
                case AfternoonRule.Sunset: return true;
                case AfternoonRule.NextMorning: return false;
                default: return everyoneInBedNaps();
            }
        }

        /// <summary>The bed's own opinion: a bed with the second key, when there is one, reads by the second key's picks.</summary>
        internal static bool BedNaps(double hour, Served served, bool secondKey, BedChoice useKeyAfternoon, BedChoice secondKeyAfternoon)
        {
            // Same order as ServerNaps but with no in-bed check; under the picks rule the choice
            // stored for the pressed key decides, and only NapUntilDusk naps.
            if (served == null || !InWindow(hour, served.From, served.Until)) return false;
            if (!IsAfternoon(hour)) return true;
            switch (served.Afternoon)
            {
                case AfternoonRule.Sunset: return true;
                case AfternoonRule.NextMorning: return false;
                default: return (secondKey ? secondKeyAfternoon : useKeyAfternoon) == BedChoice.NapUntilDusk;
            }
        }

        /// <summary>
        /// Opens only on window mornings, and only once more than wait has passed since wokeAt:
        /// wokeAt 500 with wait 10 opens after 510, not at 510.
        /// </summary>
        internal static bool BedOpens(double hour, Served served, double now, double wokeAt, double wait)
        {
            return served != null && InWindow(hour, served.From, served.Until) && !IsAfternoon(hour) && now > wokeAt + wait;
        }

        /// <summary>What the bed says about its own nap: which buttons would be its picks, and whether a second button exists at all.</summary>
        internal static BedHint Hint(double hour, Served served, BedChoice useKeyAfternoon, BedChoice secondKeyAfternoon, bool hasSecondKey)
        {
            // Outside the window the default hint comes back with nothing set.
            var hint = new BedHint();
            if (served == null || !InWindow(hour, served.From, served.Until)) return hint;
            bool decides = IsAfternoon(hour) && served.Afternoon == AfternoonRule.EachPlayerPicks;
            hint.UseKeyNaps = BedNaps(hour, served, false, useKeyAfternoon, secondKeyAfternoon);
            hint.SecondKeyNaps = BedNaps(hour, served, true, useKeyAfternoon, secondKeyAfternoon);
            // The second button shows only on afternoons under the picks rule, when the bed has a
            // second key and the two keys disagree. Changed is true when the main key naps or that
            // button shows.
            hint.ShowSecond = decides && hasSecondKey && hint.SecondKeyNaps != hint.UseKeyNaps;
            hint.Changed = hint.UseKeyNaps || hint.ShowSecond;
            return hint;
        }

        /// <summary>
        /// In this stretch Decide never returns GameOwn, so Start always cancels the game's own
        /// sleep method here.
        /// </summary>
        internal static bool HoldsGameSkip(double hour) => hour >= Sunrise - HoldBefore && hour < Noon;

        /// <summary>
        /// With served 6–18 and the picks rule: at hour 9, anyone not in bed gives Hold; all in bed
        /// but one lacking the nap flag gives WakeAtMorning; all flagged gives Nap. At 15 with all
        /// in bed, ServerNaps asks everyoneInBedNaps; at 20 the game decides. An hour of 5.9995 is
        /// in the hold stretch but outside the window, so a full bed there gets WakeAtMorning.
        /// </summary>
        internal static ServerTurn Decide(double hour, Served served, bool everyoneInBed, Func<bool> everyoneInBedNaps)
        {
            if (served == null || double.IsNaN(hour) || double.IsInfinity(hour)) return ServerTurn.GameOwn;
            if (HoldsGameSkip(hour))
                return !everyoneInBed ? ServerTurn.Hold
                    : !everyoneInBedNaps() || !InWindow(hour, served.From, served.Until) ? ServerTurn.WakeAtMorning : ServerTurn.Nap;
            if (!InWindow(hour, served.From, served.Until) || !ServerNaps(hour, served, everyoneInBed, everyoneInBedNaps))
                return ServerTurn.GameOwn;
            return ServerTurn.Nap;
        }

        /// <summary>
        /// Sky fractions 0.5 up to before 0.875, that is 12:00 up to 21:00, around the sunset a nap
        /// ends at.
        /// </summary>
        internal static bool WokeAtDusk(float skyFraction) =>
            skyFraction >= SunsetFraction * 2f / 3f && skyFraction < SunsetFraction + (1f - SunsetFraction) * 0.5f;

        /// <summary>
        /// Counts only when served records a nap target.
        /// </summary>
        internal static bool WokeFromNap(Served served, float skyFraction) =>
            served != null && served.NapTo > 0.0 && WokeAtDusk(skyFraction);

        /// <summary>
        /// Position within the current day, worked in milliseconds: 2500 seconds with length 1800
        /// gives 2,500,000 mod 1,800,000 = 700,000, and 700 / 1800 ≈ 0.389. Negative results clamp
        /// to 0; a length of 0 or less gives 0.
        /// </summary>
        internal static float RawFraction(double seconds, long length)
        {
            if (length <= 0) return 0f;
            double millis = seconds * 1000.0;
            long area = length * 1000;
            float raw = (float)((millis % area) / 1000.0) / length;
            return raw < 0f ? 0f : (raw > 1f ? 1f : raw);
        }

        /// <summary>
        /// Finds the raw fraction the game's rescaling maps to sunset. It returns NaN if even 1.0
        /// stays below 0.75 and 0.5 if that already reaches it. Otherwise it halves [0.5, 1] until
        /// the range is under 1e-9 wide or 64 steps pass, and returns the upper bound, a raw value
        /// seen to reach 0.75.
        /// </summary>
        internal static double SunsetRaw(Func<float, float> rescale)
        {
            if (!(rescale(1f) >= SunsetFraction)) return double.NaN;
            double lo = 0.5, hi = 1.0;
            if (rescale((float)lo) >= SunsetFraction) return lo;
            for (int i = 0; i < 64 && hi - lo > 1e-9; i++)
            {
                double mid = (lo + hi) / 2.0;
                if (rescale((float)mid) >= SunsetFraction) hi = mid; else lo = mid;
            }
            return hi;
        }

        /// <summary>
        /// Today's sunset in world seconds, only while still ahead: now 2500, length 1800 and raw
        /// 0.8 give 1800 + 1440 = 3240. At now 3300 that sunset has passed and NaN comes back; the
        /// next day's sunset isn't tried.
        /// </summary>
        internal static double SunsetAhead(double now, long length, double sunsetRaw)
        {
            if (length <= 0 || double.IsNaN(sunsetRaw) || sunsetRaw <= 0.0 || sunsetRaw >= 1.0 ||
                double.IsNaN(now) || double.IsInfinity(now)) return double.NaN;
            double ahead = Math.Floor(now / length) * length + sunsetRaw * length;
            return ahead > now ? ahead : double.NaN;
        }

        /// <summary>
        /// 600 seconds ahead gives 600 / 12 = 50; the speed is never below 1.
        /// </summary>
        internal static double SkipSpeed(double now, double target) => Math.Max(1.0, (target - now) / SkipSeconds);

        internal static string RuleText(AfternoonRule rule)
        {
            switch (rule)
            {
                case AfternoonRule.Sunset: return "sunset";
                case AfternoonRule.NextMorning: return "morning";
                default: return "picks";
            }
        }

        /// <summary>What a file says the afternoon rule is: anything it doesn't, the picks stand.</summary>
        internal static AfternoonRule ReadRule(string text)
        {
            // Matching is exact and case-sensitive; null and any other text give the picks rule.
            switch (text)
            {
                case "sunset": return AfternoonRule.Sunset;
                case "morning": return AfternoonRule.NextMorning;
                default: return AfternoonRule.EachPlayerPicks;
            }
        }

        /// <summary>A number off a file, read invariant: nonsense keeps the fallback.</summary>
        internal static double Number(string text, double fallback)
        {
            // Null, empty or over 32 characters keeps the fallback. The invariant parse also
            // accepts the words for NaN and infinity, which callers such as CleanHour then
            // replace.
            if (string.IsNullOrEmpty(text) || text.Length > 32) return fallback;
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return fallback;
            return value;
        }

        /// <summary>An hour read out as H:mm, 24-hour.</summary>
        internal static string HourText(double hour)
        {
            // Rounds to whole minutes first: 6.999 is 420 minutes, read out as "7:00".
            int total = (int)Math.Round(hour * 60.0);
            return string.Format("{0}:{1:00}", total / 60, total % 60);
        }
    }

    internal static class NapSkip
    {
        /// <summary>
        /// Rules supplies the served set at each sleep check; a null result or a throw leaves the
        /// decision to the game.
        /// </summary>
        internal static Func<Served> Rules;

        internal static Action<string, Action> Guard;

        internal static Action<string> Say;

        /// <summary>The game's pieces found once: the sleep start, the fields it reads and writes back.</summary>
        private static bool resolved;
        private static Harmony harmony;

        private static AccessTools.FieldRef<Game, bool> sleeping;
        private static AccessTools.FieldRef<Game, double> lastSleepTime;
        private static Func<Game, bool> everybodyIsTryingToSleep;

        private static Func<EnvMan, float, float> rescaleDayFraction;
        private static AccessTools.FieldRef<EnvMan, bool> skipTime;
        private static AccessTools.FieldRef<EnvMan, double> skipToTime;
        private static AccessTools.FieldRef<EnvMan, double> timeSkipSpeed;

        /// <summary>
        /// markHash is the ZDO key of the per-character nap flag; napping marks the current sleep
        /// as one Start began; watched is the ZNet instance this state belongs to.
        /// </summary>
        private static int markHash;
        private static bool napping;
        private static ZNet watched;

        /// <summary>
        /// 0 when no nap is running.
        /// </summary>
        internal static double NapTo { get; private set; }

        internal static bool Ready
        {
            // True only once Resolve has run and found every member.
            get { return resolved && missingAtResolve.Count == 0; }
        }

        /// <summary>
        /// A new or gone ZNet instance clears the nap state. When the game isn't sleeping, napping
        /// ends; a sleep the game began itself clears NapTo so it isn't taken for a nap.
        /// </summary>
        internal static void Watch()
        {
            ZNet connected = ZNet.instance;
            if (!ReferenceEquals(connected, watched))
            {
                watched = connected;
                NapTo = 0d;
                napping = false;
            }

            Game game = Game.instance;
            if (game == null || sleeping == null) return;
            if (!sleeping.Invoke(game)) napping = false;
            else if (!napping) NapTo = 0d;
        }

        /// <summary>
        /// Resolution runs only on the first call, even if it failed; each call adds the same
        /// missing list to the caller's.
        /// </summary>
        internal static void Resolve(List<string> missing)
        {
            if (!resolved)
            {
                resolved = true;
                try
                {
                    ResolveOnce();
                }
                catch (Exception e)
                {
                    missingAtResolve.Add("the nap (" + e.Message + ")");
                }
            }

            missing.AddRange(missingAtResolve);
        }

        /// <summary>
        /// Lists each absent member instead of stopping at the first, and patches only when nothing
        /// is missing, so Start can use the delegates and field refs without null checks. A failed
        /// patch is listed and this instance's patches are removed.
        /// </summary>
        private static void ResolveOnce()
        {
            MethodInfo sleepStart = AccessTools.Method(typeof(Game), "UpdateSleeping", Type.EmptyTypes);
            if (sleepStart == null) missingAtResolve.Add("Game.UpdateSleeping");
            sleeping = Field<Game, bool>("m_sleeping");
            lastSleepTime = Field<Game, double>("m_lastSleepTime");
            skipTime = Field<EnvMan, bool>("m_skipTime");
            skipToTime = Field<EnvMan, double>("m_skipToTime");
            timeSkipSpeed = Field<EnvMan, double>("m_timeSkipSpeed");

            MethodInfo half = AccessTools.Method(typeof(Game), "EverybodyIsTryingToSleep", Type.EmptyTypes);
            if (half == null || half.ReturnType != typeof(bool)) missingAtResolve.Add("Game.EverybodyIsTryingToSleep");
            else everybodyIsTryingToSleep = AccessTools.MethodDelegate<Func<Game, bool>>(half);

            MethodInfo scaler = AccessTools.Method(typeof(EnvMan), "RescaleDayFraction", new[] { typeof(float) });
            if (scaler == null || scaler.ReturnType != typeof(float)) missingAtResolve.Add("EnvMan.RescaleDayFraction");
            else rescaleDayFraction = AccessTools.MethodDelegate<Func<EnvMan, float, float>>(scaler);

            markHash = NapRules.MarkKey.GetStableHashCode();

            if (missingAtResolve.Count > 0) return;
            string assemblyName = typeof(NapSkip).Assembly.GetName().Name.ToLowerInvariant();
            harmony = new Harmony("modprojects." + assemblyName + ".naps");
            try
            {
                harmony.Patch(sleepStart, prefix: new HarmonyMethod(AccessTools.Method(typeof(NapSkipPatches), "UpdateSleepingPrefix")));
            }
            catch (Exception e)
            {
                missingAtResolve.Add("a patch on Game.UpdateSleeping (" + e.Message + ")");
                try { harmony.UnpatchSelf(); } catch (Exception) { }
            }
        }

        private static AccessTools.FieldRef<T, TField> Field<T, TField>(string name)
        {
            FieldInfo field = AccessTools.Field(typeof(T), name);
            // A missing field gives a null FieldInfo; null?.FieldType is null, so it fails the
            // type check too.
            if (field?.FieldType != typeof(TField))
            {
                missingAtResolve.Add(typeof(T).Name + "." + name);
                return null;
            }

            return AccessTools.FieldRefAccess<T, TField>(name);
        }

        /// <summary>
        /// The hosted sleep start's crossing point: true when a nap was handled and the game's own method was cancelled.
        /// False leaves everything to the game.
        /// </summary>
        internal static bool TryStart(Game game)
        {
            // Rules is asked only once ready; a failure is reported once and treated as nothing
            // served.
            Served served = null;
            if (Ready && game != null)
            {
                try
                {
                    served = Rules?.Invoke();
                }
                catch (Exception e)
                {
                    served = null;
                    NapSkipPatches.TellOnce("what's served couldn't be read (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            if (served == null) return false;

            bool handled = false;
            // handled stays false unless Start runs and reports true, so a Guard that catches a
            // throw or skips the action leaves the game in charge.
            System.Action attempt = () => handled = Start(game, served);
            if (Guard != null) Guard("starting a nap", attempt);
            else attempt();
            return handled;
        }

        private static bool Start(Game game, Served served)
        {
            ZNet net = ZNet.instance;
            EnvMan env = EnvMan.instance;
            // Only the server starts a nap, and not while already sleeping or skipping time.
            if (net == null || env == null || !net.IsServer() || sleeping.Invoke(game) || env.IsTimeSkipping()) return false;

            double now = net.GetTimeSeconds();
            // A sleep within 10 world seconds of the last one is left to the game.
            if (now - lastSleepTime.Invoke(game) < NapRules.SleepAgainAfter) return false;
            double hour = NapRules.Hour(rescaleDayFraction.Invoke(env, NapRules.RawFraction(now, env.m_dayLengthSec)));

            switch (NapRules.Decide(hour, served, everybodyIsTryingToSleep.Invoke(game), EveryoneInBedNaps))
            {
                case ServerTurn.GameOwn: return false;
                // Hold and WakeAtMorning both report handled, so the prefix cancels the game's
                // method for this call.
                case ServerTurn.Hold: return true;
                case ServerTurn.WakeAtMorning: WakeAtMorning(game, hour); return true;
            }

            double sunsetRaw = NapRules.SunsetRaw(f => rescaleDayFraction.Invoke(env, f));
            double sunsetAhead = NapRules.SunsetAhead(now, env.m_dayLengthSec, sunsetRaw);
            // With no sunset ahead, the morning hold stretch still cancels the game's method;
            // later hours let it run.
            if (double.IsNaN(sunsetAhead) || sunsetAhead <= now) return NapRules.HoldsGameSkip(hour);

            // The skip fields are set before sleeping is flagged and SleepStart is announced.
            skipTime.Invoke(env) = true;
            skipToTime.Invoke(env) = sunsetAhead;
            timeSkipSpeed.Invoke(env) = NapRules.SkipSpeed(now, sunsetAhead);

            // napping marks this sleep as Start's, so Watch keeps NapTo while it lasts.
            NapTo = sunsetAhead;
            napping = true;
            sleeping.Invoke(game) = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "SleepStart");
            Say?.Invoke(string.Format("Everyone is in bed at {0} of the day: napping until sunset (world time {1:0} to {2:0}).",
                NapRules.HourText(hour), now, sunsetAhead));
            return true;
        }

        /// <summary>
        /// Flags sleeping and announces the sleep start without any skip target; NapTo is cleared
        /// so nothing treats it as a nap.
        /// </summary>
        private static void WakeAtMorning(Game game, double hour)
        {
            NapTo = 0d;
            napping = false;
            sleeping.Invoke(game) = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "SleepStart");
            Say?.Invoke("Everyone is in bed at " + NapRules.HourText(hour) + " of the day, not all for a nap the nap hours allow: everyone wakes to this morning (the game's own sleep from here would run past the day and the night).");
        }

        /// <summary>
        /// Characters not in bed are ignored; any in-bed character without the nap flag vetoes.
        /// With none in bed the answer is true.
        /// </summary>
        private static bool EveryoneInBedNaps()
        {
            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                if (zdo == null || !zdo.GetBool(ZDOVars.s_inBed, false)) continue;
                if (!zdo.GetBool(markHash, false)) return false;
            }

            return true;
        }

        private static readonly List<string> missingAtResolve = new List<string>();
    }

    internal static class NapSkipPatches
    {
        private static bool told;

        /// <summary>
        /// told is static, so one warning per process is logged and later reasons are dropped.
        /// </summary>
        internal static void TellOnce(string why)
        {
            if (told) return;
            told = true;
            ZLog.LogWarning("[" + typeof(NapSkip).Assembly.GetName().Name + ", naps] Couldn't decide a nap, so the game's own sleep decides: " + why + ". Said once.");
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original: a handled nap cancels
        /// UpdateSleeping, and any throw lets the game's own method run.
        /// </summary>
        internal static bool UpdateSleepingPrefix(Game __instance)
        {
            try { return !NapSkip.TryStart(__instance); }
            catch (Exception e) { TellOnce(e.GetType().Name + ": " + e.Message); return true; }
        }
    }
}
