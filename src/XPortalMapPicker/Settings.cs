using BepInEx.Configuration;
using DrareVex.Kit;

namespace XPortalMapPicker
{
    /// <summary>
    /// The mod's settings as bound config entries; every one is null until Bind has run.
    /// </summary>
    internal static class Settings
    {
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<bool> PortalsOnLargeMap { get; private set; }
        internal static ConfigEntry<bool> PortalsOnMinimap { get; private set; }
        internal static ConfigEntry<bool> PortalNamesOnLargeMap { get; private set; }
        internal static ConfigEntry<bool> PortalNamesOnHover { get; private set; }

        /// <summary>
        /// Must run once before any of these properties is read. Each Bind passes section, key,
        /// default, shown name, an order number and a description; the four map options take order
        /// 4 down to 1 in the order they are declared.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            // The module's own on/off entry, so the mod has no second Enabled key.
            Enabled = settings.Enabled;
            PortalsOnLargeMap = settings.Bind("General", "PortalsOnLargeMap", true,
                "Portals on the map", order: 4,
                description: "On: every portal in XPortal's list shows on the large map as a pin with the game's portal picture. Not while you pick a destination on the map, and not when the server has turned XPortal's map pings off.");
            PortalsOnMinimap = settings.Bind("General", "PortalsOnMinimap", false,
                "Portals on the minimap", order: 3,
                description: "On: the portal pins show on the minimap too.");
            PortalNamesOnLargeMap = settings.Bind("General", "PortalNamesOnLargeMap", false,
                "Portal names on the map", order: 2,
                description: "On: each portal pin carries its portal's tag as its name, which the map shows as it shows other pins' names. An untagged portal gets the game's own text for one.");
            PortalNamesOnHover = settings.Bind("General", "PortalNamesOnHover", true,
                "Portal name under the mouse", order: 1,
                description: "On: pointing at a portal pin on the large map shows its portal's name there, when the map doesn't show it already.");
        }
    }
}
