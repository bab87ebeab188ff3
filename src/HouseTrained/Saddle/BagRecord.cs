using System;
using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained.Saddle
{
    // The rider's bag, as saved on the saddled creature's record.
    internal static class BagRecord
    {
        // A record this build won't read: taken as holding something, never as a smaller or emptier bag.
        private static readonly Survey Unreadable = new Survey(items: 1, farthestColumn: 7, lowestRow: 7,
                                                               readable: false);

        /// <summary>
        /// A summary of a bag record. FarthestColumn and LowestRow are the highest grid x and y in
        /// use, and -1 when the bag is empty.
        /// </summary>
        internal readonly struct Survey
        {
            internal readonly int Items;
            internal readonly int FarthestColumn;
            internal readonly int LowestRow;
            internal readonly bool Readable;

            internal Survey(int items, int farthestColumn, int lowestRow, bool readable)
            {
                Items = items;
                FarthestColumn = farthestColumn;
                LowestRow = lowestRow;
                Readable = readable;
            }
        }

        internal static Survey Read(ZDO zdo)
        {
            return Read(zdo?.GetByteArray(ZDOVars.s_items), Known);
        }

        // Items the game no longer knows of are not counted; with no item database loaded, every item counts.
        internal static bool Known(int prefab)
        {
            return ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        internal static Survey Read(byte[] bytes, Func<int, bool> known = null)
        {
            // An empty or missing record is a readable empty bag.
            if (bytes == null || bytes.Length == 0) return new Survey(0, -1, -1, readable: true);
            try
            {
                ZPackage bag = new ZPackage(bytes);
                var version = (Version.Item)bag.ReadInt();
                // Records older than this form are not parsed and count as Unreadable.
                if (version < Version.Item.InventoryTeleportable) return Unreadable; // a form before these
                int items = bag.ReadUShort(), carrying = 0, farthest = -1, lowest = -1;
                for (int i = 0; i < items; i++)
                {
                    var (prefab, item) = ItemDrop.ItemData.Load(bag, version);
                    // Every item widens the grid it needs, even ones not counted as carried below.
                    farthest = Math.Max(farthest, item.m_gridPos.x);
                    lowest = Math.Max(lowest, item.m_gridPos.y);
                    // Items with no prefab, or one the game doesn't know, are not counted.
                    if (prefab != 0 && (known == null || known(prefab))) carrying++;
                }
                return new Survey(carrying, farthest, lowest, readable: true);
            }
            catch (Exception)
            {
                // One record this build can't make sense of isn't taken for a smaller or emptier bag.
                return Unreadable;
            }
        }

        // The rider's bag from its record, as the game's own bag object: what's carried comes from the
        // record, its size from where the record's items sit (255 squares each way when it can't be read).
        internal static Inventory Items(byte[] bytes)
        {
            Survey bag = Read(bytes);
            // For example, items reaching column 3 and row 1 give a 4 by 2 bag. An empty bag gets
            // 1 by 1, and an unreadable record gets 255 by 255 so that nothing fails to fit.
            int width = Math.Max(1, bag.Readable ? bag.FarthestColumn + 1 : 255);
            int height = Math.Max(1, bag.Readable ? bag.LowestRow + 1 : 255);
            var items = new Inventory(BagRules.Title(null), null, width, height);
            if (bytes != null && bytes.Length > 0)
            {
                // A partial load keeps whatever was read before the error, and the bag is still
                // returned.
                try { items.Load(new ZPackage(bytes)); }
                catch (Exception e) { Module.Warn("House Trained: a saddle bag's record couldn't be read whole: " + e.Message); }
            }
            return items;
        }

        // An empty bag's record, as the game saves it; made once.
        private static byte[] empty;
        internal static byte[] Empty()
        {
            // Built once, then the same array is returned on every call. Callers must not change
            // it.
            if (empty == null)
            {
                var bag = new ZPackage();
                new Inventory(string.Empty, null, 1, 1).Save(bag);
                empty = bag.GetArray();
            }
            return empty;
        }

        // ---- Riding, as far as the world's kinds' own components say ---------------------------------

        // The kinds that carry a saddle, by their prefab's name hash; rebuilt when the scene changes.
        private static readonly Dictionary<int, Tameable> rideable = new Dictionary<int, Tameable>();
        private static ZNetScene rideableOf;
        internal static bool Rideable(int prefab, out Tameable kind)
        {
            ZNetScene scene = ZNetScene.instance;
            // The cache belongs to one scene instance. A new or missing scene clears it, and no
            // scene leaves it empty.
            if (!ReferenceEquals(scene, rideableOf))
            {
                rideable.Clear();
                rideableOf = scene;
                if (scene != null)
                    foreach (GameObject prefabs in scene.m_prefabs)
                    {
                        var found = prefabs != null ? prefabs.GetComponent<Tameable>() : null;
                        if (found != null && found.m_saddle != null)
                            rideable[prefabs.name.GetStableHashCode()] = found;
                    }
            }
            return rideable.TryGetValue(prefab, out kind);
        }

        // Every saddled kind the world names.
        internal static IEnumerable<string> RideableNames()
        {
            // Called only to refresh the cache for the current scene. The lookup result is
            // ignored.
            Rideable(0, out Tameable _);
            foreach (Tameable kind in rideable.Values) yield return kind.name;
        }

        // Where a dropped bag's things are dropped from, read off the record's place, rotation and scale and
        // the kind's own saddle drop offset.
        internal static Vector3 SaddleDropPoint(ZDO zdo, Tameable kind)
        {
            // A zero scale is the "not saved" default that BagRules.ScaleOf receives. The scalar
            // defaults to the kind's own x scale.
            Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            Vector3 baseScale = kind != null ? kind.transform.localScale : Vector3.one;
            Vector3 carrying = BagRules.ScaleOf(scale, zdo.GetFloat(ZDOVars.s_scaleScalarHash, baseScale.x),
                                                baseScale);
            // With no kind known, the drop point sits one unit above the record's origin, before
            // rotation and scale.
            Vector3 offset = kind != null ? kind.m_dropSaddleOffset : Vector3.up;
            return BagRules.DropPoint(zdo.GetPosition(), zdo.GetRotation(), carrying, offset);
        }

        // Every thing the bag carried lands about the drop point, a little apart, whole stacks at a time.
        internal static int DropAll(Inventory items, Vector3 at)
        {
            int dropped = 0;
            // Iterates over a copy, since dropping items removes them from the inventory. An item
            // that fails is logged and skipped, and only successful drops are counted.
            foreach (ItemDrop.ItemData carried in new List<ItemDrop.ItemData>(items.GetAllItems()))
                try
                {
                    if (carried?.m_dropPrefab == null) continue;
                    Vector3 place = at + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                    // A count of 0 is passed along with the whole item data.
                    ItemDrop.DropItem(carried, 0, place, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    dropped++;
                }
                catch (Exception e)
                {
                    Module.Warn("House Trained: a saddle bag's " + (carried?.m_shared?.m_name)
                                + " couldn't be dropped: " + e.Message);
                }
            return dropped;
        }

        // A position, written out for messages.
        internal static string Place(Vector3 at)
            => string.Format("x {0:0}, y {1:0}, z {2:0}", at.x, at.y, at.z);
    }
}
