using UnityEngine;

namespace HouseTrained
{
  /// <summary>
  /// Every game method a part of the mod changes, one value each. Broken keeps one flag per value,
  /// indexed by the number, so the values run from zero with no gaps, in the order Broken.What names them.
  /// </summary>
  internal enum Feature
  {
    SpareSend, SpareLand, CropsSend, CropsLand,
    FriendlyJudge, FriendlyAttacks, FriendlyAreaObjects, FriendlyBlasts, FriendlyProjectiles,
    FightBackHurt, FightBackEnemy,
    PensGround, PensBirths, PensEggs, PensSetLevel, PensGrowUps, PensHatching, PensSight, PensAttack,
    PensFindEnemy, PensLetGo, PensWander,
    FeedHand, FeedSaddle, TameInteract, TameHover, SaddleInteract, SaddleHover,
    GroundIdle, GroundTarget, GroundFollow, TameStayMark, TameDeathLog, TameRemovedLog,
    KnifeWear, KnifeSend, KnifeLand, Crowding, CrowdingEggs, PenFoodDespawn,
    CatchUpTames, CatchUpEggs, CatchUpFires, CatchUpEating, KnifeBlock,
    RideKeys, RideControls, RideTurn, RideHover, EggsPickup,
    FightTarget, FightHunt, FightHurt, FightPlayerHit, FightIdle, FightPatrolPoint, FightCommand,
    FightTameHover, FightCrosshair, FightSaddleHover,
    PensFarHome
  }

  /// <summary>Where a tame stands toward a Hoarstone's ground.</summary>
  internal enum GroundState { None, Inside, Returning, Away, Following }

  /// <summary>What a creature stands on: another creature, the ground, or a building piece.</summary>
  internal enum GroundKind { Creature, Terrain, WallPiece }

  /// <summary>The steps of a penned tame's walk to its wander point.</summary>
  internal enum WalkPhase { Fresh, Heading, Turning }

  /// <summary>Which pieces count as a pen's wall.</summary>
  internal enum WallKind { PiecesPlayersBuilt, AnyBuildingPiece }

  /// <summary>Which tames a part looks after: all of them, or only those in its list.</summary>
  internal enum WhichTames { EveryTame, TheList }

  /// <summary>When a tame in a pen guards or hunts out of it.</summary>
  internal enum PennedGuard { ThroughAnOpenGate, Never, Always }

  /// <summary>The owner's answer to a feeding asked over the network; sent as its number.</summary>
  internal enum FeedAnswer { Fed, NotFed, NotHungry, Off, Gone, NotOwner }

  /// <summary>What a use of food on a tame comes to.</summary>
  internal enum FeedVerdict { Feed, Game, NotHungry }

  /// <summary>When a tame takes food from the hand; sent as its number.</summary>
  internal enum FeedWhen { OnlyWhenHungry, AnyTime }

  /// <summary>What happens to food a tame won't take.</summary>
  internal enum TameRefusal { KeepItAndSayWhy, EatItYourself }

  /// <summary>What to do with an item lying in a pen.</summary>
  internal enum PenFoodAct { None, Hold, Let, Forget }

  /// <summary>Which items in a pen are kept.</summary>
  internal enum PenItems { FoodATameThereEats, AnyItem }

  /// <summary>What a being of the breeding catch-up is.</summary>
  internal enum Form { Adult, Young, Egg }

  /// <summary>What becomes of a catch-up's note.</summary>
  internal enum NoteFate { Ours, Elsewhere, Drop, Wait }

  /// <summary>Which eggs Shift+E picks up.</summary>
  internal enum EggKinds { SameKind, EveryEgg }

  /// <summary>Where the eggs picked up are counted from.</summary>
  internal enum EggCenter { TheEgg, You }

  /// <summary>Which eggs by their warmth.</summary>
  internal enum EggWarmth { EveryEgg, OnlyCold, OnlyWarm }

  /// <summary>What a button does while riding.</summary>
  internal enum MountButton { FirstAttack, SecondAttack, ThirdAttack, Jump, Nothing, AsTheGame }

  /// <summary>How long a mount waits between its attacks.</summary>
  internal enum AttackWait { EachAttacksOwnWaitOnly, EachAttacksOwnWait, BetweenAnyTwo, NoWait }

  /// <summary>How a try at a mount's attack went.</summary>
  internal enum AttackTry { Started, Busy, Cannot, Waiting }

  /// <summary>What a riding key press leads to next.</summary>
  internal enum PressNext { Done, DoneSay, Keep }

  /// <summary>A riding key.</summary>
  internal enum RideKey { None, GetOn, GetOff, Power }

  /// <summary>What the player points at, for the get-on key.</summary>
  internal enum RideAim { Nothing, Saddle, Tame, TameFar }

  /// <summary>What E at a saddle does.</summary>
  internal enum SaddleUse { OpensBag, LikeTheCreature, Rides, Nothing }

  /// <summary>How a mount standing still fights.</summary>
  internal enum StillFight { InPlace, Chases, Never }

  /// <summary>What a standing mount does this frame.</summary>
  internal enum StillAct { Game, Hold, FightInPlace }

  /// <summary>The facts a friendly-fire hit is judged on.</summary>
  internal struct FriendlyFacts
  {
    internal bool WildAttacker;
    internal bool AttackerIsBoss;
    internal bool AttackerInNever;
    internal bool AttackerMayDeal;
    internal bool TargetIsSelf;
    internal bool TargetIsPlayer;
    internal bool TargetIsTamed;
    internal bool TargetIsEnemy;
    internal bool SameKind;
  }

  /// <summary>The friendly-fire settings a hit is judged by.</summary>
  internal struct FriendlyChoices
  {
    internal bool OwnKind;
    internal bool Bosses;
    internal bool HurtTames;
    internal int SharePercent;
  }

  /// <summary>One egg the Shift+E sweep found.</summary>
  internal struct EggSeen
  {
    internal int Id;
    internal float Distance;
    internal bool Reserved;
    internal string Kind;
    internal string Name;
    internal int Stack;
    internal int MaxStack;
    internal int WorldLevel;
  }

  /// <summary>The world as a penned tame's wander picker sees it.</summary>
  internal interface IWanderWorld
  {
    bool Snap(Vector3 candidate, out Vector3 onMesh);
    bool Valid(Vector3 point);
    bool Clear(Vector3 point, Vector3 facing, float margin);
    bool HavePath(Vector3 from, Vector3 to, out Vector3 arrival);
    bool HeadClear(Vector3 point, Vector3 facing);
  }

  /// <summary>What the breeding catch-up asks of the world: its random draws, whether food can be reached, and warmth.</summary>
  internal interface IBreedWorld
  {
    double Random(int being, long draw);
    bool Pathable(Being eater, FoodStack food);
    double WarmUntil(Spot at, EggKind egg, double from);
  }
}
