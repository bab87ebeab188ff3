using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using DrareVex.Kit;
using UnityEngine;
using Folds = Terraformer.Folds;
using ManagerLink = Terraformer.ManagerLink;

namespace Hoarstone
{
    internal sealed class Module : DrareVex.Kit.QoLModule
    {
        internal const string Guid = "vallarelects.hoarstone";
        internal const string Name = "Hoarstone";
        internal const string Version = "0.3.1";

        // The running instance.
        private static Module current;

        /// <summary>
        /// The last instance built becomes the one every static member reads through.
        /// </summary>
        internal Module() { current = this; }

        internal override String Id => "Hoarstone";
        internal override string DisplayName => "Hoarstone";
        internal override string ModuleVersion => "0.3.1";
        internal override string SingleGuid => "vallarelects.hoarstone";
        internal override bool OneSectionInBundle => false;
        internal override string EnabledDescription => "Turns the mod on or off. Off: monsters spawn as in the game, the creatures listed under Players inside go for players inside again (those your game runs, and the hits that reach you), the Hoarstone leaves the hammer's menu, outlines and tints go, and a Hoarstone already placed is the game's own switched-off Ward again. On brings it all back.";
        internal override string SwitchedOffNote => "Monsters spawn as in the game, and a Hoarstone is a switched-off Ward.";
        internal override string UpdateTask => "keeping its settlements and drawings up to date";
        internal override bool KeepPatchesAfterError => true;

        internal static ManualLogSource Log => current.Host.Log;
        /// <summary>
        /// Safe to ask before the module or its host exists; it is then simply off.
        /// </summary>
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

        // Runs a patch's work so its failure is logged and, if it happens often enough, switches the module off.
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        // For a failure that arrived as an exception rather than being caught by Guard: it is
        // rethrown under Guard so it is handled the same way.
        internal static void Fail(string task, Exception error)
            => current.Host.Guard(task, () =>
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, so the
                // log shows where the failure really happened.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            });

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            // The behaviour reads ground through this.
            DrareVex.HoarstoneGround.Ground.Provide(new GroundAnswers());

            GameHooks.Resolve(missing, missingOptional);
            // Runs after GameHooks.Resolve; the rebuild link is taken from the manager at this
            // point.
            Folds.RebuildList = ManagerLink.Rebuild();
            DrareVex.ListPicker.Lists.Resolve(missingOptional);
        }

        // A frame's answers to the same questions are not allowed to come out different.
        internal override void Update()
        {
            // Folds tick first, then the rest share one clock reading so every part of the frame
            // works from the same time.
            Folds.Tick();
            var now = Time.unscaledTime;
            World.Tick(now);
            Stone.Tick(now);
            Outlines.Tick(now);
        }

        // What the mod imposed, undone in this order when it is switched off: what is drawn,
        // what stands tinted, then the state of its own.
        internal override IEnumerable<Action> UndoSteps => new Action[]
        {
            Outlines.Clear, Stone.TakeOut, Stone.Untint, World.Forget,
        };
    }
}
