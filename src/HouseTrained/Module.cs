/*
 * Plugs the House Trained parts into a suite host that calls this module's overrides. BindSettings
 * registers the settings. Resolve looks up game hooks and fills the shared delegates and fields
 * other parts read. Update and LateUpdate then tick each part every frame, and UndoSteps lists the
 * actions that switch the parts off and forget their state. The static current field holds the
 * last module constructed, so static helpers such as Log, Warn, Guard and IsOn can reach the
 * host's logger and guard from anywhere.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using DrareVex;
using DrareVex.HoarstoneGround;
using DrareVex.Kit;
using DrareVex.ListPicker;
using HouseTrained.Fight;
using UnityEngine;
using Paths = HouseTrained.Paths;
using Move = HouseTrained.Move;
using HouseTrained.Keep;
using Home = HouseTrained.Home;
using Ride = HouseTrained.Ride;
using Saddle = HouseTrained.Saddle;
using Icons = HouseTrained.Icons;

namespace HouseTrained {
  /// <summary>
  /// The House Trained module of the suite. It holds its settings, its game
  /// hooks, its per-frame ticks and the steps that undo its parts.
  /// </summary>
  internal sealed class Module : QoLModule {
    internal const string Guid = "obtetia.housetrained";
    internal const string Name = "House Trained";
    internal const string Version = "0.9.0";
    static Module current;

    /// <summary>
    /// Log and Guard use current and its Host without a null check, so they need a constructed
    /// module with a host. Warn, Info and IsOn return quietly without one.
    /// </summary>
    internal Module() { current = this; }

    internal override string Id => "HouseTrained";
    internal override string DisplayName => Name;
    internal override string ModuleVersion => Version;
    internal override string SingleGuid => Guid;

    internal override bool OneSectionInBundle => false;

    internal override string EnabledDescription
      => "Turns the mod on or off. Off stops every part at once, and creatures, tames and buildings behave as in the game; "
        + "on brings back each part switched on below. Out of the box every part waits for its own switch.";
    internal override string SwitchedOffNote => "Creatures, tames and buildings behave as in the game.";
    internal override string UpdateTask => "keeping its parts in step with their settings";

    internal static ManualLogSource Log => current.Host.Log;

    internal static void Warn(string text) => (current?.Host)?.Log?.LogWarning(text);
    internal static void Info(string text) => (current?.Host)?.Log?.LogInfo(text);

    /// <summary>True while the suite's own control is on for this module.</summary>
    internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

    /// <summary>Runs a piece of work under the host's guard, named by its task.</summary>
    internal static void Guard(string task, System.Action work) { current.Host.Guard(task, work); }

    internal override void BindSettings(ModuleSettings settings) {
      Settings.Bind(settings);
      Sounds.SoundSettings.Bind(settings);
    }

    internal override void Resolve(List<string> missing, List<string> missingOptional) {
      GameHooks.Resolve(missingOptional);
      Walls.PieceMask = LayerMask.GetMask("piece");
      // Ground logs its warnings through this module's Warn, which does nothing while the host or
      // its log is missing.
      DrareVex.HoarstoneGround.Ground.Warn = text => Warn(text);
      // This gets null when Jotunn cannot be resolved, because ManagerLink.Rebuild swallows the
      // failure.
      Folds.RebuildList = ManagerLink.Rebuild();
      Lists.Resolve(missingOptional);
      Sounds.SoundHooks.Resolve(missingOptional);
      FightHooks.Resolve(missingOptional);
      Ride.RideHooks.Resolve(missingOptional);
      Paths.PathHooks.Resolve(missingOptional);
      // Icons read kept state through this delegate. It reports false while the keep part is off,
      // even for a tame that IsKept would name.
      Icons.TameStates.Kept = tame => Parts.KeepOn && Kept.IsKept(tame);
      Move.MoveHooks.Resolve(missingOptional);
      Saddle.SaddleHooks.Resolve(missingOptional);
      Settings.CarryOverOnce();
      Settings.CarryOverIconsOnce();
    }

    internal override void Update() {
      Folds.Tick();
      // Time.time is read once, so every part ticked with it this frame sees the same moment.
      // Following, TameSounds, RideParts and IconDraw take no time at all.
      var now = Time.time;
      Parts.Follow(now);
      Ride.RideParts.Follow();
      Hello.Tick(now, IsOn, Parts.FriendlyOn);
      PenHealing.Tick(now);
      HandFeed.Tick(now);
      Following.Tick();
      Ground.Tick(now);
      PassThrough.Tick(now);
      PenFood.Tick(now);
      BreedCatchUp.Tick(now);
      Sounds.TameSounds.Tick();
      Fighting.Tick(now);
      Paths.TamePaths.Tick(now);
      Kept.Tick(now);
      Move.MovePart.Tick(now);
      Home.HomePart.Tick(now);
      Saddle.SaddleParts.Follow(now);
    }

    internal override string LateUpdateTask => "drawing its icons over heads and its saddle marks on the map";

    internal override void LateUpdate() {
      Icons.IconDraw.Tick();
      Saddle.MapMarks.LateTick();
    }

    /// <summary>
    /// This is an expression-bodied property, so each read builds a new array of Action delegates
    /// from these method groups.
    /// </summary>
    internal override IEnumerable<System.Action> UndoSteps => new System.Action[] {
      Parts.AllOff, Friendly.PutBack, Tames.ForgetAllPens, Pens.Forget, Hello.Forget,
      Ground.Forget, PassThrough.Forget, PenFood.Forget, BreedCatchUp.Forget,
      Riding.Forget, Ride.RideParts.AllOff,
      Sounds.TameSounds.Off, Fighting.Forget, Paths.TamePaths.Off, Kept.Forget, CommandKeys.Forget, Move.MovePart.Off, Home.HomePart.Off,
      Icons.IconDraw.Forget, Saddle.SaddleParts.AllOff
    };
  }
}
