using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Kit;

namespace XPortalMapPicker
{
    /// <summary>
    /// The pack's module: adds to XPortal a Map button that picks a portal's destination on the map, shows the portals
    /// XPortal knows as pins on the map, and keeps XPortal's panel in front, with Enter and Escape for OK and Cancel.
    /// </summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.xportalmappicker";
        internal const string Name = "XPortal Map Picker";
        internal const string Version = "1.0.0";

        private static Module current;

        /// <summary>
        /// The last module made is the one the static members below use.
        /// </summary>
        internal Module() => current = this;

        internal override string Id => "XPortalMapPicker";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override string EnabledDescription => "Turns the mod on or off. On: XPortal's panel gets a Map button that"
            + " picks the destination on the map, the portals XPortal knows show as pins on the map, and the panel stays"
            + " in front of other windows, with Enter for OK and Escape for Cancel. Off: XPortal is as it is without this mod.";
        internal override string SwitchedOffNote => "XPortal works as it does without this mod.";
        internal override string UpdateTask => "keeping XPortal's panel in front and the portal pins up to date";
        internal override string LateUpdateTask => "showing a portal's name under the pointer";

        /// <summary>
        /// Without XPortal there is nothing to add to, which says more than a list of its missing parts.
        /// </summary>
        internal override string DescribeMissing(IList<string> missing)
            => XPortalHooks.Installed ? base.DescribeMissing(missing) : "It adds to XPortal, which isn't installed.";

        /// <summary>
        /// Reading this before a module has been made throws.
        /// </summary>
        internal static ManualLogSource Log => current.Host.Log;

        /// <summary>
        /// Runs <paramref name="work"/> through the host's guard, which logs any error it throws.
        /// </summary>
        internal static void Guard(string task, Action work)
            => current.Host.Guard(task, work);

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            XPortalHooks.Resolve(missing, missingOptional);
            GameHooks.Resolve(missing, missingOptional);
        }

        /// <summary>
        /// The panel goes first, so that on the frame Escape ends picking it isn't also taken as Cancel.
        /// </summary>
        internal override void Update()
        {
            PanelFront.Tick();
            PortalPins.Tick();
            PickMode.Tick();
        }

        internal override void LateUpdate() => PortalPins.AfterFrame();

        /// <summary>
        /// Puts back everything the mod changed: picking ends, the panel's priority goes back, the pins go.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps => new Action[]
        {
            PickMode.Stop,
            PanelFront.Restore,
            PortalPins.Remove,
            PortalPins.RemoveHover,
        };
    }
}
