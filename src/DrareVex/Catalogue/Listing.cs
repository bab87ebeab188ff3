using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Catalogue
{
    /// <summary>What the browse screens know of one thing: its shelf, key, name, biome, where it is filed and how it sorts.</summary>
    internal sealed class Listing
    {
        internal Shelf Shelf;
        /// <summary>Tells the thing apart on its screen, e.g. "item:Wood".</summary>
        internal string Key = string.Empty;
        internal string Name = string.Empty;
        internal string Biome = "Other";
        /// <summary>The words a search is matched against, in lower case.</summary>
        internal string Search = string.Empty;
        /// <summary>The place the game gives it, where order counts.</summary>
        internal int GameOrder;
        /// <summary>Where the catalogue files it: its family, its section within the family and the part within that.</summary>
        internal string Family = string.Empty;
        internal string Section = string.Empty;
        internal string Sub = string.Empty;
        /// <summary>The kind of item, as the crafting window's kind dropdown offers it: the item's family.</summary>
        internal string Kind = string.Empty;
        /// <summary>Where the catalogue homes an item, with its groups; null for what isn't an item.</summary>
        internal ItemHome Item;
        /// <summary>The key the game's favourites and lists know it by.</summary>
        internal string FavoriteKey;
        /// <summary>What a piece is made of and the categories it is in; null for what isn't a piece.</summary>
        internal PieceFacts Piece;
        /// <summary>What a made item needs, by shared name.</summary>
        internal readonly List<string> Needs = new List<string>();
        /// <summary>The station and its level a made item needs.</summary>
        internal string Station = string.Empty;
        internal int Level = 1;
        /// <summary>What a food gives.</summary>
        internal float Health, Stamina, Eitr, Duration;

        /// <summary>What the catalogue reads of a piece.</summary>
        internal sealed class PieceFacts
        {
            internal string Material = string.Empty;
            internal readonly List<string> Categories = new List<string>();
        }
    }

    /// <summary>Makes the listings of the game's pieces and items.</summary>
    internal static class Listings
    {
        /// <summary>The listing of a piece: its name, the biome of what it is made from, and the categories its parts put it in.</summary>
        internal static Listing Piece(string key, GameObject prefab, Piece piece, int order)
        {
            string name = piece != null ? GameFacts.Localize(piece.m_name) : prefab.name;
            Listing listing = new Listing
            {
                Shelf = Shelf.Build,
                Key = key,
                Name = name,
                GameOrder = order,
                FavoriteKey = prefab.name,
                Biome = Biomes.Label(Biomes.OfMade(piece != null ? piece.m_resources : null)),
                Piece = new Listing.PieceFacts(),
            };
            listing.Piece.Categories.Add(Taxonomy.CategoryOf(prefab));
            listing.Family = listing.Piece.Categories[0];
            listing.Search = (name + " " + prefab.name + " " + listing.Family + " " + listing.Biome).ToLowerInvariant();
            return listing;
        }

        /// <summary>The listing of an item by its shared name, filed where the catalogue homes it.</summary>
        internal static Listing Item(Shelf shelf, string key, string shown, string sharedName, IList<string> needs = null, string station = "", int level = 1)
        {
            ItemHome home = GameFacts.HomeOf(sharedName) ?? ItemHome.Unknown;
            ItemFacts facts = GameFacts.FactsOf(sharedName);
            Listing listing = new Listing
            {
                Shelf = shelf,
                Key = key,
                Name = shown ?? sharedName ?? string.Empty,
                Kind = home.Family,
                FavoriteKey = sharedName,
                Biome = Biomes.LabelOf(sharedName),
                Family = home.Family,
                Section = home.Section,
                Sub = home.Sub,
                Item = home,
                GameOrder = home.ExplicitOrder,
                Station = station ?? string.Empty,
                Level = level,
            };
            if (needs != null) listing.Needs.AddRange(needs);
            if (facts != null)
            {
                listing.Health = facts.Health;
                listing.Stamina = facts.Stamina;
                listing.Eitr = facts.Eitr;
                listing.Duration = facts.Duration;
            }
            // What it takes and where it is made are found too, in the game's words.
            listing.Search = (listing.Name + " " + sharedName + " " + listing.Family + " " + listing.Section + " " + listing.Biome + " "
                + string.Join(" ", listing.Needs.ConvertAll(GameFacts.Localize)) + " " + listing.Station).ToLowerInvariant();
            return listing;
        }
    }
}
