/*
 * Plugs the mod into the kit's QoLModule host. It binds settings, resolves settings and game
 * members in a fixed order, and routes the host's Update and LateUpdate to each part's per-frame
 * Tick. The static Log, IsOn and Guard go through the last constructed instance, so other classes
 * use them without holding a reference.
 */
using System;
using System.Collections.Generic;
using DrareVex.Kit;

namespace MapViewRules
{
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.mapviewrules";
        internal const string Name = "Map View Rules";
        internal const string Version = "0.3.2";

        /// <summary>
        /// The constructor sets this. Before that IsOn is false, and Log and Guard need it set.
        /// </summary>
        private static Module current;

        internal Module() { current = this; }
        internal override string Id { get { return "MapViewRules"; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }

        internal override string EnabledDescription { get { return "Turns the mod on or off. Off shows again at once every pin, name and friends' explored ground " +
                    "it hid, gives every pin its full size back and takes the zoom readout " +
                    "away; on applies the rules again."; } }
        internal override string SwitchedOffNote { get { return "The maps draw every pin as they do without the mod."; } }
        internal override string UpdateTask { get { return "following its settings"; } }
        internal override string LateUpdateTask { get { return "keeping the pins in step with the map, and hidden names and the friends' ground hidden"; } }
        internal override bool OneSectionInBundle { get { return false; } }
        /// <summary>
        /// UndoSteps are listed in this order: pins drawn back, redraw state released, readout
        /// removed, friends' fade restored.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps { get { return new Action[] { Drawing.RestoreAll, PinRedraws.Release, Readout.Remove, FriendsMap.Release }; } }

        internal static BepInEx.Logging.ManualLogSource Log { get { return current.Host.Log; } }
        /// <summary>
        /// This is false while there is no instance or no host.
        /// </summary>
        internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }
        internal static void Guard(string task, Action work) { current.Host.Guard(task, work); }

        internal override void BindSettings(ModuleSettings settings)
        {
            Settings.Bind(settings);
        }
        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            // Settings are carried over and moved overrides are applied before any game member is
            // looked up.
            Settings.CarryOverOnce();
            Settings.ApplyMovedOverrides();
            GameHooks.Resolve(missing, missingOptional);
            Cartur.Resolve(missingOptional);
            FriendsMap.Resolve(missingOptional);
            // Sorter gets the Players check as its test for pins by another player.
            Sorter.ByAnotherPlayer = Players.ByAnother;
            // The manager's own re-read of the settings list, so that opening a fold redraws it.
            Folds.RebuildList = ManagerLink.Rebuild();
        }
        internal override void Update()
        {
            // Update runs folds first, then drawing, then the readout.
            Folds.Tick();
            Drawing.Follow();
            Readout.Tick();
        }
        internal override void LateUpdate()
        {
            // LateUpdate runs pin redraws first, then drawing's end of frame, then the friends'
            // map fade.
            PinRedraws.Tick();
            Drawing.AfterFrame();
            FriendsMap.Tick();
        }
    }
}
