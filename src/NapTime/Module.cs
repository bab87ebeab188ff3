using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using DrareVex.Chests;
using DrareVex.Kit;
using DrareVex.Naps;
using DrareVex.Serving;
using UnityEngine;

namespace NapTime
{
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.naptime";
        internal const string Name = "Nap Time";
        internal const string Version = "0.3.3";

        internal Module() { current = this; }
        internal override string Id => "NapTime";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override string EnabledDescription => "Lets you lie down in your bed in the daytime: once everyone is in bed, the clock runs on to"
            + " sunset. On a server running Nap Time (Server), by that server's hours; in a world your own game runs (alone,"
            + " or the game's Start Server), by \"Your own world\" below. In the afternoon your bed's two keys pick a nap or"
            + " the game's sleep to the next morning (below). The line under this switch says which applies where you are."
            + " Anywhere else nothing changes. Off: your bed is the game's own at once.";
        internal override string SwitchedOffNote => "Your bed is the game's own.";
        internal override string UpdateTask => "following the server's naps";

        internal static ManualLogSource Log => current?.Host?.Log;
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;
        internal static bool Running => current != null && current.Host != null && current.Host.Active;

        /// <summary>
        /// Throws if no module was built yet; callers run only once the host exists.
        /// </summary>
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);
        internal static void Info(string message) { Log?.LogInfo(message); }
        internal static void Warn(string message) { Log?.LogWarning(message); }

        internal override void BindSettings(ModuleSettings settings)
        {
            Settings.Bind(settings);
            // The "Enabled" row says, as you switch it, whether naps answer here where you are (Own's line).
            var hints = ModuleSettings.HintsOf(settings.Enabled);
            // The hints are absent where the settings panel gives none; the row then draws as
            // usual.
            if (hints != null) hints.CustomDrawer = (entry) => Where.DrawSwitch(entry, Own.Line, Warn);
        }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            Beds.Resolve(missing);
            Beds.ResolveClock(missingOptional);
            // Naps in your own world run through the kit's nap skipper, with the rules, guard and messages from here;
            // what it needs that didn't resolve is listed as optional.
            NapSkip.Rules = Own.Rules;
            // The skipper takes these before Resolve so what it reports while resolving goes
            // through this module's guard and log.
            NapSkip.Guard = Guard;
            NapSkip.Say = Info;
            var missingTooling = new List<string>();
            NapSkip.Resolve(missingTooling);
            // Missing parts of the skipper leave naps in your own world off, not the whole module.
            if (missingTooling.Count > 0) missingOptional.Add("naps in your own world (" + string.Join(", ", missingTooling) + ")");
            // ...and the answer given to a friend who joins the game this client runs.
            HostPack.Serve(Server.ServerPlugin, Version, () => Own.Serving,
                (add) => Settings.OwnServed(NapSkip.NapTo).Write((key, number) => add(key, HostPack.Number(number)), add), Name);
        }

        internal override void Update()
        {
            // Order matters: the packs are read first, then the skipper, so Server.Tick sees this
            // frame's answers before beds act on them.
            ServerPack.Tick();
            HostPack.Tick();
            NapSkip.Watch();
            Server.Tick(Host.IsOn);
            Beds.TickPending();
            // Beds in use are only followed while the module is on; pending work still ticks so it
            // can finish.
            if (Host.IsOn) Beds.TickInBed();
            // The answer for a friend who joins this client's game follows its own rules; tell the pack when it changes.
            Served changed = Own.Serving ? Settings.OwnServed(NapSkip.NapTo) : null;
            // Relies on Served comparing by value; the pack is told only on a real change,
            // including going to or from null.
            if (!object.Equals(changed, answered)) { if (answered != null || changed != null) HostPack.Changed(); answered = changed; }
            // Switched off: the bed mark is cleared every frame, so nothing is left behind.
            if (!Host.IsOn) Beds.ClearMark();
        }

        private Served answered;

        // A module turned off marks no bed any more.
        internal override IEnumerable<Action> UndoSteps => new Action[] { Beds.ClearMark };

        private static Module current;
    }

    // Where naps take place in a world the player's own game runs: its rules - playing alone, or the game's Start Server.
    internal static class Own
    {
        private static string HoursOf(Served served) => "from " + NapRules.HourText(served.From) + " until " + NapRules.HourText(served.Until);

        // True where naps are in force here; a friend who joins this client's game is answered the same rules (HostPack).
        internal static bool Serving => Module.IsOn && ServerHalves.OwnWorld && !ServerHalves.KitHere
            && Settings.OwnWorld.Value && NapSkip.Ready;
        // The rules, or null where this game doesn't serve them.
        internal static Served Rules() => Serving ? Settings.OwnServed() : null;

        // The settings row under "Enabled": names the rules in force where this game is, or that there are none - then
        // why not.
        internal static string Line()
        {
            if (!Module.Running) return "Not running (the game's log says why): your bed is the game's own everywhere.";
            if (!Module.IsOn) return "Switched off: your bed is the game's own everywhere.";
            // The text must cover every Place; any value not listed falls to the last line.
            Place place = Where.Now(Server.ServerPlugin);
            switch (place)
            {
                case Place.NoWorld: return "In a world, this says whether you can nap there: in a world your own game runs (alone, or the game's Start Server)"
                    + " by \"Your own world\" below, and on someone else's server by that server.";
                case Place.Own: case Place.OwnUnheard: return OwnLine(place == Place.OwnUnheard);
                case Place.OwnServerHalf:
                    string halfOwn = "Your own world: " + ServerHalves.Names + " " + ServerHalves.Are + " in your game and decide"
                        + (ServerHalves.Are == "is" ? "s" : "") + " here";
                    // With a server half in this game, it decides: your own settings wait rather
                    // than apply.
                    if (ServerHalves.Find("NapTimeServer.Module") == null) return halfOwn
                        + ", without Nap Time (Server), so your bed is the game's own (\"Your own world\" below waits).";
                    var halfRules = Server.Now;
                    if (halfRules == null) return halfOwn
                        + ", with its Nap Time (Server) off, so your bed is the game's own (\"Your own world\" below waits).";
                    // A window that is there but allows no nap is named apart from one that's
                    // missing.
                    if (!CanNap(halfRules)) return halfOwn
                        + ": its Nap Time (Server)'s hours allow no nap, so your bed is the game's own (\"Your own world\" below waits).";
                    return halfOwn + ": its Nap Time (Server) runs the naps (" + HoursOf(halfRules) + ") by its own settings, not \"Your own world\" below.";
                case Place.Asking: return "Asking this server whether it runs naps...";
                case Place.ServerRuns:
                    var rules = Server.Now;
                    if (rules == null) return "This server runs naps: you can nap here.";
                    return CanNap(rules) ? "This server runs naps: you can nap here (" + HoursOf(rules) + ")."
                        : "This server runs naps, but its hours allow none: your bed is the game's own here.";
                case Place.ServerWithout: return "This server answers without naps, or with them off: your bed is the game's own here.";
                default: return "This server doesn't run naps (no answer from telsalix's Server-Side QoL Pack): your bed is the game's own here.";
            }
        }

        private static string OwnLine(bool unheard)
        {
            if (!Settings.OwnWorld.Value) return "Your own world (your game runs it): \"Naps in your own world\" below is off, so your bed is the game's own here.";
            if (!NapSkip.Ready) return "Your own world: the game has changed and a nap can't start here (the game's log says what's missing),"
                + " so your bed is the game's own.";
            // Same rule the bed uses, so this line never says you can nap where the bed won't.
            if (!CanNap(Settings.OwnServed())) return "Your own world: the hours and the afternoon below allow no nap, so your bed is the game's own here.";
            return "Your own world (your game runs it): you can nap here (" + HoursOf(Settings.OwnServed()) + "), by \"Your own world\" below."
                + (unheard ? " Friends who join can't lie down by day: another of the pack's mods installed on its own answers their games. Install telsalix's QoL Pack in place of the separate mods."
                    : " Friends who join with the pack can too.");
        }

        // A nap needs a window that ends after it starts; one that starts in the afternoon needs an afternoon that naps.
        internal static bool CanNap(Served served) => served.From < served.Until
            && !(served.From >= 12d && served.Afternoon == AfternoonRule.NextMorning);
    }

    // The server's nap rules, whichever of the two mods runs it: Nap Time (Server) on a server, the player's own settings
    // in a world this game serves, or a Nap Time (Server) running in this same game.
    internal static class Server
    {
        internal const string ServerPlugin = "NapTimeServer";

        private static Served now;
        internal static Served Now => now;

        // The plugins whose answers are asked where this game serves the world alongside them.
        private static readonly string[] ServerPlugins = { "obtetia.serversideqolpack", "obtetia.naptimeserver" };
        // The answers (key -> value) found in those plugins.
        private static readonly List<Func<string, string>> hostAnswers = new List<Func<string, string>>();
        private static object lookedOn;

        /// <summary>
        /// Re-read every frame; off means no rules at all, so the bed falls back to the game's.
        /// </summary>
        internal static void Tick(bool on) { now = on ? Find() : null; }

        private static Served Find()
        {
            var net = ZNet.instance;
            if (net == null) return null;
            // A client joining a server reads only the server pack's answer for Nap Time (Server).
            if (!net.IsServer())
            {
                if (!ServerPack.Runs(ServerPlugin)) return null;
                return Served.Read((key) => ServerPack.Value(ServerPlugin, key));
            }
            // A game serving its own world with no server half answers from the player's settings.
            if (!ServerHalves.KitHere)
            {
                if (!Own.Serving) return null;
                return Settings.OwnServed(NapSkip.NapTo);
            }
            // The game this client runs is serving the world with a server half beside it: ask that plugin's answers.
            var routed = ZRoutedRpc.instance;
            // The plugin lookup is redone only when the routed RPC instance changes, meaning a new
            // session.
            if (routed != lookedOn) { lookedOn = routed; LookForHost(); }
            foreach (var answer in hostAnswers)
            {
                // A plugin with no "from" answer runs no naps; the next one is asked.
                if (answer("from") == null) continue;
                return Served.Read(answer);
            }
            return null;
        }

        // Nap Time (Server)'s Module.HostAnswer, found by reflection in each of those plugins that runs here.
        private static void LookForHost()
        {
            hostAnswers.Clear();
            foreach (var guid in ServerPlugins)
            {
                Chainloader.PluginInfos.TryGetValue(guid, out var info);
                // A plugin not loaded here is skipped.
                if (info?.Instance is null) continue;
                var module = info.Instance.GetType().Assembly.GetType("NapTimeServer.Module", false);
                var method = module?.GetMethod("HostAnswer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public, null, new[] { typeof(string) }, null);
                if (method == null || method.ReturnType != typeof(string)) continue;
                // A failing call reads as no answer, so one broken plugin can't stop the frame.
                hostAnswers.Add((key) => { try { return method.Invoke(null, new object[] { key }) as string; } catch (System.Exception) { return null; } });
            }
            if (hostAnswers.Count > 0) Module.Info("This game serves the world: Nap Time follows Nap Time (Server) in this same game.");
        }
    }

    // What you decide about sleeping, in one place.
    internal static class Settings
    {
        internal static ConfigEntry<bool> AnyTime { get; private set; }
        internal static ConfigEntry<BedChoice> UseKeyAfternoon { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> NapKey { get; private set; }
        internal static ConfigEntry<BedChoice> NapKeyAfternoon { get; private set; }
        internal static ConfigEntry<bool> Messages { get; private set; }

        // The rules for a world your own game runs: the switch, the nap hours (in the sky's hours) and what the
        // afternoon means.
        internal static ConfigEntry<bool> OwnWorld { get; private set; }
        internal static ConfigEntry<float> OwnFrom { get; private set; }
        internal static ConfigEntry<float> OwnUntil { get; private set; }
        internal static ConfigEntry<AfternoonRule> OwnAfternoon { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            AnyTime = settings.Bind("General", "AnyTime", true, "Sleep any time", 55,
                "Where you can nap, your bed takes you at any hour, even right after you wake: by day a nap until dusk, in"
                + " the afternoon as the afternoon's rule and your keys below pick, in the evening a sleep to the morning."
                + " So you can nap as soon as you wake from the night, and sleep as soon as you wake from a nap. On"
                + " someone else's server, right after you wake your game waits for the server's clock: usually a second or"
                + " two, longer while the server saves the world. A press then lies you down as soon as it comes. A"
                + " morning outside the nap hours stays closed. Off: the game's own wait of 30 s after you wake (\"Can't"
                + " sleep at this time\").");
            UseKeyAfternoon = settings.Bind("General", "UseKeyAfternoon", BedChoice.SleepToMorning, "E in the afternoon", 50,
                "What lying down with the game's use key (E) does in the afternoon: SleepToMorning, as the game does (past the"
                + " night to the next morning), or NapUntilDusk. Only where the afternoon lets each player pick (a server's"
                + " Nap Time (Server), or \"Your own world: in the afternoon\" below; both do out of the box): everyone naps"
                + " until dusk only if everyone in bed chose the nap, else everyone sleeps to the morning. In the morning any"
                + " lie-down is a nap; at night, a sleep to the morning.");
            NapKey = settings.Bind("General", "NapKey", new KeyboardShortcut(KeyCode.E, new[] { KeyCode.LeftAlt }), "Second key at your bed", 40,
                "Lying down with this key does what \"Second key in the afternoon\" says. Hold its modifier as you press the use key. None: no second key.");
            NapKeyAfternoon = settings.Bind("General", "NapKeyAfternoon", BedChoice.NapUntilDusk, "Second key in the afternoon", 30,
                "What lying down with the second key does in the afternoon: NapUntilDusk, or SleepToMorning as the game does. Only"
                + " where the afternoon lets each player pick (a server's Nap Time (Server), or \"Your own world: in the afternoon\""
                + " below; both do out of the box): everyone naps until dusk only if everyone in bed chose the nap, else everyone"
                + " sleeps to the morning. In the morning any lie-down is a nap; at night, a sleep to the morning.");
            Messages = settings.Bind("General", "Messages", true, "Messages", 20,
                "A short line when you lie down for a nap, and \"Good evening\" in place of the game's \"Good morning\""
                + " when a nap ends at dusk.");

            OwnWorld = settings.Bind("General", "OwnWorldNaps", true, "Naps in your own world", 18,
                "When everyone is in bed in the daytime, the clock runs on to sunset and everyone wakes at dusk, by the three"
                + " settings below. Friends who join with the pack can lie down by day too; one without it can't, so a nap waits"
                + " for them as the night does. Off: your beds there are the game's own." + OwnNote);
            OwnFrom = settings.Bind("General", "OwnNapFrom", 6f, "Your own world: naps from", 16, "The time of day from which everyone in bed may nap until"
                + " sunset. In the sky's hours: 6 is sunrise, 12 noon and 18 sunset, whatever the length of the day and the night." + OwnNote,
                new AcceptableValueRange<float>(6f, 18f));
            OwnUntil = settings.Bind("General", "OwnNapUntil", 18f, "Your own world: naps until", 14, "The time of day before which a nap may start. A window"
                + " that ends where or before it starts allows no nap. In the sky's hours: 6 is sunrise, 12 noon and 18 sunset, whatever the length of the day and the"
                + " night." + OwnNote, new AcceptableValueRange<float>(6f, 18f));
            OwnAfternoon = settings.Bind("General", "OwnAfternoon", AfternoonRule.EachPlayerPicks, "Your own world: in the afternoon, a sleep goes to", 12,
                "From noon to sunset the game already lets everyone sleep, past the night to the next morning. EachPlayerPicks: each player picks at the bed"
                + " (E and the second key, as set above), and everyone naps until dusk only if everyone in bed chose the nap. Sunset: every sleep in the afternoon is a nap"
                + " until dusk. NextMorning: the game's own; only the morning naps." + OwnNote);
        }

        private const string PicksNote = " Only where the afternoon lets each player pick (a server's Nap Time (Server), or \"Your own world: in the afternoon\""
            + " below; both do out of the box): everyone naps until dusk only if everyone in bed chose the nap, else everyone sleeps to the morning. In the morning"
            + " any lie-down is a nap; at night, a sleep to the morning.";
        private const string OwnNote = " Only in a world your own game runs (playing alone, or the game's Start Server). On someone else's server, that server"
            + " decides; with telsalix's Server-Side QoL Pack also in your game, its Nap Time (Server) decides instead.";
        private const string HoursNote = " In the sky's hours: 6 is sunrise, 12 noon and 18 sunset, whatever the length of the day and the night.";

        // What your own rules answer with: the settings, and the time a running nap goes to.
        internal static Served OwnServed(double napTo = 0) => new Served(OwnFrom.Value, OwnUntil.Value, OwnAfternoon.Value, napTo);
    }

    // What a waking sleeper may lie down to: the game's own test, and the any-time setting's override of it.
    internal static class Waking
    {
        // Whether the any-time setting lets you sleep at this hour: in the afternoon yes, else inside the nap window.
        // Null where it can't tell (no rules, no hour, or before sunrise).
        internal static bool? AnyTime(double hour, Served served)
        {
            // No rules or a bad hour: null, so the caller falls back to the game's test.
            if (served == null || double.IsNaN(hour) || double.IsInfinity(hour)) return null;
            // Before sunrise the night rules apply, not the any-time rule.
            if (hour < 6d) return null;
            // The afternoon always lets you lie down; whether it's a nap is decided elsewhere.
            if (NapRules.IsAfternoon(hour)) return true;
            return NapRules.InWindow(hour, served.From, served.Until);
        }

        // Whether the bed may lie you down now: the game's own test where no rules apply; the any-time answer where the
        // clock is known and it has one; else the game's test or the nap rules' own opening.
        internal static bool CanSleep(bool gameSays, Served served, bool anyTime,
            bool clockKnown, double clockHour, double skyHour, double now, double wokeAt, double wait)
        {
            // No rules in force: the game decides alone.
            if (served == null) return gameSays;
            if (anyTime && clockKnown)
            {
                bool? fromClock = AnyTime(clockHour, served);
                // A known clock with an answer overrides the game's 30 s wait either way.
                if (fromClock != null) return fromClock.Value;
            }
            // Otherwise either the game or the rules' own opening may let you in.
            return gameSays || NapRules.BedOpens(skyHour, served, now, wokeAt, wait);
        }

        // True where the any-time setting applies but the clock isn't known yet and the bed alone wouldn't take you.
        internal static bool WaitsForClock(bool anyTime, bool served, bool clockKnown, bool bedSays) => anyTime && served && !clockKnown && !bedSays;

        // True where a sleeper gets up: by day, outside the nap window.
        internal static bool GetsUp(double hour, Served served)
            => served != null && hour >= 6d && hour < 18d && !NapRules.InWindow(hour, served.From, served.Until);
    }

    // Whether a clock reading from the server has been heard since waking, counted per ZNet world.
    internal static class Clock
    {
        internal static bool CanHear { get; set; }
        internal static void Heard() => heard++;
        // Waking starts the wait for a new reading.
        internal static void Woke(object net) { Track(net); woke = true; heardAtWake = heard; }
        /// <summary>
        /// The host owns the clock, so it's known at once. A client needs a reading heard after the
        /// last wake, or none since joining.
        /// </summary>
        internal static bool Known(object net, bool servesWorld) { Track(net); if (servesWorld) return true; return CanHear && (!woke || heard > heardAtWake); }

        private static void Track(object net)
        {
            // A new world resets the waking state; the counters keep counting, only the comparison
            // after a wake matters.
            if (!ReferenceEquals(net, world)) { world = net; woke = false; }
        }

        private static long heard, heardAtWake;
        private static bool woke;
        private static object world;
    }
}
