using System;
using System.Diagnostics;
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
        private static bool ownConfig;

        internal static QoLPack Plugin => plugin ??= Start(null);

        /// <summary>
        /// Starts the pack as the loader does: the other mods installed beside it first, then <paramref name="before"/>
        /// (mods a test installs), with <paramref name="configFile"/> as the config file found at the start when given.
        /// </summary>
        internal static QoLPack Start(string configFile, params Type[] before)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "drarevex-tests-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"), "BepInEx");
            BepInEx.Logging.Logger.Echo = false;
            if (ownConfig = configFile != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Bundle.Guid + ".cfg"), configFile);
            }
            // Other mods installed beside the pack, loaded before it as the loader does.
            Chainloader.Start(typeof(ValheimEngineOptimizer.Plugin).Assembly);
            Chainloader.Start(typeof(XPortal.XPortalPlugin).Assembly);
            Chainloader.Start(typeof(CarturMapPins.MapPins).Assembly);
            Chainloader.Start(typeof(TimedTorchesStayLit.Plugin).Assembly);
            foreach (Type mod in before) Chainloader.Start(mod.Assembly);
            return plugin = (QoLPack)Chainloader.Start(typeof(QoLPack).Assembly).Single();
        }

        /// <summary>
        /// Runs <paramref name="body"/> (a method, or a lambda that captures nothing) in a game of its own: a new
        /// process, as a player starting the game with other mods or another config file, so the pack the other
        /// tests share stays as it was. The body starts the pack with <see cref="Start"/>; what it throws fails the test.
        /// </summary>
        internal static void InOwnGame(Action body)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { "exec", typeof(Pack).Assembly.Location, body.Method.MetadataToken.ToString() }) start.ArgumentList.Add(arg);
            using Process game = Process.Start(start);
            System.Threading.Tasks.Task<string> errors = game.StandardError.ReadToEndAsync();
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            if (game.ExitCode != 0) throw new Xunit.Sdk.XunitException("In its own game: " + errors.Result + output);
        }

        /// <summary>The own game's process: runs the body named by its token.</summary>
        private static int Main(string[] args)
        {
            MethodBase body = typeof(Pack).Module.ResolveMethod(int.Parse(args[0]));
            object target = body.IsStatic ? null : body.DeclaringType.GetField("<>9", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) ?? Activator.CreateInstance(body.DeclaringType, true);
            try
            {
                body.Invoke(target, null);
                return 0;
            }
            catch (TargetInvocationException error)
            {
                System.Console.Error.WriteLine(error.InnerException);
                return 1;
            }
        }

        internal static ConfigFile Config => Plugin.Config;

        /// <summary>
        /// Every setting of the pack back at its default (kept as read where the pack started with a config file of
        /// the test's), and a new world entered with a local player.
        /// </summary>
        internal static Player NewWorld()
        {
            _ = Plugin;
            Engine.Reset();
            Engine.FrameSeconds = 1f / 60f;
            if (!ownConfig) foreach (ConfigEntryBase entry in Config.Values) entry.BoxedValue = entry.DefaultValue;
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
