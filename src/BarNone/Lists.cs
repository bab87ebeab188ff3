/*
 * Turns the piece-list settings into sets of lower-cased prefab names and answers whether a
 * collider belongs to a listed piece. PieceList reparses only when its setting's text differs from
 * the text it last parsed. PieceNames resolves an object to its owning piece's prefab name and
 * caches the result per object. Has joins the two steps: collider to name, then name to set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BarNone
{
    // The piece lists, each a comma-separated list of prefab names held in its own setting. A list is parsed again
    // whenever its setting's text has changed, so edits count from the next check.
    internal static class PieceLists
    {
        /// <summary>
        /// Each source reads its setting once that setting has been bound and yields null before
        /// then, which HasName treats as an empty list.
        /// </summary>
        internal static readonly PieceList Reach = new PieceList(delegate { return Settings.ReachPieces == null ? null : Settings.ReachPieces.Value; });
        internal static readonly PieceList Smoke = new PieceList(delegate { return Settings.SmokePieces == null ? null : Settings.SmokePieces.Value; });
        internal static readonly PieceList Projectiles = new PieceList(delegate { return Settings.ProjectilePieces == null ? null : Settings.ProjectilePieces.Value; });
        internal static readonly PieceList Sky = new PieceList(delegate { return Settings.SkyPieces == null ? null : Settings.SkyPieces.Value; });
        internal static readonly PieceList Items = new PieceList(delegate { return Settings.ItemPieces == null ? null : Settings.ItemPieces.Value; });

        internal static readonly PieceList ExceptItems = new PieceList(delegate { return Settings.ExceptItems == null ? null : Settings.ExceptItems.Value; });

        /// <summary>
        /// A null collider, or one with no Piece above it, gives no name, and HasName answers false
        /// for a null name.
        /// </summary>
        internal static bool Has(this PieceList list, Collider collider)
        {
            return collider != null && list.HasName(PieceNames.Of(collider));
        }
    }

    internal sealed class PieceList
    {
        private readonly Func<string> source;          // the setting's current text
        /// <summary>
        /// Starts null, so even an empty setting text is parsed on the first check.
        /// </summary>
        private string parsedFrom;
        private HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        internal PieceList(Func<string> source)
        {
            this.source = source;
        }

        /// <summary>
        /// Callers must pass the name already lower-cased, since the set holds only lower-cased
        /// names and compares them ordinally.
        /// </summary>
        internal bool HasName(string lowerName)
        {
            if (lowerName == null) return false;

            string now = source() ?? string.Empty;
            if (!string.Equals(now, parsedFrom, StringComparison.Ordinal))
            {
                names = Parse(now);
                parsedFrom = now;
            }
            return names.Contains(lowerName);
        }

        internal static HashSet<string> Parse(string text)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            // For example " Wood_Wall, ,STONE,stone" yields {"wood_wall", "stone"}: blank entries
            // are dropped and names differing only in case collapse into one.
            foreach (string raw in (text ?? string.Empty).Split(','))
            {
                string name = raw.Trim().ToLowerInvariant();
                if (name.Length > 0) set.Add(name);
            }
            return set;
        }
    }

    internal static class PieceNames
    {
        internal const int Limit = 50000;  // the cache is cleared whole when it reaches this many objects

        private readonly struct Facts
        {
            internal readonly string Name;    // the resolved piece's prefab name, lower-cased: null when none
            internal readonly bool Usable;    // something up the hierarchy is interactable
            internal Facts(string name, bool usable) { Name = name; Usable = usable; }
        }

        /// <summary>
        /// Keyed by instance ID; an entry is kept until Forget or the Limit clear, so a later
        /// change to an object's parents isn't noticed.
        /// </summary>
        private static readonly Dictionary<int, Facts> known = new Dictionary<int, Facts>();

        internal static string Of(Component part)
        {
            return part == null ? null : FactsOf(part.gameObject).Name;
        }

        internal static string Of(GameObject thing)
        {
            return thing == null ? null : FactsOf(thing).Name;
        }

        internal static bool IsUsable(Component part)
        {
            return part != null && FactsOf(part.gameObject).Usable;
        }

        internal static bool IsUsable(GameObject thing)
        {
            return thing != null && FactsOf(thing).Usable;
        }

        internal static int Count { get { return known.Count; } }
        internal static void Forget() { known.Clear(); }

        // one walk up the hierarchy per object, remembered by instance ID
        private static Facts FactsOf(GameObject thing)
        {
            int id = thing.GetInstanceID();
            Facts facts;
            if (known.TryGetValue(id, out facts)) return facts;

            // Clearing everything at the limit keeps the cache bounded without tracking which
            // objects are gone; later lookups just walk the hierarchy again.
            if (known.Count >= Limit) known.Clear();
            Piece piece = thing.GetComponentInParent<Piece>();
            // GetComponentInParent also looks at the object itself, so a collider on a piece's own
            // object resolves to that piece.
            facts = new Facts(piece == null ? null : Utils.GetPrefabName(piece.gameObject).ToLowerInvariant(),
                thing.GetComponentInParent<Interactable>() != null);
            known[id] = facts;
            return facts;
        }
    }
}
