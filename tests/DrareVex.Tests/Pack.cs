using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrareVex.Tests
{
    /// <summary>
    /// Starts the pack once per test run, as the loader does, and gives each test a fresh stand-in world.
    /// </summary>
    internal static class Pack
    {
        private static QoLPack plugin;

        internal static QoLPack Plugin
        {
            get
            {
                if (plugin != null) return plugin;
                Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "drarevex-tests-" + Environment.ProcessId, "BepInEx");
                if (Directory.Exists(Paths.BepInExRootPath)) Directory.Delete(Paths.BepInExRootPath, true);
                BepInEx.Logging.Logger.Echo = false;
                // Other mods installed beside the pack, loaded before it as the loader does.
                Chainloader.Start(typeof(ValheimEngineOptimizer.Plugin).Assembly);
                Chainloader.Start(typeof(XPortal.XPortalPlugin).Assembly);
                Chainloader.Start(typeof(CarturMapPins.MapPins).Assembly);
                Chainloader.Start(typeof(TimedTorchesStayLit.Plugin).Assembly);
                plugin = (QoLPack)Chainloader.Start(typeof(QoLPack).Assembly).Single();
                return plugin;
            }
        }

        internal static ConfigFile Config => Plugin.Config;

        /// <summary>Every setting of the pack back at its default, and a new world entered with a local player.</summary>
        internal static Player NewWorld()
        {
            _ = Plugin;
            Engine.Reset();
            Engine.FrameSeconds = 1f / 60f;
            foreach (ConfigEntryBase entry in Config.Values) entry.BoxedValue = entry.DefaultValue;
            Player player = StandInWorld.Enter();
            Engine.Frame();
            return player;
        }

        internal static ConfigEntry<T> Setting<T>(string section, string key)
            => Config.TryGetEntry(section, key, out ConfigEntry<T> entry) ? entry : throw new InvalidOperationException("no setting " + section + "/" + key);

        internal static ModuleHost Host(string displayName)
            => ((System.Collections.Generic.List<ModuleHost>)typeof(QoLPack).GetField("hosts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin))
                .Single(host => host.Module.DisplayName == displayName);

        /// <summary>The log lines written since <paramref name="from"/>.</summary>
        internal static string LogSince(int from)
        {
            lock (BepInEx.Logging.Logger.Lines) return string.Join("\n", BepInEx.Logging.Logger.Lines.Skip(from));
        }

        internal static int LogMark { get { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.Count; } }
    }
}
