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
            // A module of one section keeps every setting there; another puts each part in "Module - Part"; the
            // settings every mod shares are bound once, in their own section, whichever module binds them first.
            Assert.Contains(Pack.Config.Keys, key => key.Section == "Hoarstone" && key.Key == "Enabled");
            Assert.Contains(Pack.Config.Keys, key => key.Section == "Hoarstone - Settlements");
            ConfigEntry<float> range = Pack.Setting<float>("Chests (every mod)", "Range");
            Assert.Equal("Chest range (meters)", ModuleSettings.HintsOf(range).DispName);
            range.Value = 500f;
            Assert.Equal(250f, range.Value);
            Assert.Equal(int.MaxValue, ModuleSettings.HintsOf(Pack.Setting<bool>("Hoarstone", "Enabled")).Order);

            // Switching Enabled off runs the module's undo: the sign goes and the module is off; on again, it's back.
            Pack.Setting<int>("AFK Raid Blocker", "AwayAfterMinutes").Value = 1;
            Engine.FrameSeconds = 0.5f;
            Engine.Seconds(61f);
            Assert.True(AFKRaidBlocker.Icon.Showing);
            Pack.Setting<bool>("AFK Raid Blocker", "Enabled").Value = false;
            Assert.False(AFKRaidBlocker.Icon.Showing);
            Assert.False(afk.IsOn);
            Assert.True(afk.Active);
            Engine.Seconds(2f);
            Assert.False(AFKRaidBlocker.Icon.Showing);
            Pack.Setting<bool>("AFK Raid Blocker", "Enabled").Value = true;
            Engine.Seconds(61f);
            Assert.True(afk.IsOn);
            Assert.True(AFKRaidBlocker.Icon.Showing);
        }

        [Fact]
        public void AnOldDefaultInTheFileMovesOnceForEachStepTheFileHasntHad()
        {
            Pack.InOwnGame(() =>
            {
                // Map View Rules' redraw was 2 before its step 2; AFK Raid Blocker's chairs were off before its step 1.
                Pack.Start("[Map View Rules]\nPinRedrawPixels = 2\nSettingsStep = 1\n\n"
                    + "[AFK Raid Blocker]\nChairsCount = false\nSettingsStep = 1\n");
                Assert.Equal(4f, Pack.Setting<float>("Map View Rules", "PinRedrawPixels").Value);
                Assert.Equal(2, Pack.Setting<int>("Map View Rules", "SettingsStep").Value);
                // The file had AFK Raid Blocker's step already: the player's own choice stays.
                Assert.False(Pack.Setting<bool>("AFK Raid Blocker", "ChairsCount").Value);
                Assert.Contains("PinRedrawPixels = 4", File.ReadAllText(Pack.Config.ConfigFilePath));
            });
        }

        [Fact]
        public void AModuleWhosePartsArentThereStaysOffAndSaysWhy()
        {
            Pack.InOwnGame(() =>
            {
                // The pack installed alone: XPortal Map Picker has no XPortal to add to.
                Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "drarevex-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
                BepInEx.Logging.Logger.Echo = false;
                Chainloader.Start(typeof(QoLPack).Assembly);
                Assert.Contains("[Warning:XPortal Map Picker] XPortal Map Picker is off. It adds to XPortal, which isn't installed.", Pack.LogSince(0));
                Assert.DoesNotContain("[Info:XPortal Map Picker] XPortal Map Picker", Pack.LogSince(0));
                Assert.Contains("[Info:Z-Fighter] Z-Fighter", Pack.LogSince(0));
                Assert.Contains("[XPortal Map Picker]", File.ReadAllText(Path.Combine(Paths.ConfigPath, Bundle.Guid + ".cfg")));
            });
        }

        [Fact]
        public void TheSettingsWindowListsTheModulesAToZThenTheSharedSettings()
        {
            Pack.NewWorld();
            // The window lists the settings in the order the config file holds them.
            List<string> sections = Pack.Config.Keys.Select(key => key.Section).Distinct().ToList();
            int shared = sections.FindIndex(section => section.EndsWith("(every mod)", StringComparison.Ordinal));
            List<string> modules = sections.Take(shared).Select(section => section.Split(" - ")[0]).ToList();
            Assert.Equal("Add to Cart", sections[0]);
            Assert.Equal(modules.OrderBy(name => name, StringComparer.OrdinalIgnoreCase), modules);
            Assert.Contains("Z-Fighter", modules);
            Assert.All(sections.Skip(shared), section => Assert.EndsWith("(every mod)", section));
            Assert.Equal(sections.Skip(shared).OrderBy(name => name, StringComparer.OrdinalIgnoreCase), sections.Skip(shared));
        }
    }
}
