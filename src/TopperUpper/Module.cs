/*
 * Ties the feeding of lights and stations and the picking up of loose items into a shared module
 * host: its names and version, its config section, the game and chest hooks it resolves, the flags
 * it reports to the server pack, its per-frame work and the steps that undo it. The constructor
 * stores the instance in current, and the static Log, Guard and IsOn reach the host through it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Chests;
using DrareVex.Kit;
using UnityEngine;
using TopperUpper.Logic;

namespace TopperUpper
{
    /// <summary>The module that feeds lights and stations and picks up loose items.</summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.topperupper";
        internal const string Name = "Topper-Upper";
        internal const string Version = "0.8.2";

        /// <summary>
        /// Reports a chest range of 0 while Settings.Range is still null, before the settings are
        /// bound.
        /// </summary>
        internal static readonly ChestUser Chests = new ChestUser(
            "Topper-Upper",
            () => Log,
            Guard,
            () => IsOn,
            null,
            () => Settings.Range == null ? 0f : Settings.ChestRange,
            null,
            null);

        private static Module current;

        /// <summary>Runs work that must never take the game's own calls down with it.</summary>
        internal static void Guard(string task, Action work) { current.Host.Guard(task, work); }

        /// <summary>The loose items' per-frame work.</summary>
        private static void TickLooseItems()
        {
            TopperUpper.Loose.QuietRepeatAsk.Tick();
            TopperUpper.Loose.Pickup.Tick();
        }

        private static void ForgetLooseItems()
        {
            TopperUpper.Loose.Pickup.Forget();
            TopperUpper.Loose.QuietRepeatAsk.Forget();
        }

        /// <summary>
        /// Log and Guard read current and its Host without a null check, so they need a constructed
        /// module; Warn and IsOn check first and simply do nothing or report off.
        /// </summary>
        internal Module() { current = this; }

        internal override string Id { get { return "TopperUpper"; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }

        internal override bool OneSectionInBundle { get { return false; } }
        internal override string EnabledDescription { get { return "Turns the mod on or off. Off: nothing is fed, topped up or put away, and lights and stations work as in the game. On brings back each part switched on below: out of the box lights and fires, stations and loose items."; } }
        internal override string SwitchedOffNote { get { return "Lights and stations work as in the game."; } }
        internal override string UpdateTask { get { return "feeding lights and stations"; } }
        internal static ManualLogSource Log { get { return current.Host.Log; } }
        /// <summary>Logs a warning when there is a log to write it to.</summary>
        internal static void Warn(string text) { if (current != null && current.Host != null && current.Host.Log != null) current.Host.Log.LogWarning(text); }
        internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }

        /// <summary>Binds this module's config entries into its own section of the shared config file.</summary>
        internal override void BindSettings(ModuleSettings settings) { Settings.Bind(settings); }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            // Each part adds the hooks it can't find to missing (required) or missingOptional;
            // Rivals.Resolve takes neither list.
            ChestHooks.Resolve(missing, Chests);
            GameHooks.Resolve(missing, missingOptional);
            Rivals.Resolve();
            Loose.Pickup.Resolve(missingOptional);
            Winds.Resolve(missingOptional);
            Folds.RebuildList = ManagerLink.Rebuild();
            DrareVex.ListPicker.Lists.Resolve(missingOptional);
            TellTheServerPack();
        }

        /// <summary>What this mod says to the server about itself.</summary>
        private static void TellTheServerPack()
        {
            // Each flag is a lambda, so it is worked out when the server pack asks rather than
            // once here; the stations flag is false while a rival feeds, and the loose flag while
            // PickUpLoose is unbound or pickup is lost.
            ServerPack.Say("topperupper.on", () => CatchUpChoice.Flag(IsOn));
            ServerPack.Say("topperupper.stations", () => CatchUpChoice.Flag(IsOn && Settings.FeedStations.Value && !Rivals.Any));
            ServerPack.Say("topperupper.loose", () => CatchUpChoice.Flag(IsOn && Settings.PickUpLoose != null && Settings.PickUpLoose.Value && !Loose.Pickup.Lost));
            ServerPack.Say("topperupper.catchup", () => CatchUpChoice.Flag(IsOn && !CatchUps.Lost && Settings.FollowServerPack.Value));
        }

        /// <summary>
        /// Called by the host every frame; chest claims tick before the linking and feeding that
        /// read chests, and Links.Update runs before Loop.Tick, so a station whose links just
        /// changed has Due 0 when the look round runs.
        /// </summary>
        internal override void Update()
        {
            ChestClaims.Tick();
            Folds.Tick();
            Rivals.AtFirstTurn();
            Hello.Tick();
            PlayTime.Tick();
            Marks.Update();
            Links.Update();
            CatchUps.Tick();
            Cooking.Tick();
            Loop.Tick();
            Glow.Update();
            TickLooseItems();
        }

        /// <summary>
        /// Yielded one at a time in this order: feeding state first, then linking, glows, marks and
        /// chest holds, with the loose items last.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps
        {
            get
            {
                yield return Loop.Forget;
                yield return Links.Cancel;
                yield return Glow.PutOutAll;
                yield return Hello.Forget;
                yield return Marks.Forget;
                yield return ChestClaims.ReleaseHolds;
                yield return CatchUps.Forget;
                yield return Cooking.Forget;
                yield return UndoLooseItems;
            }
        }

        private static void UndoLooseItems() { ForgetLooseItems(); }
    }
}
