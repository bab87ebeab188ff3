using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Kit;

namespace MenUI
{
    /// <summary>
    /// The screens module: the main menu (a panel too tall for the window is shrunk into it), the in-game menu the
    /// same way, the arrow keys reaching every button, and chests that open at their top row.
    /// </summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.menui";
        internal const string Name = "MenUI";
        internal const string Version = "0.2.0";

        private static Module current;

        internal Module()
        {
            current = this;
        }

        internal override string Id { get { return Name; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }
        internal override string EnabledDescription
        {
            get { return "Turns the mod on or off. On, a menu whose buttons reach past the bottom of the window is fitted back on screen (a menu that fits is left exactly as it is), and a chest's window opens at its top row. Off puts the menus back as the game and other mods made them, at once, and chests open as the game leaves them."; }
        }
        /// <summary>
        /// Kept in step with the closing sentence of the Enabled description.
        /// </summary>
        internal override string SwitchedOffNote { get { return "The menus look as the game and other mods make them, and chests open as the game leaves them."; } }
        internal override string LateUpdateTask { get { return "fitting the menus and opening chests at their top row"; } }

        internal static ManualLogSource Log
        {
            // Set in the constructor, so this and Guard assume the module has been built.
            get { return current.Host.Log; }
        }

        internal static bool IsOn
        {
            // Checked for null here, unlike Log and Guard, since it is read every frame, even
            // before the host is ready.
            get { return current != null && current.Host != null && current.Host.IsOn; }
        }

        internal static void Guard(string task, Action work)
        {
            current.Host.Guard(task, work);
        }

        internal override void BindSettings(ModuleSettings settings)
        {
            Settings.Bind(settings);
        }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            GameHooks.Resolve(missing, missingOptional);
        }

        internal override void LateUpdate()
        {
            // Called whether on or off, since off has to put things back, and both run in
            // LateUpdate, after the game's own updates this frame.
            MenuFit.AfterFrame(IsOn);       // the game's menu fit, the arrow keys
            ChestTop.AfterFrame(IsOn);      // the chest's window, at its top row, with the scroll bar at the top
        }

        /// <summary>
        /// Only the menus and arrow keys are walked back; chests need nothing put back.
        /// </summary>
        internal override System.Collections.Generic.IEnumerable<Action> UndoSteps { get { return MenuFit.UndoSteps; } }
    }
}
