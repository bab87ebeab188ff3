/*
 * Keeps one "lost" flag per Feature, so a feature's gate can be switched off for the rest of the
 * session when its patch can't be applied. Patch classes hand their Harmony Cleanup result to
 * Patching, which marks the feature lost, pulls back whatever part of that patch class did get
 * applied, and writes one warning. The warning is built from What, which names the behaviour and
 * game method being changed, and Consequence, which says what the player gets instead. Is reads
 * the shared flag array, and the Prepare methods of patch classes such as CrowdPatch check it so a
 * lost gate isn't patched.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace HouseTrained
{
  // <summary>Records the gate patches that couldn't be changed, after restoring each one that was taken
  // in part.</summary>
  internal static class Broken
  {
    /// <summary>
    /// Once a flag is set it stays true, because nothing in this class ever clears one.
    /// </summary>
    internal static bool Is(Feature feature) => lost[(int)feature];

    /// <summary>
    /// Meant to be returned straight from a patch class's Cleanup, as CrowdPatch and
    /// CrowdCountPatch do. Harmony passes the patching exception in, or null after a successful
    /// patch.
    /// </summary>
    internal static Exception Patching(Feature feature, Type patchClass, MethodBase original, Exception error, Harmony harmony)
    {
      // Harmony also calls Cleanup when patching succeeded, with a null error, so a success
      // changes nothing here.
      if (error == null) { return null; }
      // The flag is set before TakeBack and the warning, so the feature counts as lost even if
      // either of those fails.
      lost[(int)feature] = true;
      // A patch class can have some of its Prefix, Postfix or Finalizer attached before a later
      // part fails. Removing them keeps a half-applied gate from running.
      TakeBack(patchClass, original, harmony);
      // The format's {0} follows Consequence's text, which ends in a comma. For SpareSend the
      // message reads "… spared only where they land, on a game running House Trained, until the
      // game is started again." Any exception thrown while building or writing the warning is
      // dropped.
      try { Module.Warn("House Trained couldn't change " + What(feature) + " (another mod's patch on the same method may have failed first): " + string.Format("{0} until the game is started again. The rest of House Trained is not affected.\n{1}", Consequence(feature), error)); }
      catch (Exception) { }
      // Returning null tells Harmony the exception was handled, so one failed gate doesn't stop
      // the rest of the mod from loading.
      return null;
    }

    /// <summary>
    /// Removes from the original method only the patch methods that come from patchClass, leaving
    /// other mods' patches on that method in place.
    /// </summary>
    internal static void TakeBack(Type patchClass, MethodBase original, Harmony harmony)
    {
      // With any of these missing there's nothing to look up or unpatch, so the call quietly does
      // nothing.
      if (patchClass == null || original == null || harmony == null) { return; }
      // These are the four names Harmony recognises as patch methods in a patch class. Each is
      // tried in turn, whether or not the class declares it.
      foreach (string name in new[] { "Prefix", "Postfix", "Finalizer", "Transpiler" })
      {
        // A name the class doesn't declare yields null and is skipped. Each unpatch is caught on
        // its own, so one failure doesn't keep the remaining names from being removed.
        try { var patch = AccessTools.Method(patchClass, name); if (patch != null) { harmony.Unpatch(original, patch); } }
        catch (Exception) { }
      }
    }

    // <summary>Marks a gate as lost when its method is missing from this game's version.</summary>
    internal static void Missing(Feature feature) => lost[(int)feature] = true;

    /// <summary>
    /// Gives the phrase that follows "couldn't change" in the warning: the behaviour in plain
    /// words, then the game method in brackets.
    /// </summary>
    internal static string What(Feature feature)
    {
      // Several features patch the same game method. For example, PensLetGo, GroundTarget,
      // FightTarget and FightHunt all name MonsterAI.UpdateTarget, so the wording tells them apart
      // by what each one changes.
      switch (feature)
      {
        case Feature.SpareSend: return "hits sent to pieces (WearNTear.Damage)";
        case Feature.SpareLand: return "hits landing on pieces (WearNTear.RPC_Damage)";
        case Feature.CropsSend: return "hits sent to crops (Destructible.Damage)";
        case Feature.CropsLand: return "hits landing on crops (Destructible.RPC_Damage)";
        case Feature.FriendlyJudge: return "hits sent to creatures (Character.Damage)";
        case Feature.FriendlyAttacks: return "creatures' attacks (Attack.Start)";
        case Feature.FriendlyAreaObjects: return "area objects (Aoe.Setup)";
        case Feature.FriendlyBlasts: return "projectiles' blasts (Projectile.DoAOE)";
        case Feature.FriendlyProjectiles: return "projectiles (Projectile.Setup)";
        case Feature.FightBackHurt: return "a creature hurt (MonsterAI.OnDamaged)";
        case Feature.FightBackEnemy: return "who is whose enemy (BaseAI.IsEnemy)";
        case Feature.PensGround: return "creatures' footing (Character.UpdateGroundContact)";
        case Feature.PensBirths: return "births (Procreation.Procreate)";
        case Feature.PensEggs: return "eggs laid (ItemDrop.SetQuality)";
        case Feature.PensSetLevel: return "new creatures (Character.SetLevel)";
        case Feature.PensGrowUps: return "growing up (Growup.GrowUpdate)";
        case Feature.PensHatching: return "hatching (EggGrow.GrowUpdate)";
        case Feature.PensSight: return "what creatures see (BaseAI.CanSeeTarget)";
        case Feature.PensAttack: return "creatures' attacks on a target (Humanoid.StartAttack)";
        case Feature.PensFindEnemy: return "creatures finding an enemy (BaseAI.FindEnemy)";
        case Feature.PensLetGo: return "creatures keeping a target (MonsterAI.UpdateTarget)";
        case Feature.PensWander: return "creatures wandering (BaseAI.IdleMovement)";
        case Feature.FeedHand: return "items used on a creature (Tameable.UseItem)";
        case Feature.FeedSaddle: return "items used on a creature's saddle (Sadle.UseItem)";
        case Feature.TameInteract: return "E on a tame (Tameable.Interact)";
        case Feature.TameHover: return "a tame's hover text (Tameable.GetHoverText)";
        case Feature.SaddleInteract: return "E on a saddle (Sadle.Interact)";
        case Feature.SaddleHover: return "a saddle's hover text (Sadle.GetHoverText)";
        case Feature.GroundIdle: return "creatures standing about (BaseAI.IdleMovement)";
        case Feature.GroundTarget: return "creatures keeping a target (MonsterAI.UpdateTarget)";
        case Feature.GroundFollow: return "creatures following a player (BaseAI.Follow)";
        case Feature.TameStayMark: return "the command to follow or stay (Tameable.RPC_Command)";
        case Feature.TameDeathLog: return "a creature's death (Character.OnDeath)";
        case Feature.TameRemovedLog: return "records removed from the world (ZDOMan.RPC_DestroyZDO)";
        case Feature.KnifeWear: return "an attack's hit landing (Attack.OnAttackTrigger)";
        case Feature.KnifeSend: return "hits sent to creatures (Character.Damage)";
        case Feature.KnifeLand: return "hits landing on creatures (Character.RPC_Damage)";
        case Feature.Crowding: return "breeding (Procreation.Procreate)";
        case Feature.CrowdingEggs: return "the count of creatures and objects near a point (SpawnSystem.GetNrOfInstances)";
        case Feature.PenFoodDespawn: return "old loose items removed (ItemDrop.TimedDestruction)";
        case Feature.CatchUpTames: return "tames loading (Procreation.Awake)";
        case Feature.CatchUpEggs: return "eggs loading (EggGrow.Start)";
        case Feature.CatchUpFires: return "fires loading (Fireplace.Awake)";
        case Feature.CatchUpEating: return "a tame eating (MonsterAI.UpdateConsumeItem)";
        case Feature.KnifeBlock: return "a hit blocked (Humanoid.BlockAttack)";
        case Feature.RideKeys: return "the player's keys each frame (Player.Update)";
        case Feature.RideControls: return "the player's buttons and movement (Player.SetControls)";
        case Feature.RideTurn: return "a saddle's controls (Sadle.ApplyControlls)";
        case Feature.RideHover: return "what the player points at (Player.UpdateHover)";
        case Feature.EggsPickup: return "E on an item (ItemDrop.Interact)";
        case Feature.FightTarget: return "tames keeping and choosing a target (MonsterAI.UpdateTarget)";
        case Feature.FightHunt: return "tames finding prey (MonsterAI.UpdateTarget)";
        case Feature.FightHurt: return "a tame hurt (MonsterAI.OnDamaged)";
        case Feature.FightPlayerHit: return "hits landing on you (Character.RPC_Damage)";
        case Feature.FightIdle: return "a staying tame's wander (BaseAI.IdleMovement)";
        case Feature.FightPatrolPoint: return "a patrolling tame's spot (BaseAI.GetPatrolPoint)";
        case Feature.FightCommand: return "the command to follow or stay, for patrols and Attack (Tameable.RPC_Command)";
        case Feature.FightTameHover: return "a tame's hover text, for Patrol (Tameable.GetHoverText)";
        case Feature.FightCrosshair: return "the text under the crosshair, for Attack (Hud.UpdateCrosshair)";
        case Feature.FightSaddleHover: return "a saddle's hover text, for Patrol (Sadle.GetHoverText)";
        // Any Feature without its own case gets this phrase, so a value added to Feature without a
        // case here is reported as the spawn-point gate.
        default: return "creatures' spawn points (BaseAI.GetPatrolPoint)";
      }
    }

    /// <summary>
    /// Gives the words placed before "until the game is started again". That is why every entry
    /// ends in a comma.
    /// </summary>
    internal static string Consequence(Feature feature)
    {
      // A phrase may state what still works, in brackets, because many gates fail without taking
      // down a key or behaviour that another gate handles.
      switch (feature)
      {
        case Feature.SpareSend: return "tames' hits on buildings are spared only where they land, on a game running House Trained,";
        case Feature.SpareLand: return "tames' hits on buildings are spared only where they're sent, and with a share set, not at all,";
        case Feature.CropsSend: return "tames' hits on crops are spared only where they land,";
        case Feature.CropsLand: return "tames' hits on crops are spared only where they're sent, and with a share set, not at all,";
        case Feature.FriendlyJudge: return "friendly fire is off, since nothing could keep it off players and your tames,";
        case Feature.FriendlyAttacks: return "area attacks and swings hurt only enemies, as in the game,";
        case Feature.FriendlyAreaObjects: return "shockwaves, clouds, fire patches and novas hurt only enemies, as in the game,";
        case Feature.FriendlyBlasts: return "projectiles' blasts hurt only enemies, as in the game,";
        case Feature.FriendlyProjectiles: return "projectiles fly past friends, as in the game,";
        // FightBackHurt and FightBackEnemy give the same result: losing either one stops creatures
        // fighting back.
        case Feature.FightBackHurt: return "creatures don't fight back, as in the game,";
        case Feature.FightBackEnemy: return "creatures don't fight back, as in the game,";
        case Feature.PensGround: return "tames stand and climb as in the game,";
        case Feature.PensBirths: return "births land where the game puts them,";
        case Feature.PensEggs: return "eggs land where the game puts them,";
        case Feature.PensSetLevel: return "births, eggs and grow-ups land where the game puts them,";
        case Feature.PensGrowUps: return "grown-ups start where the game puts them,";
        case Feature.PensHatching: return "hatchlings start where the game puts them,";
        case Feature.PensSight: return "tames see over and through walls as in the game (they still don't attack across one),";
        case Feature.PensAttack: return "a tame that sees across a wall attacks across it, as in the game,";
        case Feature.PensFindEnemy: return "tames take the nearest enemy they sense, as in the game (they still let go of one they can't reach),";
        case Feature.PensLetGo: return "tames keep an enemy they can't reach, as in the game,";
        case Feature.PensWander: return "tames wander, stand at the walls and push their heads into them, as in the game,";
        case Feature.FeedHand: return "creatures can't be fed from the hand (throw their food on the ground, as in the game),";
        case Feature.FeedSaddle: return "a saddled creature is fed from the hand only while you look at it, not at its saddle,";
        case Feature.TameInteract: return "E only pets tames that aren't wolves, as in the game, and \"Return to base\" can't keep E from acting,";
        case Feature.TameHover: return "a tame's text says [E] Pet and never shows \"Return to base\", as in the game (its key still works),";
        case Feature.SaddleInteract: return "E always rides at a saddle, even with a key held,";
        case Feature.SaddleHover: return "a saddle's text shows no keys of House Trained (they still work),";
        case Feature.GroundIdle: return "tames wander off a Hoarstone's ground and don't walk back to it,";
        case Feature.GroundTarget: return "tames neither guard a Hoarstone's ground nor let go of an enemy off it,";
        case Feature.GroundFollow: return "a following tame leaves a Hoarstone's ground whatever \"… they may leave it while following you\" says,";
        case Feature.TameStayMark: return "a tame told to stay that isn't a wolf, led far from its spot, may be taken for a spawner's tame by \"Ignore a far-away spawn point\",";
        case Feature.TameDeathLog: return "tames' deaths aren't written to the log,";
        case Feature.TameRemovedLog: return "tames' removals aren't written to the log,";
        case Feature.KnifeWear: return "the butcher knife wears out as in the game, and spares the young only on a game that looks after them and runs House Trained,";
        case Feature.KnifeSend: return "the butcher knife spares the young only on a game that looks after them and runs House Trained,";
        case Feature.KnifeLand: return "the butcher knife spares the young only when your own game swings it,";
        case Feature.Crowding: return "breeding counts crowding as in the game (eggs included, the game's distances),";
        case Feature.CrowdingEggs: return "eggs count toward a hen's crowding, as in the game,";
        case Feature.PenFoodDespawn: return "a pen's food despawns as in the game (it's still kept from auto pickup),";
        case Feature.CatchUpTames: return "breeding doesn't catch up while you're away,";
        case Feature.CatchUpEggs: return "breeding's catch-up takes an egg's warmth as the game left it when it loaded (a fire gone out can lose it),";
        case Feature.CatchUpFires: return "breeding's catch-up hatches no eggs a fire would have kept warm only while you were away,";
        case Feature.CatchUpEating: return "a pen's tames may eat while their catch-up is worked out (a meal more, never a creature),";
        case Feature.KnifeBlock: return "the butcher knife wears when you block with it, as in the game,";
        case Feature.RideKeys: return "the riding keys don't work, so E gets you on and off, as in the game, and A and D don't turn the mount,";
        case Feature.RideControls: return "the mouse buttons and Space get you off while riding, as in the game, and A and D don't turn the mount,";
        case Feature.RideTurn: return "A and D don't turn the mount (it turns as you walk, as in the game),";
        case Feature.RideHover: return "E reaches nothing while riding, as in the game,";
        case Feature.EggsPickup: return "Left Shift + E picks up only the egg you point at, as in the game,";
        case Feature.FightTarget: return "tames go for enemies as in the game (a staying tame lets go of one beyond its alert range from its spot), and don't defend you, go when sent or hunt,";
        case Feature.FightHunt: return "tames don't hunt around their post or their patrol area,";
        case Feature.FightHurt: return "a tame that's hit takes its attacker only when it has nothing else in mind, as in the game, and one Call back or a given-up chase holds it from isn't fought while held,";
        case Feature.FightPlayerHit: return "tames don't hear what hits you, so they defend you only from what's after you (with TargetedYou),";
        case Feature.FightIdle: return "staying tames roam as in the game, and patrolling ones as staying ones,";
        case Feature.FightPatrolPoint: return "a tame patrolling a Hoarstone's ground patrols around its spot instead,";
        case Feature.FightCommand: return "E on a patrolling tame, or one sent by Attack, doesn't take it out of the patrol or the Attack (the Patrol key and Call back still do),";
        case Feature.FightTameHover: return "a tame's text doesn't show the Patrol key (it still works),";
        case Feature.FightCrosshair: return "the Attack key isn't shown under the crosshair (it still works),";
        case Feature.FightSaddleHover: return "a saddle's text doesn't show the Patrol key (it still works there),";
        // The fallback matches What's fallback, so an unlisted feature still gets a consistent
        // warning about spawn points.
        default: return "tames from a spawner run back toward it, as in the game,";
      }
    }

    /// <summary>
    /// One slot for each value of Feature, indexed by its number. Indexing therefore assumes every
    /// Feature's number is at least zero and smaller than the count of its values.
    /// </summary>
    private static readonly bool[] lost = new bool[Enum.GetValues(typeof(Feature)).Length];
  }
}
