/*
 * Fills in the kit's module overrides for this feature: its identity, its default-off switch and
 * user texts, settings binding, the reflection lookups, a per-update tick and an undo step that
 * hides every mark. The constructor stores the instance in a static field so static code such as
 * patches can log, guard work and ask whether the feature is on.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex.Kit;

namespace ItemStandIcons
{
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.itemstandicons";
        internal const string Name = "Item Stand Icons";
        internal const string Version = "0.3.3";

        internal const string MarkName = "ItemStandIcons_StandMark";
        internal const string ArmorMarkName = "ItemStandIcons_ArmorMark";

        /// <summary>
        /// Set by the constructor. Log and Guard dereference it and its Host without checks, so
        /// they need a built, hosted module. IsOn returns false in that case instead.
        /// </summary>
        private static Module current;

        internal Module()
        {
            current = this;
        }

        internal override string Id
        {
            get { return "ItemStandIcons"; }
        }

        internal override string DisplayName
        {
            get { return Name; }
        }

        internal override string ModuleVersion
        {
            get { return Version; }
        }

        internal override string SingleGuid
        {
            get { return Guid; }
        }

        internal override string EnabledDescription
        {
            get
            {
                return "Turns the mod on or off; off out of the box. Off takes every mark off the icons at "
                    + "once; on brings them back (with \"Show the marks\" on).";
            }
        }

        internal override bool EnabledByDefault
        {
            get { return false; }
        }

        internal override string SwitchedOffNote
        {
            get { return "No item icon carries a mark."; }
        }

        internal static ManualLogSource Log
        {
            get { return current.Host.Log; }
        }

        internal static bool IsOn
        {
            get { return current != null && current.Host != null && current.Host.IsOn; }
        }

        internal static void Guard(string task, System.Action work)
        {
            current.Host.Guard(task, work);
        }

        internal override void BindSettings(ModuleSettings settings)
        {
            Settings.Bind(settings);
        }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            DrareVex.ItemStands.StandFit.Resolve(missingOptional);
            DrareVex.ItemStands.StandFit.Warn = delegate(string line) { Log.LogWarning(line); };
            GameHooks.Resolve(missing, missingOptional);

            // Hands the shared stand code a delegate, so Settings.View is read afresh on each call
            // rather than once here.
            DrareVex.ItemStands.StandShare.Current = delegate { return Settings.View(); };

            DrareVex.ListPicker.Lists.Resolve(missingOptional);
        }

        internal override string UpdateTask
        {
            get { return "marking the crafting list and the trader"; }
        }

        internal override void Update()
        {
            Places.Tick();
        }

        /// <summary>
        /// An iterator: it yields the single step Places.HideAll without running it.
        /// </summary>
        internal override IEnumerable<System.Action> UndoSteps
        {
            get
            {
                yield return Places.HideAll;
            }
        }
    }
}
