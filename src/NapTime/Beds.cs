/*
 * Decides for the local player whether a bed gives a nap or a normal sleep, taking the hour from
 * the network clock rather than the sky. The Harmony patches at the end drive it. The CanSleep
 * postfix widens the game's answer. The Interact prefix either parks the bed in the pending fields
 * until the server's clock is known, or marks a nap on the player's ZDO and passes a message code
 * to the postfix. TickPending and TickInBed compare Time.time against stored start times to replay
 * a parked bed and to get a napper up. Without Resolve both delegates stay null, so the clock hour
 * reads as unknown and every parked bed is dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Kit;
using DrareVex.Naps;
using UnityEngine;

namespace NapTime
{
    internal static class Beds
    {
        internal const string NapLine = "Nap until dusk";
        internal const string WaitLine = "A moment: your bed waits for the server's clock after your sleep.";

        /// <summary>
        /// Seconds of Time.time that a parked bed may wait before TickPending drops it.
        /// </summary>
        private const float PendingFor = 30f;
        /// <summary>
        /// The player must stay within this distance of the bed, and within PendingStill of where
        /// they stood when it was parked.
        /// </summary>
        private const float PendingReach = 4f;
        private const float PendingStill = 0.75f;
        /// <summary>
        /// Seconds the nap window must stay closed, without a break, before TickInBed stands the
        /// player up.
        /// </summary>
        private const float GetUpAfter = 5f;

        /// <summary>
        /// Zero means not yet computed; MarkHash fills it on first use.
        /// </summary>
        private static int markHash;
        /// <summary>
        /// Filled by Resolve and null when the game member is missing; a null takeInput makes Busy
        /// report busy.
        /// </summary>
        private static Func<EnvMan, float, float> rescaleDayFraction;
        private static Func<Player, bool> takeInput;

        /// <summary>
        /// Whether the latest lie-down through BeforeLieDown was a nap; TickInBed and NoNapLine act
        /// only while this is true.
        /// </summary>
        internal static bool LastLieDownNap;
        /// <summary>
        /// Starts far in the past so that NoNapLine's eight-second test fails until a sleep time is
        /// stored.
        /// </summary>
        internal static float SleptAt = -1000f;

        // a bed the player used before the server's clock was known, tried again once it is
        private static Bed pendingBed;
        /// <summary>
        /// Time.time when the bed was parked.
        /// </summary>
        private static float pendingAt;
        /// <summary>
        /// Whether the nap key was held when parked; it is replayed through replaySecond.
        /// </summary>
        private static bool pendingSecond;
        private static Vector3 pendingFrom;
        /// <summary>
        /// Counts ticks with the clock known but EnvMan.CanSleep false, so the replay proceeds on
        /// the third.
        /// </summary>
        private static int trustedFrames;
        /// <summary>
        /// Set only during a replayed Interact; BeforeLieDown then reads it instead of the live key
        /// state.
        /// </summary>
        private static bool? replaySecond;

        /// <summary>
        /// Time.time when TickInBed first saw the window closed, or -1 while not counting.
        /// </summary>
        private static float closedSince = -1f;

        private static int MarkHash
        {
            get
            {
                if (markHash == 0)
                {
                    return markHash = "modprojects.naptime.nap".GetStableHashCode();
                }
                return markHash;
            }
        }

        internal static void Resolve(List<string> missing)
        {
            // Each check adds a name to missing when the member is absent or has a different type.
            if (AccessTools.Method(typeof(EnvMan), "CalculateCanSleep", Type.EmptyTypes)?.ReturnType != typeof(bool))
            {
                missing.Add("EnvMan.CalculateCanSleep");
            }
            MethodInfo rescale = AccessTools.Method(typeof(EnvMan), "RescaleDayFraction", new[] { typeof(float) });
            if (rescale == null || rescale.ReturnType != typeof(float))
            {
                missing.Add("EnvMan.RescaleDayFraction");
            }
            else
            {
                // A bound delegate, while TakeInput below goes through MethodInfo.Invoke on each
                // call.
                rescaleDayFraction = AccessTools.MethodDelegate<Func<EnvMan, float, float>>(rescale, null, true);
            }
            if (AccessTools.Field(typeof(Player), "m_wakeupTime")?.FieldType != typeof(double))
            {
                missing.Add("Player.m_wakeupTime");
            }
            if (AccessTools.Field(typeof(EnvMan), "m_sleepCooldownSeconds")?.FieldType != typeof(double))
            {
                missing.Add("EnvMan.m_sleepCooldownSeconds");
            }
            MethodInfo take = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
            takeInput = take != null && take.ReturnType == typeof(bool)
                ? new Func<Player, bool>(player => (bool)take.Invoke(player, null))
                : null;
        }

        internal static void ResolveClock(List<string> missingOptional)
        {
            try
            {
                // ClockPatch.Prepare reads this when Harmony patches, so it must be set before the
                // patches are applied.
                Clock.CanHear = AccessTools.Method(typeof(ZNet), "RPC_NetTime") != null;
            }
            catch (Exception)
            {
                Clock.CanHear = false;
            }
            if (!Clock.CanHear)
            {
                missingOptional.Add("sleeping any time on someone else's server (ZNet.RPC_NetTime)");
            }
        }

        private static bool HourNow(out double hour)
        {
            float sky = SkyFromClock();
            // A NaN sky gives hour 0 and false, so callers must check the result before trusting
            // hour.
            hour = float.IsNaN(sky) ? 0d : NapRules.Hour(sky);
            return !float.IsNaN(sky);
        }

        // The sky's day fraction worked out from the network clock; NaN when it cannot be.
        internal static float SkyFromClock()
        {
            EnvMan env = EnvMan.instance;
            ZNet net = ZNet.instance;
            if (env == null || net == null || rescaleDayFraction == null || env.m_dayLengthSec <= 0L)
            {
                return float.NaN;
            }
            // Server seconds over the day length give a raw fraction, which the game's
            // RescaleDayFraction then maps.
            return rescaleDayFraction(env, NapRules.RawFraction(net.GetTimeSeconds(), env.m_dayLengthSec));
        }

        internal static bool CanSleep(EnvMan env, Served served, bool gameSays)
        {
            Player player = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            if (player == null || net == null || env == null)
            {
                // With no player, network or environment, the game's own answer stands.
                return gameSays;
            }
            double hour;
            // Uses & rather than && so HourNow always runs; with && hour would be unassigned when
            // the clock is unknown, and the compiler would reject its use below.
            bool known = Clock.Known(net, net.IsServer()) & HourNow(out hour);
            return Waking.CanSleep(gameSays, served, Settings.AnyTime.Value, known, hour,
                                   NapRules.Hour(env.GetDayFraction()), net.GetTimeSeconds(),
                                   player.m_wakeupTime, env.m_sleepCooldownSeconds);
        }

        // 0: nothing to say; 1: a nap; 2: a nap in the afternoon, if everyone naps.
        internal static int BeforeLieDown(Bed bed, Player player)
        {
            if (bed == null || player == null || player != Player.m_localPlayer || player.InBed() || !bed.IsCurrent())
            {
                return 0;
            }
            Served served = Server.Now;
            double hour;
            if (served == null || !HourNow(out hour))
            {
                // With no rules or clock hour, the mark is cleared so the ZDO never keeps a nap
                // from an earlier lie-down.
                WriteMark(player, false);
                LastLieDownNap = false;
                return 0;
            }
            // During a replay from TickPending, the key state recorded at parking wins over the
            // live one.
            bool second = replaySecond ?? Keys.Held(Settings.NapKey.Value);
            bool nap = NapRules.BedNaps(hour, served, second, Settings.UseKeyAfternoon.Value, Settings.NapKeyAfternoon.Value);
            WriteMark(player, nap);
            LastLieDownNap = nap;
            if (!nap)
            {
                return 0;
            }
            // An afternoon nap whose served.Afternoon is still the default gives 2; every other
            // nap gives 1.
            if (!NapRules.IsAfternoon(hour) || served.Afternoon != default)
            {
                return 1;
            }
            return 2;
        }

        private static bool Busy(Player player)
        {
            if (takeInput == null)
            {
                // An unknown input state counts as busy, which makes TickPending drop a parked
                // bed.
                return true;
            }
            return !takeInput(player) || player.InAttack() || player.InDodge() || player.IsRiding() ||
                   player.IsEncumbered() || player.IsSwimming() || player.InWater();
        }

        internal static bool WaitsForClock(Bed bed, Player player)
        {
            ZNet net = ZNet.instance;
            if (bed == null || player == null || net == null || player != Player.m_localPlayer || player.InBed() || !bed.IsCurrent())
            {
                return false;
            }
            if (!Clock.CanHear ||
                !Waking.WaitsForClock(Settings.AnyTime.Value, Server.Now != null, Clock.Known(net, net.IsServer()), EnvMan.CanSleep()))
            {
                return false;
            }
            // These record the bed, the time, the key state and the spot, each checked by
            // TickPending. Returning true makes the Interact prefix skip the game's Interact with
            // a false result.
            pendingBed = bed;
            pendingAt = Time.time;
            pendingSecond = Keys.Held(Settings.NapKey.Value);
            pendingFrom = player.transform.position;
            trustedFrames = 0;
            Say.Center(WaitLine);
            return true;
        }

        internal static void TickPending()
        {
            // ReferenceEquals detects "nothing parked" without Unity's overloaded ==; the == null
            // below also catches a bed whose object was destroyed.
            if (ReferenceEquals(pendingBed, null))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            // Any of these drops the parked bed: module off, no player, already in bed or
            // attached, over 30 s, bed no longer current, busy, or moved past PendingReach or
            // PendingStill.
            if (!Module.IsOn || pendingBed == null || player == null || net == null || player.InBed() ||
                player.IsAttached() || Time.time - pendingAt > PendingFor || !pendingBed.IsCurrent() || Busy(player) ||
                Vector3.Distance(player.transform.position, pendingBed.transform.position) > PendingReach ||
                Vector3.Distance(player.transform.position, pendingFrom) > PendingStill)
            {
                pendingBed = null;
                return;
            }
            // The clock is still unknown, so it keeps waiting within the 30 s limit.
            if (!Clock.Known(net, net.IsServer()))
            {
                return;
            }
            if (!EnvMan.CanSleep())
            {
                // The first and second refusals return, and the third goes ahead so the game's
                // Interact decides. The count is not reset between refusals.
                if (++trustedFrames < 3)
                {
                    return;
                }
            }
            // Cleared before the call so this bed is replayed once; the finally restores live key
            // reading even if Interact throws.
            Bed bed = pendingBed;
            pendingBed = null;
            replaySecond = pendingSecond;
            try
            {
                bed.Interact(player, false, false);
            }
            finally
            {
                replaySecond = null;
            }
        }

        // Gets the player up from a nap bed once the nap window has closed.
        internal static void TickInBed()
        {
            Player player = Player.m_localPlayer;
            Served served = Server.Now;
            ZNet net = ZNet.instance;
            double hour;
            // Any failed condition resets the countdown, so the window must stay closed across
            // consecutive checks.
            if (player == null || served == null || net == null || !LastLieDownNap || !player.InBed() ||
                player.IsSleeping() || !Clock.Known(net, net.IsServer()) || !HourNow(out hour) ||
                !Waking.GetsUp(hour, served))
            {
                closedSince = -1f;
                return;
            }
            // Example: closed first seen at 100 s; nothing happens until a check at 105 s or later
            // stands the player up.
            if (closedSince < 0f)
            {
                closedSince = Time.time;
                return;
            }
            if (Time.time - closedSince < GetUpAfter)
            {
                return;
            }
            closedSince = -1f;
            // Cleared so later checks and NoNapLine no longer treat this lie-down as a nap.
            LastLieDownNap = false;
            player.AttachStop();
            if (Settings.Messages.Value)
            {
                Say.Center("No nap now (naps from " + NapRules.HourText(served.From) + " until " +
                           NapRules.HourText(served.Until) + "): up you get.");
            }
        }

        internal static string NoNapLine(Served served)
        {
            double hour;
            // Answers only for a nap lie-down whose sleep began within 8 s, at a clock hour from 6
            // up to but not including 12.
            if (served == null || !LastLieDownNap || Time.time - SleptAt > 8f || !HourNow(out hour) || hour < 6d || hour >= 12d)
            {
                return null;
            }
            // Outside the window the hours are given; inside it, the nap failed because not
            // everyone napped.
            if (!NapRules.InWindow(hour, served.From, served.Until))
            {
                return "No nap now: naps from " + NapRules.HourText(served.From) + " until " +
                       NapRules.HourText(served.Until) + ".";
            }
            return "No nap this time: a nap needs everyone in bed to lie down for one, from " +
                   NapRules.HourText(served.From) + " until " + NapRules.HourText(served.Until) + ".";
        }

        internal static void AfterLieDown(Player player, int say)
        {
            // say is BeforeLieDown's code carried through __state; nothing is shown unless the
            // player actually ended up in bed.
            if (say == 0 || player == null || !player.InBed() || !Settings.Messages.Value)
            {
                return;
            }
            Say.Center(say == 2
                ? "Napping until dusk if everyone in bed naps, else sleeping to morning."
                : "Napping: once everyone is in bed, all wake at dusk.");
        }

        private static void WriteMark(Player player, bool nap)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Only the ZDO's owner writes the mark, and only on a change, so the same value is
            // never set twice.
            if (zdo == null || !view.IsOwner())
            {
                return;
            }
            if (zdo.GetBool(MarkHash, false) != nap)
            {
                zdo.Set(MarkHash, nap);
            }
        }

        internal static void ClearMark()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            WriteMark(player, false);
        }

        internal static string Hover(Bed bed, string text)
        {
            Served served = Server.Now;
            double hour;
            // The game's text stands without rules, a current bed or a clock hour, or when the
            // hint changes nothing.
            if (served == null || !bed.IsCurrent() || !HourNow(out hour))
            {
                return text;
            }
            KeyboardShortcut key = Settings.NapKey.Value;
            BedHint hint = NapRules.Hint(hour, served, Settings.UseKeyAfternoon.Value, Settings.NapKeyAfternoon.Value,
                                         key.MainKey != KeyCode.None);
            if (!hint.Changed)
            {
                return text;
            }
            string sleep = Localization.instance.Localize("$piece_bed_sleep");
            string lines = KeyLine(Localization.instance.Localize("$KEY_Use"), hint.UseKeyNaps ? NapLine : sleep);
            if (hint.ShowSecond)
            {
                lines = lines + "\n" + KeyLine(Keys.Text(key), hint.SecondKeyNaps ? NapLine : sleep);
            }
            string[] rows = text.Split('\n');
            // Searches from the end for the last row ending in the localized sleep text and swaps
            // it for the key lines. With no such row, the lines are appended.
            for (int i = rows.Length - 1; i >= 0; i--)
            {
                if (rows[i].EndsWith(sleep, StringComparison.Ordinal))
                {
                    rows[i] = lines;
                    return string.Join("\n", rows);
                }
            }
            return text + "\n" + lines;
        }

        private static string KeyLine(string key, string what)
        {
            return "[<color=yellow><b>" + key + "</b></color>] " + what;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "CalculateCanSleep")]
    internal static class CanSleepPatch
    {
        private static void Postfix(EnvMan __instance, ref bool __result)
        {
            Served served = Server.Now;
            // There is nothing to decide without rules or with the module off, or when the game
            // already allows sleep and AnyTime is off.
            if (served == null || !Module.IsOn || __result && !Settings.AnyTime.Value)
            {
                return;
            }
            // A local copy, because a ref parameter cannot be captured by the lambda passed to
            // Guard.
            bool result = __result;
            Module.Guard("letting the bed open", () => { result = Beds.CanSleep(__instance, served, result); });
            __result = result;
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_NetTime")]
    internal static class ClockPatch
    {
        /// <summary>
        /// RPC_NetTime is patched only when ResolveClock found it.
        /// </summary>
        private static bool Prepare()
        {
            return Clock.CanHear;
        }

        private static void Postfix()
        {
            Clock.Heard();
        }
    }

    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class BedInteractPatch
    {
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result, out int __state)
        {
            __state = 0;
            // Repeat interactions and an inactive module leave the game's Interact untouched.
            if (repeat || !Module.IsOn)
            {
                return true;
            }
            bool waits = false;
            Module.Guard("waiting for the server's clock", () => { waits = Beds.WaitsForClock(__instance, human as Player); });
            if (waits)
            {
                // Skips the original Interact while the bed is parked, reporting that nothing
                // happened.
                __result = false;
                return false;
            }
            // A local, because an out parameter cannot be assigned inside a lambda; __state then
            // carries the code to Postfix.
            int say = 0;
            Module.Guard("marking a nap", () => { say = Beds.BeforeLieDown(__instance, human as Player); });
            __state = say;
            return true;
        }

        private static void Postfix(Humanoid human, int __state)
        {
            // Code 0 means BeforeLieDown had nothing to say.
            if (__state == 0 || !Module.IsOn)
            {
                return;
            }
            Module.Guard("saying a nap's line", () => { Beds.AfterLieDown(human as Player, __state); });
        }
    }
}
