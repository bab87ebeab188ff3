/*
 * Connects Spare Keys to the DrareVex Kit host as a module, giving its ids, descriptions and task
 * names. The host's calls are passed on: settings binding goes to Settings, resolving to Reach,
 * and each frame's Update and LateUpdate to Frames. The constructor keeps the instance in a static
 * field, so the static Log, IsOn and Guard can reach the host from any class. UndoSteps yields
 * four teardown actions in a fixed order.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Kit;

namespace SpareKeys
{
    /// <summary>
    /// Spare Keys as a DrareVex Kit module. Off closes the key map, the panels and
    /// the key hints at once, and forgets what was collected.
    /// </summary>
    internal sealed class Module: QoLModule
    {
        internal const string Guid = "obtetia.sparekeys";
        internal const string Name = "Spare Keys";
        internal const string Version = "0.7.0";

        private static Module current;
        /// <summary>
        /// Each construction replaces the stored instance, so the static members below speak for
        /// the most recently made module.
        /// </summary>
        internal Module() { current = this; }

        internal override string Id { get { return "SpareKeys"; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }

        internal override string EnabledDescription
        {
            get
            {
                return "Turns the mod on or off. Off closes the key map, the panels and the key hints at once, and its key does nothing; on brings them back. It only ever reads keys: it never changes the game's or another mod's settings.";
            }
        }

        internal override string SwitchedOffNote { get { return "Nothing else changes: it only ever showed keys."; } }
        internal override string UpdateTask { get { return "showing the key map"; } }

        /// <summary>
        /// Null when no module has been made or it has no host yet; IsOn is false in those same
        /// cases.
        /// </summary>
        internal static ManualLogSource Log { get { return current == null || current.Host == null ? null : current.Host.Log; } }
        internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }

        internal static void Guard(string task, Action work)
        {
            // With no module or no host, work is skipped entirely rather than run unguarded.
            if (current != null && current.Host != null) current.Host.Guard(task, work);
        }

        internal override void BindSettings(ModuleSettings settings)
        {
            Settings.Bind(settings);
        }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            // Only the optional list is passed on; nothing here adds to missing.
            Reach.Resolve(missingOptional);
        }

        internal override void Update()
        {
            Frames.Update();
        }

        internal override void LateUpdate()
        {
            Frames.LateUpdate();
        }

        internal override string LateUpdateTask { get { return "placing the key hints"; } }

        internal override IEnumerable<Action> UndoSteps
        {
            get
            {
                // The steps run in this order: the window and the panels close first, then the
                // hints and the collected data are forgotten.
                yield return KeyMapWindow.Close;
                yield return PickPanels.HideAll;
                yield return KeyHintsView.Forget;
                yield return Collector.Forget;
            }
        }
    }
}
