/*
 * Plugs the fix into a host that owns settings, logging and the on/off switch. The constructor
 * stores the instance in a static field so that the static Log, IsOn and Guard can reach its host
 * from patches. IsOn checks for a missing instance or host, but Log and Guard need both to exist.
 * Resolve collects the game hooks, Update hands each call to the tracker, and switching off runs
 * the undo steps.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Kit;

namespace ZFighter
{
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.zfighter";
        internal const string Name = "Z-Fighter";
        internal const string Version = "0.2.3";

        private static Module current;

        internal Module()
        {
            current = this;
        }

        internal override string Id { get { return "ZFighter"; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }

        internal override string EnabledDescription
        {
            get
            {
                return "Turns the fix on or off. On: where two building pieces are laid into each "
                    + "other, one of them is drawn a millimeter or so bigger on your screen, so their "
                    + "surfaces stop flickering where they overlap. Nothing moves where it's saved, "
                    + "and friends see their own game. Off: every piece is drawn as the game draws it, at once.";
            }
        }

        internal override string SwitchedOffNote { get { return "Every piece is drawn as the game draws it."; } }
        internal override string UpdateTask { get { return "keeping overlapping pieces apart"; } }

        internal static ManualLogSource Log { get { return current.Host.Log; } }
        /// <summary>
        /// Stays false until the constructor has run and a host is attached, so hooks can ask it at
        /// any time.
        /// </summary>
        internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }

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
            DrareVex.ListPicker.Lists.Resolve(missingOptional);
        }

        internal override void Update()
        {
            Tracker.Update();
        }

        internal override IEnumerable<Action> UndoSteps
        {
            // Listed in this order, so restoring the pieces runs before the tracker's record is
            // cleared.
            get { return new Action[] { Tracker.RestoreAll, Tracker.Clear }; }
        }
    }
}
