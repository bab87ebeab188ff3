/*
 * Plugs StoreStash into a shared QoL host: it names itself, binds settings and, in Resolve,
 * carries settings over, checks for a competing quick stack plugin and hooks chest, mark, game,
 * sort and slot code, adding what it can't find to the missing lists. DescribeMissing turns those
 * lists into a note for the player, putting a rival plugin first. Update runs each feature's
 * per-frame work in a fixed order, and UndoSteps lists the cancel and remove steps that take the
 * features down. The static members reach the host through the one instance the constructor
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using DrareVex.Kit;

namespace StoreStash
{
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.storestash";
        internal const string Name = "StoreStash";
        internal const string Version = "0.9.0";
        internal const string HexGuid = "com.hex.quickstackstorage";
        internal const string HexName = "HexQuickStackStorage";

        /// <summary>
        /// Marks entries in the missing list that stand for an installed rival plugin rather than a
        /// game part not found, so DescribeMissing can split them out.
        /// </summary>
        private const string RivalMark = "rival:";

        /// <summary>
        /// The constructor stores the instance for the static members; Log and Guard read
        /// current.Host with no null check, so they need a built module with its host set, while
        /// IsOn just answers false until then.
        /// </summary>
        internal Module() { current = this; }
        private static Module current;

        internal override string Id => Name;
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override string EnabledDescription =>
            "Turns the mod on or off. Off: no quick stack keys or buttons, Place stacks and holding E are the game's own, no sorting or trash can, no favorite or trash borders or marking, no chest setups and no tidying of chests set up alike, and in your game a chest marked as yours or someone else's is like any other (your favorites, your trash marks, the chests' marks and their setups are kept for when it's on again). On brings it all back.";
        internal override string SwitchedOffNote => "Place stacks and holding E work as in the game; your favorites are kept.";

        // The mod's own log and run-if-on wrapper, for reaching back into it past
        // where the module is in hand.
        internal static BepInEx.Logging.ManualLogSource Log => current.Host.Log;
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        /// <summary>
        /// Reach of chest searches: with Settings.Range set, the larger of the chest range and the
        /// overflow range, the latter counted only when it exists and the shared chest settings
        /// don't cover every mod; e.g. 10 and 20 give 20. Without Settings.Range the reach is 0.
        /// </summary>
        internal static readonly ChestUser Chests = new ChestUser("StoreStash", () => Log, Guard, () => IsOn, null,
            () => Settings.Range != null
                ? Math.Max(ChestSettings.RangeOf(Settings.Range), OverflowSettings.Range != null && !ChestSettings.ForEveryModOn ? OverflowSettings.Range.Value : 0f)
                : 0f,
            () => ChestSettings.Here(Settings.FarChests),
            () => ChestSettings.Here(Settings.LogChestProblems));

        internal override string UpdateTask => "doing its work each frame (its keys, buttons and marks, sorting, the trash can, tidying)";

        internal override void BindSettings(ModuleSettings settings) { Settings.Bind(settings); }

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            // Settings are carried over and ordered before any hooks are resolved.
            Settings.CarryOverOnce();
            Settings.PutOrderRight();

            PluginInfo rival;
            // Only a rival that has loaded with a live instance counts, and it goes into the
            // required list, not the optional one.
            if (Chainloader.PluginInfos.TryGetValue(HexGuid, out rival) && rival.Instance != null)
                missing.Add(RivalMark + "HexQuickStackStorage");

            ChestHooks.Resolve(missing, Chests);
            ItemMarks.Resolve(missingOptional, FavoriteMarks.User);
            // Parts the trash marks can't find go into a throwaway list, so they are never
            // reported.
            ItemMarks.Resolve(new List<string>(), TrashMarks.User);
            GameHooks.Resolve(missing, missingOptional);
            SortHooks.Resolve(missingOptional);
            QuickSlots.Resolve(missingOptional);
            Folds.RebuildList = ManagerLink.Rebuild();
        }

        internal override string DescribeMissing(IList<string> missing)
        {
            List<string> rivals = missing.Where(each => each.StartsWith(RivalMark, StringComparison.Ordinal))
                .Select(each => each.Substring(RivalMark.Length)).ToList();
            // With no rival entry, the host's usual wording is used.
            if (rivals.Count == 0)
                return base.DescribeMissing(missing);

            string rival = string.Join(" and ", rivals);
            string note = rival + " is installed, and two quick stacks, sorts and trash cans (and two kinds of Place stacks) would fight over the same items. StoreStash replaces it: uninstall "
                + rival + " (or switch it off in the mod manager) and start the game again to use StoreStash; its favorites are taken in the first time.";
            List<string> rest = missing.Where(each => !each.StartsWith(RivalMark, StringComparison.Ordinal)).ToList();
            // E.g. {"rival:HexQuickStackStorage", "X"} gives the rival note, then "these parts
            // were not found: X.", then the switched-off note.
            if (rest.Count > 0)
                note += " The game has also changed, and these parts were not found: " + string.Join(", ", rest) + ".";
            return note + " " + SwitchedOffNote;
        }

        internal override void Update()
        {
            ChestClaims.Tick();
            FavoriteMarks.Update();
            Keys.Update();
            QuickStack.Update();
            Mine.Update();
            MineAccess.Update();
            QuickStackButton.Update();
            PersonalButton.Update();
            LightUp.Update();
            Sorting.Update();
            SortButtons.Update();
            TrashMarks.Update();
            TrashDialog.Update();
            TrashCan.Update();
            Folds.Tick();
            ChestOrderDrawer.Tick();
            MessageHold.Tick();
            SetupKeys.Update();
            SetupClipboard.Update();
            MineButton.Update();
            SetupButton.Update();
            SetupWindow.Update();
            Tidy.Update();
            TidyButton.Update();
        }

        /// <summary>
        /// A new array is built on each read; every entry is a method group, so nothing is called
        /// until the host runs the steps.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps => new Action[]
        {
            QuickStack.Cancel,
            Mine.Cancel,
            QuickStackButton.Remove,
            PersonalButton.Remove,
            LightUp.PutOutAll,
            FavoriteMarks.Hide,
            ChestClaims.ReleaseHolds,
            TrashDialog.Remove,
            SortButtons.Remove,
            TrashCan.Remove,
            TrashMarks.Hide,
            SetupKeys.Cancel,
            SetupClipboard.Cancel,
            SetupWindow.Close,
            SetupButton.Remove,
            MessageHold.Release,
            ChestOrderDrawer.Release,
            Tidy.Cancel,
            TidyButton.Remove,
            MineButton.Remove
        };
    }
}
