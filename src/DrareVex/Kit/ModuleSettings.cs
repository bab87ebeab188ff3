using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace DrareVex.Kit
{
    /// <summary>
    /// One module's view of the pack's one config file: binds its settings into its own section (or sections),
    /// moves saved values off defaults that have since changed, and binds the shared sections every mod uses.
    /// </summary>
    internal sealed class ModuleSettings
    {
        /// <summary>Above every order a module gives, so Enabled heads the module's list.</summary>
        internal const int EnabledOrder = int.MaxValue;
        /// <summary>The hidden entry that records the last default move the file has had; not "SettingsVersion", which a module binds itself.</summary>
        internal const string StepKey = "SettingsStep";

        private readonly ConfigFile config;
        private readonly QoLModule module;
        private readonly ConfigEntry<int> step;
        /// <summary>The step the file had before this run, so every move above it is made once.</summary>
        private readonly int fileStep;

        internal ModuleSettings(ConfigFile config, QoLModule module)
        {
            this.config = config;
            this.module = module;
            IsNewToFile = !InFile(config, new ConfigDefinition(SectionOf("General"), "Enabled"));
            Enabled = Bind("General", "Enabled", module.EnabledByDefault, "Enabled", EnabledOrder, module.EnabledDescription);
            step = Bind("General", StepKey, 0, "Settings step", 0, "The last change of defaults this file has had. Kept by the pack.");
            HintsOf(step).Browsable = false;
            fileStep = step.Value;
        }

        /// <summary>The module's On/Off setting, bound by the kit.</summary>
        internal ConfigEntry<bool> Enabled { get; }

        /// <summary>True when the module's settings weren't in the file before this run.</summary>
        internal bool IsNewToFile { get; }

        /// <summary>The section a part of the module's settings goes in: the module's own, or "Module - Part".</summary>
        internal string SectionOf(string part)
            => module.OneSectionInBundle || part == "General" ? module.DisplayName : module.DisplayName + " - " + part;

        internal ConfigEntry<T> Bind<T>(string part, string key, T defaultValue, string displayName, int order, string description,
            AcceptableValueBase acceptableValues = null, Action<ConfigEntryBase> drawer = null)
            => BindShared(SectionOf(part), key, defaultValue, displayName, order, description, acceptableValues, drawer);

        /// <summary>Binds into a section named as given; a setting already bound there is handed back as it is.</summary>
        internal ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string displayName, int order, string description,
            AcceptableValueBase acceptableValues = null, Action<ConfigEntryBase> drawer = null)
        {
            ConfigurationManagerAttributes hints = new ConfigurationManagerAttributes { DispName = displayName, Order = order, CustomDrawer = drawer };
            return config.Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, acceptableValues, hints));
        }

        /// <summary>
        /// Moves a saved value that is still the older default <paramref name="oldDefault"/> to the current default,
        /// once: <paramref name="since"/> is the step of that move, so it must not be reused for a different change.
        /// </summary>
        /// <returns>Whether the value was moved.</returns>
        internal bool MovedDefault<T>(ConfigEntry<T> entry, T oldDefault, int since = 1)
        {
            if (since > step.Value) step.Value = since;
            if (since <= fileStep || entry == null || !EqualityComparer<T>.Default.Equals(entry.Value, oldDefault)
                || EqualityComparer<T>.Default.Equals(oldDefault, (T)entry.DefaultValue))
                return false;
            entry.Value = (T)entry.DefaultValue;
            return true;
        }

        /// <summary>The hints the kit put on a setting, or null where the setting has none.</summary>
        internal static ConfigurationManagerAttributes HintsOf(ConfigEntryBase entry)
            => entry?.Description?.Tags?.OfType<ConfigurationManagerAttributes>().FirstOrDefault();

        private static bool InFile(ConfigFile config, ConfigDefinition definition)
        {
            if (config.ContainsKey(definition)) return true;
            PropertyInfo orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return orphaned?.GetValue(config) is Dictionary<ConfigDefinition, string> unbound && unbound.ContainsKey(definition);
        }
    }
}
