// A plain stand-in for ComfyMods' Shortcuts, another mod: its plug-in, by an id with the parts Spare Keys looks for,
// and its settings, a key for each of the game's keys it makes a setting of (the console, the hotbar, the function
// keys and the debug keys), each at the game's own key. Making the game read these keys in place of its own isn't
// run; the defaults are the game's keys as Spare Keys lists them.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Shortcuts
{
    [BepInPlugin(Guid, "Shortcuts", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "redseiko.valheim.shortcuts";

        private void Awake()
        {
            Key("ToggleConsoleShortcut", KeyCode.F5, "Opens or closes the console.");
            for (int slot = 1; slot <= 8; slot++) Key("HotbarItem" + slot + "Shortcut", KeyCode.Alpha0 + slot, "Uses the item in hotbar slot " + slot + ".");
            Key("ToggleMouseCaptureShortcut", KeyCode.F1, "Frees or captures the mouse.", KeyCode.LeftControl);
            Key("ToggleConnectPanelShortcut", KeyCode.F2, "Opens or closes the network panel.");
            Key("ToggleHudShortcut", KeyCode.F3, "Hides or shows the HUD.", KeyCode.LeftControl);
            Key("TakeScreenshotShortcut", KeyCode.F11, "Takes a screenshot.");
            Key("DebugFlyShortcut", KeyCode.Z, "In debug mode: flies.");
            Key("DebugNoCostShortcut", KeyCode.B, "In debug mode: building costs nothing.");
            Key("DebugKillAllShortcut", KeyCode.K, "In debug mode: kills the enemies nearby.");
            Key("DebugRemoveDropsShortcut", KeyCode.L, "In debug mode: removes the drops nearby.");
        }

        private void Key(string name, KeyCode key, string description, params KeyCode[] modifiers)
            => Config.Bind("Shortcuts", name, new KeyboardShortcut(key, modifiers), description);
    }
}
