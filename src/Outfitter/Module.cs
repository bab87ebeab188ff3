/*
 * Defines the Outfitter module for its host: its identity and texts, its settings, the start-up
 * checks, the work each frame and the undo list. The constructor keeps the instance in a static,
 * so static members such as Log, Warn, IsOn and Guard reach the host through it. Resolve adds each
 * installed rival inventory mod to the missing list with the "rival:" prefix, resolves the game
 * and chest hooks, and connects Outfit's questions to Popup. DescribeMissing then removes the
 * prefix to write its own sentence about the rivals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using Outfitter.Study;
using Outfitter.Window;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using DrareVex.Kit;
using UnityEngine;

namespace Outfitter;

/// <summary>
/// The Outfitter module: its settings, its start-up checks, its work each frame and what undoing it takes.
/// </summary>
internal sealed class Module : QoLModule
{
    internal const string Guid = "obtetia.outfitter";
    internal const string Name = "Outfitter";
    internal const string Version = "0.10.0";

    // The one instance the statics below delegate to.
    private static Module current;

    // Inventory mods that give the player rows or slots of their own.
    internal const string AzuExtendedPlayerInventory = "Azumatt.AzuExtendedPlayerInventory";
    internal const string ExtraSlots = "shudnal.ExtraSlots";
    internal const string ExtendedPlayerInventory = "aedenthorn.ExtendedPlayerInventory";
    internal const string ComfyQuickSlots = "com.bruce.valheim.comfyquickslots";

    /// <summary>
    /// Puts rival entries in the same missing list as game parts, so DescribeMissing can tell them
    /// apart by this prefix.
    /// </summary>
    private const string RivalMark = "rival:";

    /// <summary>
    /// Each pair holds a rival's plugin GUID and the name shown to the player.
    /// </summary>
    private static readonly (string, string)[] Rivals =
    {
        (AzuExtendedPlayerInventory, "AzuExtendedPlayerInventory"),
        (ExtraSlots, "ExtraSlots"),
        (ExtendedPlayerInventory, "Extended Player Inventory"),
        (ComfyQuickSlots, "ComfyQuickSlots"),
    };

    internal Module()
    {
        // A later Module replaces an earlier one as the instance the statics use.
        current = this;
    }

    internal override string Id => Name;
    internal override string DisplayName => Name;
    internal override string ModuleVersion => Version;
    internal override string SingleGuid => Guid;

    internal override bool OneSectionInBundle => false;

    internal override string EnabledDescription =>
        "Turns the mod on or off. Off closes its window at once, its keys and picks do nothing, and no chest is touched; your saved loadouts stay saved. On brings it all back.";

    internal override string SwitchedOffNote => "Its window doesn't open, and no chest is touched. Saved loadouts stay saved.";
    internal override string UpdateTask => "running its window and the equip under way";
    internal override string LateUpdateTask => "drawing its marks after each frame";

    internal static ManualLogSource Log => current.Host.Log;

    /// <summary>A warning to the module's log, where there is one.</summary>
    internal static void Warn(string text) => current?.Host?.Log?.LogWarning(text);

    /// <summary>
    /// False before any Module exists or while it has no host.
    /// </summary>
    internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

    // Runs work under the host's guard, which reports a throw and lets the frame go on.
    internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

    /// <summary>
    /// The lambdas read Settings only when they are called, so binding can happen after this field
    /// is set. A range of 0 is given while Settings.Range is not bound.
    /// </summary>
    internal static readonly ChestUser Chests = new(
        "Outfitter",
        () => Log,
        Guard,
        () => IsOn,
        null,
        () => (Settings.Range is null) ? 0 : ChestSettings.RangeOf(Settings.Range),
        () => ChestSettings.Here(Settings.FarChests),
        () => ChestSettings.Here(Settings.LogChestProblems));

    internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

    // Rival inventory mods get a sentence of their own; without them, the usual list of missing parts.
    internal override string DescribeMissing(IList<string> missing)
    {
        List<string> rivals = new();
        List<string> other = new();
        foreach (string name in missing)
        {
            if (name.StartsWith(RivalMark, StringComparison.Ordinal)) rivals.Add(name.Substring(RivalMark.Length));
            else other.Add(name);
        }

        // With no rival among the entries, the base wording is used unchanged.
        if (rivals.Count == 0) return base.DescribeMissing(missing);

        // For rivals ExtraSlots and ComfyQuickSlots this reads "ExtraSlots and ComfyQuickSlots
        // give ... of their own ... while ExtraSlots and ComfyQuickSlots are installed."; for
        // ExtraSlots alone, "gives", "its" and "is".
        string list = string.Join(" and ", rivals);
        bool several = rivals.Count > 1;
        string start = list + " give" + (several ? "" : "s") + " your inventory rows or slots of "
            + (several ? "their" : "its") + " own, which Outfitter doesn't know: it would take armor off those slots "
            + "and put it away at every equip, so it stays off while " + list + " " + (several ? "are" : "is") + " installed.";
        // Missing game parts follow the rival sentence, and the switched-off note always comes
        // last.
        return (other.Count > 0
            ? start + " The game has also changed, and these parts were not found: " + string.Join(", ", other) + "."
            : start) + " " + SwitchedOffNote;
    }

    internal override void Resolve(List<string> missing, List<string> missingOptional)
    {
        foreach ((string rivalGuid, string rivalName) in Rivals)
        {
            // Only a rival whose plugin has an instance is counted.
            if (Chainloader.PluginInfos.TryGetValue(rivalGuid, out PluginInfo info) && info?.Instance != null)
            {
                missing.Add(RivalMark + rivalName);
            }
        }

        ChestHooks.Resolve(missing, Chests);
        // A missing part for item marks goes only to the optional list.
        ItemMarks.Resolve(missingOptional, null);
        GameHooks.Resolve(missing, missingOptional);
        Eaqs.Find(Log);

        // The manager's list rebuild, for folds that open.
        Folds.RebuildList = ManagerLink.Rebuild();

        // Outfit's questions and dismissals are shown through Popup.
        Outfit.Ask = Popup.Ask;
        Outfit.AskList = Popup.AskList;
        Outfit.AskThree = Popup.AskThree;
        Outfit.Dismiss = Popup.CloseIf;

        Outfit.ExplainMissing = StandJob.ExplainMissing;

        Stands.Stands.Resolve(missing, missingOptional);
    }

    internal override void Update()
    {
        ChestClaims.Tick();
        // Folds.Tick also runs a manager list rebuild that an opened fold asked for since the last
        // frame.
        Folds.Tick();
        Store.Tick();
        LoadoutWindow.Update();
        Outfit.Tick();
        Stands.Stands.Update();
        StudyLog.Tick();
    }

    internal override IEnumerable<Action> UndoSteps
    {
        get
        {
            // The steps keep the order written here, and Stands' own steps are added after them.
            List<Action> steps = new()
            {
                LoadoutWindow.Close, Popup.Close, Drawer.Forget, InventoryPanel.Forget, Tips.Forget, FoodPanel.Forget,
                StandPanel.Forget, Drag.Cancel, StandMenu.Close, Picks.HideFrames, Outfit.Abandon, ChestClaims.ReleaseHolds,
                StudyLog.Forget,
            };
            steps.AddRange(Stands.Stands.UndoSteps);
            return steps;
        }
    }
}
