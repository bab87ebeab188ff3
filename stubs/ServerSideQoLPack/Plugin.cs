// Stand-in for the pack's server half (telsalix's Server-Side QoL Pack), installed in a game that hosts its own world,
// what the pack reaches of it there: its plug-in, the kit's handshake type by which the pack knows a server half is in
// the game, Nap Time (Server)'s answers to Nap Time, read from its own config entries, and World Settings (Server)'s
// type, which World Settings only looks for. Its own naps, day and answers to friends' games aren't run.
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;

namespace ServerSideQoLPack
{
    [BepInPlugin("obtetia.serversideqolpack", "telsalix's Server-Side QoL Pack", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => NapTimeServer.Module.Bind(Config);
    }
}

namespace ServerSideQoLPack.Kit
{
    /// <summary>The type whose presence in a plug-in's assembly marks it as a server half.</summary>
    public static class Handshake
    {
    }
}

namespace NapTimeServer
{
    /// <summary>Nap Time (Server): the nap hours and the afternoon's rule the host's game naps by.</summary>
    public static class Module
    {
        private const string Section = "Nap Time (Server)";

        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> from;
        private static ConfigEntry<float> until;
        private static ConfigEntry<string> afternoon;

        internal static void Bind(ConfigFile config)
        {
            enabled = config.Bind(Section, "Enabled", true, "Naps in the worlds this game hosts.");
            from = config.Bind(Section, "NapFrom", 6f, "The hour of the sky from which everyone in bed may nap until sunset.");
            until = config.Bind(Section, "NapUntil", 18f, "The hour of the sky before which a nap may start.");
            afternoon = config.Bind(Section, "Afternoon", "picks", new ConfigDescription("What a sleep in the afternoon goes to: picks (each"
                + " player picks at the bed), sunset or morning.", new AcceptableValueList<string>("picks", "sunset", "morning")));
        }

        /// <summary>The answer under <paramref name="key"/> (from, until, afternoon), or null while it's off or for any other key.</summary>
        public static string HostAnswer(string key)
        {
            if (enabled == null || !enabled.Value) return null;
            switch (key)
            {
                case "from": return from.Value.ToString(CultureInfo.InvariantCulture);
                case "until": return until.Value.ToString(CultureInfo.InvariantCulture);
                case "afternoon": return afternoon.Value;
                default: return null;
            }
        }
    }
}

namespace WorldSettingsServer
{
    /// <summary>World Settings (Server), looked for by its name alone.</summary>
    public static class Module
    {
    }
}
