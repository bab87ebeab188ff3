using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace DrareVex.Kit
{
    /// <summary>
    /// Runs one module for the plug-in: binds its settings, starts it once its game parts are found, applies its
    /// patches, calls it every frame under a guard, puts things back when it is switched off, and stops it when it
    /// keeps failing.
    /// </summary>
    internal sealed class ModuleHost
    {
        /// <summary>This many failures, each within <see cref="ErrorWindow"/> seconds of the one before, stop the module.</summary>
        internal const int ErrorsToStop = 10;
        internal const double ErrorWindow = 60d;

        private readonly HashSet<string> toldTasks = new HashSet<string>();
        private Harmony harmony;
        private int errors;
        private DateTime lastError;
        private bool stopping;

        internal ModuleHost(QoLModule module)
        {
            Module = module;
            Log = Logger.CreateLogSource(module.DisplayName);
            module.Host = this;
        }

        internal QoLModule Module { get; }

        internal ManualLogSource Log { get; }

        internal ModuleSettings Settings { get; private set; }

        /// <summary>The module found its game parts and hasn't stopped after errors, whether it is switched on or off.</summary>
        internal bool Active { get; private set; }

        internal bool IsOn => Active && Settings != null && Settings.Enabled.Value;

        /// <summary>Binds Enabled, then the module's own settings, into the plug-in's one config file.</summary>
        internal void Bind(ConfigFile config)
        {
            Settings = new ModuleSettings(config, Module);
            Module.BindSettings(Settings);
            bool was = Settings.Enabled.Value;
            Settings.Enabled.SettingChanged += (sender, args) =>
            {
                bool now = Settings.Enabled.Value;
                if (was && !now && Active) Undo();
                was = now;
            };
        }

        /// <summary>Looks the module's game parts up and, with none missing, patches the game and starts the module.</summary>
        internal void Start(Assembly assembly)
        {
            List<string> missing = new List<string>(), missingOptional = new List<string>();
            try
            {
                Module.Resolve(missing, missingOptional);
            }
            catch (Exception error)
            {
                missing.Add("(looking the game's parts up failed: " + error.Message + ")");
                Log.LogError(error);
            }
            if (missing.Count > 0)
            {
                Log.LogWarning(Module.DisplayName + " is off. " + Module.DescribeMissing(missing));
                return;
            }
            foreach (string lost in missingOptional) Log.LogWarning("Not found, so left out: " + lost);
            try
            {
                harmony = new Harmony(Bundle.Guid + "." + Module.Id.ToLowerInvariant());
                string own = Module.GetType().Namespace;
                // Only the classes with Harmony's attributes: Harmony runs a method named Prepare on any class it is handed.
                foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
                    if ((type.Namespace == own || (type.Namespace ?? "").StartsWith(own + ".", StringComparison.Ordinal))
                        && type.IsDefined(typeof(HarmonyAttribute), false))
                        harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception error)
            {
                Log.LogError(Module.DisplayName + " is off: its changes to the game couldn't be made. " + Module.SwitchedOffNote + " " + error);
                harmony.UnpatchAll(harmony.Id);
                return;
            }
            Active = true;
            Log.LogInfo(Module.ReadyMessage);
        }

        internal void Update()
        {
            if (Active) Guard(Module.UpdateTask, Module.Update);
        }

        internal void LateUpdate()
        {
            if (Active) Guard(Module.LateUpdateTask, Module.LateUpdate);
        }

        /// <summary>
        /// Runs the work and logs anything it throws, never passing it on; failing too often in a row stops the module.
        /// </summary>
        internal void Guard(string task, Action work)
        {
            try
            {
                work();
            }
            catch (Exception error)
            {
                Failed(task, error);
            }
        }

        private void Failed(string task, Exception error)
        {
            // Each task's first failure is logged in full; the rest are counted, so a failure every frame
            // doesn't flood the log.
            if (toldTasks.Add(task)) Log.LogError("Error while " + task + ": " + error);
            DateTime now = DateTime.UtcNow;
            errors = errors > 0 && (now - lastError).TotalSeconds <= ErrorWindow ? errors + 1 : 1;
            lastError = now;
            if (errors < ErrorsToStop || stopping || !Active) return;
            Active = false;
            Log.LogWarning(Module.DisplayName + " stopped after repeated errors (the last while " + task + "). " + Module.SwitchedOffNote);
            Undo();
            if (!Module.KeepPatchesAfterError) harmony?.UnpatchAll(harmony.Id);
        }

        /// <summary>Runs every undo step in order, each on its own guard so one failing doesn't keep the rest from running.</summary>
        private void Undo()
        {
            stopping = true;
            try
            {
                foreach (Action step in Module.UndoSteps) Guard("putting things back", step);
            }
            finally
            {
                stopping = false;
            }
        }
    }
}
