using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DrareVex.DayCycle
{
	// Holds the world's day, night, weather and wind to the chosen lengths. The day fraction and the
	// morning's start are patched so the night keeps its own length, the sleep's skip is aimed at the
	// next such morning, and the game's own lengths are put back when the setting is cleared.
	internal static class DayCycle
	{
		private static bool resolved;
		private static Harmony harmony;
		private static AccessTools.FieldRef<EnvMan, float> smoothFraction;
		private static AccessTools.FieldRef<EnvMan, bool> skipTime;
		private static AccessTools.FieldRef<EnvMan, double> skipToTime;
		private static AccessTools.FieldRef<EnvMan, double> timeSkipSpeed;

		// The EnvMan that was changed, what it was changed to, and its own values from before.
		private static EnvMan changed;
		private static Cycle applied;
		private static long ownLength;
		private static long ownWeather;
		private static long ownWind;

		// The length and night the day is being held to; zero while the day is the game's own.
		internal static long Length { get; private set; }
		internal static double Night { get; private set; }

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
					// Recorded once; later calls re-report the same list without retrying.
					missingAtResolve.Add("the day cycle (" + e.Message + ")");
				}
			}
			// Each call appends the recorded gaps to the caller's list.
			missing.AddRange(missingAtResolve);
		}

		private static void ResolveOnce()
		{
			MethodInfo rescale = AccessTools.Method(typeof(EnvMan), "RescaleDayFraction", new[] { typeof(float) });
			MethodInfo skip = AccessTools.Method(typeof(EnvMan), "SkipToMorning", Type.EmptyTypes);
			MethodInfo clock = AccessTools.Method(typeof(EnvMan), "GetMorningStartSec", new[] { typeof(int) });
			if (rescale == null) { missingAtResolve.Add("EnvMan.RescaleDayFraction"); }
			if (clock == null) { missingAtResolve.Add("EnvMan.GetMorningStartSec"); }
			foreach (string fieldName in new[] { "m_dayLengthSec", "m_environmentDuration", "m_windPeriodDuration" })
			{
				FieldInfo seconds = AccessTools.Field(typeof(EnvMan), fieldName);
				if (seconds == null || seconds.FieldType != typeof(long))
				{
					missingAtResolve.Add("EnvMan." + fieldName);
				}
			}
			// Required: without it Snap could not move the sky, and nothing is patched.
			smoothFraction = Ref<float>("m_smoothDayFraction", true);
			// The sleep's skip is optional: without these fields the game's own skip runs.
			skipTime = Ref<bool>("m_skipTime", false);
			skipToTime = Ref<double>("m_skipToTime", false);
			timeSkipSpeed = Ref<double>("m_timeSkipSpeed", false);
			skipReady = skip != null && skipTime != null && skipToTime != null && timeSkipSpeed != null;
			// Any missing required member leaves the game unpatched, and Ready stays false.
			if (missingAtResolve.Count > 0)
			{
				return;
			}
			string assemblyName = typeof(DayCycle).Assembly.GetName().Name.ToLowerInvariant();
			harmony = new Harmony("modprojects." + assemblyName + ".daycycle");
			try
			{
				harmony.Patch(rescale, prefix: new HarmonyMethod(AccessTools.Method(typeof(DayCyclePatches), nameof(DayCyclePatches.RescalePrefix))));
				harmony.Patch(clock, prefix: new HarmonyMethod(AccessTools.Method(typeof(DayCyclePatches), nameof(DayCyclePatches.MorningStartPrefix))));
				if (skipReady)
				{
					harmony.Patch(skip, prefix: new HarmonyMethod(AccessTools.Method(typeof(DayCyclePatches), nameof(DayCyclePatches.SkipToMorningPrefix))));
				}
			}
			catch (Exception e)
			{
				missingAtResolve.Add("a patch on EnvMan (" + e.Message + ")");
				// This removes patches that were already applied, so the game never runs with only
				// some of them.
				try { harmony.UnpatchSelf(); } catch (Exception) { }
			}
		}

		// One named EnvMan field, or nothing when the game has no field of that name and type.
		private static AccessTools.FieldRef<EnvMan, T> Ref<T>(string field, bool required)
		{
			FieldInfo info = AccessTools.Field(typeof(EnvMan), field);
			if (info == null || info.FieldType != typeof(T))
			{
				if (required)
				{
					missingAtResolve.Add("EnvMan." + field);
				}
				return null;
			}
			return AccessTools.FieldRefAccess<EnvMan, T>(field);
		}

		internal static bool Ready { get { return resolved && missingAtResolve.Count == 0; } }

		// Whether the sleep's skip can be aimed at the held night as well.
		internal static bool SkipReady { get { return Ready && skipReady; } }
		private static bool skipReady;

		// The daylight part of the held day, in seconds; zero while the day is the game's own.
		internal static double Day { get { return Length > 0 && Night > 0 ? Length - Night : 0; } }

		// Holds the current world to the wanted cycle, or gives it back its own values when nothing
		// is wanted any more.
		internal static void Follow(Cycle wanted, Action<string> log)
		{
			if (!Ready)
			{
				return;
			}
			EnvMan env = EnvMan.instance;
			// A different world's EnvMan: forget what was held for the old one.
			if ((object)changed != null && (object)env != changed)
			{
				Forget();
			}
			if (env == null)
			{
				return;
			}
			// True when anything is to be held.
			bool holding = wanted != null && wanted.ChangesAnything;
			if ((object)changed == null)
			{
				if (!holding)
				{
					return;
				}
				changed = env;
				// The game's values are captured only on the first change per EnvMan, so restoring
				// never picks up values this code wrote.
				ownLength = env.m_dayLengthSec;
				ownWeather = env.m_environmentDuration;
				ownWind = env.m_windPeriodDuration;
			}
			if (!holding)
			{
				env.m_dayLengthSec = ownLength;
				env.m_environmentDuration = ownWeather;
				env.m_windPeriodDuration = ownWind;
				bool hadDay = applied != null && applied.ChangesDay;
				Forget();
				// The sky snaps back only if the day had been changed; weather and wind need no
				// snap.
				if (hadDay)
				{
					Snap(env, ownLength, CycleMath.GameNight(ownLength));
				}
				if (log != null)
				{
					log("The day, night, weather and wind are the game's own again.");
				}
				return;
			}
			if (wanted.Equals(applied))
			{
				return;
			}
			// A day or night left unset keeps the game's own share of the game's own length.
			double day = wanted.Day > 0 ? wanted.Day : CycleMath.GameDay(ownLength);
			double night = wanted.Night > 0 ? wanted.Night : CycleMath.GameNight(ownLength);
			// The cycle length is at least one second, so RawFraction and SkipTarget never divide
			// by zero.
			long length = Math.Max(1L, (long)Math.Round(day + night));
			// Only a change to day or night moves the sky; changing weather or wind alone does not
			// snap it.
			bool daySettingChanged = applied == null
				? wanted.ChangesDay : applied.Day != wanted.Day || applied.Night != wanted.Night;
			if (wanted.ChangesDay)
			{
				env.m_dayLengthSec = length;
				Length = length;
				Night = night;
			}
			else
			{
				env.m_dayLengthSec = ownLength;
				// Zero length makes the patches fall through to the game's own methods.
				Length = 0;
				Night = 0;
			}
			env.m_environmentDuration = wanted.Weather > 0 ? (long)Math.Round(wanted.Weather) : ownWeather;
			env.m_windPeriodDuration = wanted.Wind > 0 ? (long)Math.Round(wanted.Wind) : ownWind;
			applied = wanted;
			if (daySettingChanged)
			{
				// With day unchanged, the night is the game's share of the game's length, as the
				// unpatched game computes it.
				Snap(env, env.m_dayLengthSec, wanted.ChangesDay ? night : CycleMath.GameNight(env.m_dayLengthSec));
			}
			if (log != null)
			{
				log(string.Format(CultureInfo.InvariantCulture, "The world's cycle is now: {0} (a cycle of {1}, ",
					wanted, Minutes(env.m_dayLengthSec))
					+ "weather " + Minutes(env.m_environmentDuration) + ", wind " + Minutes(env.m_windPeriodDuration) + ").");
			}
		}

		private static void Forget()
		{
			changed = null;
			applied = null;
			Length = 0;
			Night = 0;
		}

		// Sets the smoothed day fraction straight to the new day's value at the current second,
		// rather than letting the sky drift there.
		private static void Snap(EnvMan env, long length, double night)
		{
			ZNet net = ZNet.instance;
			if (net == null || smoothFraction == null)
			{
				return;
			}
			smoothFraction(env) = CycleMath.SkyFraction(net.GetTimeSeconds(), length, night);
		}

		private static string Minutes(long seconds)
		{
			return (seconds / 60.0).ToString("0.##", CultureInfo.InvariantCulture) + " min";
		}
		private static readonly List<string> missingAtResolve = new List<string>();

		// Starts the game's own skip, aimed at the next morning of the held day and run over
		// SkipSeconds.
		internal static void StartSkip(EnvMan env)
		{
			// This assumes ZNet.instance exists; SkipToMorningPrefix checks for it before calling.
			double now = ZNet.instance.GetTimeSeconds();
			double morning = CycleMath.SkipTarget(now, Length, Night);
			skipTime(env) = true;
			skipToTime(env) = morning;
			// The speed covers the gap in SkipSeconds; for example a gap of 600 s gives 50 world
			// seconds per second.
			timeSkipSpeed(env) = (morning - now) / CycleMath.SkipSeconds;
			ZLog.Log(string.Format("Time {0}, cycle {1} s with {2} s of night, nextm:{3}  skipspeed:{4}",   now, Length, Night, morning, (morning - now) / CycleMath.SkipSeconds));
		}
	}

	// The hooks on EnvMan; each lets the game's own method run while no day is being held.
	internal static class DayCyclePatches
	{
		internal static bool RescalePrefix(float __0, ref float __result)
		{
			// Both must be set for the hook to act; otherwise the game's method runs.
			if (DayCycle.Night <= 0 || DayCycle.Length <= 0)
			{
				return true;
			}
			__result = CycleMath.Rescale(__0, DayCycle.Length, DayCycle.Night);
			return false;
		}

		internal static bool MorningStartPrefix(int __0, ref double __result)
		{
			if (DayCycle.Night <= 0 || DayCycle.Length <= 0)
			{
				return true;
			}
			__result = CycleMath.MorningStart(__0, DayCycle.Length, DayCycle.Night);
			return false;
		}

		// On a failure the game's own skip runs instead.
		internal static bool SkipToMorningPrefix(EnvMan __instance)
		{
			if (DayCycle.Night <= 0 || DayCycle.Length <= 0 || ZNet.instance == null)
			{
				return true;
			}
			// Any exception lets the original skip run instead.
			try
			{
				DayCycle.StartSkip(__instance);
				return false;
			}
			catch (Exception e)
			{
				ZLog.LogWarning("[World Settings] Couldn't start the sleep's skip with the world's own night; the game's own skip runs instead: " + e.Message);
				return true;
			}
		}
	}
}
