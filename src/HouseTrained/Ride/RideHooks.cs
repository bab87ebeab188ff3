/*
 * Changes how riding works by patching a handful of game methods with Harmony, each target
 * resolved by exact signature and return type before patching. RideHooks looks the targets up once
 * and keeps one lost flag per feature; a lookup miss or a failed patch sets it, and every patch's
 * Prepare and RideParts.Follow read it. Each patch copies its arguments into static fields, runs a
 * cached delegate through Module.Guard, then copies results back into the game's arguments or
 * return value. Still passes state from the UpdateRiding postfix to the UpdateAI postfix, and
 * Pickup keeps the player's pickup range and item flags changed only between its Prefix and
 * Finalizer. Resolve must run before Harmony patches, because every Prepare here except
 * PowerRefusedPatch's reads the MethodInfos it fills.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Ride
{
  /// <summary>
  /// Values index RideHooks.lost through an int cast, and the array's length is the number of
  /// values (six), so each feature owns exactly one slot.
  /// </summary>
  internal enum RideFeature { Still, StillFight, Stop, TameLine, OffLine, Pickup }

  internal static class RideHooks
  {
    /// <summary>
    /// Set only by Resolve; null when the method wasn't found with the exact parameter list and
    /// return type, which makes the matching patch's Prepare return false.
    /// </summary>
    internal static MethodInfo SadleUpdateRiding { get; private set; }
    internal static MethodInfo MonsterUpdateAI { get; private set; }
    internal static MethodInfo SadleApplyControlls { get; private set; }
    internal static MethodInfo PlayerAutoPickup { get; private set; }
    internal static MethodInfo TameableHoverText { get; private set; }
    internal static MethodInfo HudCrosshair { get; private set; }

    /// <summary>
    /// Public and non-public instance methods, inherited ones included; MonsterAI.UpdateAI and
    /// Player.AutoPickup add DeclaredOnly so only a method declared on that class itself matches.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// One flag per feature, true meaning lost; this class only ever writes true into it, so a lost
    /// feature stays lost for the rest of the session.
    /// </summary>
    private static readonly bool[] lost = new bool[System.Enum.GetValues(typeof(RideFeature)).Length];

    /// <summary>
    /// Returns true when the feature is lost, not when it is on.
    /// </summary>
    internal static bool Is(RideFeature feature)
    {
      return lost[(int)feature];
    }

    /// <summary>
    /// Each lookup is independent: a miss adds one line to missingOptional and marks only its own
    /// feature lost, while the other targets are still resolved.
    /// </summary>
    internal static void Resolve(List<string> missingOptional)
    {
      SadleUpdateRiding = Find(typeof(Sadle), "UpdateRiding", Instance, new System.Type[]{ typeof(float) },
        typeof(bool), RideFeature.Still, missingOptional);
      MonsterUpdateAI = Find(typeof(MonsterAI), "UpdateAI", Instance | BindingFlags.DeclaredOnly, new System.Type[]{ typeof(float) },
        typeof(bool), RideFeature.StillFight, missingOptional);
      SadleApplyControlls = Find(typeof(Sadle), "ApplyControlls", Instance, new System.Type[]{ typeof(Vector3), typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) },
        typeof(void), RideFeature.Stop, missingOptional);
      PlayerAutoPickup = Find(typeof(Player), "AutoPickup", Instance | BindingFlags.DeclaredOnly, new System.Type[]{ typeof(float) },
        typeof(void), RideFeature.Pickup, missingOptional);
      TameableHoverText = Find(typeof(Tameable), "GetHoverText", Instance, System.Type.EmptyTypes,
        typeof(string), RideFeature.TameLine, missingOptional);
      HudCrosshair = Find(typeof(Hud), "UpdateCrosshair", Instance, new System.Type[]{ typeof(Player), typeof(float) },
        typeof(void), RideFeature.OffLine, missingOptional);
    }

    /// <summary>
    /// A signature match with the wrong return type counts as missing, and an
    /// AmbiguousMatchException leaves method null, so both end the same way. Example: if
    /// Sadle.UpdateRiding(float) returned void, lost[Still] becomes true, "Sadle.UpdateRiding (a
    /// mount you stop wanders, …)" is added and null is returned.
    /// </summary>
    private static MethodInfo Find(System.Type type, string name, BindingFlags flags,
      System.Type[] parameters, System.Type returns, RideFeature feature, List<string> missing)
    {
      MethodInfo method = null;
      try
      {
        method = type.GetMethod(name, flags, null, parameters, null);
      }
      catch (AmbiguousMatchException) { }
      if (method == null || method.ReturnType != returns)
      {
        lost[(int)feature] = true;
        missing.Add(type.Name + "." + name + " (" + Consequence(feature) + ")");
        return null;
      }
      return method;
    }

    /// <summary>
    /// Harmony passes the patching exception to Cleanup, null on success. On failure the feature is
    /// marked lost, Broken.TakeBack is called with the patch class, a warning is logged, and null
    /// is returned so Harmony doesn't rethrow and the other patches still go ahead.
    /// </summary>
    internal static System.Exception Patching(RideFeature feature, System.Type patchClass,
      MethodBase original, System.Exception error, Harmony harmony)
    {
      if (error == null)
        return null;

      lost[(int)feature] = true;
      Broken.TakeBack(patchClass, original, harmony);
      Warn(feature, "another mod's patch on the same method may have failed first", error);
      return null;
    }

    /// <summary>
    /// Builds the message from What and Consequence plus the exception's text; an exception from
    /// the logging itself is swallowed so the Cleanup that calls this can still return normally.
    /// </summary>
    private static void Warn(RideFeature feature, string why, System.Exception error)
    {
      try
      {
        Module.Warn("House Trained couldn't change " + What(feature)
          + " (" + why + "): " + Consequence(feature)
          + " until the game is started again. The rest of House Trained is not affected."
          + (error != null ? "\n" + error : string.Empty));
      }
      catch (System.Exception) { }
    }

    /// <summary>
    /// Game method named in warnings; the default branch covers Pickup.
    /// </summary>
    internal static string What(RideFeature feature)
    {
      switch (feature)
      {
        case RideFeature.Still: return "a mount's riding (Sadle.UpdateRiding)";
        case RideFeature.StillFight: return "creatures' thinking (MonsterAI.UpdateAI)";
        case RideFeature.Stop: return "a saddle's controls (Sadle.ApplyControlls)";
        case RideFeature.TameLine: return "a tame's hover text, for riding (Tameable.GetHoverText)";
        case RideFeature.OffLine: return "the text under the crosshair, for riding (Hud.UpdateCrosshair)";
        default: return "the player's auto pickup (Player.AutoPickup)";
      }
    }

    /// <summary>
    /// What the player loses, used both in Find's missing list and in Warn's message.
    /// </summary>
    internal static string Consequence(RideFeature feature)
    {
      switch (feature)
      {
        case RideFeature.Still: return "a mount you stop wanders, eats and walks back to where it was told to stay, as in the game";
        case RideFeature.StillFight: return "a mount standing still under you doesn't fight by itself (with \"While it stands still, it fights\" at InPlace)";
        case RideFeature.Stop: return "a mount keeps going after you let go of W and Shift, as in the game";
        case RideFeature.TameLine: return "a saddled tame's own text doesn't show the get-on key (it still works there, and its saddle's text shows it)";
        case RideFeature.OffLine: return "the get-off key isn't shown under the crosshair while riding (it still works, pointing at nothing)";
        default: return "auto pickup reaches from the saddle only as far as the game's";
      }
    }
  }

  /// <summary>
  /// Finds its own target lazily and keeps its own lost flag, so it depends on nothing in
  /// RideHooks.Resolve.
  /// </summary>
  [HarmonyPatch]
  internal static class PowerRefusedPatch
  {
    private static MethodInfo target;
    /// <summary>
    /// Makes the lookup and its warning happen at most once; a failed lookup is cached as null as
    /// well.
    /// </summary>
    private static bool looked;
    private static bool lost;
    private static Player player;
    private static bool ranGame;

    /// <summary>
    /// Only a public, parameterless instance method returning bool is accepted; any other shape is
    /// treated as absent.
    /// </summary>
    private static MethodInfo Target()
    {
      if (!looked)
      {
        looked = true;
        MethodInfo method = typeof(Player).GetMethod("StartGuardianPower", BindingFlags.Instance | BindingFlags.Public,
          null, System.Type.EmptyTypes, null);
        target = method != null && method.ReturnType == typeof(bool) ? method : null;
        if (target == null)
          Module.Warn("House Trained couldn't find the game's Player.StartGuardianPower: a power the game refuses while you ride is no longer used as you get off. The rest of House Trained is not affected.");
      }
      return target;
    }

    /// <summary>
    /// Harmony skips the whole patch when this returns false, so a missing target or an earlier
    /// failure leaves the method unpatched.
    /// </summary>
    private static bool Prepare()
    {
      return !lost && Target() != null;
    }

    private static MethodBase TargetMethod()
    {
      return Target();
    }

    /// <summary>
    /// Same pattern as RideHooks.Patching, with this class's own flag and message; returning null
    /// keeps Harmony from rethrowing.
    /// </summary>
    private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
    {
      if (ex == null)
        return null;

      lost = true;
      Broken.TakeBack(typeof(PowerRefusedPatch), original, harmony);
      try
      {
        Module.Warn("House Trained couldn't change the game's use of the forsaken power (Player.StartGuardianPower; another mod's patch on it may have failed first): a power the game refuses while you ride is no longer used as "
          + "you get off, until the game is started again. The rest of House Trained is not affected.\n" + ex);
      }
      catch (System.Exception) { }
      return null;
    }

    /// <summary>
    /// Low priority runs this after postfixes of normal priority, so __result is the value they
    /// left.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(Player __instance, bool __result, bool __runOriginal)
    {
      // Acts only when the game refused the power (result false), for the local player, and only
      // while that player has a doodad controller.
      if (__result || lost || !Parts.RideKeysOn || __instance == null
        || !ReferenceEquals(__instance, Player.m_localPlayer) || __instance.GetDoodadController() == null)
        return;

      // The fields hand the arguments to one cached delegate, so no closure is allocated per call;
      // clearing player afterwards keeps no reference between calls.
      player = __instance;
      // Records whether the game's StartGuardianPower actually ran or an earlier prefix skipped
      // it.
      ranGame = __runOriginal;
      Module.Guard("a power refused in the saddle", work);
      player = null;
    }

    /// <summary>
    /// Created once when the class initialises and reused for every call.
    /// </summary>
    private static readonly System.Action work = Work;
    private static void Work()
    {
      Riding.PowerRefused(player, ranGame);
    }
  }

  [HarmonyPatch]
  internal static class RideTameLinePatch
  {
    private static Tameable tameable;
    private static string text;

    private static bool Prepare()
    {
      return RideHooks.TameableHoverText != null && !RideHooks.Is(RideFeature.TameLine);
    }

    private static MethodBase TargetMethod()
    {
      return RideHooks.TameableHoverText;
    }

    private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
    {
      return RideHooks.Patching(RideFeature.TameLine, typeof(RideTameLinePatch), original, ex, harmony);
    }

    /// <summary>
    /// Low priority, so this sees the hover text after normal-priority postfixes have written
    /// theirs.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(Tameable __instance, ref string __result, bool __runOriginal)
    {
      // __runOriginal is false once an earlier prefix overrode the text for good: the
      // game's result was thrown away, and anything said here would be thrown away too.
      if (!__runOriginal || !Parts.RideKeysOn || __instance == null || string.IsNullOrEmpty(__result))
        return;

      // text starts as the game's string; if TameHover throws before assigning, text still holds
      // that string and __result is written back unchanged.
      tameable = __instance;
      text = __result;
      Module.Guard("a tame's riding line", work);
      // Written back after Guard returns, then both fields are cleared so no tameable or string
      // outlives the call.
      __result = text;
      tameable = null;
      text = null;
    }

    private static readonly System.Action work = Work;
    private static void Work()
    {
      text = Riding.TameHover(tameable, text);
    }
  }

  [HarmonyPatch]
  internal static class RideOffLinePatch
  {
    private static Hud hud;
    private static Player player;

    private static bool Prepare()
    {
      return RideHooks.HudCrosshair != null && !RideHooks.Is(RideFeature.OffLine);
    }

    private static MethodBase TargetMethod()
    {
      return RideHooks.HudCrosshair;
    }

    private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
    {
      return RideHooks.Patching(RideFeature.OffLine, typeof(RideOffLinePatch), original, ex, harmony);
    }

    /// <summary>
    /// __0 is UpdateCrosshair's first argument, the Player; m_hoverName is null-checked because
    /// Work writes to its text.
    /// </summary>
    private static void Postfix(Hud __instance, Player __0, bool __runOriginal)
    {
      if (!__runOriginal || !Parts.RideKeysOn || __instance == null || __0 == null
        || __instance.m_hoverName == null || __0.GetDoodadController() == null)
        return;

      hud = __instance;
      player = __0;
      Module.Guard("the get-off key under the crosshair", work);
      hud = null;
      player = null;
    }

    private static readonly System.Action work = Work;
    private static void Work()
    {
      // Reads the crosshair text the game's UpdateCrosshair has just set and asks Riding.OffLine
      // for the text to show instead.
      string text = hud.m_hoverName.text;
      string renamed = Riding.OffLine(player, text);
      // Written only where it changes.
      if (!ReferenceEquals(text, renamed) && renamed != text)
        hud.m_hoverName.text = renamed;
    }
  }

  /// <summary>
  /// The patches stay installed; these flags, recomputed by Follow, are what turn each behaviour on
  /// or off per call.
  /// </summary>
  internal static class RideParts
  {
    internal static bool StillOn;
    internal static bool FightInPlaceOn;
    internal static bool StopOn;
    internal static bool PickupOn;
    internal static bool StayWhereLeftOn;
    private static bool wasOn;

    /// <summary>
    /// Each flag needs the module on, its setting, and its feature not lost. Forget runs only on
    /// the change from some part on to none: with only Pickup on, turning RidePickup off gives any
    /// false while wasOn is true, so state is forgotten once; the next Follow sees wasOn false and
    /// doesn't repeat it.
    /// </summary>
    internal static void Follow()
    {
      bool on = Module.IsOn;
      StillOn = on && Settings.RideStill.Value && !RideHooks.Is(RideFeature.Still);
      // A fight in place is asked inside Still's part and has no part of its own.
      FightInPlaceOn = StillOn && !RideHooks.Is(RideFeature.StillFight);
      // Inverted setting: StopOn is true when RideKeepGoing is false.
      StopOn = on && !Settings.RideKeepGoing.Value && !RideHooks.Is(RideFeature.Stop);
      PickupOn = on && Settings.RidePickup.Value && !RideHooks.Is(RideFeature.Pickup);
      // Has no lost flag to check, since no hook in RideHooks belongs to it.
      StayWhereLeftOn = on && Settings.RideStayWhereLeft.Value;
      // Called on every Follow, even with the part off, so Still keeps tracking which saddle the
      // player was on.
      Still.GotOff(StayWhereLeftOn);

      bool any = StillOn || StopOn || PickupOn || StayWhereLeftOn;
      if (wasOn && !any)
        Forget();
      wasOn = any;
    }

    /// <summary>
    /// Clears every flag and all held state without checking wasOn.
    /// </summary>
    internal static void AllOff()
    {
      StayWhereLeftOn = PickupOn = StopOn = FightInPlaceOn = StillOn = wasOn = false;
      Forget();
    }

    private static void Forget()
    {
      Still.Forget();
      Pickup.Forget();
    }
  }

  /// <summary>
  /// Holds state across calls: holding and holdingMount carry one mount from AfterUpdateRiding to
  /// AfterUpdateAI, stoppedMount and stoppedAt anchor the one mount that is standing still, and
  /// rodeLast lets GotOff notice a change of saddle.
  /// </summary>
  internal static class Still
  {
    /// <summary>
    /// Set only for StillAct.FightInPlace; cleared at the start of every AfterUpdateRiding and when
    /// AfterUpdateAI uses it.
    /// </summary>
    private static MonsterAI holding;
    private static Humanoid holdingMount;
    private static Vector3 lookedBefore;
    private static Sadle rodeLast;
    /// <summary>
    /// Only one mount at a time has a remembered stop point.
    /// </summary>
    private static Character stoppedMount;
    private static Vector3 stoppedAt;

    // Where it stood when it was last settled; for any other mount, where it is now.
    internal static Vector3 StoppedAt(Character mount)
    {
      // Example: a mount settled at (10, 0, 5) that has since drifted to (11, 0, 5) still reports
      // (10, 0, 5); any other mount reports where it stands now.
      return mount == stoppedMount ? stoppedAt : mount.transform.position;
    }

    /// <summary>
    /// Runs only when the game's UpdateRiding returned false, so steered comes in false; setting it
    /// true is written back as UpdateRiding's result by StillPatch.
    /// </summary>
    internal static void AfterUpdateRiding(Sadle saddle, ref bool steered)
    {
      holding = null;
      holdingMount = null;

      Character mount = saddle.GetCharacter();
      if (!RideRules.RiddenNotSteering(steered, saddle.isActiveAndEnabled,
        mount != null && mount.IsTamed(), Mounts.Ridden(mount)))
      {
        // A mount leaving the ridden-but-not-steering state loses its anchor, so its next stop
        // records a fresh position.
        if (mount == stoppedMount) stoppedMount = null;
        return;
      }

      // The position is taken on the first call of a stop and kept while the same mount stays
      // stopped, so StoppedAt gives the spot where it settled.
      if (mount != stoppedMount)
      {
        stoppedMount = mount;
        stoppedAt = mount.transform.position;
      }

      MonsterAI ai = mount.GetBaseAI() as MonsterAI;
      if (ai == null)
        return;

      // Any creature target or static target counts as being in a fight.
      bool inAttack = ai.GetTargetCreature() != null || ai.GetStaticTarget() != null;

      // Fighting in place needs its part and a mount that carries a weapon.
      StillFight fighting = Settings.RideStillFight.Value;
      // InPlace falls back to Never when its part is off or the mount isn't a Humanoid, which is
      // what makes the Humanoid cast in the FightInPlace branch hold.
      if (fighting == StillFight.InPlace && (!RideParts.FightInPlaceOn || !(mount is Humanoid)))
        fighting = StillFight.Never;

      switch (RideRules.WhenStill(true, fighting, inAttack))
      {
        // Stops the mount, sets it to walk, resets its random movement and reports it as steered.
        case StillAct.Hold:
          ai.StopMoving();
          mount.SetRun(false);
          ai.ResetRandomMovement();
          steered = true;
          break;
        // Doesn't stop it here; marks the AI so AfterUpdateAI can pin the mount after the AI's own
        // update, and stores the current facing to turn back to.
        case StillAct.FightInPlace:
          holding = ai;
          holdingMount = (Humanoid)mount;
          lookedBefore = RideRules.Facing(mount.GetLookYaw());
          break;
      }
    }

    /// <summary>
    /// Acts only for the AI that the last AfterUpdateRiding marked, and clears the mark before
    /// doing anything so it acts at most once per mark.
    /// </summary>
    internal static void AfterUpdateAI(MonsterAI ai)
    {
      if (holding != ai)
        return;

      Humanoid mount = holdingMount;
      holding = null;
      holdingMount = null;

      // Cancels whatever movement UpdateAI just chose, so the mount stays put while the AI still
      // picks targets.
      ai.StopMoving();
      if (mount == null)
        return;

      mount.SetRun(false);

      Vector3 toward = Vector3.zero;
      bool inReach = TargetInReach(ai, mount, out toward);
      // WhereToLook chooses the target's direction, the facing stored before, or leaves the look
      // unchanged.
      switch (RideRules.WhereToLook(mount.InAttack(), inReach))
      {
        case RideRules.StillLook.Target: mount.SetLookDir(toward, 0f); break;
        case RideRules.StillLook.Before: mount.SetLookDir(lookedBefore, 0f); break;
      }
    }

    /// <summary>
    /// A creature target wins over a static one; only a creature adds its radius, while a static
    /// target is measured to its closest point with radius 0. Returns false without a weapon with
    /// shared data, since the reach comes from m_aiAttackRange.
    /// </summary>
    private static bool TargetInReach(MonsterAI ai, Humanoid mount, out Vector3 toward)
    {
      toward = Vector3.zero;
      ItemDrop.ItemData weapon = mount.GetCurrentWeapon();
      if (weapon == null || weapon.m_shared == null)
        return false;

      Vector3 at = mount.transform.position;
      Vector3 there;
      float radius = 0f;
      Character creature = ai.GetTargetCreature();
      StaticTarget rock = ai.GetStaticTarget();
      if (creature != null)
      {
        there = creature.transform.position;
        radius = creature.GetRadius();
      }
      else if (rock != null)
      {
        there = rock.FindClosestPoint(at);
      }
      else
      {
        return false;
      }

      // Level for distance and aim alike.
      Vector3 away = there - at;
      away.y = 0f;
      // A target almost straight above or below gives no usable direction, so it is treated as out
      // of reach rather than normalising a near-zero vector.
      if (away.sqrMagnitude < 0.0001f)
        return false;
      toward = away.normalized;
      return RideRules.InAttackReach(Vector3.Distance(there, at), radius,
        weapon.m_shared.m_aiAttackRange);
    }

    // A let-go that its own turning already answered is left alone: Riding.TurnsNow.
    internal static void LetGo(Sadle saddle, ref Vector3 moveDir, bool run, bool block)
    {
      // Only for the saddle the local player is on; other riders' saddles are left alone.
      Player me = Player.m_localPlayer;
      if (me == null || Riding.SaddleOf(me) != saddle)
        return;

      bool turns = Riding.TurnsNow && Parts.RideTurnOn;
      // When StopsOnLetGo agrees, the forward input is replaced with -1 before the game's
      // ApplyControlls reads it; RideStopPatch copies this vector back into that call's argument.
      if (RideRules.StopsOnLetGo(true, Settings.RideKeepGoing.Value, moveDir.z, run, block, turns))
        moveDir.z = -1f;
    }

    /// <summary>
    /// Compares the local player's saddle now with the one from the previous call. Example:
    /// rodeLast is saddle A, now is null and on is true, so A's mount is checked; with on false,
    /// rodeLast is still updated, so a later switch-on doesn't act on an old dismount.
    /// </summary>
    internal static void GotOff(bool on)
    {
      Sadle now = Riding.SaddleOf(Player.m_localPlayer);
      Sadle rodeBefore = rodeLast;
      rodeLast = now;

      if (rodeBefore == null || rodeBefore == now || !on)
        return;

      Character mount = rodeBefore.GetCharacter();
      MonsterAI ai = mount != null ? mount.GetBaseAI() as MonsterAI : null;
      ZNetView view = mount != null ? mount.GetComponent<ZNetView>() : null;
      ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
      // Needs a MonsterAI, a valid ZDO, and a tamed mount that isn't dead.
      if (ai == null || zdo == null || !mount.IsTamed() || mount.IsDead())
        return;

      // Passes the ZDO's patrol flag, whether the AI follows someone and whether this client owns
      // the view to StaysWhereLeft; when it agrees, the mount's patrol point is set.
      if (RideRules.StaysWhereLeft(true, zdo.GetBool(ZDOVars.s_patrol, false),
        ai.GetFollowTarget() != null, view.IsOwner()))
        ai.SetPatrolPoint();
    }

    /// <summary>
    /// Drops every reference held across calls, including the stop anchor.
    /// </summary>
    internal static void Forget()
    {
      holding = null;
      holdingMount = null;
      rodeLast = null;
      stoppedMount = null;
    }
  }

  [HarmonyPatch]
  internal static class StillPatch
  {
    private static Sadle saddle;
    private static bool steered;

    private static bool Prepare()
    {
      return RideHooks.SadleUpdateRiding != null && !RideHooks.Is(RideFeature.Still);
    }

    private static MethodBase TargetMethod()
    {
      return RideHooks.SadleUpdateRiding;
    }

    private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
    {
      return RideHooks.Patching(RideFeature.Still, typeof(StillPatch), original, ex, harmony);
    }

    /// <summary>
    /// Skips calls where the game already steered; steered starts false, so if Work fails before
    /// changing it the result stays false, as the game left it.
    /// </summary>
    private static void Postfix(Sadle __instance, ref bool __result)
    {
      if (__result || !RideParts.StillOn || __instance == null)
        return;

      saddle = __instance;
      steered = false;
      Module.Guard("a ridden mount standing still", work);
      __result = steered;
      saddle = null;
    }

    private static readonly System.Action work = Work;
    private static void Work()
    {
      Still.AfterUpdateRiding(saddle, ref steered);
    }
  }

  [HarmonyPatch]
  internal static class StillFightPatch
  {
    private static MonsterAI ai;

    private static bool Prepare()
    {
      return RideHooks.MonsterUpdateAI != null && !RideHooks.Is(RideFeature.StillFight);
    }

    private static MethodBase TargetMethod()
    {
      return RideHooks.MonsterUpdateAI;
    }

    private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
    {
      return RideHooks.Patching(RideFeature.StillFight, typeof(StillFightPatch), original, ex, harmony);
    }

    /// <summary>
    /// Runs after every MonsterAI.UpdateAI, but AfterUpdateAI returns at once for any AI other than
    /// the one held.
    /// </summary>
    private static void Postfix(MonsterAI __instance)
    {
      if (!RideParts.FightInPlaceOn || __instance == null)
        return;

      ai = __instance;
      Module.Guard("a ridden mount fighting in place", work);
      ai = null;
    }

    private static readonly System.Action work = Work;
    private static void Work()
    {
      Still.AfterUpdateAI(ai);
    }
  }

  [HarmonyPatch]
  internal static class RideStopPatch
  {
    private static Sadle saddle;
    private static Vector3 move;
    private static bool run;
    private static bool block;

    private static bool Prepare()
    {
      return RideHooks.SadleApplyControlls != null && !RideHooks.Is(RideFeature.Stop);
    }

    private static MethodBase TargetMethod()
    {
      return RideHooks.SadleApplyControlls;
    }

    private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
    {
      return RideHooks.Patching(RideFeature.Stop, typeof(RideStopPatch), original, ex, harmony);
    }

    /// <summary>
    /// Low priority runs this after normal-priority prefixes, so it sees their changes to the move
    /// vector. __2 and __4 are the third and fifth arguments, passed to LetGo as run and block.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(Sadle __instance, ref Vector3 __0, bool __2, bool __4)
    {
      if (!RideParts.StopOn || __instance == null)
        return;

      saddle = __instance;
      move = __0;
      run = __2;
      block = __4;
      Module.Guard("stopping a mount let go of", work);
      // Copied back whether or not Work changed it, so an unchanged vector is written back as it
      // was.
      __0 = move;
      saddle = null;
    }

    private static readonly System.Action work = Work;
    private static void Work()
    {
      Still.LetGo(saddle, ref move, run, block);
    }
  }

  [HarmonyPatch]
  internal static class PickupPatch
  {
    private static Player player;

    private static bool Prepare()
    {
      return RideHooks.PlayerAutoPickup != null && !RideHooks.Is(RideFeature.Pickup);
    }

    private static MethodBase TargetMethod()
    {
      return RideHooks.PlayerAutoPickup;
    }

    private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
    {
      return RideHooks.Patching(RideFeature.Pickup, typeof(PickupPatch), original, ex, harmony);
    }

    /// <summary>
    /// Widens the range and marks out-of-reach items before the game's AutoPickup runs; Finalizer
    /// undoes both.
    /// </summary>
    private static void Prefix(Player __instance)
    {
      if (!RideParts.PickupOn || __instance == null)
        return;

      player = __instance;
      Module.Guard("auto pickup from the saddle", work);
      player = null;
    }

    private static readonly System.Action work = Work;
    private static void Work()
    {
      Pickup.Before(player);
    }

    /// <summary>
    /// Harmony runs the finalizer even when AutoPickup or the prefix throws, so the range and item
    /// flags are restored either way; the exception is returned unchanged, so Harmony rethrows it.
    /// After copes with calls where the prefix changed nothing.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception)
    {
      Pickup.After();
      return __exception;
    }
  }

  internal static class Pickup
  {
    /// <summary>
    /// OverlapSphereNonAlloc fills at most this many colliders, so any beyond 1024 aren't looked
    /// at.
    /// </summary>
    private static readonly Collider[] Found = new Collider[1024];
    /// <summary>
    /// Items whose m_autoPickup was cleared for this one call; After turns them back on.
    /// </summary>
    private static readonly List<ItemDrop> Spared = new List<ItemDrop>();

    /// <summary>
    /// The changed check stops a second Before from saving the already widened range as the one to
    /// restore.
    /// </summary>
    internal static void Before(Player player)
    {
      if (player != Player.m_localPlayer || changed != null)
        return;

      float reach, centerY, groundY;
      if (!Reach(player, out reach, out centerY, out groundY))
        return;

      // The game's range is saved before it is overwritten, and it stays the limit InPickupReach
      // compares against.
      float savedRange = player.m_autoPickupRange;
      saved = savedRange;
      changed = player;

      float radius = RideRules.PickupRadius(reach, centerY, groundY, savedRange);
      player.m_autoPickupRange = radius;
      // One unit above the feet, matching the centerY that Reach computes.
      Vector3 center = player.transform.position + Vector3.up;
      int count = Physics.OverlapSphereNonAlloc(center, radius, Found, Mask(player));
      for (int i = 0; i < count && i < Found.Length; i++)
      {
        ItemDrop item = ItemOf(Found[i]);
        // Items whose flag was already off are skipped, so After never turns on one the game had
        // off; Spared.Contains skips an item met through a second collider.
        if (item == null || !item.m_autoPickup || Spared.Contains(item))
          continue;

        Vector3 at = item.transform.position;
        Vector3 level = at - center;
        level.y = 0f;
        // Items inside the wider sphere that fail InPickupReach have their m_autoPickup cleared
        // until After.
        if (!RideRules.InPickupReach(Vector3.Distance(at, center), savedRange,
          level.magnitude, reach, at.y, groundY, centerY))
        {
          item.m_autoPickup = false;
          Spared.Add(item);
        }
      }
    }

    /// <summary>
    /// Items are restored first, even when no range was changed; Unity's null check skips items
    /// destroyed meanwhile.
    /// </summary>
    internal static void After()
    {
      for (int i = 0; i < Spared.Count; i++)
        if (Spared[i] != null)
          Spared[i].m_autoPickup = true;
      Spared.Clear();

      if (changed == null)
        return;

      Player player = changed;
      changed = null;
      // The player may have been destroyed since Before; its field is restored only if it still
      // exists.
      if (player != null)
        player.m_autoPickupRange = saved;
    }

    /// <summary>
    /// The radius Before would use right now, with nothing changed; outside the saddle, or with the
    /// part off, it is just the current m_autoPickupRange.
    /// </summary>
    internal static float Range(Player player)
    {
      float settled = player.m_autoPickupRange;
      float reach, centerY, groundY;
      if (!Reach(player, out reach, out centerY, out groundY))
        return settled;
      return RideRules.PickupRadius(reach, centerY, groundY, settled);
    }

    // Only while pickup from the saddle is on, and only from the saddle of whatever you're riding.
    private static bool Reach(Player player, out float along, out float centerY, out float groundY)
    {
      // Outputs are zero whenever this returns false.
      along = centerY = groundY = 0f;
      if (!RideParts.PickupOn)
        return false;

      Sadle saddle = Riding.SaddleOf(player);
      Character mount = saddle != null ? saddle.GetCharacter() : null;
      if (mount == null)
        return false;

      // Reach comes from the setting; the sphere's centre height is one unit above the player and
      // the ground height is the mount's.
      along = Settings.RidePickupRange.Value;
      centerY = player.transform.position.y + 1f;
      groundY = mount.transform.position.y;
      return true;
    }

    // The item on the collider's body, or on the parent of a floating terrain stand-in there.
    private static ItemDrop ItemOf(Collider collider)
    {
      // Colliders without an attached Rigidbody can't belong to an item and give null.
      Rigidbody body = collider != null ? collider.attachedRigidbody : null;
      if (body == null)
        return null;

      ItemDrop item = body.GetComponent<ItemDrop>();
      if (item == null)
      {
        FloatingTerrainDummy dummy = body.gameObject.GetComponent<FloatingTerrainDummy>();
        if (dummy != null && dummy.m_parent != null)
          item = dummy.m_parent.gameObject.GetComponent<ItemDrop>();
      }
      return item;
    }

    // The game's own read of what the sweep touches -- its m_autoPickupMask field's
    // whole value -- with the items layer standing in for a build that doesn't carry it.
    private static AccessTools.FieldRef<Player, int> maskOf;
    private static bool maskLooked;
    private static int fallbackMask;
    /// <summary>
    /// The field is looked up once; if the lookup throws or reads 0, the "item" layer mask is used
    /// instead. That mask is cached once non-zero, so a missing layer is looked up again on each
    /// call.
    /// </summary>
    private static int Mask(Player player)
    {
      if (!maskLooked)
      {
        maskLooked = true;
        try { maskOf = AccessTools.FieldRefAccess<Player, int>("m_autoPickupMask"); }
        catch (System.Exception) { maskOf = null; }
      }
      int read = maskOf != null ? maskOf(player) : 0;
      if (read == 0)
      {
        if (fallbackMask == 0)
          fallbackMask = LayerMask.GetMask("item");
        read = fallbackMask;
      }
      return read;
    }

    /// <summary>
    /// Restores any pending range and item flags the same way After does.
    /// </summary>
    internal static void Forget()
    {
      After();
    }

    /// <summary>
    /// The player whose range is widened: non-null only between Before and After, and also the
    /// guard against a second save.
    /// </summary>
    private static Player changed;
    /// <summary>
    /// The player's own m_autoPickupRange from before Before widened it.
    /// </summary>
    private static float saved;
  }
}
