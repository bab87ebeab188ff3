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
}
