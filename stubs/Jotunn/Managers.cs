// A small working replacement for Jotunn's prefab and localization managers, the members the pack calls: the game's
// own prefabs are offered once a world's item database is there (OnVanillaPrefabsAvailable), a prefab can be cloned
// from one of them, and the items and recipes the item manager registers are put into every item database and scene,
// and a mod's words into the localization, as they come.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        private static GameObject holder;

        public static PrefabManager Instance => instance ??= new PrefabManager();

        /// <summary>Raised when a world's item database and scene are there, the game's prefabs with them.</summary>
        public static event Action OnVanillaPrefabsAvailable
        {
            add { vanilla += value; Watcher.Begin(); }
            remove { vanilla -= value; }
        }

        private static Action vanilla;

        /// <summary>A copy of the game's prefab of that name, under a new name, kept as an asset (it never wakes).</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(baseName) : null;
            if (original == null && ZNetScene.instance != null) original = ZNetScene.instance.GetPrefab(baseName);
            if (original == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(original, Holder());
            clone.name = name;
            return clone;
        }

        private static Transform Holder()
        {
            if (holder != null) return holder.transform;
            holder = new GameObject("_JotunnPrefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return holder.transform;
        }

        internal static void RaiseVanillaPrefabsAvailable() => vanilla?.Invoke();
    }

    public class LocalizationManager
    {
        private static LocalizationManager instance;
        private readonly CustomLocalization localization = new CustomLocalization();

        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        /// <summary>The calling mod's words.</summary>
        public CustomLocalization GetLocalization() => localization;
    }

    /// <summary>Watches for each world's item database: raises the game's prefabs' event once, and puts the mods' items and recipes in.</summary>
    internal sealed class Watcher : MonoBehaviour
    {
        private static Watcher running;
        private static ObjectDB seen;
        private static bool raised;

        internal static void Begin()
        {
            if (running != null) return;
            GameObject go = new GameObject("_JotunnWatcher");
            UnityEngine.Object.DontDestroyOnLoad(go);
            running = go.AddComponent<Watcher>();
        }

        private void Update() => Apply();

        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db == seen) return;
            seen = db;
            if (!raised)
            {
                raised = true;
                PrefabManager.RaiseVanillaPrefabsAvailable();
            }
            Register(db, ZNetScene.instance);
            LocalizationManager.Instance.GetLocalization().Apply();
        }

        /// <summary>Puts the mods' items and recipes into the world's item database and scene, where they aren't yet.</summary>
        private static void Register(ObjectDB db, ZNetScene scene)
        {
            foreach (CustomItem item in Utils.ModRegistry.Items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (scene != null && !scene.m_prefabs.Contains(item.ItemPrefab)) scene.m_prefabs.Add(item.ItemPrefab);
            }
            foreach (CustomRecipe recipe in Utils.ModRegistry.Recipes)
                if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
        }

        /// <summary>A mod added an item or a recipe: it goes into the world there is now, and into every one after.</summary>
        internal static void Added()
        {
            Begin();
            seen = null;
            Apply();
        }
    }
}
