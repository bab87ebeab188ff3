using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class KitTests
    {
        /// <summary>A module made by a test, to run the kit's rules on.</summary>
        private sealed class TestModule : QoLModule
        {
            internal readonly List<string> Missing = new List<string>();
            internal Action OnUpdate = () => { };
            internal int Undone;
            internal ConfigEntry<int> Count;
            internal override string Id => "TestModule";
            internal override string DisplayName => "Test Module";
            internal override string ModuleVersion => "1.0.0";
            internal override string SingleGuid => "tests.testmodule";
            internal override string EnabledDescription => "On or off.";
            internal override string SwitchedOffNote => "Nothing changes.";
            internal override void BindSettings(ModuleSettings settings) => Count = settings.Bind("General", "Count", 3, "Count", 1, "How many.");
            internal override void Resolve(List<string> missing, List<string> missingOptional) => missing.AddRange(Missing);
            internal override void Update() => OnUpdate();
            internal override IEnumerable<Action> UndoSteps => new Action[] { () => Undone++ };
        }

        private static string NewConfigPath() => Path.Combine(Path.GetTempPath(), "drarevex-kit-" + Guid.NewGuid().ToString("N"), "test.cfg");

        [Fact]
        public void ThePlugInStartsEveryModuleWithItsSettingsInTheConfigFile()
        {
            Pack.NewWorld();
            Assert.Same(Pack.Plugin, Chainloader.PluginInfos[Bundle.Guid].Instance);
            ModuleHost afk = Pack.Host("AFK Raid Blocker");
            Assert.True(afk.Active);
            Assert.True(afk.IsOn);
            string file = File.ReadAllText(Pack.Config.ConfigFilePath);
            Assert.Contains("[AFK Raid Blocker]", file);
            Assert.Contains("AwayAfterMinutes = 5", file);

            // Switching Enabled off runs the module's undo: the sign goes and the module is off.
            Pack.Setting<int>("AFK Raid Blocker", "AwayAfterMinutes").Value = 1;
            Engine.FrameSeconds = 0.5f;
            Engine.Seconds(61f);
            Assert.True(AFKRaidBlocker.Icon.Showing);
            Pack.Setting<bool>("AFK Raid Blocker", "Enabled").Value = false;
            Assert.False(AFKRaidBlocker.Icon.Showing);
            Assert.False(afk.IsOn);
            Assert.True(afk.Active);
        }

        [Fact]
        public void MovedDefaultMovesAnOldDefaultOncePerStep()
        {
            string path = NewConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[Test Module]\nEnabled = true\nCount = 5\nSettingsStep = 1\n");
            TestModule module = new TestModule();
            ModuleSettings settings = new ModuleSettings(new ConfigFile(path, false), module);
            module.BindSettings(settings);
            Assert.False(settings.IsNewToFile);
            // Step 1 was made already, so a value still at the old default stays.
            Assert.False(settings.MovedDefault(module.Count, 5, 1));
            Assert.Equal(5, module.Count.Value);
            // Step 2 is new to this file: the old default moves to the current one, and the step is saved.
            Assert.True(settings.MovedDefault(module.Count, 5, 2));
            Assert.Equal(3, module.Count.Value);
            Assert.Contains("SettingsStep = 2", File.ReadAllText(path));

            // Read again, the same step doesn't move a value the player set back.
            module.Count.Value = 5;
            TestModule again = new TestModule();
            ModuleSettings reread = new ModuleSettings(new ConfigFile(path, false), again);
            again.BindSettings(reread);
            Assert.False(reread.MovedDefault(again.Count, 5, 2));
            Assert.Equal(5, again.Count.Value);
        }

        [Fact]
        public void BindSharedHandsBackTheEntryAlreadyBoundAndSectionsFollowTheModule()
        {
            ConfigFile file = new ConfigFile(NewConfigPath(), false);
            TestModule module = new TestModule();
            ModuleSettings one = new ModuleSettings(file, module);
            ModuleSettings two = new ModuleSettings(file, new TestModule());
            Assert.True(one.IsNewToFile);
            ConfigEntry<float> range = one.BindShared("Chests (every mod)", "Range", 20f, "Range", 30, "How far.");
            Assert.Same(range, two.BindShared("Chests (every mod)", "Range", 50f, "Range", 30, "How far."));
            Assert.Equal("Test Module", one.SectionOf("Far part"));
            Assert.Equal("Range", ModuleSettings.HintsOf(range).DispName);
            Assert.True(ModuleSettings.HintsOf(one.Enabled).Order > 999);
            // A range clamps what is set.
            ConfigEntry<int> ranged = one.Bind("General", "Ranged", 5, "Ranged", 1, "Within.", new AcceptableValueRange<int>(0, 10));
            ranged.Value = 50;
            Assert.Equal(10, ranged.Value);
        }

        [Fact]
        public void AMissingPartKeepsTheModuleOffAndRepeatedErrorsStopIt()
        {
            int mark = Pack.LogMark;
            TestModule broken = new TestModule();
            broken.Missing.Add("Game.Thing");
            ModuleHost off = new ModuleHost(broken);
            off.Bind(new ConfigFile(NewConfigPath(), false));
            off.Start(typeof(KitTests).Assembly);
            Assert.False(off.Active);
            Assert.Contains("Test Module is off. The game has changed, and these parts were not found: Game.Thing. Nothing changes.", Pack.LogSince(mark));

            TestModule failing = new TestModule { OnUpdate = () => throw new InvalidOperationException("boom") };
            ModuleHost host = new ModuleHost(failing);
            host.Bind(new ConfigFile(NewConfigPath(), false));
            host.Start(typeof(KitTests).Assembly);
            Assert.True(host.Active);
            for (int i = 1; i < ModuleHost.ErrorsToStop; i++) host.Update();
            Assert.True(host.Active);
            Assert.Equal(0, failing.Undone);
            host.Update();
            Assert.False(host.Active);
            Assert.Equal(1, failing.Undone);
            Assert.Contains("Error while updating: System.InvalidOperationException: boom", Pack.LogSince(mark));
        }

        [Fact]
        public void SettingsOrderListsModulesAToZThenSharedSettings()
        {
            var listed = new List<SettingsOrder.Listed>
            {
                new SettingsOrder.Listed { Section = "Chests (every mod)", Heading = "Chests (every mod)" },
                new SettingsOrder.Listed { Section = "Terraformer", Heading = "Terraformer" },
                new SettingsOrder.Listed { Section = "Map View Rules - Override - Boss", Heading = "Map View Rules" },
                new SettingsOrder.Listed { Section = "AFK Raid Blocker", Heading = "AFK Raid Blocker" },
                new SettingsOrder.Listed { Section = "Map View Rules", Heading = "Map View Rules" },
                new SettingsOrder.Listed { Section = "Apples (every mod)", Heading = "Apples (every mod)" },
            };
            int[] order = SettingsOrder.Arrange(listed, new[] { "Terraformer", "Map View Rules", "AFK Raid Blocker", "" });
            Assert.Equal(new[] { 3, 2, 4, 1, 5, 0 }, order);
        }
    }
}
