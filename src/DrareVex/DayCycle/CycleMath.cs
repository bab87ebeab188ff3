using System;

namespace DrareVex.DayCycle
{
	// The arithmetic of a day whose night has its own length, free of Unity so it can be tested on
	// its own. A fraction of the day is the time of day as the game has it: 0.25 is dawn, 0.75 is
	// dusk, and the night is the quarters either side of midnight.
	internal static class CycleMath
	{
		/// <summary>
		/// The game's night takes 0.3 of its day, which gives the 0.15 half-night default below.
		/// </summary>
		internal const double GameNightShare = 0.3;

		// How many seconds the sleep's skip takes.
		internal const double SkipSeconds = 12;

		internal static double GameDay(double length) { return length * (1 - GameNightShare); }
		internal static double GameNight(double length) { return length * GameNightShare; }

		// The raw fraction of the day recast so the night takes its own share of the day and the
		// daylight runs from 0.25 to 0.75.
		internal static float Rescale(float fraction, double length, double night)
		{
			// For example, a 1200 s cycle with a 600 s night gives half = 0.25, so raw 0.25 to
			// 0.75 is daylight and maps onto 0.25 to 0.75.
			double half = HalfNight(length, night);
			double span = fraction;
			if (span >= half && span <= 1 - half)
			{
				// The daylight span is stretched linearly onto 0.25 to 0.75.
				return (float)(0.25 + ((span - half) / (1 - 2 * half)) * 0.5);
			}
			// The night part before midnight maps onto 0 to 0.25 and the part after onto 0.75 to
			// 1.
			return span < 0.5 ? (float)(span / half * 0.25) : (float)(0.75 + ((span - (1 - half)) / half * 0.25));
		}

		// Half the night, as a share of the day; the game's own share when either length is unset.
		internal static double HalfNight(double length, double night)
		{
			return length <= 0 || night <= 0 ? 0.15
				: Math.Min(0.4999, Math.Max(0.0001, night / (2 * length)));
		}

		// Where in its day a second of the world's time falls, with millisecond rounding.
		internal static float RawFraction(double seconds, long length)
		{
			if (length <= 0)
			{
				return 0;
			}
			// The arithmetic is done in milliseconds so the modulo keeps precision at large world
			// times.
			double quotient = seconds * 1000;
			double width = length * 1000;
			double residue = quotient % width;
			// The % operator keeps the sign of the dividend, so a negative time is wrapped into
			// the day.
			if (residue < 0)
			{
				residue += width;
			}
			float fraction = (float)(residue / 1000) / length;
			return fraction < 0 ? 0 : (fraction > 1 ? 1 : fraction);
		}

		internal static float SkyFraction(double seconds, long length, double night)
		{
			return Rescale(RawFraction(seconds, length), length, night);
		}

		// Half the night, in seconds.
		internal static double HalfNightSeconds(double length, double night)
		{
			return HalfNight(length, night) * length;
		}

		// The second the given day's morning begins at.
		internal static double MorningStart(long day, double length, double night)
		{
			return day * length + HalfNightSeconds(length, night);
		}

		// The next morning after the given second.
		internal static double SkipTarget(double now, double length, double night)
		{
			double half = HalfNightSeconds(length, night);
			// The day index is counted from the morning, so a time just before dawn targets that
			// same dawn. With length 1200, half 300 and now 1000, the result is 1500.
			return ((long)Math.Floor((now - half) / length) + 1) * length + half;
		}
	}
}
