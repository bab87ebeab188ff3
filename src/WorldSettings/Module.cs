/*
 * Module plugs World Settings into the host. BindSettings binds the options and draws the switch's
 * status line from Own.Line, and Resolve prepares DayCycle and serves the hosted cycle to joining
 * players. Each Update ticks both packs, picks the cycle DayCycle follows (none when switched off,
 * Own.Wanted when this game is the server, FromServer.Cycle otherwise) and tells HostPack when the
 * served cycle changes. Undoing hands the day back to the game by following null.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using DrareVex.Chests;
using DrareVex.DayCycle;
using DrareVex.Kit;
using DrareVex.Serving;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldSettings {
	/// Your own day, with the pack in view. Friends in the pack follow it; friends without it keep the game's, and a sleep can't follow.
	internal sealed class Module : QoLModule {
		/// <summary>
		/// Stored in current so the static Log, IsOn and Running reach this instance's host.
		/// </summary>
		internal Module() { current = this; }
		internal const string Guid = "modprojects.worldsettings";
		internal const string Name = "World Settings";
		internal const string Version = "0.2.5";
		internal const string ServerModule = "WorldSettingsServer";
		private static Module current;

		internal override string Id { get { return "WorldSettings"; } }
		internal override string DisplayName { get { return Name; } }
		internal override string ModuleVersion { get { return Version; } }
		internal override string SingleGuid { get { return Guid; } }
		internal override string EnabledDescription { get {
			return "On a server running World Settings (Server), your game follows the server's length of day and night, how long each weather lasts and how long the wind holds, so your sky and your bed match the server's. In a world your own game runs (alone, or the game's Start Server), \"Your own world\" below sets them, and friends who join with the pack follow it. The line under this switch says which applies where you are. Anywhere else nothing changes. Off: the game's own, at once.";
		} }
		internal override string SwitchedOffNote { get { return "The day, night, weather and wind are the game's own."; } }
		internal override string UpdateTask { get { return "following the server's day"; } }

		internal static ManualLogSource Log { get { return current?.Host?.Log; } }
		internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }
		internal static bool Running { get { return current != null && current.Host != null && current.Host.Active; } }
		private static void Say(string message) { Log?.LogInfo(message); }
		private static void Warn(string message) { Log?.LogWarning(message); }

		internal override void BindSettings(ModuleSettings settings) {
			Settings.Bind(settings);
			// Only this switch's panel line has the say; the rest of the settings stay as the file says them.
			ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(settings.Enabled);
			// The drawer builds the line anew on each draw and passes its warnings to Warn.
			if (hints != null) hints.CustomDrawer = (ConfigEntryBase entry) => Where.DrawSwitch(entry, () => Own.Line(), Warn);
		}

		internal override void Resolve(List<string> missing, List<string> missingOptional) {
			DayCycle.Resolve(missing);
			// Own.Serving is passed as the gate, and each key of the served cycle is written with
			// its seconds converted by HostPack.Number.
			HostPack.Serve(ServerModule, Version, () => Own.Serving,
				(Action<string, string> add) => Own.AnswerCycle().Write((string key, double seconds) => add(key, HostPack.Number(seconds))), Name);
		}

		internal override void Update() {
			ServerPack.Tick();
			HostPack.Tick();
			// Forgetting clears Own's settled cycle, so the next hosted world takes the settings
			// at once, without the one-second settle.
			ZNet world = ZNet.instance;
			// Outside a world this game runs, the settled day is forgotten for the next one.
			if (!Host.IsOn || world == null || !world.IsServer()) Own.Forget();
			DayCycle.Follow(!Host.IsOn ? null : world != null && world.IsServer() ? Own.Wanted() : FromServer.Cycle(), Say);
			Cycle answer = Own.Serving ? Own.AnswerCycle() : Cycle.GameOwn;
			// Changed is called only for a change after the first answer, since answered starts as
			// null.
			if (!answer.Equals(answered)) {
				if (answered != null) HostPack.Changed();
				answered = answer;
			}
		}
		internal override IEnumerable<System.Action> UndoSteps { get {
			yield return () => DayCycle.Follow(null, Say);
		} }
		/// <summary>
		/// The cycle last served, compared on each Update.
		/// </summary>
		private Cycle answered;
	}
}
