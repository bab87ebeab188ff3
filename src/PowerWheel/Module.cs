using System;
using System.Collections.Generic;
using DrareVex.Kit;

namespace PowerWheel
{
    // The mod's module in the shared frame: its identity, its texts, its
    // settings and hooks, its per-frame steps, and the undo steps that put
    // everything back when it is switched off.
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.powerwheel";
        internal const string Name = "PowerWheel";
        internal const string Version = "0.3.0";

        private static Module current;
        internal Module() { current = this; }

        internal override string Id { get { return Name; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }

        internal override string EnabledDescription
        {
            get
            {
                // Help text for the on switch.
                return "Turns the mod on or off. Off gives F back to the game at once: it uses your forsaken power as you press it, "
                    + "and a wheel of this mod's that is open closes.";
            }
        }

        internal override string SwitchedOffNote { get { return "F uses the forsaken power as in the game."; } }
        internal override string UpdateTask { get { return "following its switch"; } }
        internal override string LateUpdateTask { get { return "updating the wheel"; } }

        /// <summary>
        /// Run in order when the mod is switched off: the wheel closes first, then controls, panel
        /// and key state go back.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps
        {
            get
            {
                return new Action[]
                {
                    Wheel.CloseIfOurs, Controls.Restore, Looks.Hide, Keys.Reset,
                };
            }
        }

        // the shared frame's log, switch and exception guard
        internal static BepInEx.Logging.ManualLogSource Log { get { return current.Host.Log; } }
        /// <summary>
        /// False before the module exists or has a host, so patches that run early treat the mod as
        /// off.
        /// </summary>
        internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }

        internal static void Guard(string task, Action work) { current.Host.Guard(task, work); }

        internal override void BindSettings(ModuleSettings settings) { Settings.Bind(settings); }
        internal override void Resolve(List<string> missing, List<string> missingOptional) { GameHooks.Resolve(missing, missingOptional); }

        // follows the key, and puts everything back while the mod is off
        internal override void Update()
        {
            KeyLog.Follow();
            // The same undo steps run every frame while the mod is off, so they must be harmless
            // to repeat.
            if (!IsOn) { Wheel.CloseIfOurs(); Controls.Restore(); Looks.Hide(); Keys.Reset(); }
        }

        // checks that the Player.Update patch still runs, then updates the wheel
        internal override void LateUpdate()
        {
            // The patch check and the wheel run only while the mod is on.
            if (IsOn) { PatchCheck.LateTick(); Wheel.Tick(); }
        }
    }
}
