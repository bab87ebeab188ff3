using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CraftFromChests;
using DrareVex.Chests;
using DrareVex.Kit;
using UnityEngine;

namespace CraftFromChests;

internal sealed class Module : QoLModule
{
  internal const string Guid = "modprojects.craftfromchests";
  internal const string Name = "Craft from Chests";
  internal const string Version = "0.11.0";

  // The other mods this one looks for.
  internal const string AzuCraftyBoxes = "Azumatt.AzuCraftyBoxes";
  internal const string CraftFromContainers = "aedenthorn.CraftFromContainers";
  internal const string MyLittleUI = "shudnal.MyLittleUI";

  // The other chest-taking mods Resolve looks for, with the names the message gives them; the
  // marker tells their entries apart in the missing list.
  internal static readonly (string Guid, string Name)[] Rivals = new[] {
    (AzuCraftyBoxes, "AzuCraftyBoxes"),
    (CraftFromContainers, "CraftFromContainers"),
  };
  /// <summary>
  /// Marks rival entries in the missing list so DescribeMissing can tell them from other missing
  /// requirements.
  /// </summary>
  private const string RivalMark = "rival:";
  private static Module current;

  // This mod's part in the shared chest code: its name, log, guard, switch and chest settings.
  internal static readonly ChestUser Chests = new ChestUser(
    Name, () => Log, Guard, () => IsOn, null,
    // Zero until the settings are bound.
    () => Settings.Range == null ? 0 : ChestSettings.RangeOf(Settings.Range),
    () => ChestSettings.Here(Settings.FarChests),
    () => ChestSettings.Here(Settings.LogChestProblems));

  internal Module()
  {
    current = this;
  }

  internal override string Id => "CraftFromChests";
  internal override string DisplayName => Name;
  internal override string ModuleVersion => Version;
  internal override string SingleGuid => Guid;
  internal override string EnabledDescription => "Turns the mod on or off. Off: crafting, building and stations use only what you carry, as without the mod, and the menus show only what you carry. On brings the chests back. The key below switches it too.";
  internal override string SwitchedOffNote => "Crafting, building and stations use only what you carry.";

  internal static ManualLogSource Log => current.Host.Log;

  internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

  internal static void Guard(string task, Action work)
  {
    current.Host.Guard(task, work);
  }

  // The task the Update step's guard names in the log.
  internal override string UpdateTask => "taking from chests";

  internal override void BindSettings(ModuleSettings settings)
  {
    Settings.Bind(settings);
  }

  // Another mod taking from the same chests is reported as a missing requirement, so that two mods
  // never take from the same chests at once.
  internal override void Resolve(List<string> missing, List<string> missingOptional)
  {
    foreach (var (ruled, rulesName) in Rivals)
    {
      PluginInfo info;
      // A rival listed but with no instance loaded is not counted as installed.
      if (!Chainloader.PluginInfos.TryGetValue(ruled, out info) || info.Instance == null) continue;
      missing.Add(RivalMark + rulesName);
    }
    // The rivals are added first, ahead of the other requirements.
    ChestHooks.Resolve(missing, Chests);
    GameHooks.Resolve(missing, missingOptional);
    DrareVex.ListPicker.Lists.Resolve(missingOptional);
    MealLabels.Resolve(missingOptional);
  }

  // A rival installed gets its own message; anything else the usual one.
  internal override string DescribeMissing(IList<string> missing)
  {
    var rivals = missing.Where(each => each.StartsWith(RivalMark, StringComparison.Ordinal))
      .Select(each => each.Substring(RivalMark.Length)).ToList();
    // Without a rival the base message describes the list; with one, only the rivals are named and
    // the other missing entries aren't told.
    if (rivals.Count == 0) return base.DescribeMissing(missing);
    // Two rivals read as "A and B is/are installed".
    string names = string.Join(" and ", rivals);
    return names + " " + (rivals.Count > 1 ? "are" : "is") +
      " installed, and two mods taking from the same chests at once could lose or copy items. " +
      "Uninstall " + names + " (or switch it off in the mod manager) and start the game again to " +
      "use Craft from Chests. " + SwitchedOffNote;
  }

  internal override void Update()
  {
    ChestClaims.Tick();
    LastOne.Update();
    Toggle.Update();
    Supply.Update();
    Crafting.Update();
    Building.Update();
    Batches.Update();
  }

  internal override string LateUpdateTask => "showing the amount to craft";

  // The amount panel, then the meal amounts on their labels.
  internal override void LateUpdate()
  {
    BatchPanel.Refresh();
    MealLabels.Refresh();
  }

  // What switching the mod off undoes, in this order.
  internal override IEnumerable<Action> UndoSteps
  {
    get
    {
      // Supply.Cancel runs early and ChestClaims.ReleaseHolds last, so the holds on chests are let
      // go only after the other steps are undone.
      yield return LastOne.Reset;
      yield return Supply.Cancel;
      yield return Crafting.Reset;
      yield return Batches.Reset;
      yield return BatchPanel.Remove;
      yield return Building.Reset;
      yield return Stations.Reset;
      yield return Display.PutBackAll;
      yield return MealLabels.RemoveAll;
      yield return ChestClaims.ReleaseHolds;
    }
  }
}
