using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using DrareVex.Kit;

namespace AFKRaidBlocker
{
    /// <summary>
    /// The pack's module: watches whether you're away and, while you are, holds random raids off in the
    /// report your client sends to the server, shows the AFK sign, and marks your name for other players.
    /// </summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.afkraidblocker";
        internal const string Name = "AFK Raid Blocker";
        internal const string Version = "0.3.0";

        private static Module current;

        /// <summary>
        /// The last module made is the one the static members below use.
        /// </summary>
        internal Module() => current = this;

        internal override string Id => "AFKRaidBlocker";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override string EnabledDescription => "Turns the mod on or off. Off: raids come to you as usual at"
            + " once, whether you're away or not, and your away mark and AFK sign go. On: the minutes start"
            + " counting again from then.";
        internal override string SwitchedOffNote => "Raids come as they do without the mod.";
        internal override string UpdateTask => "watching whether you're away";

        /// <summary>
        /// Reading this before a module has been made throws.
        /// </summary>
        internal static ManualLogSource Log => current.Host.Log;

        /// <summary>
        /// False until a module with a host exists, so patches do nothing before the mod is set up.
        /// </summary>
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

        /// <summary>
        /// Runs <paramref name="work"/> through the host's guard, which logs any error it throws.
        /// </summary>
        internal static void Guard(string task, Action work)
            => current.Host.Guard(task, work);

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        internal override void Resolve(List<string> missing, List<string> missingOptional)
            => GameHooks.Resolve(missing, missingOptional);

        internal override void Update() => Away.Update();

        /// <summary>
        /// Puts back everything the mod changed: stops watching, then removes the sign.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps => new Action[]
        {
            Away.Stop,
            Icon.Remove,
        };
    }
}
