using System.Collections.Generic;
using UnityEngine;

namespace UseCase
{
  // which resource, and where it was shown, each tooltip was last noted for, with the frame of the note
  internal static class Sources
  {
    private const int Tidy = 400;   // notes of tooltips since destroyed are pruned once this many pile up
    private static readonly Dictionary<int, (UITooltip tooltip, string resource, Where where, int frame)> notes = new Dictionary<int, (UITooltip, string, Where, int)>();

    /// <summary>
    /// Keyed by instance ID, so a tooltip noted again overwrites its older note rather than adding
    /// one.
    /// </summary>
    internal static void Note(UITooltip tooltip, string resource, Where where)
    {
      if (tooltip == null || string.IsNullOrEmpty(resource))
      {
        return;
      }

      int at = tooltip.GetInstanceID();
      // Pruning runs only when a new tooltip would grow past Tidy; updating one already noted
      // never prunes.
      if (notes.Count >= Tidy && !notes.ContainsKey(at))
      {
        Prune();
      }
      notes[at] = (tooltip, resource, where, Time.frameCount);
    }

    // a note counts as fresh when it was written this frame or the one before
    internal static bool TryGet(UITooltip tooltip, out string resource, out Where where, out bool fresh)
    {
      if (tooltip != null && notes.TryGetValue(tooltip.GetInstanceID(), out (UITooltip, string, Where, int) note))
      {
        resource = note.Item2;
        where = note.Item3;
        // Written on frame 100, a note is fresh on frames 100 and 101 and stale from 102.
        fresh = note.Item4 >= Time.frameCount - 1;
        return true;
      }
      resource = null;
      where = Where.Inventory;
      fresh = false;
      return false;
    }

    internal static void Clear() => notes.Clear();

    private static void Prune()
    {
      List<int> gone = new List<int>();
      foreach (KeyValuePair<int, (UITooltip tooltip, string resource, Where where, int frame)> note in notes)
      {
        // Unity's overloaded == is true for a destroyed tooltip, so this finds notes whose tooltip
        // is gone.
        if (note.Value.tooltip == null)
        {
          gone.Add(note.Key);
        }
      }
      foreach (int at in gone)
      {
        notes.Remove(at);
      }
      // With 400 or more tooltips still alive, everything is dropped so the table cannot grow
      // without bound; those tooltips are noted again when next shown.
      if (notes.Count >= Tidy)
      {
        notes.Clear();
      }
    }
  }
}
