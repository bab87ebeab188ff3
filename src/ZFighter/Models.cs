/*
 * Three enums without behaviour; each numbers its members from zero in order, so NoPreference is
 * 3.
 */
namespace ZFighter
{
  // Options.
  internal enum WhichPieces
  {
    EveryPiece,
    OnlyListedPieces
  }

  internal enum OthersPieces
  {
    FixedToo,
    OnlyMine
  }

  internal enum OnTop
  {
    SmallerPiece,
    BiggerPiece,
    ByKind,
    NoPreference,
  }
}
