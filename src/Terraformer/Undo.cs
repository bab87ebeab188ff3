using System.Collections.Generic;
using UnityEngine;

namespace Terraformer;
internal static class Undo
{
    /// <summary>
    /// Extra distance around the reach, in world units, that every recorded box and heightmap
    /// search takes in, so edges the game smooths just outside the stroke are still noted.
    /// </summary>
    internal const float Margin = 2f;
    /// <summary>
    /// Newest click last; Trim keeps at most five, and a change of ZNet.instance empties it so a
    /// click from another world is never undone here.
    /// </summary>
    private static readonly List<Entry> Kept = new();
    /// <summary>
    /// Per zone, the points as they were before the click and the grid indices they came from, in
    /// the same order; the first noting of a zone wins.
    /// </summary>
    private static readonly Dictionary<TerrainComp, (PointRecord[] Was, int[] Indices)> Noted = new();
    private static readonly List<Heightmap> Around = new();
    private static ZNet world;
    private static Entry recording;
    internal static int Count => Kept.Count;
    // What each zone held right after the game saved it this click.
    private static readonly Dictionary<TerrainComp, PointRecord[]> SavedAs = new();
    // The zones handed in by the game this click, whose operation counter the game has moved itself.
    private static readonly HashSet<TerrainComp> Turned = new();

    // Starts recording one click under the given name, with the piece's cost unless building is free.
    internal static void Start(string name, float reach, Piece piece)
    {
        // A new click drops whatever an unfinished one noted, so no zone carries another click's
        // "before".
        Noted.Clear();
        SavedAs.Clear();
        Turned.Clear();
        recording = new Entry { Name = name, Reach = reach };
        // With no resources, or with the free-build key set, the cost stays empty and an undo
        // refunds nothing.
        if (piece?.m_resources == null || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
        {
            return;
        }

        foreach (Piece.Requirement req in piece.m_resources)
        {
            // Only level-0 amounts are counted, and requirements of zero or less are skipped.
            int amount = req?.m_resItem != null ? req.GetAmount(0) : 0;
            if (amount > 0)
            {
                // The prefab's name, looked up again in ObjectDB for the refund.
                recording.Cost.Add((req.m_resItem.gameObject.name, amount));
            }
        }
    }

    // Every zone a click reached is noted before any of it is changed, so each can be undone a click at a time afterwards.
    internal static void Before(TerrainComp compiler, Vector3 position, float reach)
    {
        if (recording is not { } entry || compiler == null)
        {
            return;
        }

        // The neighbourhood is noted only on the first call of a click, using the first position;
        // later calls in the same click only note the zone handed in.
        if (!entry.Placed)
        {
            entry.Placed = true;
            entry.Position = position;
            // Reach only grows, so a larger brush later in the click widens the box instead of
            // shrinking it.
            entry.Reach = Mathf.Max(entry.Reach, reach);
            Around.Clear();
            Heightmap.FindHeightmap(position, entry.Reach + Margin, Around);
            foreach (Heightmap map in Around)
            {
                if (map != null && !map.IsDistantLod)
                {
                    Note(TerrainComp.FindTerrainCompiler(map.transform.position), entry);
                }
            }
        }

        // The zone handed in is noted even if the heightmap search missed it, and is marked as one
        // whose counter the game moves itself.
        Note(compiler, entry);
        Turned.Add(compiler);
    }

    // Called when the game saves a zone: keeps what the zone holds now, or forgets it when nothing was written.
    internal static void Saved(TerrainComp compiler, bool wrote)
    {
        if (recording != null && compiler != null && Noted.TryGetValue(compiler, out (PointRecord[] We, int[] Indices) mid))
        {
            // Nothing written means any earlier saved copy no longer matches what the game stored,
            // so Finish will save the zone again.
            if (!wrote)
            {
                SavedAs.Remove(compiler);
                return;
            }
            // Only the points noted before the click are compared, the same indices Finish checks
            // later.
            PointRecord[] after = Snapshot(compiler, mid.Indices);
            if (after != null)
            {
                SavedAs[compiler] = after;
            }
        }
    }

    // The given points of one zone as they are now; null when a field can't be read.
    private static PointRecord[] Snapshot(TerrainComp compiler, int[] indices)
    {
        float[] level = GameHooks.LevelDelta.Invoke(compiler);
        float[] smooth = GameHooks.SmoothDelta.Invoke(compiler);
        bool[] heightChanged = GameHooks.ModifiedHeight.Invoke(compiler);
        Color[] paint = GameHooks.PaintMask.Invoke(compiler);
        bool[] painted = GameHooks.ModifiedPaint.Invoke(compiler);
        // A null here makes the zone count as not saved by the game, so Finish saves it.
        if (level == null || smooth == null || heightChanged == null || paint == null || painted == null)
        {
            return null;
        }

        PointRecord[] was = new PointRecord[indices.Length];
        for (int i = 0; i < indices.Length; i++)
        {
            was[i] = Read(indices[i], level, smooth, heightChanged, paint, painted);
        }

        return was;
    }

    // Whether two snapshots hold the same points.
    internal static bool Same(PointRecord[] a, PointRecord[] b)
    {
        // A null snapshot never matches, which forces a save instead of trusting a failed read.
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (!a[i].SameAs(b[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static void Note(TerrainComp compiler, Entry entry)
    {
        if (compiler == null || Noted.ContainsKey(compiler))
        {
            return;
        }

        float[] level = GameHooks.LevelDelta.Invoke(compiler);
        float[] smooth = GameHooks.SmoothDelta.Invoke(compiler);
        bool[] heightChanged = GameHooks.ModifiedHeight.Invoke(compiler);
        Color[] paint = GameHooks.PaintMask.Invoke(compiler);
        bool[] painted = GameHooks.ModifiedPaint.Invoke(compiler);
        int width = GameHooks.Width.Invoke(compiler);
        // A zone whose arrays can't be read is left out of the click entirely, so it is never
        // undone.
        if (level == null || smooth == null || heightChanged == null || paint == null || painted == null || width <= 0)
        {
            return;
        }

        // Indices come from the click's position and reach, so the box covers the stroke plus
        // Margin on every side.
        int[] indices = Box(compiler.transform.position, width, entry.Position, entry.Reach);
        PointRecord[] was = new PointRecord[indices.Length];
        for (int i = 0; i < indices.Length; i++)
        {
            was[i] = Read(indices[i], level, smooth, heightChanged, paint, painted);
        }

        Noted[compiler] = (was, indices);
    }

    // Ends the click: each noted zone's changes become a part, and a click with any part is kept for undo.
    internal static void Finish()
    {
        Entry entry = recording;
        // Recording is cleared first so any Before or Saved call after this point is ignored.
        recording = null;
        if (entry != null)
        {
            foreach (KeyValuePair<TerrainComp, (PointRecord[] We, int[] Indices)> note in Noted)
            {
                TerrainComp compiler = note.Key;
                if (compiler == null)
                {
                    continue;
                }

                float[] level = GameHooks.LevelDelta.Invoke(compiler);
                float[] smooth = GameHooks.SmoothDelta.Invoke(compiler);
                bool[] heightChanged = GameHooks.ModifiedHeight.Invoke(compiler);
                Color[] paint = GameHooks.PaintMask.Invoke(compiler);
                bool[] painted = GameHooks.ModifiedPaint.Invoke(compiler);
                if (level == null || smooth == null || heightChanged == null || paint == null || painted == null)
                {
                    continue;
                }

                ZonePart part = Diff(compiler.transform.position, note.Value.Indices, note.Value.We,
                    index => Read(index, level, smooth, heightChanged, paint, painted));
                if (part == null)
                {
                    continue;
                }

                // Only zones this client owns are saved and kept.
                ZNetView view = compiler.GetComponent<ZNetView>();
                // Zones owned by another client are dropped from the click even if they changed,
                // so their points are never put back by this client.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }

                // Saved unless the game already saved it as it is now; the counter is moved only for
                // zones the game didn't hand in itself.
                if (!(SavedAs.TryGetValue(compiler, out PointRecord[] was) && Same(was, Snapshot(compiler, note.Value.Indices))))
                {
                    if (!Turned.Contains(compiler))
                    {
                        // Bumping the counter and setting the last operation spot makes other
                        // clients rebuild the zone; the radius is one wider than the reach to
                        // cover its edge.
                        ref int operations = ref GameHooks.Operations.Invoke(compiler);
                        operations++;
                        GameHooks.LastOpPoint.Invoke(compiler) = entry.Position;
                        GameHooks.LastOpRadius.Invoke(compiler) = entry.Reach + 1f;
                    }

                    GameHooks.Save(compiler);
                }

                entry.Zones.Add(part);
            }
        }

        Noted.Clear();
        Around.Clear();
        SavedAs.Clear();
        Turned.Clear();

        // A click that changed no owned zone leaves the undo list as it was.
        if (entry is not { Zones.Count: > 0 })
        {
            return;
        }

        if (world != ZNet.instance)
        {
            Kept.Clear();
            world = ZNet.instance;
        }

        Kept.Add(entry);
        Trim();
    }

    // Drops the oldest kept clicks beyond the configured number of steps.
    internal static void Trim()
    {
        // The configured number of steps is clamped to 1..5, so zero or a large value still keeps
        // at least one and at most five.
        int cap = Mathf.Clamp(Settings.UndoSteps.Value, 1, 5);
        while (Kept.Count > cap)
        {
            Kept.RemoveAt(0);
        }
    }

    internal static void Clear()
    {
        Kept.Clear();
        recording = null;
        Noted.Clear();
        Around.Clear();
        SavedAs.Clear();
        Turned.Clear();
    }

    // Puts back the newest kept click, one zone at a time; a whole one or none, so a strip across two zones
    // doesn't get half undone. Returns what the hammer should say.
    internal static string UndoLast(Player player)
    {
        // A different world empties the list before anything is looked up, so the reply is then
        // "Nothing to undo".
        if (world != ZNet.instance)
        {
            Kept.Clear();
            world = ZNet.instance;
        }

        if (Kept.Count == 0)
        {
            return "Nothing to undo";
        }

        Entry entry = Kept[Kept.Count - 1];
        List<TerrainComp> compilers = new();
        foreach (ZonePart part in entry.Zones)
        {
            TerrainComp compiler = TerrainComp.FindTerrainCompiler(part.Centre);
            // Every zone is found before any is written; one that isn't loaded stops the undo and
            // keeps the click for a later try.
            if (compiler == null || GameHooks.LevelDelta.Invoke(compiler) == null)
            {
                return "That ground is too far away to undo; go closer";
            }

            compilers.Add(compiler);
        }

        for (int i = 0; i < entry.Zones.Count; i++)
        {
            // One changed zone makes the whole click impossible to undo, so it is removed from the
            // list rather than tried again.
            if (!StillAsLeft(entry.Zones[i], compilers[i]))
            {
                Kept.RemoveAt(Kept.Count - 1);
                return "The ground there has changed since, so your " + entry.Name + " stroke can't be undone";
            }
        }

        // Only after every zone has passed both checks is any of them written, so a click is
        // undone fully or not at all.
        for (int i = 0; i < entry.Zones.Count; i++)
        {
            PutBack(entry.Zones[i], compilers[i], entry);
        }

        // Regrow the grass over the strip.
        if (ClutterSystem.instance != null)
        {
            ClutterSystem.instance.ResetGrass(entry.Position, entry.Reach + 1f);
        }

        Refund(player, entry);
        Kept.RemoveAt(Kept.Count - 1);
        return Kept.Count > 0
            ? $"Undone: {entry.Name} ({Kept.Count} more to undo)"
            : $"Undone: {entry.Name}";
    }

    // The part of a compiler's square grid that box covers, as indices into the five parallel arrays;
    // empty when they don't meet. `width` is the grid's edge in blocks; each row holds width + 1 vertices.
    internal static int[] Box(Vector3 zoneCentre, int width, Vector3 position, float reach)
    {
        // Grid origin is the zone's lower corner. Example: centre x 64, width 64 gives x0 32;
        // position 40, reach 3 gives columns 3..13.
        int x0 = Mathf.RoundToInt(zoneCentre.x) - width / 2;
        int z0 = Mathf.RoundToInt(zoneCentre.z) - width / 2;
        float r = reach + Margin;
        int fromX = Mathf.Max(0, Mathf.FloorToInt(position.x - r) - x0);
        // Columns and rows run 0..width inclusive, since each row holds width + 1 vertices.
        int toX = Mathf.Min(width, Mathf.CeilToInt(position.x + r) - x0);
        int fromZ = Mathf.Max(0, Mathf.FloorToInt(position.z - r) - z0);
        int toZ = Mathf.Min(width, Mathf.CeilToInt(position.z + r) - z0);
        if (fromX > toX || fromZ > toZ)
        {
            return new int[0];
        }

        int[] indices = new int[(toX - fromX + 1) * (toZ - fromZ + 1)];
        int n = 0;
        for (int pz = fromZ; pz <= toZ; pz++)
        {
            for (int px = fromX; px <= toX; px++)
            {
                // Row-major over width + 1 vertices per row: with width 64, vertex (px 2, pz 1) is
                // index 67.
                indices[n++] = pz * (width + 1) + px;
            }
        }

        return indices;
    }

    // The points that changed, with their state before and after; null when nothing changed at all.
    internal static ZonePart Diff(Vector3 zoneCentre, int[] indices, PointRecord[] before,
        System.Func<int, PointRecord> after)
    {
        ZonePart part = null;
        for (int n = 0; n < indices.Length; n++)
        {
            PointRecord now = after(indices[n]);
            // Only points that differ are kept, and the Before, After and Indices lists grow
            // together, so the same n picks matching entries.
            if (now.SameAs(before[n]))
            {
                continue;
            }

            part ??= new ZonePart { Centre = zoneCentre };
            part.Indices.Add(indices[n]);
            part.Before.Add(before[n]);
            part.After.Add(now);
        }

        return part;
    }

    // Whether every point of a zone still has the state that click gave it, as against having been changed again since.
    internal static bool StillAsLeft(ZonePart part, float[] level, float[] smooth, bool[] heightChanged, Color[] paint, bool[] painted)
    {
        for (int n = 0; n < part.Indices.Count; n++)
        {
            int index = part.Indices[n];
            // An index beyond the arrays counts as changed, so a zone whose grid no longer fits
            // blocks the undo instead of writing out of range.
            if (index < 0 || index >= level.Length || index >= paint.Length)
            {
                return false;
            }

            if (Read(index, level, smooth, heightChanged, paint, painted).SameAs(part.After[n]))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    // Each point goes back to the state it had before the click.
    internal static void Restore(ZonePart part, float[] level, float[] smooth, bool[] heightChanged, Color[] paint, bool[] painted)
    {
        for (int n = 0; n < part.Indices.Count; n++)
        {
            int index = part.Indices[n];
            PointRecord was = part.Before[n];
            level[index] = was.Level;
            smooth[index] = was.Smooth;
            heightChanged[index] = was.HeightChanged;
            paint[index] = was.Paint;
            painted[index] = was.Painted;
        }
    }

    internal static PointRecord Read(int index, float[] level, float[] smooth, bool[] heightChanged, Color[] paint, bool[] painted)
    {
        return new PointRecord
        {
            Level = level[index], Smooth = smooth[index], HeightChanged = heightChanged[index],
            Paint = paint[index], Painted = painted[index],
        };
    }

    private static bool StillAsLeft(ZonePart part, TerrainComp compiler)
    {
        return StillAsLeft(part, GameHooks.LevelDelta.Invoke(compiler), GameHooks.SmoothDelta.Invoke(compiler),
            GameHooks.ModifiedHeight.Invoke(compiler), GameHooks.PaintMask.Invoke(compiler), GameHooks.ModifiedPaint.Invoke(compiler));
    }

    // Writes a part back into its zone, saves it and pokes the heightmap so it is rebuilt.
    private static void PutBack(ZonePart part, TerrainComp compiler, Entry entry)
    {
        // The zone is claimed before it is written.
        ZNetView view = compiler.GetComponent<ZNetView>();
        // An owned zone is left as is; one owned by another client is claimed first so that the
        // save below is accepted.
        if (view != null && view.IsValid() && !view.IsOwner())
        {
            view.ClaimOwnership();
        }

        Restore(part, GameHooks.LevelDelta.Invoke(compiler), GameHooks.SmoothDelta.Invoke(compiler),
            GameHooks.ModifiedHeight.Invoke(compiler), GameHooks.PaintMask.Invoke(compiler), GameHooks.ModifiedPaint.Invoke(compiler));
        ref int operations = ref GameHooks.Operations.Invoke(compiler);
        operations++;
        GameHooks.LastOpPoint.Invoke(compiler) = entry.Position;
        GameHooks.LastOpRadius.Invoke(compiler) = entry.Reach;
        GameHooks.Save(compiler);
        Heightmap heightmap = GameHooks.HeightmapOf.Invoke(compiler);
        if (heightmap != null)
        {
            // Without the poke the arrays change but the ground shown keeps its old shape until
            // something else rebuilds it.
            heightmap.Poke(1, false);
        }
    }

    private static void Refund(Player player, Entry entry)
    {
        Inventory inventory = player != null ? player.GetInventory() : null;
        // Without a player inventory or ObjectDB nothing is refunded, yet the undo itself still
        // counts as done.
        if (inventory == null || ObjectDB.instance == null)
        {
            return;
        }

        foreach ((string name, int amount) in entry.Cost)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null)
            {
                continue;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop != null ? drop.m_itemData.Clone() : null;
            if (item != null)
            {
                item.m_dropPrefab = prefab;
                item.m_worldLevel = (byte)Game.m_worldLevel;
            }

            // A refund that doesn't fit in the inventory is dropped one unit above the player, not
            // lost.
            if (item != null && inventory.CanAddItem(item, amount))
            {
                inventory.AddItem(prefab, amount);
            }
            else if (item != null)
            {
                ItemDrop.DropItem(item, amount, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }

    internal sealed class ZonePart
    {
        internal Vector3 Centre;
        internal readonly List<int> Indices = new();
        internal readonly List<PointRecord> Before = new();
        internal readonly List<PointRecord> After = new();
    }

    internal sealed class Entry
    {
        internal string Name;
        internal Vector3 Position;
        internal float Reach;
        internal bool Placed;
        internal readonly List<ZonePart> Zones = new();
        internal readonly List<(string Name, int Amount)> Cost = new();
    }
}
