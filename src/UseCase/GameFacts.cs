/*
 * Plain data records that describe recipes, build pieces, creatures, fish, traders and places,
 * with no behaviour of their own. GameFactsRead gathers one list of each kind and a single
 * AnythingFacts record. Every string field starts as an empty string and every collection starts
 * empty, so code that reads them gets no null strings or lists. The collection fields are
 * readonly, so the list or set object itself cannot be replaced, but its contents can change.
 */
using System.Collections.Generic;
using DrareVex;
using Catalogue = DrareVex.Catalogue;

namespace UseCase
{
    internal sealed class RecipeFact
    {
        internal string Name = string.Empty;
        internal string Item = string.Empty;
        internal string ItemPrefab = string.Empty;
        /// <summary>
        /// Starts at 1, so a recipe with no count set still makes one item rather than zero.
        /// </summary>
        internal int Makes = 1;
        internal string Season = string.Empty;
        /// <summary>
        /// Starts true while Enabled below starts false, so a new record counts as in season but
        /// not enabled until set otherwise.
        /// </summary>
        internal bool InSeason = true;
        internal int MaxQuality = 1;
        internal string Station = string.Empty;
        internal string UpgraderStation = string.Empty;
        /// <summary>
        /// Holds the item costs for this recipe; it starts empty, so a record nothing is added to
        /// lists no costs.
        /// </summary>
        internal readonly List<Cost> Costs = new List<Cost>();
        internal bool Enabled;
        internal bool UpgradeOnly;
        internal bool OnlyOne;
        internal int GameOrder;
        internal Catalogue.Listing Sort;
        internal string Mod = string.Empty;
    }

    /// <summary>
    /// Item and amount pair, used for both a piece's Fuel and its Ammo lists.
    /// </summary>
    internal sealed class FuelFact
    {
        internal string Item = string.Empty;
        internal int Holds;
    }

    internal sealed class ConversionFact
    {
        internal string From = string.Empty;
        internal string To = string.Empty;
        internal int Holds;
        /// <summary>
        /// PerProduct and Makes both start at 1 and Holds at 0, so an untouched conversion reads as
        /// one input to one output.
        /// </summary>
        internal int PerProduct = 1;
        internal int Makes = 1;
    }

    internal sealed class PieceFact
    {
        internal string Prefab = string.Empty;
        internal string Token = string.Empty;
        internal string Tool = string.Empty;
        internal int ToolOrder;
        internal int GameOrder;
        internal bool Enabled;
        internal string Season = string.Empty;
        internal bool InSeason = true;
        internal string Station = string.Empty;
        internal readonly List<Cost> Costs = new List<Cost>();
        internal readonly List<FuelFact> Fuel = new List<FuelFact>();
        internal bool KeptLit;
        internal readonly List<ConversionFact> Conversions = new List<ConversionFact>();
        internal readonly List<string> Fireworks = new List<string>();
        /// <summary>
        /// Ammo reuses FuelFact, so each ammo entry has the same item name and Holds count as a
        /// fuel entry.
        /// </summary>
        internal readonly List<FuelFact> Ammo = new List<FuelFact>();
        internal readonly List<string> Targets = new List<string>();
        internal Catalogue.Listing Sort;
        internal string Mod = string.Empty;
    }

    internal sealed class CreatureFact
    {
        internal string Prefab = string.Empty;
        internal string Token = string.Empty;
        internal readonly List<string> Eats = new List<string>();
        internal string Saddle = string.Empty;
        internal string KnownItem = string.Empty;
        internal Catalogue.Listing Sort;
        internal string Mod = string.Empty;
    }

    internal sealed class FishFact
    {
        internal string Prefab = string.Empty;
        internal string Token = string.Empty;
        internal readonly List<string> Baits = new List<string>();
        internal Catalogue.Listing Sort;
        internal string Mod = string.Empty;
    }

    internal sealed class TraderFact
    {
        internal string Prefab = string.Empty;
        internal string Token = string.Empty;
        internal readonly List<Ware> Sells = new List<Ware>();
        internal readonly List<TakeBack> TakesBack = new List<TakeBack>();
    }

    internal sealed class TakeBack
    {
        internal string Item = string.Empty;
        internal int Unlocks;
    }

    internal sealed class Ware
    {
        internal string Item = string.Empty;
        internal string ItemPrefab = string.Empty;
        internal int Price;
        /// <summary>
        /// Starts at 1, so a ware with no stack size set sells as a single item.
        /// </summary>
        internal int Stack = 1;
        internal string RequiredKey = string.Empty;
        internal Catalogue.Listing Sort;
    }

    internal sealed class PlaceFact
    {
        internal string Token = string.Empty;
        internal string Prefab = string.Empty;
        internal string Item = string.Empty;
        internal UseKind Kind;
        /// <summary>
        /// Starts at -1 instead of 0 or 1, unlike the other numeric fields in these records.
        /// </summary>
        internal int Count = -1;
        internal bool AlwaysKnown;
        internal string Note = string.Empty;
        internal string SeenKey = string.Empty;
        internal string BeatenKey = string.Empty;
        internal Catalogue.Listing Sort;
    }

    internal sealed class AnythingFacts
    {
        /// <summary>
        /// Obliterator and Catapult have no initializer, so they stay null until assigned, and a
        /// reader must check for null before using them.
        /// </summary>
        internal PieceFact Obliterator;
        internal int ObliteratorCost;
        internal PieceFact Catapult;
        internal string ObliteratorResult = string.Empty;
        /// <summary>
        /// A set, so an item added more than once is stored only once; the same holds for
        /// CatapultTakes.
        /// </summary>
        internal readonly HashSet<string> ObliteratorListed = new HashSet<string>();
        /// <summary>
        /// Starts at 1, not 0, like the other count defaults in these records.
        /// </summary>
        internal int CatapultHolds = 1;
        internal readonly HashSet<string> CatapultTakes = new HashSet<string>();
    }

    internal sealed class GameFactsRead
    {
        internal readonly List<RecipeFact> Recipes = new List<RecipeFact>();
        internal readonly List<PieceFact> Pieces = new List<PieceFact>();
        internal readonly List<CreatureFact> Creatures = new List<CreatureFact>();
        internal readonly List<FishFact> Fish = new List<FishFact>();
        internal readonly List<TraderFact> Traders = new List<TraderFact>();
        internal readonly List<PlaceFact> Places = new List<PlaceFact>();
        /// <summary>
        /// Created along with the container and readonly, so Anything is never null, though its own
        /// piece fields may be.
        /// </summary>
        internal readonly AnythingFacts Anything = new AnythingFacts();
        // The coin every trader quotes his prices in.
        internal string Coins = "$item_coins";
    }
}
