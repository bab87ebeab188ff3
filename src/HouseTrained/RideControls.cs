using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace HouseTrained
{
  /// <summary>
  /// The riding part's own vocabulary: its parts, how far the
  /// remounting and weapon keys reach, and the reading of a
  /// saddle's text.
  /// </summary>
  internal static class RideRules
  {
    /// <summary>
    /// Entries are "creature: weapon, weapon" separated by semicolons, in the format ReadList
    /// reads.
    /// </summary>
    internal const string DefaultList =
      "Lox: lox_bite, lox_stomp; "
      + "Asksvin: Asksvin_Bite, Asksvin_Pounce, Asksvin_Headbutt; "
      + "Moose_spiritcaller: spiritmoose_horns, spiritmoose_hooves, spiritmoose_horns_sweep";

    // How far below the lower of the ground and the centre an item
    // still counts as within reach.
    internal const float PickupBelowFeet = 1f;

    /// <summary>
    /// Who rides with which weapons, read from the saddle's text:
    /// "Lox: lox_bite, lox_stomp; Wolf: Wolf_Bite".
    /// The first part before ":" is whose, the rest are prefabs,
    /// ";" or new lines before the next whose.
    /// Unknown prefabs are kept as written (other mods).
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> ReadList(string text, System.Func<string, string> normal)
    {
      // Creature names compare by exact case, unlike the weapon names in Order.
      var all = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(
        StringComparer.Ordinal);
      if (string.IsNullOrEmpty(text))
      {
        return all;
      }
      // Semicolons and line breaks both end an entry, so the text may be written on one line or
      // many.
      foreach (var whole in text.Split(new[] { ';', '\n', '\r' },
                 StringSplitOptions.RemoveEmptyEntries))
      {
        // A piece with no colon names no creature and is dropped whole.
        int colon = whole.IndexOf(':');
        if (colon < 0)
        {
          continue;
        }
        string who = normal(whole.Substring(0, colon));
        // Empty names are skipped, and a name seen again keeps only its first line; later
        // duplicates are ignored.
        if (string.IsNullOrEmpty(who) || all.ContainsKey(who))
        {
          continue;
        }
        var names = new System.Collections.Generic.List<string>();
        foreach (string name in whole.Substring(colon + 1).Split(','))
        {
          string trimmed = name.Trim();
          if (trimmed.Length > 0)
          {
            names.Add(trimmed);
          }
        }
        all[who] = names;
      }
      return all;
    }

    /// <summary>
    /// The weapons in the order the saddle's text lists them, so
    /// first attack lands on the first listed one, second on the
    /// second, and so on.  Names match regardless of case; weapons
    /// the text does not name are left out, unless it names none
    /// of them, then all keep their own order.
    /// </summary>
    internal static System.Collections.Generic.List<string> Order(
      System.Collections.Generic.IList<string> own,
      System.Collections.Generic.IList<string> listed)
    {
      var result = new System.Collections.Generic.List<string>();
      if (listed != null)
      {
        foreach (string name in listed)
        {
          foreach (string it in own)
          {
            // Each listed name takes the first matching weapon not already taken, so a name listed
            // twice is used only once.
            if (string.Equals(name, it, StringComparison.OrdinalIgnoreCase)
              && !result.Contains(it))
            {
              result.Add(it);
              break;
            }
          }
        }
      }
      // Also the result when listed is null or names nothing the creature has.
      if (result.Count == 0)
      {
        result.AddRange(own);
      }
      return result;
    }

    /// <summary>
    /// Which of the creature's weapons a button swings: -1 is none
    /// at all, 0 the first, 1 and 2 the second and third.
    /// </summary>
    internal static int Slot(MountButton use)
    {
      switch (use)
      {
        case MountButton.FirstAttack: return 0;
        case MountButton.SecondAttack: return 1;
        case MountButton.ThirdAttack: return 2;
        default: return -1;
      }
    }

    /// <summary>
    /// The button setting the rider chose, or the game's own
    /// handling when attacks are off.
    /// </summary>
    internal static MountButton Use(MountButton setting, bool attacksOn)
    {
      return attacksOn ? setting : MountButton.AsTheGame;
    }

    /// <summary>
    /// Whether a swing may begin: its own wait since the same
    /// weapon began one, or the creature's own wait since any.
    /// BetweenAnyTwo waits only for the latter.
    /// </summary>
    internal static bool Ready(AttackWait wait, float sinceThis, float ownWait, float sinceAny, float creatureWait, out float waitLeft)
    {
      float left = 0f;
      if (wait == AttackWait.EachAttacksOwnWait ||
        wait == AttackWait.BetweenAnyTwo)
      {
        // With a creature wait of 2 and 0.5 since any swing, 1.5 is left; EachAttacksOwnWait then
        // keeps the larger of this and the weapon's own wait left.
        if (sinceAny < creatureWait)
        {
          left = creatureWait - sinceAny;
        }
      }
      if (wait == AttackWait.EachAttacksOwnWait ||
        wait == AttackWait.EachAttacksOwnWaitOnly)
      {
        // Written as a negated greater-than so an own wait equal to the time passed still counts
        // as waiting; the floor below then makes the wait left positive, so the swing is refused
        // that frame.
        if (!(sinceThis > ownWait))
        {
          // Floored at 0.01 so an exact tie still counts as waiting.
          left = Math.Max(left, Math.Max(ownWait - sinceThis, 0.01f));
        }
      }
      waitLeft = left;
      // Negated so that a left of zero or less means ready; with EachAttacksOwnWaitOnly and the weapon's wait
      // already passed, left stays 0 and the swing may begin.
      return !(left > 0f);
    }

    /// <summary>
    /// How far the creature turns on this frame from a sideways
    /// push: none when pushed backwards, nor, unless steering while
    /// walking is on, when pushed forward or running; scaled by how
    /// far the stick pushes.
    /// </summary>
    internal static float TurnStep(float moveX, float moveZ, bool run, bool steerWalking, float degreesPerSecond, float dt)
    {
      // Pushes below half to the side, and any clear backward push, never turn.
      if (Math.Abs(moveX) < 0.5f || moveZ < -0.5f)
      {
        return 0f;
      }
      if ((moveZ > 0.5f || run) && !steerWalking)
      {
        return 0f;
      }
      // A push of 0.8 to the side at 90 degrees a second over a 0.02 frame turns 0.8 * 90 * 0.02 =
      // 1.44 degrees; the push is capped at 1.
      return Math.Sign(moveX) * Math.Min(1f, Math.Abs(moveX)) * degreesPerSecond * dt;
    }

    /// <summary>
    /// Whether a sideways push of the stick turns the body rather than
    /// steering: a hard sideways push with the stick not pushed forward
    /// or back and not running.
    /// </summary>
    internal static bool TurnsOnSpot(float moveX, float moveZ, bool run)
    {
      // Exactly half sideways already turns on the spot, and exactly half forward or back still
      // counts as not pushed.
      return Math.Abs(moveX) >= 0.5f && Math.Abs(moveZ) <= 0.5f && !run;
    }

    /// <summary>
    /// The turn in degrees a second, the settings' own if given,
    /// else the saddle's, else the game's 90.
    /// </summary>
    internal static float TurnSpeed(int setting, float mountsOwn)
    {
      // Zero or less in the settings means none given.
      if (setting > 0)
      {
        return setting;
      }
      return mountsOwn > 0f ? mountsOwn : 90f;
    }

    /// <summary>
    /// What one frame's key reads ask for: while riding the power
    /// key (over the off key only when it has more modifiers) or
    /// getting off, else getting on at a saddle; nothing at all
    /// when the keys are off.
    /// </summary>
    internal static RideKey Pick(bool keysOn, bool riding, bool atSaddle,
      bool onDown, bool offDown, int offMods, bool powerDown, int powerMods)
    {
      if (!keysOn)
      {
        return RideKey.None;
      }
      if (riding)
      {
        // Both held: power wins only with strictly more modifiers, so equal modifiers fall through
        // to getting off.
        if (powerDown && (!offDown || powerMods > offMods))
        {
          return RideKey.Power;
        }
        return offDown ? RideKey.GetOff : RideKey.None;
      }
      return atSaddle && onDown ? RideKey.GetOn : RideKey.None;
    }

    /// <summary>
    /// Whether a press of the on key at this aim gets the player
    /// onto the tamed, saddled creature: at a saddle, or pointing
    /// at the tame itself when allowed anywhere, always within use
    /// range of the seat.
    /// </summary>
    internal static bool GetsOnAt(RideAim aim, bool anywhere, bool tamed,
      bool wearsSaddle, float toSeat, float useRange)
    {
      if (!tamed || !wearsSaddle)
      {
        return false;
      }
      // The tame itself counts only when remounting anywhere is allowed; either way the seat must
      // be strictly nearer than the use range.
      if (aim == RideAim.Saddle
        || (anywhere && (aim == RideAim.Tame || aim == RideAim.TameFar)))
      {
        return toSeat < useRange;
      }
      return false;
    }

    /// <summary>
    /// Whether a press of the off key outright climbs off: only with
    /// nothing there to take it.
    /// </summary>
    internal static bool GetOffCounts(bool offDown, bool pointsAtSomething)
    {
      return offDown && !pointsAtSomething;
    }

    /// <summary>
    /// Whether a press has somewhere to go: pointing at something
    /// other than the creature.
    /// </summary>
    internal static bool TakesThePress(bool pointsAt, bool atCreature)
    {
      return pointsAt && !atCreature;
    }

    /// <summary>
    /// Whether the hint line shows the off key: the setting on, keys
    /// on, the key usable, no gamepad, riding, and nothing there to
    /// take the press.
    /// </summary>
    internal static bool ShowsOffLine(bool setting, bool keysOn,
      bool offUsable, bool gamepad, bool riding, bool pointsAtSomething)
    {
      return setting && keysOn && offUsable && !gamepad && riding
        && !pointsAtSomething;
    }

    /// <summary>
    /// Whether the hint line shows the remounting key: keys on and
    /// allowed anywhere, the key usable, no gamepad, not riding, and
    /// a tamed saddled creature nobody rides within use range.
    /// </summary>
    internal static bool ShowsRideLine(bool keysOn, bool anywhere,
      bool onUsable, bool gamepad, bool riding, bool tamed,
      bool wearsSaddle, bool ridden, float toSeat, float useRange)
    {
      return keysOn && anywhere && onUsable && !gamepad && !riding
        && tamed && wearsSaddle && !ridden && toSeat < useRange;
    }

    /// <summary>
    /// Whether jumping may begin: the creature's own jump, or a hop.
    /// </summary>
    internal static bool Jumps(bool ownJump, bool hop)
    {
      return ownJump || hop;
    }

    /// <summary>
    /// Whether something stands within hand reach: the game's reach
    /// widened by the hover offset and by any extra distance.
    /// </summary>
    internal static bool InReach(float distance, float gameReach,
      float hoverOffset, float extra)
    {
      // A negative extra adds nothing; it never shrinks the reach below the game's.
      return distance < gameReach + hoverOffset + Math.Max(0f, extra);
    }

    /// <summary>
    /// Whether a chest left open is still within its auto-close
    /// distance.
    /// </summary>
    internal static bool ChestStaysOpen(float fromSeat, float autoClose)
    {
      // Exactly at the auto-close distance the chest still stays open.
      return fromSeat <= autoClose;
    }

    /// <summary>
    /// The button a press is used as: the rider's choice, but none
    /// while placing with the mouse.
    /// </summary>
    internal static MountButton ButtonUse(MountButton setting,
      bool attacksOn, bool placing, bool mouse)
    {
      var use = Use(setting, attacksOn);
      // A mouse click while placing is kept for placing, unless the button is already unused.
      if (placing && mouse && use != MountButton.Nothing)
      {
        return MountButton.Nothing;
      }
      return use;
    }

    /// <summary>
    /// Whether the off key is kept from the game's own handling.
    /// </summary>
    internal static bool KeepsEFromGame(bool keysOn, bool offUsable, bool takesKeys)
    {
      return keysOn && offUsable && takesKeys;
    }

    /// <summary>
    /// Whether the ordinary dodge's own key is freed for the
    /// riding keys.
    /// </summary>
    internal static bool ClearsDodge(bool keysOn, bool offUsable)
    {
      return keysOn && offUsable;
    }

    /// <summary>
    /// What the saddle of a hovered object means for the riding key:
    /// the game's own answer, the creature to ride, nothing at all,
    /// or the saddle's bag to open.
    /// </summary>
    internal enum SaddleE { Game, Creature, Nothing, Bag }

    internal static SaddleE AtSaddle(bool keysOn, bool onUsable, bool byKey,
      bool alt, bool gamepad, bool ridden, SaddleUse use)
    {
      // Any of these hands the saddle back to the game; Rides is also the game's own answer, so it
      // never reaches the switch.
      if (!keysOn || !onUsable || byKey || alt || gamepad || ridden
        || use == SaddleUse.Rides)
      {
        return SaddleE.Game;
      }
      switch (use)
      {
        case SaddleUse.OpensBag: return SaddleE.Bag;
        case SaddleUse.Nothing: return SaddleE.Nothing;
        default: return SaddleE.Creature;
      }
    }

    /// <summary>
    /// One frame's swallow of the on key: two more frames while the
    /// key or its button is down, then counting down, holding on as
    /// long as any frames are left.
    /// </summary>
    internal static int Swallow(int framesLeft, bool keyHeld, bool buttonDown,
      out bool keep)
    {
      // A held key or button keeps the count at 2 so the press is still swallowed for two frames
      // after letting go; from 2 it goes 1, then 0, holding on for both.
      if (keyHeld || buttonDown)
      {
        keep = true;
        return 2;
      }
      if (framesLeft > 0)
      {
        keep = true;
        return framesLeft - 1;
      }
      keep = false;
      return 0;
    }

    /// <summary>
    /// The riding keys' claims into into[1..3] (on, off, power):
    /// the on key when not riding at a saddle, the off and power
    /// keys while riding, each only when usable; 0 for no claim.
    /// </summary>
    internal static void Claims(bool keysOn, bool riding, bool atSaddle,
      int onKey, bool onUsable, int offKey, bool offUsable,
      int powerKey, bool powerUsable, int[] into)
    {
      // Slot 0 is left for the caller to stamp the frame that Watched checks against; these calls
      // always expect an array of at least four.
      into[1] = keysOn && !riding && atSaddle && onUsable ? onKey : 0;
      into[2] = keysOn && riding && offUsable ? offKey : 0;
      into[3] = keysOn && riding && powerUsable ? powerKey : 0;
    }

    /// <summary>
    /// Whether a published claim covers the key this frame: a claim
    /// written on this or the previous frame naming the key.
    /// </summary>
    internal static bool Watched(int[] published, int frame, int key)
    {
      // The claim is stale unless its frame stamp is this frame or the one before; a stamp of 5 is
      // accepted on frames 5 and 6 only. A key of 0 never matches, since 0 means no claim.
      if (published == null || published.Length < 4 || key == 0
        || published[0] < frame - 1 || published[0] > frame)
      {
        return false;
      }
      return published[1] == key || published[2] == key || published[3] == key;
    }

    /// <summary>
    /// Why a press was refused: its own line when the player can
    /// still move, only for lack of a seat, or for another reason.
    /// </summary>
    internal enum RefusalWhy { ItsOwnLine, SeatOnly, Other }
    internal static RefusalWhy WhyRefused(bool ranGame, bool canMove, bool seated,
      bool otherReason)
    {
      // A press the game never ran, or one refused for another cause, is never blamed on the seat.
      if (!ranGame || otherReason)
      {
        return RefusalWhy.Other;
      }
      if (canMove)
      {
        return RefusalWhy.ItsOwnLine;
      }
      return seated ? RefusalWhy.SeatOnly : RefusalWhy.Other;
    }

    /// <summary>
    /// What follows a power press refused only for lack of a seat
    /// while riding with a power: say it is not ready while it cools
    /// down, else get off and use it; anything else does nothing.
    /// </summary>
    internal enum PowerRefusal { Nothing, SayNotReady, GetOffAndUse }
    internal static PowerRefusal AfterRefusal(bool riding, bool hasPower,
      float cooldown, RefusalWhy why)
    {
      if (!riding || !hasPower || why != RefusalWhy.SeatOnly)
      {
        return PowerRefusal.Nothing;
      }
      // A power still cooling down is only reported; the player is not taken off for it.
      return cooldown > 0f ? PowerRefusal.SayNotReady : PowerRefusal.GetOffAndUse;
    }

    /// <summary>
    /// The body turn this frame gets: the angle per second times the
    /// frame, but none when the last worked-out turn is older than a
    /// tenth of a second, so missed frames do not add up to a jump.
    /// </summary>
    internal static float FrameTurn(float degreesPerSecond,
      float sinceWorkedOut, float dt)
    {
      // A turn worked out 0.05 seconds ago at 90 degrees a second and a frame of 0.02 gives 1.8
      // degrees; one worked out 0.2 seconds ago, or with a negative time, gives none.
      return sinceWorkedOut >= 0f && sinceWorkedOut <= 0.1f
        ? degreesPerSecond * dt : 0f;
    }

    /// <summary>
    /// What a still-held press asks of the next frame: busy within
    /// its lifetime asks again, a wait within the lifetime waits,
    /// a wait beyond it ends with its own line, else it is done.
    /// </summary>
    internal static PressNext AfterTry(AttackTry tried, float waitLeft, float keptLeft)
    {
      switch (tried)
      {
        case AttackTry.Busy:
          return keptLeft > 0f ? PressNext.Keep : PressNext.Done;
        case AttackTry.Waiting:
          // A wait of 0.3 with 0.5 of the press's life left is kept for later frames; a wait of
          // 0.8 would outlast the press, so it ends and says why.
          return keptLeft > 0f && waitLeft <= keptLeft
            ? PressNext.Keep : PressNext.DoneSay;
        default:
          return PressNext.Done;
      }
    }

    /// <summary>
    /// Whether a ridden tame the game reports as not moving is
    /// steered by the active saddle.
    /// </summary>
    internal static bool RiddenNotSteering(bool gameAnswer, bool saddleActive,
      bool tamed, bool ridden)
    {
      return !gameAnswer && saddleActive && tamed && ridden;
    }

    /// <summary>
    /// Where a creature standing still looks: at its attack, at a
    /// target in reach, or straight ahead.
    /// </summary>
    internal enum StillLook { Attack, Target, Before }

    internal static StillAct WhenStill(bool standsStill, StillFight fight, bool hasTarget)
    {
      if (!standsStill)
      {
        return StillAct.Game;
      }
      if (!hasTarget || fight == StillFight.Never)
      {
        return StillAct.Hold;
      }
      // Only Chases leaves a creature with a target to the game; every other setting fights where
      // it stands.
      return fight != StillFight.Chases
        ? StillAct.FightInPlace
        : StillAct.Game;
    }

    /// <summary>
    /// Whether the creature should stop where it is: on, not kept
    /// going, no forward or backward push, not running, not blocking
    /// and not turning.
    /// </summary>
    internal static bool StopsOnLetGo(bool on, bool keepsGoing, float moveZ,
      bool run, bool block, bool turning)
    {
      // Pushes within half either way count as no push.
      return on && !keepsGoing && !(moveZ > 0.5f) && !(moveZ < -0.5f)
        && !run && !block && !turning;
    }

    /// <summary>
    /// Whether the creature is truly ridden: the game says so, and
    /// either the local player rides it or it is not run here.
    /// </summary>
    internal static bool TrulyRidden(bool gameSaysRider, bool localRidesIt,
      bool runHere)
    {
      // When this process runs the creature, the game's rider counts only if it is the local
      // player.
      return gameSaysRider && (localRidesIt || !runHere);
    }

    // The look's forward direction, flattened onto the ground.
    internal static UnityEngine.Vector3 Facing(UnityEngine.Quaternion lookYaw)
    {
      var forward = lookYaw * Vector3.forward;
      forward.y = 0f;
      // Looking straight up or down leaves almost no flat direction, so plain forward is used
      // instead of a normalised near-zero vector.
      return forward.sqrMagnitude > 1e-8f
        ? forward.normalized
        : Vector3.forward;
    }

    internal static StillLook WhereToLook(bool inAttack, bool targetInReach)
    {
      if (inAttack)
      {
        return StillLook.Attack;
      }
      return targetInReach ? StillLook.Target : StillLook.Before;
    }

    /// <summary>
    /// Whether a target stands within the attack's reach, its own
    /// radius taken off the distance.
    /// </summary>
    internal static bool InAttackReach(float distance, float targetRadius, float attackRange)
    {
      // A target 5 away with radius 1.5 is 3.5 from its edge, in reach of an attack range of 4.
      return distance - targetRadius < attackRange;
    }

    /// <summary>
    /// Whether the creature stays where it was left: told to stay,
    /// following no one, and run by this process.
    /// </summary>
    internal static bool StaysWhereLeft(bool on, bool toldToStay, bool follows, bool runHere)
    {
      return on && toldToStay && !follows && runHere;
    }

    /// <summary>
    /// The pick-up reach: at least the game's own range, else the
    /// distance made of the flat distance along and the larger of
    /// the height down to below the feet and up to the ground.
    /// </summary>
    internal static float PickupRadius(float along, float centerY, float groundY, float gameRange)
    {
      // With the centre at 2 and the ground at 0.5, the drop to 1 below the lower one is 2 - (0.5
      // - 1) = 2.5 and the rise is 0, so height is 2.5; with along 2 the reach is sqrt(4 + 6.25) =
      // about 3.2.
      float height = Math.Max(centerY - (Math.Min(groundY, centerY) - PickupBelowFeet),
        Math.Max(groundY, centerY) - centerY);
      // A negative along counts as zero.
      float reach = (float)Math.Sqrt(Math.Max(0f, along) * Math.Max(0f, along)
        + height * height);
      return Math.Max(gameRange, reach);
    }

    /// <summary>
    /// Whether an item lies within reach: within the game's range
    /// from the centre, or no farther flat than along and at a height
    /// between just below the lower and the higher of the ground and
    /// the centre.
    /// </summary>
    internal static bool InPickupReach(float fromCenter, float gameRange,
      float flat, float along, float itemY, float groundY, float centerY)
    {
      if (fromCenter <= gameRange)
      {
        return true;
      }
      // With the ground at 0.5 and the centre at 2, heights from -0.5 up to 2 count.
      var below = Math.Min(groundY, centerY) - PickupBelowFeet;
      var above = Math.Max(groundY, centerY);
      return flat <= along && itemY >= below && itemY <= above;
    }
  }

  [HarmonyPatch]
  internal static class RideControlsPatch
  {
    // The rider's inputs while the saddle works on them.
    static Player player;
    static Sadle saddle;
    static Vector3 move;
    static bool attack, attackHold, secondary,
      secondaryHold, block, blockHold, jump, run, dodge;

    /// <summary>
    /// The patch is applied only when the game method was found and the part has not been marked as
    /// broken.
    /// </summary>
    static bool Prepare()
      => GameHooks.PlayerSetControls != null
        && !Broken.Is(Feature.RideControls);

    static MethodBase TargetMethod() => GameHooks.PlayerSetControls;

    /// <summary>
    /// A failure while patching is passed to Broken, which decides what Harmony gets back.
    /// </summary>
    static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
      => Broken.Patching(Feature.RideControls, typeof(RideControlsPatch),
        original, ex, harmony);

    // Before the inputs are read: what they were is stored away
    // unchanged, the saddle works out what the creature is to have,
    // and what remains then is given instead.
    static void Prefix(Player __instance, ref Vector3 __0, ref bool __1,
      ref bool __2, ref bool __3, ref bool __4, ref bool __5, ref bool __6,
      ref bool __7, bool __9, ref bool __11)
    {
      // Reset on every call, even for other players or with the part off, so the turn patch never
      // acts on a value from an earlier frame.
      Riding.TurnsNow = false;
      if (!Parts.RideControlsOn || __instance == null
        || __instance != Player.m_localPlayer
        || Riding.SaddleOf(__instance) == null)
      {
        return;
      }
      player = __instance;
      // Set only at the end of Work, so a failure part way through leaves it null and the changed
      // inputs are thrown away.
      saddle = null;
      move = __0;
      attack = __1;
      attackHold = __2;
      secondary = __3;
      secondaryHold = __4;
      block = __5;
      blockHold = __6;
      jump = __7;
      // The run input is taken in by value and never written back; the saddle may read it but
      // cannot change it for the game.
      run = __9;
      dodge = __11;
      Module.Guard("the rider's buttons", work);
      // When Work found no saddle, or the guarded call failed before setting it, the game's own
      // inputs are left untouched and the shared state is cleared so the next frame starts empty.
      if (saddle == null)
      {
        Riding.TurnsNow = false;
        player = null;
        saddle = null;
        return;
      }
      __0 = move;
      __1 = attack;
      __2 = attackHold;
      __3 = secondary;
      __4 = secondaryHold;
      __5 = block;
      __6 = blockHold;
      __7 = jump;
      __11 = dodge;
      // Cleared after each call so a later frame never works on a player or saddle left over from
      // this one.
      player = null;
      saddle = null;
    }

    static void Work()
    {
      var steering = Riding.SaddleOf(player);
      if (steering == null)
      {
        return;
      }
      Riding.Controls(player, steering, ref move, ref attack, ref attackHold,
        ref secondary, ref secondaryHold, ref block, ref blockHold,
        ref jump, run, ref dodge);
      saddle = steering;
    }

    /// <summary>
    /// Kept as one delegate so each frame's guarded call makes no new one.
    /// </summary>
    internal static readonly Action work = Work;
  }

  [HarmonyPatch]
  internal static class RideTurnPatch
  {
    static bool Prepare()
      => GameHooks.SadleApplyControlls != null
        && !Broken.Is(Feature.RideTurn);

    static MethodBase TargetMethod() => GameHooks.SadleApplyControlls;

    static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
      => Broken.Patching(Feature.RideTurn, typeof(RideTurnPatch),
        original, ex, harmony);

    static void Prefix(Sadle __instance, ref bool __4)
    {
      // Forces the flag only for the saddle the local player sits on, and only in a frame where
      // the controls prefix asked for a turn.
      if (Riding.TurnsNow && Parts.RideTurnOn && __instance != null
        && Riding.SaddleOf(Player.m_localPlayer) == __instance)
      {
        __4 = true;
      }
    }
  }

  /// What the crosshair points at while riding.
  [HarmonyPatch]
  internal static class RideHoverPatch
  {
    static Player player;
    static GameObject hovering;
    static Character creature;

    static bool Prepare()
      => GameHooks.PlayerUpdateHover != null
        && GameHooks.Hovering != null
        && GameHooks.HoveringCreature != null
        && !Broken.Is(Feature.RideHover);

    static MethodBase TargetMethod() => GameHooks.PlayerUpdateHover;

    static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
      => Broken.Patching(Feature.RideHover, typeof(RideHoverPatch),
        original, ex, harmony);

    static void Postfix(Player __instance)
    {
      // Runs only for the local player while seated on something; either the world part or the
      // keys part being on is enough.
      if (!(Parts.RideWorldOn || Parts.RideKeysOn) || __instance == null
        || __instance != Player.m_localPlayer
        || __instance.GetDoodadController() == null)
      {
        return;
      }
      player = __instance;
      hovering = GameHooks.Hovering(__instance);
      creature = GameHooks.HoveringCreature(__instance);
      var objectWas = hovering;
      var creatureWas = creature;
      Module.Guard("pointing at the world while riding", work);
      // Written back only when the guarded work changed something, so the game's own hover result
      // is otherwise left exactly as it found it.
      if (hovering != objectWas || creature != creatureWas)
      {
        GameHooks.Hovering(__instance) = hovering;
        GameHooks.HoveringCreature(__instance) = creature;
      }
      player = null;
      hovering = null;
      creature = null;
    }

    static void Work()
    {
      Riding.Hover(player, ref hovering, ref creature);
    }

    internal static readonly Action work = Work;
  }
}
