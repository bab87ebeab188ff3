/*
 * Turns the scanned game facts into Use rows grouped by the resource each row consumes. Build
 * walks recipes, pieces, creatures, fish, traders and places in that order, passing every row
 * through Uses. Uses keeps one row per distinct SameAs key for a resource, so when two sources
 * give the same key, the earlier one stays. Each row carries a KnownBy mode and a KnownKey that
 * tell what the player must have met for the row to count as known.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UseCase
{
    /// <summary>
    /// The facts reorganised by the thing they speak of.
    /// </summary>
    internal static class UseBuilder
    {
        internal static Dictionary<string, List<Use>> Build(GameFactsRead facts)
        {
            var byResource = new Uses();
            foreach (var recipe in facts.Recipes) { AddRecipe(byResource, recipe); }
            foreach (var piece in facts.Pieces) { AddPiece(byResource, piece); }
            foreach (var creature in facts.Creatures)
            {
                foreach (var food in creature.Eats)
                {
                    // Each food a creature eats becomes its own taming row, known through the
                    // creature's KnownItem.
                    byResource.Add(new Use { Kind = UseKind.Taming, Resource = food, Token = creature.Token, Prefab = creature.Prefab, Mod = creature.Mod, KnownBy = KnownBy.Material, KnownKey = creature.KnownItem, Sort = creature.Sort });
                }
                if (creature.Saddle.Length > 0)
                {
                    // The saddle is a second taming row, told apart from food by its "saddle"
                    // note, which SameAs includes.
                    byResource.Add(new Use { Kind = UseKind.Taming, Resource = creature.Saddle, Token = creature.Token, Prefab = creature.Prefab, Note = "saddle", Mod = creature.Mod, KnownBy = KnownBy.Material, KnownKey = creature.KnownItem, Sort = creature.Sort });
                }
            }
            foreach (var fish in facts.Fish)
            {
                foreach (var bait in fish.Baits)
                {
                    // Bait rows are known through the fish's own token.
                    byResource.Add(new Use { Kind = UseKind.FishingBait, Resource = bait, Token = fish.Token, Prefab = fish.Prefab, Mod = fish.Mod, KnownBy = KnownBy.Material, KnownKey = fish.Token, Sort = fish.Sort });
                }
            }
            foreach (var trader in facts.Traders)
            {
                // Order restarts at 0 for each trader and follows the order of its wares.
                var first = 0;
                foreach (var ware in trader.Sells)
                {
                    // Buying rows spend coins: Resource is the coin item, Token the ware, Amount
                    // the price and Makes the stack, clamped to at least 1. Free or nameless wares
                    // are left out.
                    if (ware.Item.Length != 0 && ware.Price > 0)
                    {
                        byResource.Add(new Use
                        {
                            Kind = UseKind.Buying, Resource = facts.Coins, Token = ware.Item, Prefab = ware.ItemPrefab,
                            Amount = ware.Price, Makes = Math.Max(1, ware.Stack), Note = trader.Token,
                            KnownBy = KnownBy.GlobalKey, KnownKey = ware.RequiredKey, Sort = ware.Sort, GameOrder = first++,
                        });
                    }
                }
                // Items a trader takes back are always known; the note gives how many wares they
                // unlock, but only when that number is positive.
                foreach (var takenBack in trader.TakesBack)
                {
                    if (takenBack.Item.Length > 0)
                    {
                        byResource.Add(new Use
                        {
                            Kind = UseKind.Traders, Resource = takenBack.Item, Token = trader.Token, Prefab = trader.Prefab,
                            Note = takenBack.Unlocks > 0 ? "unlocks " + takenBack.Unlocks + " of her wares" : String.Empty,
                            KnownBy = KnownBy.Always,
                        });
                    }
                }
            }
            // Counts every place handed in, built-in and learned alike, from 0; the Listing built
            // in Places keeps its own order.
            var exploring = 0;
            foreach (var place in facts.Places)
            {
                // Places whose item did not resolve have an empty Item and give no row.
                if (place.Item.Length == 0) { continue; }
                // A count of zero or less, such as a door's -1, becomes Amount -1; places are
                // known by SeenKey unless marked AlwaysKnown.
                byResource.Add(new Use
                {
                    Kind = place.Kind, Resource = place.Item, Token = place.Token, Prefab = place.Prefab,
                    Amount = place.Count > 0 ? place.Count : -1, Note = place.Note,
                    KnownBy = place.AlwaysKnown ? KnownBy.Always : KnownBy.Seen, KnownKey = place.SeenKey, BeatenKey = place.BeatenKey,
                    Sort = place.Sort, GameOrder = exploring++,
                });
            }
            return byResource.ByResource;
        }

        private static void AddRecipe(Uses byResource, RecipeFact recipe)
        {
            // && binds tighter than ||, so a recipe is skipped when it has no item, or when it is
            // disabled and not seasonal; a disabled seasonal recipe is kept so it can be listed
            // out of season.
            if (recipe.Item.Length == 0 || !recipe.Enabled && recipe.Season.Length == 0) { return; }
            // Non-seasonal recipes always count as in season.
            var inSeason = recipe.Season.Length == 0 || recipe.InSeason;
            foreach (var cost in recipe.Costs)
            {
                if (cost.Item.Length == 0) { continue; }
                // A cost that is the crafted item itself marks the row as SelfUse.
                var selfUse = cost.Item == recipe.Item;
                // Crafting rows need a positive base amount and are not made for upgrade-only
                // recipes or for costs flagged Upgrader.
                if (!recipe.UpgradeOnly && cost.Amount > 0 && !cost.Upgrader)
                {
                    byResource.Add(new Use
                    {
                        Kind = UseKind.Crafting, Resource = cost.Item, Token = recipe.Item, Prefab = recipe.ItemPrefab,
                        OtherName = recipe.Name, Amount = cost.Amount, Makes = Math.Max(1, recipe.Makes),
                        Station = recipe.Station, Season = recipe.Season, InSeason = inSeason, Mod = recipe.Mod, SelfUse = selfUse,
                        KnownBy = KnownBy.Recipe, KnownKey = recipe.Item, Sort = recipe.Sort, GameOrder = recipe.GameOrder,
                    });
                }
                // An upgrade row is made when the item can go above quality 1 and the cost is paid
                // at some level.
                if (recipe.MaxQuality > 1 && cost.Levels != null && cost.Levels.Any(level => level > 0))
                {
                    // Amount is the per-level cost when one is set and the cost is not an
                    // Upgrader, else the first positive level value: Levels {0, 2, 4} with
                    // PerLevel 0 gives 2.
                    var stepping = cost.PerLevel > 0 && !cost.Upgrader
                        ? cost.PerLevel
                        : cost.Levels.First(level => level > 0);
                    // ToArray gives the row its own array of levels; an Upgrader cost names its
                    // station in Note.
                    byResource.Add(new Use
                    {
                        Kind = UseKind.Upgrading, Resource = cost.Item, Token = recipe.Item, Prefab = recipe.ItemPrefab,
                        OtherName = recipe.Name, Amount = stepping, Levels = cost.Levels.ToArray(),
                        Upgrader = cost.Upgrader, Note = cost.Upgrader ? recipe.UpgraderStation : String.Empty,
                        Station = recipe.Station, Season = recipe.Season, InSeason = inSeason, Mod = recipe.Mod, SelfUse = selfUse,
                        KnownBy = KnownBy.Recipe, KnownKey = recipe.Item, Sort = recipe.Sort, GameOrder = recipe.GameOrder,
                    });
                }
            }
        }

        private static void AddPiece(Uses byResource, PieceFact piece)
        {
            // Same skip rule as recipes: no token, or disabled and not seasonal.
            if (piece.Token.Length == 0 || !piece.Enabled && piece.Season.Length == 0) { return; }
            var inSeason = piece.Season.Length == 0 || piece.InSeason;
            // Local helper that fills the fields every piece row shares, so each kind below sets
            // only its own extras.
            Use Make(UseKind kind, string resource, int amount)
            {
                return new Use
                {
                    Kind = kind, Resource = resource, Token = piece.Token, Prefab = piece.Prefab,
                    Amount = amount, Tool = piece.Tool, ToolOrder = piece.ToolOrder,
                    Station = piece.Station, Season = piece.Season, InSeason = inSeason, Mod = piece.Mod,
                    KnownBy = KnownBy.Piece, KnownKey = piece.Token, Sort = piece.Sort, GameOrder = piece.GameOrder,
                };
            }
            foreach (var cost in piece.Costs)
            {
                // Building rows need a named item and a positive amount.
                if (cost.Item.Length > 0 && cost.Amount > 0)
                {
                    var use = Make(UseKind.Building, cost.Item, cost.Amount);
                    use.SelfUse = cost.Item == piece.Token;
                    byResource.Add(use);
                }
            }
            foreach (var fuel in piece.Fuel)
            {
                if (fuel.Item.Length == 0) { continue; }
                // Amount is how much fuel the piece holds, or -1 when that is not positive;
                // KeptLit is copied from the piece.
                var use = Make(UseKind.Refueling, fuel.Item, fuel.Holds > 0 ? fuel.Holds : -1);
                use.KeptLit = piece.KeptLit;
                byResource.Add(use);
            }
            foreach (var conversion in piece.Conversions)
            {
                if (conversion.From.Length == 0 || conversion.To.Length == 0) { continue; }
                // The input item is the resource; PerProduct and Makes give the ratio, with Makes
                // at least 1, and a conversion into itself is SelfUse.
                var use = Make(UseKind.Processing, conversion.From, conversion.Holds > 0 ? conversion.Holds : -1);
                use.PerProduct = conversion.PerProduct;
                use.Makes = Math.Max(1, conversion.Makes);
                use.SelfUse = conversion.From == conversion.To;
                byResource.Add(use);
            }
            foreach (var firework in piece.Fireworks)
            {
                // Fireworks and ballista targets carry no amount, so they use -1.
                if (firework.Length > 0) { byResource.Add(Make(UseKind.Fireworks, firework, -1)); }
            }
            foreach (var ammo in piece.Ammo)
            {
                if (ammo.Item.Length > 0) { byResource.Add(Make(UseKind.Ammo, ammo.Item, ammo.Holds > 0 ? ammo.Holds : -1)); }
            }
            foreach (var target in piece.Targets)
            {
                if (target.Length > 0) { byResource.Add(Make(UseKind.BallistaTargets, target, -1)); }
            }
        }

        /// <summary>The rows by resource, where the same row said twice is kept once.</summary>
        private sealed class Uses
        {
            /// <summary>
            /// Build returns this; each resource's list keeps insertion order.
            /// </summary>
            internal readonly Dictionary<string, List<Use>> ByResource = new Dictionary<string, List<Use>>(StringComparer.Ordinal);
            /// <summary>
            /// One set of seen SameAs keys per resource, created together with that resource's
            /// list.
            /// </summary>
            private readonly Dictionary<string, HashSet<string>> said = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

            internal void Add(Use use)
            {
                List<Use> list;
                if (!ByResource.TryGetValue(use.Resource, out list))
                {
                    // List and set are created in one step, so the set lookup below always finds
                    // one.
                    ByResource[use.Resource] = list = new List<Use>();
                    said[use.Resource] = new HashSet<string>(StringComparer.Ordinal);
                }
                // A repeated key drops the newer row. SameAs leaves out fields such as Prefab,
                // Mod, Season, KnownKey and Sort, so rows that differ only in those merge into the
                // first.
                if (!said[use.Resource].Add(use.SameAs())) { return; }
                list.Add(use);
            }
        }
    }
}
