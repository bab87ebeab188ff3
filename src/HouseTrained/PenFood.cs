/*
 * Keeps food that lies inside an enclosure near tamed creatures from being auto-picked up or
 * despawning, and lets hand-fed items reach HandFeed. FeedPatch and SaddleFeedPatch run after the
 * game's use-item handlers and pass the item to HandFeed.Use only when the game declined it.
 * PenFood.Tick scans item drops around the local player, decides for each one through cached notes
 * whether it stays, and switches m_autoPickup. Held records which drops it changed, so it only
 * restores its own. PenFoodDespawnPatch asks PenFood.KeepFromDespawn before timed destruction, and
 * PenFoodRules holds the pure decisions both paths share. Each patch copies its arguments into
 * static fields, runs a delegate created once under Module.Guard, then clears the references.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace HouseTrained;
[HarmonyPatch]
internal static class FeedPatch
{
  private static Tameable tameable;
  private static Humanoid user;
  private static ItemDrop.ItemData item;
  private static bool used;
  private static bool Prepare ()
  {
    return GameHooks.TameableUseItem != null && ! Broken.Is (Feature.FeedHand);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.TameableUseItem;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.FeedHand, typeof (FeedPatch), original, ex, harmony);
  }
  private static void Postfix (Tameable __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result, bool __runOriginal)
  {
    // Acts only when the game refused the item (__result false) and the original method actually
    // ran, so items the game already accepted are never handled twice.
    if (__result || ! __runOriginal || ! Parts.FeedOn || __0 == null || __1 == null)
      return;
    tameable = __instance;
    user = __0;
    item = __1;
    used = false;
    // Claimed is reset before the call so that HandFeed can set it during Use; a stale true from
    // an earlier call would make this call report success.
    HandFeed.Claimed = false;
    Module.Guard ("feeding a creature from the hand", work);
    tameable = null;
    user = null;
    item = null;
    // Reports the item as used if Use returned true or HandFeed claimed it during the call, so the
    // game treats the interaction as handled.
    __result = used || HandFeed.Claimed;
  }
  /// <summary>
  /// Created once so that each call reuses the same delegate instead of converting the method group
  /// again.
  /// </summary>
  private static readonly Action work = Work;
  private static void Work ()
  {
    used = HandFeed.Use (tameable, user, item);
  }
}
[HarmonyPatch]
internal static class SaddleFeedPatch
{
  private static Sadle saddle;
  private static Humanoid user;
  private static ItemDrop.ItemData item;
  private static bool used;
  private static bool Prepare ()
  {
    return GameHooks.SadleUseItem != null && ! Broken.Is (Feature.FeedSaddle);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.SadleUseItem;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.FeedSaddle, typeof (SaddleFeedPatch), original, ex, harmony);
  }
  private static void Postfix (Sadle __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result, bool __runOriginal)
  {
    if (__result || ! __runOriginal || ! Parts.FeedOn || __instance == null || __0 == null || __1 == null)
      return;
    saddle = __instance;
    user = __0;
    item = __1;
    used = false;
    HandFeed.Claimed = false;
    Module.Guard ("feeding a saddled creature from the hand", work);
    saddle = null;
    user = null;
    item = null;
    __result = used || HandFeed.Claimed;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    // A saddle with no tameable yields false without calling HandFeed.
    var tame = saddle.GetTameable ();
    used = tame != null && HandFeed.Use (tame, user, item);
  }
}
/// <summary>
/// For each key, keeps the last time it was heard and its friendly-fire flag. Deals is true for the
/// caller's own key, or for a key heard with the flag set within Lasts seconds. For example, a key
/// heard at 100 with the flag counts at now 280 (180 &lt;= 180) but not at 280.5.
/// </summary>
internal sealed class Peers
{
  private readonly struct Heard
  {
    internal readonly float At;
    internal readonly bool FriendlyFire;
    internal Heard (float at, bool friendlyFire)
    {
      At = at;
      FriendlyFire = friendlyFire;
    }
  }
  private readonly Dictionary < long, Heard > heard = new Dictionary < long, Heard > ();
  internal const float Lasts = 180f;
  internal int Count => heard.Count;
  internal void Hear (long game, float now, bool friendlyFire)
  {
    // A later Hear for the same key overwrites the earlier time and flag.
    heard [game] = new Heard (now, friendlyFire);
  }
  internal float? LastHeard (long game)
  {
    Heard h;
    return heard.TryGetValue (game, out h) ? h.At : (float?) null;
  }
  internal bool Deals (long game, long self, float now)
  {
    Heard h;
    return game == self || heard.TryGetValue (game, out h) && h.FriendlyFire && now - h.At <= Lasts;
  }
  internal void Clear ()
  {
    heard.Clear ();
  }
}
internal static class PenFood
{
  /// <summary>
  /// Seconds between scans, so Tick scans at most four times a second.
  /// </summary>
  private const float Every = 0.25f;
  private const float RecheckEvery = 5f;
  private const float EaterMargin = 5f;
  /// <summary>
  /// Fresh Look tests allowed per scan; further drops fall back on their cached answer.
  /// </summary>
  private const int MostTests = 8;

  private sealed class Note
  {
    internal float Until;
    internal bool Stays;
    /// <summary>
    /// Tested against Settings.Version, so a note whose version differs from the current one is
    /// tested again.
    /// </summary>
    internal int Version = int.MinValue;
  }
  /// <summary>
  /// Notes are tied to the drop object and go away with it, without this code removing them.
  /// </summary>
  private static readonly ConditionalWeakTable < ItemDrop, Note > Notes = new ();
  /// <summary>
  /// Drops whose auto pickup this code switched off; only these are switched back on later.
  /// </summary>
  private static readonly HashSet < ItemDrop > Held = new ();
  private static readonly List < ItemDrop > Near = new ();
  private static readonly List < ItemDrop > Let = new ();
  /// <summary>
  /// Fixed buffer for OverlapSphereNonAlloc; colliders beyond 256 in one scan are not seen.
  /// </summary>
  private static readonly Collider[] Found = new Collider[256];
  private static readonly Action work = Work;
  private static readonly LogGate LogLines = new ();
  /// <summary>
  /// Reads wallFrom and wallTo, which must be set just before each PenFoodRules call that receives
  /// it.
  /// </summary>
  private static readonly Func < bool > wallBetween = WallBetween;
  private static int itemMask;
  private static float next;
  private static int testsLeft;
  private static Character wallFrom;
  private static Vector3 wallTo;
  internal static void Tick (float now)
  {
    if (! Parts.PenFoodOn) {
      // With the feature off, every drop still held is given back its auto pickup before
      // returning.
      if (Held.Count > 0)
        Module.Guard ("letting a pen's food be picked up again", Forget);
      return;
    }
    if (now < next)
      return;
    next = now + Every;
    Module.Guard ("keeping a pen's food in it", work);
  }
  private static void Work ()
  {
    var local = Player.m_localPlayer;
    if (local == null)
      return;
    if (itemMask == 0)
      itemMask = LayerMask.GetMask ("item");
    var now = Time.time;
    testsLeft = MostTests;
    // Sphere centre is one unit above the player's position. LookRadius gives max(10, range + 8):
    // a pickup range of 2 gives 10, and a range of 5 gives 13.
    var at = local.transform.position + Vector3.up;
    var radius = PenFoodRules.LookRadius (Ride.Pickup.Range (local));
    var count = Physics.OverlapSphereNonAlloc (at, radius, Found, itemMask);
    Near.Clear ();
    for (var i = 0; i < count && i < Found.Length; i ++) {
      var body = Found [i] != null ? Found [i].attachedRigidbody : null;
      var drop = body != null ? body.GetComponent < ItemDrop > () : null;
      // One drop can own several colliders, so duplicates are skipped.
      if (drop != null && ! Near.Contains (drop))
        Near.Add (drop);
    }
    // Nearest first, so the limited fresh tests go to the closest drops.
    Near.Sort ((a, b) => {
      var x = a.transform.position - at;
      var sa = x.sqrMagnitude;
      var y = b.transform.position - at;
      return sa.CompareTo (y.sqrMagnitude);
    });
    foreach (var drop in Near) {
      bool known;
      var stays = Stays (drop, now, out known);
      // Drops without a usable answer are left as they are this scan.
      if (! known)
        continue;
      var held = Held.Contains (drop);
      switch (PenFoodRules.Act (stays, drop.m_autoPickup, held)) {
      case PenFoodAct.Hold:
        drop.m_autoPickup = false;
        Held.Add (drop);
        Tell (drop, "is kept from auto pickup");
        break;
      case PenFoodAct.Let:
        drop.m_autoPickup = true;
        Held.Remove (drop);
        break;
      case PenFoodAct.Forget:
        Held.Remove (drop);
        break;
      }
    }
    Near.Clear ();
    // Drops that have been destroyed compare equal to null in Unity and are removed from Held.
    Held.RemoveWhere (drop => drop == null);
  }
  private static bool Stays (ItemDrop drop, float now, out bool known)
  {
    var note = Notes.GetOrCreateValue (drop);
    var current = note.Version == Settings.Version;
    // A note that matches the current settings version and has not expired is returned without
    // testing.
    if (current && now < note.Until) {
      known = true;
      return note.Stays;
    }
    // With the budget used up, an expired but current note still gives its old answer. A note from
    // older settings reports unknown, so the caller skips that drop.
    if (testsLeft <= 0) {
      known = current;
      return current && note.Stays;
    }
    testsLeft --;
    note.Version = Settings.Version;
    // Randomises the expiry to between 3.75 and 6.25 seconds, so drops seen together are not all
    // retested in the same scan.
    note.Until = now + RecheckEvery * (0.75f + 0.5f * UnityEngine.Random.value);
    note.Stays = Look (drop);
    known = true;
    return note.Stays;
  }
  private static bool Look (ItemDrop drop)
  {
    if (drop.m_itemData?.m_shared == null)
      return false;
    var at = drop.transform.position;
    // In AnyItem mode a drop needs a living tame within reach. Otherwise it needs a tame nearby
    // that eats an item of that name.
    var any = Settings.PenFoodWhich.Value == PenItems.AnyItem;
    var eaten = ! any && EatenNear (drop.m_itemData.m_shared.m_name, at);
    var tameNear = any && TameWithin (at, Settings.PenFoodReach.Value);
    // Rejects non-candidates early, so the enclosure probe only runs for drops that could stay.
    if (! PenFoodRules.Candidate (Settings.PenFoodWhich.Value, drop.IsPiece (), eaten, tameNear))
      return false;
    return PenFoodRules.Stays (true, Settings.PenFoodWhich.Value, drop.IsPiece (), eaten, tameNear,
      PenProbe.Enclosed (at, at.y, Settings.PenFoodReach.Value, Settings.PenFoodGaps.Value, out _));
  }
  private static bool EatenNear (string name, Vector3 at)
  {
    foreach (var who in Character.GetAllCharacters ()) {
      if (who == null || who.IsPlayer () || ! who.IsTamed () || who.IsDead ())
        continue;
      var ai = who.GetBaseAI () as MonsterAI;
      if (ai == null || ai.m_consumeItems == null)
        continue;
      wallFrom = who;
      wallTo = at;
      // Counts when the tame eats this item, stands within its consume search range plus 5, and no
      // fence lies between. Because of && ordering, the fence test runs only when the first two
      // hold. For example, a range of 10 at a distance of 14 passes (14 <= 15).
      if (PenFoodRules.EaterCounts (Eats (ai, name), Vector3.Distance (who.transform.position, at), ai.m_consumeSearchRange, EaterMargin, wallBetween))
        return true;
    }
    return false;
  }
  private static bool Eats (MonsterAI ai, string name)
  {
    foreach (var option in ai.m_consumeItems) {
      // Items are matched by their shared name only.
      if (option != null && option.m_itemData?.m_shared != null && option.m_itemData.m_shared.m_name == name)
        return true;
    }
    return false;
  }
  private static bool WallBetween ()
  {
    var from = wallFrom.transform.position;
    return Walls.FenceBetween (from, from.y, wallTo, wallTo.y);
  }
  private static bool TameWithin (Vector3 at, float within)
  {
    foreach (var who in Character.GetAllCharacters ()) {
      if (who == null || who.IsPlayer () || ! who.IsTamed () || who.IsDead ())
        continue;
      wallFrom = who;
      wallTo = at;
      if (PenFoodRules.TameCounts (Vector3.Distance (who.transform.position, at), within, wallBetween))
        return true;
    }
    return false;
  }
  internal static bool KeepFromDespawn (ItemDrop drop)
  {
    var view = drop.GetComponent < ZNetView > ();
    var zdo = view != null && view.IsValid () ? view.GetZDO () : null;
    // Only the owner of a valid network object decides; otherwise the despawn goes ahead.
    if (zdo == null || ! view.IsOwner () || ZNet.instance == null)
      return false;
    var at = drop.transform.position;
    // Age in seconds is the network time minus the spawn time stored on the ZDO.
    var age = (ZNet.instance.GetTime () - new DateTime (zdo.GetLong (ZDOVars.s_spawnTime, 0L))).TotalSeconds;
    var inBase = at.y > 28f && EffectArea.IsPointInsideArea (at, EffectArea.Type.PlayerBase, 0f) != null;
    // Look runs only when the drop is at least an hour old, outside a player base above height 28,
    // has no player within 25, is not in tar and is not a piece.
    if (! PenFoodRules.WouldDespawn (age, inBase, Player.IsPlayerInRange (at, 25f), drop.InTar (), drop.IsPiece ()))
      return false;
    var note = Notes.GetOrCreateValue (drop);
    note.Version = Settings.Version;
    // Refreshes the note so the next scan reuses this answer for RecheckEvery seconds.
    note.Until = Time.time + RecheckEvery;
    note.Stays = Look (drop);
    if (note.Stays)
      Tell (drop, "is kept from despawning");
    return note.Stays;
  }
  private static void Tell (ItemDrop drop, string what)
  {
    // The message text and a 10-second interval go to LogLines.Due, so repeated lines of the same
    // kind are held back.
    if (Settings.PenFoodLog.Value && LogLines.Due (what, Time.time, 10f))
      Module.Log.LogInfo ($"House Trained: {Utils.GetPrefabName (drop.gameObject)} in a pen {what} (food in pens).");
  }
  internal static void Forget ()
  {
    Let.Clear ();
    // Held is copied and emptied first, then auto pickup is restored on each copied drop that
    // still exists.
    Let.AddRange (Held);
    Held.Clear ();
    foreach (var drop in Let)
      if (drop != null)
        drop.m_autoPickup = true;
    Let.Clear ();
  }
}

internal static class PenFoodRules
{
  internal static float LookRadius (float autoPickupRange)
  {
    return Math.Max (10f, autoPickupRange + 8f);
  }
  internal static bool EaterNear (float distance, float searchRange, float margin)
  {
    return distance <= searchRange + margin;
  }
  internal static bool EaterCounts (bool eats, float distance, float searchRange, float margin, Func<bool> wallBetween)
  {
    return eats && EaterNear (distance, searchRange, margin) && ! wallBetween ();
  }
  internal static bool TameCounts (float distance, float within, Func<bool> wallBetween)
  {
    return distance <= within && ! wallBetween ();
  }
  internal static bool Candidate (PenItems which, bool piece, bool eatenByATameNear, bool tameWithinReach)
  {
    if (piece)
      return false;
    return which == PenItems.AnyItem ? tameWithinReach : eatenByATameNear;
  }
  internal static bool Stays (bool on, PenItems which, bool piece, bool eatenByATameNear, bool tameWithinReach, bool enclosed)
  {
    return on && Candidate (which, piece, eatenByATameNear, tameWithinReach) && enclosed;
  }
  /// <summary>
  /// Stays with auto pickup on gives Hold; stays with it already off gives None. Not staying and
  /// not held gives None. Held with auto pickup turned back on elsewhere gives Forget, which only
  /// drops tracking; held and still off gives Let, which restores it.
  /// </summary>
  internal static PenFoodAct Act (bool stays, bool autoPickup, bool heldByThisPart)
  {
    if (stays)
      return autoPickup ? PenFoodAct.Hold : PenFoodAct.None;
    if (! heldByThisPart)
      return PenFoodAct.None;
    return autoPickup ? PenFoodAct.Forget : PenFoodAct.Let;
  }
  internal static bool WouldDespawn (double ageSeconds, bool inBase, bool playerWithin25, bool inTar, bool piece)
  {
    return ageSeconds >= 3600 && ! inBase && ! playerWithin25 && ! inTar && ! piece;
  }
}
[HarmonyPatch]
internal static class PenFoodDespawnPatch
{
  private static ItemDrop drop;
  private static bool keep;
  private static bool Prepare ()
  {
    return GameHooks.TimedDestruction != null && ! Broken.Is (Feature.PenFoodDespawn);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.TimedDestruction;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PenFoodDespawn, typeof (PenFoodDespawnPatch), original, ex, harmony);
  }
  private static bool Prefix (ItemDrop __instance)
  {
    // Returning true lets the timed destruction run unchanged.
    if (! Parts.PenFoodKeepOn || __instance == null)
      return true;
    drop = __instance;
    keep = false;
    Module.Guard ("keeping a pen's food from despawning", work);
    drop = null;
    // Returning false makes Harmony skip the original, so the drop is not destroyed this time.
    return ! keep;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    keep = PenFood.KeepFromDespawn (drop);
  }
}
