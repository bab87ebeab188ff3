/*
 * Returns the game's wheel data, setting it up when it is still null. The override delegates come
 * first, then GameHooks, when GameHooks can make the data. A search that finds nothing, or an init
 * that leaves the data null, blocks further searches for SearchEvery seconds. A successful setup
 * is logged once.
 */
using System;
using System.Diagnostics;
using Valheim.UI;

namespace PowerWheel
{
	// "RadialData.SO" is the game's own wheel's, and is filled in only when the game's own wheel is first opened.
	internal static class WheelData
	{
		internal static RadialDataSO Get()
		{
			RadialDataSO data = RadialData.SO;
			if (data != null) { return data; }
			Func<RadialDataSO> find = WheelData.FromInitializer
				?? (GameHooks.CanMakeRadialData ? new Func<RadialDataSO>(GameHooks.FindInitializerData) : null);
			Action<RadialDataSO> init = WheelData.InitData
				?? (GameHooks.CanMakeRadialData ? new Action<RadialDataSO>(GameHooks.InitRadialData) : null);
			// Seconds since an arbitrary start, from the high-resolution timer.
			double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
			// searchedAt starts at negative infinity, so the first call searches. After a failure
			// at 100 s, a call at 105 s returns null and one at 110 s searches again.
			if (find == null || init == null || now - searchedAt < SearchEvery) { return null; }

			RadialDataSO own = find();
			if (own == null) { searchedAt = now; return null; }
			init(own);
			data = RadialData.SO;
			if (data == null) { searchedAt = now; }
			if (data != null && !said && Module.IsOn)
			{
				said = true;
				Module.Log.LogInfo("The game's wheel data wasn't set up yet (the game does that when its own wheel first opens, G), so it was set up the way the game does it, and the power wheel can open.");
			}
			return data;
		}

		internal static Func<RadialDataSO> FromInitializer = null;
		internal static Action<RadialDataSO> InitData = null;
		internal static double searchedAt = double.NegativeInfinity;
		const double SearchEvery = 10.0;
		static bool said;
	}
}
