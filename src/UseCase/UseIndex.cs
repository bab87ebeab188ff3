/*
 * Answers which rows use a given resource by combining rows built once from the game facts with
 * places learned later and rows made on request. The constructor builds the table through
 * UseBuilder and picks a seller. For copies the stored and learned rows into a new list and adds
 * selling and catch-all rows. Learn adds a place seen after construction and bumps Version so
 * views built earlier can tell they are stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UseCase
{
    /// <summary>
    /// Every use in the game, by the resource it uses. Built once, read forever.
    /// </summary>
    internal sealed class UseIndex
    {
        private readonly Dictionary<string, List<Use>> byResource;
        private readonly AnythingFacts anything;
        private readonly string sellerToken;
        private readonly string sellerPrefab;
        /// <summary>
        /// Places added after construction, kept apart from the built table and left out of Count.
        /// </summary>
        private readonly Dictionary<string, List<Use>> learned = new Dictionary<string, List<Use>>(StringComparer.Ordinal);

        internal UseIndex(GameFactsRead facts)
        {
            byResource = UseBuilder.Build(facts);
            anything = facts.Anything;
            // The trader with prefab Haldor is preferred, then the first trader; with no trader at
            // all, both fields fall back to "Haldor".
            var seller = facts.Traders.FirstOrDefault(trader => trader.Prefab == "Haldor") ?? facts.Traders.FirstOrDefault();
            sellerToken = seller?.Token ?? "Haldor";
            sellerPrefab = seller?.Prefab ?? "Haldor";
            // Fixed at construction, so places learned later do not change it.
            Count = byResource.Values.Sum(list => list.Count);
        }

        internal int Count { get; }
        internal int Resources { get { return byResource.Count; } }
        /// <summary>Bumps whenever the index itself changes, so a table laid
        /// out from one of its answers knows it is out of date.</summary>
        internal int Version { get; private set; }

        /// <summary>Every row one resource is used by.</summary>
        internal List<Use> For(string resource, bool selling, bool anythingRules, int value)
        {
            // A fresh list each call, so callers can add or remove rows without touching the
            // index; the Use objects in it are still the index's own.
            var rows = new List<Use>();
            if (string.IsNullOrEmpty(resource)) { return rows; }
            List<Use> found;
            if (byResource.TryGetValue(resource, out found)) { rows.AddRange(found); }
            if (learned.TryGetValue(resource, out found)) { rows.AddRange(found); }
            // Selling rows are made per request from the value passed in; a value of zero or less
            // gives none.
            if (selling && value > 0)
            {
                rows.Add(new Use { Kind = UseKind.Selling, Resource = resource, Token = sellerToken, Prefab = sellerPrefab, Amount = value, KnownBy = KnownBy.Always });
            }
            if (anythingRules)
            {
                var obliterator = anything.Obliterator;
                // The obliterator row goes to any resource it is not already listed for and that
                // is not its own output, with its cost as both Amount and PerProduct.
                if (obliterator != null && !anything.ObliteratorListed.Contains(resource) && resource != anything.ObliteratorResult)
                {
                    rows.Add(new Use { Kind = UseKind.Processing, Resource = resource, Token = obliterator.Token, Prefab = obliterator.Prefab, Amount = anything.ObliteratorCost, PerProduct = anything.ObliteratorCost, KnownBy = KnownBy.Piece, KnownKey = obliterator.Token, Sort = obliterator.Sort, Mod = obliterator.Mod });
                }
                var catapult = anything.Catapult;
                // Catapult ammo rows appear only for resources in its accepted set.
                if (catapult != null && anything.CatapultTakes.Contains(resource))
                {
                    rows.Add(new Use { Kind = UseKind.Ammo, Resource = resource, Token = catapult.Token, Prefab = catapult.Prefab, Amount = anything.CatapultHolds, KnownBy = KnownBy.Piece, KnownKey = catapult.Token, Sort = catapult.Sort, Mod = catapult.Mod });
                }
            }
            return rows;
        }

        /// <summary>A door or a bowl the player has now seen.</summary>
        internal bool Learn(PlaceFact place)
        {
            if (place == null || place.Item.Length == 0) { return false; }
            List<Use> existing;
            // A place already in the built table with the same SeenKey and kind, such as a
            // built-in bowl, is not added again.
            if (byResource.TryGetValue(place.Item, out existing) && existing.Any(use => use.KnownKey == place.SeenKey && use.Kind == place.Kind)) { return false; }
            List<Use> mine;
            if (!learned.TryGetValue(place.Item, out mine)) { learned[place.Item] = mine = new List<Use>(); }
            // Among learned rows, a matching SeenKey is enough, whatever the kind.
            if (mine.Any(use => use.KnownKey == place.SeenKey)) { return false; }
            // GameOrder is 1000 plus the rows already learned for this item, so learned rows start
            // at 1000 while built place rows count from 0.
            mine.Add(new Use
            {
                Kind = place.Kind, Resource = place.Item, Token = place.Token, Prefab = place.Prefab,
                Amount = place.Count > 0 ? place.Count : -1, Note = place.Note,
                KnownBy = KnownBy.Seen, KnownKey = place.SeenKey, BeatenKey = place.BeatenKey,
                Sort = place.Sort, GameOrder = 1000 + mine.Count,
            });
            // Version changes only when a row is actually added.
            Version++;
            return true;
        }
    }
}
