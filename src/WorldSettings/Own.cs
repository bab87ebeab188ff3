/*
 * Own turns the user's settings into the cycle a hosted world follows and serves. Settled takes
 * the first value at once and adopts later changes only after they stay unchanged for
 * SettleSeconds. Wanted returns nothing unless this game serves and answers here, and it zeroes
 * day and night until DayCycle.SkipReady. AnswerCycle is what joining players get, and Line and
 * Describe build the status text for the settings panel.
 */
using DrareVex.DayCycle;
using DrareVex.Serving;
using System;

namespace WorldSettings {
	/// What the user asked for by hand, settled for a second before it's announced, so the day doesn't turn over with each tick.
	internal static class Own {
		internal const float SettleSeconds = 1f;
		private static Cycle settled;
		private static Cycle pending;
		private static float pendingSince;

		internal static bool Serving { get { return Module.IsOn && ServerHalves.OwnWorld && !ServerHalves.KitHere; } }
		internal static Cycle Wanted() {
			// Clearing settled means a return to serving takes the settings at once.
			if (!Serving || !HostPack.AnswersHere) {
				settled = null;
				return null;
			}
			Cycle cycle = Settled();
			// The day and night stay the game's until a sleep can follow them; the weather and wind the player sets are followed either way.
			return DayCycle.SkipReady ? cycle : new Cycle(0, 0, cycle.Weather, cycle.Wind);
		}
		internal static void Forget() { settled = null; }
		// Already holding a value, so this is a change being settled rather than the day being set the first time.
		internal static bool Settling { get { return settled != null && !Settings.OwnCycle().Equals(settled); } }
		private static Cycle Settled() {
			Cycle cycle = Settings.OwnCycle();
			float now = UnityEngine.Time.realtimeSinceStartup;
			// Example: the day is changed to 30 minutes at 10 s; at 10.5 s it is still pending,
			// and at 11 s it is settled. Another change at 10.7 s restarts the wait from then.
			if (settled == null) {
				settled = cycle;
				pending = cycle;
				pendingSince = now;
			} else if (!cycle.Equals(pending)) {
				pending = cycle;
				pendingSince = now;
			} else if (!pending.Equals(settled) && now - pendingSince >= SettleSeconds) {
				settled = pending;
			}
			return settled;
		}
		internal static Cycle AnswerCycle() {
			Cycle cycle = Wanted() ?? Cycle.GameOwn;
			// Checked after Wanted, so Wanted's clearing of settled still runs while DayCycle
			// isn't ready.
			if (!DayCycle.Ready) return Cycle.GameOwn;
			// When the day is changed and DayCycle reports a night, the served day and night are
			// DayCycle's own values rather than the settled ones.
			if (cycle.ChangesDay && DayCycle.Night > 0) return new Cycle(DayCycle.Day, DayCycle.Night, cycle.Weather, cycle.Wind);
			return cycle;
		}
		internal static string Line() {
			if (!Module.Running) return "Not running (the game's log says why): the day, night, weather and wind are the game's own everywhere.";
			if (!Module.IsOn) return "Switched off: the day, night, weather and wind are the game's own everywhere.";
			switch (Where.Now(Module.ServerModule)) {
				case Place.NoWorld: return "In a world, this says whose day you follow there: in a world your own game runs (alone, or the game's Start Server) \"Your own world\" below, and on someone else's server that server's.";
				case Place.Own: {
					Cycle asked = Wanted() ?? Cycle.GameOwn;
					// Split means the settings ask for a new day or night but DayCycle.SkipReady
					// is false, so Wanted has zeroed them.
					bool split = Settings.OwnCycle().ChangesDay && !DayCycle.SkipReady;
					string settling = Settling ? " A change applies once it has stood still for a second." : string.Empty;
					if (!asked.ChangesAnything) return (split ? "Your own world (your game runs it): the day and night stay the game's own here, since the game has changed and a sleep couldn't follow them; the weather and wind are the game's own too." : "Your own world (your game runs it): the day, night, weather and wind are the game's own; \"Your own world\" below changes them.") + settling;
					string splitNote = split ? " The day and night stay the game's own: the game has changed, and a sleep couldn't follow them." : string.Empty;
					return "Your own world (your game runs it): " + Describe(asked) + ", by \"Your own world\" below. Friends who join with the pack follow it." + splitNote + settling;
				}
				case Place.OwnUnheard: return "Your own world: the day, night, weather and wind stay the game's own, since another of the pack's mods installed on its own answers your friends' games here and they couldn't follow them. Install telsalix's QoL Pack in place of the separate mods.";
				case Place.OwnServerHalf: {
					// The verb agrees with ServerHalves.Are: "decides" after "is", "decide"
					// otherwise.
					string cause = "Your own world: " + ServerHalves.Names + " " + ServerHalves.Are + " in your game and decide" + (ServerHalves.Are == "is" ? "s" : string.Empty) + " here";
					return ServerHalves.Find("WorldSettingsServer.Module") != null ? cause + ": the day follows its World Settings (Server) (the game's own while that's off), not \"Your own world\" below." : cause + ", without World Settings (Server), so the day is the game's own (\"Your own world\" below waits).";
				}
				case Place.Asking: return "Asking this server whether it sets the day...";
				case Place.ServerRuns: {
					Cycle asked = FromServer.Cycle();
					return asked == null || !asked.ChangesAnything ? "This server keeps the game's own day, and so does your sky." : "This server sets the day: your sky follows it (" + Describe(asked) + ").";
				}
				case Place.ServerWithout: return "This server doesn't set the day (it's off or missing there): the day here is the game's own.";
				default: return "This server doesn't set the day (no answer from telsalix's Server-Side QoL Pack): the day here is the game's own.";
			}
		}
		internal static string Describe(Cycle cycle) {
			System.Collections.Generic.List<string> set = new System.Collections.Generic.List<string>();
			System.Collections.Generic.List<string> game = new System.Collections.Generic.List<string>();
			(cycle.Day > 0 ? set : game).Add(cycle.Day > 0 ? "a day of " + Minutes(cycle.Day) : "the day");
			(cycle.Night > 0 ? set : game).Add(cycle.Night > 0 ? "a night of " + Minutes(cycle.Night) : "the night");
			(cycle.Weather > 0 ? set : game).Add(cycle.Weather > 0 ? "each weather " + Minutes(cycle.Weather) : "the weather");
			(cycle.Wind > 0 ? set : game).Add(cycle.Wind > 0 ? "the wind holding " + Minutes(cycle.Wind) : "the wind");
			// Example: a day of 1800 s, wind of 600 s and the rest 0 give "a day of 30 min and the
			// wind holding 10 min; the night and the weather the game's own".
			string text = Join(set);
			if (game.Count > 0) text += "; " + Join(game) + " the game's own";
			return text;
		}
		private static string Join(System.Collections.Generic.List<string> parts) {
			// Two or more parts join as "a, b and c"; one part is returned as it is, and none
			// gives an empty string.
			return parts.Count > 1 ? string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1] : string.Concat(parts.ToArray());
		}
		/// <summary>
		/// At most one decimal, written with a point: 666 s gives "11.1 min" and 600 s gives "10
		/// min".
		/// </summary>
		private static string Minutes(double seconds) { return (seconds / 60).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " min"; }
	}
}
