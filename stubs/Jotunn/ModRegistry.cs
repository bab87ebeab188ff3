// A small working replacement for Jotunn's record of what each mod added: the item manager registers a mod's items
// and recipes under the mod that added them (the plug-in whose assembly called it), and the registry and the query
// tell them back.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A recipe added by a mod.</summary>
    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public bool FixReference { get; set; }
        public bool FixRequirementReferences { get; set; }
        public BepInPlugin SourceMod { get; internal set; }

        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
            FixReference = fixReference;
            FixRequirementReferences = fixRequirementReferences;
        }
    }

    /// <summary>A piece added by a mod.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public BepInPlugin SourceMod { get; internal set; }

        public CustomPiece(GameObject piecePrefab) => PiecePrefab = piecePrefab;
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        /// <summary>Registers a mod's item, once per prefab name.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid() || ModRegistry.Items.Any(item => item.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            customItem.SourceMod = ModRegistry.ModOf(Assembly.GetCallingAssembly());
            ModRegistry.Items.Add(customItem);
            Watcher.Added();
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null || ModRegistry.Recipes.Any(recipe => recipe.Recipe.name == customRecipe.Recipe.name)) return false;
            customRecipe.SourceMod = ModRegistry.ModOf(Assembly.GetCallingAssembly());
            ModRegistry.Recipes.Add(customRecipe);
            Watcher.Added();
            return true;
        }
    }
}

namespace Jotunn.Utils
{
    public static class ModRegistry
    {
        internal static readonly List<CustomItem> Items = new List<CustomItem>();
        internal static readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        internal static readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public static IEnumerable<CustomItem> GetItems() => Items.ToList();
        public static IEnumerable<CustomRecipe> GetRecipes() => Recipes.ToList();
        public static IEnumerable<CustomPiece> GetPieces() => Pieces.ToList();

        /// <summary>The plug-in made from that assembly, or null.</summary>
        internal static BepInPlugin ModOf(Assembly assembly)
            => Chainloader.PluginInfos.Values.FirstOrDefault(info => info.Instance != null && info.Instance.GetType().Assembly == assembly)?.Metadata;
    }

    /// <summary>A prefab a mod added, and the mod.</summary>
    public interface IModPrefab
    {
        GameObject Prefab { get; }
        BepInPlugin SourceMod { get; }
    }

    public static class ModQuery
    {
        private sealed class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
            public BepInPlugin SourceMod { get; set; }
        }

        /// <summary>The prefab of that name that a mod added, with the mod, or null.</summary>
        public static IModPrefab GetPrefab(string name)
        {
            CustomItem item = ModRegistry.Items.FirstOrDefault(each => each.ItemPrefab.name == name);
            if (item != null) return new ModPrefab { Prefab = item.ItemPrefab, SourceMod = item.SourceMod };
            CustomPiece piece = ModRegistry.Pieces.FirstOrDefault(each => each.PiecePrefab != null && each.PiecePrefab.name == name);
            return piece != null ? new ModPrefab { Prefab = piece.PiecePrefab, SourceMod = piece.SourceMod } : null;
        }
    }
}
