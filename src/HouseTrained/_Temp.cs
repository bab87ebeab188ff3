using System;
using System.Collections.Generic;
using UnityEngine;
namespace HouseTrained
{
  internal sealed class BreedSim
  {
    internal static BreedSim Start(double until, double start, List<Being> beings, List<FoodStack> food, Dictionary<string, BreedKind> kinds, Dictionary<string, YoungKind> young, Dictionary<string, EggKind> eggs, IBreedWorld world, int mostNew, BreedOptions options) => null;
    internal bool Step(int events) => true;
    internal BreedResult Result => null;
  }
  internal static class BreedPlan
  {
    internal static double MealToWrite(double a, double b) => a;
    internal static IEnumerable<Being> ToPutIn(List<Being> beings, Func<Being, bool> fell) => null;
  }
  internal static class BreedRandom { internal static double Of(ulong seed, int being, long draw) => 0; }
}
namespace HouseTrained.Icons
{
  internal static class TameStates
  {
    internal static Func<Character, bool> Kept;
    internal static void NewFrame() { }
    internal static HouseTrained.Fight.SicCommand CommandOf(Player p) => default;
    internal static IEnumerable<Player> Players => null;
    internal static bool Read(Character c, Player me, string name, out TameFacts facts) { facts = default; return false; }
    internal static bool IsKept(Character c) => false;
    internal static void Forget() { }
  }
  internal static class IconShapes
  {
    internal static Shape Of(TameIcon icon) => Shape.Target;
    internal static Sprite Sprite(Shape s) => null;
  }
}
