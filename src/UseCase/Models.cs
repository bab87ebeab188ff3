/*
 * Holds only enums, with no behaviour; each enum numbers its members from zero in declaration
 * order, so reordering members changes their underlying values.
 */
using UnityEngine;

namespace UseCase
{
  internal enum UseKind
  {
    /// <summary>
    /// Building is 0 and BallistaTargets is 15, counting one per member.
    /// </summary>
    Building,
    Crafting,
    Upgrading,
    Refueling,
    Processing,
    Summoning,
    LockedDoors,
    Taming,
    FishingBait,
    Ammo,
    Fireworks,
    Buying,
    Selling,
    Traders,
    GuardianStones,
    BallistaTargets,
  }
  internal enum ProcessingNumber
  {
    StationHolds,
    PerProduct
  }
  internal enum UpgradeNumber
  {
    PerLevel,
    EachLevel,
  }
  internal enum Where
  {
    Inventory,
    Trader,
    CraftingCost,
    BuildCost
  }
  internal enum UnknownLine
  {
    HiddenWithAmount,
    Hidden,
    LeftOut,
    CountedAtTheEnd
  }
  internal enum ShowWhen
  {
    OnHover,
    WhileKeyHeld,
    ToggledByKey,
  }
}
