using System.Collections.Generic;
using UnityEngine;

namespace PickMeNot
{
    /// <summary>
    /// What you can point at and lock: something that can be picked (a Pickable), or a Plant that grows into one.
    /// </summary>
    internal sealed class Target
    {
        internal Component Thing;          // what gets highlighted: the Pickable, else the Plant
        internal Pickable Pickable;        // the Pickable, when it is one
        internal Plant Plant;              // the Plant, for a crop that isn't grown yet
        internal ZNetView View;

        internal Vector3 Position => Thing.transform.position;
    }

    internal static class Plants
    {
        /// <summary>The plant the thing you're pointing at belongs to: a wild bush, an empty bush, a crop (unripe or
        /// ripe).</summary>
        internal static bool Find(GameObject go, out Target target)
        {
            // Both lookups fail softly: a null object, or one with neither component in its
            // parents, gives false and a null target.
            target = null;
            if (go == null)
            {
                return false;
            }
            // The Pickable is tried first, so a grown crop that carries both components is locked
            // as the thing you pick, not as the Plant.
            Pickable pickable = go.GetComponentInParent<Pickable>();
            if (pickable != null)
            {
                return Make(pickable, pickable, null, out target);
            }
            Plant plant = go.GetComponentInParent<Plant>();
            // A Plant that grows only into things that can't be picked is never a target, since
            // there'd be nothing for its lock to guard.
            return plant != null && GrowsIntoPickable(plant) && Make(plant, null, plant, out target);
        }

        /// <summary>The plant this one object is, on itself and not in its parents.</summary>
        internal static bool On(GameObject go, out Target target)
        {
            target = null;
            if (go == null)
            {
                return false;
            }
            // Only the object's own components are looked at. An object a piece or a remove names
            // may sit under another plant, and this keeps that parent from being locked in its
            // place.
            Pickable pickable = go.GetComponent<Pickable>();
            if (pickable != null)
            {
                return Make(pickable, pickable, null, out target);
            }
            Plant plant = go.GetComponent<Plant>();
            return plant != null && GrowsIntoPickable(plant) && Make(plant, null, plant, out target);
        }

        private static bool Make(Component thing, Pickable pickable, Plant plant, out Target target)
        {
            // The view sits on the highlighted component's object. Without one that is valid
            // there's nowhere to store a lock, so there's no target.
            ZNetView view = thing.GetComponent<ZNetView>();
            target = !Locks.Valid(view) ? null : new Target { Thing = thing, Pickable = pickable, Plant = plant, View = view };
            return target != null;
        }

        /// <summary>What you're pointing at now, if it's a plant.</summary>
        internal static bool Pointed(out Target target)
        {
            // With no local player, as in menus or on a server, Find gets null and answers false.
            Player player = Player.m_localPlayer;
            return Find(player != null ? player.GetHoverObject() : null, out target);
        }

        /// <summary>Whether this plant is what you're pointing at.</summary>
        internal static bool IsPointed(Component plant)
        {
            // Components are compared by reference, so another instance of the same prefab doesn't
            // count as pointed at.
            return plant != null && Pointed(out Target target) && target.Thing == plant;
        }

        /// <summary>Whether this object itself can be picked, or is a Plant that grows into something that can.</summary>
        internal static bool IsPlant(GameObject go)
        {
            if (go == null)
            {
                return false;
            }
            if (go.GetComponent<Pickable>() != null)
            {
                return true;
            }
            Plant plant = go.GetComponent<Plant>();
            return plant != null && GrowsIntoPickable(plant);
        }

        /// <summary>Whether this Plant grows into something you can pick.</summary>
        internal static bool GrowsIntoPickable(Plant plant)
        {
            // A Plant with no grown prefabs listed never counts as a plant here.
            GameObject[] grown = plant != null ? plant.m_grownPrefabs : null;
            if (grown == null)
            {
                return false;
            }
            foreach (GameObject prefab in grown)
            {
                if (prefab != null && prefab.GetComponent<Pickable>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether the lock setting lets this one be locked: with AnythingPickable anything; otherwise a
        /// growing plant, something that grows back once picked, or something a build tool can plant.</summary>
        internal static bool Lockable(Target target, Lockables what)
        {
            if (target == null)
            {
                return false;
            }
            // A growing Plant is always lockable, whatever the setting, so a crop can be locked
            // before it ripens.
            if (what == Lockables.AnythingPickable || target.Plant != null)
            {
                return true;
            }
            // A respawn time of zero or below marks a one-off find, and that is lockable only when
            // a build tool can plant its prefab.
            return target.Pickable != null && target.Pickable.m_respawnTimeMinutes > 0f
                || Plantables.Has(Utils.GetPrefabName(target.Thing.gameObject));
        }
    }

    /// <summary>The plants a build tool can plant: the pieces of the items' build tables that can be picked, and what
    /// their plants grow into that can, gathered into one set.</summary>
    internal static class Plantables
    {
        /// <summary>
        /// This caps how often the item tables are walked. Lockable can be asked on every hover,
        /// and a full walk each time would be costly.
        /// </summary>
        private const float LookEvery = 10f;                   // seconds between looks at the tables
        private static HashSet<string> names = new HashSet<string>();
        private static ObjectDB madeFor;                       // whose tables this set is built from
        /// <summary>
        /// -1 can never equal a real sum, so the first database seen always builds the set.
        /// </summary>
        private static int madeForPieces = -1;                 // ...and how many pieces those held, at the last build
        private static float lookedAt = float.NegativeInfinity;

        internal static bool Has(string prefab)
        {
            Refresh();
            return !string.IsNullOrEmpty(prefab) && names.Contains(prefab);
        }

        /// <summary>Rebuilds the set when the item database is new or its tables' piece count changed, looking at the
        /// tables at most every <see cref="LookEvery"/> seconds.</summary>
        private static void Refresh()
        {
            ObjectDB db = ObjectDB.instance;
            // For the same database inside the interval, the set is kept without looking. A new or
            // vanished database always falls through to a rebuild check.
            if (db == madeFor && madeFor != null && Time.time - lookedAt < LookEvery)
            {
                return;
            }
            // The time is stamped before comparing, so an unchanged database waits a full interval
            // before it's walked again.
            lookedAt = Time.time;
            int pieces;
            List<PieceTable> tables = Tables(db, out pieces);
            // The piece total is the only sign of change. A table whose pieces were swapped but
            // kept the same count goes unnoticed until the database itself changes.
            if (db == madeFor && madeFor != null && pieces == madeForPieces)
            {
                return;                                        // the tables unchanged, so the set's still right
            }
            // The new set is built aside and then swapped in whole, so Has never reads a
            // half-built one.
            HashSet<string> set = new HashSet<string>();
            foreach (var table in tables)
            {
                foreach (GameObject piece in table.m_pieces)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    if (piece.GetComponent<Pickable>() != null)
                    {
                        set.Add(piece.name);
                        continue;
                    }
                    Plant plant = piece.GetComponent<Plant>();
                    if (plant != null && plant.m_grownPrefabs != null)
                    {
                        foreach (GameObject grown in plant.m_grownPrefabs)
                        {
                            if (grown != null && grown.GetComponent<Pickable>() != null)
                            {
                                // The grown prefab's name is stored, not the sapling's, because a
                                // grown crop is looked up by its own prefab name.
                                set.Add(grown.name);
                            }
                        }
                    }
                }
            }
            names = set;
            madeFor = db;
            madeForPieces = pieces;
        }

        /// <summary>The build tables the items open, each once, and how many pieces they hold.</summary>
        private static List<PieceTable> Tables(ObjectDB db, out int pieces)
        {
            List<PieceTable> hit = new List<PieceTable>();
            pieces = 0;
            if (db == null || db.m_items == null)
            {
                return hit;
            }
            foreach (GameObject go in db.m_items)
            {
                ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                PieceTable table = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    ? item.m_itemData.m_shared.m_buildPieces : null;
                // Several items can open one table, such as two hammers. Listing it once keeps its
                // pieces from being counted twice in the total.
                if (table != null && table.m_pieces != null && !hit.Contains(table))
                {
                    hit.Add(table);
                    pieces += table.m_pieces.Count;
                }
            }
            return hit;
        }
    }
}
