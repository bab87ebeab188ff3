// A plain stand-in for the MyLittleUI mod, what the pack reaches of it: its plug-in; its Multicraft (the switch, and
// whether the crafting window may queue an amount of the picked recipe); its chest hover, a line with the chest's
// name and how many stacks it holds, worked out again each time the chest changes (the game's
// Container.OnContainerChanged); and its filter box in the crafting window, MLUI_FilterField, shown while the window
// is open and its setting is on. Its settings' names and defaults are the stand-in's own.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MyLittleUI
{
    [BepInPlugin(Guid, "MyLittleUI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "shudnal.MyLittleUI";

        internal static ConfigEntry<bool> Multicraft;
        internal static ConfigEntry<bool> FilterField;

        private InventoryGui filterIn;
        private GameObject filter;

        private void Awake()
        {
            Multicraft = Config.Bind("Multicraft", "Enabled", true, "+ and - beside the Craft button, to craft an amount.");
            FilterField = Config.Bind("Crafting", "Filter field", true, "A box in the crafting window that filters the recipes.");
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>Its filter box: put in each crafting window once, shown while the window is open and the setting is on.</summary>
        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_crafting == null) return;
            if (filter == null || filterIn != gui)
            {
                filterIn = gui;
                filter = new GameObject("MLUI_FilterField", typeof(RectTransform));
                filter.transform.SetParent(gui.m_crafting, false);
            }
            bool show = FilterField.Value && InventoryGui.IsVisible();
            if (filter.activeSelf != show) filter.SetActive(show);
        }
    }

    /// <summary>Its Multicraft: an amount of the picked recipe queued from beside the Craft button.</summary>
    public static class MultiCraft
    {
        public static bool IsMulticraftEnabled => Plugin.Multicraft != null && Plugin.Multicraft.Value;

        /// <summary>Whether an amount can be queued: Multicraft on, and the crafting window open with a recipe picked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanQueue(InventoryGui gui) => IsMulticraftEnabled && gui != null && InventoryGui.IsVisible() && gui.m_selectedRecipe.Recipe != null;
    }

    /// <summary>Its chest hover line, kept per chest: worked out when first pointed at and again when the chest changes.</summary>
    [HarmonyPatch(typeof(Container))]
    internal static class ChestHover
    {
        private static readonly ConditionalWeakTable<Container, string> Lines = new ConditionalWeakTable<Container, string>();

        [HarmonyPostfix, HarmonyPatch("OnContainerChanged")]
        private static void Changed(Container __instance) => Lines.AddOrUpdate(__instance, LineOf(__instance));

        [HarmonyPostfix, HarmonyPatch(nameof(Container.GetHoverText))]
        private static void Hover(Container __instance, ref string __result) => __result += "\n" + Lines.GetValue(__instance, LineOf);

        private static string LineOf(Container chest)
        {
            ZNetView view = chest.GetNetView();
            string text = view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_text, "") : "";
            return (text.Length > 0 ? text : chest.GetHoverName()) + ": " + chest.GetInventory().NrOfItems() + " stacks";
        }
    }
}
