// A small working replacement for Jotunn's utilities and entities, the members the pack calls.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class ConfigManagerUtils
    {
        /// <summary>The ids of the settings window's builds, tried in order, as the pack's own lookups try them.</summary>
        private static readonly string[] ManagerGuids = { "_shudnal.ConfigurationManager", "com.bepis.bepinex.configurationmanager" };

        /// <summary>The settings window plug-in installed, or null when none is.</summary>
        public static BaseUnityPlugin Plugin => ManagerGuids.Select(guid => Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ? info.Instance : null).FirstOrDefault(found => found != null);

        /// <summary>Asks the settings window to read the settings again; nothing to do when it isn't installed.</summary>
        public static void BuildSettingList()
        {
            BaseUnityPlugin plugin = Plugin;
            plugin?.GetType().GetMethod("BuildSettingList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(plugin, null);
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>An item made by a mod, from a prefab with an ItemDrop.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; set; }
        /// <summary>The mod that added it; null for one not added through the item manager.</summary>
        public BepInPlugin SourceMod { get; internal set; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    }

    /// <summary>A mod's words, by language and key, put into the game's localization as they are added.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, string key, string text)
        {
            if (!words.TryGetValue(language, out Dictionary<string, string> of)) words[language] = of = new Dictionary<string, string>();
            of[key] = text;
            if (language == "English") Localization.instance.AddWord(key, text);
        }

        /// <summary>Puts the English words into the game's localization again, as when the game loads its words.</summary>
        internal void Apply()
        {
            if (!words.TryGetValue("English", out Dictionary<string, string> of)) return;
            foreach (KeyValuePair<string, string> word in of) Localization.instance.AddWord(word.Key, word.Value);
        }

        public string TryTranslate(string key, string language = "English")
            => words.TryGetValue(language, out Dictionary<string, string> of) && of.TryGetValue(key, out string text) ? text : null;
    }
}
