using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Utils;
using UnityEngine;

namespace UseCase
{
    /// <summary>
    /// Asks the game itself who added something. Jotunn keeps a list of
    /// everything a mod registered; nobody maintains a list of mods,
    /// because they are the ones who change.
    /// </summary>
    internal sealed class ModNames
    {
        private readonly Dictionary<string, string> byPrefab = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> byRecipe = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Never throws: a failure while reading the registry leaves both maps empty or
        /// part-filled, and every lookup then falls back to the query path.
        /// </summary>
        internal static ModNames Read()
        {
            var names = new ModNames();
            try { FromRegistry(names.byPrefab, names.byRecipe); }
            catch (Exception) { /* the registry is an extra path */ }
            return names;
        }

        internal string OfPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return string.Empty; }
            string fromRegistry;
            if (byPrefab.TryGetValue(prefab, out fromRegistry)) { return fromRegistry; }
            // Prefabs not in the registry are asked of Jotunn one at a time; an unknown prefab or
            // any exception gives an empty string, never null.
            try { return FromQuery(prefab) ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        internal string OfRecipe(Recipe recipe)
        {
            if (recipe == null) { return string.Empty; }
            string fromRegistry;
            // A recipe the registry knows by name wins; otherwise the recipe is credited to
            // whoever added the item it makes.
            if (byRecipe.TryGetValue(recipe.name, out fromRegistry)) { return fromRegistry; }
            return recipe.m_item != null ? OfPrefab(recipe.m_item.name) : string.Empty;
        }

        // Kept in their own methods so a build without Jotunn fails
        // inside here instead of turning the whole scan into not-read.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FromRegistry(Dictionary<string, string> byPrefab, Dictionary<string, string> byRecipe)
        {
            foreach (var piece in ModRegistry.GetPieces())
            {
                if (piece?.PiecePrefab != null && piece.SourceMod != null)
                {
                    // Later entries overwrite earlier ones, so when two mods register one prefab
                    // name the last one read is kept.
                    byPrefab[piece.PiecePrefab.name] = piece.SourceMod.Name;
                }
            }
            foreach (var item in ModRegistry.GetItems())
            {
                if (item?.ItemPrefab != null && item.SourceMod != null)
                {
                    byPrefab[item.ItemPrefab.name] = item.SourceMod.Name;
                }
            }
            foreach (var recipe in ModRegistry.GetRecipes())
            {
                if (recipe?.Recipe != null && recipe.SourceMod != null)
                {
                    byRecipe[recipe.Recipe.name] = recipe.SourceMod.Name;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FromQuery(string prefab)
        {
            return ModQuery.GetPrefab(prefab)?.SourceMod?.Name;
        }
    }
}
