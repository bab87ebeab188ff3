/*
 * Ties the Quick Fix parts into the host kit's module lifecycle: binding settings, resolving game
 * members, a per-frame update, and undo steps run when the module is switched off. The static
 * `current`, set by the constructor, lets the static helpers reach the host's log, on-state and
 * guard.
 */
using System;

namespace QuickFix
{
    // The Quick Fix module. Turning it off puts back the game's own repairs.
    internal sealed class Module : DrareVex.Kit.QoLModule
    {
        internal const string Guid = "modprojects.quickfix";
        internal const string Name = "Quick Fix";
        internal const string Version = "0.3.2";

        static Module current;

        internal Module()
        {
            // Holds the most recently constructed module; Log, IsOn and Guard read through it.
            current = this;
        }

        internal override string Id { get { return "QuickFix"; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }
        internal override bool OneSectionInBundle { get { return false; } }
        internal override string EnabledDescription
        {
            get { return "Turns the mod on or off. Off: the Grinding Wheel and Smith's Anvil do nothing and need a Forge near again, stations repair one item at a time, and the mod's own stone can't be crafted and repairs nothing (the stones you have stay, with their name); a repair running stops, costing nothing. On brings it all back."; }
        }
        internal override string SwitchedOffNote { get { return "Repairs work as in the game; the mod's own stones stay, but repair nothing."; } }
        internal override string UpdateTask { get { return "keeping the stone and the repairs near stations in step with the settings"; } }

        // The host's log, or null before the module has one.
        internal static BepInEx.Logging.ManualLogSource Log
        {
            get { return current != null && current.Host != null ? current.Host.Log : null; }
        }

        // Whether the mod currently does anything at all.
        internal static bool IsOn
        {
            get { return current != null && current.Host != null && current.Host.IsOn; }
        }

        internal override bool KeepPatchesAfterError { get { return true; } }

        internal static void Guard(string task, Action work)
        {
            // Unlike Log and IsOn, this checks neither current nor Host, so it needs the module
            // constructed and hosted first.
            current.Host.Guard(task, work);
        }

        internal override void BindSettings(DrareVex.Kit.ModuleSettings settings)
        {
            OwnStone.Register();
            Settings.Bind(settings);
        }

        // The game's code and the optional helpers the module relies on; whatever is missing is
        // reported.
        internal override void Resolve(System.Collections.Generic.List<string> missing, System.Collections.Generic.List<string> missingOptional)
        {
            GameHooks.Resolve(missing, missingOptional);
            // ManagerLink.Rebuild yields null when the Jotunn lookup throws, and Folds.Tick then
            // never calls a rebuild.
            Folds.RebuildList = ManagerLink.Rebuild();
            DrareVex.ListPicker.Lists.Resolve(missingOptional);
        }

        internal override void Update()
        {
            // Folds.Tick runs whether or not the mod is on, so folding keeps working while it is
            // off.
            Folds.Tick();
            // Read once, so all four followers see the same on-state in this frame.
            bool on = IsOn;
            OwnStone.Follow(on);
            StoneWear.Follow(on);
            StoneRepair.Watch(on);
            Stations.Tick(on);
        }

        internal override System.Collections.Generic.IEnumerable<System.Action> UndoSteps
        {
            get
            {
                // StoneRepair.Stop comes first; it only calls End, so a repair in progress ends
                // without mending or paying before the other steps run.
                return new System.Action[] { StoneRepair.Stop, StoneWear.PutBack, OwnStone.Withdraw, Stations.Forget };
            }
        }
    }
}
