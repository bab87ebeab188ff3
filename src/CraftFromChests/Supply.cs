using System;
using System.Collections.Generic;
using DrareVex.Chests;
using UnityEngine;

namespace CraftFromChests;

/// <summary>
/// Asks the chests nearby for what crafting, building or a station needs: finds the chests that hold it by the
/// settings' rules, has them handed to this game (a chest someone else has open gives through his game instead),
/// and tells the request which chests are ready, what arrived, and why the rest didn't come. One request asks at a
/// time; the others wait their turn in the order they came.
/// </summary>
internal static class Supply
{
  private const string Task = "getting materials from the chests";

  private static readonly List<Request> waiting = new List<Request>();
  private static Request asking;
  private static int rounds;

  /// <summary>Starts a request for what is wanted, by key; <paramref name="done"/> hears it once it is finished.</summary>
  internal static Request Start(IDictionary<string, int> wanted, Action<Request> done)
  {
    // While the key lets the chests give their last ones, each key may take as many of them as the chests'
    // spares fall short.
    Dictionary<string, int> lastOnes = null;
    if (LastOne.LiftedNow)
    {
      lastOnes = new Dictionary<string, int>();
      foreach (var pair in wanted) lastOnes[pair.Key] = LastOnePlan.Allowance(pair.Value, Stock.LeavingOneOf(pair.Key));
    }
    var request = new Request(wanted, Settings.Rules(), done, lastOnes) { Round = ++rounds };
    waiting.Add(request);
    Update();
    return request;
  }

  /// <summary>Starts the next request waiting once no claim on chests is running. Called every frame.</summary>
  internal static void Update()
  {
    while (asking == null && waiting.Count > 0 && !ChestClaims.Busy)
    {
      var request = waiting[0];
      waiting.RemoveAt(0);
      if (request.Cancelled) continue;
      Ask(request);
    }
  }

  /// <summary>Drops every request: none of them is finished or told.</summary>
  internal static void Cancel()
  {
    foreach (var request in waiting) request.Cancelled = true;
    waiting.Clear();
    if (asking != null) asking.Cancelled = true;
    asking = null;
  }

  private static void Ask(Request request)
  {
    var player = Player.m_localPlayer;
    if (player == null) { Finish(request, new ClaimResult()); return; }
    var held = new List<Container>();
    var shares = new List<ShareTake>();
    foreach (var chest in ChestFinder.Find(player.transform.position, request.Rules))
    {
      var share = ChestFinder.OpenElsewhere(chest) && ChestShare.CanShare(chest) ? new ShareTake(chest) : null;
      bool holds = false;
      foreach (var want in request.Wanted)
      {
        // A chest open elsewhere gives what it spares; another is asked for if it holds any of a key at all.
        int there = share != null ? ChestStock.Count(chest, want.Key, request.Rules.LeaveOne) : ChestStock.Count(chest, want.Key);
        if (there <= 0) continue;
        holds = true;
        share?.Add(want.Key, Math.Min(there, want.Value));
      }
      if (!holds) continue;
      request.Tried.Add(chest);
      if (share != null) shares.Add(share);
      else held.Add(chest);
    }
    asking = request;
    // Chests this game holds already need no claim.
    if (shares.Count == 0 && held.TrueForAll(Request.Mine))
    {
      var result = new ClaimResult();
      result.Held.AddRange(held);
      Finish(request, result);
      return;
    }
    if (!ChestClaims.Start(Module.Chests, held, shares, request.Rules, result => Finish(request, result), Task))
    {
      asking = null;
      waiting.Insert(0, request);
    }
  }

  private static void Finish(Request request, ClaimResult result)
  {
    if (asking == request) asking = null;
    if (request.Cancelled) return;
    request.Ready.AddRange(result.Held);
    request.InUse += result.InUse;
    request.NoAnswer += result.NoAnswer;
    foreach (var share in result.Shared)
    {
      foreach (var given in share.Given) request.Arrived[given.Key] = request.ArrivedOf(given.Key) + given.Value;
      request.Dropped += share.Dropped;
      request.NoRoom |= share.NoRoom;
      if (share.Status == ShareStatus.Refused) request.InUse++;
      else if (share.Status == ShareStatus.NoAnswer) request.NoAnswer++;
    }
    // What the ready chests and the shares can't cover is left.
    foreach (var want in request.Wanted)
      request.Left[want.Key] = Math.Max(0, want.Value - request.Count(want.Key) - request.ArrivedOf(want.Key));
    request.Finished = true;
    if (request.Done != null) Module.Guard(Task, () => request.Done(request));
  }

  /// <summary>For each key still short, the chests nearby that hold it and why each couldn't give it.</summary>
  internal static List<ShortItem> Explain(Request request, IDictionary<string, int> left, Vector3 centre)
    => ChestExplain.Shortfall(Module.Chests, left, centre, request.Rules);

  /// <summary>Whether a chest nearby that holds some of what is short is about to be opened by another player.</summary>
  internal static bool WaitedOnHolds(IDictionary<string, int> left)
  {
    var player = Player.m_localPlayer;
    if (player == null || left == null) return false;
    foreach (var chest in ChestFinder.WaitedOn(player.transform.position, Settings.Rules()))
      foreach (var shortOf in left)
        if (shortOf.Value > 0 && ChestStock.Count(chest, shortOf.Key) > 0) return true;
    return false;
  }
}
