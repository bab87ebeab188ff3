/*
 * Settings binds four minute values under General: day and night from 0 to 1440, weather and wind
 * from 0 to 600, each description ending with the same own-world note. OwnCycle hands them to the
 * rest of the code as one Cycle in seconds, so a 30-minute day with the rest at 0 becomes
 * Cycle(1800, 0, 0, 0).
 */
using BepInEx.Configuration;
using DrareVex.DayCycle;
using DrareVex.Kit;

namespace WorldSettings {
	/// What the user asks for when nothing's served: the day's separate from the night's, the weathers', and the wind's, and any of them set to 0 is left to the game.
	internal static class Settings {
		/// <summary>
		/// Appended to every description, so each option says where it applies.
		/// </summary>
		private const string OwnNote = " Only in a world your own game runs (playing alone, or the game's Start Server). On someone else's server, that server's day decides; with telsalix's Server-Side QoL Pack also in your game, its World Settings (Server) decides instead.";
		internal static ConfigEntry<float> OwnDay { get; private set; }
		internal static ConfigEntry<float> OwnNight { get; private set; }
		internal static ConfigEntry<float> OwnWeather { get; private set; }
		internal static ConfigEntry<float> OwnWind { get; private set; }

		internal static void Bind(ModuleSettings settings) {
			// The range is passed to the configuration system, which clamps values outside 0 to
			// 1440.
			OwnDay = settings.Bind("General", "OwnDayMinutes", 0f, "Your own world: length of the day", 40, "Minutes from sunrise to sunset. 0 keeps the game's own (21 minutes). Friends who join with telsalix's QoL Pack see it too; friends without it keep the game's own sky, out of step with your sleep. When it changes, the day number and the time of day move too: the day number is the world's age in days." + OwnNote, new AcceptableValueRange<float>(0f, 1440f));
			OwnNight = settings.Bind("General", "OwnNightMinutes", 0f, "Your own world: length of the night", 30, "Minutes from sunset to sunrise. 0 keeps the game's own (9 minutes). As the day: friends with the pack see it, and a sleep still skips to the next morning." + OwnNote, new AcceptableValueRange<float>(0f, 1440f));
			OwnWeather = settings.Bind("General", "OwnWeatherMinutes", 0f, "Your own world: how long each weather lasts", 20, "Minutes each weather lasts before the next is picked. 0 keeps the game's own (11.1 minutes). Friends with the pack follow it; friends without it see the game's own weather." + OwnNote, new AcceptableValueRange<float>(0f, 600f));
			OwnWind = settings.Bind("General", "OwnWindMinutes", 0f, "Your own world: how long the wind holds", 10, "Minutes the wind's slowest change takes; its quicker turns follow in step. 0 keeps the game's own (16.7 minutes). Friends with the pack follow it; friends without it feel the game's own wind." + OwnNote, new AcceptableValueRange<float>(0f, 600f));
		}
		// The minutes as seconds, 0 left where it is; each stands alone.
		internal static Cycle OwnCycle() { return new Cycle(OwnDay.Value * 60d, OwnNight.Value * 60d, OwnWeather.Value * 60d, OwnWind.Value * 60d); }
	}
}
