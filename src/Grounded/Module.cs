using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrareVex.Kit;
using UnityEngine;

namespace Grounded
{
    /// <summary>
    /// Puts flat rugs on the built floor again: while the key works, a piece's placement is
    /// taken down to the floor under it instead of where the game's grid puts it.
    /// </summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.grounded";
        internal const string Name = "Grounded";
        internal const string Version = "0.2.3";

        private static Module? current;

        internal Module()
        {
            current = this;
        }

        internal override string Id => Name;
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;

        internal override string EnabledDescription =>
            "Turns the mod on or off. Off gives the game's own placement back at once; on, rugs lie on the floor again while the key works.";
        internal override string SwitchedOffNote => "Pieces are placed as the game places them.";
        internal override string UpdateTask => "following the key";

        /// <summary>
        /// Only valid once a Module has been built and given its Host.
        /// </summary>
        internal static ManualLogSource Log => current!.Host.Log;

        /// <summary>Whether the module counts for this frame - the settings holder's answer.</summary>
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

        /// <summary>Runs a job, logs whatever it throws with its task - the settings holder's guard.</summary>
        internal static void Guard(string task, Action work)
        {
            current!.Host.Guard(task, work);
        }

        internal override void BindSettings(ModuleSettings settings)
        {
            Settings.Bind(settings);
        }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            GameHooks.Resolve(missing, missingOptional);
            DrareVex.ListPicker.Lists.Resolve(missingOptional);
        }

        internal override void Update()
        {
            // When the module is off, the key's state is dropped every frame, so switching it back
            // on begins idle.
            if (IsOn) KeyState.Update();
            else KeyState.Reset();
        }

        /// <summary>
        /// Drops the key's state and what the placement remembered, so the next world begins idle.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps => new Action[] { KeyState.Reset, Drawn.Forget, Placement.Forget };
    }
}
