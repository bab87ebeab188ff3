using System;
using System.Globalization;

namespace DrareVex.DayCycle
{
	// How long the world's day, night, weather and wind each run for. Zero means not changed:
	// the game's own value.
	internal sealed class Cycle : IEquatable<Cycle>
	{
		internal const string DayKey = "day", NightKey = "night", WeatherKey = "weather", WindKey = "wind";

		// A minute at the least; the longest day or night is a whole day, the longest weather or
		// wind ten hours.
		internal const double Shortest = 60, LongestDayOrNight = 86400, LongestWeatherOrWind = 36000;

		internal Cycle(double day, double night, double weather, double wind)
		{
			// Day and night are capped at a day, weather and wind at ten hours; every value is
			// cleaned, so a Cycle never holds a value outside its range.
			Day = Clean(day, LongestDayOrNight);
			Night = Clean(night, LongestDayOrNight);
			Weather = Clean(weather, LongestWeatherOrWind);
			Wind = Clean(wind, LongestWeatherOrWind);
		}

		// Seconds; zero is the game's own setting.
		internal double Day { get; }
		internal double Night { get; }
		internal double Weather { get; }
		internal double Wind { get; }

		internal bool ChangesDay { get { return Day > 0 || Night > 0; } }
		internal bool ChangesAnything { get { return ChangesDay || Weather > 0 || Wind > 0; } }

		/// <summary>
		/// All zero, so ChangesAnything is false and nothing is held.
		/// </summary>
		internal static readonly Cycle GameOwn = new Cycle(0, 0, 0, 0);

		// NaN, infinity, zero or a negative is the game's own; anything else is held between a
		// minute and the longest allowed.
		internal static double Clean(double seconds, double longest)
		{
			// For example 30 becomes 60, 100000 for a day becomes 86400, and -5 becomes 0.
			return double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0 ? 0
				: Math.Min(longest, Math.Max(Shortest, seconds));
		}

		internal static Cycle Read(Func<string, string> value)
		{
			return new Cycle(Number(value(DayKey)), Number(value(NightKey)),
				Number(value(WeatherKey)), Number(value(WindKey)));
		}

		internal void Write(Action<string, double> add)
		{
			add(DayKey, Day);
			add(NightKey, Night);
			add(WeatherKey, Weather);
			add(WindKey, Wind);
		}

		private static double Number(string text)
		{
			// Empty, missing or over-long text reads as zero, the game's own.
			if (string.IsNullOrEmpty(text) || text.Length > 32)
			{
				return 0;
			}
			double value;
			// The invariant culture is used so "90.5" parses the same under every locale.
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
		}

		public bool Equals(Cycle other)
		{
			// The comparison is made after cleaning, so 30 and 45 given for a day compare equal,
			// as both become 60.
			return other != null && other.Day == Day && other.Night == Night
				&& other.Weather == Weather && other.Wind == Wind;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as Cycle);
		}

		public override int GetHashCode()
		{
			return Day.GetHashCode() ^ (Night.GetHashCode() * 7) ^ (Weather.GetHashCode() * 13)
				^ (Wind.GetHashCode() * 31);
		}

		public override string ToString()
		{
			return "day " + Seconds(Day) + ", night " + Seconds(Night)
				+ ", weather " + Seconds(Weather) + ", wind " + Seconds(Wind);
		}

		private static string Seconds(double value)
		{
			// Shortest is a minute, so for example 90 seconds shows as "1.5 min".
			return value > 0 ? (value / Shortest).ToString("0.##", CultureInfo.InvariantCulture) + " min"
				: "the game's own";
		}
	}
}
