using BepInEx.Configuration;

namespace PortionControl
{
  /// <summary>
  /// Each member names one way to treat the player's own stack in the split list.
  /// </summary>
  internal enum OwnStack
  {
    GreyedOut,
    Hidden,
    JustEnoughToStopBeingEncumbered
  }

  internal enum WhenUnusable
  {
    GreyedOut,
    Hidden
  }

  internal enum PercentRounding
  {
    Down,
    Up
  }

  /// <summary>
  /// Chooses which stack a max-weight split is aimed at.
  /// </summary>
  internal enum MaxWeightTarget
  {
    OnTheCursor,
    StraightAcross
  }

  internal enum WithCurrencyPocket
  {
    OneClickButtonsHidden,
    OneClickButtonsShown
  }

  internal enum SplitLayout
  {
    InTheWindow,
    BesideTheWindow,
  }

  /// <summary>Which kinds the chest window's -1 and Max weight leave one of.</summary>
  internal enum LeaveOneOf
  {
    EveryKind,
    StackableKindsOnly
  }

  /// <summary>What a click on the chest window's Max weight button takes.</summary>
  internal enum MaxWeightClick
  {
    TakeAllItCan,
    LeaveOneOfEachKind
  }

  /// <summary>What becomes of what is left over when a right-click splits a stack unevenly.</summary>
  internal enum Leftover
  {
    LeaveIt,
    TakeIt
  }
}
