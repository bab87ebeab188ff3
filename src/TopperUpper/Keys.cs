using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace TopperUpper;

/// <summary>
/// Reads the configurable keys, and builds words for them ("L", "Left Shift + L").
///
/// The keys are read through ZInput, as the game reads its own. A key ZInput can't read is
/// reported once and then does nothing.
///
/// The modifiers must all be down along with the main key.
/// </summary>
internal static class Keys
{
    private static readonly HashSet<string> Broken = new HashSet<string>(StringComparer.Ordinal);

    internal static bool Pressed(KeyboardShortcut key) => Read(key, down: true);

    /// <summary>Whether the key (with all its modifiers) is down right now.</summary>
    internal static bool Held(KeyboardShortcut key) => Read(key, down: false);

    private static bool Read(KeyboardShortcut key, bool down)
    {
        // An unbound key is never read, and it doesn't count as broken.
        if (key.MainKey == KeyCode.None) { return false; }

        string name = key.ToString();

        // A key that failed once is skipped from then on, so its warning is shown only once.
        if (Broken.Contains(name)) { return false; }

        try
        {
            // Every modifier must be held, and extra keys held down don't matter: Ctrl+Shift+L
            // also fires a Shift+L binding.
            return (down ? ZInput.GetKeyDown(key.MainKey, false) : ZInput.GetKey(key.MainKey, false))
                   && key.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
        }
        catch (Exception)
        {
            Broken.Add(name);
            Module.Warn("The key \"" + name + "\" in Topper-Upper's settings can't be read by the game " +
                        "(it isn't in the game's own key map), so it does nothing. Pick another one.");
            return false;
        }
    }

    /// <summary>"L", or "Left Shift + L": the modifiers first, then the key.</summary>
    internal static string Text(KeyboardShortcut key)
    {
        List<string> words = new List<string>();

        foreach (KeyCode code in key.Modifiers.Concat(new[] { key.MainKey }))
        {
            words.Add(Spaced(code));
        }

        return string.Join(" + ", words);
    }

    /// <summary>"LeftShift" reads as "Left Shift"; "Alpha7" reads as "7".</summary>
    private static string Spaced(KeyCode code)
    {
        string name = code.ToString();

        // The length of 6 limits this to "Alpha0" through "Alpha9", giving a single digit.
        if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6)
        {
            return name.Substring(5);
        }

        StringBuilder spaced = new StringBuilder();

        for (int i = 0; i < name.Length; i++)
        {
            // A space goes only where lower case turns into upper case, so a run of capitals stays
            // joined.
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
            {
                spaced.Append(' ');
            }

            spaced.Append(name[i]);
        }

        return spaced.ToString();
    }

    /// <summary>Whether the keys reach the world: a living local player outside a cutscene, and
    /// no chat, console, text input, menu, text viewer, map, inventory, store or radial open.</summary>
    internal static bool TakesKeys()
    {
        Player player = Player.m_localPlayer;

        if (player == null || player.IsDead() || player.InCutscene()) { return false; }
        if (Chat.instance != null && Chat.instance.HasFocus()) { return false; }
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) { return false; }
        if (TextViewer.instance != null && TextViewer.instance.IsVisible()) { return false; }
        if (Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible()) { return false; }
        if (Hud.InRadial()) { return false; }

        return true;
    }

    /// <summary>The game's own use key went down, on the keyboard or the gamepad.</summary>
    internal static bool UseDown()
    {
        try
        {
            // A button name the game doesn't know throws; that counts as not pressed.
            return ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Whether the game's own "Alt" button is down: the gamepad's alt keys while a
    /// gamepad is active outside the classic layout, otherwise the alt-place buttons.</summary>
    internal static bool GameAlt()
    {
        try
        {
            return ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? ZInput.GetButton("JoyAltKeys")
                : ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The name of the key bound to the game's "Use", or "E".</summary>
    internal static string UseName() => Bound("$KEY_Use", "E");

    /// <summary>The name of the key bound to the game's "AltPlace", or "Left Shift".</summary>
    internal static string AltName() => Bound("$KEY_AltPlace", "Left Shift");

    private static string Bound(string token, string fallback)
    {
        try
        {
            string name = Localization.instance != null ? Localization.instance.Localize(token) : null;

            // Localize gives the token back unchanged when it has no binding; in that case the
            // fallback is used.
            return string.IsNullOrEmpty(name) || name == token ? fallback : name;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>Whether either Alt key is down.</summary>
    internal static bool AltHeld()
    {
        return Down(KeyCode.LeftAlt) || Down(KeyCode.RightAlt);
    }

    internal static bool CtrlHeld()
    {
        return Down(KeyCode.LeftControl) || Down(KeyCode.RightControl);
    }

    private static bool Down(KeyCode key)
    {
        try
        {
            return ZInput.GetKey(key, false);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
