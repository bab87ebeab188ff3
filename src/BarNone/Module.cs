/*
 * Plugs the feature parts into a host module framework by supplying the module's identity and
 * texts, binding settings, resolving game members and driving the parts once per frame. A static
 * reference to the live instance lets the static parts reach the host for logging, guarding and
 * the on switch. The undo steps and the choice to keep patches after an error tell the host how to
 * wind the module back.
 */
using BepInEx;
using HarmonyLib;
using DrareVex.Kit;
using System;
using System.Reflection;
using UnityEngine;

namespace BarNone
{
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.barnone";
        internal const string Name = "Bar None";
        internal const string Version = "0.3.3";

        /// <summary>
        /// Set by the constructor; Log and Guard dereference it without a check, so they depend on
        /// the module having been created first.
        /// </summary>
        private static Module current;       // the live module
        private static bool started;

        internal Module() { current = this; }

        internal override string Id { get { return "BarNone"; } }
        internal override string DisplayName { get { return Name; } }
        internal override string ModuleVersion { get { return Version; } }
        internal override string SingleGuid { get { return Guid; } }

        internal override string EnabledDescription
        {
            get
            {
                return "Turns the mod on or off. Off stops every part at once, and the game's own rules are back: nothing is reached through a piece, " +
                    "no smoke, projectile or sky passes one, and no item falls through one (crops under a cage floor then die when they ripen, as in the game). " +
                    "On brings back each part switched on below.";
            }
        }

        internal override string SwitchedOffNote
        {
            get
            {
                // started becomes true when the host reads ReadyMessage, so the note tells a
                // switch-off after start-up apart from one before it.
                return started
                    ? "Reaching, smoke, projectiles and items follow the game's rules again; the sky part isn't affected, so crops under listed pieces still grow while it's on."
                    : "Pieces block reach, smoke, projectiles, items and the sky as in the game: crops under listed pieces have \"no sun\" and die when they ripen.";
            }
        }

        internal override string ReadyMessage { get { started = true; return base.ReadyMessage; } }

        internal override string UpdateTask { get { return "keeping its parts in step with their settings"; } }

        internal static BepInEx.Logging.ManualLogSource Log { get { return current.Host.Log; } }

        internal static void Warn(string text)
        {
            var host = current == null ? null : current.Host;
            if (host != null && host.Log != null) host.Log.LogWarning(text);
        }

        /// <summary>
        /// False until a module and its host both exist, so parts that check IsOn stay idle before
        /// then.
        /// </summary>
        internal static bool IsOn { get { return current != null && current.Host != null && current.Host.IsOn; } }

        internal static void Guard(string task, Action work) { current.Host.Guard(task, work); }

        internal override void BindSettings(ModuleSettings settings) { Settings.Bind(settings); }

        internal override void Resolve(System.Collections.Generic.List<string> missing, System.Collections.Generic.List<string> missingOptional)
        {
            // Every patch's Prepare reads the members GameHooks records here, so a member missing
            // from the game leaves its patch unapplied.
            GameHooks.Resolve(missing, missingOptional);  // finds the members it needs, notes any missing
            Rivals.Check();
            DrareVex.ListPicker.Lists.Resolve(missingOptional);
        }

        internal override void Update()
        {
            Rivals.CheckOnceAtFirstFrame();
            SmokePart.Follow();
            SkyPart.Follow();
            ItemPart.Follow();                  // lets items fall through listed pieces while it's on
        }

        internal override System.Collections.Generic.IEnumerable<Action> UndoSteps
        {
            // The host is given only the smoke and item parts' RestoreAll methods as undo steps.
            get { return new Action[] { SmokePart.RestoreAll, ItemPart.RestoreAll }; }
        }

        /// <summary>
        /// Patches stay applied after an error; the parts' own switches and Broken flags, as
        /// ProjectilePart.On shows, then decide whether a patch acts.
        /// </summary>
        internal override bool KeepPatchesAfterError { get { return true; } }
    }
}
