using System.Collections.Generic;
using DrareVex.Chests;
using DrareVex.HoarstoneGround;
using UnityEngine;

namespace CraftFromChests;

// The totals of what the chests hold for meals: the chests in the chest range, or on Hoarstone
// ground the loaded chests on the area found around the station. A count is kept for a short while
// so that repeated questions don't count again.
internal static class MealTotals
{
  /// <summary>
  /// Goes up each time a count or the carried totals are worked out again, so the code reading them
  /// can tell they changed.
  /// </summary>
  internal static int Version { get; private set; }

  // The ground area found around a station is kept for a while; at most sixteen are kept.
  private const float EveryLoadedChest = 100000f; // Well past any real Hoarstone pad.
  private const float GroundKeptFor = 30f;
  /// <summary>
  /// The most questions the ground search may ask in one frame, shared by all stations: only the
  /// first call in a frame grows a search.
  /// </summary>
  private const int QuestionsAFrame = 1500;

  private sealed class Found
  {
    internal bool Answered;
    internal GroundArea Area;
    internal GroundArea Search;
    internal float At;
    internal Vector3 From;
  }

  private static readonly Dictionary<int, Found> grounds = new();
  /// <summary>
  /// Starts true so the first search after loading or Forget may start afresh.
  /// </summary>
  private static bool reopened = true;
  private static int grewInFrame = -1;

  private static Dictionary<string, int> counts;
  private static float countedAt;
  private static int countedFor;
  private static Vector3 countedFrom;

  internal static Dictionary<string, int> For(Player player, CraftingStation station)
  {
    // Nothing to count from yet: no chest is asked at all - what is carried is counted on its own
    // (Carried).
    GroundArea area;
    Vector3 stationAt = station != null ? station.transform.position : player.transform.position;
    MealSource source = SourceAt(station, stationAt, out area);
    // None means the ground area is still being searched; null tells the caller there is no count
    // yet.
    if (source == MealSource.None) return null;
    // The station, the chest range and the chest settings the count depends on.
    int stationId = station != null ? station.GetInstanceID() : 0;
    // Every fact a count depends on is folded into one number, each step multiplying by 31; two
    // different sets of facts can still meet on the same number.
    float chestRange = ChestSettings.RangeOf(Settings.Range);
    int facts = (int)source;
    facts = facts * 31 + stationId;
    facts = facts * 31 + chestRange.GetHashCode();
    facts = facts * 31 + (int)Settings.Chests.Value;
    facts = facts * 31 + (Settings.PersonalChests.Value ? 1 : 0);
    facts = facts * 31 + (int)Settings.Reserved.Value;
    facts = facts * 31 + (int)Settings.MealReservedChests.Value;
    // On the ground the count is taken from the station, which stays put; otherwise from the
    // player, who may walk.
    Vector3 from = source == MealSource.Ground ? stationAt : player.transform.position;
    float now = Time.unscaledTime;
    // A count is reused for a few seconds while nothing it depends on changed and the point it was
    // counted from hasn't moved.
    float seconds = Mathf.Max(0.25f, Settings.MealSeconds.Value);
    // now >= countedAt drops a count whose time lies ahead, as after the clock was reset.
    if (counts != null && facts == countedFor && now - countedAt < seconds && now >= countedAt &&
        (from - countedFrom).sqrMagnitude <= 1f)
      return counts;
    var rules = Settings.Rules();
    bool reserved = MealRules.CountsReserved(Settings.MealReservedChests.Value, rules.UseReserved);
    // On the ground every loaded chest is handed over, and the area decides which of them count.
    if (source == MealSource.Ground) rules.Range = EveryLoadedChest; // Every loaded chest.
    var chests = new List<MealChest>();
    foreach (Container container in ChestFinder.Find(from, rules, true))
    {
      var inv = container.GetInventory();
      if (inv == null) continue;
      var at = container.transform.position;
      var chest = new MealChest { X = at.x, Z = at.z, Reserved = ChestReserve.IsReserved(container) };
      foreach (ItemDrop.ItemData item in inv.GetAllItems())
        if (item?.m_shared != null) chest.Items.Add(new KeyValuePair<string, int>(item.m_shared.m_name, item.m_stack));
      chests.Add(chest);
    }
    counts = MealRules.Count(chests, reserved,
      area == null ? null : (System.Func<double, double, bool>)((x, z) => area.Holds(x, z, Inside)));
    countedFor = facts;
    countedAt = now;
    countedFrom = from;
    Version++;
    return counts;
  }

  // What the player carries, counted again only when the inventory's items or stacks changed.
  internal static Dictionary<string, int> Carried(Player player)
  {
    var items = player.GetInventory().GetAllItems();
    int count = items.Count;
    foreach (ItemDrop.ItemData item in items)
      count = count * 31 + (item?.m_stack ?? 0) + (item?.m_shared?.m_name?.GetHashCode() ?? 0);
    if (count == carriedSum) return carried;
    carriedSum = count;
    carried.Clear();
    foreach (ItemDrop.ItemData item in items)
      if (item?.m_shared != null) MealRules.Add(carried, item.m_shared.m_name, item.m_stack);
    Version++;
    return carried;
  }

  private static readonly Dictionary<string, int> carried = new();
  private static int carriedSum = -1;

  // Where the meal counts come from, and on Hoarstone ground the area found around the station.
  // The area is searched a little each frame; until it is first found nothing is counted.
  private static MealSource SourceAt(CraftingStation station, Vector3 at, out GroundArea area)
  {
    area = null;
    MealChests which = Settings.MealWhichChests.Value;
    if (which == MealChests.ChestRange) return MealSource.ChestRange;
    bool hoarstone = Ground.Now == Ground.Standing.On;
    bool onArea = false;
    if (hoarstone)
    {
      int stationId = station != null ? station.GetInstanceID() : 0;
      float now = Time.unscaledTime;
      if (!grounds.TryGetValue(stationId, out Found found))
      {
        // Past sixteen stations every kept area is dropped at once, not just the oldest.
        if (grounds.Count >= 16) grounds.Clear();
        found = new Found();
        grounds[stationId] = found;
      }
      // A new search starts only when none is running and: nothing was ever answered, a reopen
      // found the kept area older than thirty seconds, or, with no station, the point moved more
      // than two units (the compare is on the squared distance, 4).
      if (found.Search == null && (!found.Answered ||
          (reopened && (now - found.At > GroundKeptFor || now < found.At)) ||
          (stationId == 0 && (at - found.From).sqrMagnitude > 4)))
      {
        found.Search = GroundArea.Start(at.x, at.z, Inside, 40000);
        found.At = now;
        found.From = at;
        // When no search can start, the answer is that there is no area, and it isn't looked for
        // again until the rules above call for it.
        if (found.Search == null)
        {
          found.Answered = true;
          found.Area = null;
        }
      }
      // A reopen is used up by the first station asked, whatever the answer.
      reopened = false;
      if (found.Search != null)
      {
        bool first = Time.frameCount != grewInFrame;
        grewInFrame = Time.frameCount;
        if (first && found.Search.Grow(QuestionsAFrame))
        {
          found.Area = found.Search;
          found.Answered = true;
          found.Search = null;
          counts = null; // A count taken before the area was found is dropped.
        }
        else if (!found.Answered) return MealSource.None;
      }
      area = found.Area;
      onArea = area != null;
    }
    return MealRules.Source(which, Settings.MealAway.Value, hoarstone, onArea);
  }

  // Whether a point counts as on the Hoarstone ground.
  private static bool Inside(double x, double z)
  {
    // The point is put at height zero; the last argument is passed as 1.
    return Ground.Inside(new Vector3((float)x, 0, (float)z), 1);
  }

  // A reopened station looks for its ground area again once the kept one is old; the kept count
  // is dropped either way.
  internal static void Closed() { reopened = true; counts = null; }
  internal static void Stale() { counts = null; }

  // Drops the kept counts and ground areas.
  internal static void Forget()
  {
    counts = null;
    grounds.Clear();
    carriedSum = -1;
    reopened = true;
  }
}
