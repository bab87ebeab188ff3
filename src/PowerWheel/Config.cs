/*
 * Option enums and small value types for the power wheel: how it opens, what a tap, release or
 * click does, what it shows, and how a pick ends up.
 */
using BepInEx.Configuration;

namespace PowerWheel
{
  internal enum KeyChoice
  {
    GamePowerKey,
    OwnKey
  }

  internal enum TapChoice
  {
    UsesPower,
    Nothing
  }

  internal enum LetGoChoice
  {
    Picks,
    PicksAndUses,
    Closes
  }

  internal enum LeftClickChoice
  {
    Picks,
    PicksAndUses
  }

  internal enum RightClickChoice
  {
    Closes,
    PicksAndUses
  }

  internal enum MessageChoice
  {
    Centre,
    TopLeft,
    None
  }

  internal enum NamesChoice
  {
    OnHover,
    Always
  }

  internal enum ShowChoice
  {
    EarnedOnly,
    AllUnearnedLocked,
    AllAnyPickable
  }

  internal enum CursorChoice
  {
    OnCurrentPower,
    InTheCentre
  }

  internal enum LockedLookChoice
  {
    PadlockOnly,
    DimmedWithPadlock
  }

  internal enum EarnedChoice
  {
    TakenAtStone,
    BossBeatenInWorld,
    Either,
    TrophyAtStone
  }

  internal enum KeySource
  {
    None,
    GameKey,
    OwnKey,
    Gamepad
  }

  /// <summary>
  /// Unknown comes last, so a default KeyState reads as Held, not Unknown.
  /// </summary>
  internal enum KeyState
  {
    Held,
    Released,
    Unknown
  }

  internal enum Outcome
  {
    Nothing,
    Pick,
    PickAndUse
  }

  internal enum PickResult
  {
    Picked,
    AlreadyCurrent,
    Locked,
    CoolingDown
  }

  /// <summary>
  /// BossBeaten is nullable, so besides true and false it can hold no answer. A default struct has
  /// it null, Name null and the other flags false.
  /// </summary>
  internal struct PowerFacts
  {
    internal string Name;
    internal bool IsCurrent;
    internal bool TakenAtStone;
    internal bool? BossBeaten;
    internal bool TrophyPlaced;
  }

  internal enum Via
  {
    Click,
    Release,
    RightClick
  }

}
