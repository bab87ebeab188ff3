using CraftFromChests;
using DrareVex.Chests;
using DrareVex.Kit;
using UnityEngine;

namespace CraftFromChests;

internal static class Messages
{
  // Why the chests fell short: a chest open by someone else, a chest that wasn't handed over in
  // time, or the chests simply not holding enough.
  internal static void Short(Request request, string what)
  {
    string why;
    string reason = null;
    Player player = Player.m_localPlayer;
    // A cancelled or unfinished request, or no local player, is not explained, and the checks
    // below give the reason.
    if (request != null && request.Finished && !request.Cancelled && player != null)
    {
      var shorts = Supply.Explain(request, request.Left, player.transform.position);
      ChestExplain.Log(Module.Chests, "Getting " + what + " from the chests", shorts);
      // The explained shortfalls give the reason told, where they have one.
      reason = ChestExplain.ShortReason(shorts);
    }
    // The order decides which reason is told when several hold: an owner not yet answering, then
    // chests in use, then the explained reason, then no answer, no room, and holds.
    if (request == null) why = "the chests nearby don't hold enough";
    else if (!request.Finished) why = "a chest's owner hasn't answered yet";
    else if (request.InUse > 0)
      why = request.InUse == 1 ? "a chest with some of it is open by someone else"
        : string.Format("{0} chests with some of it are open by someone else", request.InUse);
    else if (reason != null) why = reason;
    else if (request.NoAnswer > 0) why = "a chest wasn't handed to you in time";
    else if (request.NoRoom) why = "your inventory has no room for it from a chest a friend has open";
    else if (Supply.WaitedOnHolds(request.Left)) why = "someone else is about to open a chest with some of it; try again in a few seconds";
    else why = "the chests nearby don't hold enough";
    Center("Couldn't get " + what + " from the chests: " + why + ".");
  }

  // Where the craft itself was refused: a chest taken over or reserved during the craft, or what is
  // carried or in the chests changed. A request that wasn't covered is told as a shortfall.
  internal static void Refused(Request request, string what)
  {
    // Anything not finished and covered was short of items, not refused.
    if (request == null || !request.Finished || request.Cancelled || !request.Covered)
    { Short(request, what); return; }
    if (request.TakenOver > 0)
      Center("Couldn't craft it: someone else opened or reserved a chest it was using during the craft. Press Craft again.");
    else if (request.ReservedSince > 0)
      Center("Couldn't craft it: a chest it was using was reserved during the craft. Press Craft again.");
    else
      Center("Couldn't craft it: what you carry or the chests changed during the craft. Press Craft again.");
  }

  internal static void Center(string text)
  {
    Say.Center(text);
  }

  internal static void TopLeft(string text)
  {
    Say.TopLeft(text, false);
  }
}
