using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Kit;
using AddToCart.Menus;

namespace AddToCart
{
    /// <summary>
    /// The pack's module: the bars on the game's crafting window and build menus (narrowing, sorting, headings,
    /// a filter box and the stars), and the settings of what is undiscovered.
    /// </summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.addtocart";
        internal const string Name = "Add to Cart";
        internal const string Version = "0.1.0";

        private static Module current;

        /// <summary>The last module made is the one the static members below use.</summary>
        internal Module() => current = this;

        internal override string Id => "AddToCart";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override string EnabledDescription => "Turns the mod on or off. Off: the crafting window and the build menus"
            + " are the game's own again, at once.";
        internal override string SwitchedOffNote => "The crafting window and the build menus stay the game's own.";
        internal override string UpdateTask => "following the menus' settings";

        /// <summary>Reading this before a module has been made throws.</summary>
        internal static ManualLogSource Log => current.Host.Log;

        /// <summary>False until a module with a host exists, so patches do nothing before the mod is set up.</summary>
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

        /// <summary>Runs <paramref name="work"/> through the host's guard, which logs any error it throws.</summary>
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        /// <summary>Each bar's game parts are optional: a bar whose parts are missing leaves its menu the game's own.</summary>
        internal override void Resolve(List<string> missing, List<string> missingOptional) => MenuBars.Resolve(missingOptional);

        internal override void Update() => MenuBars.Tick();

        /// <summary>Hands both menus back to the game.</summary>
        internal override IEnumerable<Action> UndoSteps => new Action[]
        {
            MenuBars.Undo,
        };
    }
}
