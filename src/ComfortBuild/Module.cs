using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Kit;

namespace ComfortBuild
{
    /// <summary>
    /// The pack's module: a Comfort tab in the build menu, comfort numbers on the pieces' pictures, the pieces that
    /// would add nothing where you stand grayed out, and a comfort line beside the build panel.
    /// </summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.comfortbuild";
        internal const string Name = "Comfort Build";
        internal const string Version = "0.1.0";

        private static Module current;

        /// <summary>The last module made is the one the static members below use.</summary>
        internal Module() => current = this;

        internal override string Id => "ComfortBuild";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override string EnabledDescription => "Turns the mod on or off. Off: the build menu is the game's own again,"
            + " without the Comfort tab, the numbers, the gray or the comfort line.";
        internal override string SwitchedOffNote => "The build menu is the game's own.";
        internal override string UpdateTask => "showing what gives comfort";

        /// <summary>Reading this before a module has been made throws.</summary>
        internal static ManualLogSource Log => current.Host.Log;

        /// <summary>False until a module with a host exists, so patches do nothing before the mod is set up.</summary>
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

        /// <summary>Runs <paramref name="work"/> through the host's guard, which logs any error it throws.</summary>
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        internal override void Resolve(List<string> missing, List<string> missingOptional) => Game.Resolve(missing, missingOptional);

        internal override void Update() => Menu.Tick();

        /// <summary>Hands the build menu back as the game has it.</summary>
        internal override IEnumerable<Action> UndoSteps => new Action[]
        {
            Menu.TakeOut,
            Badges.UndressAll,
            Line.Hide,
        };
    }
}
